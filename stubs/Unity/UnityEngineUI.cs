// Stand-in for Unity's UI and event modules (UnityEngine.UI, UnityEngine.Events), which cannot run
// here: only the members the plug-in and the stand-in game use, plus Mouse, the mouse click a host
// delivers.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            _listeners.Add(call);
        }

        public void RemoveListener(UnityAction call)
        {
            _listeners.Remove(call);
        }

        public void Invoke()
        {
            foreach (UnityAction listener in _listeners.ToArray())
            {
                listener();
            }
        }

        internal UnityEvent Copy()
        {
            UnityEvent copy = (UnityEvent)MemberwiseClone();
            copy._listeners = new List<UnityAction>(_listeners);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Image targetGraphic { get; set; }
        public Navigation navigation { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public struct Navigation
    {
        public enum Mode
        {
            Automatic,
            Explicit
        }

        public Mode mode { get; set; }
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public bool maskable { get; set; } = true;
    }

    /// <summary>
    /// Not part of Unity: a mouse click as the event system delivers it, to the topmost active button.
    /// </summary>
    public static class Mouse
    {
        /// <summary>Children draw over their parent and later siblings over earlier ones, so the last button found is on top.</summary>
        public static Button TopmostButton(GameObject target)
        {
            Button[] buttons = target.GetComponentsInChildren<Button>(false);
            return buttons.Length > 0 ? buttons[buttons.Length - 1] : null;
        }

        public static void Click(GameObject target)
        {
            Button button = TopmostButton(target);
            if (button != null && button.enabled && button.interactable)
            {
                button.onClick.Invoke();
            }
        }
    }
}

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
    }

    public sealed class Sprite : Object
    {
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; }
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
