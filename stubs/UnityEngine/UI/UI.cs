// Stand-in for Unity's uGUI types in UnityEngine.UI (plain holders, no canvas, no layout); not the real engine.
namespace UnityEngine.UI
{
    /// <summary>Base of the drawn uGUI components.</summary>
    public class Graphic : MonoBehaviour
    {
        /// <summary>A Graphic lives on a RectTransform; one replaces the plain Transform when missing.</summary>
        public RectTransform rectTransform => transform as RectTransform ?? gameObject.AddComponent<RectTransform>();
    }

    public class Text : Graphic
    {
        public string text { get; set; }
    }

    public class HorizontalLayoutGroup : MonoBehaviour
    {
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public int constraintCount { get; set; }
    }
}
