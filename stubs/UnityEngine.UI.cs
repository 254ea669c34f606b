// Stand-in for Unity's UI package (UnityEngine.UI): the slider keeps and reports its value as
// Unity's does; nothing is laid out or drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None }
        public Mode mode { get; set; }
    }

    public class Slider : MonoBehaviour
    {
        public enum Direction { LeftToRight }

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Graphic targetGraphic { get; set; }
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Navigation navigation { get; set; }
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        private float current;

        /// <summary>Kept in range, rounded when wholeNumbers is set; a change raises onValueChanged.</summary>
        public float value
        {
            get => current;
            set => Set(value, true);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float v = Math.Max(minValue, Math.Min(maxValue, input));
            if (wholeNumbers) v = (float)Math.Round(v);
            if (v == current) return;
            current = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }
}
