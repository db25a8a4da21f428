using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>The icon pictures of the twelve weather drops, each drawn on the game's
    /// 64-pixel icon grid in the game's own palette.</summary>
    internal static partial class WeatherIcons
    {
        // ricochet_amber — Amber Mend: a wooden wall with a glowing amber crack in it,
        // the game's hammer over it.
        private static void AmberMendPicture(Canvas canvas)
        {
            Glow(canvas, 28f, 36f, 30f, new Color(1f, 0.6f, 0.12f), 0.45f);
            var costume = GameArt.Get("wood_wall");   // the game's wood wall icon
            // When the wall art is missing, a rounded brown box takes its place so the crack still
            // has a wall behind it.
            if (costume != null) canvas.Draw(costume, 4f, 12f, 44f, 48f);
            else Shape(canvas, (x, y) => Box(x, y, 7f, 14f, 46f, 58f, 2f), (x, y, depth) => new Color(0.5f, 0.33f, 0.18f));
            GlowLine(canvas, (x, y) => Mathf.Min(Polyline(x, y, AmberCrack, 1.1f), Polyline(x, y, AmberBranch, 0.8f)),
                     new Color(1f, 0.55f, 0.08f), new Color(1f, 0.85f, 0.35f), 4.5f, 0.8f);
            // the hammer in the upper corner
            var hammer = GameArt.Get("hammer");
            // The hammer is drawn after the crack so it overlaps it. When its art is missing, it
            // is simply left out.
            if (hammer != null) canvas.Draw(hammer, 27f, 0f, 36f, 36f);
            Sparkle(canvas, 28.5f, 14f, 4.5f, new Color(1f, 0.7f, 0.25f));
            Sparkle(canvas, 16f, 44f, 3f, new Color(1f, 0.7f, 0.25f));
            Sparkle(canvas, 37f, 50f, 2.5f, new Color(1f, 0.7f, 0.25f));
        }

        // ricochet_ward — Sovereign Ward: a longhouse with a gold crown rising off it,
        // and a ward circle about it.
        private static void SovereignWardPicture(Canvas canvas)
        {
            // the ward: a gold circle and a lattice of runes inside it
            canvas.Paint((x, y) =>
            {
                if (y > 59f) return Color.clear;
                float distance = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 59f) * (y - 59f));
                // An anti-aliased ring 2.2 pixels wide at radius 28 about (32, 59). It covers only
                // the upper half, because pixels below y = 59 return clear.
                float ring = Mathf.Clamp01(0.5f - (Mathf.Abs(distance - 28f) - 1.1f));
                float halo = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(distance - 28f) / 6f), 2f) * 0.5f;
                float runes = 0f;
                if (distance < 28f)
                {
                    float best = 0f;
                    for (int rune = 0; rune < 3; rune++)
                    {
                        float beam = rune * Mathf.PI / 3f;
                        // Distance along one of three directions 60° apart, in units of 7 pixels.
                        // Its fractional part, taken below, gives a line every 7 pixels, and
                        // together the three form a triangular lattice.
                        float offset = (x * Mathf.Cos(beam) + y * Mathf.Sin(beam)) / 7f;
                        best = Mathf.Max(best, Mathf.Clamp01(0.5f - (Mathf.Abs(offset - Mathf.Round(offset)) * 7f - 0.35f)));
                    }
                    // Runes have a base tint of 0.14 inside the circle, and the lines fade in from
                    // the centre up to radius 14.
                    runes = 0.14f + best * 0.22f * Mathf.Clamp01(distance / 14f);
                }
                return new Color(1f, 0.85f, 0.4f, Mathf.Clamp01(Mathf.Max(ring, halo) + runes));
            });
            // the longhouse in wood brown, lit from above
            Shape(canvas,
                (x, y) => LonghouseShape((x - 16f) * 2f, (y - 30f) * 2f) * 0.5f,   // 32-grid longhouse field scaled to the 64 grid
                (x, y, depth) =>
                {
                    float lit = Mathf.Lerp(1.1f, 0.75f, Mathf.Clamp01((y - 32f) / 27f)) * (0.8f + 0.2f * Mathf.Clamp01(depth / 1.5f));
                    return new Color(0.52f * lit, 0.34f * lit, 0.2f * lit);
                });
            // the crown in gold
            Shape(canvas, (x, y) => Polygon(x, y, WardCrown),
                (x, y, depth) => { float lit = 0.8f + 0.3f * Mathf.Clamp01(depth / 1.5f); return new Color(1f * lit, 0.8f * lit, 0.3f * lit); });
            canvas.Paint((x, y) => new Color(0.9f, 0.15f, 0.15f, Mathf.Clamp01(0.5f - Circle(x, y, 32f, 28.5f, 1.2f))));   // the ward-stone at its tip
            // a red-orange flame streak off to the right
            canvas.Paint((x, y) =>
            {
                // The capsule's radius shrinks from 2.6 at the base (53, 34) towards the tip (62,
                // 23). (53 − x)/−9 equals (x − 53)/9, so at x = 62 the radius is 0.6.
                float blade = Capsule(x, y, 53f, 34f, 62f, 23f, 2.6f - Mathf.Clamp01((53f - x) / -9f) * 2f);
                float flare = Mathf.Clamp01(0.5f - blade) * Mathf.Lerp(0.9f, 0.2f, Mathf.Clamp01((x - 53f) / 9f));
                return new Color(1f, 0.5f, 0.12f, flare);
            });
            Glow(canvas, 51f, 36f, 8f, new Color(1f, 0.8f, 0.4f), 0.9f);
            foreach (var shard in WardShards) canvas.Paint((x, y) => new Color(1f, 0.55f, 0.15f, Mathf.Clamp01(0.5f - Polygon(x, y, shard)))); // the shards flying off
        }

        // ricochet_hearth — Hearth Haul: a pot over embers with meat at its rim, and
        // three feathers about it.
        private static void HearthHaulPicture(Canvas canvas)
        {
            var fire = new Color(1f, 0.55f, 0.18f);
            var feather = new Color(0.9f, 0.68f, 0.45f);
            Glow(canvas, 30f, 46f, 32f, fire, 0.6f);
            // the embers under the pot
            canvas.Paint((x, y) =>
            {
                float embers = Ellipse(x, y, 30f, 60f, 24f, 4.5f);
                float licking = 0.75f + 0.25f * Mathf.Sin(x * 0.9f) * Mathf.Sin(x * 0.37f + 1f);
                Color ember = Color.Lerp(new Color(0.85f, 0.2f, 0.05f), new Color(1f, 0.8f, 0.35f), Mathf.Clamp01(-embers / 3f) * licking);
                ember.a = Mathf.Clamp01(0.5f - embers) * 0.95f;
                return ember;
            });
            // the pot: a round belly and its neck in one body, lit from up-left, the fire
            // glowing up its lower belly
            Shape(canvas,
                (x, y) => Mathf.Min(Ellipse(x, y, 30f, 43f, 19f, 15.5f), Polygon(x, y, SackNeck)),
                (x, y, depth) =>
                {
                    // A diagonal gradient. The light falls off as x + 0.6y grows, from 1.15 at the
                    // upper left to 0.62 about 40 units further along.
                    float lit = Mathf.Lerp(1.15f, 0.62f, Mathf.Clamp01((x - 14f + (y - 24f) * 0.6f) / 40f));   // the light from up-left
                    lit *= 0.78f + 0.22f * Mathf.Clamp01(depth / 3f);   // shaded by depth
                    // the fire glowing up the lower belly
                    float firexy = Mathf.Clamp01((y - 46f) / 12f) * 0.35f;
                    // a faint dashed seam down the belly
                    float stripes = Mathf.Abs(x - 31f - (y - 43f) * 0.12f) < 0.6f && y > 31f && Mathf.Repeat(y, 3f) < 1.8f ? 0.65f : 1f;
                    // Darkens a thin band at most 12% along the edge of a small ellipse, so a
                    // curved crease suggests the swell of the belly.
                    float swell = 1f - 0.12f * Mathf.Clamp01(1f - Mathf.Abs(Ellipse(x, y, 24f, 38f, 6f, 9f)) / 1.2f);   // the swollen belly
                    return Color.Lerp(new Color(0.55f * lit * stripes * swell, 0.36f * lit * stripes * swell, 0.2f * lit * stripes * swell),
                                      new Color(0.95f, 0.5f, 0.2f), firexy);
                });
            // the rim's flared lip
            Shape(canvas, (x, y) => Polygon(x, y, SackFrill),
                (x, y, depth) => { float lit = Mathf.Lerp(1.05f, 0.7f, Mathf.Clamp01((x - 21f) / 18f)) * (0.8f + 0.2f * Mathf.Clamp01(depth / 1.5f)); return new Color(0.5f * lit, 0.33f * lit, 0.18f * lit); }, 0.4f);
            // the meat: strips on a bone at the pot's rim
            Shape(canvas, (x, y) => Mathf.Min(Mathf.Min(
                    Capsule(x, y, 24f, 22f, 36f, 22f, 1.6f), Circle(x, y, 30f, 22.5f, 2.4f)),
                    Mathf.Min(Capsule(x, y, 30f, 23f, 27f, 30f, 0.9f), Capsule(x, y, 30.5f, 23f, 33f, 29f, 0.9f))),
                (x, y, depth) => { float lit = 0.8f + 0.35f * Mathf.Clamp01(depth / 1.2f); return new Color(1f * lit, 0.78f * lit, 0.3f * lit); }, 0.4f);
            // the three feathers, each in its own glow
            Feather(canvas, 51f, 22f, 17f, 0.55f, feather); Feather(canvas, 11f, 24f, 13f, -0.45f, feather); Feather(canvas, 44f, 7f, 10f, 0.9f, feather);
            Sparkle(canvas, 57f, 38f, 3f, fire);
            Sparkle(canvas, 8f, 44f, 2.5f, fire);
        }

        /// <summary>A feather: a quill shaft, barbs along it, a bright outline. Rotated by
        /// <paramref name="angle"/> radians.</summary>
        private static void Feather(Canvas canvas, float cx, float cy, float length, float angle, Color glow, float barbs = 3.2f)
        {
            float cosA = Mathf.Cos(angle), sinA = Mathf.Sin(angle), half = length / 2f;
            Glow(canvas, cx, cy, length * 0.9f, glow, 0.35f);
            canvas.Paint((x, y) =>
            {
                // Rotates into the feather's frame. "along" runs down the shaft, pointing up the
                // grid when the angle is 0, and "across" runs at right angles to it.
                float dx = x - cx, dy = y - cy, along = dx * sinA - dy * cosA, across = dx * cosA + dy * sinA;
                // t runs from 0 to 1 over the feather's length, starting a little before the quill
                // end (−0.7·half) and ending at +half. Its sine swells the vane in the middle and
                // thins it to nothing at both ends.
                float t = Mathf.Clamp01((along + half * 0.7f) / (half * 1.7f));
                float ridge = length * 0.17f * Mathf.Sin(t * Mathf.PI);      // the vane widens at the middle
                // The vane is the band within ridge of a slightly bowed centreline. It is cut off
                // along the shaft so it spans from −0.7·half to +half.
                float shaft = Mathf.Max(Mathf.Abs(across - length * 0.03f * Mathf.Sin(t * Mathf.PI)) - ridge, Mathf.Abs(along - half * 0.15f) - half * 0.85f);
                float outline = Mathf.Max(Mathf.Abs(across) - 0.45f, Mathf.Abs(along) - half);
                float flare = Mathf.Max(Mathf.Clamp01(0.5f - shaft) * 0.9f, Mathf.Clamp01(0.5f - outline));
                // Pixels outside both the vane and the spine return clear before any barb shading
                // is worked out.
                if (flare <= 0f) return Color.clear;
                float shade = 0.88f + 0.12f * Mathf.Sin((along - Mathf.Abs(across) * 0.9f) * barbs);                       // barbs
                // Spine pixels, where outline is below 0, stay at full value. The vane darkens by
                // up to 22% towards its edge. The divisor is floored at 0.5 so the thin ends near
                // t = 0 or 1 never divide by zero.
                float value = outline < 0f ? 1f : shade * (1f - 0.22f * Mathf.Clamp01(Mathf.Abs(across) / Mathf.Max(0.5f, ridge))); // the lit spine
                return new Color(value, value * 0.97f, value * 0.9f, flare);
            });
        }

        // ricochet_glacial — Glacial Satiety: an ice block with cooked meat frozen inside
        // and a frosted rim.
        private static void GlacialSatietyPicture(Canvas canvas)
        {
            Glow(canvas, 32f, 34f, 30f, new Color(0.55f, 0.85f, 1f), 0.45f);
            // the ice block: a translucent rounded face
            canvas.Paint((x, y) => { float slant = Mathf.Clamp01((x - 8f + y - 12f) / 96f); return new Color(0.6f, 0.82f, 0.95f, Mathf.Clamp01(0.5f - Box(x, y, 8f, 12f, 56f, 56f, 6f)) * Mathf.Lerp(0.45f, 0.3f, slant)); });
            var frozen = GameArt.Get("meat_cooked");
            // The tint is applied to the frozen meat so it reads as seen through the ice.
            if (frozen != null) canvas.Draw(frozen, 11f, 11f, 42f, 42f, new Color(0.92f, 0.96f, 1f));
            // the rim: a pale edge, with frost streaks across the block
            canvas.Paint((x, y) =>
            {
                float outer = Box(x, y, 8f, 12f, 56f, 56f, 6f);
                if (outer > 1f) return Color.clear;
                Color fill = new Color(0.75f, 0.92f, 1f, Mathf.Clamp01(0.5f - outer) * 0.12f);
                // The rim peaks where outer = −1, one pixel inside the edge, and reaches about two
                // pixels in. The early return above already drops pixels more than one pixel
                // outside.
                Color rim = new Color(0.88f, 0.97f, 1f, Mathf.Clamp01(0.5f - (Mathf.Abs(outer + 1f) - 1f)) * 0.9f);
                float body = Mathf.Min(Mathf.Min(Capsule(x, y, 14f, 16.5f, 38f, 16.5f, 0.8f), Capsule(x, y, 12.5f, 19f, 12.5f, 38f, 0.8f)),
                                      Mathf.Min(Capsule(x, y, 41f, 22f, 50f, 31f, 0.7f), Capsule(x, y, 45f, 21f, 51f, 27f, 0.55f)));
                return Canvas.Over(Canvas.Over(fill, rim), new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - body) * 0.75f));
            });
            // the game's frost icon in the corner, and a smaller one at the foot
            var frost = GameArt.Get("Frost");
            if (frost != null)
            {
                canvas.Draw(frost, 42f, 0f, 22f, 22f);
                canvas.Draw(frost, 1f, 45f, 15f, 15f);
            }
            Sparkle(canvas, 50f, 50f, 3f, new Color(0.6f, 0.85f, 1f));
        }

        // ricochet_abyssal — Abyssal Draw: a whirlpool turning in the water, three arms
        // coiling one way, bright points riding them.
        private static void AbyssalDrawPicture(Canvas canvas)
        {
            Whirlpool(canvas);
            // Two points on each of the three arms, at different radii, so each arm carries two
            // bright heads.
            foreach (var (arm, r) in new[] { (0, 9f), (0, 21f), (1, 13f), (1, 25f), (2, 10f), (2, 19f) })
            {
                // Width 0.7 and strength 0.9 keep the trail under the full-strength dot that is
                // painted on top of it.
                ArmTrail(canvas, arm, r, 9f, 0.7f, 0.9f);   // head brightest, the tail fading
                var point = ArmPoint(arm, r);
                canvas.Paint((x, y) =>
                {
                    float dot = Circle(x, y, point.x, point.y, 1.3f);
                    float halo = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(dot, 0f) / 3.5f), 2f) * 0.8f;
                    return Canvas.Over(new Color(0.4f, 0.85f, 1f, halo), new Color(0.92f, 1f, 1f, Mathf.Clamp01(0.5f - dot)));
                });
            }
            Sparkle(canvas, 52f, 12f, 3f, new Color(0.4f, 0.85f, 1f));
        }

        /// <summary>One arm's trail behind its head along the spiral, brightest at the head
        /// and fading out. Strength scales the whole trail.</summary>
        private static void ArmTrail(Canvas canvas, int arm, float r, float length, float width, float strength)
        {
            var points = new Vector2[8];
            // Eight samples spread evenly from r to r + length, so the first point is the head and
            // the last sits a full length further out along the arm. With length 9 and r = 21 the
            // samples run from 21 to 30.
            for (int i = 0; i < points.Length; i++) points[i] = ArmPoint(arm, r + length * i / (points.Length - 1f));
            var head = points[0];
            canvas.Paint((x, y) =>
            {
                float stroke = Polyline(x, y, points, width);
                // Fade by straight-line distance from the head, reaching zero at one trail length;
                // samples on a curving spiral stay close to that distance.
                float behind = Mathf.Clamp01(Vector2.Distance(new Vector2(x, y), head) / length);
                float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(stroke, 0f) / 2.5f), 2f) * 0.45f;
                return Canvas.Over(new Color(0.4f, 0.85f, 1f, glow * (1f - behind) * strength), new Color(0.8f, 0.97f, 1f, Mathf.Clamp01(0.5f - stroke) * (1f - behind) * strength));
            });
        }

        /// <summary>The whirlpool: three arms on a log-spiral over a disc of dark water,
        /// and a dark eye at the centre ringed with light.</summary>
        private static void Whirlpool(Canvas canvas)
        {
            canvas.Paint((x, y) =>
            {
                // The dark water disc fades linearly to nothing at radius 31, one pixel past where
                // the arm bands end at 30.
                float dx = x - 32f, dy = y - 32f, radius = Mathf.Sqrt(dx * dx + dy * dy), disc = Mathf.Clamp01(1f - radius / 31f);
                // A log-spiral band: cos(3·angle + 5.5·ln(r/4)) peaks along three arms that wind
                // as the radius grows. The radius is floored at 1 so the log stays finite at the
                // centre, and the band fades out below radius 5 and beyond 30.
                float drain = Mathf.Pow(0.5f + 0.5f * Mathf.Cos(3f * Mathf.Atan2(dy, dx) + 5.5f * Mathf.Log(Mathf.Max(radius, 1f) / 4f)), 2f) * Mathf.Clamp01(1f - radius / 30f) * Mathf.Clamp01(radius / 5f);
                float flame = Mathf.Clamp01(radius / 28f);
                var dye = new Color(Mathf.Lerp(0.55f, 0.15f, flame), Mathf.Lerp(0.95f, 0.35f, flame), Mathf.Lerp(1f, 0.75f, flame), drain);
                return Canvas.Over(new Color(0.05f, 0.08f, 0.2f, Mathf.Pow(disc, 0.6f) * 0.85f), dye);
            });
            canvas.Paint((x, y) => { float center = Circle(x, y, 32f, 32f, 4.5f); float core = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(center) / 3f), 2f) * 0.9f; return Canvas.Over(new Color(0.01f, 0.02f, 0.06f, Mathf.Clamp01(0.5f - center)), new Color(0.5f, 0.95f, 1f, core)); });
        }

        /// <summary>The point of an arm at a radius along its log-spiral centreline.</summary>
        private static Vector2 ArmPoint(int arm, float r)
        {
            // Solves 3θ + 5.5·ln(r/4) = 2π·arm for θ, the same curve Whirlpool draws as its bright
            // bands, so points placed here sit on those bands. At r = 4 arm 0 lies at angle 0, and
            // the three arms are 120° apart. r must be above zero, or the log gives no usable
            // angle.
            float theta = (2f * Mathf.PI * arm - 5.5f * Mathf.Log(r / 4f)) / 3f;
            return new Vector2(32f + r * Mathf.Cos(theta), 32f + r * Mathf.Sin(theta));
        }

        // ricochet_ragnarok — Twilight of the World: a burning sky, a dark sun, a sword
        // across it and the ground swallowed in flame.
        private static void RagnarokPicture(Canvas canvas)
        {
            // a burning sky fading into ashes
            canvas.Paint((x, y) =>
            {
                float r = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 22f) * (y - 22f)) / 40f;
                var hot = new Color(1f, 0.5f, 0.1f);
                var deep = new Color(0.55f, 0.07f, 0.03f);
                var ashes = new Color(0.1f, 0.02f, 0.02f);
                // Two-stop gradient about (32, 22): hot to deep across the first 0.45 of the
                // 40-pixel radius (18 pixels), then deep to ashes by r = 1 (40 pixels).
                Color c = r < 0.45f ? Color.Lerp(hot, deep, r / 0.45f) : Color.Lerp(deep, ashes, Mathf.Clamp01((r - 0.45f) / 0.55f));
                c.a = 1f; return c;
            });
            // The dark sun disc is drawn over its own corona, which fades to nothing 9 pixels
            // beyond its radius-10 rim.
            canvas.Paint((x, y) => { float face = Circle(x, y, 32f, 21f, 10f); float flame = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(face, 0f) / 9f), 2f); Color c = Color.Lerp(new Color(1f, 0.55f, 0.1f), new Color(1f, 0.95f, 0.7f), flame); c.a = flame; return Canvas.Over(c, new Color(0.04f, 0.01f, 0.01f, Mathf.Clamp01(0.5f - face))); });
            Flame(canvas, 26.5f, 55f, 9f, 28f, -3f);   // the flames rising from below
            Flame(canvas, 37.5f, 54f, 8f, 26f, 3f);
            Flame(canvas, 32f, 52f, 7f, 34f, 0f);
            // the sword: the game's iron sword set diagonally, a glare behind it
            var ragnar = GameArt.Get("SwordIron");
            if (ragnar != null)
            {
                // Drawn twice: first a larger, half-transparent orange copy as the glare, then the
                // lit sword 2 pixels inset on top, both turned 135°.
                canvas.Draw(ragnar, 5f, 5f, 54f, 54f, new Color(1f, 0.5f, 0.1f, 0.6f), 135f);
                canvas.Draw(ragnar, 7f, 7f, 50f, 50f, new Color(1f, 0.85f, 0.65f), 135f);
            }
            // the world swallowed: a black ground with flames licking along it
            canvas.Paint((x, y) =>
            {
                float earth = Polygon(x, y, RagnarokGround);
                float lick = Mathf.Min(Polyline(x, y, new[] { new Vector2(4f, 64f), new Vector2(9f, 58f), new Vector2(15f, 59f), new Vector2(22f, 55f) }, 0.6f),
                                       Polyline(x, y, new[] { new Vector2(62f, 63f), new Vector2(52f, 58f), new Vector2(47f, 59f), new Vector2(41f, 55f) }, 0.6f));
                Color c = new Color(0.09f, 0.03f, 0.02f, Mathf.Clamp01(0.5f - earth));
                // The flame licks show only inside the ground, where earth is negative, so they
                // never spill into the sky.
                float over = Mathf.Clamp01(0.5f - lick) * Mathf.Clamp01(-earth);
                return Canvas.Over(c, new Color(1f, 0.55f, 0.12f, over));
            });
            Embers(canvas);
            // This runs last so it acts on everything painted before it.
            canvas.Fade(12f);
        }

        // ricochet_bane — Hoard's Bane: a dark horned helm with glowing eyes, a lightning
        // bolt, and the game's chest glowing beneath it.
        private static void HoardBanePicture(Canvas canvas)
        {
            // a dusky sky
            canvas.Paint((x, y) =>
            {
                float r = Mathf.Sqrt((x - 32f) * (x - 32f) + (y - 20f) * (y - 20f)) / 40f;
                var crown = new Color(0.45f, 0.3f, 0.07f);
                var low = new Color(0.16f, 0.07f, 0.03f);
                var unsky = new Color(0.02f, 0.01f, 0.01f);
                Color c = r < 0.5f ? Color.Lerp(crown, low, r / 0.5f) : Color.Lerp(low, unsky, Mathf.Clamp01((r - 0.5f) / 0.5f));
                c.a = 1f; return c;
            });
            // the helm: rounded crown, face and two horns, its rim lit
            canvas.Paint((x, y) =>
            {
                float head = Mathf.Min(Mathf.Min(Circle(x, y, 32f, 21f, 13f), Polygon(x, y, HelmFace)),
                                       Mathf.Min(Polygon(x, y, HelmHornLeft), Polygon(x, y, Mirror(HelmHornLeft))));
                float rim = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(head) / 1.4f), 2f) * 0.35f;
                // The rim light is cut off 1.5 pixels outside the helm edge, so the glow hugs the
                // silhouette instead of spreading a full halo.
                return Canvas.Over(new Color(0.03f, 0.02f, 0.02f, Mathf.Clamp01(0.5f - head)), new Color(0.95f, 0.7f, 0.3f, rim * Mathf.Clamp01(0.5f - head + 1.5f)));
            });
            canvas.Paint((x, y) => new Color(0.09f, 0.06f, 0.04f, Mathf.Clamp01(0.5f - Polygon(x, y, HelmNose))));
            canvas.Paint((x, y) =>
            {
                // One polygon plus its mirror gives both eyes; the same is done for the horns
                // above.
                float eye = Mathf.Min(Polygon(x, y, HelmEye), Polygon(x, y, Mirror(HelmEye)));
                float lamp = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(eye, 0f) / 6f), 2f) * 0.95f;
                return Canvas.Over(new Color(1f, 0.25f, 0.05f, lamp), new Color(1f, 0.85f, 0.4f, Mathf.Clamp01(0.5f - eye)));
            });
            // the lightning bolt, glowing
            canvas.Paint((x, y) => { float bolt = Polygon(x, y, HoardBolt); float flame = Mathf.Clamp01(1f - Mathf.Max(bolt, 0f) / 5f) * 0.65f; return Canvas.Over(new Color(1f, 0.75f, 0.3f, flame), new Color(1f, 0.97f, 0.85f, Mathf.Clamp01(0.5f - bolt))); });
            // the chest: the game's own item icon under the helm, cast warm by its ember
            Glow(canvas, 32f, 50f, 15f, new Color(1f, 0.35f, 0.08f), 0.7f);  // the ember glare behind the chest
            // This is looked up with ItemIconPixels rather than Get, unlike the other art here.
            var hilda = GameArt.ItemIconPixels("chest_hildir1");
            if (hilda != null)
                canvas.Draw(hilda, 19f, 36f, 26f, 26f, new Color(1f, 0.62f, 0.38f));
            else
                Glow(canvas, 32f, 50f, 9f, new Color(0.75f, 0.55f, 0.2f), 0.9f);  // no item art: the glow alone stands for the chest
            // the ground with flames licking along it
            canvas.Paint((x, y) =>
            {
                float earth = Polygon(x, y, RagnarokGround);
                float lick = Mathf.Min(Polyline(x, y, new[] { new Vector2(3f, 63f), new Vector2(9f, 58f), new Vector2(16f, 60f) }, 0.6f),
                                       Polyline(x, y, new[] { new Vector2(62f, 62f), new Vector2(55f, 58f), new Vector2(48f, 60f) }, 0.6f));
                Color c = new Color(0.05f, 0.02f, 0.01f, Mathf.Clamp01(0.5f - earth) * 0.9f);
                float over = Mathf.Clamp01(0.5f - lick) * Mathf.Clamp01(-earth);
                return Canvas.Over(c, new Color(1f, 0.45f, 0.1f, over));
            });
            Embers(canvas);
            canvas.Fade(12f);
        }

        /// <summary>
        /// Reflects the points about x = 32, the vertical centreline of the 64 grid, to give the
        /// matching left or right shape. The input array is left unchanged.
        /// </summary>
        private static Vector2[] Mirror(Vector2[] points)
        {
            var mirrored = new Vector2[points.Length];
            for (int i = 0; i < points.Length; i++) mirrored[i] = new Vector2(64f - points[i].x, points[i].y);
            return mirrored;
        }
    }
}
