// Stand-in for TextMeshPro (Il2CppTMPro): labels keep their text and settings for the host to read.
using UnityEngine;

namespace Il2CppTMPro;

public sealed class TMP_FontAsset : UnityEngine.Object { }

public static class TMP_Settings
{
    // The game ships a default font.
    public static TMP_FontAsset defaultFontAsset { get; } = new() { name = "Default font" };
}

public enum TextAlignmentOptions { Left, Center }

public sealed class TextMeshProUGUI : Behaviour
{
    public TMP_FontAsset font { get; set; }
    public string text { get; set; } = "";
    public float fontSize { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public Color color { get; set; }
    public bool raycastTarget { get; set; }
    public bool enableWordWrapping { get; set; }
    public bool enableAutoSizing { get; set; }
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
    public RectTransform rectTransform => (RectTransform)transform;
}
