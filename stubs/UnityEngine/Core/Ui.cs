// Stand-in for Unity's UI (UnityEngine Canvas, UnityEngine.UI, UnityEngine.EventSystems, TMPro): components that hold their state.
using UnityEngine.Events;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool isRootCanvas { get { for (var t = transform.parent; t is not null; t = t.parent) if (t.GetComponent<Canvas>() is not null) return false; return true; } }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; set; }
        void OnEnable() { if (current is null || !current) current = this; }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : EventSystems.UIBehaviour { }
    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }
    /// <summary>
    /// Settable here and set by nothing else; Unity's isFocused is read-only and follows input
    /// focus.
    /// </summary>
    public class InputField : Selectable { public bool isFocused { get; set; } }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.UI.Selectable { public bool isFocused { get; set; } }
}
