// Stand-in for the options mod's (RiskOfOptions) settings-row component on an option's game object.
using UnityEngine;

namespace RiskOfOptions.Components.Options
{
    public abstract partial class ModSetting : MonoBehaviour
    {
        public string nameToken;
        public string settingToken;

        public abstract bool HasChanged();
        public abstract void Revert();
        public abstract void CheckIfDisabled();
        protected abstract void Disable();
        protected abstract void Enable();

        protected virtual void Start()
        {
            CheckIfDisabled();
        }
    }
}
