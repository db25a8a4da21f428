using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Procedural cover art for each weather miracle, drawn with signed distance fields, glow lines
    /// and, where the game's art is loaded, the game's own item sprites.
    /// </summary>
    internal static partial class WeatherIcons
    {
        private static void GroundingPicture(Canvas canvas)
        {
            Color leaf = new Color(0.50f, 0.95f, 0.35f);
            Glow(canvas, BoundsX, 48f, 26f, leaf, 0.40f);

            // The block of earth, darkening toward its foot.
            Shape(canvas, (x, y) => Polygon(x, y, GroundingEarth), (x, y, depth) =>
            {
                // dim runs from 1 at y = 44 to 0.6 at y = 64. Rows above 44 clamp to full
                // brightness.
                float dim = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((y - 44f) / 20f));
                return new Color(0.36f * dim, 0.28f * dim, 0.20f * dim, 1f);
            });

            // Glowing roots spreading over the block's face, kept inside it.
            GlowLine(
                canvas,
                (x, y) => Mathf.Max(
                    Mathf.Min(
                        Mathf.Min(
                            Polyline(x, y, new[] { new Vector2(BoundsX, 47f), new Vector2(26f, 52f), new Vector2(22f, 51f), new Vector2(15f, 57f) }, 0.6f),
                            Polyline(x, y, new[] { new Vector2(BoundsX, 47f), new Vector2(38f, 53f), new Vector2(44f, 52f), new Vector2(50f, 58f) }, 0.6f)),
                        Polyline(x, y, new[] { new Vector2(BoundsX, 47f), new Vector2(31f, 55f), new Vector2(34f, 62f) }, 0.6f)),
                    Polygon(x, y, GroundingEarth) + 0.5f),
                leaf,
                new Color(0.85f, 1f, 0.7f),
                width: 3.5f,
                strength: 0.7f);

            // A glowing ring around the top of the block.
            Ellipses(canvas, BoundsX, 46f, 22f, 5.5f, leaf);

            // Falling sparks, each a short streak ending in a bright point.
            foreach (var (mx, my) in new[] { (24f, 18f), (40f, 24f), (22f, BoundsX), (42f, 36f), (27f, 41f), (37f, 14f) })
            {
                canvas.Paint((x, y) =>
                {
                    float root = Capsule(x, y, mx, my - 7f, mx, my, 0.9f);
                    // depth is 0 at the streak's top (my − 7) and 1 at the spark point, so each
                    // streak fades in toward its bright end.
                    float depth = Mathf.Clamp01((y - (my - 7f)) / 7f);
                    // Halo falloff is 1 at the circle edge and 0 at 3 units beyond it. Squaring it
                    // gives a soft tail, and 0.7 caps its alpha.
                    float spark = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(Circle(x, y, mx, my, 1.2f), 0f) / 3f), 2f) * 0.7f;
                    // The streak's alpha and the halo share one colour, so Max is used rather than
                    // a sum. A sum could exceed 1 where they overlap.
                    return Canvas.Over(new Color(leaf.r, leaf.g, leaf.b, Mathf.Max(Mathf.Clamp01(0.5f - root) * depth * 0.8f, spark)),
                        new Color(0.85f, 1f, 0.7f, Mathf.Clamp01(0.5f - Circle(x, y, mx, my, 1.1f))));
                });
            }

            // The stake driven into the block, with its flat head.
            Shape(canvas, (x, y) => Mathf.Min(Polygon(x, y, GroundingStake), Box(x, y, 26.5f, 6f, 37.5f, 11.5f, 1.5f)), (x, y, depth) =>
            {
                // A cold highlight stripe centred on x = 30.5 that fades out over ±2.5 and adds at
                // most 0.35 brightness.
                float cold = Mathf.Clamp01(1f - Mathf.Abs(x - 30.5f) / 2.5f) * 0.35f;
                // lit ranges from 0.6 at the edge to 0.85 inside 1.5 of depth, plus the stripe.
                float lit = 0.6f + 0.25f * Mathf.Clamp01(depth / 1.5f) + cold;
                return new Color(0.5f * lit, 0.52f * lit, 0.56f * lit, 1f);
            });
        }

        /// <summary>A glowing ellipse outline with a pale core.</summary>
        private static void Ellipses(Canvas canvas, float cx, float cy, float rx, float ry, Color color)
        {
            canvas.Paint((x, y) =>
            {
                // The absolute value of the ellipse distance turns the solid into an outline of
                // half-width 0.9, centred on the ellipse edge.
                float distance = Mathf.Abs(Ellipse(x, y, cx, cy, rx, ry)) - 0.9f;
                float spark = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(distance, 0f) / 3f), 2f) * 0.6f;
                return Canvas.Over(
                    new Color(color.r, color.g, color.b, spark),
                    new Color(0.85f, 1f, 0.7f, Mathf.Clamp01(0.5f - distance)));
            });
        }

        private static void SanctuaryPicture(Canvas canvas)
        {
            Glow(canvas, BoundsX, BoundsX, 30f, new Color(1f, 0.92f, 0.7f), 0.55f);

            // A red ring broken into seven arcs, each pushed out by its own amount.
            canvas.Paint((x, y) =>
            {
                float dx = x - BoundsX, dy = y - BoundsX;
                float radius = Mathf.Sqrt(dx * dx + dy * dy);
                float angle = Mathf.Atan2(dy, dx);
                // This is the position inside one of seven equal sectors, from 0 to 1.
                // Mathf.Repeat keeps it positive even though Atan2 returns negative angles.
                float arm = Mathf.Repeat(angle / (2f * Mathf.PI) * 7f, 1f);
                // Each sector is pushed out by |sin(index × 2.3)| × 3, which is 0 to 3 pixels. The
                // index is the floor of the same sector count, so every point of one arc shares
                // the same push.
                float beam = Mathf.Abs(Mathf.Sin(Mathf.Floor(angle / (2f * Mathf.PI) * 7f) * 2.3f)) * 3f;
                // Ring distance: distance to a circle of radius 26 plus the sector's push, minus a
                // half-width of 1.1.
                float distance = Mathf.Abs(radius - 26f - beam) - 1.1f;
                // This is 0 within 0.05 of a sector edge and full from about 0.083. That cuts the
                // gaps between arcs, because the ring alpha is multiplied by it.
                float outline = Mathf.Clamp01(Mathf.Min(arm, 1f - arm) * 30f - 1.5f);
                float spark = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(distance, 0f) / 4f), 2f) * 0.6f;
                return new Color(1f, 0.2f, 0.15f, Mathf.Max(Mathf.Clamp01(0.5f - distance), spark) * outline);
            });

            // The shield at the middle: the game's banded shield, otherwise its wooden shield.
            Pixels shield = GameArt.Get("shield_banded0");
            // Only one sprite is drawn, the banded shield first. If neither sprite is loaded, the
            // picture has no shield and only the ring and sparkles.
            if (shield != null)
            {
                canvas.Draw(shield, x: BoundsRy, y: BoundsRy, w: 44f, h: 44f);
            }
            else
            {
                Pixels wood = GameArt.Get("shield_wood0");
                if (wood != null)
                {
                    canvas.Draw(wood, x: BoundsRy, y: BoundsRy, w: 44f, h: 44f);
                }
            }

            Sparkle(canvas, 52f, 12f, 3.5f, new Color(1f, 0.9f, 0.6f));
            Sparkle(canvas, 12f, 52f, 3f, new Color(1f, 0.9f, 0.6f));
        }

        private static void EquilibriumPicture(Canvas canvas)
        {
            // A balance scale between a cold light on the left and a warm light on the right.
            Glow(canvas, 14f, 36f, 22f, new Color(0.45f, 0.7f, 1f), 0.6f);
            Glow(canvas, 50f, 36f, 22f, new Color(1f, 0.7f, 0.3f), 0.6f);
            Shape(canvas, ScaleShape, (x, y, depth) =>
            {
                // lit goes from 1.05 at y = 8 to 0.75 at y = 60. Pixels within 1.2 of the edge are
                // dimmed by up to 20%.
                float lit = Mathf.Lerp(1.05f, 0.75f, Mathf.Clamp01((y - 8f) / 52f)) * (0.8f + 0.2f * Mathf.Clamp01(depth / 1.2f));
                return new Color(0.86f * lit, 0.87f * lit, 0.92f * lit, 1f);
            });
        }

        private static float ScaleShape(float x, float y)
        {
            float bar = Capsule(x, y, BoundsX, 12f, BoundsX, 54f, 1.7f);
            float post = Circle(x, y, BoundsX, 9.5f, 2.6f);
            float beam = Capsule(x, y, 9f, 19f, 55f, 19f, 1.4f);
            float foot = Mathf.Min(Box(x, y, 21f, 55f, 43f, 59f, 1.5f), Box(x, y, 26f, 51f, 38f, 56f, 1f));
            // Union of all stand parts. Min of distance fields keeps whichever part is nearest.
            float stand = Mathf.Min(Mathf.Min(bar, post), Mathf.Min(beam, foot));
            float chains = Mathf.Min(
                Mathf.Min(Capsule(x, y, BoundsRy, 19f, 4f, 37f, 0.5f), Capsule(x, y, BoundsRy, 19f, 16f, 37f, 0.5f)),
                Mathf.Min(Capsule(x, y, 54f, 19f, 48f, 37f, 0.5f), Capsule(x, y, 54f, 19f, 60f, 37f, 0.5f)));
            // Max with 37 − y keeps only the part of each circle at or below y = 37, which turns
            // the two circles into open pans hanging under the chains.
            float pans = Mathf.Min(Mathf.Max(Circle(x, y, BoundsRy, 31f, 8f), 37f - y), Mathf.Max(Circle(x, y, 54f, 31f, 8f), 37f - y));
            return Mathf.Min(Mathf.Min(stand, chains), pans);
        }

        /// <summary>
        /// Sun's Fall: an arc of golden rays over a chip of land lit from below by a setting sun,
        /// a pale crescent moon to the left and drifting motes.
        /// </summary>
        private static void SunFallPicture(Canvas canvas)
        {
            Color gold = new Color(1f, 0.8f, 0.35f);
            Glow(canvas, BoundsX, 40f, 34f, new Color(1f, 0.55f, 0.2f), 0.4f);
            canvas.Paint((x, y) =>
            {
                float dx = x - BoundsX, dy = y - 50f;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                float angle = Mathf.Atan2(-dy, dx);
                // Atan2 takes -dy because y grows downward, so positive angles lie above the
                // centre. 2.8915927 is π − 0.25, which makes the kept band symmetric: rays only
                // between 0.25 rad and π − 0.25 rad above the horizon, and nothing on the lower
                // half.
                if (angle < 0.25f || angle > 2.8915927f)
                {
                    return Color.clear;
                }

                // This gives 22 bright bands per full turn, so each ray repeats every 2π/22 ≈
                // 0.286 rad. Where the cosine is negative the value clamps to 0, which leaves the
                // gaps. Doubling the cosine reaches full alpha once it passes 0.5, which flattens
                // each ray's top.
                float rays = Mathf.Clamp01(Mathf.Cos(angle * 22f) * 2f);
                float ring = Mathf.Abs(distance - 27f) - 0.7f;
                return new Color(gold.r, gold.g, gold.b, Mathf.Clamp01(0.5f - ring) * rays * 0.75f);
            });

            // The crescent moon with its cold glow
            canvas.Paint((x, y) =>
            {
                float moon = Circle(x, y, 12f, 34f, 6.5f);
                float bite = Circle(x, y, 15.5f, 31f, 5.5f);
                // Max(moon, −bite) subtracts the bite circle from the moon, leaving the crescent.
                float crescent = Mathf.Max(moon, -bite);
                // The cold shine is measured from the full moon disc, not the crescent. It
                // therefore also glows across the bitten part.
                float shine = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(moon, 0f) / 6f), 2f) * 0.45f;
                return Canvas.Over(new Color(0.6f, 0.8f, 1f, shine), new Color(0.95f, 0.96f, 0.9f, Mathf.Clamp01(0.5f - crescent)));
            });

            // The sun sinking behind the land
            Sun(canvas, 51f, 46f, 0.42f);

            Shape(canvas, (x, y) => Polygon(x, y, SunFallLand), (x, y, depth) =>
            {
                // The orange rim is applied only within 1.3 of the land's edge and only above y =
                // 54, fading over 4 rows. At most 70% of it is mixed in.
                float undersun = Mathf.Clamp01(1f - depth / 1.3f) * Mathf.Clamp01((54f - y) / 4f);
                float lit = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01((y - 48f) / 16f));
                return Color.Lerp(
                    new Color(0.2f * lit, 0.15f * lit, 0.25f * lit, 1f),
                    new Color(1f, 0.72f, 0.3f, 1f),
                    undersun * 0.7f);
            }, shadow: 0f);

            // Motes drifting around the light
            Sparkle(canvas, 26f, 14f, 2f, gold);
            Sparkle(canvas, 40f, 19f, 1.6f, gold);
            // Runs last so the edge fade also covers everything drawn above.
            canvas.FadeEdges(9f, top: false, corner: 16f);
        }

        /// <summary>
        /// Nature's Rebound: two arcs of vine set with leaves circle a stem that opens into a bud
        /// at the centre.
        /// </summary>
        private static void NaturesReboundPicture(Canvas canvas)
        {
            Color bloom = new Color(0.72f, 0.5f, 1f);
            Color green = new Color(0.42f, 0.68f, 0.3f);
            Glow(canvas, BoundsX, BoundsX, BoundsX, bloom, 0.5f);
            // The angles are in degrees, counted counter-clockwise from the right on screen, as
            // Arc expects. from must be less than to, and both must lie within [0, 360).
            foreach (var (from, to) in new[] { (30f, 165f), (210f, 345f) })
            {
                GlowLine(
                    canvas,
                    (x, y) => Arc(x, y, BoundsX, BoundsX, 22f, from, to, 1.3f),
                    bloom,
                    green,
                    width: 3.5f,
                    strength: 0.55f);

                // Leaves along the arc
                for (float step = from + 25f; step < to - BoundsRy; step += 40f)
                {
                    // Copied so the lambda keeps this leaf's angle. A for-loop variable is shared
                    // by every iteration, so capturing step itself would give all leaves its last
                    // value.
                    float angle = step;
                    // Sine is subtracted because screen y grows downward.
                    Vector2 at = new Vector2(BoundsX + 22f * Mathf.Cos(angle * Mathf.Deg2Rad), BoundsX - 22f * Mathf.Sin(angle * Mathf.Deg2Rad));
                    // The leaf angle is negated for the downward y axis. The extra −35° tilts each
                    // leaf off the arc.
                    Shape(
                        canvas,
                        (x, y) => Leaf(x, y, at.x, at.y, -angle - 35f, 7f),
                        (x, y, depth) => LeafColor(depth),
                        shadow: 0.3f);
                }

                // A larger leaf at the end of the arc
                float toggledAt = to * Mathf.Deg2Rad;
                Vector2 tip = new Vector2(BoundsX + 22f * Mathf.Cos(toggledAt), BoundsX - 22f * Mathf.Sin(toggledAt));
                // Adding 90° points the tip leaf along the arc's tangent rather than outward.
                float tipAngle = -(to + 90f);
                Shape(
                    canvas,
                    (x, y) => Leaf(x, y, tip.x, tip.y, tipAngle, 9f),
                    (x, y, depth) => LeafColor(depth),
                    shadow: 0.3f);
            }

            // The glowing stem rising to the bud
            Glow(canvas, BoundsX, 42f, BoundsRy, bloom, 0.6f);
            GlowLine(
                canvas,
                (x, y) => Polyline(x, y, new[] { new Vector2(BoundsX, 44f), new Vector2(32.5f, 36f), new Vector2(BoundsX, 26f) }, 1.2f),
                bloom,
                green,
                width: 2.5f,
                strength: 0.4f);

            // The bud's two lobes, its two sepals and its tip
            Shape(canvas, (x, y) => Mathf.Min(Leaf(x, y, 32.3f, 37f, -25f, 11f), Leaf(x, y, 32.3f, 37f, -155f, 11f)), (x, y, depth) => LeafColor(depth), shadow: 0.3f);
            Shape(canvas, (x, y) => Mathf.Min(Leaf(x, y, 32.2f, 30f, -45f, 8f), Leaf(x, y, 32.2f, 30f, -135f, 8f)), (x, y, depth) => LeafColor(depth), shadow: 0.3f);
            Shape(canvas, (x, y) => Leaf(x, y, BoundsX, 26.5f, -90f, 6f), (x, y, depth) => LeafColor(depth), shadow: 0.3f);

            Sparkle(canvas, 52f, 52f, 2.5f, bloom);
            Sparkle(canvas, 12f, 12f, 2.5f, bloom);
        }

        private static Color LeafColor(float depth)
        {
            float lit = Mathf.Clamp01(depth / 2.2f);
            return new Color(Mathf.Lerp(0.3f, 0.62f, lit), Mathf.Lerp(0.6f, 0.95f, lit), Mathf.Lerp(0.18f, 0.38f, lit), 1f);
        }

        /// <summary>A leaf growing from (lx, ly) at the given angle: an ellipse along its axis whose
        /// half-width tapers toward both ends.</summary>
        private static float Leaf(float x, float y, float lx, float ly, float degrees, float length)
        {
            // The point is brought into the leaf's own frame, so the leaf lies along +x from its
            // base.
            Vector2 point = Unturn(x, y, lx, ly, degrees);
            float stroke = (point.x - lx) / length;
            // The width follows a sine that is zero at both ends of the leaf. The 0.15 floor keeps
            // the half-width from reaching zero, so the tips still render.
            float width = Mathf.Max(0.15f, Mathf.Sin(Mathf.Clamp01(stroke) * Mathf.PI)) * length * 0.27f;
            return Ellipse(point.x, point.y, lx + length / 2f, ly, length / 2f, width);
        }

        /// <summary>Distance to a ring arc between two angles in degrees, with round caps at its
        /// ends.</summary>
        private static float Arc(float x, float y, float cx, float cy, float r, float from, float to, float w)
        {
            // Negated y and the shift below give an angle in [0, 360) that rises counter-clockwise
            // on screen.
            float angle = Mathf.Atan2(-(y - cy), x - cx) * Mathf.Rad2Deg;
            if (angle < 0f)
            {
                angle += 360f;
            }

            // Inside the angular range, the distance is to the ring itself.
            if (angle >= from && angle <= to)
            {
                return Mathf.Abs(Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r) - w;
            }

            // Outside the range, the distance is to the nearer of the two round end caps.
            float fromAt = from * Mathf.Deg2Rad, toAt = to * Mathf.Deg2Rad;
            return Mathf.Min(
                Circle(x, y, cx + r * Mathf.Cos(fromAt), cy - r * Mathf.Sin(fromAt), w),
                Circle(x, y, cx + r * Mathf.Cos(toAt), cy - r * Mathf.Sin(toAt), w));
        }

        /// <summary>
        /// Unmaking: an iron sword broken in two over a forge's glow and an iron bar, with shards
        /// of the blade and rising embers.
        /// </summary>
        private static void UnmakingPicture(Canvas canvas)
        {
            // The forge glow
            Glow(canvas, 40f, 48f, BoundsRx, new Color(1f, 0.45f, 0.1f), 0.65f);

            // The game's iron, tinted warm
            Pixels block = GameArt.Get("iron");
            if (block != null)
            {
                canvas.Draw(block, x: BoundsRx, y: BoundsX, w: 34f, h: 34f, tint: new Color(1f, 0.82f, 0.65f));
            }

            // The game's iron sword drawn twice and cut across: one half in place, the other
            // shifted and tilted away from the break.
            Pixels blade = GameArt.Get("SwordIron");
            if (blade != null)
            {
                // span keeps this copy where vd is below 0.52, with a ramp 1/60 wide. The second
                // copy keeps only vd above 0.57, so the band in between is left empty as the
                // break.
                canvas.Draw(blade, x: 0f, y: 6f, w: 50f, h: 50f, mask: (u, v) => Mathf.Clamp01((0.52f - Diagonal(u, v)) * 60f));
                // This half is shifted and turned 16° so the two pieces separate at the cut.
                canvas.Draw(blade, x: 7f, y: -3f, w: 50f, h: 50f, angle: 16f, mask: (u, v) => Mathf.Clamp01((Diagonal(u, v) - 0.57f) * 60f));
            }

            // The shards broken off the blade, each with a hot glow
            foreach (Vector2[] shard in UnmakingShards)
            {
                canvas.Paint((x, y) =>
                {
                    float sliver = Polygon(x, y, shard);
                    // The hot glow fades from the shard's edge to 2.5 units out, under the pale
                    // shard fill.
                    float spark = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(sliver, 0f) / 2.5f), 2f) * 0.6f;
                    return Canvas.Over(new Color(1f, 0.55f, 0.15f, spark), new Color(0.85f, 0.88f, 0.92f, Mathf.Clamp01(0.5f - sliver)));
                });
            }

            Embers(canvas);
        }

        /// <summary>
        /// Elder's Sprout: a felled stump with its two great roots, a glowing stem rising from its
        /// cut face and a leaf for each entry of the leaf table.
        /// </summary>
        private static void ElderSproutPicture(Canvas canvas)
        {
            Color verdant = new Color(0.45f, 1f, 0.4f);
            Color seed = new Color(1f, 0.85f, 0.4f);
            Glow(canvas, BoundsX, 30f, 30f, verdant, 0.55f);

            // The stump: its trunk, a rounded foot and the two roots
            Shape(canvas, (x, y) => Mathf.Min(Mathf.Min(Box(x, y, 17f, 44f, 47f, 60f, 2f), Ellipse(x, y, BoundsX, 60f, 17f, 3f)), Mathf.Min(Polygon(x, y, ElderRootLeft), Polygon(x, y, ElderRootRight))), (x, y, depth) =>
            {
                // Bark darkens from 0.55 at x = 12 to 0.28 at x = 52, so the light falls from the
                // left.
                float lit = Mathf.Lerp(0.55f, 0.28f, Mathf.Clamp01((x - 12f) / 40f));
                // Wavy vertical grain lines in the bark
                float grain = Mathf.Abs(Mathf.Repeat(x + Mathf.Sin(y * 0.45f) * 1.3f, 5f) - 2.5f) < 0.6f ? 0.7f : 1f;
                return new Color(lit * 0.78f * grain, lit * 0.55f * grain, lit * 0.33f * grain, 1f);
            });

            // The cut face of the stump, marked with growth rings.
            Shape(canvas, (x, y) => Ellipse(x, y, BoundsX, 44f, 15f, 5f), (x, y, depth) =>
            {
                // 225 and 25 are 15² and 5², which normalise to the cut-face ellipse. Times 5,
                // that gives five rings between the centre and the rim, each darkened where it
                // lies within 0.12 of a ring.
                float seam = Mathf.Abs(Mathf.Repeat(Mathf.Sqrt((x - BoundsX) * (x - BoundsX) / 225f + (y - 44f) * (y - 44f) / 25f) * 5f, 1f) - 0.5f) < 0.12f ? 0.82f : 1f;
                return new Color(0.9f * seam, 0.76f * seam, 0.54f * seam, 1f);
            }, shadow: 0f);

            // A glow over the cut face
            Glow(canvas, BoundsX, 44f, 8f, verdant, 0.6f);

            // The stem rising from the stump
            GlowLine(
                canvas,
                (x, y) => Polyline(x, y, ElderStem, 1.2f),
                verdant,
                new Color(0.45f, 0.75f, 0.3f),
                width: 3f,
                strength: 0.5f);

            // The leaves on the stem
            foreach (var leaf in ElderLeaves)
            {
                Shape(
                    canvas,
                    (x, y) => ElderLeaf(x, y, leaf),
                    (x, y, depth) => new Color(Mathf.Lerp(0.3f, 0.62f, Mathf.Clamp01(depth / 2.2f)), Mathf.Lerp(0.6f, 0.95f, Mathf.Clamp01(depth / 2.2f)), Mathf.Lerp(0.18f, 0.38f, Mathf.Clamp01(depth / 2.2f)), 1f),
                    shadow: 0.35f);
            }

            Sparkle(canvas, 13f, 18f, 3.5f, seed);
            Sparkle(canvas, 52f, 14f, 3f, seed);
            Sparkle(canvas, 54f, 36f, 2.5f, verdant);
            Sparkle(canvas, BoundsRy, 38f, 2.5f, verdant);
        }

        /// <summary>A leaf growing from the entry's (x, y) at its z angle, longer the lower it
        /// sits.</summary>
        private static float ElderLeaf(float x, float y, Vector3 leaf)
        {
            // Leaves lower on the stem are longer: 6 at y ≤ 12, rising to 12 at y ≥ 35.
            float length = Mathf.Lerp(6f, 12f, Mathf.Clamp01((leaf.y - 12f) / 23f));
            Vector2 point = Unturn(x, y, leaf.x, leaf.y, leaf.z);
            float stroke = (point.x - leaf.x) / length;
            float width = Mathf.Max(0.15f, Mathf.Sin(Mathf.Clamp01(stroke) * Mathf.PI)) * length * 0.27f;
            return Ellipse(point.x, point.y, leaf.x + length / 2f, leaf.y, length / 2f, width);
        }

        /// <summary>
        /// Plume's Ward: a feather over a pool of pale light, three streaks above it and a glowing
        /// heart at its middle.
        /// </summary>
        private static void PlumeWardPicture(Canvas canvas)
        {
            Color glow = new Color(0.75f, 0.85f, 1f);
            Glow(canvas, BoundsX, 48f, 26f, glow, 0.6f);

            // A faint ring of light under the feather
            GlowLine(canvas, (x, y) => Mathf.Abs(Ellipse(x, y, BoundsX, 51f, 20f, 5.5f)) - 0.5f, glow, new Color(0.9f, 0.95f, 1f, 0.7f), width: 3f, strength: 0.45f);

            // The feather, with three short streaks above it.
            Feather(canvas, BoundsX, 48f, 40f, 1.3f, glow, 1.3f);
            for (int stripe = 0; stripe < 3; stripe++)
            {
                float sx = 26f + stripe * 6f;
                // The middle streak starts at y = 3 and the outer two at y = 6, so the middle one
                // stands higher.
                float top = 3f + (stripe == 1 ? 0f : 3f);
                GlowLine(
                    canvas,
                    (x, y) => Capsule(x, y, sx, top, sx, top + 8f, 0.5f),
                    glow,
                    new Color(1f, 1f, 1f, 0.6f),
                    width: 2.5f,
                    strength: 0.3f);
            }

            // The heart with its pink glow.
            Glow(canvas, BoundsX, 27f, 16f, new Color(1f, 0.45f, 0.5f), 0.4f);
            HeartShape(canvas, BoundsX, 27f, 9f);

            Sparkle(canvas, 52f, 22f, 2.5f, glow);
            Sparkle(canvas, 11f, BoundsX, 2f, glow);
            canvas.FadeEdges(5f, top: false, corner: 6f);
        }

        /// <summary>
        /// Sentry's Sight: a hooded watcher with glowing red eyes inside a compass ring, and an
        /// arrow flying up toward it with a trail of light behind.
        /// </summary>
        private static void SentrySightPicture(Canvas canvas)
        {
            Color eye = new Color(0.55f, 0.72f, 1f);
            Glow(canvas, 44f, 20f, 22f, eye, 0.55f);

            // The dark hood with its two raised points
            Shape(
                canvas,
                (x, y) => Mathf.Min(
                    Mathf.Min(Ellipse(x, y, 44f, 21f, 9f, 8f), Capsule(x, y, 37f, 15f, 33f, 6f, 1.6f)),
                    Capsule(x, y, 51f, 15f, 55f, 6f, 1.6f)),
                (x, y, depth) =>
                {
                    float hood = 0.18f + 0.1f * Mathf.Clamp01(depth / 3f);
                    return new Color(hood, hood * 0.95f, hood * 1.1f, 1f);
                },
                shadow: 0.6f);

            // The glowing red eyes
            Glow(canvas, 40.5f, 21f, 3.5f, new Color(1f, 0.2f, 0.1f), 0.9f);
            Glow(canvas, 47.5f, 21f, 3.5f, new Color(1f, 0.2f, 0.1f), 0.9f);
            // Painted after the two red glows so the bright pupils sit on top of them.
            canvas.Paint((x, y) =>
            {
                float pupils = Mathf.Min(Circle(x, y, 40.5f, 21f, 1.2f), Circle(x, y, 47.5f, 21f, 1.2f));
                return new Color(1f, 0.55f, 0.3f, Mathf.Clamp01(0.5f - pupils));
            });

            // The compass ring around the hood
            GlowLine(
                canvas,
                (x, y) => Mathf.Abs(Circle(x, y, 44f, 20f, 15f)) - 0.6f,
                eye,
                new Color(0.85f, 0.92f, 1f),
                width: 3f,
                strength: 0.6f);

            // The compass's four cardinal spikes
            foreach (float spike in new[] { 0f, 90f, 180f, 270f })
            {
                // Each spike runs from radius 12 to 18 and crosses the ring at radius 15.
                float spikeX = Mathf.Cos(spike * Mathf.Deg2Rad), spikeY = Mathf.Sin(spike * Mathf.Deg2Rad);
                GlowLine(
                    canvas,
                    (x, y) => Capsule(x, y, 44f + spikeX * 12f, 20f + spikeY * 12f, 44f + spikeX * 18f, 20f + spikeY * 18f, 0.7f),
                    eye,
                    new Color(0.85f, 0.92f, 1f),
                    width: 2.5f,
                    strength: 0.5f);
            }

            // The arrow's trail of light
            GlowLine(
                canvas,
                (x, y) => Capsule(x, y, 4f, 60f, 18f, 46f, 0.8f),
                eye,
                new Color(0.8f, 0.9f, 1f, 0.6f),
                width: 4f,
                strength: 0.4f);

            // The arrow: a wooden shaft, a steel head and pale fletching
            Shape(
                canvas,
                (x, y) => Capsule(x, y, 12f, 52f, 33f, 31f, 1.4f),
                (x, y, depth) =>
                {
                    float lit = 0.75f + 0.3f * Mathf.Clamp01(depth / 1.2f);
                    return new Color(0.55f * lit, 0.38f * lit, 0.22f * lit, 1f);
                },
                shadow: 0.5f);
            Shape(
                canvas,
                (x, y) => Polygon(x, y, new[] { new Vector2(30f, 29f), new Vector2(39f, 25f), new Vector2(35f, 34f) }),
                (x, y, depth) =>
                {
                    float lit = 0.7f + 0.4f * Mathf.Clamp01(depth / 1.5f);
                    return new Color(0.68f * lit, 0.74f * lit, 0.82f * lit, 1f);
                },
                shadow: 0.5f);
            Shape(
                canvas,
                (x, y) => Mathf.Min(
                    Polygon(x, y, new[] { new Vector2(12f, 52f), new Vector2(7f, 51f), new Vector2(15f, 46f) }),
                    Polygon(x, y, new[] { new Vector2(12f, 52f), new Vector2(13f, 57f), new Vector2(18f, 49f) })),
                (x, y, depth) => new Color(0.82f, 0.82f, 0.86f, 1f),
                shadow: 0.4f);
            Sparkle(canvas, 22f, 12f, 2.5f, eye);
        }
    }
}
