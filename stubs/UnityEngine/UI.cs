// Stand-in for the engine's UI (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, TMPro): canvases,
// images and text as plain components holding what is set on them, and pointer events. Nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    /// <summary>
    /// In the engine it takes the place of the Transform; here it sits beside it.
    /// </summary>
    public class RectTransform : Component
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => GetComponent<RectTransform>() ?? gameObject.AddComponent<RectTransform>();
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }
    public enum TextOverflowModes { Overflow }

    public class TMP_FontAsset : UnityEngine.Object
    {
    }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        private string shown = "";

        /// <summary>
        /// Printed when it changes (one line, under its parent's name), as a player would see it.
        /// </summary>
        public string text
        {
            get => shown;
            set
            {
                if (value != shown)
                    System.Console.WriteLine("[Text " + (transform.parent ? transform.parent.name : name) + "] " + value?.Replace("\n", " | "));
                shown = value;
            }
        }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public float fontSize { get; set; } = 36f;
    }
}
