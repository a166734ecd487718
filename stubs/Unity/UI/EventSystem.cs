// Stand-in for UnityEngine.EventSystems: selection, event data and handler interfaces.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive()
        {
            return isActiveAndEnabled;
        }
    }

    public interface IEventSystemHandler
    {
    }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    /// <summary>
    /// Unlike Unity's interface, it declares no OnPointerEnter, and IPointerExitHandler and
    /// ISubmitHandler below likewise lack their methods.
    /// </summary>
    public interface IPointerEnterHandler : IEventSystemHandler
    {
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    public interface IUpdateSelectedHandler : IEventSystemHandler
    {
        void OnUpdateSelected(BaseEventData eventData);
    }

    public interface ISubmitHandler : IEventSystemHandler
    {
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
            // Holds the EventSystem itself, while Unity's currentInputModule is the active
            // BaseInputModule.
            currentInputModule = eventSystem;
        }

        public EventSystem currentInputModule { get; }
    }

    public partial class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left,
            Right,
            Middle
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;

        public static EventSystem current
        {
            get { return systems.Count > 0 ? systems[0] : null; }
            set
            {
                if (!value)
                    return;
                systems.Remove(value);
                systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject => selected ? selected : null;

        public void SetSelectedGameObject(GameObject target)
        {
            if (!target)
                target = null;
            if (currentSelectedGameObject == target)
                return;
            var data = new BaseEventData(this);
            var old = currentSelectedGameObject;
            selected = target;
            Send<IDeselectHandler>(old, h => h.OnDeselect(data));
            Send<ISelectHandler>(target, h => h.OnSelect(data));
        }

        protected virtual void OnEnable()
        {
            if (!systems.Contains(this))
                systems.Add(this);
        }

        protected virtual void OnDisable()
        {
            systems.Remove(this);
        }

        /// <summary>
        /// Only sends the update-selected event, whereas Unity's Update ticks and runs the input
        /// module, which sends that event and handles input.
        /// </summary>
        protected virtual void Update()
        {
            var target = currentSelectedGameObject;
            if (target && target.activeInHierarchy)
            {
                var data = new BaseEventData(this);
                Send<IUpdateSelectedHandler>(target, h => h.OnUpdateSelected(data));
            }
        }

        // Calls the handler on every enabled component of the object that implements it.
        internal static void Send<T>(GameObject target, Action<T> call)
        {
            if (!target)
                return;
            foreach (var handler in target.GetComponents<T>())
                if (!(handler is Behaviour b) || b.isActiveAndEnabled)
                    call(handler);
        }

        // host control: a pointer click on target with the given mouse button (selects it first, like a real click).
        public static void Click(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left)
        {
            var system = current;
            if (!target || !target.activeInHierarchy)
                return;
            if (system && target.GetComponent<UI.Selectable>())
                system.SetSelectedGameObject(target);
            var data = new PointerEventData(system) { button = button };
            Send<IPointerClickHandler>(target, h => h.OnPointerClick(data));
        }
    }
}
