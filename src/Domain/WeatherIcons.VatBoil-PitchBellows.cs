/*
 * Builds several icon pictures procedurally on a Canvas from signed distances (circles, capsules,
 * ellipses, boxes, polygons), where a negative value means inside and Clamp01(0.5 - d) turns a
 * distance into coverage with a soft edge about one unit wide. Each picture method paints back to
 * front: a background glow, then the body shapes, then highlights and sparkles, so each later call
 * covers the earlier ones. Shape callbacks receive a depth value that the color functions use to
 * brighten interiors. Some pictures draw game art when GameArt returns it and fall back to painted
 * substitutes when it returns null.
 */
using UnityEngine;

namespace LanleRel.TempestRite.Domain;

internal static partial class WeatherIcons
{
    // --- Vat boil: a fermenter over a log fire, foam heaping over its rim ---
    private static void VatBoilPicture(Canvas canvas)
    {
        // Both glows are painted first so that everything else covers them: the orange one behind
        // the fire at the bottom, the green one behind the foam.
        Glow(canvas, BoundsX, 56f, 24f, new Color(1f, 0.45f, 0.1f), 0.55f);
        Glow(canvas, 30f, 16f, 20f, new Color(0.75f, 1f, 0.3f), 0.35f);
        // The game's fermenter, or a barrel when the fermenter art is missing.
        var vat = GameArt.Get("fermenter") ?? GameArt.Get("Barrel");
        // If neither art asset exists, the fire and foam are still drawn and only the vessel is
        // skipped.
        if (vat != null)
            canvas.Draw(vat, VatX(6f), VatY(14f), 40.48f, 40.48f, null, 0f, null);
        // Two crossed logs, glowing where the fire takes their ends.
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 15f, 60f, 47f, 56.5f, 2f), Capsule(x, y, 17f, 56.5f, 49f, 60f, 2f)),
            (x, y, depth) =>
            {
                // burn is 1 at either log end (x 15.5 or 48.5) and falls to 0 three units away.
                // For example, x = 17 gives 1 - 1.5/3 = 0.5, so the wood is lerped 40% toward
                // orange.
                var burn = Mathf.Clamp01(1f - Mathf.Min(Mathf.Abs(x - 15.5f), Mathf.Abs(x - 48.5f)) / 3f);
                // shade rises from 0.7 on the outline to 1 at depth 1.2 and deeper, which darkens
                // the log edges.
                var shade = 0.7f + 0.3f * Mathf.Clamp01(depth / 1.2f);
                return Color.Lerp(new Color(0.42f * shade, 0.27f * shade, 0.15f * shade, 1f),
                    new Color(1f, 0.55f, 0.15f, 1f), burn * 0.8f);
            }, 0.4f);
        // The two side flames lean in opposite directions through their last argument, and the
        // larger middle flame is painted last so it sits on top.
        Flame(canvas, 22f, 59f, 6f, 10f, -2f);
        Flame(canvas, 41f, 59f, 6f, 10f, 2f);
        Flame(canvas, 31.5f, 59f, 8f, 13f, 0f);
        // A drip of foam running down the side.
        canvas.Paint((x, y) => FoamColor(
            Capsule(x, y, VatX(41f), VatY(18f), VatX(41.5f), VatY(27f), (1.6f - Mathf.Clamp01((y - VatY(18f)) / 7.92f) * 0.6f) * 0.88f),
            x, y, VatX(41f), VatY(18f), 2.6399999f));
        // Foam heaped over the rim.
        foreach ((var bx, var by, var r) in new[] { (18f, 19f, 3.4f), (40f, 18f, 3.6f), (23.5f, 16f, 4.4f), (35f, 15.5f, 4.5f),
                     (29.5f, 13.5f, 5f), (26f, 19.5f, 3.4f), (32.5f, 19.5f, 3.3f) })
            canvas.Paint((x, y) => FoamColor(Circle(x, y, VatX(bx), VatY(by), r * 0.88f), x, y, VatX(bx), VatY(by), r * 0.88f));
        // These bubbles use raw picture coordinates rather than VatX/VatY, so they do not move
        // with the vat mapping.
        foreach ((var bx, var by, var r) in new[] { (47f, 10f, 3.2f), (54f, 18f, 2.3f), (41f, 5.5f, 1.8f), (56f, 9f, 1.6f) })
            Bubble(canvas, bx, by, r);
    }

    /// <summary>
    /// Callers pass the same center and radius they used to build d, so the gradient and the
    /// highlight line up with the blob.
    /// </summary>
    private static Color FoamColor(float d, float x, float y, float cx, float cy, float r)
    {
        // This skips pixels more than a unit outside the shape, where the body and the rim band
        // both have zero alpha.
        if (d > 1f) return Color.clear;
        // grain runs along the down-right diagonal. It is 0 at an offset sum of -1.25r, 0.5 at the
        // center and 1 at +1.25r, so the foam is pale at the upper left and green at the lower
        // right.
        var grain = Mathf.Clamp01((x - cx + y - cy) / (2.5f * r) + 0.5f);
        var c = Color.Lerp(new Color(0.95f, 1f, 0.72f), new Color(0.55f, 0.78f, 0.2f), grain);
        // Body alpha is full at d <= -0.5 and half on the boundary itself.
        c.a = Mathf.Clamp01(0.5f - d);
        // A darker rim just inside the edge, then a small highlight.
        var shade = new Color(0.3f, 0.45f, 0.1f,
            Mathf.Clamp01(0.5f - (Mathf.Abs(d + 0.5f) - 0.45f)) * 0.75f);
        // The highlight is a circle of radius 0.2r, offset 0.4r up and left of the center.
        var light = new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - Circle(x, y, cx - r*0.4f, cy - r*0.4f, r*0.2f)));
        // The order matters: the rim shade goes over the body, and the highlight goes over both.
        return Canvas.Over(Canvas.Over(c, shade), light);
    }

    /// <summary>
    /// Draws three partial arcs around (33, 33), limited by angle to a sector near 205 degrees,
    /// then a diagonal glow stroke, then the stump and axe moved five units right.
    /// </summary>
    private static void HushFellingPicture(Canvas canvas)
    {
        var hush = new Color(0.72f, 0.85f, 1f);
        Glow(canvas, 37f, 38f, 31f, hush, 0.5f);
        canvas.Paint((x, y) =>
        {
            var angle = Mathf.Atan2(y - 33f, x - 33f) * Mathf.Rad2Deg;
            // Atan2 returns -180..180, so the angle is folded into 0..360 before being compared
            // with 205.
            if (angle < 0f) angle += 360f;
            // sweep is 1 within 34 degrees of 205 and fades to 0 at 40 degrees. For example, 240
            // gives (40 - 35) / 6 ≈ 0.83, so arcs only show between 165 and 245 degrees.
            var sweep = Mathf.Clamp01((40f - Mathf.Abs(angle - 205f)) / 6f);
            if (sweep <= 0f) return Color.clear;
            var a = 0f;
            for (var i = 0; i < 3; i++)
            {
                // Ring i has radius 9, 15 or 21, half-thickness 1.1, 0.95 or 0.8, and strength
                // 0.85, 0.63 or 0.41. Taking the Max keeps the strongest ring where they overlap.
                var radius = 9f + i * 6f;
                var d = Mathf.Abs(Circle(x, y, 33f, 33f, radius)) - (1.1f - i * 0.15f);
                a = Mathf.Max(a, Mathf.Clamp01(0.5f - d) * (0.85f - i * 0.22f));
            }
            return new Color(hush.r, hush.g, hush.b, a * sweep);
        });
        // The stroke is a capsule of radius 1 between (8, BoundsX) and (30, 19).
        GlowLine(canvas, (x, y) => Capsule(x, y,
            8f, BoundsX, 30f, 19f, 1f),
            hush, new Color(0.92f, 0.96f, 1f), 3.0f, 0.6f);
        // HushStumpAndAxe subtracts the shift from x before every distance and color lookup, so 5
        // moves the whole group right.
        HushStumpAndAxe(canvas, 5f);
        Sparkle(canvas, 57f, 24f, 3f, hush);
        Sparkle(canvas, 9f, 12f, 2.5f, hush);
    }

    /// <summary>
    /// A separate rendering with arcs centered on (30, 34), clipped by a rectangle test instead of
    /// an angle, a stroke from (4, 44) to (22, 16), and the stump left unshifted.
    /// </summary>
    private static void HushFellingPictureOriginal(Canvas canvas)
    {
        var hush = new Color(0.72f, 0.85f, 1f);
        Glow(canvas, BoundsX, 38f, 31f, hush, 0.5f);

        // Bone-white hush shells: only the northwest arcs survive the felling swing.
        canvas.Paint((x, y) =>
        {
            var best = 0f;
            for (var i = 0; i < 3; i++)
            {
                var radius = 9f + i * 6f;
                var d = Mathf.Abs(Circle(x, y, 30f, 34f, radius)) - 0.9f;
                // Arcs are kept only left of 30 - 0.35·radius (26.85 for radius 9) and between y
                // 18 and 46. The cut is hard and has no fade.
                if (x < 30f - radius * 0.35f && y < 46f && y > 18f)
                    best = Mathf.Max(best, Mathf.Clamp01(0.5f - d) * (0.75f - i * 0.2f));
            }
            return new Color(hush.r, hush.g, hush.b, best);
        });

        // One clean haft swing, down-right into the stump.
        GlowLine(canvas, (x, y) => Capsule(x, y, 4f, 44f, 22f, 16f, 1.0f),
            hush, new Color(0.92f, 0.96f, 1f), 3.0f, 0.6f);

        HushStumpAndAxe(canvas);
        Sparkle(canvas, 52f, 26f, 3f, hush);
        Sparkle(canvas, 10f, 56f, 2.5f, hush);
    }

    // Axe buried in a flat-cut stump, used by both renderings.
    private static void HushStumpAndAxe(Canvas canvas, float shift = 0f)
    {
        // Distance and color are evaluated separately, so both callbacks must subtract shift. If
        // only one did, the color gradients would slide off the shape.
        Shape(canvas, (x, y) => { x -= shift; return Mathf.Min(
            Box(x, y, 19f, 38f, 49f, 60f, 2f), Ellipse(x, y, 34f, 60f, 18f, 3.5f)); }, (x, y, depth) =>
        {
            x -= shift;
            // The stump darkens from 0.55 at its left side (x 19) to 0.30 at its right side (x
            // 49).
            var t = Mathf.Lerp(0.55f, 0.30f, Mathf.Clamp01((x - 19f) / 30f));
            // Dark stripes (0.7) repeat every 5 units, are 1.2 units wide and wobble by up to 1.2
            // units along y.
            var grain = Mathf.Abs(Mathf.Repeat(x + Mathf.Sin(y * 0.4f) * 1.2f, 5f) - 2.5f) < 0.6f ? 0.7f : 1f;
            return new Color(t * 0.8f * grain, t * 0.55f * grain, t * 0.32f * grain, 1f);
        }, 0.6f);
        // Cut face of the stump with its growth rings.
        Shape(canvas, (x, y) => { x -= shift; return Ellipse(x, y, 34f, 38f, 15f, 5f); }, (x, y, depth) =>
        {
            x -= shift;
            // The normalized elliptical radius is 1 on the face's edge (semi-axes 15 and 5).
            // Multiplying it by 5 and taking the fraction near 0.5 draws rings at 0.1, 0.3, 0.5,
            // 0.7 and 0.9.
            var dent = Mathf.Abs(Mathf.Repeat(Mathf.Sqrt((x-34f)*(x-34f)/225f + (y-38f)*(y-38f)/25f) * 5f, 1f) - 0.5f) < 0.12f ? 0.82f : 1f;
            return new Color(0.93f*dent, 0.78f*dent, 0.55f*dent, 1f);
        }, 0f);
        // The haft is a capsule of radius 1.7 from (BoundsX, 34) to (52, 5).
        Shape(canvas, (x, y) => { x -= shift; return Capsule(x, y, BoundsX, 34f, 52f, 5f, 1.7f); }, (x, y, depth) =>
        {
            x -= shift;
            var e = Mathf.Clamp01(depth / 1.7f);
            return new Color(Mathf.Lerp(0.45f, 0.70f, e), Mathf.Lerp(0.28f, 0.45f, e),
                Mathf.Lerp(0.14f, 0.24f, e), 1f);
        }, 0.6f);
        // Blade: silver edge fading into iron.
        Shape(canvas, (x, y) => { x -= shift; return Mathf.Max(Polygon(x, y, HushAxeBlade), y - 38.5f); }, (x, y, depth) =>
        {
            x -= shift;
            // gray is 0 at y = BoundsRx and reaches 1 eleven units lower, fading the blade from
            // silver to iron.
            var gray = Mathf.Clamp01((y - BoundsRx) / 11f);
            var c = Color.Lerp(new Color(0.95f, 0.97f, 1f), new Color(0.50f, 0.55f, 0.62f), gray);
            var shade = Mathf.Lerp(0.85f, 1f, Mathf.Clamp01(depth / 1.5f));
            return new Color(c.r * shade, c.g * shade, c.b * shade, 1f);
        }, 0.6f);
    }

    // --- Draught of Rest: a ring of gold with the game's stamina, eitr and
    // health meads ---
    private static void DraughtFlushPicture(Canvas canvas)
    {
        var jelly = new Color(1f, 0.82f, 0.35f);
        // A ring that thickens and brightens along its sweep, leaving a gap.
        const float rx = 25f;
        const float ry = rx;
        Glow(canvas, BoundsX, 34f, 30f, jelly, 0.55f);
        canvas.Paint((x, y) =>
        {
            // Angles are measured from 120 degrees and divided by the 300-degree sweep. The
            // remaining 60 degrees give values above 1 and form the gap.
            float angle = Mathf.Repeat(Mathf.Atan2(y - 34f, x - BoundsX) * Mathf.Rad2Deg - 120f, 360f) / 300f;
            if (angle > 1f) return Color.clear;
            // Along the sweep the half-thickness grows from 0.6 to 2.2 and alpha grows from 0.25
            // to 1.
            float radius = Mathf.Lerp(0.6f, 2.2f, angle);
            var d = Mathf.Abs(Circle(x, y, BoundsX, 34f, rx)) - radius;
            var a = Mathf.Clamp01(0.5f - d) * Mathf.Lerp(0.25f, 1f, angle);
            return new Color(jelly.r, jelly.g, jelly.b, a);
        });
        // Arrowhead at the gap's leading edge, a turn of the ring.
        float t = 7.330383f; // 420 degrees in radians
        // The cosine and sine of 420 degrees equal those of 60 degrees, which is where the
        // 300-degree sweep that starts at 120 ends. The arrow therefore sits at the ring's
        // thickest end.
        var center = new Vector2(BoundsX + Mathf.Cos(t) * rx, 34f + Mathf.Sin(t) * ry);
        var tangent = new Vector2(-Mathf.Sin(t), Mathf.Cos(t));
        var outward = new Vector2(Mathf.Cos(t), Mathf.Sin(t));
        // The tip is 6 units ahead along the tangent, and the base is 1.5 units behind and 11
        // units wide across the ring.
        var arrow = new[] { center + tangent * 6f, center - tangent * 1.5f + outward * 5.5f, center - tangent * 1.5f - outward * 5.5f };
        canvas.Paint((x, y) => new Color(1f, 0.92f, 0.6f, Mathf.Clamp01(0.5f - Polygon(x, y, arrow))));
        // The meads are drawn in order, so the health mead (drawn last) covers the other two where
        // they overlap.
        DraughtMead(canvas, GameArt.ItemIconPixels("MeadStaminaMinor"), 5f, 15f, 30f, 18f, new Color(1f, 0.8f, 0.2f));
        DraughtMead(canvas, GameArt.ItemIconPixels("MeadEitrMinor"), 33f, 17f, 26f, -18f, new Color(0.7f, 0.45f, 1f));
        DraughtMead(canvas, GameArt.ItemIconPixels("MeadHealthMajor"), 16f, 20f, 32f, 0f, new Color(1f, 0.3f, 0.25f));
        Sparkle(canvas, 54f, 12f, 3.5f, jelly);
        Sparkle(canvas, 9f, 52f, 2.5f, jelly);
    }

    // A glow in the mead's color when the game's mead icon is unavailable.
    private static void DraughtMead(Canvas canvas, Pixels mead, float x, float y, float size, float angle, Color fallback)
    {
        if (mead != null)
        {
            canvas.Draw(mead, x, y, size, size, null, angle, null);
            return;
        }
        // The fallback glow sits slightly below the icon's middle, with a radius of 0.28·size.
        Glow(canvas, x + size / 2f, y + size * 0.55f, size * 0.28f, fallback, 0.9f);
    }

    // --- Harrow spur: a pale wraith among soul flames ---
    private static void HarrowSpurPicture(Canvas canvas)
    {
        var ecto = new Color(0.55f, 1f, 0.85f);
        var pale = new Color(0.88f, 1f, 0.96f);
        Glow(canvas, BoundsX, 38f, BoundsX, ecto, 0.5f);

        // Cold-fire pool: a pale rim with a green halo, glowing within.
        canvas.Paint((x, y) =>
        {
            var dWraith = Ellipse(x, y, BoundsX, 54f, 23f, 6f);
            // glow measures distance from a rim band 0.9 units wide on each side of the pool
            // outline.
            var glow = Mathf.Abs(dWraith) - 0.9f;
            // The halo falls off quadratically, from 0.6 at the rim band to 0 four units outside
            // it.
            var a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(glow, 0f) / 4f), 2f) * 0.6f;
            // This applies only inside the pool: a base of 0.18, plus up to 0.4 that fades to
            // nothing 12 units from the center. A radius-0 Circle gives the plain distance to the
            // center.
            var behind = dWraith < 0f ? 0.18f + 0.4f * Mathf.Pow(Mathf.Clamp01(1f - Circle(x, y, BoundsX, 54f, 0f) / 12f), 2f) : 0f;
            // Layer order: the inner light first, the halo over it, then the pale rim on top.
            return Canvas.Over(Canvas.Over(new Color(ecto.r, ecto.g, ecto.b, behind), new Color(ecto.r, ecto.g, ecto.b, a)), new Color(pale.r, pale.g, pale.b, Mathf.Clamp01(0.5f - glow)));
        });

        // Three soul flames, each with its own glow.
        foreach ((var sx, var sy, var size) in new[] { (11f, 30f, 3.6f), (53f, 26f, 4f), (51f, 44f, 2.8f) })
        {
            Glow(canvas, sx, sy, size * 2.6f, ecto, 0.55f);
            Shape(canvas, (x, y) => SoulFlame(x, y, sx, sy, size), (x, y, depth) =>
            {
                // t is 0 at the top of the orb (sy - size) and 1 four sizes lower, so the flame
                // fades from white and opaque to ecto at 0.15 alpha.
                var t = Mathf.Clamp01((y - (sy - size)) / (size * 4f));
                var c = Color.Lerp(new Color(0.97f, 1f, 0.99f), ecto, t);
                return new Color(c.r, c.g, c.b, Mathf.Lerp(1f, 0.15f, t));
            }, 0f);
        }

        Shape(canvas, HarrowWraith, (x, y, depth) =>
        {
            // y 9 to 54 spans roughly the hood top (18 - 8.5) to the robe bottom.
            var t = Mathf.Clamp01((y - 9f) / 45f);
            var c = Color.Lerp(new Color(0.96f, 1f, 0.98f), new Color(0.40f, 0.92f, 0.78f), t);
            // Fades down the robe; the interior is lit brighter than the edges.
            var lit = Mathf.Lerp(0.78f, 1f, Mathf.Clamp01(depth / 2.2f));
            // Alpha falls with t², so the upper body stays nearly opaque and the fade speeds up
            // toward the hem.
            return new Color(c.r * lit, c.g * lit, c.b * lit, Mathf.Lerp(0.95f, 0.25f, t * t));
        }, 0f);

        canvas.Paint((x, y) =>
        {
            // Two dark ellipses and the gleam ellipse are painted at 0.92 alpha. The small bright
            // wells, 0.7 units below the ellipse centers, are painted over them.
            var mouth = Mathf.Min(Ellipse(x, y, 28.5f, 18.5f, 2.3f, 3f), Ellipse(x, y, 35.5f, 18.5f, 2.3f, 3f));
            var gleam = Ellipse(x, y, BoundsX, 26f, 1.6f, 3f);
            var well = Mathf.Min(Circle(x, y, 28.5f, 19.2f, 0.9f), Circle(x, y, 35.5f, 19.2f, 0.9f));
            return Canvas.Over(new Color(0.04f, 0.13f, 0.17f, Mathf.Clamp01(0.5f - Mathf.Min(mouth, gleam)) * 0.92f),
                new Color(0.6f, 1f, 0.9f, Mathf.Clamp01(0.5f - well)));
        });
        Sparkle(canvas, 21f, 6f, 2.3f, ecto);
        Sparkle(canvas, 58f, 55f, 2.3f, ecto);
    }

    // Hooded wraith: hood, outstretched arms and hands, and a robe that sways and tapers.
    private static float HarrowWraith(float x, float y)
    {
        var hood = Circle(x, y, BoundsX, 18f, 8.5f);
        var arms = Mathf.Min(Capsule(x, y, 25f, 27f, 15f, 15f, 2.6f), Capsule(x, y, 39f, 27f, 49f, 15f, 2.6f));
        var hands = Mathf.Min(Circle(x, y, 14.5f, 13.5f, 2.4f), Circle(x, y, 49.5f, 13.5f, 2.4f));
        var t = Mathf.Clamp01((y - 22f) / 31f);
        // The robe center sways sideways by sin(1.4πt)·4t. At y 37.5, t = 0.5, so the half-width
        // is 5 and the offset is sin(0.7π)·2 ≈ 1.62.
        var cx = BoundsX + Mathf.Sin(t * Mathf.PI * 1.4f) * 4f * t;
        var halfWidth = Mathf.Lerp(9f, 1f, t);
        // Max intersects a strip of that half-width with the band between y 22 and 54. Min then
        // unions the robe with the hood, arms and hands.
        var robe = Mathf.Max(Mathf.Max(Mathf.Abs(x - cx) - halfWidth, 22f - y), y - 54f);
        return Mathf.Min(Mathf.Min(hood, robe), Mathf.Min(arms, hands));
    }

    private static float SoulFlame(float x, float y, float cx, float cy, float size)
    {
        var orb = Circle(x, y, cx, cy, size);
        // The tongue wobbles by up to 0.3·size, with phase set by the distance below the orb
        // center.
        var sway = Mathf.Sin((y - cy) * 0.6f) * size * 0.3f;
        var t = Mathf.Clamp01((y - cy) / (size * 3.4f));
        // The tongue hangs below the center for 3.4·size and narrows linearly from the orb's width
        // to zero.
        var tongue = Mathf.Max(Mathf.Max(Mathf.Abs(x - cx - sway) - size * (1f - t), cy - y), y - cy - size * 3.4f);
        return Mathf.Min(orb, tongue);
    }

    // --- Kindred's Grace: two hearts in pink ---
    private static void KindredPicture(Canvas canvas)
    {
        var heart = new Color(1f, 0.45f, 0.62f);
        Glow(canvas, 30f, 34f, 31f, heart, 0.55f);
        // The large heart is painted before the small upper-right one, so the small heart lies on
        // top where they meet.
        HeartShape(canvas, 27f, 37f, 17f);
        HeartShape(canvas, 48f, 16f, 8.5f);
        Sparkle(canvas, 11f, 13f, 3.5f, heart);
        Sparkle(canvas, 55f, 42f, 3f, heart);
        Sparkle(canvas, 9f, 52f, 2.5f, heart);
    }

    private static void HeartShape(Canvas canvas, float cx, float cy, float size)
    {
        Shape(canvas, (x, y) => Heart(x, y, cx, cy, size), (x, y, depth) =>
        {
            // Pink-red gradient, lit brighter toward the inside.
            var grain = Mathf.Clamp01((x - cx + y - cy) / (2.4f * size) + 0.5f);
            var c = Color.Lerp(new Color(1f, 0.6f, 0.7f), new Color(0.7f, 0.08f, 0.24f), grain);
            // Full brightness is reached at depth 0.25·size, so the lighting scales with each
            // heart.
            var lit = Mathf.Lerp(0.8f, 1f, Mathf.Clamp01(depth / (0.25f * size)));
            c = new Color(c.r * lit, c.g * lit, c.b * lit, 1f);
            // The highlight sits over the upper-left lobe, scaled by size.
            var d = Circle(x, y, cx - 0.48f * size, cy - 0.36f * size, 0.17f * size);
            return Canvas.Over(c, new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - d) * 0.75f));
        }, 0.6f);
    }

    private static float Heart(float x, float y, float cx, float cy, float size)
    {
        // The two lobes are circles of radius 0.56·size, centered 0.5·size to either side and
        // 0.3·size above the center. The triangle joins them down to a tip 1.05·size below the
        // center.
        var lobes = Mathf.Min(Circle(x, y, cx - 0.5f * size, cy - 0.3f * size, 0.56f * size),
            Circle(x, y, cx + 0.5f * size, cy - 0.3f * size, 0.56f * size));
        var tip = Polygon(x, y, new[] { new Vector2(cx - 1.02f * size, cy - 0.2f * size),
            new Vector2(cx + 1.02f * size, cy - 0.2f * size), new Vector2(cx, cy + 1.05f * size) });
        return Mathf.Min(lobes, tip);
    }

    // --- Pitch-bellows: a bellows blowing into a bronze furnace ---
    private static void PitchBellowsPicture(Canvas canvas)
    {
        // The furnace is a union of the body box, the dome ellipse and the neck box spanning x
        // 40.5..49.5 and y 21..31.
        float Furnace(float x, float y) => Mathf.Min(Mathf.Min(
            Box(x, y, 28f, 40f, 62f, 62f, 2f), Ellipse(x, y, 45f, 41f, 17f, 14f)),
            Box(x, y, 40.5f, 21f, 49.5f, 31f, 1f));
        
        var ember = new Color(1f, 0.45f, 0.12f);
        var white = new Color(1f, 0.9f, 0.6f);
        Glow(canvas, 44f, 46f, 30f, new Color(1f, 0.4f, 0.1f), 0.55f);

        //bronze furnace
        Shape(canvas, Furnace, (x, y, depth) =>
        {
            // Bronze darkening to the right, banded every six rows, warmed near the fire.
            var t = Mathf.Lerp(0.62f, 0.34f, Mathf.Clamp01((x - 30f) / 30f))
                * (0.8f + 0.2f * Mathf.Clamp01(depth / 2f));
            // A band 0.9 units wide, darkened to 0.75, repeats every 6 units of y.
            var roller = Mathf.Abs(Mathf.Repeat(y, 6f) - 3f) < 0.45f ? 0.75f : 1f;
            // Within 8 units of FurnaceSpout's zero level the bronze lerps toward orange, by up to
            // 0.65. Values at or below zero get the full amount.
            var leak = Mathf.Clamp01(1f - Mathf.Max(0f, FurnaceSpout(x, y)) / 8f) * 0.65f;
            return Color.Lerp(new Color(t * 0.95f * roller, t * 0.92f * roller, t * 0.88f * roller, 1f),
                new Color(1f, 0.5f, 0.18f, 1f), leak);
        }, 0.6f);

        // Incandescent cavity inside the casting's mouth.
        canvas.Paint((x, y) =>
        {
            // Adding 1.2 pulls the cavity's edge 1.2 units inside FurnaceSpout's outline.
            var d = FurnaceSpout(x, y) + 1.2f;
            if (d > 1f) return Color.clear;
            var c = Color.Lerp(new Color(1f, 0.4f, 0.08f), new Color(1f, 0.95f, 0.7f),
                Mathf.Clamp01(1f - Circle(x, y, 45f, 56f, 0f) / 9f));
            c.a = Mathf.Clamp01(0.5f - d);
            return c;
        });
        // Tongues lick out of the casting's neck.
        Flame(canvas, 41.5f, 24f, 7f, 13f, -2f);
        // The middle, tallest flame is drawn last so it covers the two side tongues.
        Flame(canvas, 48.5f, 24f, 6f, 11f, 2.5f);
        Flame(canvas, 45f, 24f, 8f, 17f, 0f);

        // Leather bag with creases.
        Shape(canvas, (x, y) => Polygon(x, y, BellowsLeather), (x, y, depth) =>
        {
            // |sin(1.1x)| makes vertical crease stripes that vary between 0.75 and 1.
            var crease = 0.75f + 0.25f * Mathf.Abs(Mathf.Sin(x * 1.1f));
            return new Color(0.42f * crease, 0.27f * crease, 0.16f * crease, 1f);
        }, 0.4f);
        // Dark boards, lighter just inside their edges.
        foreach (var board in new[] { BellowsTop, BellowsBottom })
            Shape(canvas, (x, y) => Polygon(x, y, board) - 0.3f, (x, y, depth) =>
            {
                // Subtracting 0.3 above widens each board by 0.3. Here pore peaks at depth 0.8,
                // giving a lighter band just inside the edge.
                var pore = Mathf.Clamp01(1f - Mathf.Abs(depth - 0.8f)) * 0.12f;
                return new Color(0.13f + pore, 0.12f + pore, 0.12f + pore, 1f);
            }, 0.6f);
        // Handle stubs on the boards.
        Shape(canvas, (x, y) => Mathf.Min(Capsule(x, y, 4.5f, 39.5f, 1.5f, 34f, 1.1f),
            Capsule(x, y, 4.5f, 56.5f, 1.5f, 62f, 1.1f)), (x, y, depth) => new Color(0.36f, 0.24f, 0.14f, 1f), 0.4f);
        // A lighter strap across the bag.
        Shape(canvas, (x, y) => Capsule(x, y, 26f, 48.5f, 37f, 52f, 1.5f), (x, y, depth) =>
        {
            // The strap brightens from 0.35 on its edge to 0.6 at depth 1.2, with a slight blue
            // tint.
            var grain = 0.35f + 0.25f * Mathf.Clamp01(depth / 1.2f);
            return new Color(grain, grain * 0.98f, grain * 1.05f, 1f);
        }, 0.6f);
        // Glowing embers with bright cores.
        foreach ((var ex, var ey, var r) in new[] { (39f, 50.5f, 1.1f), (35.5f, 46f, 0.9f), (40f, 45.5f, 0.8f), (33f, 42f, 0.7f) })
            canvas.Paint((x, y) =>
            {
                var d = Circle(x, y, ex, ey, r);
                // Each ember has a quadratic halo out to 3 units, with a white core painted over
                // it.
                var tar = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(d, 0f) / 3f), 2f) * 0.7f;
                return Canvas.Over(new Color(ember.r, ember.g, ember.b, tar), new Color(white.r, white.g, white.b, Mathf.Clamp01(0.5f - d)));
            });
        // The sparkles come last so they sit above every other layer.
        Sparkle(canvas, 54f, 6f, 3f, ember);
        Sparkle(canvas, 36f, 7f, 2.5f, ember);
        Sparkle(canvas, 21f, BoundsRx, 3f, ember);
    }
}
