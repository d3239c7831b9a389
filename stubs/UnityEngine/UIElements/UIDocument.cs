// Stand-in for Unity's UIDocument and PanelSettings (one panel per enabled document, nothing drawn); not the real engine.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PanelScaleMode
    {
        ConstantPixelSize, ScaleWithScreenSize
    }

    public enum PanelScreenMatchMode
    {
        MatchWidthOrHeight
    }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode { get; set; }

        public Vector2Int referenceResolution { get; set; }

        public PanelScreenMatchMode screenMatchMode { get; set; }

        public float match { get; set; }

        public float sortingOrder { get; set; }

        /// <summary>Null: the panel is for the screen.</summary>
        public RenderTexture targetTexture { get; set; }
    }

    /// <summary>Its rootVisualElement is a panel's root while the document is enabled; disabling or destroying
    /// it takes the tree off the panel.</summary>
    public class UIDocument : MonoBehaviour
    {
        /// <summary>Every document that has woken, in creation order.</summary>
        internal static readonly List<UIDocument> All = new List<UIDocument>();
        private VisualElement root;
        internal bool On;

        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement => root ??= new VisualElement { name = gameObject.name + "-container" };

        private void Awake() => All.Add(this);

        private void OnEnable()
        {
            On = true;
            rootVisualElement.SetPanel(new Panel(rootVisualElement));
        }

        private void OnDisable()
        {
            On = false;
            rootVisualElement.SetPanel(null);
        }

        private void OnDestroy() => All.Remove(this);
    }
}
