using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Weather-card art, drawn in code: a 64x64 image per weather's environmental effect.
///
/// Each picture is a handful of shapes with hard edges, drawn back to front with
/// source-over, with soft glows and sparkles on top.
/// </summary>
internal static partial class WeatherIcons
{
    /// <summary>
    /// The Strider's saddle over its blanket, hard-edged, drawn with a drop shadow.
    /// </summary>
    private static void StriderGirthPicture(Canvas canvas)
    {
        Color gold = new(1f, 0.82f, 0.3f);
        Glow(canvas, BoundsX, BoundsX, 30f, gold, 0.45f);

        // Three glowing streaks behind the saddle, each fading toward its left end.
        (float, float, float)[] teams = [(16f, 2f, 24f), (30f, 6f, 30f), (42f, BoundsRy, 26f)];
        foreach ((float bandTop, float x0, float x1) in teams)
        {
            // The added term grows with distance left of x1, so each streak's distance rises
            // toward its left end and it thins and dims that way.
            GlowLine(
                canvas,
                (x, y) => Capsule(x, y, x0, bandTop, x1, bandTop, 0.7f) + Mathf.Max(0f, (x1 - x) * 0.03f),
                gold,
                new Color(1f, 0.95f, 0.75f, 0.8f),
                3f,
                0.45f);
        }

        Shape(canvas, (x, y) => Box(x, y, 23f, 36f, 28f, 60f, 1f), (x, y, depth) =>
        {
            // Strap bright at the top, darker toward the bottom
            float lift =
                Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((y - 36f) / 24f));
            return new Color(0.42f * lift, 0.26f * lift, 0.15f * lift);
        }, 0.4f);
        GlowLine(
            canvas,
            (x, y) => Mathf.Abs(Box(x, y, 21.5f, 49f, 29.5f, 54f, 0.8f)) - 0.6f,
            gold,
            new Color(1f, 0.8f, 0.35f),
            2f,
            0.4f);

        Shape(canvas, (x, y) => Capsule(x, y, 39f, 36f, 41f, 48f, 1f), (x, y, depth) => new Color(0.36f, 0.22f, 0.13f), 0.3f);
        Shape(
            canvas,
            (x, y) => Mathf.Min(
                Mathf.Abs(
                    Ellipse(x, y, 41.5f, 52f, 4.2f, 4f)) - 0.9f,
                Capsule(x, y, 37.5f, 55.5f, 45.5f, 55.5f, 1f)),
                (x, y, depth) => new Color(0.62f, 0.64f, 0.68f),
                0.4f);

        Shape(canvas, (x, y) => Box(x, y, 12f, 30f, 52f, 41f, 3f), (x, y, depth) =>
        {
            // Red wool with a gilt band across the middle
            float band = Mathf.Abs(y - 38.5f) < 1f ? 1f : 0f;
            float weave = 0.92f + 0.08f * Mathf.Sin(
                x * 2.4f) * Mathf.Sin(y * 2.4f);
            Color c = Color.Lerp(
                new Color(0.62f, 0.18f, 0.13f),
                new Color(0.92f, 0.82f, 0.6f), band) * weave;
            c.a = 1f;
            return c;
        }, 0.5f);
        Shape(canvas, (x, y) => Polygon(x, y, StriderSaddle), (x, y, depth) =>
        {
            // Leather; catches the light at the top of the arch
            float lift = Mathf.Lerp(1.2f, 0.6f, Mathf.Clamp01((y - 14f) / 20f)) * (0.75f + 0.25f * Mathf.Clamp01(depth / 2f));
            return new Color(0.6f * lift, 0.37f * lift, 0.2f * lift);
        }, 0.6f);

        canvas.Paint((x, y) =>
        {
            // A faint dashed stitch line across the cloth
            float rows = Mathf.Max(Mathf.Abs(y - 30f) - 0.4f, Mathf.Abs(x - BoundsX) - 15f);
            // The sine sign makes dashes and gaps about 2 pixels each.
            float dash = Mathf.Sin(x * 1.6f) > 0f ? 1f : 0f;
            return new(0.95f, 0.85f, 0.6f, Mathf.Clamp01(0.5f - rows) * dash * 0.7f);
        });
        canvas.Paint((x, y) => new(
            1f, 0.92f, 0.75f,
            Mathf.Clamp01(0.5f - Capsule(x, y, 24f, 26.5f, 36f, 26.5f, 0.7f)) * 0.5f));
        Sparkle(canvas, 52f, 8f, 3f, gold);
        Sparkle(canvas, 54f, 50f, 2f, gold);
        canvas.FadeEdges(4f, false, 4f);
    }

    // The saddle or its blanket, turned by degrees about (cx, cy) and drawn at scale
    // times its card size.
    private static float MiniSaddle(float x, float y, float cx, float cy, float scale, float degrees, bool blanket)
    {
        Vector2 p = Unturn(x, y, cx, cy, degrees);
        // Points are mapped back into card coordinates, so the saddle and blanket keep their
        // card-sized outlines.
        float lx = BoundsX + ((p.x - cx) / scale);
        float ly = BoundsRx + ((p.y - cy) / scale);
        // Multiplying by scale turns the card-space distance back into canvas pixels, keeping the
        // edge one pixel wide at any size.
        return (blanket ? Box(lx, ly, 12f, 30f, 52f, 41f, 3f) : Polygon(lx, ly, StriderSaddle)) * scale;
    }

    private static void SecondKindlePicture(Canvas canvas)
    {
        Color hot = new Color(1f, 0.45f, 0.12f);
        Glow(canvas, BoundsX, 36f, BoundsX, hot, 0.75f);
        GlowLine(
            canvas,
            (x, y) => Mathf.Abs(Circle(x, y, BoundsX, 36f, 24f)) - 0.8f,
            hot,
            new Color(1f, 0.75f, 0.35f),
            4f,
            0.6f);

        // Sun rays: starbursts around the orb
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f + 0.3f;
            float cx = Mathf.Cos(a), cy = Mathf.Sin(a);
            GlowLine(
                canvas,
                (x, y) => Capsule(x, y, BoundsX + (cx * 26f), 36f + (cy * 26f), BoundsX + (cx * 31f), 36f + (cy * 31f), 0.7f),
                hot,
                new Color(1f, 0.85f, 0.5f),
                2.5f,
                0.6f);
        }

        // Three flames, the middle one tallest, the side ones leaning outward
        Flame(canvas, BoundsX, 34f, 16f, 30f);
        Flame(canvas, 23f, 38f, 9f, 18f, -3f);
        Flame(canvas, 41f, 38f, 9f, 18f, 3f);

        // A heart over the flames
        Shape(canvas, (x, y) => Heart(x, y, BoundsX, 40f, BoundsRy), (x, y, depth) =>
        {
            // dark at the edge, molten inside, brighter where the knots fall
            float mix = Mathf.Clamp01(depth / 6f);
            Color c = Color.Lerp(new Color(0.3f, 0.08f, 0.04f), new Color(1f, 0.55f, 0.15f), mix);
            float knot = Mathf.Min(Mathf.Abs(x - BoundsX - (Mathf.Sin(y * 0.8f) * 2f)), Mathf.Abs(y - 38f - ((x - BoundsX) * 0.4f)));
            return Color.Lerp(c, new Color(1f, 0.95f, 0.7f), Mathf.Clamp01(1f - knot) * Mathf.Clamp01(depth / 2f));
        }, 0.6f);
        Sparkle(canvas, 50f, 14f, 2.5f, hot);
        Sparkle(canvas, 13f, 18f, 2f, hot);
    }

    private static void MorgenPouchPicture(Canvas canvas)
    {
        Color soul = new Color(0.7f, 0.5f, 1f);

        // A glow and a beam rising from the pouch's mouth
        Glow(canvas, BoundsX, 26f, 30f, soul, 0.55f);
        canvas.Paint((x, y) =>
        {
            if (y > 40f)
            {
                return Color.clear;
            }

            // The beam widens by half a pixel per pixel climbed above the pouch's mouth at y 40.
            float road = 3f + ((40f - y) * 0.5f);
            float d = Mathf.Clamp01(1f - (Mathf.Abs(x - BoundsX) / road))
                * Mathf.Clamp01((y - 2f) / 30f);
            return new Color(0.82f, 0.68f, 1f, d * d * 0.45f);
        });

        // Two soul trails drawn in toward the pouch, and a few motes above it
        SoulTrail(canvas, new Vector2(5f, 8f), new Vector2(4f, 36f), new Vector2(29f, 38f), soul, new Color(0.92f, 0.86f, 1f));
        SoulTrail(canvas, new Vector2(59f, 6f), new Vector2(61f, 36f), new Vector2(35f, 38f), soul, new Color(0.92f, 0.86f, 1f));
        Vector3[] motes = [new(26f, 30f, 1f), new(37f, 27f, 1.2f), new(31f, 12f, 0.9f)];
        foreach (Vector3 mote in motes)
        {
            Glow(canvas, mote.x, mote.y, mote.z * 4f, soul, 0.6f);
            canvas.Paint((x, y) => new Color(1f, 0.95f, 1f, Mathf.Clamp01(0.5f - Circle(x, y, mote.x, mote.y, mote.z))));
        }

        // A paw off to the left
        Shape(canvas, (x, y) => Paw(x, y, 17f, 23f, -110f, 2.6f), (x, y, depth) =>
        {
            float lift = 0.8f + (0.25f * Mathf.Clamp01(depth / 1.5f));
            return new Color(0.92f * lift, 0.78f * lift, 0.6f * lift);
        }, 0.6f);
        // A small turned saddle over its blanket, up to the right
        Shape(canvas, (x, y) => MiniSaddle(x, y, 44f, 20f, 0.48f, 15f, true), (x, y, depth) =>
            new Color(0.62f, 0.18f, 0.13f), 0.5f);
        Shape(canvas, (x, y) => MiniSaddle(x, y, 44f, 20f, 0.48f, 15f, false), (x, y, depth) =>
        {
            float lift = 0.75f + (0.4f * Mathf.Clamp01(depth / 1.2f));
            return new Color(0.62f * lift, 0.4f * lift, 0.22f * lift);
        }, 0.5f);
        Shape(canvas, (x, y) =>
        {
            // the pouch: a round body under a narrower neck
            float skull = Ellipse(x, y, BoundsX, 51f, 14f, 10.5f);
            float muzzle = Box(x, y, 26.5f, 39.5f, 37.5f, 46f, 2.5f);
            return Mathf.Min(skull, muzzle);
        }, (x, y, depth) =>
        {
            float mix = (Mathf.Clamp01(depth / 7f) * 0.6f) + (Mathf.Clamp01((40f - x) / 20f) * 0.25f) + (Mathf.Clamp01((52f - y) / 14f) * 0.15f);
            Color c = Color.Lerp(new Color(0.24f, 0.14f, 0.08f), new Color(0.6f, 0.4f, 0.24f), mix);

            // Creases run down the body below the neck
            float braid = Mathf.Min(Mathf.Abs(x - BoundsX - ((y - 47f) * 0.25f)), Mathf.Abs(x - 25f + ((y - 47f) * 0.35f)));
            return Color.Lerp(c, c * 0.7f, Mathf.Clamp01(1f - braid) * Mathf.Clamp01((y - 46f) / 3f) * 0.6f);
        }, 0.6f);
        GlowLine(
            canvas,
            (x, y) => Mathf.Min(Capsule(x, y, 26f, 44f, 38f, 44f, 0.8f), Capsule(x, y, 38f, 44f, 42f, 47f, 0.6f)),
            new Color(0.9f, 0.7f, 0.3f),
            new Color(0.95f, 0.8f, 0.45f),
            1.5f,
            0.3f);
        Glow(canvas, BoundsX, 39f, BoundsRy, soul, 0.8f);
        canvas.Paint((x, y) => new(
            0.95f, 0.88f, 1f,
            Mathf.Clamp01(0.5f - Ellipse(x, y, BoundsX, 39.5f, 5.5f, 1.6f))));

        Sparkle(canvas, 53f, 13f, 2.5f, soul);
        Sparkle(canvas, 11f, 34f, 2f, soul);
    }

    /// <summary>
    /// A shape with a drop shadow and an edge of its own. Area shading comes back as the
    /// fill's depth, 0 at the edge, for shapes that want a raised feel.
    /// </summary>
    private static void Shape(
        Canvas canvas,
        System.Func<float, float, float> shape,
        System.Func<float, float, float, Color> fill,
        float shadow = 0.6f)
    {
        // Both buffers are indexed row-major as py * Size + px and cover the whole canvas, so a
        // fill outside the canvas is never asked for.
        float[] alpha = new float[Size * Size];
        float[] depth = new float[Size * Size];
        for (int py = 0; py < Size; py++)
        {
            for (int px = 0; px < Size; px++)
            {
                int i = (py * Size) + px;
                // Shapes are sampled at pixel centres, so a signed distance of 0 lands half a
                // pixel inside the pixel's corner grid.
                float distance = shape(px + 0.5f, py + 0.5f);
                // Depth is the negated signed distance: 0 on the edge and growing inward, so fills
                // can shade by how far a pixel sits inside the shape.
                depth[i] = -distance;
                // A one-pixel antialiased edge: distance -0.5 gives full alpha, +0.5 gives none,
                // and 0 on the edge gives 0.5.
                alpha[i] = Mathf.Clamp01(0.5f - distance);
            }
        }

        // A shadow strength of 0 skips the blur and the shadow pass entirely.
        if (shadow > 0f)
        {
            float[] soft = Canvas.Blur(alpha, 1);
            // Starting at Size skips the top row, because each pixel reads the blurred alpha one
            // row above it; the shadow lands one pixel below the shape.
            for (int i = Size; i < soft.Length; i++)
            {
                canvas.Blend(i, new Color(0f, 0f, 0f, soft[i - Size] * shadow));
            }
        }

        // The shadow is blended over the whole canvas before any fill, so the shape always sits on
        // top of its own shadow.
        for (int i = 0; i < alpha.Length; i++)
        {
            // Pixels the shape doesn't reach are skipped, so the fill callback is only run where
            // it can show.
            if (alpha[i] <= 0f)
            {
                continue;
            }

            // The flat index is turned back into pixel-centre coordinates to match how the shape
            // was sampled.
            Color c = fill(i % Size + 0.5f, i / Size + 0.5f, depth[i]);
            // The fill's own alpha is kept and scaled by edge coverage, so a translucent fill
            // stays translucent inside the shape.
            canvas.Blend(i, new Color(c.r, c.g, c.b, c.a * alpha[i]));
        }
    }

    // A line that glows: the stroke, and a bloom that falls off away from it.
    private static void GlowLine(
        Canvas canvas,
        System.Func<float, float, float> line,
        Color glow,
        Color core,
        float width,
        float strength)
    {
        canvas.Paint((x, y) =>
        {
            float distance = line(x, y);
            // Distances inside the line count as 0, so the bloom is at full strength over the
            // stroke and falls off quadratically to 0 at width pixels out. For width 3, a pixel
            // 1.5 away gets (0.5)^2 = 0.25 times strength.
            float heat = Mathf.Pow(Mathf.Clamp01(1f - (Mathf.Max(distance, 0f) / width)), 2f) * strength;
            // The solid core is laid over the bloom, so the stroke stays crisp where both overlap.
            return Canvas.Over(
                new Color(
                    glow.r, glow.g, glow.b,
                    heat),
                new Color(
                    core.r, core.g, core.b,
                    Mathf.Clamp01(
                        0.5f - distance)));
        });
    }

    // A flame as an outer teardrop with a bright inner core.
    // by is where the flame's base sits; lean pushes the tip over.
    private static void Flame(
        Canvas canvas,
        float cx,
        float by,
        float width,
        float height,
        float lean = 0f)
    {
        float half = width / 2f;
        // The outline runs from the left base point up to the tip and back down the right side;
        // the tip is shifted by the full lean and the shoulders by half of it, so the flame bends
        // rather than slants.
        Vector2[] outer =
            [
            new Vector2(cx - half, by - half),
            new Vector2(
                cx + (lean * 0.5f) - (width * 0.28f),
                by - (height * 0.6f)),
            new Vector2(cx + lean, by - height),
            new Vector2(
                cx + (lean * 0.5f) + (width * 0.28f),
                by - (height * 0.6f)),
            new Vector2(cx + half, by - half)
            ];
        canvas.Paint((x, y) =>
        {
            // The base circle rounds off the bottom of the polygon; a union is the minimum of the
            // two distances.
            float flame = Mathf.Min(Polygon(x, y, outer), Circle(x, y, cx, by - half, half));
            // More than a pixel outside the flame nothing can show, so the core and colour work is
            // skipped.
            if (flame > 1f)
            {
                return Color.clear;
            }

            float core = Mathf.Min(Circle(x, y, cx, by - (width * 0.4f), width * 0.25f), Capsule(x, y, cx, by - (width * 0.4f), cx + (lean * 0.4f), by - (height * 0.5f), width * 0.12f));
            // Heat reaches 1 at 0.35 of the width inside the edge; for width 16 that is 5.6 pixels
            // in, where the flame turns from red-orange toward yellow.
            float heat = Mathf.Clamp01(-flame / (width * 0.35f));
            return Canvas.Over(
                new Color(
                    1f, Mathf.Lerp(0.3f, 0.62f, heat),
                    Mathf.Lerp(0.06f, 0.14f, heat),
                    Mathf.Clamp01(0.5f - flame)),
                new Color(
                    1f, 0.93f, 0.62f,
                    Mathf.Clamp01(
                        0.5f - core)));
        });
    }

    // A sun: a soft halo behind a disc with broad rays; scale sizes it about its centre.
    private static void Sun(Canvas canvas, float cx = 32f, float cy = 32f, float scale = 1f)
    {
        Color halo = new(1f, 0.6f, 0.1f);
        Color core = new(1f, 0.97f, 0.75f);
        Color mid = new(1f, 0.85f, 0.15f);
        Color rim = new(0.98f, 0.55f, 0.05f);
        canvas.Paint((x, y) =>
        {
            // Dividing by scale measures distance in unscaled sun units, so the ray and disc sizes
            // below hold at any scale.
            float dx = (x - cx) / scale;
            float dy = (y - cy) / scale;
            float distance = Mathf.Sqrt(((dx * dx) + (dy * dy)));

            // Twelve broad rays: abs of cos of six times the angle, raised to 2.2
            float raw = Mathf.Abs(
                Mathf.Cos(
                    Mathf.Atan2(dy, dx) * 6f));
            // The disc radius swings between 14 between rays and 23 on a ray tip; the power of 2.2
            // narrows the tips.
            float spread = 14f + (9f * Mathf.Pow(raw, 2.2f));
            // Multiplying back by scale keeps the antialiased edge about 1.2 canvas pixels wide
            // whatever the sun's size.
            float disc = Mathf.Clamp01(((spread - distance) * scale / 1.2f) + 0.5f);

            // Hot at the heart, cooling toward the rim
            float heart =
                Mathf.Clamp01(
                    distance / spread);
            // Two-stage gradient: core to mid over the inner half of the disc, mid to rim over the
            // outer half.
            Color face = heart < 0.5f ? Color.Lerp(core, mid, heart / 0.5f) : Color.Lerp(mid, rim, (heart - 0.5f) / 0.5f);
            // The halo reaches out 31 canvas pixels whatever the scale, fading quadratically.
            float glow = Mathf.Pow(Mathf.Clamp01(1f - (distance / 31f)), 2f) * 0.85f;
            return Canvas.Over(
                new Color(
                    halo.r, halo.g, halo.b,
                    glow),
                new Color(
                    face.r, face.g, face.b,
                    disc));
        });
    }

    // A misty forest: cool backlight, dark spruces and banks of fog shaded by the
    // smoke art.
    private static void MistPicture(Canvas canvas)
    {
        Color far = new Color(0.58f, 0.63f, 0.71f);
        Color near = new Color(0.20f, 0.27f, 0.3f);

        // Cold backlight behind the whole thing
        Glow(canvas, BoundsX, 36f, BoundsX, new Color(0.7f, 0.78f, 0.9f), 0.35f);

        // Two pale distant pines, with a mist bank drawn over them
        canvas.Paint((x, y) => new(
            far.r, far.g, far.b,
            Mathf.Clamp01(
                0.5f - Mathf.Min(
                    Spruce(x, y, 44f, 12f, BoundsRx, 18f),
                    Spruce(x, y, 56f, 19f, 22f, 14f))) * 0.8f));
        FogLayer(canvas, 37f, 6f, new Color(0.85f, 0.88f, 0.93f), 0.85f, 0f);

        // The nearest spruce, dark, lit a little brighter on its left side
        Shape(canvas, (x, y) => Spruce(x, y, 21f, 8f, 44f, BoundsRx), (x, y, depth) =>
        {
            float shell = Mathf.Lerp(
                1.25f,
                0.85f,
                Mathf.Clamp01(
                    (x - 9f) / 24f)) * (0.85f + (0.15f * Mathf.Clamp01(depth / 1.5f)));
            return new Color(
                near.r * shell,
                near.g * shell,
                near.b * shell);
        }, 0.3f);

        // A low bank rolling over its foot, then a thin high drift near the top
        FogLayer(canvas, 54f, 7f, new Color(0.9f, 0.92f, 0.96f), 0.95f, 2f);
        FogLayer(canvas, 22f, 4f, new Color(0.88f, 0.9f, 0.95f), 0.4f, 4f);
    }

    // A spruce silhouette in icon pixels: a stubby trunk under three stacked boughs.
    private static float Spruce(float x, float y, float cx, float top, float h, float w)
    {
        // The trunk is a sharp box running from 0.9 of the height down to 3 pixels below it, so it
        // shows under the lowest bough.
        float d = Box(x, y, cx - (w * 0.06f), top + (h * 0.9f), cx + (w * 0.06f), top + h + 3f, 0f);
        for (int i = 0; i < 3; i++)
        {
            // Each bough starts 0.24 of the height lower than the last and widens by 0.12 of the
            // width, so the three triangles overlap into one stepped outline.
            float bot = top + (i * 0.24f * h);
            float peak = top + ((0.4f + (i * 0.3f)) * h);
            float half = w * (0.26f + (0.12f * i));
            d = Mathf.Min(d, Polygon(x, y, [new Vector2(cx, bot), new Vector2(cx + half, peak), new Vector2(cx - half, peak)]));
        }

        return d;
    }

    // One band of fog: a soft horizontal band around a wavy centre line, faded toward
    // the side edges and shaded by the smoke art.
    private static void FogLayer(Canvas canvas, float cy, float thick, Color tint, float strength, float phase)
    {
        Pixels smoke = GameArt.Get("Smoked");
        canvas.Paint((x, y) =>
        {
            // The centre line of the band waves by 1.5 pixels with a period of about 44 pixels;
            // phase shifts the wave so stacked layers don't line up.
            float deck = cy + (Mathf.Sin((x / 7f) + phase) * 1.5f);
            float depth = (y - deck) / thick;
            // A Gaussian across the band, depth 1 (one thickness away) keeps exp(-2), about 0.14,
            // of the strength; the smoothstep fades the band out over the last few pixels at the
            // left and right edges.
            float body =
                Mathf.Exp(-(depth * depth) * 2f)
                * strength
                * Mathf.SmoothStep(
                    0f,
                    1f,
                    Mathf.Min(x, Size - x) / BoundsRy);
            float luminance =
                SmokeShade(
                    smoke,
                    (x + (phase * BoundsRy)) / Size,
                    y / Size);
            return new Color(
                Mathf.Clamp01(tint.r * luminance),
                Mathf.Clamp01(tint.g * luminance),
                Mathf.Clamp01(tint.b * luminance),
                Mathf.Clamp01(body));
        });
    }

    // A cloud bank: overlapping puffs cut off softly above the bottom line, shaded
    // from the top colour at the crest to the underside colour at the bottom.
    private static void FogBank(
        Canvas canvas,
        Vector3[] puffs,
        float bottom,
        Color top,
        Color under,
        float strength,
        float shift)
    {
        Pixels smoke = GameArt.Get("Smoked");
        // Crest is the highest top of any puff (smallest y), and the colour gradient starts there.
        // An empty puffs array leaves it at float.MaxValue and every pixel transparent.
        float crest = float.MaxValue;
        foreach (Vector3 puff in puffs)
        {
            crest = Mathf.Min(crest, puff.y - puff.z);
        }

        canvas.Paint((x, y) =>
        {
            float body = float.MaxValue;
            foreach (Vector3 puff in puffs)
            {
                body = Mathf.Min(body, Circle(x, y, puff.x, puff.y, puff.z));
            }

            // Dividing the distance by 4 gives the puffs a soft edge about 4 pixels wide instead
            // of one.
            float mask =
                Mathf.Clamp01(
                    0.5f - (body / 4f))
                * Mathf.Clamp01((bottom - y) / BoundsRy)
                * Mathf.SmoothStep(
                    0f,
                    1f,
                    Mathf.Min(x, Size - x) / 9f)
                * strength;
            if (mask <= 0f)
            {
                return Color.clear;
            }

            // Pixels deeper inside the puffs get up to 8% less lift than those at the edge, so the
            // cores read slightly darker.
            float luminance = SmokeShade(smoke, (x + shift) / Size, y / Size)
                * (1f + (0.08f * Mathf.Clamp01(1f + (body / 4f))));
            Color sky = Color.Lerp(top, under, Mathf.Clamp01((y - crest) / (bottom - crest)));
            return new Color(
                Mathf.Clamp01(sky.r * luminance),
                Mathf.Clamp01(sky.g * luminance),
                Mathf.Clamp01(sky.b * luminance),
                mask);
        });
    }

    /// <summary>
    /// The smoke art's shade at one point, as a brightness multiplier around its mean
    /// luminance, held to 0.65..1.35. No art or a near-transparent pixel reads 1, so
    /// the fog keeps its flat tint.
    /// </summary>
    private static float SmokeShade(Pixels smoke, float u, float v)
    {
        if (smoke == null)
        {
            return 1f;
        }

        // Coordinates wrap into 0..1, so shifted or offset sampling tiles the smoke art.
        Color art = smoke.Sample(Mathf.Repeat(u, 1f), Mathf.Repeat(v, 1f));
        if (art.a <= 0.05f)
        {
            return 1f;
        }

        float grey = (art.r + art.g + art.b) / 3f;
        // A grey 0.1 above the art's mean gives 1 + 0.14 = 1.14; the clamp keeps strong contrast
        // from blowing out or blacking the fog.
        return Mathf.Clamp(1f + (1.4f * (grey - smoke.MeanLuminance)), 0.65f, 1.35f);
    }

    private static void TrueSightPicture(Canvas canvas)
    {
        Color eye = new Color(0.45f, 0.85f, 1f);

        // A wavy ring of purple smoke around the eye, gone toward the middle and the rim.
        Color mist = new Color(0.6f, 0.55f, 0.72f);
        Pixels smoke = GameArt.Get("Smoked");
        canvas.Paint((x, y) =>
        {
            float rx = x - BoundsX;
            float ry = y - BoundsX;
            // Six sine lobes around the angle push the ring radius in and out by 1.5 pixels,
            // giving the smoke its wavy outline.
            float ring = Mathf.Sqrt((rx * rx) + (ry * ry)) + (Mathf.Sin(Mathf.Atan2(ry, rx) * 6f) * 1.5f);
            // The smoke fades in between radius 13 and 20 and out between 25 and 34, so the eye
            // itself stays clear.
            float cloak =
                Mathf.SmoothStep(
                    0f,
                    1f,
                    (ring - 13f) / 7f)
                * Mathf.SmoothStep(
                    0f,
                    1f,
                    (34f - ring) / 9f) * 0.95f;
            float luminance = SmokeShade(smoke, x / Size, y / Size);
            return new Color(
                Mathf.Clamp01(
                    mist.r * luminance),
                Mathf.Clamp01(
                    mist.g * luminance),
                Mathf.Clamp01(
                    mist.b * luminance),
                cloak);
        });
        Glow(canvas, BoundsX, BoundsX, 22f, eye, 0.5f);
        canvas.Paint((x, y) =>
        {
            // The eye shape is where two radius-20 circles centred 14 pixels above and below the
            // middle overlap: the larger of two distances is their intersection.
            float lid = Mathf.Max(
                Circle(x, y, BoundsX, 46f, 20f),
                Circle(x, y, BoundsX, 18f, 20f));
            // Past two pixels outside the lids even the rim line is fully transparent, so the
            // pixel is left alone.
            if (lid > 2f)
            {
                return Color.clear;
            }

            float iris =
                Circle(
                    x,
                    y,
                    BoundsX,
                    BoundsX,
                    6.5f);
            // Slit runs from 0 at the iris centre to 1 at its edge, turning the iris from pale
            // cyan in the middle to deeper blue at the rim.
            float slit = Mathf.Clamp01((iris + 6.5f) / 6.5f);
            Color white = new Color(
                0.9f, 0.92f, 0.95f,
                Mathf.Clamp01(
                    0.5f - lid));
            // The iris is clipped by the lids, so it never shows past the eye's outline.
            Color blue = new Color(Mathf.Lerp(0.75f, 0.15f, slit), Mathf.Lerp(1f, 0.6f, slit), 1f, Mathf.Clamp01(0.5f - iris) * Mathf.Clamp01(0.5f - lid));
            Color dark = new Color(
                0.04f, 0.08f, 0.16f,
                Mathf.Clamp01(
                    0.5f - Circle(
                        x,
                        y,
                        BoundsX,
                        BoundsX,
                        2.6f)));
            Color glint = new Color(
                1f, 1f, 1f,
                Mathf.Clamp01(
                    0.5f - Circle(
                        x,
                        y,
                        30f,
                        30f,
                        1.2f)));
            Color rim = new Color(
                0.2f, 0.25f, 0.38f,
                Mathf.Clamp01(
                    0.5f - (Mathf.Abs(lid) - 0.8f)));
            // Layers go white, iris, pupil, glint, then the lid outline last so it always stays on
            // top.
            return Canvas.Over(Canvas.Over(Canvas.Over(Canvas.Over(white, blue), dark), glint), rim);
        });

        Sparkle(canvas, 50f, 14f, 3f, eye);
        Sparkle(canvas, 14f, 50f, 2.5f, eye);
    }
}
