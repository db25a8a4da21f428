using System;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Weather item icons, drawn with signed-distance fields and composited onto a
    /// 64x64 canvas.
    /// </summary>
    internal static partial class WeatherIcons
    {
        #region Composition
        //
        // Shared shapes and painting helpers; every icon is a full 64x64 picture.

        /// <summary>Distance to a rectangle with corners rounded by <c>r</c>.</summary>
        private static float Box(float x, float y, float x0, float y0, float x1, float y1, float r = 0f)
        {
            // dx and dy are signed gaps from the shrunken rectangle; adding r first and
            // subtracting it again at the end rounds the corners by r without changing the outer
            // size.
            var dx = Mathf.Abs(x - (x0 + x1) / 2f) - (x1 - x0) / 2f + r;
            var dy = Mathf.Abs(y - (y0 + y1) / 2f) - (y1 - y0) / 2f + r;

            float ox = Mathf.Max(dx, 0f), oy = Mathf.Max(dy, 0f);
            // Outside the box, the length of the positive parts is the distance to the nearest
            // corner or edge. Inside the box, both parts are negative and the larger one gives the
            // distance to the nearest edge.
            return Mathf.Sqrt(ox * ox + oy * oy) + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
        }

        /// <summary>A smoke-textured cloud around (cx, cy), tinted and casting a soft shadow.</summary>
        private static void Cloud(Canvas canvas, float cx, float cy, Color tint)
        {
            var smoke = GameArt.Get("Smoked");
            // Without the smoke texture, every pixel takes this mean. With the fallback of 0.45,
            // depth below is exactly 1, so the cloud is tint times the vertical term.
            float meanLuminance = smoke?.MeanLuminance ?? 0.45f;

            // The smoke texture is stretched over the cloud's bounds.
            float x0 = cx - 31.5f, y0 = cy - 25.2f;
            // The cloud spans about 63 by 42 pixels around its centre, so these bounds map the
            // texture's 0..1 range across the whole silhouette.
            float w = 63f, h = 42f;

            const int n = Size * Size;
            var coverage = new float[n];
            var shaded = new Color[n];
            for (int py = 0; py < Size; py++)
            {
                for (int px = 0; px < Size; px++)
                {
                    float x = px + 0.5f, y = py + 0.5f;
                    int i = py * Size + px;
                    // Coverage fades from 1 to 0 over a band of 1.6 pixels around the outline.
                    // Pixels with distance 0 get 0.5, and pixels with distance -0.8 or less are
                    // fully covered.
                    coverage[i] = Mathf.Clamp01(0.5f - CloudDistance(x - cx, y - cy, 1.05f) / 1.6f);
                    if (coverage[i] <= 0f) continue;

                    float luminance = meanLuminance;
                    if (smoke != null)
                    {
                        var sample = smoke.Sample((x - x0) / w, (y - y0) / h);
                        // Texels at or below 0.05 alpha are ignored, so transparent parts of the
                        // smoke keep the mean luminance instead of turning black.
                        if (sample.a > 0.05f) luminance = (sample.r + sample.g + sample.b) / 3f;
                    }

                    // Luminance 0.45 gives depth 1, while 0.7 gives 1.4 and 0.0 gives 0.28. This
                    // keeps tint times shade at no more than 1.4 times the tint before it is
                    // clamped.
                    float depth = Mathf.Clamp(1f + 1.6f * (luminance - 0.45f), 0f, 1.4f);
                    // The top of the cloud (y = cy - 18.9) is 1.15 and drops by 0.35 over 37.8
                    // pixels to 0.8 at cy + 18.9, with 0.7 as the floor further down.
                    float vertical = Mathf.Clamp(1.15f - (y - (cy - 18.9f)) / 37.8f * 0.35f, 0.7f, 1.15f);

                    float shade = depth * vertical;
                    shaded[i] = new Color(
                        Mathf.Clamp01(tint.r * shade), Mathf.Clamp01(tint.g * shade), Mathf.Clamp01(tint.b * shade), coverage[i]);
                }
            }

            // The shadow must be blended before the cloud body, because the body's alpha then
            // covers the shadow inside the silhouette and only the blurred fringe stays visible.
            var shadow = Canvas.Blur(coverage, 2);
            for (int i = 0; i < shadow.Length; i++)
                canvas.Blend(i, new Color(0f, 0f, 0f, shadow[i] * 0.55f));

            for (int i = 0; i < shaded.Length; i++)
                if (coverage[i] > 0f) canvas.Blend(i, shaded[i]);
        }

        /// <summary>Distance to the cloud silhouette: three round puffs over a flat capsule base, scaled by <c>s</c>.</summary>
        private static float CloudDistance(float x, float y, float s)
        {
            float puffs = Mathf.Min(Circle(x, y, -11f * s, 2f * s, 9f * s), Circle(x, y, 0f, -5f * s, 12.5f * s));
            float rest = Mathf.Min(Circle(x, y, 12f * s, 1f * s, 9.5f * s), Capsule(x, y, -14f * s, 7f * s, 15f * s, 7f * s, 6.5f * s));
            return Mathf.Min(puffs, rest);
        }

        /// <summary>
        /// Three blue raindrops under the cloud, each a round belly with a tail that
        /// widens toward it.
        /// </summary>
        private static void Drops(Canvas canvas)
        {
            var blue = new Color(0.20f, 0.62f, 0.95f);

            (float x, float y)[] drops = { (23f, BoundsY), (41f, BoundsY), (BoundsX, 54f) };
            foreach (var drop in drops)
                canvas.Paint((px, py) =>
                {
                    float belly = Circle(px, py, drop.x, drop.y + 2f, 4.2f);
                    // The tail's radius grows from 1.2 at its tip (drop.y - 5) to 4.2 seven pixels
                    // lower, matching the belly's radius where the two shapes meet.
                    float tail = Capsule(px, py, drop.x, drop.y - 5f, drop.x, drop.y + 2f, 1.2f + Mathf.Clamp01((py - (drop.y - 5f)) / 7f) * 3f);
                    float dropSdf = Mathf.Min(belly, tail);
                    return new Color(blue.r, blue.g, blue.b, Mathf.Clamp01(0.5f - dropSdf));
                });
        }

        /// <summary>
        /// The lightning bolt: a seven-point polygon with a cyan glow that reaches 5 pixels outside
        /// it, under a near-white fill.
        /// </summary>
        private static void Bolt(Canvas canvas)
        {
            var points = new Vector2[] {
                new Vector2(35f, 27f), new Vector2(25f, 44f), new Vector2(BoundsX, 44f),
                new Vector2(27f, 60f), new Vector2(42f, 38f), new Vector2(35f, 38f), new Vector2(40f, 27f) };

            canvas.Paint((x, y) =>
            {
                float sdf = Polygon(x, y, points);
                var glow = new Color(0.30f, 0.8f, 1f,
                    Mathf.Clamp01(1f - Mathf.Max(sdf, 0f) / 5f) * 0.6f);
                return Canvas.Over(glow,
                    new Color(0.95f, 0.98f, 1f, Mathf.Clamp01(0.5f - sdf)));
            });
        }

        /// <summary>A soft round glow that fades out quadratically towards <c>radius</c>.</summary>
        private static void Glow(Canvas canvas, float cx, float cy, float radius, Color color, float strength)
        {
            canvas.Paint((x, y) =>
            {
                float distance = Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                // At half the radius the alpha is 0.25 times strength, and it reaches 0 at radius
                // and beyond.
                return new Color(color.r, color.g, color.b, Mathf.Pow(Mathf.Clamp01(1f - distance / radius), 2f) * strength);
            });
        }

        /// <summary>A four-pointed glint over a glow, green unless another glow color is given.</summary>
        private static void Sparkle(Canvas canvas, float cx, float cy, float size, Color? glow = null)
        {
            Glow(canvas, cx, cy, size * 1.6f, glow ?? new Color(0.5f, 1f, 0.5f), 0.6f);
            canvas.Paint((x, y) =>
            {
                float cross = Mathf.Min(
                    Capsule(x, y, cx - size, cy, cx + size, cy, 0.7f),
                    Capsule(x, y, cx, cy - size, cx, cy + size, 0.7f));
                return new Color(1f, 1f, 0.9f, Mathf.Clamp01(0.5f - cross));
            });
        }

        /// <summary>Distance to an arch: a rectangle topped by a half circle as wide as it.</summary>
        private static float Arch(float x, float y, float x0, float x1, float top, float bottom)
        {
            float cx = (x0 + x1) / 2f;
            float halfWidth = (x1 - x0) / 2f;
            return Mathf.Min(Box(x, y, x0, top, x1, bottom), Circle(x, y, cx, top, halfWidth));
        }

        /// <summary>
        /// Whether a point lies on a mortar joint: radial joints in the arch's round top,
        /// horizontal courses below it.
        /// </summary>
        private static bool Mortar(float x, float y)
        {
            if (y < BoundsRx)
            {
                // The angle is measured upward from the arch's centre at (BoundsX, BoundsRx). The
                // 22.5-degree period gives one radial joint every 22.5 degrees, with the + 11.25
                // putting one at 0 degrees.
                float angle = Mathf.Atan2(BoundsRx - y, x - BoundsX) * Mathf.Rad2Deg;
                float offset = Mathf.Abs(Mathf.Repeat(angle + 11.25f, 22.5f) - 11.25f) * Mathf.Deg2Rad;
                // The angular offset times the radius approximates the arc distance to the nearest
                // joint, so joints stay 1.2 pixels wide at every radius.
                return offset * Vector2.Distance(new Vector2(x, y), new Vector2(BoundsX, BoundsRx)) < 0.6f;
            }
            // Below the round top, a horizontal joint 0.9 pixels thick repeats every 9 pixels,
            // counted from the arch's springing line.
            return Mathf.Repeat(y - BoundsRx, 9f) < 0.9f;
        }

        /// <summary>Distance to a circle.</summary>
        private static float Circle(float x, float y, float cx, float cy, float r) =>
            Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy)) - r;

        /// <summary>Distance to a straight stroke between two points — rounded joins for free.</summary>
        private static float Capsule(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            float vx = bx - ax, vy = by - ay, length = vx * vx + vy * vy;
            // A zero-length segment would divide by zero, so it is treated as a single point at a.
            float t = length > 0f ? Mathf.Clamp01(((x - ax) * vx + (y - ay) * vy) / length) : 0f;
            float dx = ax + t * vx - x, dy = ay + t * vy - y;
            return Mathf.Sqrt(dx * dx + dy * dy) - r;
        }

        /// <summary>Distance to a filled polygon: nearest edge, signed by crossing parity.</summary>
        private static float Polygon(float x, float y, Vector2[] points)
        {
            float best = float.MaxValue;
            bool inside = false;
            for (int i = 0, j = points.Length - 1; i < points.Length; j = i++)
            {
                var a = points[j];
                var b = points[i];
                best = Math.Min(best, Capsule(x, y, a.x, a.y, b.x, b.y, 0f));
                // This is an even-odd ray cast to the left. The strict/non-strict y test counts
                // each vertex once and skips horizontal edges, so the division by (a.y - b.y)
                // never sees zero.
                if ((b.y > y) != (a.y > y) && x < (a.x - b.x) * (y - b.y) / (a.y - b.y) + b.x) inside = !inside;
            }
            // The nearest-edge distance is unsigned, and crossing parity gives the sign, negative
            // inside.
            return inside ? -best : best;
        }

        /// <summary>Distance to the nearest of several stroked segments, each given as (x0, y0, x1, y1).</summary>
        private static float Strokes(float x, float y, float r, params Vector4[] segments)
        {
            float best = float.MaxValue;
            // An empty segment list returns float.MaxValue, meaning nothing is drawn.
            foreach (var s in segments) best = Mathf.Min(best, Capsule(x, y, s.x, s.y, s.z, s.w, r));
            return best;
        }

        /// <summary>Distance to a polyline — a run of strokes.</summary>
        private static float Polyline(float x, float y, Vector2[] points, float r)
        {
            float best = float.MaxValue;
            // Fewer than two points gives float.MaxValue, so nothing is drawn.
            for (int i = 0; i + 1 < points.Length; i++)
                best = Mathf.Min(best, Capsule(x, y, points[i].x, points[i].y, points[i + 1].x, points[i + 1].y, r));
            return best;
        }

        /// <summary>Distance to a solid ellipse (exact-enough outline for icon use).</summary>
        private static float Ellipse(float x, float y, float cx, float cy, float rx, float ry)
        {
            float px = (x - cx) / rx, py = (y - cy) / ry;
            float k0 = Mathf.Sqrt(px * px + py * py);
            float gx = px / rx, gy = py / ry;
            float k1 = Mathf.Sqrt(gx * gx + gy * gy);
            // This is the value of the implicit function divided by its gradient length, which is
            // accurate near the outline and only approximate far from it. At the exact centre the
            // gradient is zero, so the smaller radius is used as the depth.
            return k1 > 0f ? (k0 - 1f) * k0 / k1 : -Mathf.Min(rx, ry);
        }

        /// <summary>
        /// The point rotated by <c>-degrees</c> around a centre, so sampling through it
        /// draws a shape turned by <c>degrees</c>.
        /// </summary>
        private static Vector2 Unturn(float x, float y, float cx, float cy, float degrees)
        {
            // Rotating the sample point by the negative angle is the same as turning the drawn
            // shape by degrees.
            float r = -degrees * Mathf.Deg2Rad, c = Mathf.Cos(r), s = Mathf.Sin(r);
            float ux = x - cx, uy = y - cy;
            return new Vector2(cx + ux * c - uy * s, cy + ux * s + uy * c);
        }
        #endregion

        #region Pictures

        /// <summary>Aether clear: a glowing ring in smoky mist, the Demister's icon inside it and a few stars.</summary>
        private static void AetherClearPicture(Canvas canvas)
        {
            var wisp = new Color(0.60f, 0.92f, 1.00f);
            var mistTop = new Color(0.76f, 0.70f, 0.90f);
            var mistUnder = new Color(0.42f, 0.36f, 0.58f);
            var smoke = GameArt.Get("Smoked");

            // Mist puffs around the sides and the bottom of the icon.
            (float x, float y, float r)[] puffs =
            {
                (9, 31, 4.5f), (8, 42, 6.5f), (14, 52, 7f), (25, 56, 6.5f),
                (39, 56, 6.5f), (50, 52, 7f), (56, 42, 6.5f), (55, 31, 4.5f),
            };

            // The mist, shaded by the smoke texture and kept outside the ring.
            canvas.Paint((x, y) =>
            {
                float puff = float.MaxValue;
                foreach (var p in puffs) puff = Mathf.Min(puff, Circle(x, y, p.x, p.y, p.r));

                var ring = Circle(x, y, BoundsX, 30f, 21f);
                // The first factor fades the mist in over the puffs' edges. The second one masks
                // it away within about 4.5 pixels outside the ring (radius 21 at (BoundsX, 30)),
                // so the mist never covers the ring.
                float alpha = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(0.6f - puff / 5f))
                    * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((ring - 0.5f) / 4f)) * 0.95f;
                if (alpha <= 0f) return Color.clear;

                float shade = SmokeShade(smoke, x / Size, y / Size);
                var mist = Color.Lerp(mistTop, mistUnder, Mathf.Clamp01((y - BoundsRx) / 34f));
                // Mist next to the ring picks up up to half the wisp color, fading out 5.5 pixels
                // beyond the ring line.
                mist = Color.Lerp(mist, wisp, Mathf.Clamp01(1f - (ring - 0.5f) / 5f) * 0.5f);
                return new Color(Mathf.Clamp01(mist.r * shade), Mathf.Clamp01(mist.g * shade), Mathf.Clamp01(mist.b * shade), alpha);
            });

            // The ring itself, brighter toward the upper left, with a faint fill and a highlight.
            const float innerFill = 0.22f;
            canvas.Paint((x, y) =>
            {
                float inner = Circle(x, y, BoundsX, 30f, 21f);
                // The sum increases toward the upper left of the ring's centre, so the ring's
                // alpha runs from 0.55 times its value on the lower right up to full.
                float depth = 0.55f + 0.45f * Mathf.Clamp01(((BoundsX - x) + (30f - y)) / 29.4f + 0.5f);
                // The ring is a band about 2.8 pixels to each side of the radius-21 circle,
                // sharpened by the 2.5 power.
                float a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(inner) / (3.5f * 0.8f)), 2.5f) * 0.8f * depth;

                // Inside the circle, the faint fill rises to 0.22 four pixels in and stays there
                // toward the centre.
                float cast = Mathf.Clamp01(-inner / (5f * 0.8f)) * innerFill;

                float dx = x - 23, dy = y - 19;
                // The highlight is an ellipse, longer sideways than tall, centred at (23, 19) on
                // the ring's upper-left arc.
                float tip = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx * 0.6f + dy * dy * 1.6f) / 3.5f) * 0.6f;
                return new Color(Mathf.Lerp(wisp.r, 1f, tip), Mathf.Lerp(wisp.g, 1f, tip), 1f, Mathf.Clamp01(Mathf.Max(Mathf.Max(a, cast), tip)));
            });

            Glow(canvas, BoundsX, 31f, 17f, wisp, 0.8f);

            // The Demister's own icon, lit from within.
            var demister = GameArt.ItemIconPixels("Demister");
            if (demister != null)
            {
                canvas.Draw(demister, 18f, 17f, BoundsRx, BoundsRx, new Color(1.10f, 1.15f, 1.20f));
            }
            else
            {
                canvas.Paint((x, y) =>
                {
                    float disk = Circle(x, y, BoundsX, 30, 8);
                    float core = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(Circle(x, y, 31, 29, 2.5f), 0f) / 5f), 2f);
                    var light = Color.Lerp(wisp, Color.white, core);
                    // Without the Demister art, a soft disk of radius 8 with a bright core stands
                    // in its place.
                    return new Color(light.r, light.g, light.b, Mathf.Clamp01(Mathf.Clamp01(0.5f - disk / 1.5f) * 0.9f + core));
                });
            }

            // A few glowing stars.
            (float x, float y, float r)[] stars = { (17, 36, 1.4f), (46, 22, 1.3f), (43, 42, 1.2f) };
            foreach (var star in stars)
            {
                Glow(canvas, star.x, star.y, star.r * 3.5f, wisp, 0.6f);
                canvas.Paint((x, y) =>
                {
                    float arms = Circle(x, y, star.x, star.y, star.r);
                    return new Color(0.92f, 1f, 1f, Mathf.Clamp01(0.5f - arms));
                });
            }

            Sparkle(canvas, 56f, 8f, 2.6f, wisp);
            Sparkle(canvas, 8f, BoundsRy, 2f, wisp);
        }

        /// <summary>Sootfall: a burning orb between two banks of ash, with drifting specks and embers.</summary>
        private static void SootfallPicture(Canvas canvas)
        {
            // The orb, yellow at the top and deep orange below, in a red-orange glow.
            canvas.Paint((x, y) =>
            {
                float orb = Circle(x, y, BoundsX, 24f, 11f);
                float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(orb, 0f) / 16f), 2f) * 0.8f;
                float t = Mathf.Clamp01((y - 13f) / 22f);
                var fill = new Color(1f, Mathf.Lerp(0.75f, 0.35f, t), Mathf.Lerp(0.4f, 0.12f, t), Mathf.Clamp01(0.5f - orb / 1.2f));
                // Painting the glow under the fill lets the same lambda give both a soft halo and
                // a sharp orb.
                return Canvas.Over(new Color(1f, 0.35f, 0.1f, glow), fill);
            });

            var ash = new Color(0.55f, 0.5f, 0.48f);
            var ember = new Color(0.85f, 0.42f, 0.2f);
            FogBank(canvas, new[] { new Vector3(6, 40, 8), new Vector3(15, 35, 8), new Vector3(23, 41, 6) }, 56f, ash, ember, 0.95f, 0f);
            FogBank(canvas, new[] { new Vector3(41f, 41f, 6), new Vector3(49f, 35f, 8), new Vector3(58f, 40f, 8) }, 56f, ash, ember, 0.95f, 30f);

            // Drifting specks of ash.
            (float x, float y, float r)[] specks = { (30, 46, 1.1f), (36, 52, 1f), (27, 56, 0.9f), (12, 18, 1f), (52, 14, 1.1f) };
            foreach (var sx in specks)
                canvas.Paint((x, y) =>
                {
                    // A diamond-shaped distance, squashed vertically by 1.6, gives the specks a
                    // flake shape rather than a dot.
                    float n = (Mathf.Abs(x - sx.x) + Mathf.Abs(y - sx.y) * 1.6f) / 1.4f - sx.r;
                    return new Color(0.62f, 0.58f, 0.56f, Mathf.Clamp01(0.5f - n) * 0.9f);
                });
            Embers(canvas);
        }

        /// <summary>Glowing embers scattered over the icon.</summary>
        private static void Embers(Canvas canvas)
        {
            (float x, float y, float r)[] embers = { (16, 12, 2.6f), (47, 24, 2.2f), (27, 40, 2.8f), (50, 52, 2.4f), (12, 54, 2f) };
            foreach (var ember in embers)
                canvas.Paint((px, py) =>
                {
                    float core = Circle(px, py, ember.x, ember.y, ember.r);
                    float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(core, 0f) / 4f), 2f) * 0.7f;
                    return Canvas.Over(new Color(1f, 0.45f, 0.1f, glow), new Color(1f, 0.82f, 0.45f, Mathf.Clamp01(0.5f - core)));
                });
        }

        /// <summary>A snow-covered hilltop along the bottom of the icon, fading out at the sides.</summary>
        private static void SnowyHill(Canvas canvas)
        {
            var hill = new float[Size * Size];
            var fade = new float[Size * Size];
            var snow = new Color[Size * Size];

            for (int py = 0; py < Size; py++)
                for (int px = 0; px < Size; px++)
                {
                    float x = px + 0.5f, y = py + 0.5f;
                    int i = py * Size + px;
                    // This is a huge circle with its centre far below the icon, so only its top
                    // (crest at y = 50) shows as a gentle arc.
                    hill[i] = Mathf.Clamp01(0.5f - Circle(x, y, BoundsX, 112f, 62f) / 1.2f);

                    // The hill fades out toward the left and right edges.
                    fade[i] = Mathf.SmoothStep(0f, 1f, (Mathf.Min(x, Size - x) - 1f) / 22f);

                    // Brightest at the crest, a little darker further down.
                    float light = Mathf.Clamp(1.05f - (y - 50f) / 20f * 0.25f, 0.75f, 1.05f);
                    snow[i] = new Color(Mathf.Clamp01(0.88f * light), Mathf.Clamp01(0.93f * light), Mathf.Clamp01(light), hill[i] * fade[i]);
                }

            // A soft dark rim around the hill, then the snow itself.
            var cast = Canvas.Blur(hill, 2);
            // The rim is kept only outside the hill, through (1 - hill), and is faded at the sides
            // like the snow.
            for (int i = 0; i < cast.Length; i++) canvas.Blend(i, new Color(0f, 0f, 0f, cast[i] * 0.5f * (1f - hill[i]) * fade[i]));

            for (int i = 0; i < snow.Length; i++)
                if (snow[i].a > 0f) canvas.Blend(i, snow[i]);
        }

        /// <summary>A pale crescent moon with a faint blue halo.</summary>
        private static void Moon(Canvas canvas)
        {
            canvas.Paint((x, y) =>
            {
                float disk = Circle(x, y, 34f, 30f, 17f);
                float bite = Circle(x, y, 42f, 24f, 15f);
                // The crescent is the disk minus the bite circle.
                float crescent = Mathf.Max(disk, -bite);
                // The halo is cut off inside the bite and ramps back over 4 pixels, so no glow
                // fills the dark side.
                float halo = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(disk, 0f) / BoundsRy), 2f) * 0.5f * Mathf.Clamp01(bite / 4f);
                float t = Mathf.Clamp01((x - 17f) / 30f);
                var face = new Color(0.97f - 0.1f * t, 0.97f - 0.05f * t, 0.88f + 0.08f * t, Mathf.Clamp01(0.5f - crescent / 1.2f));
                return Canvas.Over(new Color(0.6f, 0.8f, 1f, halo), face);
            });
        }

        /// <summary>A green bubble outline with a light inner tint and a white highlight.</summary>
        private static void Bubble(Canvas canvas, float cx, float cy, float r)
        {
            canvas.Paint((x, y) =>
            {
                float rim = Mathf.Abs(Circle(x, y, cx, cy, r)) - 0.8f;
                float shine = Circle(x, y, cx - r * 0.35f, cy - r * 0.35f, r * 0.25f);
                var outline = new Color(0.8f, 1f, 0.45f, Mathf.Clamp01(0.5f - rim) * 0.95f);
                var tint = new Color(0.6f, 0.9f, 0.3f, Circle(x, y, cx, cy, r) < 0f ? 0.25f : 0f);
                return Canvas.Over(Canvas.Over(tint, outline), new Color(1f, 1f, 1f, Mathf.Clamp01(0.5f - shine)));
            });
        }

        /// <summary>A vertical beam of light down the middle, fading toward the bottom.</summary>
        private static void Beam(Canvas canvas)
        {
            canvas.Paint((x, y) =>
            {
                float offset = Mathf.Abs(x - BoundsX);
                float core = Mathf.Clamp01(1f - offset / 4f);
                float halo = Mathf.Pow(Mathf.Clamp01(1f - offset / 14f), 2f) * 0.5f;
                float fade = Mathf.Clamp01(1.1f - y / Size);
                return new Color(0.75f, 0.95f, 1f, Mathf.Clamp01(core + halo) * fade);
            });
        }

        /// <summary>A stone crypt archway with mortar joints and a dark opening.</summary>
        private static void CryptArch(Canvas canvas)
        {
            canvas.Paint((x, y) =>
            {
                float outer = Arch(x, y, 4f, 60f, BoundsRx, 62f);
                float opening = Arch(x, y, 14f, 50f, 30f, 62f);
                // Pixels more than a pixel outside the arch are clear. Nearer ones go on to get
                // anti-aliased alpha.
                if (outer > 1f) return Color.clear;

                // The opening is fully opaque and almost black, lifting slightly toward the
                // bottom.
                if (opening < 0f)
                {
                    float t = Mathf.Clamp01((y - 14f) / 48f);
                    return new Color(0.05f + t * 0.03f, 0.07f + t * 0.05f, 0.06f + t * 0.03f, 1f);
                }

                float alpha = Mathf.Clamp01(0.5f - outer);
                float stone = Mathf.Lerp(0.55f, 0.32f, y / Size);
                // The stone darkens within 2.5 pixels of either edge, the outer outline or the
                // opening, to give a bevel.
                float bevel = Mathf.Clamp01(1f - Mathf.Min(-outer, opening) / 2.5f) * 0.35f;
                float shade = (stone - bevel) * (Mortar(x, y) ? 0.55f : 1f);
                return new Color(shade, shade * 0.98f, shade * 0.92f, alpha);
            });
        }

        /// <summary>Two wavy aurora bands, green and violet, that trail upward and fade at the sides.</summary>
        private static void AuroraBands(Canvas canvas)
        {
            (float baseY, float amplitude, float phase, Color color)[] bands =
            {
                (24f, 6f, 0f, new Color(0.35f, 1f, 0.6f)),
                (36f, 5f, 1.7f, new Color(0.6f, 0.45f, 1f)),
            };
            foreach (var band in bands)
                canvas.Paint((x, y) =>
                {
                    float edge = band.baseY + Mathf.Sin(x / Size * Mathf.PI * 2f + band.phase) * band.amplitude;
                    float d = y - edge;
                    // Above the wavy edge, the band trails upward over 14 pixels. Below it, it
                    // cuts off within 2.5 pixels.
                    float a = d < 0f ? Mathf.Clamp01(1f + d / 14f) : Mathf.Clamp01(1f - d / 2.5f);
                    // The band fades to nothing over 8 pixels at the left and right edges.
                    a *= Mathf.Clamp01(Mathf.Min(x, Size - x) / 8f) * 0.85f;
                    return new Color(band.color.r, band.color.g, band.color.b, a);
                });
        }

        /// <summary>A deep red moon in a red glow.</summary>
        private static void BloodMoon(Canvas canvas)
        {
            canvas.Paint((x, y) =>
            {
                float disk = Circle(x, y, BoundsX, 30f, 15f);
                float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(disk, 0f) / 12f), 2f) * 0.7f;
                float t = Mathf.Clamp01((x - 18f) / BoundsRx);
                var face = new Color(0.85f - 0.25f * t, 0.12f, 0.1f, Mathf.Clamp01(0.5f - disk / 1.2f));
                return Canvas.Over(new Color(1f, 0.15f, 0.1f, glow), face);
            });
        }
        #endregion
    }
}
