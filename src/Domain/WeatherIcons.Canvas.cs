/*
 * Holds the fixed point lists for icon outlines, two sprite caches keyed by WeatherKind and
 * RiteGroup, and a few small shape helpers that return a number for each position. It also holds
 * the drawing pieces that turn shapes and art into sprites. Canvas is a square Size by Size colour
 * buffer. Paint and Draw composite onto it through Over, Fade and FadeEdges then scale alpha near
 * the border, and ToSprite turns the buffer into a Unity sprite. Pixels wraps a source image for
 * filtered sampling in Draw, and GameArt.Get supplies those images by name. Fade and FadeEdges
 * only scale alpha already present, so they take effect only on what was drawn before them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LanleRel.TempestRite.Domain;

internal static partial class WeatherIcons {
    static readonly Dictionary<WeatherKind, Sprite> Cache = new Dictionary<WeatherKind, Sprite>();
    /// <summary>
    /// Canvas rows grow downward until ToSprite flips them, so in these lists a larger y is lower
    /// in the icon: here y 4 is the top point and y 57 the base.
    /// </summary>
    static readonly Vector2[] RuneStone = {
        new Vector2(19f, 57f), new Vector2(18f, 29f), new Vector2(20f, 15f), new Vector2(24f, 7f),
        new Vector2(29f, 4f), new Vector2(33f, 6f), new Vector2(38f, 9f), new Vector2(43f, 15f),
        new Vector2(46f, 26f), new Vector2(46.5f, 44f), new Vector2(45f, 57f)
    };
    static readonly Vector2[] RuneBolt = {
        new Vector2(36f, 15f), new Vector2(27f, 33f), new Vector2(36f, 33f), new Vector2(28f, 51f)
    };
    static readonly Vector2[] SparkRight = {
        new Vector2(44.5f, 15f), new Vector2(49f, 12f), new Vector2(48f, 8.5f), new Vector2(52.5f, 5f)
    };
    static readonly Vector2[] SparkLeft = {
        new Vector2(19.5f, 25f), new Vector2(15f, 22.5f), new Vector2(16.5f, 19f), new Vector2(11.5f, 16f)
    };
    static readonly Vector2[] BookPage = {
        new Vector2(5f, 20f), new Vector2(11f, 17.5f), new Vector2(19f, 17.5f), new Vector2(26f, 20f),
        new Vector2(31.5f, 24f), new Vector2(31.5f, 54f), new Vector2(26f, 50.5f), new Vector2(19f, 48f),
        new Vector2(11f, 48f), new Vector2(5f, 50f)
    };
    static readonly Dictionary<RiteGroup, Sprite> TabCache = new Dictionary<RiteGroup, Sprite>();
    static readonly Vector2[] TabBolt = {
        new Vector2(37f, 27f), new Vector2(25f, 45f), new Vector2(32f, 45f), new Vector2(27f, 61f),
        new Vector2(44f, 38f), new Vector2(36f, 38f), new Vector2(42f, 27f)
    };
    /// <summary>
    /// Built during static initialization. This call passes four equal radii of 10, while
    /// TabBlessing below passes eight radii alternating 25 and 14.
    /// </summary>
    static readonly Vector2[] TabMoonStar = StarPoints(45f, 21f, new[] { 10f, 10f, 10f, 10f }, 3f);
    static readonly Vector2[] TabPeaks = {
        new Vector2(3f, 55f), new Vector2(25f, 12f), new Vector2(37f, 33f), new Vector2(45f, 22f),
        new Vector2(61f, 55f)
    };
    static readonly Vector2[] TabRoof = {
        new Vector2(3f, 37f), new Vector2(32f, 13f), new Vector2(61f, 37f)
    };
    static readonly Vector2[] TabBlessing =
        StarPoints(29f, 35f, new[] { 25f, 14f, 25f, 14f, 25f, 14f, 25f, 14f }, 7.5f);
    static readonly Vector2[] TabBlessingSmall = StarPoints(52f, 11f, new[] { 10f, 10f, 10f, 10f }, 3.5f);
    static readonly Vector2[] TabNose = {
        new Vector2(32f, 35f), new Vector2(28.5f, 42f), new Vector2(35.5f, 42f)
    };
    static readonly Vector2[] SerpentHead = {
        new Vector2(13f, 15f), new Vector2(19f, 10.5f), new Vector2(26f, 12f), new Vector2(31.5f, 15.5f),
        new Vector2(24f, 17f), new Vector2(30f, 20.5f), new Vector2(22f, 22f), new Vector2(15f, 22f)
    };
    static readonly Vector2[] SerpentFin = {
        new Vector2(54f, 37f), new Vector2(62f, 27f), new Vector2(61.5f, 37f), new Vector2(57f, 41f)
    };
    /// <summary>
    /// Each inner array has exactly three points, so each spike is one separate triangle rather
    /// than part of one outline.
    /// </summary>
    static readonly Vector2[][] SerpentSpikes = {
        new[] { new Vector2(29.5f, 31f), new Vector2(31f, 22.5f), new Vector2(34f, 28f) },
        new[] { new Vector2(34.5f, 27f), new Vector2(38f, 19.5f), new Vector2(39f, 28f) },
        new[] { new Vector2(40f, 30f), new Vector2(44.5f, 25f), new Vector2(43.5f, 33f) }
    };
    static readonly Vector2[] VeinRock = {
        new Vector2(4f, 57f), new Vector2(5f, 47f), new Vector2(11f, 37f), new Vector2(20f, 31f),
        new Vector2(31f, 28.5f), new Vector2(41f, 30f), new Vector2(49f, 36f), new Vector2(55f, 46f),
        new Vector2(56f, 55f), new Vector2(51f, 60f), new Vector2(9f, 61f)
    };
    static readonly Vector2[] VeinCrack = {
        new Vector2(29f, 26f), new Vector2(27.5f, 33f), new Vector2(31f, 39f), new Vector2(27f, 46f),
        new Vector2(30f, 53f), new Vector2(27.5f, 62f)
    };
    /// <summary>
    /// Four independent three-point runs, kept apart so that none of them joins to another.
    /// </summary>
    static readonly Vector2[][] VeinLodes = {
        new[] { new Vector2(8f, 52f), new Vector2(15f, 49f), new Vector2(24f, 50f) },
        new[] { new Vector2(14f, 43f), new Vector2(20f, 44.5f), new Vector2(25f, 42f) },
        new[] { new Vector2(34f, 46f), new Vector2(41f, 48.5f), new Vector2(51f, 47f) },
        new[] { new Vector2(36f, 55f), new Vector2(44f, 54f), new Vector2(50f, 56.5f) }
    };
    static readonly Vector2[] Anvil = {
        new Vector2(3f, 38f), new Vector2(15f, 35f), new Vector2(52f, 35f), new Vector2(57f, 37f),
        new Vector2(57f, 42f), new Vector2(45f, 43.5f), new Vector2(40f, 48f), new Vector2(47f, 54f),
        new Vector2(47f, 59f), new Vector2(17f, 59f), new Vector2(17f, 54f), new Vector2(24f, 48f),
        new Vector2(19f, 43.5f), new Vector2(11f, 42f)
    };
    static readonly Vector2[] HushAxeBlade = {
        new Vector2(27f, 33f), new Vector2(33f, 27.5f), new Vector2(44f, 37f), new Vector2(42f, 43f),
        new Vector2(31f, 42f)
    };
    static readonly Vector2[] BellowsTop = {
        new Vector2(4f, 37f), new Vector2(27f, 45.5f), new Vector2(27f, 47.5f), new Vector2(4f, 42f)
    };
    static readonly Vector2[] BellowsBottom = {
        new Vector2(4f, 54f), new Vector2(27f, 49.5f), new Vector2(27f, 51.5f), new Vector2(4f, 59f)
    };
    static readonly Vector2[] BellowsLeather = {
        new Vector2(6f, 41f), new Vector2(26f, 47f), new Vector2(26f, 50f), new Vector2(6f, 55f)
    };
    static readonly Vector2[] AmberCrack = {
        new Vector2(28f, 15f), new Vector2(26.5f, 19f), new Vector2(27.5f, 23f), new Vector2(24.5f, 28f),
        new Vector2(26f, 33f), new Vector2(23.5f, 38f), new Vector2(25.5f, 44f), new Vector2(24f, 50f),
        new Vector2(25f, 57f)
    };
    static readonly Vector2[] AmberBranch = {
        new Vector2(26f, 33f), new Vector2(30f, 36f), new Vector2(31f, 41f)
    };
    static readonly Vector2[] SackNeck = {
        new Vector2(20.5f, 33f), new Vector2(25f, 21f), new Vector2(35f, 21f), new Vector2(39.5f, 33f)
    };
    static readonly Vector2[] SackFrill = {
        new Vector2(25f, 22f), new Vector2(21.5f, 16.5f), new Vector2(25.5f, 16f), new Vector2(28f, 13.5f),
        new Vector2(31f, 15.5f), new Vector2(34.5f, 13.5f), new Vector2(38.5f, 16.5f), new Vector2(35f, 22f)
    };
    static readonly Vector2[] WardCrown = {
        new Vector2(25.5f, 31.5f), new Vector2(25f, 24.5f), new Vector2(28.7f, 28f), new Vector2(32f, 21.5f),
        new Vector2(35.3f, 28f), new Vector2(39f, 24.5f), new Vector2(38.5f, 31.5f)
    };
    /// <summary>
    /// Four separate three-point triangles, laid out like SerpentSpikes.
    /// </summary>
    static readonly Vector2[][] WardShards = {
        new[] { new Vector2(56f, 39f), new Vector2(59.5f, 40f), new Vector2(57f, 42.5f) },
        new[] { new Vector2(55f, 29f), new Vector2(58f, 27f), new Vector2(57.5f, 30.5f) },
        new[] { new Vector2(46f, 29f), new Vector2(48f, 26.5f), new Vector2(49f, 29.5f) },
        new[] { new Vector2(59f, 34f), new Vector2(62f, 33.5f), new Vector2(60.5f, 36.5f) }
    };
    static readonly Vector2[] HelmFace = {
        new Vector2(19f, 20f), new Vector2(45f, 20f), new Vector2(44f, 31f), new Vector2(38f, 38f),
        new Vector2(32f, 40f), new Vector2(26f, 38f), new Vector2(20f, 31f)
    };
    static readonly Vector2[] HelmHornLeft = {
        new Vector2(21f, 18f), new Vector2(15f, 15f), new Vector2(11f, 10f), new Vector2(10f, 3f),
        new Vector2(14f, 8f), new Vector2(19f, 11f), new Vector2(24f, 12f)
    };
    static readonly Vector2[] HelmNose = {
        new Vector2(30.8f, 22f), new Vector2(33.2f, 22f), new Vector2(33f, 35f), new Vector2(32f, 37f),
        new Vector2(31f, 35f)
    };
    static readonly Vector2[] HelmEye = {
        new Vector2(22f, 24f), new Vector2(29.5f, 26.5f), new Vector2(28.5f, 28.5f), new Vector2(23f, 26.5f)
    };
    static readonly Vector2[] HoardBolt = {
        new Vector2(47f, 0f), new Vector2(40f, 16f), new Vector2(44f, 16f), new Vector2(36f, 31f),
        new Vector2(40f, 31f), new Vector2(32f, 44f), new Vector2(35f, 33f), new Vector2(31f, 33f),
        new Vector2(38f, 19f), new Vector2(34f, 19f), new Vector2(42f, 0f)
    };
    /// <summary>
    /// Points run past the canvas edges (x from -1 to 65, y to 65), so the outline's sides and
    /// bottom cover the border without a visible edge.
    /// </summary>
    static readonly Vector2[] RagnarokGround = {
        new Vector2(-1f, 65f), new Vector2(-1f, 53f), new Vector2(7f, 50f), new Vector2(13f, 53f),
        new Vector2(21f, 49.5f), new Vector2(28f, 52.5f), new Vector2(36f, 51f), new Vector2(44f, 53.5f),
        new Vector2(52f, 48.5f), new Vector2(58f, 52f), new Vector2(65f, 50f), new Vector2(65f, 65f)
    };
    static readonly float[] HordeHeads = { 7f, 20f, 33f, 46f, 58f };
    static readonly Vector2 HornTip = new Vector2(7f, 44f);
    static readonly Vector2 HornBend = new Vector2(27f, 47f);
    static readonly Vector2 HornMouth = new Vector2(39f, 27f);
    static readonly Vector2[] FairWindHull = {
        new Vector2(9f, 46f), new Vector2(14f, 50f), new Vector2(54f, 50f), new Vector2(59f, 43f),
        new Vector2(61f, 44f), new Vector2(57f, 56f), new Vector2(50f, 59f), new Vector2(20f, 59f),
        new Vector2(12f, 54f)
    };
    static readonly Vector2[] SkyStone = {
        new Vector2(24f, 63f), new Vector2(23.5f, 46f), new Vector2(26.5f, 38.5f), new Vector2(32f, 36f),
        new Vector2(38f, 38.5f), new Vector2(41f, 46f), new Vector2(40f, 63f)
    };
    static readonly Vector2[] GroundingEarth = {
        new Vector2(2f, 64f), new Vector2(4f, 52f), new Vector2(12f, 47f), new Vector2(22f, 45.5f),
        new Vector2(32f, 46f), new Vector2(43f, 45f), new Vector2(53f, 47.5f), new Vector2(60f, 52f),
        new Vector2(62f, 64f)
    };
    static readonly Vector2[] GroundingStake = {
        new Vector2(28.5f, 11f), new Vector2(35.5f, 11f), new Vector2(34.3f, 44f), new Vector2(32f, 52f),
        new Vector2(29.7f, 44f)
    };
    /// <summary>
    /// Like RagnarokGround, the corners at x -6 and 70 and y 72 lie outside the canvas so that only
    /// the top contour is seen.
    /// </summary>
    static readonly Vector2[] SunFallLand = {
        new Vector2(-6f, 72f), new Vector2(-6f, 50f), new Vector2(12f, 48f), new Vector2(26f, 49.5f),
        new Vector2(40f, 48.5f), new Vector2(54f, 50f), new Vector2(70f, 48f), new Vector2(70f, 72f)
    };
    static readonly Vector2[][] UnmakingShards = {
        new[] { new Vector2(29f, 27f), new Vector2(32f, 25f), new Vector2(31f, 29f) },
        new[] { new Vector2(33f, 33f), new Vector2(36f, 32f), new Vector2(34f, 35.5f) },
        new[] { new Vector2(26f, 33f), new Vector2(28f, 31.5f), new Vector2(28.5f, 34.5f) }
    };
    static readonly Vector2[] ElderStem = {
        new Vector2(32f, 44f), new Vector2(33f, 36f), new Vector2(31.5f, 27f), new Vector2(32.5f, 18f),
        new Vector2(32f, 12f)
    };
    static readonly Vector2[] ElderRootLeft = {
        new Vector2(18f, 50f), new Vector2(10f, 61f), new Vector2(22f, 61f)
    };
    static readonly Vector2[] ElderRootRight = {
        new Vector2(46f, 50f), new Vector2(54f, 61f), new Vector2(42f, 61f)
    };
    /// <summary>
    /// Entries come in pairs that share x and y and whose third components sum to -180 (-25 with
    /// -155, -35 with -145, -50 with -130). The last entry alone uses -90, the midpoint of each
    /// pair.
    /// </summary>
    static readonly Vector3[] ElderLeaves = {
        new Vector3(33f, 35f, -25f), new Vector3(33f, 35f, -155f), new Vector3(31.8f, 26f, -35f),
        new Vector3(31.8f, 26f, -145f), new Vector3(32.4f, 18f, -50f), new Vector3(32.4f, 18f, -130f),
        new Vector3(32f, 12.5f, -90f)
    };
    static readonly Color ScaldCool = new Color(0.45f, 0.8f, 1f);
    static readonly Vector2[] StriderSaddle = {
        new Vector2(8f, 22f), new Vector2(10f, 15f), new Vector2(14f, 14f), new Vector2(18f, 20f),
        new Vector2(24f, 25f), new Vector2(32f, 26f), new Vector2(40f, 24f), new Vector2(45f, 17f),
        new Vector2(47f, 12f), new Vector2(51f, 11f), new Vector2(54f, 15f), new Vector2(52f, 24f),
        new Vector2(47f, 32f), new Vector2(17f, 32f), new Vector2(11f, 28f)
    };
    /// <summary>
    /// Linear remap with 0.88 scale around a fixed point: VatX(6) = 9 and VatX(16) = 17.8.
    /// </summary>
    internal static float VatX(float x) { return 9f + (x - 6f) * 0.88f; }
    /// <summary>
    /// Uses the same 0.88 scale as VatX but around 14 mapped to 11: VatY(14) = 11 and VatY(24) =
    /// 19.8.
    /// </summary>
    internal static float VatY(float y) { return 11f + (y - 14f) * 0.88f; }
    /// <summary>
    /// Returns the smaller of the Box and Circle values at the point, so wherever either shape
    /// gives a low value the result is low too.
    /// </summary>
    internal static float FurnaceSpout(float x, float y) {
        return Mathf.Min(Box(x, y, 38f, 50f, 52f, 62f), Circle(x, y, BoundsY, 50f, 7f));
    }
    /// <summary>
    /// Maps the unit square onto 0..1 along the anti-diagonal: (0,1) gives 0, (1,0) gives 1, and
    /// both (0,0) and (1,1) give 0.5.
    /// </summary>
    internal static float Diagonal(float u, float v) { return (u + 1f - v) / 2f; }
    /// <summary>
    /// The angle around the ellipse centre drives a sine with seven periods per turn. This lowers
    /// or raises the Ellipse value by up to 0.7 and gives the rim seven bumps.
    /// </summary>
    internal static float WavyRim(float x, float y) {
        float a = Mathf.Atan2(y - 52f, x - BoundsX);
        return Ellipse(x, y, BoundsX, 52f, 25f, 7.5f) - 0.7f * Mathf.Sin(a * 7f + 1f);
    }
    /// <summary>
    /// Pixels are stored row-major at index y * Size + x, with row 0 at the top of the icon.
    /// </summary>
    sealed class Canvas {
        public Color[] Colors { get { return _pixels; } }
        public void Blend(int index, Color color) { _pixels[index] = Over(_pixels[index], color); }
        /// <summary>
        /// Calls shade once per pixel at the pixel centre, so pixel (0,0) gets shade(0.5, 0.5). The
        /// result is blended rather than written, so a partly transparent shade keeps what lies
        /// beneath.
        /// </summary>
        public void Paint(Func<float, float, Color> shade) {
            for (int y = 0; y < Size; y++)
                for (int x = 0; x < Size; x++) Blend(y * Size + x, shade(x + 0.5f, y + 0.5f));
        }
        /// <summary>
        /// Visits every canvas pixel whatever the rectangle's size. It maps each pixel centre into
        /// the source's 0..1 coordinates across the rectangle (x, y, w, h) and composites the
        /// tinted, masked sample. For example, with x = 10 and w = 20, column 15 has centre 15.5
        /// and gets u = 0.275.
        /// </summary>
        public void Draw(Pixels source, float x, float y, float w, float h, Color? tint = null,
                         float angle = 0f, Func<float, float, float> mask = null) {
            // A null tint becomes white, which leaves the sampled colour unchanged when multiplied
            // in.
            Color color = tint ?? Color.white;
            float cx = x + w / 2f, cy = y + h / 2f;
            for (int row = 0; row < Size; row++)
                for (int col = 0; col < Size; col++) {
                    // With a nonzero angle the pixel centre is first passed through Unturn about
                    // the rectangle centre, so the image turns about its own middle.
                    Vector2 src = angle == 0f ? new Vector2(col + 0.5f, row + 0.5f)
                                              : Unturn(col + 0.5f, row + 0.5f, cx, cy, angle);
                    float u = (src.x - x) / w, v = (src.y - y) / h;
                    // The bounds are inclusive, so pixels exactly on the rectangle edge are still
                    // sampled. Sample blends them with transparent texels beyond the image.
                    if (u < 0f || u > 1f || v < 0f || v > 1f) continue;
                    Color p = source.Sample(u, v);
                    float keep = mask != null ? mask(u, v) : 1f;
                    // The mask receives the same u and v as the sample and scales only alpha. Zero
                    // or negative values skip the pixel entirely.
                    if (keep <= 0f) continue;
                    Blend(row * Size + col, new Color(p.r * color.r, p.g * color.g,
                                                      p.b * color.b, p.a * color.a * keep));
                }
        }
        /// <summary>
        /// Measures each pixel with a cube-root norm of its offsets from the centre (BoundsX,
        /// BoundsX), scaled by BoundsX, which traces a rounded square where ball is 1. Alpha falls
        /// to zero on and beyond that curve. With edge equal to BoundsX / 10, a pixel at ball 0.95
        /// gets 0.05 * 10 = 0.5 and SmoothStep keeps half its alpha.
        /// </summary>
        public void Fade(float edge) {
            for (int y = 0; y < Size; y++) {
                for (int x = 0; x < Size; x++) {
                    float dx = Mathf.Abs(x + 0.5f - BoundsX) / BoundsX;
                    float dy = Mathf.Abs(y + 0.5f - BoundsX) / BoundsX;
                    float ball = Mathf.Pow(dx * dx * dx + dy * dy * dy, 1f / 3f);
                    int i = y * Size + x;
                    _pixels[i].a *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - ball) * BoundsX / edge));
                }
            }
        }
        /// <summary>
        /// The distance to the left, right and bottom edges (and the top when top is set) sets a
        /// SmoothStep falloff over edge pixels. When top is false the top rows are untouched and
        /// only the bottom corners are rounded.
        /// </summary>
        public void FadeEdges(float edge, bool top, float corner = 0f) {
            for (int y = 0; y < Size; y++) {
                for (int x = 0; x < Size; x++) {
                    float px = x + 0.5f, py = y + 0.5f;
                    float dist = Mathf.Min(Mathf.Min(px, (Size - px)), (Size - py));
                    if (top) dist = Mathf.Min(dist, py);
                    float cx = Mathf.Clamp(px, corner, Size - corner);
                    float cy = top ? Mathf.Clamp(py, corner, Size - corner)
                                   : Mathf.Min(py, Size - corner);
                    // Only pixels clamped on both axes lie in a corner square. There the distance
                    // becomes corner minus the distance to the inner corner point. With corner 6,
                    // pixel (1.5, Size - 1.5) is 6.36 from that point, so its dist is negative and
                    // it ends fully transparent, although its straight-edge distance is 1.5.
                    if (corner > 0f && cx != px && cy != py)
                        dist = Mathf.Min(dist, corner - Mathf.Sqrt((px - cx) * (px - cx)
                                                                 + (py - cy) * (py - cy)));
                    _pixels[y * Size + x].a *= Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(dist / edge));
                }
            }
        }
        /// <summary>
        /// Standard source-over compositing on straight, not premultiplied, colours. The result is
        /// divided back by its alpha. Opaque red below half-alpha white gives alpha 1 and colour
        /// (1, 0.5, 0.5).
        /// </summary>
        public static Color Over(Color below, Color above) {
            float a = above.a + below.a * (1f - above.a);
            // Two fully transparent inputs would make the division below divide by zero, so they
            // return transparent instead.
            if (a <= 0f) return Color.clear;
            float w = below.a * (1f - above.a);
            return new Color((above.r * above.a + below.r * w) / a,
                             (above.g * above.a + below.g * w) / a,
                             (above.b * above.a + below.b * w) / a, a);
        }
        /// <summary>
        /// Separable box blur run twice, horizontal then vertical each pass, which gives a smoother
        /// tent-like falloff than a single box. Reads past the border repeat the edge value. With radius 0 the result is a copy of the input.
        /// </summary>
        public static float[] Blur(float[] values, int radius) {
            // Every pass writes fresh arrays, so the caller's array is never changed. It must hold
            // at least Size * Size values. In one dimension, radius 1 turns 0,0,3,0,0 into
            // 0,1,1,1,0 after the first pass and into 1/3,2/3,1,2/3,1/3 after the second.
            float[] current = values;
            for (int pass = 0; pass < 2; pass++) {
                float[] next = new float[current.Length];
                float[] temp = new float[current.Length];
                for (int y = 0; y < Size; y++)
                    for (int x = 0; x < Size; x++) {
                        float sum = 0f;
                        for (int d = -radius; d <= radius; d++)
                            sum += current[y * Size + Mathf.Clamp(x + d, 0, Size - 1)];
                        temp[y * Size + x] = sum / (2 * radius + 1);
                    }
                for (int y = 0; y < Size; y++)
                    for (int x = 0; x < Size; x++) {
                        float sum = 0f;
                        for (int d = -radius; d <= radius; d++)
                            sum += temp[Mathf.Clamp(y + d, 0, Size - 1) * Size + x];
                        next[y * Size + x] = sum / (2 * radius + 1);
                    }
                current = next;
            }
            return current;
        }
        /// <summary>
        /// Rows are copied in reverse because canvas row 0 is the top while SetPixels fills a
        /// Texture2D from the bottom row.
        /// </summary>
        public Sprite ToSprite(string name) {
            var flipped = new Color[_pixels.Length];
            for (int y = 0; y < Size; y++)
                Array.Copy(_pixels, y * Size, flipped, (Size - 1 - y) * Size, Size);
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false) {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixels(flipped);
            // Builds no mipmaps and passes true to drop the CPU-side copy. After this call the
            // texture's pixels can no longer be read back or changed.
            tex.Apply(false, true);
            // The pivot is at the centre with 100 pixels per world unit. Because of
            // HideAndDontSave, neither the texture nor the sprite is unloaded with scenes, and
            // both are left for the caller to destroy.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, Size, Size),
                                       new Vector2(0.5f, 0.5f), 100f);
            sprite.name = name;
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
        /// <summary>
        /// Starts as transparent black. The first Over onto a pixel therefore returns the drawn
        /// colour unchanged, since the weight of the colour below is zero.
        /// </summary>
        readonly Color[] _pixels = new Color[Size * Size];
    }
    /// <summary>
    /// A read-only width by height image, stored row-major, for filtered sampling in 0..1
    /// coordinates.
    /// </summary>
    sealed class Pixels {
        public Pixels(int width, int height, Color[] colors) {
            _width = width;
            _height = height;
            _colors = colors;
            // The colour array is stored as given, not copied. Later changes to it by the caller
            // would show in Sample but not in MeanLuminance, which is computed only here.
            MeanLuminance = Mean(_colors);
        }
        public float MeanLuminance { get; }
        readonly int _width, _height;
        readonly Color[] _colors;
        /// <summary>
        /// Bilinear filtering with texel centres at half-integers, so u * width - 0.5 gives the
        /// position between texel centres. With width 4 and u = 0.5, fx is 1.5 and texels 1 and 2
        /// mix equally. Colours are interpolated premultiplied by alpha and divided back
        /// afterwards, so the colour of a transparent texel does not bleed into its neighbours.
        /// </summary>
        public Color Sample(float u, float v) {
            float fx = u * _width - 0.5f, fy = v * _height - 0.5f;
            int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0, ty = fy - y0;
            Vector4 sum = Texel(x0, y0) * ((1f - tx) * (1f - ty)) + Texel(x0 + 1, y0) * (tx * (1f - ty))
                        + Texel(x0, y0 + 1) * ((1f - tx) * ty) + Texel(x0 + 1, y0 + 1) * (tx * ty);
            return sum.w > 0f ? new Color(sum.x / sum.w, sum.y / sum.w, sum.z / sum.w, sum.w) : Color.clear;
        }
        Vector4 Texel(int x, int y) {
            // Texels outside the image count as transparent, which fades the image out over the
            // last half texel at each border.
            if (x < 0 || y < 0 || x >= _width || y >= _height) return Vector4.zero;
            Color c = _colors[y * _width + x];
            return new Vector4(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
        }
        /// <summary>
        /// Gives the alpha-weighted mean of the channel average, so transparent pixels count for
        /// nothing. One opaque white pixel and one half-alpha black pixel give 1 / 1.5 = 0.667. An
        /// empty or fully transparent image falls back to 0.45.
        /// </summary>
        static float Mean(Color[] colors) {
            float sum = 0f, weight = 0f;
            foreach (var c in colors) {
                sum += (c.r + c.g + c.b) / 3f * c.a;
                weight += c.a;
            }
            return weight > 0f ? sum / weight : 0.45f;
        }
    }
    static partial class GameArt {
        /// <summary>
        /// Returns a stored entry from Copies when there is one. Otherwise, when PreviewArt is set,
        /// it builds the image with FromPreview and stores it in Copies for later calls. With no
        /// PreviewArt, the FromGame result is returned without being stored here.
        /// </summary>
        internal static Pixels Get(string name) {
            Pixels copy;
            if (Copies.TryGetValue(name, out copy)) return copy;
            if (PreviewArt != null) return Copies[name] = FromPreview(name);
            return FromGame(name);
        }
        static Dictionary<string, Sprite> _sprites;
    }
}
