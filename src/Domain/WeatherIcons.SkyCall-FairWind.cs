/*
 * Draws six ritual icons onto a Canvas by layering glows, signed-distance shapes with per-pixel
 * colour functions, glowing strokes and sparkles, back to front, so each later call paints over
 * the earlier ones. Shapes are combined with Min for union and Max for intersection. Several
 * colour lambdas use the depth value d they receive to brighten toward a shape's interior. The
 * horn, sail and gust helpers below are plain distance functions; the horn's also reports where
 * along its curve a pixel lies, so the colour pass can band and light it. Two pictures try a game
 * sprite first: the thunderbolt falls back to a drawn bolt, while a missing hammer is simply
 * skipped.
 */
using System;
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

/// <summary>
/// Procedurally drawn ritual icons, built from signed-distance shapes, glows and
/// sparkles, with a few of the game's own sprites layered in.
/// </summary>
internal static partial class WeatherIcons
{
    // ── 1. Sky Call: the whole sky answers at once ──────────────────────────
    private static void SkyCallPicture(Canvas canvas)
    {
        Glow(canvas, BoundsX, 42f, 26f, new Color(0.45f, 0.75f, 1f), 0.55f);
        // Subtracting 1 from the polygon distance grows the stone outline outward by one unit.
        Shape(canvas, (x, y) => Polygon(x, y, SkyStone) - 1f,
            (x, y, d) =>
            {
                // Brightness falls from 1.1 at y=36 to 0.65 at y=62, then is scaled by 0.75 at the
                // edge, rising to 1.0 once d reaches 2.
                var b = Mathf.Lerp(1.1f, 0.65f, Mathf.Clamp01((y - 36f) / 26f)) * (0.75f + 0.25f * Mathf.Clamp01(d / 2f));
                return new Color(0.5f * b, 0.53f * b, 0.58f * b, 1f);
            }, shadow: 0.6f);
        // Two three-point strokes make a pair of opposed chevrons: (31,44)→(27.5,48.5)→(31,53) and
        // (33,48)→(36.5,52.5)→(33,57).
        GlowLine(canvas, (x, y) => Strokes(x, y, 1.1f,
                new Vector4(31, 44, 27.5f, 48.5f), new Vector4(27.5f, 48.5f, 31, 53),
                new Vector4(33, 48, 36.5f, 52.5f), new Vector4(36.5f, 52.5f, 33, 57)),
            new Color(0.35f, 0.75f, 1f), new Color(0.85f, 0.97f, 1f), 4f, 0.85f);
        Cloud(canvas, BoundsX, 12f, new Color(0.38f, 0.42f, 0.52f));
        // The game's own thunderbolt.
        var bolt = GameArt.Get("Lightning");
        // Draws the sprite only when the lookup returns one; otherwise the procedural Bolt draws
        // in its place.
        if (bolt != null) canvas.Draw(bolt, 21f, 14f, 24f, BoundsRx);
        else Bolt(canvas);
        Sparkle(canvas, 22f, 38f, 3f, new Color(0.45f, 0.8f, 1f));
        Sparkle(canvas, 43f, 40f, 3.5f, new Color(0.45f, 0.8f, 1f));
    }

    // ── 2. Anvil Spark: the first strike settles the measure of the storm ───
    private static void AnvilSparkPicture(Canvas canvas)
    {
        var hot   = new Color(1f, 0.6f, 0.15f);
        var white = new Color(1f, 0.93f, 0.7f);
        Glow(canvas, BoundsRx, 34f, 30f, new Color(1f, 0.62f, 0.2f), 0.55f);
        Shape(canvas, (x, y) => Polygon(x, y, Anvil) - 0.5f,
            (x, y, d) =>
            {
                // top is 1 for y up to 34.5 and fades to 0 by y=37, lifting only a thin strip at
                // the anvil's face by up to 0.35.
                var top = Mathf.Clamp01(1f - (y - 34.5f) / 2.5f); // the struck face
                var l = Mathf.Lerp(0.55f, 0.32f, Mathf.Clamp01((y - 35f) / 24f))
                        * (0.8f + 0.2f * Mathf.Clamp01(d / 2f)) + top * 0.35f;
                // hottest at the face, where the hammer lands
                var heat = Mathf.Clamp01(1f - Vector2.Distance(
                    new Vector2(x, y), new Vector2(BoundsRx, 34f)) / 9f);
                // heat is 1 at (BoundsRx, 34) and reaches 0 nine units away, so pixels nearest the
                // strike point move up to 80% of the way toward orange.
                return Color.Lerp(new Color(l * 0.95f, l, l * 1.08f, 1f), new Color(1f, 0.6f, 0.2f, 1f), heat * 0.8f);
            }, shadow: 0.6f);

        // the first stroke: a radial burst of strokes from the strike point
        var spokes = new[] { (-168f, 4f, 15f), (-150, 3f, 21f), (-128, 4f, 17f), (-108, 3f, 24f),
                             (-88, 5f, 19f), (-68, 3f, 25f), (-48, 4f, 20f), (-30, 3f, 23f),
                             (-12, 5f, 15f) };
        // Each tuple is an angle in degrees and a start and end distance from (BoundsRx, 34).
        // Every angle lies between -168 and -12, so its sine is negative and all nine spokes point
        // toward smaller y, fanning over a half-circle. For -88°, (cos, sin) is about (0.035,
        // -0.999), and the spoke runs from 5 to 19 units out.
        foreach (var (deg, from, to) in spokes)
        {
            var ax = Mathf.Cos(deg * Mathf.Deg2Rad);
            var ay = Mathf.Sin(deg * Mathf.Deg2Rad);
            var sx = BoundsRx + ax * from;
            var sy = 34f + ay * from;
            var ex = BoundsRx + ax * to;
            var ey = 34f + ay * to;
            canvas.Paint((x, y) =>
            {
                var dist = Capsule(x, y, sx, sy, ex, ey, 0.55f);
                // Projects the pixel onto the spoke direction, measured from its start: 0 at the
                // start and 1 at the end, so each spoke brightens toward its outer end.
                var tip = Mathf.Clamp01(((x - sx) * ax + (y - sy) * ay) / (to - from));
                // The orange halo falls off quadratically over 2.2 units beyond the capsule,
                // capped at 60% opacity and scaled by tip. The white core uses Clamp01(0.5 - dist)
                // for a one-unit anti-aliased edge.
                var core = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(dist, 0f) / 2.2f), 2f) * 0.6f * tip;
                return Canvas.Over(
                    new Color(hot.r, hot.g, hot.b, core),
                    new Color(white.r, white.g, white.b, Mathf.Clamp01(0.5f - dist) * (0.35f + 0.65f * tip)));
            });
        }
        Glow(canvas, BoundsRx, 34f, 7f, white, 0.9f);
        // The game's own hammer sprite, above the strike point.
        var face = GameArt.Get("hammer");
        // No fallback is drawn if the hammer sprite is missing.
        if (face != null) canvas.Draw(face, 24f, BoundsRy, 34f, 34f);

        Sparkle(canvas, BoundsRx, 33f, 5f, hot);
        Sparkle(canvas, 9f, 14f, 3f, hot);
        Sparkle(canvas, 52f, 12f, 3.5f, hot);
    }

    // ── 3. Eldhrímnir: the great boar's cauldron, alive over the fire ───────
    private static void EldhrimnirPicture(Canvas canvas)
    {
        var gold  = new Color(1f, 0.72f, 0.3f);
        var steam = new Color(1f, 0.95f, 0.85f);
        Glow(canvas, BoundsX, 58f, 26f, new Color(1f, 0.45f, 0.1f), 0.55f);
        Glow(canvas, BoundsX, 24f, 24f, gold, 0.5f);   // warm glow over the broth

        // steam curling off the broth
        foreach (var (x0, phase, top) in new[] { (22f, 0f, 7f), (32f, 2f, 3f), (42f, 4f, 8f) })
            canvas.Paint((x, y) =>
            {
                // Only the band from y=top to y=23 gets steam; pixels outside it are transparent.
                if (y < top || y > 23f) return Color.clear;
                // rise is 0 at the broth (y=23) and 1 at the plume's top. For the plume with top
                // 7, y=15 gives rise 0.5, a sway amplitude of 2, a half-width of 1.4 and an
                // opacity of 0.375.
                var rise = Mathf.Clamp01((23f - y) / (23f - top));
                var xc = x0 + Mathf.Sin(y * 0.42f + phase) * (1f + 2f * rise);
                var d = Mathf.Abs(x - xc) - (1.1f + 0.6f * rise);
                return new Color(steam.r, steam.g, steam.b,
                    Mathf.Clamp01(0.5f - d) * Mathf.Lerp(0.75f, 0f, rise));
            });

        // ears (behind the head)
        Shape(canvas, (x, y) => Mathf.Min(Mathf.Abs(Circle(x, y, 11, 31, 4)) - 1.1f,
                                          Mathf.Abs(Circle(x, y, 53, 31, 4)) - 1.1f),
            (_, _, _) => new Color(0.3f, 0.3f, 0.33f, 1f), shadow: 0.3f);
        // cauldron head
        Shape(canvas, (x, y) => Mathf.Max(Ellipse(x, y, BoundsX, BoundsX, 20, 18), 26f - y),
            (x, y, d) =>
            {
                // Brightness runs diagonally from 0.62 to 0.22 as x and y grow. heat then blends
                // up to 50% toward orange between y=40 and y=50, near the fire.
                var l = Mathf.Lerp(0.62f, 0.22f, Mathf.Clamp01((x - 18f) / 30f * 0.6f + (y - 28f) / 22f * 0.6f));
                l *= 0.8f + 0.2f * Mathf.Clamp01(d / 3f);
                var heat = Mathf.Clamp01((y - 40f) / 10f) * 0.5f;
                return Color.Lerp(new Color(l * 0.95f, l, l * 1.1f, 1f), new Color(0.9f, 0.4f, 0.12f, 1f), heat);
            }, shadow: 0.6f);
        // rim
        Shape(canvas, (x, y) => Ellipse(x, y, BoundsX, 26f, 21.5f, 4.5f),
            (x, y, d) =>
            {
                var l = Mathf.Lerp(0.75f, 0.4f, Mathf.Clamp01((x - 12f) / 40f));
                return new Color(l * 0.95f, l, l * 1.08f, 1f);
            }, shadow: 0.3f);
        // broth
        Shape(canvas, (x, y) => Ellipse(x, y, BoundsX, 26f, 18f, 3f),
            (x, y, d) =>
            {
                var hot = Mathf.Clamp01(d / 2.5f);
                return Color.Lerp(new Color(0.75f, 0.38f, 0.12f, 1f), new Color(1f, 0.85f, 0.45f, 1f), hot);
            }, shadow: 0f);
        // ladle, and one tusk
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 40, 13, 45.5f, 5.5f, 1.4f),
                                          Mathf.Min(Circle(x, y, 44.5f, 4.5f, 1.8f),
                                                    Circle(x, y, 47, 6, 1.8f))),
            (_, _, d) =>
            {
                var l = 0.8f + 0.2f * Mathf.Clamp01(d / 1.2f);
                return new Color(0.96f * l, 0.92f * l, 0.8f * l, 1f);
            }, shadow: 0.3f);
        // The Max with y - 26 keeps only y ≤ 26, so this brown capsule stops at the rim line and
        // seems to rise out of the broth.
        Shape(canvas, (x, y) => Mathf.Max(Capsule(x, y, 35, 25, 40.5f, 14, 4.2f), y - 26f),
            (x, y, d) =>
            {
                var l = Mathf.Lerp(1.1f, 0.65f, Mathf.Clamp01((x - 33f) / 12f)) * (0.8f + 0.2f * Mathf.Clamp01(d / 2f));
                return new Color(0.68f * l, 0.3f * l, 0.16f * l, 1f);
            }, shadow: 0.4f);

        // stand legs, crossed logs and flames
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 20, 45, 17, 53, 1.8f), Capsule(x, y, 44, 45, 47, 53, 1.8f)),
            (_, _, _) => new Color(0.24f, 0.24f, 0.27f, 1f), shadow: 0.3f);
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 15, 61, 47, 57.5f, 2f), Capsule(x, y, 17, 57.5f, 49, 61, 2f)),
            (x, y, d) =>
            {
                // under is 1 at x=15.5 or x=48.5, the log ends, and fades to 0 three units away,
                // tinting those ends toward ember orange by up to 80%.
                var under = Mathf.Clamp01(1f - Mathf.Min(Mathf.Abs(x - 15.5f), Mathf.Abs(x - 48.5f)) / 3f);
                var l = 0.7f + 0.3f * Mathf.Clamp01(d / 1.2f);
                return Color.Lerp(new Color(0.42f * l, 0.27f * l, 0.15f * l, 1f),
                                  new Color(1f, 0.55f, 0.15f, 1f), under * 0.8f);
            }, shadow: 0.4f);
        Flame(canvas, 24f, 60f, 6f, 9f, -2f);
        Flame(canvas, 40f, 60f, 6f, 9f, 2f);
        Flame(canvas, BoundsX, 60f, 8f, 11f, 0f);

        Sparkle(canvas, 9f, 13f, 3f, gold);
        Sparkle(canvas, 55f, 18f, 3.5f, gold);
    }

    // ── 4. Rally Horn: rings sounding out of the bell ───────────────────────
    //
    // The horn is a chain of capsules along a quadratic Bézier, widening from
    // the tip to the bell.

    private static Vector2 RallyHornPoint(float t) => (1f - t) * (1f - t) * HornTip + 2f * (1f - t) * t * HornBend + t * t * HornMouth;

    // thin at the tip, flaring toward the bell
    private static float RallyHornRadius(float t) => Mathf.Lerp(1.3f, 7.5f, Mathf.Pow(t, 1.6f));

    /// <summary>
    /// Approximates the curve with HornSteps capsules and takes their union. Each capsule's radius
    /// is sampled at its segment's midpoint t, and along reports that midpoint for whichever
    /// segment is closest. Starting from float.MaxValue lets the first segment always win. If
    /// HornSteps is zero or less, the loop never runs, the result stays float.MaxValue and along
    /// stays 0.
    /// </summary>
    private static float RallyHornShape(float x, float y, out float along)
    {
        var shape = float.MaxValue;
        along = 0f;
        var prev = RallyHornPoint(0f);
        for (var i = 1; i <= HornSteps; i++)
        {
            var t = (float)i / HornSteps;
            var next = RallyHornPoint(t);
            var s = Capsule(x, y, prev.x, prev.y, next.x, next.y, RallyHornRadius(t - 0.5f / HornSteps));
            if (s < shape) { shape = s; along = t - 0.5f / HornSteps; }
            prev = next;
        }
        return shape;
    }

    private static void RallyHornPicture(Canvas canvas)
    {
        var amber = new Color(1f, 0.66f, 0.22f);
        var white = new Color(1f, 0.95f, 0.8f);
        // the mouth is where the wind goes, so the emitter sits ahead of the bell
        var mouthDirection = (HornMouth - HornBend).normalized;
        var across = new Vector2(-mouthDirection.y, mouthDirection.x);
        var origin = HornMouth + mouthDirection * 1f;

        // the colour is in the light, not the shape
        Glow(canvas, 42f, 24f, 30f, amber, 0.5f);

        // three rings travelling out of the bell
        foreach (var (radius, strength) in new[] { (10f, 0.9f), (16f, 0.7f), (22f, 0.5f) })
            canvas.Paint((x, y) =>
            {
                var r = new Vector2(x - origin.x, y - origin.y);
                var dist = r.magnitude;
                if (dist < 1f) return Color.clear; // the ring is not made of mouth
                // half is 1 on the bell's axis and 0 at 50° off it; 25° gives 0.5, and the white
                // ring then uses √0.5 ≈ 0.71, fading more slowly than the amber glow.
                var half = Mathf.Clamp01(1f - Vector2.Angle(r, mouthDirection) / 50f);
                if (half <= 0f) return Color.clear;
                // The ring is a band 0.9 units either side of radius. Its glow fades over 3.5
                // units, and later rings are drawn weaker through strength.
                var d = Mathf.Abs(dist - radius) - 0.9f;
                var core = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(d, 0f) / 3.5f), 2f) * 0.7f;
                // brightest on the bell's axis, fading toward the sides
                return Canvas.Over(new Color(amber.r, amber.g, amber.b, core * strength * half),
                    new Color(white.r, white.g, white.b, Mathf.Clamp01(0.5f - d) * strength * Mathf.Sqrt(half)));
            });

        // the horn itself, cut flat at the bell and lit across its tube,
        // with two amber bands
        Shape(canvas, (x, y) => Mathf.Max(RallyHornShape(x, y, out _),
                                          Vector2.Dot(new Vector2(x, y) - HornMouth, mouthDirection)),
            (x, y, d) =>
            {
                // The colour pass reruns the shape search to recover the pixel's position t along
                // the horn. The 0.5 floor on radius keeps the divisions below from blowing up near
                // the tip.
                RallyHornShape(x, y, out var t);
                var radius = Mathf.Max(RallyHornRadius(t), 0.5f);
                var face = Mathf.Clamp01(d / radius);
                var ny = Mathf.Clamp((RallyHornPoint(t).y - y) / radius, -1f, 1f);
                // ny is the pixel's vertical offset from the centreline in tube radii, clamped to
                // ±1. At ny=1, full depth and t=1, lit = 1.02 · 1 · 1.05 ≈ 1.07.
                var lit = (0.8f + 0.22f * ny) * (0.78f + 0.22f * face) * Mathf.Lerp(0.72f, 1.05f, t);
                // Each band is 0.056 wide in t, centred at 0.45 and 0.72.
                var band = Mathf.Abs(t - 0.45f) < 0.028f || Mathf.Abs(t - 0.72f) < 0.028f;
                return band
                    ? new Color(1f * lit, 0.72f * lit, 0.25f * lit, 1f)    // amber band
                    : new Color(0.98f * lit, 0.92f * lit, 0.76f * lit, 1f); // bleached ivory
            }, 0.6f);

        // the bell's rim, and the dark opening inside it
        float Mouth(float x, float y, float u, float v)
        {
            var r = new Vector2(x - HornMouth.x, y - HornMouth.y);
            // An elliptical distance in the frame (across, mouthDirection), with semi-axes u
            // across and v along the axis. It is scaled by the smaller axis so it reads roughly in
            // canvas units.
            return (Mathf.Sqrt(Mathf.Pow(Vector2.Dot(r, across) / u, 2f) + Mathf.Pow(Vector2.Dot(r, mouthDirection) / v, 2f)) - 1f) * Mathf.Min(u, v);
        }
        Shape(canvas, (x, y) => Mouth(x, y, 8.3f, 3f),
            (x, y, d) => { var l = 0.8f + 0.3f * Mathf.Clamp01((HornMouth.y - y + 3f) / 6f); return new Color(1f * l, 0.74f * l, 0.28f * l, 1f); }, 0.3f);
        // The dark opening is a smaller ellipse drawn over the rim, with no shadow.
        Shape(canvas, (x, y) => Mouth(x, y, 6.4f, 1.9f),
            (x, y, d) => new Color(0.22f, 0.13f, 0.07f, 1f), 0f);

        Sparkle(canvas, 12f, 14f, 3f, amber);
        Sparkle(canvas, 54f, 52f, 3.5f, amber);
    }

    // ── 5. Gale Breath: three gusts sweeping across ─────────────────────────
    private static void GaleBreathPicture(Canvas canvas)
    {
        var blue  = new Color(0.5f, 0.82f, 1f);
        var white = new Color(0.93f, 0.98f, 1f);
        Glow(canvas, BoundsX, BoundsX, 34f, new Color(0.35f, 0.6f, 0.95f), 0.45f);

        // three gusts, each running left to right and curling up at its head
        foreach (var (y, x0, x1, r, width) in new[] { (21f, 5f, 38f, 7f, 1.6f), (38f, 3f, 46f, 8.5f, 2f),
                                                       (54f, BoundsRy, 34f, 5.5f, 1.4f) })
            GlowLine(canvas, (px, py) => Gust(px, py, y, x0, x1, r, width), blue, white, 4f, 0.7f);

        Sparkle(canvas, 52f, 12f, 3f, blue);
        Sparkle(canvas, 22f, 29f, 2.5f, blue);
        Sparkle(canvas, 50f, 52f, 3f, blue);
    }

    // ── 6. Fair Wind: the king of the sea lends the boat a following gust ───
    private static void FairWindPicture(Canvas canvas)
    {
        var gold  = new Color(0.6f, 0.85f, 1f);
        var white = new Color(0.95f, 0.98f, 1f);
        Glow(canvas, 38f, 30f, 30f, new Color(0.5f, 0.75f, 1f), 0.4f);

        Shape(canvas, (x, y) => Polygon(x, y, FairWindHull),
            (x, y, d) =>
            {
                var l = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((y - 49f) / 9f))
                        * (0.8f + 0.2f * Mathf.Clamp01(d / 1.5f));
                return new Color(0.5f * l, 0.32f * l, 0.18f * l, 1f);
            }, shadow: 0.6f);
        // A vertical mast at x=40 and a yard from (26, 13.5) to (54, 6.5), which has a slope of
        // −0.25.
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 40, 5, 40, 51, 1.4f), Capsule(x, y, 26, 13.5f, 54, 6.5f, 1.3f)),
            (x, y, d) =>
            {
                var l = 0.75f + 0.25f * Mathf.Clamp01(d / 1f);
                return new Color(0.45f * l, 0.3f * l, 0.17f * l, 1f);
            }, shadow: 0.6f);
        Shape(canvas, TrimmedSail,
            (x, y, d) =>
            {
                // u runs from −1 to 1 across the sail at that height. (u + 1)·2.5 spans 0 to 5, so
                // Repeat with period 2 gives two and a half stripe periods. For u=0, p=0.5 and
                // st=0 (cream); for u=−0.4, p=1.5 and st=1 (red).
                var u = Mathf.Clamp((x - 40f) / TrimmedSailHalf(y), -1f, 1f);
                var p = Mathf.Repeat((u + 1f) * 2.5f, 2f);
                var st = Mathf.Clamp01(Mathf.Min(p - 1f, 2f - p) * 6f + 0.5f);
                var cream = Color.Lerp(new Color(0.93f, 0.87f, 0.74f), new Color(0.74f, 0.2f, 0.13f), st);
                // The 1 − u² term darkens both edges, and 0.08·−u also lifts the negative-u side.
                // The vertical factor fades from 1.05 at y=12 to 0.85 at y=48.
                var l = (0.72f + 0.33f * (1f - u * u) + 0.08f * -u)
                    * Mathf.Lerp(1.05f, 0.85f, Mathf.Clamp01((y - 12f) / 36f));
                l *= 0.85f + 0.15f * Mathf.Clamp01(d / 1.5f);
                return new Color(cream.r * l, cream.g * l, cream.b * l, 1f);
            }, shadow: 0.5f);
        foreach (var (y, x0, x1, r, width) in new[] { (23f, 3f, 17f, 3f, 1.2f), (36f, 2f, 19f, 3.8f, 1.5f) })
            GlowLine(canvas, (px, py) => Slanted(px, py, x1, y, (sx, sy) => Gust(sx, sy, y, x0, x1, r, width)), gold, white, 3.5f, 0.7f);
        Sparkle(canvas, 9f, 49f, 2.5f, gold);
        Sparkle(canvas, 59f, 23f, 3f, gold);
    }

    /// <summary>
    /// Follows the yard's slope of −0.25, one unit lower in y, so the sail's top edge stays
    /// parallel to the yard.
    /// </summary>
    private static float TrimmedSailTop(float x) => 13.5f - (x - 26f) * 0.25f + 1f;

    private static float TrimmedSailHalf(float y) => 0.82f * FairWindSailHalf(y);

    private static float TrimmedSail(float x, float y)
    {
        // Clamping u to ±1.2 stops the foot's 3·(1 − u²) bulge from dropping away far outside the
        // sail; at the limit it bottoms out at −1.32.
        var u = Mathf.Clamp((x - 40f) / 14f, -1.2f, 1.2f);
        var bottom = BoundsY - (x - 40f) * 0.1f + 3f * (1f - u * u);
        return Mathf.Max(Mathf.Max(TrimmedSailTop(x) - y, y - bottom), Mathf.Abs(x - 40f) - TrimmedSailHalf(y));
    }

    // evaluates a shape rotated by 12° about (cx, cy)
    private static float Slanted(float x, float y, float cx, float cy, Func<float, float, float> shape)
    {
        var cos = Mathf.Cos(12f * Mathf.Deg2Rad);
        var sin = Mathf.Sin(12f * Mathf.Deg2Rad);
        var dx = x - cx;
        var dy = y - cy;
        // Applies the inverse rotation to the sample point so the shape itself appears turned.
        // Rotation preserves length, so the returned distance needs no rescaling.
        return shape(cx + dx * cos + dy * sin, cy - dx * sin + dy * cos);
    }

    /// <summary>
    /// Same layering as FairWindPicture, but with a level yard at y=10, the full-width
    /// FairWindSail, shading with no left–right bias, and unslanted gusts.
    /// </summary>
    private static void FairWindPictureOriginal(Canvas canvas)
    {
        var gold  = new Color(0.6f, 0.85f, 1f);
        var white = new Color(0.95f, 0.98f, 1f);
        Glow(canvas, 38f, 30f, 30f, new Color(0.5f, 0.75f, 1f), 0.4f);

        Shape(canvas, (x, y) => Polygon(x, y, FairWindHull),
            (x, y, d) =>
            {
                var l = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((y - 49f) / 9f))
                        * (0.8f + 0.2f * Mathf.Clamp01(d / 1.5f));
                return new Color(0.5f * l, 0.32f * l, 0.18f * l, 1f);
            }, shadow: 0.6f);
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 40, 5, 40, 51, 1.4f), Capsule(x, y, 23, 10, 57, 10, 1.3f)),
            (x, y, d) =>
            {
                var l = 0.75f + 0.25f * Mathf.Clamp01(d / 1f);
                return new Color(0.45f * l, 0.3f * l, 0.17f * l, 1f);
            }, shadow: 0.6f);
        Shape(canvas, FairWindSail,
            (x, y, d) =>
            {
                var u = Mathf.Clamp((x - 40f) / FairWindSailHalf(y), -1f, 1f);
                var p = Mathf.Repeat((u + 1f) * 2.5f, 2f);
                var st = Mathf.Clamp01(Mathf.Min(p - 1f, 2f - p) * 6f + 0.5f);
                var cream = Color.Lerp(new Color(0.93f, 0.87f, 0.74f), new Color(0.74f, 0.2f, 0.13f), st);
                var l = (0.7f + 0.35f * (1f - u * u))
                    * Mathf.Lerp(1.05f, 0.85f, Mathf.Clamp01((y - 12f) / 36f));
                l *= 0.85f + 0.15f * Mathf.Clamp01(d / 1.5f);
                return new Color(cream.r * l, cream.g * l, cream.b * l, 1f);
            }, shadow: 0.5f);
        foreach (var (y, x0, x1, r, width) in new[] { (24f, 4f, 16f, 3.5f, 1.2f), (37f, 3f, 19f, 4.5f, 1.5f) })
            GlowLine(canvas, (px, py) => Gust(px, py, y, x0, x1, r, width), gold, white, 3.5f, 0.7f);
        Sparkle(canvas, 9f, 49f, 2.5f, gold);
        Sparkle(canvas, 58f, 21f, 3f, gold);
    }

    /// <summary>
    /// The half-width is 14 at y ≤ 11 and y ≥ 45, peaking at 17 at y=28, where (y − 11)/34 = 0.5
    /// and the sine is 1.
    /// </summary>
    private static float FairWindSailHalf(float y) => 14f + 3f * Mathf.Sin(Mathf.PI * Mathf.Clamp01((y - 11f) / 34f));

    private static float FairWindSail(float x, float y)
    {
        // widest at mid-height, with a curved foot
        var u = (x - 40f) / 17f;
        // The foot sags to y=47 at x=40 and rises to 44 at x=23 and x=57. The Max intersects this
        // with the top line at y=11 and the side width.
        var bottom = 44f + 3f * (1f - u * u);
        return Mathf.Max(Mathf.Max(11f - y, y - bottom), Mathf.Abs(x - 40f) - FairWindSailHalf(y));
    }

    // a straight band from x0 to x1 that thickens toward its head, where it
    // curls back up around a circle of radius r
    private static float Gust(float x, float y, float baseY, float x0, float x1, float r, float width)
    {
        var along = Mathf.Clamp01((x - x0) / (x1 - x0));
        // The band is a box from x0 to x1 around baseY. Its half-thickness grows from 0.3·width at
        // the tail to the full width at the head.
        var band = Mathf.Max(Mathf.Abs(y - baseY), Mathf.Max(x0 - x, x - x1)) - width * Mathf.Lerp(0.3f, 1f, along);
        var cx = x1;
        // The curl circle sits on the head: centred r units above baseY, at x1, so its edge meets
        // the band's end at (x1, baseY).
        var cy = baseY - r;
        var dx = x - cx;
        var dy = y - cy;
        var angle = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
        var curl = float.MaxValue;
        // Atan2 yields −180 to 180, so this excludes only angles in (90, 180], the quarter nearest
        // the band, and the arc runs three-quarters of a turn. turn is 0 at 90° and 1 at −180°,
        // thinning the stroke from width to 0.35·width. At 0°, turn is 1/3 and the stroke is about
        // 0.78·width.
        if (angle <= 90f && angle >= -180f)
        {
            var turn = (90f - angle) / 270f;
            curl = Mathf.Abs(Mathf.Sqrt(dx * dx + dy * dy) - r) - width * Mathf.Lerp(1f, 0.35f, turn);
        }
        return Mathf.Min(band, curl);
    }
}
