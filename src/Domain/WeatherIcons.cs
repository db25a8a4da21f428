using System;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// The per-weather pictures, drawn in code rather than from bundled art.
///
/// Every shape is a signed distance function — positive outside, negative
/// inside — and that distance is turned into a soft alpha edge, with blurred
/// copies of the shapes giving the drop shadows.
/// </summary>
internal static partial class WeatherIcons
{
    private const int Size = 64;

    internal static Func<string, (int, int, Color[])?>? PreviewArt;

    private static Sprite? _flap;

    private static Sprite? _bounds;

    // The ring's centre and radii, in pixels.
    private const float BoundsX = 32f;
    private const float BoundsY = 45f;
    private const float BoundsRx = 28f;
    private const float BoundsRy = 10f;
    private const int BoundsDashes = 22;

    private static Sprite? _hourglass;

    private static Sprite? _ritesBook;

    private const float HushShift = 5f;

    private const int HornSteps = 20;

    /// <summary>
    /// The weather's bordered picture, or null where art could not be made.
    /// </summary>
    internal static Sprite? For(WeatherKind kind)
    {
        // Unity's overloaded bool check treats a destroyed sprite as false, so such a sprite is
        // rebuilt rather than returned.
        if (Cache.TryGetValue(kind, out Sprite? cached) && cached)
        {
            return cached;
        }

        Canvas? canvas = Picture(kind);
        if (canvas is null)
        {
            return null;
        }

        Sprite sprite = canvas.ToSprite($"TempestRite_{kind}");
        Cache[kind] = sprite;

        return sprite;
    }

    /// <summary>
    /// The picture's raw pixels, without the engine's sprite machinery.
    /// </summary>
    internal static Color[]? Render(WeatherKind kind)
        => Picture(kind)?.Colors;

    internal static Sprite? Flap()
    {
        // The same bool check: a destroyed or missing sprite is built again.
        if (!_flap)
        {
            return _flap = FlapPicture().ToSprite("TempestRite_Flap");
        }

        return _flap;
    }

    internal static Color[] RenderFlap()
        => FlapPicture().Colors;

    // A line through a chain of points, as the union of one capsule per segment.
    private static float Zigzag(float x, float y, Vector2[] points, float r)
    {
        // A min over distances is the union of the capsules.
        float d = float.MaxValue;
        // With fewer than two points there are no segments, and the result stays float.MaxValue,
        // so nothing is drawn.
        for (int i = 1; i < points.Length; i++)
        {
            d = Mathf.Min(d, Capsule(x, y, points[i - 1].x, points[i - 1].y, points[i].x, points[i].y, r));
        }

        return d;
    }

    private static Canvas FlapPicture()
    {
        var v = new Canvas();
        var light = new Color(0.35f, 0.72f, 1f);

        Glow(v, BoundsX, 30f, 31f, light, 0.5f);

        // The ground under the stone, its shade growing toward the bottom.
        v.Paint((x, y) =>
        {
            float stone = Ellipse(x, y, BoundsX, 58f, 25f, 6.5f);
            // The shade changes over the 10 pixels from y = 52 to 62; BoundsRy is reused here as
            // that length.
            float shade = Mathf.Lerp(1.05f, 0.6f, Mathf.Clamp01((y - 52f) / BoundsRy));

            return new Color(0.30f * shade, 0.40f * shade, 0.19f * shade, Mathf.Clamp01(-stone / 3f) * 0.95f);
        });

        Shape(v, (x, y) => Polygon(x, y, RuneStone), (x, y, depth) =>
        {
            float shade = Mathf.Lerp(0.72f, 0.38f, Mathf.Clamp01((y - 8f) / 50f))
                * Mathf.Lerp(1.12f, 0.8f, Mathf.Clamp01((x - (BoundsX - 14f)) / BoundsRx));
            // The stone lightens up to 2.5 pixels inside its edge, which gives a bevel.
            shade *= 0.72f + 0.28f * Mathf.Clamp01(depth / 2.5f);

            return new Color(shade * 0.97f, shade, shade * 1.04f, 1f);
        }, 0.6f);

        // The shadow underneath, then the sign itself, then its glow and soul.
        v.Paint((x, y) => new Color(0.08f, 0.08f, 0.1f, Mathf.Clamp01(0.5f - Zigzag(x, y, RuneBolt, 2.2f)) * 0.85f));
        GlowLine(v, (x, y) => Zigzag(x, y, RuneBolt, 1.3f), light, new Color(0.88f, 0.97f, 1f), 6f, 0.85f);

        // Two bursts of sparks, right and left.
        GlowLine(v, (x, y) => Zigzag(x, y, SparkRight, 0.55f), light, new Color(0.85f, 0.96f, 1f), 3.5f, 0.7f);
        GlowLine(v, (x, y) => Zigzag(x, y, SparkLeft, 0.55f), light, new Color(0.85f, 0.96f, 1f), 3.5f, 0.7f);

        // A pair of small stars.
        Sparkle(v, 51f, 22f, 2f, light);
        Sparkle(v, 13f, 33f, 1.6f, light);

        return v;
    }

    internal static Sprite? Bounds()
    {
        if (!_bounds)
        {
            return _bounds = BoundsPicture().ToSprite("TempestRite_Bounds");
        }

        return _bounds;
    }

    internal static Color[] RenderBounds()
        => BoundsPicture().Colors;

    // The ring is painted in two bands, far then near, so the longhouse sits
    // between them.
    private static Canvas BoundsPicture()
    {
        var v = new Canvas();
        var dash = new Color(1f, 0.6f, 0.2f);

        Glow(v, BoundsX, 40f, 31f, dash, 0.4f);

        v.Paint((x, y) =>
        {
            float wood = Mathf.Clamp01(-Ellipse(x, y, BoundsX, 48f, BoundsRx + 3f, BoundsRy + 3f) / 4f);
            float shade = Mathf.Lerp(1.05f, 0.55f, Mathf.Clamp01((y - 37f) / 22f));

            return new Color(0.33f * shade, 0.42f * shade, 0.20f * shade, wood * 0.95f);
        });

        BoundsRing(v, far: true);

        // The longhouse, scaled down into the ring.
        Shape(v, (x, y) => LonghouseShape((x - 15f) * 1.882353f, (y - 12f) * 1.882353f) / 1.882353f, (x, y, depth) =>
        {
            // Pixels above y = 33.3 take the lighter roof colour; those below take the darker wall
            // colour.
            bool back = y < 33.3f;
            float shade = Mathf.Lerp(1.15f, 0.7f, Mathf.Clamp01((y - 14f) / 29f))
                * (0.8f + 0.2f * Mathf.Clamp01(depth / 1.2f));

            return back
                ? new Color(0.62f * shade, 0.44f * shade, 0.24f * shade, 1f)
                : new Color(0.50f * shade, 0.32f * shade, 0.18f * shade, 1f);
        }, 0.6f);

        // Light from the hall's doorway, and last the front band — a ring
        // segment ahead of the hall passes over it.
        v.Paint((x, y) =>
        {
            float window = Box(x, y, 29.4f, 35.4f, 34.6f, 43f, 1.4f);

            return new Color(1f, 0.72f, 0.3f, Mathf.Clamp01(0.5f - window) * 0.95f);
        });

        // A small warm glow placed on the doorway, before the near band is painted over it.
        Glow(v, BoundsX, 41f, 6f, dash, 0.5f);

        BoundsRing(v, far: false);

        return v;
    }

    // One band of the ring. A pixel belongs to the far band above the ring's
    // centre line and to the near band below it.
    private static void BoundsRing(Canvas canvas, bool far)
    {
        canvas.Paint((x, y) =>
        {
            // Each pixel belongs to exactly one band, so painting both bands covers the whole ring
            // once, with no overlap and no gap.
            if (far != y < BoundsY)
            {
                return Color.clear;
            }

            float ux = (x - BoundsX) / BoundsRx;
            float uy = (y - BoundsY) / BoundsRy;
            // The angle is scaled to dash units, one per dash; adding 0.25 turns the pattern a
            // quarter dash. along is the distance from the nearest whole dash, from 0 at a dash's
            // middle to 0.5 halfway between two dashes.
            float angle = Mathf.Atan2(uy, ux) / (Mathf.PI * 2f) * BoundsDashes + 0.25f;
            float along = Mathf.Abs(angle - Mathf.Round(angle));

            // The slot's own width in pixels: the band is elliptical, so a
            // step of angle covers more pixels at the sides than at the ends.
            float speed = Mathf.Sqrt((BoundsRy * BoundsRy) * ux * ux + (BoundsRx * BoundsRx) * uy * uy)
                / Mathf.Max(0.001f, Mathf.Sqrt(ux * ux + uy * uy));
            // The pixel length of one dash step at this point of the ring. At the sides (uy = 0)
            // speed is BoundsRy = 10, about 2.86 pixels per step; at the top and bottom it is
            // BoundsRx = 28, about 8 pixels per step.
            float across = Mathf.PI * 2f * speed / BoundsDashes;

            // The stroke's distance is the larger of the distance across the band and the distance
            // along the slot. along - 0.27 is negative within 0.27 of a dash's middle, so each
            // dash fills about 54% of its step, and multiplying by across turns that into pixels.
            float stroke = Mathf.Max(
                Mathf.Abs(Ellipse(x, y, BoundsX, BoundsY, BoundsRx, BoundsRy)) - (far ? 0.75f : 1f),
                (along - 0.27f) * across);
            float atBand = far ? 0.55f : 1f;
            // The glow falls off to nothing 3 pixels outside the stroke, squared for a softer
            // tail; the far band is dimmed to 0.55.
            float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(stroke, 0f) / 3f), 2f) * 0.6f * atBand;

            return Canvas.Over(
                new Color(1f, 0.55f, 0.15f, glow),
                new Color(1f, 0.85f, 0.5f, Mathf.Clamp01(0.5f - stroke) * atBand));
        });
    }

    internal static Sprite? Hourglass()
    {
        if (!_hourglass)
        {
            return _hourglass = HourglassPicture().ToSprite("TempestRite_Hourglass");
        }

        return _hourglass;
    }

    internal static Color[] RenderHourglass()
        => HourglassPicture().Colors;

    // The pane's inside distance: a glass pinched at the middle, capped at
    // the top and bottom.
    private static float Glass(float x, float y)
    {
        // The glass is centred on (32, 32) and spans 19 pixels above and below the centre. t runs
        // from 0 at the waist to 1 at 19 pixels out.
        float t = Mathf.Clamp01(Mathf.Abs(y - BoundsX) / 19f);
        // The half width is 1.8 at the waist (t = 0). At t = 1 it is 1.8 + 11 × 0.65 = 8.95,
        // because the cubic term pulls the bulbs back in near the caps.
        float half = 1.8f + 11f * Mathf.Sin(t * Mathf.PI * 0.5f) * (1f - 0.35f * t * t * t);

        return Mathf.Max(Mathf.Abs(x - BoundsX) - half, Mathf.Abs(y - BoundsX) - 19.5f);
    }

    private static Canvas HourglassPicture()
    {
        var v = new Canvas();
        var sand = new Color(1f, 0.55f, 0.15f);

        Glow(v, BoundsX, 40f, 26f, sand, 0.5f);

        // Boards then posts; the blurred drop turns them and the glass into a
        // shadow.
        var frame = new[]
        {
            (Func<float, float, float>)((x, y) => Mathf.Min(Box(x, y, 12f, 6f, 52f, 13f, 2.5f), Box(x, y, 12f, 51f, 52f, 58f, 2.5f))),
            (x, y) => Mathf.Min(Capsule(x, y, 16f, 12f, 16f, 52f, 1.8f), Capsule(x, y, 48f, 12f, 48f, 52f, 1.8f)),
        };
        var v2 = new float[Size * Size];

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                // Shapes are sampled at pixel centres, so a pixel spans x to x + 1.
                float cx = x + 0.5f;
                float cy = y + 0.5f;

                // Coverage is 0.5 minus the distance, clamped: full at half a pixel inside the
                // edge, none at half a pixel outside, which gives a one-pixel soft edge.
                v2[y * Size + x] = Mathf.Clamp01(0.5f - Mathf.Min(
                    Mathf.Min(frame[0](cx, cy), frame[1](cx, cy)), Glass(cx, cy)));
            }
        }

        float[] soft = Canvas.Blur(v2, 2);

        // The blurred mask is read one row up (i - Size), so the shadow lands one pixel below the
        // shapes; starting at Size keeps the index in range, and the top row gets no shadow.
        for (int i = Size; i < soft.Length; i++)
        {
            v.Blend(i, new Color(0f, 0f, 0f, soft[i - Size] * 0.55f));
        }

        // Posts, then glass, then sand over them both.
        v.Paint((x, y) => new Color(0.32f, 0.19f, 0.10f, Mathf.Clamp01(0.5f - frame[1](x, y))));

        v.Paint((x, y) =>
        {
            float inside = Glass(x, y);
            float rim = Mathf.Clamp01(1f - Mathf.Abs(inside + 0.8f) / 1.2f);

            return new Color(0.8f, 0.9f, 1f, Mathf.Clamp01(0.5f - inside) * (0.22f + 0.5f * rim));
        });

        // Sand in the upper chamber, a mound in the lower, and the thin
        // stream between them.
        v.Paint((x, y) =>
        {
            float stream = Glass(x, y) + 1.2f;
            // Rows run top-down. The upper chamber's sand fills the glass from y = 22 down to the
            // waist, and the mound fills the lower chamber below a parabola that peaks at y = 41.
            // Both are inset 1.2 pixels from the pane.
            float heap = Mathf.Max(Mathf.Max(stream, 22f - y), y - BoundsX);
            float mound = Mathf.Max(stream, 41f + 0.09f * (x - BoundsX) * (x - BoundsX) - y);
            // A thin capsule joining the two heaps of sand, drawn as the falling stream.
            float drop = Capsule(x, y, BoundsX, 30f, BoundsX, 44f, 0.6f);
            float inside = Mathf.Min(Mathf.Min(heap, mound), drop);
            float fire = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(inside, 0f) / 4f), 2f) * 0.55f;
            float core = Mathf.Clamp01(-inside / 4f);

            var colour = new Color(1f, Mathf.Lerp(0.6f, 0.8f, core), Mathf.Lerp(0.18f, 0.4f, core), Mathf.Clamp01(0.5f - inside));

            return Canvas.Over(new Color(1f, 0.5f, 0.12f, fire), colour);
        });

        // The boards again, so the pane sits behind them.
        v.Paint((x, y) =>
        {
            // The boards are painted last so the pane and sand tuck under them.
            float part = frame[0](x, y);
            float shade = 0.8f + 0.2f * Mathf.Clamp01(-part / 2f);

            return new Color(0.5f * shade, 0.29f * shade, 0.15f * shade, Mathf.Clamp01(0.5f - part));
        });

        return v;
    }

    internal static Sprite? RitesBook()
    {
        if (!_ritesBook)
        {
            return _ritesBook = RitesBookPicture().ToSprite("TempestRite_RitesBook");
        }

        return _ritesBook;
    }

    internal static Color[] RenderRitesBook()
        => RitesBookPicture().Colors;

    private static float PageShape(float x, float y, float dy)
    {
        // The page and its mirror, meeting at the spine.
        return Mathf.Min(Polygon(x, y - dy, BookPage), Polygon(BoundsX - (x - BoundsX), y - dy, BookPage));
    }

    private static Canvas RitesBookPicture()
    {
        var v = new Canvas();
        var rawhide = new Color(0.35f, 0.24f, 0.15f);
        var edge = new Color(0.45f, 0.25f, 0.13f);
        var lit = new Color(1f, 0.55f, 0.15f);

        Glow(v, 46f, 38f, 22f, lit, 0.45f);

        // The page's thick edge, shadowed first, then drawn beneath the page.
        float[] hard = new float[Size * Size];
        var mask = new float[Size * Size];
        const float edgeDy = 3.5f;

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                int i = y * Size + x;

                // The edge is the page shape moved down 3.5 pixels and grown by 2, so it peeks out
                // below and around the pages painted over it later.
                mask[i] = PageShape(x + 0.5f, y + 0.5f, edgeDy) - 2f;
                hard[i] = Mathf.Clamp01(0.5f - mask[i]);
            }
        }

        float[] soft = Canvas.Blur(hard, 2);

        for (int i = Size; i < soft.Length; i++)
        {
            v.Blend(i, new Color(0f, 0f, 0f, soft[i - Size] * 0.6f));
        }

        for (int i = 0; i < hard.Length; i++)
        {
            if (hard[i] <= 0f)
            {
                continue;
            }

            float shade = 0.8f + 0.2f * Mathf.Clamp01(-mask[i] / 2f);
            v.Blend(i, new Color(edge.r * shade, edge.g * shade, edge.b * shade, hard[i]));
        }

        // The pages, then the spine strip, then the writing and the clasp.
        v.Paint((x, y) =>
        {
            float page = PageShape(x, y, 0f);
            float shade = Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(Mathf.Abs(x - BoundsX) / 9f));

            return new Color(0.95f * shade, 0.88f * shade, 0.72f * shade, Mathf.Clamp01(0.5f - page));
        });

        v.Paint((x, y) =>
        {
            float spine = Capsule(x, y, BoundsX, 24f, BoundsX, 54f, 0.6f);

            return new Color(rawhide.r, rawhide.g, rawhide.b, Mathf.Clamp01(0.5f - spine) * 0.8f);
        });

        v.Paint((x, y) =>
        {
            // Four slanted strokes down the left page.
            float strap = Mathf.Min(
                Mathf.Min(Capsule(x, y, 10f, 25f, 27f, 28.5f, 0.8f), Capsule(x, y, 10f, 31f, 27f, 34.5f, 0.8f)),
                Mathf.Min(Capsule(x, y, 10f, 37f, 27f, 40.5f, 0.8f), Capsule(x, y, 10f, 43f, 22f, 45f, 0.8f)));

            return new Color(0.4f, 0.3f, 0.22f, Mathf.Clamp01(0.5f - strap) * 0.85f);
        });

        v.Paint((x, y) =>
        {
            const float right = 42f;
            float pendant = Mathf.Min(
                Capsule(x, y, right, 26f, right, 47f, 1.6f),
                Mathf.Min(Capsule(x, y, right, 27f, 51f, 33f, 1.6f), Capsule(x, y, right, 35f, 51f, 41f, 1.6f)));
            float fire = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(pendant, 0f) / 4f), 2f) * 0.7f;

            return Canvas.Over(new Color(1f, 0.5f, 0.12f, fire), new Color(0.95f, 0.45f, 0.08f, Mathf.Clamp01(0.5f - pendant)));
        });

        return v;
    }

    // -------------------------------------------------------- big-button tabs

    // Rite-group emblems for the top-row icon buttons, drawn at 64x64. No
    // border — the button holds the frame. Each shape is a flat grey
    // silhouette with a drop shadow.
    internal static Sprite Tab(RiteGroup group)
    {
        if (TabCache.TryGetValue(group, out Sprite? cached) && cached)
        {
            return cached;
        }

        Sprite sprite = TabPicture(group).ToSprite($"TempestRite_Tab{group}");
        TabCache[group] = sprite;

        return sprite;
    }

    internal static Color[] RenderTab(RiteGroup group)
        => TabPicture(group).Colors;

    private static Canvas TabPicture(RiteGroup group)
    {
        // Any group not listed falls back to the skull.
        Func<float, float, float> shape = group switch
        {
            RiteGroup.Atmospheric => StormShape,
            RiteGroup.Celestial => MoonShape,
            RiteGroup.BiomeMastery => MountainShape,
            RiteGroup.Domain => LonghouseShape,
            RiteGroup.Blessings => BlessingShape,
            RiteGroup.Kinship => HornsShape,
            _ => SkullShape,
        };

        var canvas = new Canvas();
        Emblem(canvas, shape);
        return canvas;
    }

    // One flat silhouette from a distance function in the canvas's own
    // 64-unit space: AA edge, drop shadow, and a fill that darkens toward
    // the bottom and lifts away from the edge.
    private static void Emblem(Canvas canvas, Func<float, float, float> shape)
    {
        var hard = new float[Size * Size];
        var distance = new float[Size * Size];

        for (int y = 0; y < Size; y++)
        {
            for (int x = 0; x < Size; x++)
            {
                int i = y * Size + x;
                distance[i] = shape(x + 0.5f, y + 0.5f);
                hard[i] = Mathf.Clamp01(0.5f - distance[i]);
            }
        }

        float[] soft = Canvas.Blur(hard, 1);

        for (int i = Size; i < soft.Length; i++)
        {
            canvas.Blend(i, new Color(0f, 0f, 0f, soft[i - Size] * 0.7f));
        }

        for (int i = 0; i < hard.Length; i++)
        {
            if (hard[i] <= 0f)
            {
                continue;
            }

            // The row is found from the flat index; the fill darkens from 1 at y = 8 to 0.78 at y
            // = 56.
            float fy = i / Size + 0.5f;
            float fill = Mathf.Lerp(1f, 0.78f, Mathf.Clamp01((fy - 8f) / 48f));
            // The fill lightens up to 20% from the edge toward 2.5 pixels inside, which gives a
            // slight bevel.
            fill *= 0.8f + 0.2f * Mathf.Clamp01(-distance[i] / 2.5f);
            canvas.Blend(i, new Color(fill, fill, fill, hard[i]));
        }
    }

    // A bolt over a cloud, the cloud cut back around the bolt so the two
    // read apart.
    private static float StormShape(float x, float y)
    {
        float bolt = Polygon(x, y, TabBolt);
        const float cloudY = 23f;
        float cloud = CloudDistance(x - BoundsX, y - cloudY, 1.2f);

        // The cloud is cut back to 2.5 pixels outside the bolt and the bolt is then added whole,
        // leaving a 2.5-pixel gap around the bolt.
        return Mathf.Min(Mathf.Max(cloud, -(bolt - 2.5f)), bolt);
    }

    private static float MoonShape(float x, float y)
    {
        // A crescent: a disc of radius 22 with an offset disc of radius 18 cut out of it.
        float disc = Mathf.Max(Circle(x, y, BoundsRx, 35f, 22f), -Circle(x, y, 41f, BoundsRx, 18f));

        return Mathf.Min(disc, Polygon(x, y, TabMoonStar));
    }

    private static float MountainShape(float x, float y)
    {
        float rightPeak = Mathf.Min(
            Mathf.Min(Capsule(x, y, 12f, 33f, 18f, 29f, 1.6f), Capsule(x, y, 18f, 29f, 23f, 34f, 1.6f)),
            Mathf.Min(Capsule(x, y, 23f, 34f, BoundsRx, BoundsRx, 1.6f), Capsule(x, y, BoundsRx, BoundsRx, 35f, 34f, 1.6f)));

        // A thin chevron line is cut through the peaks polygon to trace the ridge inside it.
        return Mathf.Max(Polygon(x, y, TabPeaks), -rightPeak);
    }

    // A roof with crossed gable ends over a hall cut by its door.
    private static float LonghouseShape(float x, float y)
    {
        float roof = Mathf.Min(
            Polygon(x, y, TabRoof),
            Mathf.Min(Capsule(x, y, 37f, 19f, 25f, 4f, 2.4f), Capsule(x, y, 27f, 19f, 39f, 4f, 2.4f)));
        float hall = Mathf.Max(Box(x, y, 12f, 40f, 52f, 58f, 0f), -Box(x, y, 27f, 44f, 37f, 59f, 3f));

        return Mathf.Min(roof, hall);
    }

    private static float BlessingShape(float x, float y)
        => Mathf.Min(Polygon(x, y, TabBlessing), Polygon(x, y, TabBlessingSmall));

    // A horn as a chain of capsules that narrows toward its tip, with a band
    // cut across near the base. Mirrored before testing, so one description
    // draws both.
    private static float Horn(float x, float y, bool mirror)
    {
        if (mirror)
        {
            // Reflecting about x = 32 on the 64-pixel canvas.
            x = 64f - x;
        }

        float d = float.MaxValue;
        Vector2 from = HornPoint(0f);

        for (int i = 1; i <= 8; i++)
        {
            float t = i / 8f;
            Vector2 to = HornPoint(t);
            // The radius is sampled half a segment back from t, at the segment's middle. The first
            // segment gets an r slightly above 6.5 because sample is below zero there, and Lerp
            // clamps it.
            float sample = (t - 1f / 16f);
            float r = Mathf.Lerp(6.5f, 1.2f, sample);
            d = Mathf.Min(d, Capsule(x, y, from.x, from.y, to.x, to.y, r));
            from = to;
        }

        Vector2 knobA = HornPoint(0.12f), knobB = HornPoint(0.2f);
        Vector2 along = (knobB - knobA).normalized;
        // The normal is one of the two perpendiculars to the horn's direction. After scaling by 9
        // it makes a bar 18 pixels long that crosses the horn between t = 0.12 and t = 0.2, and is
        // cut out as the band.
        Vector2 normal = new(along.y, -along.x);
        Vector2 centre = (knobA + knobB) * 0.5f;
        normal *= 9f;
        float bridge = Capsule(
            x,
            y,
            centre.x - normal.x,
            centre.y - normal.y,
            centre.x + normal.x,
            centre.y + normal.y,
            0.9f);

        return Mathf.Max(d, -bridge);
    }

    private static Vector2 HornPoint(float t)
    {
        float sin = Mathf.Sin(t * Mathf.PI);

        return new Vector2(Mathf.Lerp(22f, 50f, t) - sin * 6f, Mathf.Lerp(9f, 57f, t) + sin * 2f);
    }

    // Two horns; the first is cut back around the second so a gap shows
    // where they cross.
    private static float HornsShape(float x, float y)
    {
        float main = Horn(x, y, false);
        float mirror = Horn(x, y, true);

        // The main horn is cut back 1.6 pixels around the mirrored horn, and the mirrored horn is
        // drawn whole, so it seems to pass in front.
        return Mathf.Min(Mathf.Max(main, -(mirror - 1.6f)), mirror);
    }

    // A skull: a dome over a jaw, with eyes, nose and teeth cut out.
    private static float SkullShape(float x, float y)
    {
        float header = Mathf.Min(Circle(x, y, BoundsX, 27f, 20f), Box(x, y, 20f, 34f, 44f, 58f, 4f));
        float eyes = Mathf.Min(Circle(x, y, 24.5f, 30f, 6f), Circle(x, y, 39.5f, 30f, 6f));
        eyes = Mathf.Min(eyes, Polygon(x, y, TabNose));
        eyes = Mathf.Min(eyes, Mathf.Min(
            Capsule(x, y, 26.5f, 49f, 26.5f, 60f, 1.4f),
            Mathf.Min(Capsule(x, y, 32f, 49f, 32f, 60f, 1.4f), Capsule(x, y, 37.5f, 49f, 37.5f, 60f, 1.4f))));

        return Mathf.Max(header, -eyes);
    }

    // Star outline points: one tip per entry in tips, starting straight up,
    // with an inner point between each pair of tips.
    private static Vector2[] StarPoints(float cx, float cy, float[] tips, float inner)
    {
        int rays = tips.Length;
        var points = new Vector2[rays * 2];

        for (int i = 0; i < rays; i++)
        {
            // Subtracting a quarter turn starts the first tip straight up, since y grows downward.
            // Each inner point sits half a step past its tip.
            float a = i * Mathf.PI * 2f / rays - Mathf.PI / 2f;
            points[i * 2] = new Vector2(cx + Mathf.Cos(a) * tips[i], cy + Mathf.Sin(a) * tips[i]);
            float b = a + Mathf.PI / rays;
            points[i * 2 + 1] = new Vector2(cx + Mathf.Cos(b) * inner, cy + Mathf.Sin(b) * inner);
        }

        return points;
    }
}
