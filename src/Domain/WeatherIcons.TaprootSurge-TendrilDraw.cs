/*
 * Paints seven blessing pictures into a Canvas by layering calls in order: a background Glow
 * first, then filled shapes, glow lines, hand-written Paint passes and Sparkles, with each later
 * call drawn over the earlier ones. Every shape is a signed-distance function that is negative
 * inside. Mathf.Min joins two shapes, Mathf.Max intersects them, and Max(a, -b) cuts b out of a.
 * The Paint passes turn a distance d into alpha with Clamp01(0.5 - d), so the edge fades over one
 * unit. The helpers in this file (TaprootShape, LavaCrust, BoilingSea, SteamWisp,
 * DistanceToSegment, SegmentRegion, EllipseRegion) are shared colour or distance functions that
 * these pictures compose.
 */
namespace LanleRel.TempestRite.Domain;

using UnityEngine;

/// <summary>
/// Procedural pictures for the Tempest Rite blessings. Every picture paints into a pixel
/// canvas with signed-distance shapes: anti-aliased edges, outlines, soft glows and shading.
/// </summary>
internal static partial class WeatherIcons
{
    #region Steady Winds — Taproot Surge

    private static void TaprootSurgePicture(Canvas canvas)
    {
        var bubble = new Color(0.45f, 0.95f, 0.6f);
        // The soft backdrop goes down first so the ground, root and culm all paint over it; the
        // same green is reused for every later glow and sparkle in this picture.
        Glow(canvas, 32, 38, 32, bubble, 0.5f);

        const float top = 20f, bottom = 56f;
        Shape(canvas, (x, y) => Ellipse(x, y, 30, 63, 34, 9), (x, y, _) =>
        {
            // Darkens the ground ellipse downward: shade is 0.9 at y ≤ 54 and falls to 0.5 at y ≥
            // 64, while the sine product adds a ±10% pore texture.
            var shade = Mathf.Lerp(0.9f, 0.5f, Mathf.Clamp01((y - 54f) / 10f));
            var pore = 0.9f + 0.1f * Mathf.Sin(x * 2.3f) * Mathf.Sin(y * 3.1f);
            return new Color(0.38f * shade * pore, 0.29f * shade * pore, 0.2f * shade * pore, 1f);
        }, 0.3f);
        Shape(canvas, TaprootShape, (x, y, _) =>
        {
            // Shade runs from 1.15 at y = top (20) to 0.6 at y = bottom (56), for example 0.875 at
            // y = 38. The third callback argument, clamped over 0..2.5, then scales this from 0.7
            // up to 1.0.
            var shade = Mathf.Lerp(1.15f, 0.6f, Mathf.Clamp01((y - top) / (bottom - top)))
                      * (0.7f + 0.3f * Mathf.Clamp01(_ / 2.5f));
            var glaze = 0.86f + 0.14f * Mathf.Sin(_ * 2.2f);
            return new Color(0.44f * shade * glaze, 0.33f * shade * glaze, 0.27f * shade * glaze, 1f);
        }, 0.6f);

        // the living filigree that draws the bowl upright
        GlowLine(canvas, (x, y) => Mathf.Max(
            Polyline(x, y, new Vector2[] { new(7, 52), new(12, 41), new(22, 35.5f), new(31, 36), new(35, 42) }, 0.5f),
            TaprootShape(x, y) > -1 ? 9 : -9), bubble, new Color(0.8f, 1f, 0.82f), 3f, 0.6f);
        // a lighter band wrapped about the root
        Shape(canvas, (x, y) => Capsule(x, y, 33, 38, 44, 41, 1.8f),
            (x, y, d) => { var w = 0.75f + 0.35f * Mathf.Clamp01(d / 1.5f); return new Color(0.7f * w, 0.52f * w, 0.3f * w, 1f); }, 0.5f);

        // a central culm pushing up through the vessel, kindling green above its terminus
        Shape(canvas, (x, y) => Mathf.Min(
            Box(x, y, 41, 48, 57, 62, 3), Box(x, y, 43, 45, 55, 49, 1)), (x, y, d) =>
        {
            // The boundary between stem grey and kindled green is a wavy row at 52 ± 1, set by
            // sin(0.9x).
            const float terminus = 52;
            var edge = terminus + 1.0f * Mathf.Sin(x * 0.9f);
            var leaf = new Color(0.55f, 0.62f, 0.68f, 1f);                 // outer stem
            var glow = Color.Lerp(new Color(0.3f, 0.8f, 0.45f, 1f), new Color(0.82f, 1f, 0.85f, 1f),
                Mathf.Clamp01((d - 1f) / 4f));                             // inner culm kindling
            // Green is used only where y passes the wavy edge and the third argument exceeds 1.2.
            // Inside that region it brightens linearly from d = 1 to d = 5; everywhere else the
            // stem grey is shaded 0.7 to 1.0.
            var col = y > edge && d > 1.2f ? glow : leaf * (0.7f + 0.3f * Mathf.Clamp01(d / 1.5f));
            col.a = 1f;
            return col;
        }, 0.5f);
        // Thin white highlight down the culm: a radius-0.6 capsule from (44,51) to (44,58), capped
        // at 55% alpha.
        canvas.Paint((x, y) => new Color(1, 1, 1, Mathf.Clamp01(0.5f - Capsule(x, y, 44, 51, 44, 58, 0.6f)) * 0.55f));
        GlowLine(canvas, (x, y) => Polyline(x, y, new Vector2[] { new(44.5f, 41.5f), new(47f, 44f), new(48.5f, 51f) }, 1.1f),
            bubble, new Color(0.8f, 1f, 0.85f), 4f, 0.8f);

        // three seed drops splitting off like the first leaves of a sprout
        var fillets = new Vector3[] { new(53, 41, 1.4f), new(57, 44, 1.1f), new(40, 44, 1.1f) };
        // For each drop, x and y give the centre and z gives the radius: a glow of radius 4z (5.6
        // for the first drop), then a solid pale disc of radius z.
        for (var i = 0; i < fillets.Length; i++)
        {
            var drop = fillets[i];
            Glow(canvas, drop.x, drop.y, drop.z * 4f, bubble, 0.6f);
            canvas.Paint((x, y) => new Color(0.88f, 1f, 0.9f, Mathf.Clamp01(0.5f - Circle(x, y, drop.x, drop.y, drop.z))));
        }
        Sparkle(canvas, 50, 14, 3.0f, bubble);
        Sparkle(canvas, 9, 22, 2.0f, bubble);
        canvas.FadeEdges(5f, false, 6f);
    }

    // the bending root with its trailing hooks
    private static float TaprootShape(float x, float y)
    {
        // The root's width tapers from 8 at x ≤ 2 to 4 at x ≥ 38, plus a ±0.6 sine ripple. The
        // filigree GlowLine above also reads this function as a mask: where it is above -1 the Max
        // pushes the line's distance to at least 9, so the line shows only more than one unit
        // inside the root.
        var root = Polyline(x, y,
            new Vector2[] { new(4, 58), new(7, 46), new(13, 37), new(23, 32), new(31, 33), new(36, 39), new(39, 48), new(43, 59) },
            Mathf.Lerp(8f, 4f, Mathf.Clamp01((x - 2f) / 36f)) + 0.6f * Mathf.Sin(x * 0.5f));
        var tail = Polyline(x, y, new Vector2[] { new(40, 54), new(44, 60), new(48, 62) }, 1.6f);
        var hooks = Mathf.Min(
            Polyline(x, y, new Vector2[] { new(6, 54), new(2, 59) }, 1.6f),
            Polyline(x, y, new Vector2[] { new(36, 54), new(31, 61) }, 1.6f));
        // The union of the root body, the tail and both hooks gives one silhouette that Shape
        // fills and shades as a single piece.
        return Mathf.Min(Mathf.Min(root, tail), hooks);
    }

    #endregion

    #region Emergency Override — Pitch Seal

    private static void PitchSealPicture(Canvas canvas)
    {
        var amber = new Color(1f, 0.62f, 0.25f);
        Glow(canvas, 32, 42, 30, amber, 0.4f);

        // the casting pot, lip to base
        Shape(canvas, (x, y) => Ellipse(x, y, 32, 63, 31, 10), (x, y, _) => {
            // Same pore texture as the Taproot ground, with shade falling from 0.95 to 0.55
            // between y = 53 and y = 63.
            var sh = Mathf.Lerp(0.95f, 0.55f, Mathf.Clamp01((y - 53f) / 10f));
            var pore = 0.9f + 0.1f * Mathf.Sin(x * 2.3f) * Mathf.Sin(y * 3.1f);
            return new Color(0.45f * sh * pore, 0.33f * sh * pore, 0.22f * sh * pore, 1f);
        }, 0.3f);
        // the rim rolls molten — the pitch has already gone off
        Shape(canvas, (x, y) => Ellipse(x, y, 18, 45, 3.6f, 3.4f), (x, y, _) =>
            new Color(1f, 0.78f, 0.25f, 1f) * (0.7f + 0.35f * Mathf.Clamp01(_ / 1.5f)), 0.4f);
        // a ladle with its slots and spout, lying over the pot
        Shape(canvas, (x, y) => Mathf.Min(
            Capsule(x, y, 45, 47, 52, 43.5f, 1.2f),
            Mathf.Min(Circle(x, y, 53, 42.6f, 1.8f), Circle(x, y, 52.8f, 45, 1.6f))), (x, y, _) =>
            new Color(0.92f, 0.88f, 0.78f, 1f), 0.4f);
        // a long iron probe dipping into the pitch — a listing spine, a guard at its
        // head and a horn grip beyond it
        var tip = new Vector2(33, 56);
        var head = new Vector2(41, 22);
        // The probe runs from the tip (33,56) to the head (41,22), which is about 34.9 units long.
        // along is its unit direction and across is that direction turned a quarter turn; the
        // guard, grip, collar and drip below are all placed in this frame.
        var along = (head - tip).normalized;
        var across = new Vector2(-along.y, along.x);
        // Scaling the distance by 1.3 and subtracting 2.4 puts the edge where the raw distance is
        // about 1.85. This gives the spine a half-width of about 1.85 and a sharper falloff than a
        // plain capsule.
        Shape(canvas, (x, y) => DistanceToSegment(new Vector2(x, y), tip, head) * 1.3f - 2.4f, (x, y, _) => {
            var w = 0.72f + 0.35f * Mathf.Clamp01(_ / 1.2f); return new Color(0.66f * w, 0.7f * w, 0.76f * w, 1f); }, 0.6f);
        // The guard spans 5 units either side of the head across the probe, and the grip capsule
        // runs from one guard end to a point 7 units past the head.
        var g0 = head - across * 5f;
        var g1 = head + across * 5f;
        var grip = head + along * 7f;
        Shape(canvas, (x, y) => SegmentRegion(x, y, g0, g1, 1f), (x, y, _) => new Color(0.4f, 0.3f, 0.2f, 1f), 0.4f);
        Shape(canvas, (x, y) => Capsule(x, y, g0.x, g0.y, grip.x, grip.y, 1.3f), (x, y, _) => new Color(0.42f, 0.27f, 0.16f, 1f), 0.4f);
        // Brass collar from the head 11 units along the probe, drawn last so it sits over the
        // guard and grip.
        Shape(canvas, (x, y) => SegmentRegion(x, y, head, head + along * 11, 0.6f), (x, y, _) =>
            new Color(0.8f, 0.6f, 0.3f, 1f) * (0.75f + 0.3f * Mathf.Clamp01(_ / 1f)), 0.4f);
        // a sap bead being drawn off the probe
        var dripTop = tip + along * 18 + across * 2.2f;
        // The drip is a second probe-like stroke from a point 18 units up from the tip and 2.2
        // across, back to the head. It has a half-width of 2.4/1.6 = 1.5 and is drawn without
        // Shape shading.
        canvas.Paint((x, y) => new Color(1f, 0.7f, 0.3f,
            Mathf.Clamp01(0.5f - (DistanceToSegment(new Vector2(x, y), dripTop, head) * 1.6f - 2.4f))));

        // bubbles breaking on the crust
        var bubbles = new Vector3[] { new(24, 53, 1.3f), new(41, 55, 1.0f), new(28, 56.5f, 0.8f) };
        for (var i = 0; i < bubbles.Length; i++)
        {
            var bubble = bubbles[i];
            // Using the absolute circle distance draws a ring rather than a disc. It is visible
            // where |d| < 0.4, peaks at 0.7 × 0.6 = 0.42 alpha on the outline, and leaves the
            // crust showing through the middle.
            canvas.Paint((x, y) => new Color(0.75f, 0.65f, 0.5f,
                Mathf.Clamp01(0.6f - Mathf.Abs(Circle(x, y, bubble.x, bubble.y, bubble.z)) * 1.5f) * 0.7f));
        }
        Sparkle(canvas, 52, 24, 2.5f, amber);
        Sparkle(canvas, 12, 36, 2.0f, amber);
        canvas.FadeEdges(4f, false, 4f);
    }

    /// <summary>
    /// Capsule with radius zero, used as the bare distance to segment ab; callers scale and offset
    /// it themselves, as the probe and drip do.
    /// </summary>
    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b) => Capsule(p.x, p.y, a.x, a.y, b.x, b.y, 0f);

    /// <summary>
    /// Vector2-endpoint form of Capsule, so frames built from along and across can be passed
    /// straight in.
    /// </summary>
    private static float SegmentRegion(float x, float y, Vector2 a, Vector2 b, float r) => Capsule(x, y, a.x, a.y, b.x, b.y, r);

    #endregion

    #region Roundfire — Primal Hearth

    private static void PrimalHearthPicture(Canvas canvas)
    {
        var violet = new Color(0.75f, 0.4f, 1f);
        Glow(canvas, 32, 34, 32, violet, 0.6f);
        // the breath that lit it, still ringing: a wide band above the founding meteor
        GlowLine(canvas, (x, y) => Arc(x, y, 32, 32, 22, 20, 160, 0.5f), violet,
            new Color(0.9f, 0.75f, 1f, 0.5f), 3f, 0.3f);
        // For each wisp, x and y give the centre and z a size: a cyan glow of radius 3z, then a
        // white core of radius 0.55z.
        var wisps = new Vector3[] { new(10, 22, 3.0f), new(54, 18, 2.6f), new(16, 8, 2.2f), new(48, 6, 2.0f) };
        for (var i = 0; i < wisps.Length; i++)
        {
            var wisp = wisps[i];
            Glow(canvas, wisp.x, wisp.y, wisp.z * 3f, new Color(0.7f, 0.95f, 1f), 0.7f);
            canvas.Paint((x, y) => new Color(1, 1, 1, Mathf.Clamp01(0.5f - Circle(x, y, wisp.x, wisp.y, wisp.z * 0.55f))));
        }
        var outer = new Vector2[] { new(20, 44), new(22, 30), new(27, 22), new(30, 10),
            new(34, 20), new(38, 15), new(41, 28), new(44, 44) };
        canvas.Paint((x, y) => {
            // The rock silhouette joins the jagged polygon with a round base of radius 11 at
            // (32,41). The inner core joins a radius-6 disc and a capsule rising to (31,26).
            var rock = Mathf.Min(Polygon(x, y, outer), Circle(x, y, 32, 41, 11));
            var inner = Mathf.Min(Circle(x, y, 32, 40, 6), Capsule(x, y, 32, 40, 31, 26, 2.5f));
            // crack is 0 on the rock edge and reaches 1 at 5 units inside. It lerps the fill from
            // deep violet toward a paler lilac, so the centre of the rock reads brighter than its
            // rim.
            var crack = Mathf.Clamp01(-rock / 5f);
            return Canvas.Over(
                new Color(Mathf.Lerp(0.55f, 0.85f, crack), Mathf.Lerp(0.15f, 0.45f, crack), 1f, Mathf.Clamp01(0.5f - rock)),
                new Color(1f, 0.85f, 1f, Mathf.Clamp01(0.5f - inner)));
        });
        // Intersecting with BoundsY - y keeps only the part of the ellipse where y is at least
        // BoundsY.
        Shape(canvas, (x, y) => Mathf.Max(Ellipse(x, y, 32, 47, 18f, 9), BoundsY - y), (x, y, _) => {
            var shade = Mathf.Lerp(1.05f, 0.55f, Mathf.Clamp01((x - 14f) / 36f))
                      * (0.75f + 0.25f * Mathf.Clamp01(_ / 2f));
            // Tints the stone toward violet by up to 30%: zero at y ≥ 50 and full at y ≤ 44, for
            // example 15% at y = 47.
            var fissure = Mathf.Clamp01((50 - y) / 6f) * 0.3f;
            return Color.Lerp(new Color(0.45f * shade, 0.42f * shade, 0.44f * shade, 1f), new Color(0.7f, 0.45f, 0.95f, 1f), fissure);
        }, 0.6f);
        // Dark plinth box laid over the bottom of the ellipse.
        Shape(canvas, (x, y) => Box(x, y, 26, 54, 38, 62, 1.5f), (x, y, _) => new Color(0.32f, 0.3f, 0.32f, 1f), 0.4f);
        Sparkle(canvas, 52, 34, 2.5f, violet);
        canvas.FadeEdges(4f, false, 5f);
    }

    #endregion

    #region Arc Strand — Hearth Kindle

    private static void HearthKindlePicture(Canvas canvas)
    {
        var flame = new Color(1f, 0.7f, 0.35f);
        Glow(canvas, 32, 46, 30, flame, 0.7f);
        Glow(canvas, 46, 14, 14, new Color(0.85f, 0.88f, 1f), 0.45f);
        // The crescent moon is a radius-9 disc at (46,14) with a radius-7.5 disc at (50,11) cut
        // out of it.
        Shape(canvas, (x, y) => Mathf.Max(Circle(x, y, 46, 14, 9f), -Circle(x, y, 50, 11, 7.5f)),
            (x, y, _) => { var w = 0.85f + 0.15f * Mathf.Clamp01(_ / 2f); return new Color(1f * w, 0.95f * w, 0.8f * w, 1f); }, 0.2f);
        Sparkle(canvas, 22, 9, 2.5f, new Color(0.9f, 0.9f, 1f));
        Sparkle(canvas, 12, 20, 1.8f, new Color(0.9f, 0.9f, 1f));
        var stones = new Vector2[] { new(12, 57), new(21, 60), new(32, 61), new(43, 60), new(52, 57) };
        for (var i = 0; i < stones.Length; i++)
        {
            var stone = stones[i];
            // Each stone is a 5 × 3.2 ellipse. Its shade ramps with the third argument over 0..2,
            // and the added constants keep the colour a warm grey even at the dark end.
            Shape(canvas, (x, y) => Ellipse(x, y, stone.x, stone.y, 5, 3.2f), (x, y, _) => {
                var w = 0.55f + 0.35f * Mathf.Clamp01(_ / 2f);
                return new Color(0.5f * w + 0.15f, 0.46f * w + 0.08f, 0.42f * w, 1f); }, 0.3f);
        }
        // Two capsules that cross near x = 32 form the X of the laid logs under the flames.
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 16, 55, 44, 47, 2.6f), Capsule(x, y, 48, 55, 20, 47, 2.6f)),
            (x, y, _) => { var w = 0.7f + 0.3f * Mathf.Clamp01(_ / 2f); return new Color(0.45f * w, 0.28f * w, 0.15f * w, 1f); }, 0.4f);
        // the new fire itself: a fat centre flame fringed with small ones
        Flame(canvas, 32, 50, 18f, 28, -1.5f);
        // The two side flames are smaller, with opposite final arguments.
        Flame(canvas, 25, 50, 9, 14, -2f);
        Flame(canvas, 39, 50, 9, 16, 2f);
        canvas.FadeEdges(4f, false, 5f);
    }

    #endregion

    #region Scaldrift — Ocean of Lava

    // cracked obsidian: a wavy fissure network glowing between dark plates
    private static Color LavaCrust(float x, float y, float shade = 1f)
    {
        // The product of two skewed sines, taken as an absolute value, gives a value in 0..1 that
        // is near zero along two wavy line families; those zeros form the fissure network.
        var crack = Mathf.Abs(Mathf.Sin(x * 0.45f + 2.2f * Mathf.Sin(y * 0.35f)) * Mathf.Sin(y * 0.62f + x * 0.21f));
        // glow is 1 where crack is 0 and drops to 0 once crack reaches 0.2, so only narrow bands
        // around the zeros light up. Between them the dark rock colour, scaled by shade, shows.
        var glow = Mathf.Clamp01(1f - crack / 0.2f);
        var rock = new Color(0.15f * shade, 0.11f * shade, 0.1f * shade, 1f);
        var ember = new Color(1f, 0.5f + 0.25f * glow, 0.12f, 1f);
        return Color.Lerp(rock, ember, glow);
    }

    private static Color BoilingSea(float x, float y, float depth)
    {
        // shimmer is in 0..1. The bright highlight is blended in by at most 0.4 × (1 - depth); for
        // example depth 0.3 and shimmer 1 give a 0.28 blend.
        var shimmer = 0.5f + 0.5f * Mathf.Sin(x * 0.55f + y * 0.7f);
        var dark = Color.Lerp(new Color(0.85f, 0.24f, 0.07f), new Color(0.35f, 0.06f, 0.04f), depth);
        return Color.Lerp(dark, new Color(1f, 0.62f, 0.2f), shimmer * (1f - depth) * 0.4f);
    }

    // soft wisps rising off a hot sea; they thin as they climb
    private static void SteamWisp(Canvas canvas, float sx, float top, float bottom, float strength = 0.3f)
    {
        // The distance is to a vertical line at sx that sways by 2.2 × sin(0.5y + sx), with
        // half-width 0.7. The Max term adds how far y lies outside [top, bottom], so the stroke
        // fades past both ends.
        GlowLine(canvas, (x, y) => Mathf.Abs(x - sx - 2.2f * Mathf.Sin(y * 0.5f + sx)) - 0.7f
            + Mathf.Max(0, Mathf.Max(y - bottom, top - y)), new Color(1f, 0.88f, 0.8f),
            new Color(1f, 0.94f, 0.88f, strength), 2.5f, strength * 0.8f);
    }

    private static void ScaldDriftPicture(Canvas canvas)
    {
        var center = new Vector2(32, 35);
        Glow(canvas, center.x, center.y, 31, ScaldCool, 0.45f);
        // the scald: stone around, a boiling sea raging at its edge, a cooled crater brim
        Shape(canvas, (x, y) => Circle(x, y, center.x, center.y, 21), (x, y, _) =>
        {
            // A circle of radius zero is used here as the plain distance from the centre.
            var r = Circle(x, y, center.x, center.y, 0);
            if (r > 17.5f) // the stone river channel ringing the sea
            {
                // Scaling the angle by 8/π makes 16 equal sectors per turn. The Repeat and Abs
                // give 0 on each sector boundary and 0.5 at its middle, so seam < 0.12 marks a
                // thin joint at each of the 16 boundaries.
                var seam = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(y - center.y, x - center.x) * 8f / Mathf.PI + 0.5f, 1f) - 0.5f);
                // The stone ring brightens from 0.8 at the centre row to 1.1 at 21 units toward
                // smaller y.
                var shade = 0.8f + 0.3f * Mathf.Clamp01((center.y - y) / 21f);
                var stone = new Color(0.55f * shade, 0.68f * shade, 0.8f * shade, 1f);
                // Joints are drawn only within 0.9 of radius 19.3, the middle of the ring that
                // runs from 17.5 to 21.
                if (seam < 0.12f && Mathf.Abs(r - 19.3f) < 0.9f) stone = new Color(0.9f, 0.97f, 1f, 1f); // block joints ringing the stones
                return stone;
            }
            // The seam sits at x = 32 + 1.5 sin(0.55y). Points left of it are boiling sea and
            // points right of it are lava crust, and the seam itself is darkened below.
            var boil = center.x + 1.5f * Mathf.Sin(y * 0.55f); // swelling plume seam
            // Sea depth runs from 0 at the top of the circle (y = 14) to 0.6 at its bottom (y =
            // 56), for example 0.3 at y = 35.
            var c = x < boil
                ? BoilingSea(x, y, Mathf.Clamp01((y - center.y + 21) / 42f) * 0.6f)
                : LavaCrust(x, y);
            // Bands repeat every 6 units of sine-bent y; wave < 0.5 picks a one-unit ridge in the
            // middle of each band.
            var wave = Mathf.Abs(Mathf.Repeat(y + 2f * Mathf.Sin(x * 0.45f), 6) - 3);
            if (x < boil && wave < 0.5f)
                c = Color.Lerp(c, new Color(1f, 0.75f, 0.4f), 0.6f); // wavefront ridges
            // Darkens by up to 60% exactly on the seam, fading to nothing 1.2 units to either
            // side.
            c = Color.Lerp(c, new Color(0.05f, 0.03f, 0.03f, 1f),
                Mathf.Clamp01(1f - Mathf.Abs(x - boil) / 1.2f) * 0.6f);
            return c;
        }, 0.6f);
        // the sealed cooled crater ringing the vent at the heart
        Shape(canvas, (x, y) => Circle(x, y, center.x, center.y, 5), (x, y, _) =>
        {
            // The highlight centre (30,33) is offset 2 units from the vent centre on both axes.
            // Shade is 1.15 there and falls to 0.65 at 6 units away.
            var shade = 0.65f + 0.5f * Mathf.Clamp01(1 - Circle(x, y, 30, 33, 0) / 6f);
            return new Color(0.55f * shade, 0.6f * shade, 0.68f * shade, 1f);
        }, 0.6f);
        // The absolute circle distance minus 0.3 draws an outline ring on the radius-21 edge
        // instead of filling the disc.
        GlowLine(canvas, (x, y) => Mathf.Abs(Circle(x, y, center.x, center.y, 21)) - 0.3f,
            ScaldCool, new Color(0.85f, 0.95f, 1f, 0.7f), 3f, 0.6f);
        SteamWisp(canvas, 24f, 2f, 12f, 0.35f);
        SteamWisp(canvas, 40f, 4f, 12f, 0.35f);
        Sparkle(canvas, 52, 12, 3.0f, ScaldCool);
        canvas.FadeEdges(4f, false, 5f);
    }

    #endregion

    #region Tether Lock — Bilebark Tether

    private static void TetherLockPicture(Canvas canvas)
    {
        var gold = new Color(1f, 0.78f, 0.35f);
        Glow(canvas, 34, 30, 30, gold, 0.45f);
        // the wind carrying past the moored vessel — the blessing it defies
        canvas.Paint((x, y) => {
            // The wind stroke is a radius-0.8 capsule from (4,61) to (27,38). weight fades it in
            // from nothing at x = 2 to full at x = 16.
            var dist = Capsule(x, y, 4, 61, 27, 38, 0.8f);
            var weight = Mathf.Clamp01((x - 2f) / 14f); // clear of the mooring post
            // The halo outside the stroke falls off quadratically over 3 units and peaks at alpha
            // 0.5; it is zero at any point more than 3 units out.
            var streak = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(dist, 0f) / 3f), 2f) * 0.5f;
            return Canvas.Over(new Color(gold.r, gold.g, gold.b, streak * weight), // wind lines pass behind the hull
                new Color(0.9f, 0.8f, 0.6f, Mathf.Clamp01(0.5f - dist) * weight));
        });
        // the hull anchored at full ward
        Shape(canvas, (x, y) => Capsule(x, y, 26, 39, 46, 18, 1.8f), (x, y, _) => {
            var w = 0.75f + 0.3f * Mathf.Clamp01(_ / 1.5f); return new Color(0.55f * w, 0.4f * w, 0.25f * w, 1f); }, 0.6f);
        // Lashing bands sit at 25% and 45% along the hull, for example at (31, 33.75) for f =
        // 0.25. Each is a short diagonal capsule with its own glow.
        foreach (var f in new[] { 0.25f, 0.45f })
        {
            var bx = Mathf.Lerp(26, 46, f);
            var by = Mathf.Lerp(39, 18, f);
            GlowLine(canvas, (x, y) => Capsule(x, y, bx - 1.8f, by - 1.6f, bx + 1.8f, by + 1.6f, 1f),
                gold, new Color(1f, 0.85f, 0.45f), 3f, 0.7f);
        }
        // The union of three triangles forms the ward blade and its two barbs at the hull's upper
        // end.
        Shape(canvas, (x, y) => Mathf.Min(
            Polygon(x, y, new Vector2[] { new(43, 17), new(58, 5), new(48, 22) }),
            Mathf.Min(Polygon(x, y, new Vector2[] { new(46, 14), new(43, 7), new(49, 12) }),
                      Polygon(x, y, new Vector2[] { new(50, 19), new(57, 20), new(52, 15) }))), (x, y, _) => {
            var w = 0.7f + 0.45f * Mathf.Clamp01(_ / 1.5f); return new Color(0.66f * w, 0.7f * w, 0.76f * w, 1f); }, 0.6f);
        Sparkle(canvas, 57, 5, 3.0f, gold);
        Sparkle(canvas, 8, 30, 2.0f, gold);
    }

    #endregion

    #region Tether Draw — Tendril Anchor

    private static void TendrilDrawPicture(Canvas canvas)
    {
        const float shaft = 3.5f;
        var glow = new Color(0.55f, 1f, 0.45f);
        var butt = new Vector2(9, 55);
        var head = new Vector2(46, 18);
        // along is the unit vector from butt to head, about (0.707, -0.707) for these points, and
        // across is that vector turned a quarter turn.
        var along = (head - butt).normalized;
        var across = new Vector2(-along.y, along.x);
        var length = Vector2.Distance(butt, head);
        Glow(canvas, 30, 34, 30, glow, 0.4f);
        // the line racing down to its quarry
        foreach (var off in new float[] { -5f, 0, 5f })
        {
            // Side streaks start 6 + |off| units past the head, so the ±5 streaks begin 11 units
            // out and 5 across. Each runs 10 units further along the shaft.
            var start = head + along * (6f + Mathf.Abs(off)) + across * off;
            var end = start + along * 10f;
            GlowLine(canvas, (x, y) => Capsule(x, y, start.x, start.y, end.x, end.y, 0.5f), glow,
                new Color(0.85f, 1f, 0.8f, 0.6f), 2.5f, 0.35f);
        }
        // a bark shaft seamed down its spine, with a fluted iron head set at its end
        Shape(canvas, (x, y) => Mathf.Min(SegmentRegion(x, y, butt, head, shaft),
            DistanceToSegment(new Vector2(x, y), butt + across, head + across) - 0.5f,
            DistanceToSegment(new Vector2(x, y), butt - across, head - across) - 0.5f), (x, y, _) => {
            // The third callback argument, clamped over 0..1.2, shades the bark from 0.75 up to
            // 1.05.
            var w = 0.75f + 0.3f * Mathf.Clamp01(_ / 1.2f); return new Color(0.58f * w, 0.42f * w, 0.26f * w, 1f); }, 0.6f);
        // The neck sits 5 units past the head and the tip 14 units past it. The iron head is a
        // thin stem back to the head plus a flat plate there, 7 wide across the shaft and 1 deep
        // along it.
        var neck = head + along * 5;
        var tip = head + along * 14;
        Shape(canvas, (x, y) => Mathf.Min(SegmentRegion(x, y, neck, head, 1.1f),
            EllipseRegion(new Vector2(x, y), head, across, 7f, 1f)), (x, y, _) => {
            var w = 0.7f + 0.45f * Mathf.Clamp01(_ / 1.5f); return new Color(0.66f * w, 0.7f * w, 0.76f * w, 1f); }, 0.6f);
        // Two passes draw the vanes; the second, with phase π, sits π units further across the
        // shaft.
        foreach (var phase in new[] { 0f, Mathf.PI })
        {
            float Vanes(float x, float y)
            {
                // Converts the pixel to the tip's frame: l is the distance along the shaft and a
                // is the offset across it.
                var local = new Vector2(x, y) - tip;
                var l = Vector2.Dot(local, along);
                var a = Vector2.Dot(local, across) - phase;
                // Intersecting two slanted half-planes gives a wedge that is negative only between
                // the lines a·1.8 + l = 3 and -a·1.7 - l = 7.
                return Mathf.Max(a * 1.8f + l - 3f, -a * 1.7f - l - 7f); // leaned back off the iron, notched back into the sapwood
            }
            // Adding phase × 0.7 (about 2.2 on the second pass) moves that pass's glow outline off
            // the wedge edge. The white fill below uses the unshifted Vanes.
            GlowLine(canvas, (x, y) => Vanes(x, y) + phase * 0.7f, glow,
                new Color(0.24f, 0.2f, 0.14f), 3.5f, 0.55f);
            // Pixels inside the wedge are painted white and all others get default (transparent
            // black).
            canvas.Paint((x, y) => Vanes(x, y) < 0 ? Color.white : default);
        }
        Sparkle(canvas, 58, 8, 3.0f, glow);
        Sparkle(canvas, 22, 30, 2.0f, glow);
        canvas.FadeEdges(4f, false, 4f);
    }

    // An ellipse about c with half-axes rx along the unit vector axis and ry across it.
    private static float EllipseRegion(Vector2 p, Vector2 c, Vector2 axis, float rx, float ry) =>
        Ellipse(Vector2.Dot(p - c, axis), Vector2.Dot(p - c, new Vector2(-axis.y, axis.x)), 0f, 0f, rx, ry);

    #endregion
}
