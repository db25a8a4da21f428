using System;
using UnityEngine;
using UnityEngine.UI;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Icons are drawn as signed distance fields: each shape returns how far a pixel centre lies
/// outside it, and the render turns that into coverage.
/// </summary>
internal static class CreatureIcons
{
    internal const int Width = 192;
    internal const int Height = 139;
    private const float CenterX = 96f;
    private const float CenterY = 69.5f;
    private const float Dot = 21.5f;
    private const float Stroke = 3.6f;
    internal const float Scale = 0.6f;

    internal const string DrawnName = "TempestRite_Drawn";
    internal const string ScaredName = "TempestRite_Scared";

    internal static readonly Color DrawnColor = new(0.35f, 1f, 0.3f, 1f);
    internal static readonly Color ScaredColor = new(0.3f, 0.7f, 1f, 1f);

    private static Sprite _drawn;
    private static Sprite _scared;

    internal static void ClearSession()
    {
    }

    /// <summary>
    /// Built once per run and reused; the hide flags keep the texture and sprite alive across scene
    /// loads.
    /// </summary>
    internal static Sprite Drawn() => _drawn ? _drawn : _drawn = ToSprite(RenderDrawn(), DrawnName);

    internal static Sprite Scared() => _scared ? _scared : _scared = ToSprite(RenderScared(), ScaredName);

    internal static Color[] RenderDrawn() => Render(DrawnShape);

    internal static Color[] RenderScared() => Render(ScaredShape);

    private static Color[] Render(Func<float, float, float> shape)
    {
        var pixels = new Color[Width * Height];
        for (var y = 0; y < Height; y++)
        {
            for (var x = 0; x < Width; x++)
            {
                // Sampling at the pixel centre and adding 0.5 gives about one pixel of
                // anti-aliased edge: distance 0 maps to half alpha, -0.5 or less to full.
                pixels[y * Width + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - shape(x + 0.5f, y + 0.5f)));
            }
        }

        return pixels;
    }

    // Negative is inside the stroke.
    private static float DrawnShape(float x, float y)
    {
        var dot = Circle(x, y, CenterX, CenterY, Dot);
        var side = Mathf.Abs(x - CenterX);
        // Middle arc: apex 44 from the centre, radius 90, reaching 30 up and down; the outer one
        // reaches 46.
        var middle = Arc(side, y - CenterY, 44f, 90f, 30f);
        var outer = Arc(side, y - CenterY, 78f, 90f, 46f);
        return Mathf.Min(Mathf.Min(dot, middle), outer);
    }

    // The outer line is the longer of the two. One either side, mirrored in x.
    private static float Arc(float side, float dy, float apex, float radius, float reach)
    {
        // For apex 44 and radius 90 the centre sits 134 to the side, so the arc bulges back toward
        // the dot.
        var wall = apex + radius; // The circle's centre sits at x zero.
        // The angle whose height is the reach, measured from level with the centre.
        var span = Mathf.Asin(Mathf.Clamp(reach / radius, -1f, 1f));
        var angle = Mathf.Atan2(dy, wall - side);
        if (Mathf.Abs(angle) <= span)
        {
            // Distance to the circle's rim minus the half stroke width gives a band 7.2 pixels
            // wide.
            return Mathf.Abs(Mathf.Sqrt(((side - wall) * (side - wall)) + (dy * dy)) - radius) - Stroke;
        }

        // Past the reach the distance is taken to the arc's end, so the ends are round
        // and the arc stays open.
        var endX = wall - (radius * Mathf.Cos(span));
        var endY = radius * Mathf.Sin(span) * Mathf.Sign(angle);
        return Mathf.Sqrt(((side - endX) * (side - endX)) + ((dy - endY) * (dy - endY))) - Stroke;
    }

    private static float ScaredShape(float x, float y)
    {
        var dot = Circle(x, y, CenterX, CenterY, Dot);
        var side = Mathf.Abs(x - CenterX);
        // Two chevrons either side, the far one larger.
        var near = Chevron(side, y - CenterY, 58f, 12f, 24f);
        var far = Chevron(side, y - CenterY, 86f, 18f, 40f);
        return Mathf.Min(Mathf.Min(dot, near), far);
    }

    // A V: two strokes running from a back corner down to the point, mirrored in x by
    // the caller. Negative is inside the nearer stroke.
    private static float Chevron(float side, float dy, float tip, float deep, float reach)
    {
        var upper = Segment(side, dy, tip - deep, reach, tip, 0f);
        var lower = Segment(side, dy, tip - deep, -reach, tip, 0f);
        return Mathf.Min(upper, lower) - Stroke;
    }

    private static float Circle(float x, float y, float cx, float cy, float r)
    {
        return Mathf.Sqrt(((x - cx) * (x - cx)) + ((y - cy) * (y - cy))) - r;
    }

    private static float Segment(float x, float y, float ax, float ay, float bx, float by)
    {
        var dx = bx - ax;
        var dy = by - ay;
        // Projection of the point onto the segment, clamped so the nearest point stays between the
        // two ends.
        var t = Mathf.Clamp01((((x - ax) * dx) + ((y - ay) * dy)) / ((dx * dx) + (dy * dy)));
        var ex = ax + (t * dx) - x;
        var ey = ay + (t * dy) - y;
        return Mathf.Sqrt((ex * ex) + (ey * ey));
    }

    private static Sprite ToSprite(Color[] pixels, string name)
    {
        var texture = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
        texture.name = name;
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.hideFlags = HideFlags.HideAndDontSave;
        texture.SetPixels(pixels);
        // Passing true makes the texture unreadable from the CPU after upload, so its pixels
        // cannot be changed later.
        texture.Apply(false, true);

        var sprite = Sprite.Create(texture, new Rect(0f, 0f, Width, Height), new Vector2(0.5f, 0.5f), 100f);
        sprite.name = name;
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    // A hidden copy of the alert icon, placed under the same parent.
    internal static GameObject Make(RectTransform aware, string name, Sprite sprite, Color color)
    {
        // The copy inherits the alert icon's layout and components, so only the sprite and tint
        // need setting.
        var icon = UnityEngine.Object.Instantiate(aware.gameObject, aware.parent);
        icon.name = name;
        icon.SetActive(false);

        var image = icon.GetComponent<Image>();
        if (image)
        {
            image.sprite = sprite;
            image.color = color;
        }

        return icon;
    }
}
