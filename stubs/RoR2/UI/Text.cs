// Stand-in for RoR2.UI text parts: HGTextMeshProUGUI (game font) and LanguageTextMeshController (token → text).
using TMPro;
using UnityEngine;

namespace RoR2.UI
{
    public partial class HGTextMeshProUGUI : TextMeshProUGUI
    {
        public static TMP_FontAsset defaultLanguageFont => TMP_Settings.defaultFontAsset;
    }

    // Puts the language string of its token into the text component beside it.
    public partial class LanguageTextMeshController : MonoBehaviour
    {
        string tokenValue = "";

        public string token
        {
            get { return tokenValue; }
            set
            {
                tokenValue = value ?? "";
                Apply();
            }
        }

        void Start()
        {
            Apply();
        }

        void Apply()
        {
            var label = GetComponent<TMP_Text>();
            if (label && isActiveAndEnabled)
                label.text = Language.GetString(tokenValue);
        }
    }
}
