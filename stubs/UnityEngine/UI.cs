// Stand-in for Unity's UI, events, event system and scene management: widget state and change events, no rendering or layout pass.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { m_listeners.Add(call); }

        public void Invoke()
        {
            foreach (UnityAction call in m_listeners.ToArray()) call();
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) { m_listeners.Add(call); }

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> call in m_listeners.ToArray()) call(arg0);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Stays null until some code assigns it, while Unity's event system sets current by itself
        /// once it is enabled.
        /// </summary>
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            currentSelectedGameObject = selected;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        // The live parentless objects not kept by DontDestroyOnLoad.
        public GameObject[] GetRootGameObjects()
        {
            // Scene has no fields in this stub, so every Scene value, the active one included,
            // returns the same list, whereas Unity returns only the roots of the scene it is asked
            // about.
            return Object.s_live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.m_keepOnLoad).ToArray();
        }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene()
        {
            return new Scene();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced
        }

        public Sprite sprite;
        public Type type;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool m_isOn = true;

        public bool isOn
        {
            get { return m_isOn; }
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                // Unity fades the check graphic's alpha and leaves the component enabled; this
                // stub turns the graphic's enabled flag on and off instead.
                if (graphic != null) graphic.enabled = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Slider : Selectable
    {
        public enum Direction
        {
            LeftToRight
        }

        public class SliderEvent : UnityEvent<float>
        {
        }

        public RectTransform fillRect;
        public RectTransform handleRect;
        public Direction direction;
        public float minValue;
        public float maxValue = 1f;
        public SliderEvent onValueChanged = new SliderEvent();
        private float m_value;

        // Held within minValue and maxValue; a change raises onValueChanged.
        public float value
        {
            get { return m_value; }
            set
            {
                float clamped = Mathf.Clamp(value, minValue, maxValue);
                if (m_value == clamped) return;
                m_value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class InputField : Selectable
    {
    }

    public class ScrollRect : MonoBehaviour
    {
        public bool horizontal = true;
        public bool vertical = true;
        public float scrollSensitivity = 1f;
        public RectTransform viewport;
        public RectTransform content;
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic = true;
    }

    public class RectMask2D : MonoBehaviour
    {
    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor;
        public Vector2 effectDistance;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minWidth = -1f;
        public float minHeight = -1f;
        public float preferredWidth = -1f;
        public float preferredHeight = -1f;
    }

    public class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public bool childControlWidth;
        public bool childControlHeight;
        public bool childForceExpandWidth = true;
        public bool childForceExpandHeight = true;
        public float spacing;
        public TextAnchor childAlignment;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
        }

        public FitMode verticalFit;
    }
}
