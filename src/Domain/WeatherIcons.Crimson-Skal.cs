/*
 * Paints a set of small procedural icons: a crimson moon over a horde, a chained gravestone, a
 * hooded figure in rain, a graveyard with a rising soul trail, a four-leaf clover with plus
 * badges, a lantern sunburst, and raised tankards under stars. Each picture method makes a fixed
 * sequence of canvas.Paint and Shape calls, and every call runs after the ones before it, so the
 * call order sets the layering. Shapes are combined by taking the minimum of distance values (a
 * union), and coverage is turned into alpha with Clamp01(0.5 - d), which gives a one-unit soft
 * edge. Helpers such as Gravestone, Raindrop, SoulTrail, CloverLeaf and Bonus are reused with
 * different positions, sizes and angles. Bitmap art comes from GameArt.Get, and a null result is
 * either skipped or replaced by a glow.
 */
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    internal static partial class WeatherIcons
    {
        // ---------------------------------------------------------------- CrimsonHorn

        private static void CrimsonPicture(Canvas canvas)
        {
            // Sky: soft black, warming toward crimson at the horizon.
            canvas.Paint((x, y) =>
            {
                // r climbs from 0 at the top to 1 at y = 60 and is clamped below that, so the
                // bottom rows share the horizon colour; at y = 30, r = 0.5 gives red 0.30, green
                // 0.025, blue 0.03.
                float r = Mathf.Clamp01(y / 60f);
                return new Color(Mathf.Lerp(0.10f, 0.50f, r), Mathf.Lerp(0.01f, 0.04f, r),
                    Mathf.Lerp(0.02f, 0.04f, r), 1f);
            });
            // Crimson moon disc and its glow.
            canvas.Paint((x, y) =>
            {
                // d is the moon's distance value; the glow, the disc alpha and the spot darkening
                // below are all derived from it and from two nearby offsets.
                float d = Circle(x, y, BoundsX, 25f, 16f);
                // The glow falls off quadratically over 14 units outside the disc and is held at
                // its peak inside it; at d = 7 it is (0.5)^2 * 0.75 = 0.1875.
                float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(d, 0f) / 14f), 2f) * 0.75f;
                // A diagonal ramp dims the disc toward the lower right, reaching full effect once
                // x + y reaches 78.
                float fade = Mathf.Clamp01((x - 18f + y - 10f) / 50f);
                // faint darker spots on the moon's face
                float ring = Mathf.Max(
                    Mathf.Clamp01(0.5f - Circle(x, y, 26f, 21f, 5f) / 2f),
                    Mathf.Clamp01(0.5f - Circle(x, y, 38f, 31f, 4f) / 2f));
                // This third, smaller spot divides by 1.5 rather than 2, so its edge is sharper
                // than the other two.
                ring = Mathf.Max(ring, Mathf.Clamp01(0.5f - Circle(x, y, 37f, 17f, 2.6f) / 1.5f));
                // With fade and ring both at 1 the disc keeps 0.65 * 0.7 = 0.455 of its colour,
                // which leaves the spots and the shaded side visibly darker.
                float strength = (1f - 0.35f * fade) * (1f - 0.3f * ring);
                var glowc = new Color(0.9f * strength, 0.12f * strength, 0.08f * strength,
                    Mathf.Clamp01(0.5f - d / 1.2f));
                // The glow colour goes first and the shaded disc second, each keeping its own
                // alpha.
                return Canvas.Over(new Color(1f, 0.12f, 0.08f, glow), glowc);
            });
            // Soft crescent waves across the night sky.
            canvas.Paint((x, y) =>
            {
                // The loop keeps the strongest coverage across the three bands, so where bands
                // overlap the stroke does not get denser.
                float wave = 0f;
                (float from, float to, float gCy, float gAmp)[] bands =
                {
                    (0f, 38f, BoundsRx, 2.2f),
                    (26f, 64f, 35f, 1.8f),
                    (38f, 62f, 16f, 1.2f)
                };
                // In each tuple, from and to set the band's x span, gCy is its baseline height and
                // also the ripple's phase, and gAmp is its peak half-thickness.
                foreach (var (from, to, gCy, gAmp) in bands)
                {
                    // t maps x into 0..1 across the band; outside the span it clamps, so sin(t *
                    // PI) drops to 0 and only the small ripple term remains.
                    float t = Mathf.Clamp01((x - from) / (to - from));
                    // arch is the stroke's half-thickness: thickest at the middle of the band
                    // (gAmp at t = 0.5), plus a fast ripple of about ±0.35.
                    float arch = gAmp * Mathf.Sin(t * Mathf.PI) + Mathf.Sin(x * 0.9f + gCy) * 0.35f;
                    // The stroke's centre line wavers by up to 0.8 around gCy.
                    float gy = gCy + Mathf.Sin(x * 0.25f + gCy) * 0.8f;
                    // Coverage is 0.5 where the vertical distance equals arch, and it ramps over
                    // 1.2 units, which gives a soft edge.
                    wave = Mathf.Max(wave, Mathf.Clamp01((arch - Mathf.Abs(y - gy)) / 1.2f + 0.5f));
                }
                // Even full coverage stays at 0.9 alpha, so the waves never fully hide the sky.
                return new Color(0.07f, 0.01f, 0.02f, wave * 0.9f);
            });

            // Horizon of horde heads.
            Shape(canvas, HordeShape, (x, y, depth) => new Color(0.05f, 0.01f, 0.01f, 1f), 0f);
            // Red eyes with a soft glow.
            foreach (float hx in HordeHeads)
            {
                // The same HordeHeadY is used by HordeShape, so each pair of eyes sits on its
                // head.
                float hy = HordeHeadY(hx);
                canvas.Paint((x, y) =>
                {
                    // The minimum of two small circles 3.2 units apart draws both eyes in one
                    // pass, half a unit below the head's centre.
                    float eye = Mathf.Min(Circle(x, y, hx - 1.6f, hy + 0.5f, 0.75f),
                        Circle(x, y, hx + 1.6f, hy + 0.5f, 0.75f));
                    // The eye glow spreads 2.5 units with a squared falloff and is capped at 0.8
                    // alpha, with the solid pupil composited over it.
                    float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(eye, 0f) / 2.5f), 2f) * 0.8f;
                    return Canvas.Over(new Color(1f, 0.10f, 0.05f, glow),
                        new Color(1f, 0.45f, 0.30f, Mathf.Clamp01(0.5f - eye)));
                });
            }

            canvas.Fade(12f);
        }

        /// <summary>
        /// Head heights wobble between 50.5 and 53.5 with the head's x, so the horizon is uneven.
        /// </summary>
        private static float HordeHeadY(float x) => 52f + Mathf.Sin(x * 0.7f) * 1.5f;

        /// <summary>
        /// Builds the horde silhouette as a single distance value: ground, heads with fangs, and
        /// spears, all joined by Mathf.Min, so the caller can fill it with one flat colour.
        /// </summary>
        private static float HordeShape(float x, float y)
        {
            // The ground box runs from y = 57 past the bottom of the canvas, so the gaps between
            // heads stay filled.
            float shape = Box(x, y, -2f, 57f, 66f, 66f, 0f); // ground fill
            foreach (float hx in HordeHeads)
            {
                float hy = HordeHeadY(hx);
                // A circle head joined to a box that runs from the head's centre down to y = 66,
                // so every head merges into the ground without a gap.
                float head = Mathf.Min(Circle(x, y, hx, hy, 4.2f), Box(x, y, hx - 4.6f, hy, hx + 4.6f, 66f, 0f));
                // bone fangs pointing out of a snarling mouth
                float fangs = Mathf.Min(
                    Polyline(x, y, new[] { new Vector2(hx - 3.5f, hy - 1.5f), new Vector2(hx - 6.5f, hy - 4.5f),
                                           new Vector2(hx - 6.5f, hy - 8f) }, 0.9f),
                    Polyline(x, y, new[] { new Vector2(hx + 3.5f, hy - 1.5f), new Vector2(hx + 6.5f, hy - 4.5f),
                                           new Vector2(hx + 6.5f, hy - 8f) }, 0.9f));
                // Each head and its fangs are added to the running union, so the result is the
                // minimum over every head.
                shape = Mathf.Min(shape, Mathf.Min(head, fangs));
            }
            // A spear behind each head.
            foreach (float sx in new[] { 13.5f, 27f, 39.5f, 52f })
            {
                // The sine takes sx in radians, so each spear's top lands at its own fixed height
                // between 36 and 40.
                float top = 38f + Mathf.Sin(sx) * 2f;
                // The shaft starts at top + 3, where the diamond tip ends, and runs down to y =
                // 60, which is below the head tops.
                float spear = Capsule(x, y, sx, top + 3f, sx, 60f, 0.6f);
                // A four-point diamond from top - 3 down to top + 3, widest (±1.6) at top + 1.
                float tip = Polygon(x, y, new[] { new Vector2(sx, top - 3f), new Vector2(sx + 1.6f, top + 1f),
                                                  new Vector2(sx, top + 3f), new Vector2(sx - 1.6f, top + 1f) });
                shape = Mathf.Min(shape, Mathf.Min(spear, tip));
            }
            return shape;
        }

        // ---------------------------------------------------------------- GraveBind

        private static void GraveBindPicture(Canvas canvas)
        {
            // cold beam from the grave upward
            Beam(canvas);
            Glow(canvas, BoundsX, 36f, 22f, new Color(0.5f, 0.9f, 1f), 0.35f);
            // pit shadow
            canvas.Paint((x, y) =>
            {
                // An ellipse with half-axes 22 and 5 around y = 61; alpha = (1 - normalized
                // distance) * 5 is fully opaque for the inner 80% and fades out at the rim.
                float nx = (x - BoundsX) / 22f, ny = (y - 61f) / 5f;
                return new Color(0.22f, 0.17f, 0.12f,
                    Mathf.Clamp01((1f - Mathf.Sqrt(nx * nx + ny * ny)) * 5f));
            });

            // the stone: rounded top over a rectangle, weathered shading
            Shape(canvas, (x, y) => Mathf.Min(Box(x, y, 21f, 30f, 43f, 60f, 1f), Circle(x, y, BoundsX, 30f, 11f)),
                (x, y, depth) =>
                {
                    // Brightness drops from 1.05 at y = 19 to 0.7 at y = 60, and the outer 2 units
                    // of depth are darkened by up to 25%; at depth 0 near the top the factor is
                    // 1.05 * 0.75 ≈ 0.79.
                    float down = Mathf.Lerp(1.05f, 0.7f, Mathf.Clamp01((y - 19f) / 41f))
                                 * (0.75f + 0.25f * Mathf.Clamp01(depth / 2f));
                    return new Color(0.56f * down, 0.58f * down, 0.62f * down, 1f);
                }, 0.6f);
            // chain of bright steel crossed over the stone
            var chain = GameArt.Get("chain");
            // If the chain art is missing, the picture is drawn without it.
            if (chain != null)
            {
                var steel = new Color(0.75f, 0.72f, 0.7f);
                // The same image, drawn twice at +60 and -60 degrees with one steel tint, forms
                // the cross over the stone.
                canvas.Draw(chain, 4f, 18f, 56f, 56f, steel, 60f);
                canvas.Draw(chain, 4f, 18f, 56f, 56f, steel, -60f);
            }
            GlowLine(canvas, (x, y) => Strokes(x, y, 1.1f,
                    // rune: a stem with two arms forking upward
                    new Vector4(BoundsX, 26f, BoundsX, 42f), // vertical
                    new Vector4(BoundsX, BoundsX, 26.5f, 25f),
                    new Vector4(BoundsX, BoundsX, 37.5f, 25f)),
                new Color(0.4f, 0.85f, 1f), new Color(0.85f, 1f, 1f), 4f, 0.8f);
        }

        // hooded figure in the rain
        private static void TundraShroudPicture(Canvas canvas)
        {
            var orange = new Color(1f, 0.6f, 0.22f);
            var rain = new Color(0.35f, 0.7f, 1f);
            var shine = new Color(1f, 0.93f, 0.75f);
            Glow(canvas, BoundsX, 30f, 34f, new Color(0.35f, 0.55f, 1f), 0.45f);
            // pale crescent moon in the corner
            Glow(canvas, 56f, 8f, 9f, new Color(0.75f, 0.88f, 1f), 0.5f);
            // Taking the maximum of the moon disc and the negated offset disc keeps only the part
            // of the first circle that lies outside the second, which leaves a crescent.
            canvas.Paint((x, y) => new Color(0.94f, 0.97f, 1f, Mathf.Clamp01(0.5f - Mathf.Max(
                Circle(x, y, 56f, 8f, 5f), -Circle(x, y, 58.8f, 5.8f, 4.2f)))));

            // torso: circle head drawn over a downward-widening body
            var body = new[]
            {
                new Vector2(21f, 26f), new Vector2(43f, 26f), new Vector2(50f, 37f),
                new Vector2(56f, 63f), new Vector2(8f, 63f), new Vector2(14f, 37f)
            };
            // The head circle and the six-point body polygon are joined by Min into one
            // silhouette, so the shading below treats them as one piece.
            Shape(canvas, (x, y) => Mathf.Min(Circle(x, y, BoundsX, 25f, 13.5f), Polygon(x, y, body)),
                (x, y, depth) =>
                {
                    // hood + skirt darker toward the lower-right
                    float down = Mathf.Lerp(1.25f, 0.6f, Mathf.Clamp01((x - 14f + y - 12f) / 80f));
                    // wind-torn shimmer in the skirt fold
                    float sheen = 0.9f + 0.1f * Mathf.Sin(x * 1.7f + Mathf.Sin(y * 0.35f) * 2f);
                    // solid brightens the outer 2.5 units of depth by up to 30%, which gives the
                    // robe a lit rim.
                    float solid = Mathf.Lerp(1.30f, 1f, Mathf.Clamp01(depth / 2.5f));
                    // The three factors multiply; with down 1.25, sheen 1 and solid 1.3 the red
                    // channel is 0.52 * 1.625 ≈ 0.845, so the product stays below 1.
                    float shade = down * sheen * solid;
                    return new Color(0.52f * shade, 0.36f * shade, 0.24f * shade, 1f);
                }, 0.6f);
            // wavy pale band down the front of the robe
            canvas.Paint((x, y) =>
            {
                // Above y = 34 the band's box has no coverage (49 - 15 = 34), so this check only
                // skips work there.
                if (y < 34f) return Color.clear;
                float halo = 2.2f + 0.6f * Mathf.Sin(y * 1.9f);
                // The maximum of the two box terms forms a rectangle from y = 34 to 64 whose
                // half-width (2.2 ± 0.6) wavers with y, which gives the wavy edges.
                float dir = Mathf.Max(Mathf.Abs(x - BoundsX) - halo, Mathf.Abs(y - 49f) - 15f);
                // The band darkens from full brightness at y = 34 to 0.75 at y = 64.
                float light = Mathf.Lerp(1f, 0.75f, Mathf.Clamp01((y - 34f) / 30f));
                return new Color(0.95f * light, 0.95f * light, 0.97f * light,
                    Mathf.Clamp01(0.5f - dir));
            });
            // darkened face
            canvas.Paint((x, y) =>
            {
                float d = Ellipse(x, y, BoundsX, BoundsRx, 7.5f, 9.5f);
                // Beyond d = 0.5 the alpha below would be 0, so this exits early for pixels
                // outside the face.
                if (d > 0.5f) return Color.clear;
                // A radius-0 circle gives the plain distance to (BoundsX, 30); at 9 units and
                // beyond the face takes the dark colour fully.
                float depth = Mathf.Clamp01(Circle(x, y, BoundsX, 30f, 0f) / 9f);
                Color c = Color.Lerp(new Color(1f, 0.78f, 0.4f), new Color(0.2f, 0.08f, 0.04f),
                    Mathf.Pow(depth, 0.8f));
                return new Color(c.r, c.g, c.b, Mathf.Clamp01(0.5f - d));
            });
            // warm glow around the face
            Glow(canvas, BoundsX, 30f, 12f, orange, 0.45f);
            // ragged pale rim around the hood opening
            canvas.Paint((x, y) =>
            {
                // The polar angle around the hood centre drives the ragged rim.
                float ang = Mathf.Atan2(y - BoundsRx, x - BoundsX);
                // Two sine terms with 13 and 29 lobes change the rim thickness by up to ±1.05
                // around 2.6.
                float noise = 0.7f * Mathf.Sin(ang * 13f) + 0.35f * Mathf.Sin(ang * 29f + 1f);
                // The absolute value of the ellipse distance gives a band on both sides of the
                // outline, so this draws a ring and not a filled shape.
                float d = Mathf.Abs(Ellipse(x, y, BoundsX, BoundsRx, BoundsRy, 12f)) - (2.6f + noise);
                float up = Mathf.Lerp(1f, 0.78f, Mathf.Clamp01((y - 16f) / 26f));
                return new Color(0.97f * up, 0.97f * up, 1f * up, Mathf.Clamp01(0.5f - d));
            });
            // rain: roundish teardrops around the head
            Raindrop(canvas, 13f, 11f, 5f, -40f, rain);
            // The three drops use mirrored angles (-40, +40, 0) and shrinking sizes, so they fan
            // around the head.
            Raindrop(canvas, 46f, 12f, 4.4f, 40f, rain);
            Raindrop(canvas, BoundsX, 3f, 3.6f, 0f, rain);
            // small droplets
            canvas.Paint((x, y) =>
            {
                // Four small circles joined by Min form one droplet layer in a single Paint pass.
                float d = Mathf.Min(
                    Mathf.Min(Circle(x, y, 26.5f, 9.5f, 1.2f), Circle(x, y, 37.5f, 9.5f, 1.2f)),
                    Mathf.Min(Circle(x, y, 22f, 13f, 0.9f), Circle(x, y, 42f, 13f, 0.9f)));
                return new Color(rain.r, rain.g, rain.b, Mathf.Clamp01(0.5f - d));
            });
            Sparkle(canvas, 7f, 40f, 3f, shine);
            Sparkle(canvas, 58f, 34f, 2.5f, shine);
        }

        /// <summary>
        /// Draws one teardrop rotated by angle degrees around (cx, cy), with a small white
        /// highlight.
        /// </summary>
        private static void Raindrop(Canvas canvas, float cx, float cy, float size, float angle, Color color)
        {
            float th = angle * Mathf.Deg2Rad;
            float cos = Mathf.Cos(th), sin = Mathf.Sin(th);
            canvas.Paint((x, y) =>
            {
                // into the drop's frame
                float dx = x - cx, dy = y - cy;
                // Rotates the pixel offset into the drop's frame, so the shape below can be built
                // upright at the origin.
                float u = dx * cos + dy * sin, v = -dx * sin + dy * cos;
                // The round bottom is a circle of radius 0.62 * size; the capsule tail tapers from
                // 0.15 at v = -0.9 * size and grows by 0.5 * size over the next 1.2 * size.
                float blob = Mathf.Min(
                    Circle(u, v, 0f, size * 0.35f, size * 0.62f),
                    Capsule(u, v, 0f, -size * 0.9f, 0f, size * 0.3f,
                        0.15f + Mathf.Clamp01((v + size * 0.9f) / (size * 1.2f)) * size * 0.5f));
                // The highlight is a circle with radius 0.17 * size, set up and left of the bulb's
                // centre.
                var fur = Circle(u, v, -size * 0.2f, size * 0.25f, size * 0.17f);
                // The highlight's alpha is multiplied by the drop's own coverage, so it cannot
                // spill outside the drop.
                return Canvas.Over(new Color(color.r, color.g, color.b, Mathf.Clamp01(0.5f - blob)),
                    new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - fur) * 0.85f * Mathf.Clamp01(0.5f - blob)));
            });
        }

        // ---------------------------------------------------------------- SoulTether

        private static void SoulTetherPicture(Canvas canvas)
        {
            var copper = new Color(0.5f, 0.9f, 1f);
            var gold = new Color(0.85f, 1f, 1f);
            Glow(canvas, BoundsX, 42f, BoundsX, new Color(0.4f, 0.75f, 1f), 0.45f); // cold glow from below
            Glow(canvas, 52f, 9f, 11f, gold, 0.45f); // glow behind the wisp
            canvas.Paint((x, y) => new Color(0.92f, 0.97f, 1f, // ghostly wisp
                Mathf.Clamp01(0.5f - Circle(x, y, 52f, 9f, 4.5f)) * 0.95f));
            // ground
            canvas.Paint((x, y) =>
            {
                // Ground ellipse with half-axes 33 and 13 centred below the bottom edge; d * 12
                // makes it fully opaque once a pixel is more than 1/12 of the radius inside.
                float nx = (x - BoundsX) / 33f, ny = (y - 64f) / 13f;
                float d = 1f - Mathf.Sqrt(nx * nx + ny * ny);
                float down = Mathf.Lerp(1.2f, 0.7f, Mathf.Clamp01((y - 51f) / 12f));
                return new Color(0.2f * down, 0.18f * down, 0.15f * down,
                    Mathf.Clamp01(d * 12f));
            });
            // two rows of graves: a dim far row and a near row
            Gravestone(canvas, 17f, 33f, 6f, -8f, copper, 0.7f, 0.25f);
            Gravestone(canvas, 32f, 29f, 6.5f, 4f, copper, 0.7f, 0.25f);
            Gravestone(canvas, 47f, 33f, 6f, 10f, copper, 0.7f, 0.25f);
            // The near row uses larger sizes, full shade and stronger glow than the far row above,
            // so it reads as closer.
            Gravestone(canvas, 10f, 45f, 8f, -12f, copper, 1f, 0.4f);
            Gravestone(canvas, 32f, 44f, 9.5f, 0f, copper, 1f, 0.45f);
            Gravestone(canvas, 54f, 45f, 8f, 13f, copper, 1f, 0.4f);
            // mist at grave height
            canvas.Paint((x, y) =>
            {
                // The mist's upper edge wavers about ±3 around y = 52, from two sines of different
                // frequency.
                float b = 52f + Mathf.Sin(x * 0.22f) * 1.5f + Mathf.Sin(x * 0.07f + 1f) * 1.5f;
                // w rises over 6 units below that edge and falls off within 5 units of y = 64, so
                // the mist is a band and does not cover the whole bottom.
                float w = Mathf.Clamp01((y - b) / 6f) * Mathf.Clamp01((64f - y) / 5f);
                return new Color(gold.r, gold.g, gold.b, w * 0.3f);
            });
            // soul trail rising from the left edge to the small stone
            SoulTrail(canvas, new Vector2(-2f, 24f), new Vector2(1f, 4f), new Vector2(14f, 7f), copper, gold);
            // a small tilted stone at the trail's end
            Gravestone(canvas, 16f, 9f, 5.5f, 30f, copper, 1f, 0.55f);
            Sparkle(canvas, 36f, 7f, 2.5f, copper);
            Sparkle(canvas, 62f, 22f, 2f, copper);
        }

        /// <summary>
        /// Samples a quadratic curve from start toward bend to end and paints a trail along it that
        /// thickens and brightens toward end.
        /// </summary>
        private static void SoulTrail(Canvas canvas, Vector2 start, Vector2 bend, Vector2 end,
            Color glow, Color core)
        {
            var points = new Vector2[HornSteps + 1];
            for (int i = 0; i <= HornSteps; i++)
            {
                float u = i / (float)HornSteps;
                // Lerping between two lerps with the same u is the quadratic Bézier form, so the
                // curve passes through start and end and bends toward bend.
                points[i] = Vector2.Lerp(Vector2.Lerp(start, bend, u), Vector2.Lerp(bend, end, u), u);
            }
            canvas.Paint((x, y) =>
            {
                // Each pixel checks every segment and keeps the nearest one; the per-pixel cost
                // grows with HornSteps.
                float best = float.MaxValue;
                float progress = 0f;
                for (int i = 0; i < HornSteps; i++)
                {
                    float d = Capsule(x, y, points[i].x, points[i].y, points[i + 1].x, points[i + 1].y, 0f);
                    if (d < best)
                    {
                        best = d;
                        // progress is the midpoint fraction of the nearest segment, so the first
                        // segment gives 0.5 / HornSteps and the last gives (HornSteps - 0.5) /
                        // HornSteps.
                        progress = (i + 0.5f) / HornSteps;
                    }
                }
                // The trail's half-width grows from 0.3 near start to 2.4 near end.
                float radius = Mathf.Lerp(0.3f, 2.4f, progress); // flares near the soul
                // The halo reaches 4.5 units past the core edge and is scaled by progress, so it
                // is almost absent near start.
                float halo = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(best - radius, 0f) / 4.5f), 2f)
                             * 0.7f * progress;
                // The core's alpha is coverage against the varying radius, faded by a ramp from
                // 0.15 to 0.9 along the trail.
                var coreColor = new Color(core.r, core.g, core.b,
                    Mathf.Clamp01(radius + 0.5f - best) * Mathf.Lerp(0.15f, 0.9f, progress));
                return Canvas.Over(new Color(glow.r, glow.g, glow.b, halo), coreColor);
            });
        }

        /// <summary>
        /// Draws one rounded-top stone centred on (cx, cy) and tilted by angle, with a glow behind
        /// it and a light streak down its face; shade dims the stone and glowStrength scales the
        /// glow.
        /// </summary>
        private static void Gravestone(Canvas canvas, float cx, float cy, float size, float angle,
            Color glow, float shade = 1f, float glowStrength = 0.55f)
        {
            Glow(canvas, cx, cy, size * 2.2f, glow, glowStrength);
            // The sine and cosine of -angle are shared by the shape and the streak, so both rotate
            // the same way.
            float sin = Mathf.Sin(-angle * Mathf.Deg2Rad), cos = Mathf.Cos(-angle * Mathf.Deg2Rad);
            float half = size * 0.75f;
            Shape(canvas, (x, y) =>
            {
                float u = (x - cx) * cos + (y - cy) * sin;
                float v = -(x - cx) * sin + (y - cy) * cos;
                // Box with half-width size/2 and half-height 0.75 * size, joined with a circle of
                // radius size/2 on its top edge, which gives the rounded top.
                return Mathf.Min(Box(u, v, -size / 2f, -half, size / 2f, half, 0.75f),
                    Circle(u, v, 0f, -half, size / 2f));
            }, (x, y, depth) =>
            {
                // Shading uses unrotated y, from 1.1 at the stone's top to 0.75 one size lower,
                // then scaled by shade.
                float light = Mathf.Lerp(1.1f, 0.75f, Mathf.Clamp01((y - (cy - half)) / size)) * shade;
                return new Color(0.55f * light, 0.57f * light, 0.6f * light, 1f);
            }, 0.5f);
            // cold light flows down the cut
            canvas.Paint((x, y) =>
            {
                float u = (x - cx) * cos + (y - cy) * sin;
                float v = -(x - cx) * sin + (y - cy) * cos;
                // The streak starts 4 units below the centre and ramps in over 0.55 * size; its
                // width term is nonzero only for |u| < 0.75 and peaks at 0.25, so alpha is at most
                // 0.2.
                float streak = Mathf.Clamp01((v - 4f) / (size * 0.55f)) * Mathf.Clamp01(0.25f - Mathf.Abs(u) / 3f);
                return new Color(glow.r, glow.g, glow.b, streak * 0.8f);
            });
        }

        // ---------------------------------------------------------------- FortunesBoon

        private static void FortunesBoonPicture(Canvas canvas)
        {
            var gold = new Color(1f, 0.72f, 0.18f);
            Glow(canvas, 28f, 32f, 31f, new Color(1f, 0.75f, 0.25f), 0.55f); // gold glow
            Glow(canvas, 28f, 32f, 18f, new Color(0.6f, 1f, 0.4f), 0.35f);  // luck's green glow
            var stem = new[]
            {
                new Vector2(28f, 32f), new Vector2(31f, 41f), new Vector2(35f, 49f), new Vector2(41f, 57f)
            };
            // The stem starts at the clover hub (28, 32) and runs down to the lower right; depth
            // blends it from dark green at the edge to light green 1.2 units in.
            Shape(canvas, (x, y) => Polyline(x, y, stem, 1.6f),
                (x, y, depth) => Color.Lerp(new Color(0.12f, 0.36f, 0.1f, 1f),
                    new Color(0.4f, 0.72f, 0.25f, 1f), Mathf.Clamp01(depth / 1.2f)), 0.6f);
            // four heart-shaped leaflets, a quarter turn apart
            for (int i = 0; i < 4; i++)
                CloverLeaf(canvas, 28f, 32f, 9.5f, 20f + i * 90f);
            // bright glow at the hub
            Glow(canvas, 28f, 32f, 4f, new Color(1f, 0.95f, 0.6f), 0.7f);
            // gold plus badges around the clover
            Bonus(canvas, 52f, 12f, 6.5f);
            Bonus(canvas, 58f, 26f, 4.5f);
            Bonus(canvas, 43f, 4.5f, 3.5f);
            Sparkle(canvas, 8f, 10f, 3f, gold);
            Sparkle(canvas, 9f, 52f, 2.5f, gold);
            Sparkle(canvas, 55f, 44f, 3f, gold);
        }

        // one heart leaflet: two upper lobes, a notch, a tapering point
        private static void CloverLeaf(Canvas canvas, float cx, float cy, float size, float angle)
        {
            // For size 9.5 the heart centre sits at 32 - 9.975 + 0.6 = 22.625, so the leaflet's
            // point reaches back toward the hub.
            float hy = cy - 1.05f * size + 0.6f; // heart centre above the hub
            Shape(canvas, (x, y) =>
            {
                // The shape and colour lambdas both call Unturn with the same arguments, so
                // shading lines up with each rotated leaflet.
                var q = Unturn(x, y, cx, cy, angle);
                return Heart(q.x, q.y, cx, hy, size);
            }, (x, y, depth) =>
            {
                // the spine runs dark at the hub to light toward the tip
                var q = Unturn(x, y, cx, cy, angle);
                // spine runs from 0 at the hub to 1 at 1.9 * size (18.05 units for size 9.5).
                float spine = Mathf.Clamp01((cy - q.y) / (1.9f * size));
                var lit = Color.Lerp(new Color(0.1f, 0.42f, 0.12f), new Color(0.42f, 0.86f, 0.3f), spine);
                // Leaflet edges are darkened to 72%, recovering to full over 0.22 * size of depth
                // (about 2.1 units for size 9.5).
                float body = Mathf.Lerp(0.72f, 1f, Mathf.Clamp01(depth / (0.22f * size)));
                lit = new Color(lit.r * body, lit.g * body, lit.b * body, 1f);
                // a pale vein down the middle and a small pale drop to one side
                float vein = Capsule(q.x, q.y, cx, cy - 1.5f, cx, hy - 0.1f * size, 0.45f);
                // The vein runs from just above the hub to near the heart centre; its 0.55 alpha
                // keeps it subtle.
                lit = Canvas.Over(lit, new Color(0.75f, 1f, 0.6f, Mathf.Clamp01(0.5f - vein) * 0.55f));
                // A small pale dot, 0.16 * size across, is set up and left of the heart centre.
                float under = Circle(q.x, q.y, cx - 0.5f * size, hy - 0.4f * size, 0.16f * size);
                return Canvas.Over(lit, new Color(1f, 1f, 0.9f, Mathf.Clamp01(0.5f - under) * 0.6f));
            }, 0.7f);
        }

        // a rounded gold '+' badge: capsule crossbar + stem, sheen up top, shadow to the foot
        private static void Bonus(Canvas canvas, float cx, float cy, float size)
        {
            // For sizes below 3.125 the radius is held at 1; size 6.5 gives 2.08.
            float r = Mathf.Max(1f, size * 0.32f); // bar radius — a fat rounded plus, not a sliver
            // Two capsules of equal length, 2 * size, joined by Min form the plus.
            Shape(canvas, (x, y) => Mathf.Min(
                Capsule(x, y, cx - size, cy, cx + size, cy, r),
                Capsule(x, y, cx, cy - size, cx, cy + size, r)),
                (x, y, depth) => Color.Lerp(new Color(0.45f, 0.18f, 0.02f, 1f),
                    Color.Lerp(new Color(1f, 0.63f, 0.24f, 1f), new Color(1f, 0.9f, 0.6f, 1f),
                        Mathf.Clamp01((cy - y) / size * 0.5f + 0.3f)),
                    Mathf.Clamp01(depth / 0.9f)), 0.8f);
        }

        // ---------------------------------------------------------------- Luminary

        private static void LuminaryPicture(Canvas canvas)
        {
            // sunburst rays
            canvas.Paint((x, y) =>
            {
                // Coordinates are taken relative to the lantern centre (BoundsX, 33).
                float u = x - BoundsX, v = y - 33f;
                float r = Mathf.Sqrt(u * u + v * v);
                // |cos(6θ)| repeats every 30 degrees, which gives 12 rays; the sixth power narrows
                // each one.
                float rays = Mathf.Pow(Mathf.Abs(Mathf.Cos(Mathf.Atan2(v, u) * 6f)), 6f);
                // Rays fade in over the first 10 units and out by 32; at r = 10 on a ray the alpha
                // is 1 * 0.6875 * 1 * 0.6 ≈ 0.41.
                return new Color(1f, 0.85f, 0.5f,
                    rays * Mathf.Clamp01(1f - r / 32f) * Mathf.Clamp01(r / 10f) * 0.6f);
            });
            Glow(canvas, BoundsX, 33f, 30f, new Color(1f, 0.75f, 0.35f), 0.8f);
            Glow(canvas, BoundsX, 33f, 13f, new Color(1f, 0.95f, 0.7f), 0.6f);
            // the lantern
            var lantern = GameArt.Get("lantern");
            // If the lantern art is missing, a small bright glow stands in at the same centre.
            if (lantern != null)
                canvas.Draw(lantern, 9f, 1f, 46f, 60f);
            else
                Glow(canvas, BoundsX, 33f, 8f, new Color(1f, 1f, 0.85f), 1f);
        }
        // ---------------------------------------------------------------- Skal

        // a cluster of stars up top, two tankards raised toward each other
        private static void SkalPicture(Canvas canvas)
        {
            Glow(canvas, BoundsX, BoundsX, 30f, new Color(1f, 0.68f, 0.2f), 0.6f);
            var tankard = GameArt.Get("tankard");
            if (tankard != null)
            {
                // The two tankards sit 10 units apart, with opposite signs on the fourth argument
                // and the angle, so they are set mirror-wise toward each other.
                canvas.Draw(tankard, 37f, 20f, -36f, 36f, null, 30f);
                canvas.Draw(tankard, 27f, 20f, 36f, 36f, null, -30f);
            }
            (float cx, float cy, float r, bool large)[] stars =
            {
                (32f, 25f, 2.4f, true), (28f, 20.5f, 1.6f, true), (36.5f, 20f, 1.8f, true),
                (31.5f, 16f, 1.3f, false), (24.5f, 23f, 1.1f, false), (40f, 23f, 1.2f, false),
                (34.5f, 13f, 1f, true)
            };
            // Each star is a flat soft-edged disc; the large flag only picks pale cream or orange.
            foreach (var (cx, cy, r, large) in stars)
            {
                var c = large ? new Color(1f, 0.96f, 0.82f) : new Color(1f, 0.7f, 0.2f);
                canvas.Paint((x, y) =>
                    new Color(c.r, c.g, c.b, Mathf.Clamp01(0.5f - Circle(x, y, cx, cy, r))));
            }
            // scattered tavern sparkles
            foreach (var (cx, cy, r) in new[]
                { (10f, 12f, 4f), (55f, 10f, 3.5f), (52f, 50f, 3f), (11f, 50f, 3f) })
                Sparkle(canvas, cx, cy, r, new Color(1f, 0.7f, 0.25f));
        }
    }
}
