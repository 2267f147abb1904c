// Stand-in for Unity's UI package (UnityEngine.UI): graphics that keep what they are given; no layout or drawing.
namespace UnityEngine.UI
{
    /// <summary>
    /// UI graphics only store their settings; nothing draws or lays out.
    /// </summary>
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }

        /// <summary>
        /// Sizes from the whole texture, where Unity uses the sprite's rect.
        /// </summary>
        public void SetNativeSize()
        {
            if (sprite && sprite.texture && transform is RectTransform rect)
            {
                rect.sizeDelta = new Vector2(sprite.texture.width, sprite.texture.height);
            }
        }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; }
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; } = 14;
        public Font font { get; set; }
    }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour { }
}
