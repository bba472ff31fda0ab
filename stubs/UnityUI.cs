// Stand-in for Unity's UI images (UnityEngine.UI): what an image shows, kept for the host to read.
namespace UnityEngine.UI;

public sealed class RawImage : Behaviour
{
    public Color color { get; set; } = Color.white;
    public Texture2D texture { get; set; }
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
}
