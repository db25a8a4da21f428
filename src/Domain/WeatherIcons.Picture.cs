using System.Linq;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    internal static partial class WeatherIcons
    {
        /// <summary>
        /// Allocates a fresh canvas on every call and fills it by kind; callers must handle a null
        /// result, since the default case returns null instead of an empty canvas.
        /// </summary>
        private static Canvas Picture(WeatherKind kind)
        {
            Canvas canvas = new Canvas();
            switch (kind)
            {
                case WeatherKind.Clear:
                    Sun(canvas, BoundsX, BoundsX, 1f);
                    break;
                case WeatherKind.Rain:
                    // The cloud is painted first so the rain art or the fallback drops land on top
                    // of it.
                    Cloud(canvas, BoundsX, 20f, new Color(0.86f, 0.89f, 0.94f));
                    Pixels wet = GameArt.Get("Wet");
                    // If the "Wet" art is missing, procedural drops are painted instead, so the
                    // icon never stops at a bare cloud.
                    if (wet != null) canvas.Draw(wet, 18f, 35f, 29f, 30f);
                    else Drops(canvas);
                    break;
                case WeatherKind.Thunderstorm:
                    Cloud(canvas, BoundsX, 20f, new Color(0.46f, 0.50f, 0.60f));
                    Pixels lightning = GameArt.Get("Lightning");
                    // Same pattern as rain: the "Lightning" art if present, otherwise a procedural
                    // bolt.
                    if (lightning != null) canvas.Draw(lightning, 20f, 24f, 30f, 38f);
                    else Bolt(canvas);
                    break;
                case WeatherKind.Mist:
                    MistPicture(canvas);
                    break;
                case WeatherKind.Sootfall:
                    SootfallPicture(canvas);
                    break;
                case WeatherKind.PolarDay:
                    // Reuses Sun with a y of 26 and a last argument of 0.78 instead of the Clear
                    // case's BoundsX and 1f, then paints the hill after it.
                    Sun(canvas, BoundsX, 26f, 0.78f);
                    SnowyHill(canvas);
                    break;
                case WeatherKind.PolarNight:
                    Pixels cold = GameArt.Get("Cold");
                    // The "Cold" art fills the whole Size by Size canvas as a backdrop, and the
                    // moon goes over it; without the art only the moon is painted.
                    if (cold != null) canvas.Draw(cold, 0f, 0f, Size, Size);
                    Moon(canvas);
                    break;
                case WeatherKind.GaleBreath:
                    GaleBreathPicture(canvas);
                    break;
                case WeatherKind.NoMist:
                    TrueSightPicture(canvas);
                    break;
                case WeatherKind.Aurora:
                    Pixels snow = GameArt.Get("Cold");
                    // Aurora uses the same "Cold" backdrop as PolarNight, under the bands.
                    if (snow != null) canvas.Draw(snow, 0f, 0f, Size, Size);
                    AuroraBands(canvas);
                    break;
                case WeatherKind.Crimson:
                    CrimsonPicture(canvas);
                    break;
                case WeatherKind.Ragnarok:
                    RagnarokPicture(canvas);
                    break;
                case WeatherKind.HoardBane:
                    HoardBanePicture(canvas);
                    break;
                case WeatherKind.FairWind:
                    FairWindPicture(canvas);
                    break;
                case WeatherKind.HushFelling:
                    HushFellingPicture(canvas);
                    break;
                case WeatherKind.DraughtFlush:
                    DraughtFlushPicture(canvas);
                    break;
                case WeatherKind.SoulTether:
                    SoulTetherPicture(canvas);
                    break;
                case WeatherKind.TundraShroud:
                    TundraShroudPicture(canvas);
                    break;
                case WeatherKind.CryptDelver:
                    CryptArch(canvas);
                    Glow(canvas, BoundsX, 40f, 22f, new Color(0.35f, 1f, 0.45f), 0.55f);
                    Pixels chest = GameArt.Get("chest_wood");
                    if (chest != null) canvas.Draw(chest, 12f, 18f, 40f, 40f);
                    else Glow(canvas, BoundsX, 44f, 14f, new Color(0.6f, 0.4f, 0.2f), 0.9f);
                    Pixels pile = GameArt.Get("treasure_pile");
                    if (pile != null) canvas.Draw(pile, 24f, 37f, 28f, 26f);
                    Sparkle(canvas, 52f, 44f, 4f, new Color(1f, 0.85f, 0.3f));
                    Sparkle(canvas, 15f, 52f, 3f, new Color(1f, 0.85f, 0.3f));
                    break;
                case WeatherKind.Verdant:
                    Glow(canvas, BoundsX, 36f, 30f, new Color(0.4f, 1f, 0.4f), 0.6f);
                    Pixels sapling = GameArt.Get("kaleseedling");
                    // The seedling art nearly fills the canvas (56 by 66 from y 0), so the
                    // sparkles are painted after it to stay visible.
                    if (sapling != null) canvas.Draw(sapling, 4f, 0f, 56f, 66f);
                    Sparkle(canvas, 14f, 16f, 4.5f);
                    Sparkle(canvas, 50f, 12f, 3.5f);
                    Sparkle(canvas, 48f, 40f, 4f);
                    break;
                case WeatherKind.Packward:
                    PackwardPicture(canvas);
                    break;
                case WeatherKind.Carrion:
                    CarrionPicture(canvas);
                    break;
                case WeatherKind.VatBoil:
                    VatBoilPicture(canvas);
                    break;
                case WeatherKind.PitchBellows:
                    PitchBellowsPicture(canvas);
                    break;
                case WeatherKind.Kindred:
                    KindredPicture(canvas);
                    break;
                case WeatherKind.HarrowSpur:
                    HarrowSpurPicture(canvas);
                    break;
                case WeatherKind.AmberMend:
                    AmberMendPicture(canvas);
                    break;
                case WeatherKind.AbyssalSurge:
                    AbyssalSurgePicture(canvas);
                    break;
                case WeatherKind.GlacialSatiety:
                    GlacialSatietyPicture(canvas);
                    break;
                case WeatherKind.VeinShatter:
                    VeinShatterPicture(canvas);
                    break;
                case WeatherKind.CarapaceTemper:
                    CarapaceTemperPicture(canvas);
                    break;
                case WeatherKind.GraveBind:
                    GraveBindPicture(canvas);
                    break;
                case WeatherKind.FortunesBoon:
                    FortunesBoonPicture(canvas);
                    break;
                case WeatherKind.Luminary:
                    LuminaryPicture(canvas);
                    break;
                case WeatherKind.AbyssalDraw:
                    AbyssalDrawPicture(canvas);
                    break;
                case WeatherKind.SovereignWard:
                    SovereignWardPicture(canvas);
                    break;
                case WeatherKind.HearthHaul:
                    HearthHaulPicture(canvas);
                    break;
                case WeatherKind.AetherClear:
                    AetherClearPicture(canvas);
                    break;
                case WeatherKind.Skal:
                    SkalPicture(canvas);
                    break;
                case WeatherKind.SkyCall:
                    SkyCallPicture(canvas);
                    break;
                case WeatherKind.AnvilSpark:
                    AnvilSparkPicture(canvas);
                    break;
                case WeatherKind.Eldhrimnir:
                    EldhrimnirPicture(canvas);
                    break;
                case WeatherKind.RallyHorn:
                    RallyHornPicture(canvas);
                    break;
                case WeatherKind.Grounding:
                    GroundingPicture(canvas);
                    break;
                case WeatherKind.Sanctuary:
                    SanctuaryPicture(canvas);
                    break;
                case WeatherKind.Reset:
                    EquilibriumPicture(canvas);
                    break;
                case WeatherKind.SunFall:
                    SunFallPicture(canvas);
                    break;
                case WeatherKind.NaturesRebound:
                    NaturesReboundPicture(canvas);
                    break;
                case WeatherKind.Unmaking:
                    UnmakingPicture(canvas);
                    break;
                case WeatherKind.ElderSprout:
                    ElderSproutPicture(canvas);
                    break;
                case WeatherKind.PlumeWard:
                    PlumeWardPicture(canvas);
                    break;
                case WeatherKind.SentrySight:
                    SentrySightPicture(canvas);
                    break;
                case WeatherKind.TaprootSurge:
                    TaprootSurgePicture(canvas);
                    break;
                case WeatherKind.MantleAnchor:
                    PitchSealPicture(canvas);
                    break;
                case WeatherKind.PrimalHearth:
                    PrimalHearthPicture(canvas);
                    break;
                case WeatherKind.HearthKindle:
                    HearthKindlePicture(canvas);
                    break;
                case WeatherKind.ScaldDrift:
                    ScaldDriftPicture(canvas);
                    break;
                case WeatherKind.TetherLock:
                    TetherLockPicture(canvas);
                    break;
                case WeatherKind.StriderGirth:
                    StriderGirthPicture(canvas);
                    break;
                case WeatherKind.SecondKindle:
                    SecondKindlePicture(canvas);
                    break;
                case WeatherKind.MorgenPouch:
                    MorgenPouchPicture(canvas);
                    break;
                case WeatherKind.TendrilDraw:
                    TendrilDrawPicture(canvas);
                    break;
                default:
                    return null;
            }
            // Reached by every listed case; only the default case returns early.
            return canvas;
        }

        // Abyssal Surge — a serpent rising from the sea.
        private static void AbyssalSurgePicture(Canvas canvas)
        {
            // Backdrop, glow, serpent, eye, then the sea, so the sea's body covers the serpent's
            // lower coils.
            Pixels base_ = GameArt.Get("Cold");
            if (base_ != null) canvas.Draw(base_, 0f, 0f, Size, Size);
            Glow(canvas, 34f, 24f, 28f, new Color(0.3f, 0.75f, 0.8f), 0.3f);
            Shape(canvas, SerpentShape, (x, y, depth) =>
            {
                // Shading by depth and height: depth 0 gives 0.55 and depth 2.5 or more gives 1,
                // while y at BoundsRy gives 1.2 and 36 below it gives 0.75. At depth 2.5 and y =
                // BoundsRy the product is 1.2, and green becomes 0.60.
                float lit = Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(depth / 2.5f)) *
                            Mathf.Lerp(1.2f, 0.75f, Mathf.Clamp01((y - BoundsRy) / 36f));
                return new Color(0.16f * lit, 0.50f * lit, 0.44f * lit);
            }, 0.6f);
            canvas.Paint((x, y) =>
            {
                // Eye at (20.5, 14) with radius 1.2. Its halo alpha falls as a square from 0.8 at
                // the edge to zero 3.5 pixels outside, and the bright core only shows inside the
                // circle.
                float d = Circle(x, y, 20.5f, 14f, 1.2f);
                float a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(d, 0f) / 3.5f), 2f) * 0.8f;
                return Canvas.Over(new Color(1f, 0.8f, 0.2f, a),
                    new Color(1f, 0.95f, 0.6f, Mathf.Clamp01(0.5f - d)));
            });
            Sea(canvas);
            canvas.FadeEdges(4f, top: false, BoundsRy);
        }

        private static float SerpentShape(float x, float y)
        {
            // The body is three capsules chained through shared end points, (9,48) to (9,34) to
            // (12,25) to (17,18). The radii shrink from 4 to 3.3, so the neck tapers toward the
            // head.
            float body = Mathf.Min(Capsule(x, y, 9f, 48f, 9f, 34f, 4f),
                         Mathf.Min(Capsule(x, y, 9f, 34f, 12f, 25f, 3.6f),
                                   Capsule(x, y, 12f, 25f, 17f, 18f, 3.3f)));
            // Subtracting 0.8 moves the head polygon's zero edge outward, fattening it slightly.
            float head = Polygon(x, y, SerpentHead) - 0.8f;
            // The arch is four capsules through (26,48), (28.5,35), (35,29), (41.5,34) and
            // (44,48), which rises and dips back to the waterline.
            float arm = Mathf.Min(Mathf.Min(Capsule(x, y, 26f, 48f, 28.5f, 35f, 4f),
                                            Capsule(x, y, 28.5f, 35f, 35f, 29f, 4f)),
                                  Mathf.Min(Capsule(x, y, 35f, 29f, 41.5f, 34f, 4f),
                                            Capsule(x, y, 41.5f, 34f, 44f, 48f, 4f)));
            // The spikes start at float.MaxValue so an empty SerpentSpikes adds nothing to the
            // union.
            float spikes = float.MaxValue;
            foreach (Vector2[] triangle in SerpentSpikes)
                spikes = Mathf.Min(spikes, Polygon(x, y, triangle));
            float filament = Mathf.Min(Capsule(x, y, 50f, 48f, 53f, 41f, 2.8f),
                                       Capsule(x, y, 53f, 41f, 57f, 37f, 2f));
            // Mathf.Min of every part unions them into one shape for Shape to fill.
            return Mathf.Min(Mathf.Min(Mathf.Min(body, head), Mathf.Min(arm, spikes)),
                             Mathf.Min(filament, Polygon(x, y, SerpentFin)));
        }

        private static void Sea(Canvas canvas)
        {
            canvas.Paint((x, y) =>
            {
                // d is how far below a wavy waterline the pixel lies; the line is 43 plus a sine
                // of amplitude 1.3 with a period of 4.5 times 2π pixels.
                float d = y - (43f + Mathf.Sin(x / 4.5f) * 1.3f);
                // Pixels more than 1.5 above the waterline get no sea and skip the colour work.
                if (d < -1.5f) return Color.clear;
                // The water darkens over the 20 pixels below the line. At d = 10, t is 0.5 and
                // blue is 0.44.
                float t = Mathf.Clamp01(d / 20f);
                Color body = new Color(Mathf.Lerp(0.10f, 0.03f, t), Mathf.Lerp(0.36f, 0.12f, t),
                                       Mathf.Lerp(0.58f, 0.30f, t), Mathf.Clamp01(d + 0.5f) * 0.92f);
                // The body's alpha rises from 0 at d = -0.5 to 0.92 at d = 0.5. A pale line of
                // alpha 0.9 sits within 0.2 of the waterline and fades out 1.2 away from it.
                return Canvas.Over(body, new Color(0.85f, 0.96f, 1f, Mathf.Clamp01(1.2f - Mathf.Abs(d)) * 0.9f));
            });
            (float fx, float fy, float s)[] foam =
            {
                (16f, 51f, 1f), (25f, 54.5f, 0.9f), (34f, 50.5f, 1f), (43f, 55f, 0.9f),
                (30f, 59.5f, 0.8f), (20f, 59f, 0.75f), (40f, 61f, 0.75f), (51f, 51.5f, 0.9f),
            };
            // Eight foam marks are painted in separate passes. Each foreach iteration has its own
            // fx, fy and s, so every lambda keeps its own mark.
            foreach ((float fx, float fy, float s) in foam)
                canvas.Paint((x, y) =>
                {
                    // The ellipse is normalized by radii 2.6s and 1.1s. The normalized length
                    // minus 1, scaled back by 1.1s, gives a ring-like distance for a thin foam
                    // stroke.
                    float ex = (x - fx) / (2.6f * s), ey = (y - fy) / (1.1f * s);
                    float stroke = (Mathf.Sqrt(ex * ex + ey * ey) - 1f) * 1.1f * s;
                    // A small triangle trailing left of each ellipse, from fx - 2.2s back to fx -
                    // 4.4s, is unioned with the stroke.
                    float mane = Polygon(x, y, new[] {
                        new Vector2(fx - 2.2f * s, fy), new Vector2(fx - 4.4f * s, fy - 1.6f * s),
                        new Vector2(fx - 4.4f * s, fy + 1.6f * s) });
                    return new Color(0.62f, 0.9f, 1f, Mathf.Clamp01(0.5f - Mathf.Min(stroke, mane)) * 0.85f);
                });
        }

        // Carrion — rotten meat, rising fumes and hoofprints around it.
        private static void CarrionPicture(Canvas canvas)
        {
            // One colour drives the glow, the dashed ring and the fumes, so changing it recolours
            // all three.
            Color greenBloom = new Color(0.55f, 1f, 0.3f);
            Glow(canvas, BoundsX, 34f, 20f, greenBloom, 0.4f);
            canvas.Paint((x, y) =>
            {
                // cloud is the angle around (BoundsX, 34) split into 16 equal steps, folded to 0
                // to 0.5. Clamp01(cloud * 8 - 1) is zero below 0.125 and full from 0.25, which
                // cuts the ring core into 16 dashes.
                float cloud = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(y - 34f, x - BoundsX) / (2f * Mathf.PI) * 16f, 1f) - 0.5f);
                // Abs of the circle distance minus 0.9 gives a ring about 1.8 pixels wide at
                // radius 11. The halo on the next line is not dashed; only the core is.
                float d = Mathf.Abs(Circle(x, y, BoundsX, 34f, 11f)) - 0.9f;
                float a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(d, 0f) / 4f), 2f) * 0.5f;
                return Canvas.Over(new Color(greenBloom.r, greenBloom.g, greenBloom.b, a),
                    new Color(0.8f, 1f, 0.6f, Mathf.Clamp01(0.5f - d) * Mathf.Clamp01(cloud * 8f - 1f)));
            });
            Pixels meat = GameArt.Get("meat_rotten");
            if (meat != null) canvas.Draw(meat, 16f, 18f, BoundsX, BoundsX);
            // Three fumes rise between y 3 and 26. Adding sx to the sine's phase keeps the three
            // from waving in step.
            foreach (float sx in new[] { 26f, BoundsX, 38f })
                canvas.Paint((x, y) =>
                {
                    if (y > 26f || y < 3f) return Color.clear;
                    float arm = sx + Mathf.Sin(y / 3f + sx) * 1.8f;
                    // The fumes fade in over 8 pixels above y 3 and fade out over 4 pixels below y
                    // 26. The strand is full within 0.3 of its centre and gone beyond 1.3.
                    float fade = Mathf.Clamp01((y - 3f) / 8f) * Mathf.Clamp01((26f - y) / 4f);
                    return new Color(greenBloom.r, greenBloom.g, greenBloom.b,
                                     Mathf.Clamp01(1.3f - Mathf.Abs(x - arm)) * fade * 0.9f);
                });
            // Three print trails; degrees holds the direction converted to radians. Each trail has
            // an inner print and a fainter, smaller outer one, pushed 2 pixels to opposite sides
            // of the line.
            foreach (float direction in new[] { -150f, -30f, 90f })
            {
                float degrees = direction * Mathf.Deg2Rad;
                for (int layer = 0; layer < 2; layer++)
                {
                    float radius = 20.5f + layer * 8.5f;
                    float side = layer == 0 ? 2f : -2f;
                    // The centre is the radius along the direction plus side along its
                    // perpendicular (-sin, cos). For direction 90 and layer 0: cx = BoundsX - 2
                    // and cy = 34 + 20.5 = 54.5. For layer 1: cx = BoundsX + 2 and cy = 63.
                    float cx = BoundsX + Mathf.Cos(degrees) * radius - Mathf.Sin(degrees) * side;
                    float cy = 34f + Mathf.Sin(degrees) * radius + Mathf.Cos(degrees) * side;
                    float alpha = layer == 0 ? 1f : 0.6f, scale = layer == 0 ? 1.5f : 1.3f;
                    canvas.Paint((x, y) =>
                        new Color(0.75f, 1f, 0.6f, Mathf.Clamp01(0.5f - Hoof(x, y, cx, cy, direction + 180f, scale)) * alpha));
                }
            }
        }

        private static float Hoof(float x, float y, float cx, float cy, float degrees, float scale)
        {
            // The pixel is mapped through Unturn into the print's own frame, then divided by scale
            // so the shape below can be written in small fixed units.
            Vector2 point = Unturn(x, y, cx, cy, degrees);
            float px = (point.x - cx) / scale, py = (point.y - cy) / scale;
            // Two capsules mirrored about py = 0 form the split hoof, and two small circles at px
            // -3.6 add the rear pads.
            float slot = Mathf.Min(Capsule(px, py, -1.2f, -1.25f, 1.8f, -0.75f, 0.95f),
                                   Capsule(px, py, -1.2f, 1.25f, 1.8f, 0.75f, 0.95f));
            float pads = Mathf.Min(Circle(px, py, -3.6f, -1.9f, 0.6f), Circle(px, py, -3.6f, 1.9f, 0.6f));
            // Multiplying by scale returns the distance in canvas pixels, so the 0.5 edge
            // softening stays about one pixel wide at any print size.
            return Mathf.Min(slot, pads) * scale;
        }

        /// <summary>
        /// The rock's top face edge is piecewise linear. It is 46 at x ≤ 6, falls to 38 at x = 30
        /// and rises to 44 at x ≥ 54. For x = 18, t is 0.5 and the edge is 42.
        /// </summary>
        private static float VeinFaceEdge(float x)
        {
            return x < 30f
                ? Mathf.Lerp(46f, 38f, Mathf.Clamp01((x - 6f) / 24f))
                : Mathf.Lerp(38f, 44f, Mathf.Clamp01((x - 30f) / 24f));
        }

        /// <summary>
        /// Reads the crack's x at a given y by interpolating VeinCrack. It walks the points in
        /// order, expecting y to rise along the array. A y above the first point clamps to the
        /// first x, and a y past the last point clamps to the last x.
        /// </summary>
        private static float VeinCrackX(float y)
        {
            for (int i = 1; i < VeinCrack.Length; i++)
            {
                if (y <= VeinCrack[i].y || i == VeinCrack.Length - 1)
                {
                    Vector2 from = VeinCrack[i - 1], to = VeinCrack[i];
                    return Mathf.Lerp(from.x, to.x, Mathf.Clamp01((y - from.y) / (to.y - from.y)));
                }
            }
            // Reached only when VeinCrack has fewer than two points.
            return VeinCrack[0].x;
        }

        // Vein Shatter — ore rock split open along a glowing crack.
        private static void VeinShatterPicture(Canvas canvas)
        {
            Color ore = new Color(1f, 0.68f, 0.20f), hot = new Color(1f, 0.92f, 0.62f);
            Glow(canvas, 29f, 34f, 30f, ore, 0.5f);
            // The rock is drawn twice, once per side of the crack. Each half moves 1.3 pixels
            // outward, which opens a gap where the crack glow is painted later.
            foreach (int side in new[] { -1, 1 })
            {
                float shift = side * 1.3f;
                // Mathf.Max intersects the rock polygon with a half-plane bounded 0.9 from the
                // crack. Side -1 keeps x - shift ≤ crackX - 0.9 and side 1 keeps x - shift ≥
                // crackX + 0.9; the final -0.5 slightly fattens the piece.
                Shape(canvas, (x, y) => Mathf.Max(Polygon(x - shift, y, VeinRock),
                        side * (VeinCrackX(y) - (x - shift)) + 0.9f) - 0.5f,
                    (x, y, depth) =>
                    {
                        // g is positive above the face edge. There v is 0.66 at the edge and 0.54
                        // eight pixels up; below the edge it falls from 0.46 to 0.30 over 18
                        // pixels.
                        float g = VeinFaceEdge(x - shift) - y;
                        float v = g > 0f ? Mathf.Lerp(0.66f, 0.54f, Mathf.Clamp01(g / 8f))
                                         : Mathf.Lerp(0.46f, 0.30f, Mathf.Clamp01(-g / 18f));
                        // The right half is 12% darker, and shallow depth darkens by up to 20%. A
                        // 0.10 highlight sits within 1.2 pixels of the face edge.
                        v *= side < 0 ? 1f : 0.88f;
                        v *= 0.8f + 0.2f * Mathf.Clamp01(depth / 2f);
                        v += Mathf.Clamp01(1f - Mathf.Abs(g) / 1.2f) * 0.10f;
                        // Rock within 6 pixels of the crack is tinted toward orange, at most 0.45
                        // at the crack itself.
                        float lode = Mathf.Clamp01(1f - Mathf.Abs(x - shift - VeinCrackX(y)) / 6f) * 0.45f;
                        return Color.Lerp(new Color(v * 1.02f, v, v * 0.94f), new Color(1f, 0.6f, 0.2f), lode);
                    }, 0.6f);
                // Each lode belongs to the half its first point lies on, and it gets the same
                // shift so it moves with that half.
                foreach (Vector2[] lode in VeinLodes)
                    if ((lode[0].x < VeinCrackX(lode[0].y) ? -1 : 1) == side)
                        GlowLine(canvas, (x, y) => Polyline(x - shift, y, lode, 0.6f), ore, new Color(1f, 0.78f, 0.35f), 2.5f, 0.45f);
            }
            // The crack glow uses unshifted coordinates so it stays centred in the gap between the
            // halves.
            GlowLine(canvas, (x, y) => Polyline(x, y, VeinCrack, 0.8f), ore, hot, 5f, 0.9f);
            foreach ((float x, float y, float r) in new[] { (17f, 22f, 2.4f), (37f, 16f, 1.8f), (10f, 30f, 1.5f), (22f, 13f, 1.4f) })
                canvas.Paint((px, py) =>
                {
                    // Each spark is a diamond built from the L1 distance. At 0.8 scale its tip
                    // reaches 1.25r from the centre, and its halo fades out 3 pixels beyond.
                    float spark = (Mathf.Abs(px - x) + Mathf.Abs(py - y)) * 0.8f - r;
                    float glow = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(spark, 0f) / 3f), 2f) * 0.6f;
                    // s shades the diamond toward lighter colours on the side of smaller x and y.
                    float s = Mathf.Clamp01((y - py + x - px) / (r * 1.5f) + 0.5f);
                    return Canvas.Over(new Color(ore.r, ore.g, ore.b, glow),
                        new Color(Mathf.Lerp(0.85f, 1f, s), Mathf.Lerp(0.55f, 0.9f, s),
                                  Mathf.Lerp(0.15f, 0.55f, s), Mathf.Clamp01(0.5f - spark)));
                });
            Pixels pickaxe = GameArt.Get("pickaxe_bronze");
            if (pickaxe != null)
                canvas.Draw(pickaxe, 70f, -4f, -56f, 56f, new Color(1.25f, 1.18f, 1.10f), -22f);
            Sparkle(canvas, 29f, 27f, 5f, ore);
            Sparkle(canvas, 50f, 28f, 3f, ore);
            Sparkle(canvas, 7f, 21f, 2.5f, ore);
        }

        // Carapace Temper — an anvil with a glowing blade and embers.
        private static void CarapaceTemperPicture(Canvas canvas)
        {
            // Glow, then the anvil, then the blade and its pattern, then embers and sparkles, in
            // painting order.
            Glow(canvas, BoundsX, 28f, 30f, new Color(1f, 0.7f, 0.25f), 0.5f);
            Shape(canvas, (x, y) => Polygon(x, y, Anvil) - 0.5f, (x, y, depth) =>
            {
                // hot is full at y ≤ 34.5 and gone by y = 37, which brightens the top band of the
                // anvil by up to 0.35.
                float hot = Mathf.Clamp01(1f - (y - 34.5f) / 2.5f);
                // Grey falls from 0.55 at y 35 to 0.32 at y 59. The blue channel is raised 8% for
                // a cool steel tone.
                float v = Mathf.Lerp(0.55f, 0.32f, Mathf.Clamp01((y - 35f) / 24f)) *
                          (0.8f + 0.2f * Mathf.Clamp01(depth / 2f)) + hot * 0.35f;
                return new Color(v * 0.95f, v, v * 1.08f);
            }, 0.6f);
            Pixels blade = GameArt.Get("SwordIron");
            // The extra glow, the three blade layers and the hatch pattern are all painted only
            // when the blade art exists.
            if (blade != null)
            {
                Glow(canvas, BoundsX, 33f, 26f, new Color(1f, 0.6f, 0.15f), 0.5f);
                // The three passes shrink by 8 while the offset grows by 4, so each layer stays
                // centred at (32, 34): -2 + 68/2, 2 + 60/2 and 6 + 52/2 all give 32. The tints go
                // from a translucent orange halo to a pale core.
                canvas.Draw(blade, -2f, 0f, 68f, 68f, new Color(1f, 0.55f, 0.1f, 0.8f), BoundsY);
                canvas.Draw(blade, 2f, 4f, 60f, 60f, new Color(1f, 0.85f, 0.45f), BoundsY);
                canvas.Draw(blade, 6f, 8f, 52f, 52f, new Color(1f, 0.92f, 0.8f), BoundsY);
                canvas.Paint((x, y) =>
                {
                    // d is 1 minus the normalized distance in an ellipse with radii 27 and 4.5
                    // around (BoundsX, 33.5), tripled. The hatching reaches full strength one
                    // third of the way in and stops at the rim.
                    float d = Mathf.Clamp01((1f - Mathf.Sqrt((x - BoundsX) * (x - BoundsX) / 27f / 27f + (y - 33.5f) * (y - 33.5f) / 4.5f / 4.5f)) * 3f);
                    if (d <= 0f) return Color.clear;
                    float lines = 0f;
                    for (int i = 0; i < 3; i++)
                    {
                        // Three line families at 30, 90 and 150 degrees with a 4-pixel spacing.
                        // The distance to the nearest line, times 4, is in pixels, and the alpha
                        // is 0.75 on a line, reaching zero 0.75 pixels away.
                        float degrees = i * Mathf.PI / 3f + Mathf.PI / 6f;
                        float count = (x * Mathf.Cos(degrees) + y * Mathf.Sin(degrees)) / 4f;
                        lines = Mathf.Max(lines, Mathf.Clamp01(0.5f - (Mathf.Abs(count - Mathf.Round(count)) * 4f - 0.25f)));
                    }
                    return new Color(1f, 0.6f, 0.15f, d * lines * 0.5f);
                });
            }
            // Four embers, each a 0.8 core with a halo reaching 2.5 pixels out.
            foreach ((float x, float y) in new[] { (22f, 27f), (40f, 24f), (30f, 21f), (46f, 28f) })
                canvas.Paint((px, py) =>
                {
                    float d = Circle(px, py, x, y, 0.8f);
                    float a = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(d, 0f) / 2.5f), 2f) * 0.7f;
                    return Canvas.Over(new Color(1f, 0.55f, 0.15f, a), new Color(1f, 0.9f, 0.6f, Mathf.Clamp01(0.5f - d)));
                });
            Sparkle(canvas, 50f, 15f, 4f, new Color(1f, 0.75f, 0.3f));
            Sparkle(canvas, 13f, 18f, 3f, new Color(1f, 0.75f, 0.3f));
            Sparkle(canvas, 56f, 30f, 2.5f, new Color(1f, 0.75f, 0.3f));
        }

        // Packward — a ringed flame with paw prints leading outward.
        private static void PackwardPicture(Canvas canvas)
        {
            Color blue = new Color(0.50f, 0.78f, 1f);
            Glow(canvas, BoundsX, BoundsX, 20f, blue, 0.45f);
            // Twelve tick marks spaced 30 degrees apart. Each Vector4 holds one segment's two end
            // points, from radius 11.5 to 13.5, for Strokes.
            Vector4[] ticks = new Vector4[12];
            for (int i = 0; i < ticks.Length; i++)
            {
                float t = i * Mathf.PI / 6f, cos = Mathf.Cos(t), sin = Mathf.Sin(t);
                ticks[i] = new Vector4(BoundsX + cos * 11.5f, BoundsX + sin * 11.5f,
                                       BoundsX + cos * 13.5f, BoundsX + sin * 13.5f);
            }
            // A 9-radius ring about 1.8 wide is unioned with the ticks, so one GlowLine pass
            // lights both.
            GlowLine(canvas, (x, y) => Mathf.Min(Mathf.Abs(Circle(x, y, BoundsX, BoundsX, 9f)) - 0.9f,
                                                  Strokes(x, y, 0.7f, ticks)), blue, new Color(0.85f, 0.95f, 1f), 4f, 0.7f);
            Flame(canvas, BoundsX, 37f, 7f, 11f);
            foreach (float direction in new[] { -135f, -45f, 90f })
            {
                float degrees = direction * Mathf.Deg2Rad;
                // Same layout as the hoof trails, but with radii 20 and 29, sides -2.2 and +2.2 in
                // the opposite order, and the paw kept at the direction's own angle.
                for (int layer = 0; layer < 2; layer++)
                {
                    float radius = 20f + layer * 9f;
                    float side = layer == 0 ? -2.2f : 2.2f;
                    float cx = BoundsX + Mathf.Cos(degrees) * radius - Mathf.Sin(degrees) * side;
                    float cy = BoundsX + Mathf.Sin(degrees) * radius + Mathf.Cos(degrees) * side;
                    float alpha = layer == 0 ? 1f : 0.6f, scale = layer == 0 ? 1.5f : 1.3f;
                    canvas.Paint((x, y) =>
                        new Color(0.75f, 0.9f, 1f, Mathf.Clamp01(0.5f - Paw(x, y, cx, cy, direction, scale)) * alpha));
                }
            }
        }

        /// <summary>
        /// Like Hoof, this maps into the print's frame, works in units divided by scale and
        /// multiplies back to pixels.
        /// </summary>
        private static float Paw(float x, float y, float cx, float cy, float degrees, float scale)
        {
            Vector2 point = Unturn(x, y, cx, cy, degrees);
            float px = (point.x - cx) / scale, py = (point.y - cy) / scale;
            // Scaling px by 1.2 narrows the palm along the print's axis. Its centre falls at px
            // -0.75 in local units.
            float palm = Circle(px * 1.2f, py, -0.9f, 0f, 2.2f);
            // Four toe circles mirrored about py = 0, two inner ones at px 3.9 and two outer ones
            // at px 2.7.
            float toes = Mathf.Min(Mathf.Min(Circle(px, py, 2.7f, -2.6f, 0.95f), Circle(px, py, 3.9f, -0.95f, 1f)),
                                   Mathf.Min(Circle(px, py, 3.9f, 0.95f, 1f), Circle(px, py, 2.7f, 2.6f, 0.95f)));
            return Mathf.Min(palm, toes) * scale;
        }
    }
}
