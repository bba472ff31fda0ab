/*
 * Turns images embedded under the "Reacty." resource prefix into Unity textures. Load copies the
 * resource stream into a byte array, and Decode lets ImageConversion.LoadImage resize a 2x2
 * placeholder to the image and mark it non-readable.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Reacty;

internal static class ReactionArt
{
    internal static Texture2D Load(string resource)
    {
        using var stream = typeof(ReactionArt).Assembly.GetManifestResourceStream("Reacty." + resource)
            ?? throw new InvalidDataException("Reacty is missing embedded art: " + resource);
        using var output = new MemoryStream((int)stream.Length);
        stream.CopyTo(output);
        return Decode(output.ToArray(), resource);
    }

    internal static Texture2D Decode(byte[] bytes, string resource)
    {
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!ImageConversion.LoadImage(texture, bytes, true))
                throw new InvalidDataException("Could not decode " + resource);
            texture.name = resource; texture.wrapMode = TextureWrapMode.Clamp; texture.filterMode = FilterMode.Bilinear;
            return texture;
        }
        catch { UnityEngine.Object.Destroy(texture); throw; }
    }
}
