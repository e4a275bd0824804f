/*
 * Builds the portal pin sprite once from a signed distance field and caches it. Each of the 64 by
 * 64 texels is mapped onto a 32-unit grid, the disk and tip distances are merged, and the hole is
 * cut out. The distance then becomes a soft alpha, and white colour lets the pin's tint set the
 * hue.
 */
using UnityEngine;

namespace JALVATOR.PortalPins.Client;

/// <summary>
/// Icons for the mod's own map pin, drawn in code.
/// </summary>
internal static class Icons
{
    private static Sprite? _mapPin;

    /// <summary>A white disk with a hole over a downward tip, as a 64 pixel sprite;
    /// the pin's tint gives it its colour.</summary>
    internal static Sprite MapPin()
    {
        if (_mapPin != null)
        {
            return _mapPin;
        }

        const int size = 64;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            name = "JALVATOR_PortalPins_MapPin",
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[size * size];
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // Texel centre in a grid of 32 units, y pointing down.
                float px = (x + 0.5f) * 32f / size;
                // Texture row 0 is the bottom, so y is flipped: row 63 maps to 0.25, the top of
                // the grid.
                float py = ((size - 1 - y) + 0.5f) * 32f / size;
                // Signed distance: the disk merged with the tip, minus the hole.
                float disk = Circle(px, py, 16f, 13f, 9f);
                float point = Triangle(px, py, 16f, 29f, 7.5f, 12f);
                float d = Mathf.Min(disk, point);
                float hole = Circle(px, py, 16f, 13f, 3.6f);
                // Taking the max with the negated hole distance subtracts the hole from the shape.
                d = Mathf.Max(d, -hole);
                // Soft edge for anti-aliasing.
                float alpha = Mathf.Clamp01(0.5f - d * 2f);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // No mipmaps, and the texture is made unreadable, which frees its CPU copy.
        texture.Apply(false, true);
        _mapPin = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
        _mapPin.name = "JALVATOR_PortalPins_MapPin";
        return _mapPin;
    }

    /// <summary>Signed distance to a circle: negative inside, zero on its edge, positive outside.</summary>
    private static float Circle(float x, float y, float cx, float cy, float radius)
    {
        return new Vector2(x - cx, y - cy).magnitude - radius;
    }

    /// <summary>Approximate signed distance to a downward-pointing tip whose width shrinks
    /// from halfWidth at its top to nothing at tipY.</summary>
    private static float Triangle(float x, float y, float cx, float tipY, float halfWidth, float height)
    {
        float dx = Mathf.Abs(x - cx);
        float top = tipY - height;
        if (y < top)
        {
            return new Vector2(dx, top - y).magnitude;
        }

        // Below the top the half width shrinks linearly; at y=23, with tip 29 and height 12, it is
        // 7.5*0.5 = 3.75.
        float rest = Mathf.Clamp01((tipY - y) / height);
        float width = halfWidth * rest;
        return Mathf.Max(dx - width, y - tipY);
    }
}
