/*
 * Draws in-world visuals for active weather fields. On each Update call, Run checks every kind in
 * Kinds to see whether its field is near enough to show. It builds or reuses a root holding a
 * point light and a particle mote system, and merges field centres into ground rings drawn either
 * as a copied ward dash projector or as a fallback LineRenderer. Alongside this, UpdateHaulers
 * hangs feather motes over encumbered players during Hearth Haul, and UpdateRester lobs embers
 * from a fire to the resting local player during Hearth Kindle, while Burst and RestedPuff spawn
 * short, self-destroying puffs capped per kind. All state lives in static collections:
 * ClearSession destroys every created object and forgets the prefab lookups, while mote textures
 * painted per shape by Pixel stay cached with their materials across sessions.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // A cast weather is an abstract circle of numbers, and abstract numbers never told anyone
    // where they land. So every active weather draws its radius on the ground and floats a small
    // light over its centre, using the game's own ward ring and forge sparks where it can.
    // Built with code and touched only while it shows.
    internal static class DomainVisuals
    {
        /// <summary>
        /// Key under which PatchGuard tracks this feature. Update and Burst both check it before
        /// doing anything, and a failure inside Update is reported under it.
        /// </summary>
        private const string Feature = "Domain effects";

        // Only while the weather could plausibly be its concern.
        private const float ShowBeyond = 100f;

        // How far the fallback ring floats over the ground.
        private const float Lift = 0.3f;

        // Height of each weather's light over its centre.
        private const float GlowHeight = 1.3f;

        /// <summary>
        /// Field colour per kind, used for the glow, the field motes and player motes. Get and
        /// PlayerMotes index it directly, so any kind in Kinds or passed to PlayerMotes needs an
        /// entry here; RiteColor is the only reader with a white fallback. PlumeWard and
        /// MorgenPouch have colours and shapes but are not in Kinds, so Run never gives them a
        /// field.
        /// </summary>
        private static readonly Dictionary<WeatherKind, Color> Colors = new Dictionary<WeatherKind, Color>
        {
            [WeatherKind.Packward] = new Color(0.4f, 0.65f, 1f),
            [WeatherKind.Carrion] = new Color(0.6f, 0.9f, 0.2f),
            [WeatherKind.Verdant] = new Color(0.3f, 1f, 0.45f),
            [WeatherKind.VatBoil] = new Color(0.95f, 0.85f, 0.25f),
            [WeatherKind.PitchBellows] = new Color(1f, 0.38f, 0.12f),
            [WeatherKind.Kindred] = new Color(1f, 0.45f, 0.62f),
            [WeatherKind.HarrowSpur] = new Color(0.55f, 0.95f, 0.85f),
            [WeatherKind.AmberMend] = new Color(1f, 0.58f, 0.15f),
            [WeatherKind.SovereignWard] = new Color(1f, 0.88f, 0.5f),
            [WeatherKind.HearthHaul] = new Color(0.9f, 0.68f, 0.45f),
            [WeatherKind.AetherClear] = new Color(0.6f, 0.92f, 1f),
            [WeatherKind.ElderSprout] = new Color(0.78f, 0.95f, 0.55f),
            [WeatherKind.PlumeWard] = new Color(0.92f, 0.95f, 1f),
            [WeatherKind.SentrySight] = new Color(0.66f, 0.76f, 0.9f),
            [WeatherKind.TaprootSurge] = new Color(0.5f, 0.95f, 0.6f),
            [WeatherKind.MantleAnchor] = new Color(0.55f, 0.36f, 0.17f),
            [WeatherKind.PrimalHearth] = new Color(0.82f, 0.45f, 1f),
            [WeatherKind.HearthKindle] = new Color(1f, 0.86f, 0.6f),
            [WeatherKind.MorgenPouch] = new Color(0.78f, 0.62f, 1f)
        };

        // Shapes that override a kind's usual one for its field's motes.
        private static readonly Dictionary<WeatherKind, Shape> ObliteratorShapes = new Dictionary<WeatherKind, Shape>
        {
            [WeatherKind.HearthKindle] = Shape.Moon
        };

        // Every Rite falls as itself: paws, feathers, wisps and so on.
        private static readonly Dictionary<WeatherKind, Shape> Shapes = new Dictionary<WeatherKind, Shape>
        {
            [WeatherKind.Packward] = Shape.Paw,
            [WeatherKind.Carrion] = Shape.Fly,
            [WeatherKind.Verdant] = Shape.Leaf,
            [WeatherKind.VatBoil] = Shape.Bubble,
            [WeatherKind.PitchBellows] = Shape.Ember,
            [WeatherKind.Kindred] = Shape.Heart,
            [WeatherKind.HarrowSpur] = Shape.Ghost,
            [WeatherKind.AmberMend] = Shape.Amber,
            [WeatherKind.SovereignWard] = Shape.Star,
            [WeatherKind.HearthHaul] = Shape.Feather,
            [WeatherKind.AetherClear] = Shape.Wisp,
            [WeatherKind.ElderSprout] = Shape.Sprout,
            [WeatherKind.PlumeWard] = Shape.Down,
            [WeatherKind.SentrySight] = Shape.Bolt,
            [WeatherKind.TaprootSurge] = Shape.Drop,
            [WeatherKind.MantleAnchor] = Shape.Tar,
            [WeatherKind.PrimalHearth] = Shape.Flame,
            [WeatherKind.HearthKindle] = Shape.Rested,
            [WeatherKind.MorgenPouch] = Shape.Wisp
        };

        // The kinds that draw a field, in the order their lights are spaced round the centre.
        private static readonly WeatherKind[] Kinds =
        {
            WeatherKind.Packward, WeatherKind.Carrion, WeatherKind.Verdant, WeatherKind.VatBoil,
            WeatherKind.PitchBellows, WeatherKind.Kindred, WeatherKind.HarrowSpur,
            WeatherKind.AmberMend, WeatherKind.SovereignWard, WeatherKind.HearthHaul, WeatherKind.AetherClear,
            WeatherKind.ElderSprout, WeatherKind.SentrySight, WeatherKind.TaprootSurge,
            WeatherKind.MantleAnchor, WeatherKind.PrimalHearth,
            WeatherKind.HearthKindle
        };

        /// <summary>
        /// Everything created for one showing field. The light and the mote system are children of
        /// Root, so destroying Root removes all of it. At is the centre the root was last placed
        /// at, compared each frame so the root is only moved when the weather's position changes.
        /// </summary>
        private sealed class Shown
        {
            public GameObject Root;
            public Light Light;
            public ParticleSystem Motes;
            public Vector3 At;

            // When this weather next sends sparks up out of the flame.
            public float NextSparks;
        }

        /// <summary>
        /// Live field visuals keyed by kind. An entry whose Root has been destroyed is rebuilt by
        /// Get rather than reused.
        /// </summary>
        private static readonly Dictionary<WeatherKind, Shown> Showing = new Dictionary<WeatherKind, Shown>();
        /// <summary>
        /// Per-frame visibility flags, parallel to Kinds by index: the first loop in Run fills them
        /// and the second reads them to show or hide each kind.
        /// </summary>
        private static readonly bool[] Wanted = new bool[Kinds.Length];
        /// <summary>
        /// Scratch buffer for Ring's positions, sized to EdgePoints, so a ring drawn with it must
        /// use no more points than that.
        /// </summary>
        private static readonly Vector3[] Points = new Vector3[EdgePoints];
        /// <summary>
        /// Shared fallback ring material, built lazily by Material() and not reset by ClearSession.
        /// </summary>
        private static Material _material;

        // A weather field is a few metres across and the player carrying the Rite will be standing
        // inside it, not on its exact point, so "the same spot" is generous.
        private const float SameSpot = 1f;

        // Copied from the game's own ward marker, dashes and all, the speckled ring
        // it lays under a guard stone or a crafting station.
        private static CircleProjector _wardMarker;
        /// <summary>
        /// Set only once the ward lookup has really run with a prefab scene present, so a failed
        /// lookup is not repeated every frame; ClearSession resets it with _wardMarker.
        /// </summary>
        private static bool _wardLooked;

        // The forge's spark effect, looked up once.
        private static GameObject _sparks;
        /// <summary>
        /// Same latch as _wardLooked, for SparksPrefab; a null result stays cached until
        /// ClearSession resets both fields.
        /// </summary>
        private static bool _sparksLooked;

        // The last ring the player stood inside, kept so it still shows once they step out.
        private static (Vector3 At, float Radius)? _lastEdge;

        /// <summary>
        /// Tears down every object this class created and resets per-session caches, so the next
        /// call to Run starts from nothing. It destroys field roots and edge roots, calls the
        /// border's own ClearSession, drops burst bookkeeping, destroys hauler feathers and the
        /// rest-ember system, and forgets the ward and spark prefabs so they are looked up again
        /// against the next scene. Generated materials and textures stay cached.
        /// </summary>
        internal static void ClearSession()
        {
            foreach (Shown shown in Showing.Values)
            {
                // Unity's bool test on an object skips roots that have already been destroyed.
                if (shown.Root) UnityEngine.Object.Destroy(shown.Root);
            }
            Showing.Clear();

            while (Edges.Count > 0) HideEdge(Edges.Count - 1);
            DomainBorder.ClearSession();
            _lastEdge = null;

            // Only end times are held here; each burst object was given a delayed Destroy when it
            // was created, so it goes on its own.
            BurstsEnd.Clear();
            foreach (ParticleSystem mote in Haulers.Values)
            {
                if (mote) UnityEngine.Object.Destroy(mote.gameObject);
            }
            Haulers.Clear();
            if (_restEmbers) UnityEngine.Object.Destroy(_restEmbers.gameObject);
            _restEmbers = null;
            // Clearing the cached prefab and its looked flag together makes SparksPrefab search
            // again, instead of handing back a reference from the previous scene; the ward fields
            // below are reset the same way.
            _sparks = null;
            _sparksLooked = false;
            _wardMarker = null;
            _wardLooked = false;
        }

        /// <summary>
        /// Per-frame entry point. Nothing runs while PatchGuard reports the feature disabled.
        /// Otherwise fields and rings, hauler feathers and rest embers are updated in turn. Any
        /// exception is reported under Feature and then ClearSession removes everything, so no
        /// half-built object is left in the scene.
        /// </summary>
        internal static void Update()
        {
            if (PatchGuard.IsDisabled(Feature)) return;

            try
            {
                Run();
                UpdateHaulers();
                UpdateRester();
            }
            catch (Exception exception)
            {
                PatchGuard.Fail(Feature, exception);
                ClearSession();
            }
        }

        /// <summary>
        /// Makes two passes over Kinds. The first decides each kind's visibility, counts the shown
        /// fields and merges their centres into ring candidates held in EdgeAt and EdgeRadius.
        /// KeepOwnEdges then trims those candidates and Edge draws them by index. The second pass
        /// hides unwanted kinds and builds, moves and animates the wanted ones with one mote rate
        /// shared by all of them.
        /// </summary>
        private static void Run()
        {
            Player player = Player.m_localPlayer;
            // When any of these is absent every kind ends up unwanted and the second loop hides
            // them all. Because want comes first in the test below, player is never dereferenced
            // when it is null.
            bool want = player
                && ZoneSystem.instance
                && PluginConfig.ShowDomainEffects.IsOn();

            // Counts only fields that pass the visibility test; it drives the shared mote rate
            // below.
            int count = 0;
            // The candidate lists are rebuilt from scratch every frame; only Edges keeps objects
            // from one frame to the next.
            EdgeAt.Clear();
            EdgeRadius.Clear();

            for (int index = 0; index < Kinds.Length; index++)
            {
                WeatherKind kind = Kinds[index];
                Vector3 at = WeatherState.Position(kind);
                float radius = PluginConfig.Radius(kind);
                // A field shows while the player is within its radius plus ShowBeyond on the
                // ground plane, height ignored. For example, a field of radius 20 shows until the
                // player is 120 m from its centre.
                Wanted[index] = want && WeatherState.IsActive(kind)
                    && Utils.DistanceXZ(player.transform.position, at) <= radius + ShowBeyond;
                if (!Wanted[index]) continue;

                // Counted after the visibility test, so a field standing out of range does not
                // count against the ones right here.
                count++;

                // Merges by centre: a field within SameSpot (1 m) of an earlier candidate reuses
                // that candidate, so two Rites cast at one spot share a single ring.
                int seen = EdgeIndex(at);
                if (seen < 0)
                {
                    // A second field cast on the same spot has no ring of its own to add.
                    EdgeAt.Add(at);
                    EdgeRadius.Add(radius);
                }
                else if (radius > EdgeRadius[seen])
                {
                    // The same spot and a different radius: the ring is the widest of them.
                    EdgeRadius[seen] = radius;
                }
            }

            // Must run after the candidate lists are complete and before drawing, because it
            // removes the entries the player should not see.
            KeepOwnEdges(player);

            while (Edges.Count > EdgeAt.Count) HideEdge(Edges.Count - 1);
            // Ring objects are matched to candidates by index. Surplus ones are destroyed from the
            // end first, then each remaining index is moved or resized to its candidate, so one
            // ring object can switch to another field's centre between frames.
            for (int index = 0; index < EdgeAt.Count; index++)
            {
                Edge(index, EdgeAt[index], EdgeRadius[index]);
            }

            // The shared rate gentles itself while several fields show, so a crowd of them
            // does not flood the screen.
            float rate = MoteRate * Mathf.Min(1f, 2f / Mathf.Max(1, count));

            // The shared rate computed above, with MoteRate 3: one or two fields each emit 3 motes
            // a second, four emit 1.5 each, and eight emit 0.75 each.
            for (int index = 0; index < Kinds.Length; index++)
            {
                WeatherKind kind = Kinds[index];
                if (!Wanted[index])
                {
                    Hide(kind);
                    continue;
                }

                // Get creates the visuals on first show and moves them if the centre moved;
                // Animate then pulses the light and applies the shared rate.
                Shown shown = Get(kind, index);
                Animate(shown, index, rate);
                // Only the Pitch Bellows field throws forge sparks, on a random timer kept in its
                // Shown.
                if (kind == WeatherKind.PitchBellows) Sparks(shown);
            }
        }

        /// <summary>
        /// Searches the candidates in order for one within SameSpot of at on the ground plane. It
        /// returns the first match's index, or -1 so the caller adds a new candidate; since the
        /// first match wins, centres merge in Kinds order.
        /// </summary>
        private static int EdgeIndex(Vector3 at)
        {
            for (int index = 0; index < EdgeAt.Count; index++)
            {
                if (Utils.DistanceXZ(EdgeAt[index], at) <= SameSpot) return index;
            }
            return -1;
        }

        // Outside an arena, only the rings the player stands inside are kept; once they step out,
        // the last one they stood in stays. The border decides whether any ring shows at all.
        private static void KeepOwnEdges(Player player)
        {
            // Inside an incursion arena bubble no ring is kept at all, and acting stays false.
            bool inside = player && IncursionArena.InBubble(player.transform.position);
            bool acting = false;
            if (player && !inside)
            {
                // Runs from last to first, so when the player stands in several rings at once
                // _lastEdge ends on the lowest-index one.
                for (int index = EdgeAt.Count - 1; index >= 0; index--)
                {
                    if (Utils.DistanceXZ(player.transform.position, EdgeAt[index]) > EdgeRadius[index]) continue;

                    acting = true;
                    // Remembered across frames, so the ring the player last stood in can still be
                    // picked out after they step out of it.
                    _lastEdge = (EdgeAt[index], EdgeRadius[index]);
                }
            }

            // DomainBorder.Update is called every frame before the arena test and is told whether
            // the player stands inside a ring. If it returns false, or the player is in an arena,
            // all candidates go. Only EdgeAt is cleared here; the check at the end clears
            // EdgeRadius too, keeping the two lists the same length.
            if (!DomainBorder.Update(player, acting) || inside)
            {
                EdgeAt.Clear();
            }
            else if (!DomainBorder.AlwaysShow)
            {
                // With AlwaysShow off, only rings that belong to the player survive. Removal runs
                // backwards so RemoveAt does not shift entries still waiting to be checked.
                Vector3 at = player.transform.position;
                for (int index = EdgeAt.Count - 1; index >= 0; index--)
                {
                    // While the player stands inside any ring, every ring containing them is kept.
                    // Once they are outside all of them, only the candidate within SameSpot of the
                    // remembered _lastEdge centre is kept, so stepping out leaves that one ring
                    // showing; with no remembered ring, none is kept.
                    bool yours = acting
                        ? Utils.DistanceXZ(at, EdgeAt[index]) <= EdgeRadius[index]
                        : _lastEdge.HasValue && Utils.DistanceXZ(_lastEdge.Value.At, EdgeAt[index]) <= SameSpot;
                    if (yours) continue;
                    EdgeAt.RemoveAt(index);
                    EdgeRadius.RemoveAt(index);
                }
            }

            // Restores the rule that EdgeRadius holds exactly one entry per EdgeAt entry after the
            // clearing branch above.
            if (EdgeAt.Count == 0) EdgeRadius.Clear();
        }

        // The colour a Rite is drawn in, white for one without a field colour.
        internal static Color RiteColor(WeatherKind kind) =>
            Colors.TryGetValue(kind, out Color color) ? color : Color.white;

        /// <summary>
        /// Destroys and forgets one kind's visuals, and does nothing if the kind is not showing.
        /// </summary>
        private static void Hide(WeatherKind kind)
        {
            if (!Showing.TryGetValue(kind, out Shown shown)) return;
            if (shown.Root) UnityEngine.Object.Destroy(shown.Root);
            Showing.Remove(kind);
        }

        /// <summary>
        /// Returns the live visuals for a kind. It creates them when there is no entry or when the
        /// old root was destroyed, and in that case the stale entry is overwritten at the end.
        /// </summary>
        private static Shown Get(WeatherKind kind, int index)
        {
            Vector3 at = WeatherState.Position(kind);
            if (Showing.TryGetValue(kind, out Shown shown) && shown.Root)
            {
                // Unity's Vector3 inequality ignores differences below a tiny tolerance, so the
                // root moves only when the weather's centre really moved.
                if (shown.At != at)
                {
                    shown.At = at;
                    shown.Root.transform.position = at;
                }
                return shown;
            }

            // Direct lookup: every kind listed in Kinds has a colour entry.
            Color color = Colors[kind];
            GameObject root = new GameObject($"TempestRite_Domain_{kind}");
            root.transform.position = at;

            // The first sparks come one second after the field appears; Sparks reschedules from
            // there.
            shown = new Shown { Root = root, At = at, NextSparks = Time.time + 1f };

            // The weather's own little light, raised and set a little way round the centre,
            // so several fields on one spot do not stack their lights.
            const float emberArc = 0.35f;
            // Each kind keeps a fixed slot on a 0.35 m circle chosen by its Kinds index, 2π/17
            // apart. Index 0 sits at (0.35, 1.3, 0) from the centre and index 4 at about (0.03,
            // 1.3, 0.35).
            float angle = index * Mathf.PI * 2f / Kinds.Length;
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * emberArc;

            GameObject glow = new GameObject("Glow");
            glow.transform.SetParent(root.transform, false);
            glow.transform.localPosition = offset + Vector3.up * GlowHeight;
            shown.Light = glow.AddComponent<Light>();
            shown.Light.type = LightType.Point;
            shown.Light.color = color;
            // A 6 m point light without shadows; Animate overwrites its intensity every frame.
            shown.Light.range = 6f;
            shown.Light.intensity = 1.2f;
            shown.Light.shadows = LightShadows.None;

            // Motes floating higher in the field's own colour, in the shape of its Rite.
            Shape shape = ObliteratorShapes.TryGetValue(kind, out Shape oblit) ? oblit
                : Shapes.TryGetValue(kind, out Shape ward) ? ward
                : Shape.Dot;
            // The shape is taken from ObliteratorShapes first, then Shapes, then Dot. For Hearth
            // Kindle the override gives moons here, while its bursts, which read only Shapes, use
            // the rested card. Motes is null when no material could be built, and Animate allows
            // for that.
            shown.Motes = Motes(root.transform, offset + Vector3.up * MoteHeight, color, shape);

            Showing[kind] = shown;
            return shown;
        }

        // Points of the fallback ring.
        private const int EdgePoints = 96;

        // Both seconds: how often the fallback ring re-reads the ground, and how long one
        // breath of its brightness takes.
        private const float EdgeRefresh = 3f;
        private const float EdgeBreath = 10f;

        // Bounds on the dash count of a copied ward ring.
        private const int MinDashes = 24;
        private const int MaxDashes = 160;

        // The game's own ward ring, looked up once; the workbench's ring if the ward has none.
        private static CircleProjector WardMarker()
        {
            // Returns the cached result, which may be null, once the lookup has run.
            if (_wardLooked) return _wardMarker;
            // Before the prefab scene exists nothing is latched, so a later call can still find
            // the marker.
            if (!ZNetScene.instance) return null;

            _wardLooked = true;
            GameObject ward = ZNetScene.instance.GetPrefab("guard_stone");
            var privateArea = ward ? ward.GetComponent<PrivateArea>() : null;
            // Only a marker with a prefab is usable, because Dashes copies m_prefab and m_mask
            // from it.
            if (privateArea && privateArea.m_areaMarker && privateArea.m_areaMarker.m_prefab)
            {
                return _wardMarker = privateArea.m_areaMarker;
            }

            // A crafting station's own ring, close enough.
            GameObject bench = ZNetScene.instance.GetPrefab("piece_workbench");
            var craftingStation = bench ? bench.GetComponent<CraftingStation>() : null;
            if (craftingStation && craftingStation.m_areaMarker)
            {
                // The bench's marker is searched including inactive children. If no projector
                // there has a prefab, _wardMarker stays null and Edge falls back to a
                // LineRenderer.
                var dashes = craftingStation.m_areaMarker.GetComponentInChildren<CircleProjector>(true);
                if (dashes && dashes.m_prefab) _wardMarker = dashes;
            }

            return _wardMarker;
        }

        // The fallback ring when no ward marker can be copied.
        private static LineRenderer Line(Transform parent, string name, float width)
        {
            // Builds a world-space looping line without shadows. It stays disabled and empty until
            // Ring first fills its points. If the shader cannot be found, no material is assigned.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);

            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.loop = true;
            line.positionCount = 0;
            line.numCornerVertices = 0;
            line.widthMultiplier = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.enabled = false;

            Material material = Material();
            if (material) line.sharedMaterial = material;

            return line;
        }

        // One shared material for the fallback rings, drawn in the transparent queue.
        private static Material Material()
        {
            // One material serves every fallback ring; each ring's colour comes from the start and
            // end colours that Paint sets on its line.
            if (_material) return _material;

            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) return null;

            // Queue 3100 draws the rings after Unity's standard transparent queue (3000).
            // HideAndDontSave keeps the material out of the hierarchy and out of scene saving.
            _material = new Material(shader)
            {
                name = "TempestRite_DomainRing",
                renderQueue = 3100,
                hideFlags = HideFlags.HideAndDontSave
            };
            return _material;
        }

        /// <summary>
        /// Per-frame touch for a shown field. The light pulses between 0.7 and 1.5 on a cycle of
        /// about 7.9 s (2π / 0.8), phase-shifted by 1.7 radians per Kinds index so neighbouring
        /// fields do not pulse together.
        /// </summary>
        private static void Animate(Shown shown, int index, float rate)
        {
            float time = Time.time;
            if (shown.Light) shown.Light.intensity = 1.1f + 0.4f * Mathf.Sin(time * 0.8f + index * 1.7f);

            // Kept, not reborn: only the rate is touched, and only when it changes.
            if (shown.Motes)
            {
                ParticleSystem.EmissionModule emission = shown.Motes.emission;
                // Mathf.Approximately keeps float noise from triggering a write. The rate changes
                // only when the number of shown fields passes two, for example from 3 to 1.5 when
                // a fourth field appears.
                if (!Mathf.Approximately(emission.rateOverTimeMultiplier, rate)) emission.rateOverTimeMultiplier = rate;
            }
        }

        /// <summary>
        /// Gives both ends of the line one tint, with alpha clamped to 0..1.
        /// </summary>
        private static void Paint(LineRenderer line, Color color, float alpha)
        {
            var tint = new Color(color.r, color.g, color.b, Mathf.Clamp01(alpha));
            line.startColor = tint;
            line.endColor = tint;
        }

        // One ring laid on the ground (or the water, whichever is higher).
        private static void Ring(LineRenderer line, Vector3 center, float radius, int count)
        {
            // Read once per ring, so ground below sea level puts the ring on the water surface.
            float water = ZoneSystem.instance.m_waterLevel;
            for (int index = 0; index < count; index++)
            {
                // 96 points evenly round the circle, 3.75° apart; on a 20 m ring that is about 1.3
                // m between neighbours.
                float angle = index * Mathf.PI * 2f / count;
                Vector3 point = center + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                // Each point takes the higher of ground and water, plus Lift (0.3 m), so the ring
                // follows the terrain. Where GetGroundHeight fails, the centre's own height is
                // used.
                point.y = (ZoneSystem.instance.GetGroundHeight(point, out float height) ? Mathf.Max(height, water) : center.y) + Lift;
                Points[index] = point;
            }
            // Points is shared and sized EdgePoints, so count must stay within that size.
            line.positionCount = count;
            line.SetPositions(Points);
        }

        /// <summary>
        /// One drawn ring: Dashes when a ward marker could be copied, otherwise Line. At and Radius
        /// are what it was last drawn for. Next is when the fallback line next resamples the
        /// ground, and setting it to 0 forces a resample on the next call.
        /// </summary>
        private sealed class EdgeShown
        {
            public GameObject Root;
            public CircleProjector Dashes;
            public LineRenderer Line;
            public Vector3 At;
            public float Radius;
            public float Next;
        }

        /// <summary>
        /// Ring objects by slot, matched each frame to the candidates in EdgeAt and EdgeRadius by
        /// index.
        /// </summary>
        private static readonly List<EdgeShown> Edges = new List<EdgeShown>();
        /// <summary>
        /// This frame's ring candidates. EdgeAt and EdgeRadius are parallel lists, and they have
        /// the same length once KeepOwnEdges returns.
        /// </summary>
        private static readonly List<Vector3> EdgeAt = new List<Vector3>();
        private static readonly List<float> EdgeRadius = new List<float>();
        /// <summary>
        /// Every fallback ring uses this one orange colour whatever the weather; only its alpha
        /// breathes.
        /// </summary>
        private static readonly Color EdgeColor = new Color(1f, 0.65f, 0.25f);

        /// <summary>
        /// Makes ring slot index match one candidate. It creates a ring when the slot is new or its
        /// root was destroyed, or updates an existing ring whose centre or radius changed. Copied
        /// ward dashes draw themselves, so only the fallback line goes on to the resample and
        /// breathing below.
        /// </summary>
        private static void Edge(int index, Vector3 at, float radius)
        {
            if (index >= Edges.Count || !Edges[index].Root)
            {
                GameObject go = new GameObject("TempestRite_DomainEdge");
                go.transform.position = at;
                var edge = new EdgeShown { Root = go, At = at, Radius = radius, Next = 0f };
                edge.Dashes = Dashes(go.transform, radius);
                // The fallback line is built only when no dashes could be made.
                edge.Line = edge.Dashes ? null : Line(go.transform, "Line", 0.14f);
                if (index < Edges.Count) Edges[index] = edge;
                else Edges.Add(edge);
            }
            else
            {
                EdgeShown edge = Edges[index];
                if (edge.At != at || edge.Radius != radius)
                {
                    edge.At = at;
                    edge.Radius = radius;
                    // Next = 0 makes the fallback line redraw in this same call instead of waiting
                    // out its 3 s refresh.
                    edge.Next = 0f;
                    edge.Root.transform.position = at;
                    // A dash projector is resized in place so its dash count and turning speed
                    // follow the new radius.
                    if (edge.Dashes) Size(edge.Dashes, radius);
                }
            }

            EdgeShown shown = Edges[index];

            if (!shown.Line) return;

            // A fresh ring every few seconds rather than a continuous correction.
            float time = Time.time;
            // Resampling every EdgeRefresh (3 s) keeps the ring on the ground without reading 96
            // ground heights every frame. The line is enabled only once it has points.
            if (time >= shown.Next)
            {
                shown.Next = time + EdgeRefresh;
                Ring(shown.Line, at, radius, EdgePoints);
                shown.Line.enabled = true;
            }

            // breath runs from 0 to 1 and back over a 10 s period; with Lift 0.3 as the base, the
            // alpha swings between 0.3 and 0.5.
            float breath = 0.5f + 0.5f * Mathf.Sin(time * Mathf.PI * 2f / EdgeBreath);
            Paint(shown.Line, EdgeColor, Lift + 0.2f * breath);
        }

        /// <summary>
        /// Destroys a ring's root if it is still alive and removes its slot. Callers remove from
        /// the end so the remaining indices stay put.
        /// </summary>
        private static void HideEdge(int index)
        {
            if (Edges[index].Root) UnityEngine.Object.Destroy(Edges[index].Root);
            Edges.RemoveAt(index);
        }

        // The ward's own ring of speckled dashes, rebuilt on a projector of our own from the
        // marker's prefab and mask.
        private static CircleProjector Dashes(Transform parent, float radius)
        {
            // Returns null when no usable marker exists, which makes Edge build a fallback line
            // instead.
            CircleProjector ward = WardMarker();
            if (!ward) return null;

            var go = new GameObject("Dashes");
            go.transform.SetParent(parent, false);

            // A new projector of its own rather than a copy of the marker object; only the prefab
            // and mask are borrowed from the marker.
            var projector = go.AddComponent<CircleProjector>();
            projector.m_prefab = ward.m_prefab;
            projector.m_mask = ward.m_mask;
            projector.m_turns = 1f;
            projector.m_sliceLines = false;
            Size(projector, radius);
            return projector;
        }

        // The ward's own proportions scaled to the radius: the dash count grows with it and the
        // turning speed shrinks with it, so the dashes read the same on any field; clamped so a
        // tiny or a huge field neither has a handful of dashes nor hundreds.
        private static void Size(CircleProjector dashes, float radius)
        {
            // Falls back to a 10 m radius, 40 dashes and speed 0.1 when no marker is found or it
            // gives no radius or segment count. With those values, a 20 m field gets
            // round(40·20/10) = 80 dashes turning at 0.1·10/20 = 0.05. A 5 m field computes 20 and
            // is clamped up to 24, and a 50 m field computes 200 and is clamped down to 160.
            CircleProjector ward = WardMarker();
            float defaultRadius = ward && ward.m_radius > 0f ? ward.m_radius : 10f;
            int defaultDashes = ward && ward.m_nrOfSegments > 0 ? ward.m_nrOfSegments : 40;
            float defaultSpeed = ward ? ward.m_speed : 0.1f;

            dashes.m_radius = radius;
            dashes.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(defaultDashes * radius / defaultRadius), MinDashes, MaxDashes);
            // Max(1, radius) keeps a radius below one metre, or zero, from dividing by zero or
            // giving an outsized speed.
            dashes.m_speed = defaultSpeed * defaultRadius / Mathf.Max(1f, radius);
        }

        // The bellows' field throws the forge's sparks up out of its flame now and then.
        private const float SparkScale = 2.5f;
        /// <summary>
        /// Seconds between spark throws, drawn at random in this range each time.
        /// </summary>
        private const float SparkEveryMin = 2.5f;
        private const float SparkEveryMax = 6f;

        /// <summary>
        /// Throws one forge-spark effect over a Pitch Bellows field when its timer is due.
        /// </summary>
        private static void Sparks(Shown shown)
        {
            if (Time.time < shown.NextSparks) return;
            // The timer advances before the prefab check, so when no prefab exists the lookup is
            // retried at the same slow pace rather than every frame.
            shown.NextSparks = Time.time + UnityEngine.Random.Range(SparkEveryMin, SparkEveryMax);

            GameObject prefab = SparksPrefab();
            if (!prefab) return;

            // Jitter of ±0.3 m sideways and 0 to 0.5 m upward from the glow height, measured from
            // the field's centre rather than from its glow slot.
            var offset = new Vector3(
                UnityEngine.Random.Range(-0.3f, 0.3f),
                GlowHeight + UnityEngine.Random.Range(0f, 0.5f),
                UnityEngine.Random.Range(-0.3f, 0.3f));
            GameObject sparks = UnityEngine.Object.Instantiate(prefab, shown.At + offset,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            // Scaled 2.5 times. Switching each system to Hierarchy scaling makes its particles
            // follow that transform scale.
            sparks.transform.localScale = prefab.transform.localScale * SparkScale;
            foreach (ParticleSystem system in sparks.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // Destroyed after 6 s whether or not every particle has finished.
            UnityEngine.Object.Destroy(sparks, 6f);
        }

        /// <summary>
        /// Accessors for other classes: the spark prefab and individual mote materials, each built
        /// and cached on first use.
        /// </summary>
        internal static GameObject ForgeSparks() => SparksPrefab();

        internal static Material StarMaterial() => MoteMaterial(Shape.Star);

        internal static Material FeatherMaterial() => MoteMaterial(Shape.Feather);

        internal static Material EmberMaterial() => MoteMaterial(Shape.Ember);

        internal static Material TarMaterial() => MoteMaterial(Shape.Tar);

        // The forge's own crafting sparks, or the game's hit sparks, as long as the effect only
        // shows: no sound and nothing networked.
        private static GameObject SparksPrefab()
        {
            // As with WardMarker, the result, null included, is latched only once a prefab scene
            // exists.
            if (_sparksLooked) return _sparks;
            if (!ZNetScene.instance) return null;

            _sparksLooked = true;
            GameObject forge = ZNetScene.instance.GetPrefab("forge");
            var station = forge ? forge.GetComponent<CraftingStation>() : null;
            if (station)
            {
                // The first enabled craft effect that passes OnlyShows wins. If none does, the
                // generic hit sparks are tried, and if those fail too, _sparks stays null and
                // Sparks throws nothing.
                foreach (EffectList.EffectData effect in station.m_craftItemEffects.m_effectPrefabs)
                {
                    if (effect.m_enabled && OnlyShows(effect.m_prefab)) return _sparks = effect.m_prefab;
                }
            }

            GameObject hitSparks = ZNetScene.instance.GetPrefab("vfx_HitSparks");
            _sparks = OnlyShows(hitSparks) ? hitSparks : null;
            return _sparks;
        }

        /// <summary>
        /// A prefab qualifies when it has at least one particle system and no AudioSource or
        /// ZNetView anywhere in it, inactive children included. Instantiating it locally then makes
        /// no sound and creates no networked object.
        /// </summary>
        private static bool OnlyShows(GameObject prefab)
        {
            return prefab
                && prefab.GetComponentInChildren<ParticleSystem>(true)
                && !prefab.GetComponentInChildren<AudioSource>(true)
                && !prefab.GetComponentInChildren<ZNetView>(true);
        }

        // The motes over a field's centre.
        private const float MoteHeight = 2.2f;
        /// <summary>
        /// Base emission per field in motes a second, before Run's shared scaling.
        /// </summary>
        private const float MoteRate = 3f;

        /// <summary>
        /// Generated materials keyed by shape. ClearSession never empties this dictionary, so each
        /// shape's texture is built once unless its material is destroyed.
        /// </summary>
        private static readonly Dictionary<Shape, Material> MoteMaterials = new Dictionary<Shape, Material>();

        // The particle cap of every mote system.
        private const int GlobalMaxParticles = 150;

        /// <summary>
        /// Creates a looping mote system under a field's root at the given local offset, emitting
        /// over a 1.2 m sphere. Returns null when no material exists.
        /// </summary>
        private static ParticleSystem Motes(Transform parent, Vector3 at, Color color, Shape shape)
        {
            GameObject go = new GameObject("Motes");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;

            ParticleSystem particles = MoteSystem(go, color, 1.2f, true, shape);
            if (!particles) return null;

            ParticleSystem.EmissionModule emission = particles.emission;
            // MoteSystem leaves emission at zero; the field rate is set here and later rescaled by
            // Animate.
            emission.rateOverTime = MoteRate;
            particles.Play();
            return particles;
        }

        // Feathers over every player nearby who hauls more than they can carry while the
        // Hearth Haul weather holds.
        private const float HaulerRange = 60f;
        /// <summary>
        /// Seconds between hauler scans; UpdateRester uses the same interval.
        /// </summary>
        private const float HaulerRefresh = 0.25f;
        private const float HaulerHeight = 1.1f;
        private const float HaulerRate = 4f;
        private const float HaulerSize = 0.6f;

        /// <summary>
        /// Feather systems by player. A value can be null when MoteSystem failed; the same scan
        /// then removes that entry, so the next scan tries again.
        /// </summary>
        private static readonly Dictionary<Player, ParticleSystem> Haulers = new Dictionary<Player, ParticleSystem>();
        private static readonly List<Player> HaulersFound = new List<Player>();
        /// <summary>
        /// Keys to remove are collected here because a dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<Player> HaulersGone = new List<Player>();
        private static float _nextHaulers;

        /// <summary>
        /// Every 0.25 s it collects nearby encumbered players, provided Hearth Haul is active and
        /// all four toggles are on. Each new hauler gets a feather system, and emission is switched
        /// on or off by whether the player is still hauling. A system is destroyed once it has
        /// stopped emitting and its last feather has faded; when show is false the found list is
        /// empty, so every system winds down that way.
        /// </summary>
        private static void UpdateHaulers()
        {
            if (Time.time < _nextHaulers) return;
            _nextHaulers = Time.time + HaulerRefresh;

            Player local = Player.m_localPlayer;
            bool show = local
                && PluginConfig.ShowDomainEffects.IsOn()
                && PluginConfig.ShowHearthHaulFeathers.IsOn()
                && PluginConfig.HearthHaulFreeStamina.IsOn()
                && WeatherState.IsActive(WeatherKind.HearthHaul);

            HaulersFound.Clear();
            if (show)
            {
                // Only players within 60 m of the local player on the ground plane who pass
                // Hauling are collected.
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player
                        && Utils.DistanceXZ(player.transform.position, local.transform.position) <= HaulerRange
                        && Hauling(player))
                    {
                        HaulersFound.Add(player);
                    }
                }
            }

            foreach (Player player in HaulersFound)
            {
                if (!Haulers.ContainsKey(player)) Haulers[player] = HaulerFeathers(player);
            }

            // A player who stops hauling stops emitting; the feathers go once the last has faded.
            HaulersGone.Clear();
            foreach (KeyValuePair<Player, ParticleSystem> pair in Haulers)
            {
                ParticleSystem feathers = pair.Value;
                // A destroyed player or system is dropped at once. Feathers parented to a
                // destroyed player are destroyed along with it.
                if (!pair.Key || !feathers)
                {
                    HaulersGone.Add(pair.Key);
                    continue;
                }

                bool hauling = HaulersFound.Contains(pair.Key);
                ParticleSystem.EmissionModule emission = feathers.emission;
                emission.enabled = hauling;
                // Disabling emission lets feathers already in the air finish their lives in world
                // space; the object goes only when particleCount reaches zero.
                if (!hauling && feathers.particleCount <= 0)
                {
                    UnityEngine.Object.Destroy(feathers.gameObject);
                    HaulersGone.Add(pair.Key);
                }
            }

            foreach (Player player in HaulersGone) Haulers.Remove(player);
        }

        /// <summary>
        /// A dead player never counts. The local player's encumbrance comes from IsEncumbered, and
        /// other players' from their networked ZDO, which must exist. Either way HaulEase.Reaches
        /// must also hold.
        /// </summary>
        private static bool Hauling(Player player)
        {
            if (player.IsDead()) return false;

            bool encumbered;
            if (player == Player.m_localPlayer)
            {
                encumbered = player.IsEncumbered();
            }
            else
            {
                // Another player's encumbered flag is the animator value the game syncs in
                // their ZDO.
                ZDO zdo = player.m_nview ? player.m_nview.GetZDO() : null;
                // Reads an int under that key, 0 when unset, and only an exact 1 counts as
                // encumbered.
                encumbered = zdo != null && zdo.GetInt(438569 + Character.s_encumbered, 0) == 1;
            }

            return encumbered && HaulEase.Reaches(player);
        }

        /// <summary>
        /// Feathers 1.1 m above the player's root, over a 0.45 m sphere at 4 a second, in Hearth
        /// Haul's colour.
        /// </summary>
        private static ParticleSystem HaulerFeathers(Player player)
        {
            return PlayerMotes(player, "TempestRite_HaulFeathers", WeatherKind.HearthHaul, Shape.Feather,
                HaulerHeight, 0.45f, HaulerRate);
        }

        /// <summary>
        /// Attaches a mote system to a player so the emitter follows them, although in world
        /// simulation space emitted motes stay where they were born. On failure the empty object is
        /// destroyed and null is returned.
        /// </summary>
        private static ParticleSystem PlayerMotes(Player player, string name, WeatherKind kind, Shape shape,
            float height, float radius, float rate)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(player.transform, false);
            go.transform.localPosition = Vector3.up * height;

            ParticleSystem particles = MoteSystem(go, Colors[kind], radius, true, shape);
            if (!particles)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            ParticleSystem.MainModule main = particles.main;
            ParticleSystem.MinMaxCurve size = main.startSize;
            // Shrinks the shape's own size range by HaulerSize, so feathers go from 0.2–0.34 to
            // 0.12–0.204. It reads the range Behave set, so it has to come after MoteSystem.
            main.startSize = new ParticleSystem.MinMaxCurve(size.constantMin * HaulerSize, size.constantMax * HaulerSize);
            // Caps each player's system at 40 particles; at 4 a second with lives up to 4.5 s, at
            // most about 18 are alive at once.
            main.maxParticles = 40;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = rate;
            particles.Play();
            return particles;
        }

        /// <summary>
        /// Common builder for every mote system. It sets shared defaults for a soft, rising, fading
        /// billboard, then lets Behave override them per shape. Emission starts at zero and the
        /// system is left stopped, so callers set a rate or call Emit and then Play. It returns
        /// null, before adding any component, when the shape's material cannot be made.
        /// </summary>
        private static UnityEngine.ParticleSystem MoteSystem(GameObject go, Color color, float radius, bool loop, Shape shape)
        {
            Material material = MoteMaterial(shape);
            if (!material) return null;

            var particles = go.AddComponent<ParticleSystem>();
            // A freshly added system starts playing at once, and Unity refuses to change duration
            // on a playing system, so it is stopped and cleared first.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // The system's own settings: motes rising off the spot.
            var main = particles.main;
            // Field and player motes loop; bursts pass false.
            main.loop = loop;
            main.duration = 5f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);

            // Half the motes keep the field's own hue and the rest lean towards white.
            main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
            // A small negative gravity modifier makes motes drift upward; Drop and Down set
            // positive values so they sink.
            main.gravityModifier = -0.015f;
            // World space leaves emitted motes where they were born when the parent moves, for
            // example when a hauling player walks away from their feathers.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // 150 particles per system unless a caller lowers it.
            main.maxParticles = GlobalMaxParticles;

            var emission = particles.emission;
            emission.enabled = true;
            // Zero by default: until a caller sets a rate, only explicit Emit calls produce motes.
            emission.rateOverTime = 0f;
            var shaped = particles.shape;
            shaped.enabled = true;
            shaped.shapeType = ParticleSystemShapeType.Sphere;
            shaped.radius = radius;

            var noise = particles.noise;
            noise.enabled = true;
            noise.strength = 0.12f;
            noise.frequency = 0.4f;

            // Fade in, hold, fade out.
            var fading = new Gradient();
            // Alpha is 0 at birth, full by 20% of life, 0.8 at 70% and 0 at death. The colour keys
            // are white, so the start colour passes through unchanged.
            fading.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            ParticleSystem.ColorOverLifetimeModule fade = particles.colorOverLifetime;
            fade.enabled = true;
            fade.color = new ParticleSystem.MinMaxGradient(fading);

            // Adding a ParticleSystem also adds its renderer, so GetComponent finds one here.
            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            // Behave runs last so its per-shape values replace the defaults above.
            Behave(particles, renderer, shape, color);

            return particles;
        }

        // The mote shapes; each has its own texture and behaviour.
        private enum Shape
        {
            /// <summary>
            /// Dot is the fallback when a kind has no shape, and for Rested when its icon material
            /// cannot be made. Ember has no drawing in Pixel and uses the soft dot texture.
            /// </summary>
            Dot, Leaf, Bubble, Ember, Star, Heart, Amber, Paw, Fly, Ghost, Feather, Wisp, Sprout,
            Down, Bolt, Drop, Tar, Flame, Rested, Moon
        }

        // The whole of "falling as the Rite" that fits through particles: the fall's own size
        // and speed, a spin, a colour spread, the wind over the shape, a stretch for the embers.
        // The glow and the ground field carry the weather's own colour regardless.
        private static void Behave(ParticleSystem particles, ParticleSystemRenderer renderer, Shape shape, Color color)
        {
            // Per-shape overrides on top of MoteSystem's defaults. Module structs are handles onto
            // the live system, so setting them takes effect directly. Dot has no case and keeps
            // the defaults. Start rotations are in radians and turning in radians per second.
            ParticleSystem.MainModule main = particles.main;
            ParticleSystem.NoiseModule noise = particles.noise;
            ParticleSystem.RotationOverLifetimeModule turning = particles.rotationOverLifetime;
            switch (shape)
            {
                case Shape.Leaf:
                    // Leaves spin as they fall.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.34f);
                    // Any starting angle, so leaves never line up; they spin at up to 0.8 rad/s
                    // either way.
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, new Color(0.75f, 0.9f, 0.2f), 0.6f));
                    noise.strength = 0.2f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.8f, 0.8f);
                    break;

                case Shape.Bubble:
                    // Bubbles rise and swell as they go, fading in and out.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.28f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.12f, 0.28f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3.2f);
                    noise.strength = 0.08f;
                    // Size grows linearly from 0.6 to 1.25 times the start size over life.
                    var growing = particles.sizeOverLifetime;
                    growing.enabled = true;
                    growing.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 1.25f));
                    var letting = new Gradient();
                    letting.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(1f, 0.9f), new GradientAlphaKey(0f, 1f) });
                    // Replaces the default fade with a quicker fade-in and a hold to 90% of life;
                    // the module was already enabled by MoteSystem.
                    ParticleSystem.ColorOverLifetimeModule dying = particles.colorOverLifetime;
                    dying.color = new ParticleSystem.MinMaxGradient(letting);
                    break;

                case Shape.Ember:
                    // Embers streak up as they rise.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.25f, 0.55f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.5f, 3f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, new Color(1f, 0.8f, 0.35f));
                    noise.strength = 0.3f;
                    noise.frequency = 0.5f;
                    // Stretched billboards draw each ember along its velocity, longer the faster
                    // it moves. Since Pixel gives embers the soft dot, the streak is what shapes
                    // them.
                    renderer.renderMode = ParticleSystemRenderMode.Stretch;
                    renderer.lengthScale = 1.5f;
                    renderer.velocityScale = 0.3f;
                    break;

                case Shape.Heart:
                    // Hearts rise with a beat in their size.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.3f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.07f, 0.18f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, new Color(1f, 0.2f, 0.3f), 0.5f));
                    noise.strength = 0.1f;
                    noise.frequency = 0.3f;
                    // Size curve with two quick peaks early in life, at 12% and 28%, for the beat,
                    // then easing to 0.85 times.
                    var beating = new AnimationCurve(
                        new Keyframe(0f, 0.7f), new Keyframe(0.12f, 1.1f), new Keyframe(0.2f, 0.9f),
                        new Keyframe(0.28f, 1.1f), new Keyframe(0.4f, 1f), new Keyframe(1f, 0.85f));
                    var swelling = particles.sizeOverLifetime;
                    swelling.enabled = true;
                    swelling.size = new ParticleSystem.MinMaxCurve(1f, beating);
                    break;

                case Shape.Star:
                    // Stars turn as they go.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.32f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                    break;

                case Shape.Amber:
                    // Amber floats slowly and spins, swelling a little on the way.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.04f, 0.12f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, new Color(1f, 0.85f, 0.4f), 0.6f));
                    // Less lift than the default -0.015, so amber rises more slowly.
                    main.gravityModifier = -0.008f;
                    noise.strength = 0.06f;
                    noise.frequency = 0.25f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                    var ripening = new AnimationCurve(
                        new Keyframe(0f, 0.8f), new Keyframe(0.3f, 1f), new Keyframe(0.38f, 1.25f),
                        new Keyframe(0.46f, 1f), new Keyframe(0.75f, 1.05f), new Keyframe(1f, 0.9f));
                    var settling = particles.sizeOverLifetime;
                    settling.enabled = true;
                    settling.size = new ParticleSystem.MinMaxCurve(1f, ripening);
                    break;

                // Paws get a small random tilt and a slow turn, tinted halfway toward a pale blue.
                case Shape.Paw:
                    main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.3f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.5f, 0.5f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, new Color(0.85f, 0.95f, 1f), 0.5f));
                    noise.strength = 0.08f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
                    break;

                // Ghosts get more lift than the default (-0.02) and grow from 0.6 to 1.1 times
                // their size over life.
                case Shape.Ghost:
                    // Ghosts slower and longer-lived, swelling as they go.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.36f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 4.5f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.6f));
                    main.gravityModifier = -0.02f;
                    noise.strength = 0.18f;
                    noise.frequency = 0.35f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    var drifting = new AnimationCurve(new Keyframe(0f, 0.6f), new Keyframe(0.25f, 1f), new Keyframe(1f, 1.1f));
                    var spreading = particles.sizeOverLifetime;
                    spreading.enabled = true;
                    spreading.size = new ParticleSystem.MinMaxCurve(1f, drifting);
                    break;

                // Gravity stays at the default slight lift. The rocking comes from a ±0.6 rad
                // start angle, a spin of up to ±0.9 rad/s, and stronger noise than the default.
                case Shape.Feather:
                    // Feathers drift down slowly, rocking as they go.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.34f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 4.5f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.55f));
                    main.gravityModifier = -0.015f;
                    noise.strength = 0.22f;
                    noise.frequency = 0.3f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.9f, 0.9f);
                    break;

                case Shape.Wisp:
                    // Wisps the slowest and airiest of all, circling and pulsing as they go.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.3f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.03f, 0.1f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.7f));
                    main.gravityModifier = -0.01f;
                    noise.strength = 0.15f;
                    noise.frequency = 0.5f;
                    // Orbital speed of 0.5 to 1.1 round the vertical axis, plus a slight outward
                    // radial push, makes wisps circle slowly outward from the system's centre.
                    var wandering = particles.velocityOverLifetime;
                    wandering.enabled = true;
                    wandering.orbitalX = 0f;
                    wandering.orbitalY = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
                    wandering.orbitalZ = 0f;
                    wandering.radial = new ParticleSystem.MinMaxCurve(0.02f, 0.08f);
                    var airy = new AnimationCurve(
                        new Keyframe(0f, 0.5f), new Keyframe(0.15f, 1f), new Keyframe(0.3f, 0.85f),
                        new Keyframe(0.45f, 1.1f), new Keyframe(0.6f, 0.9f), new Keyframe(0.8f, 1.05f),
                        new Keyframe(1f, 0.7f));
                    var pulsing = particles.sizeOverLifetime;
                    pulsing.enabled = true;
                    pulsing.size = new ParticleSystem.MinMaxCurve(1f, airy);
                    break;

                case Shape.Sprout:
                    // Sprouts pop out to full size as they rise.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.3f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.08f, 0.2f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, new Color(0.45f, 0.85f, 0.3f), 0.5f));
                    noise.strength = 0.1f;
                    noise.frequency = 0.3f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    var growingOut = new AnimationCurve(
                        new Keyframe(0f, 0.2f), new Keyframe(0.15f, 1.15f), new Keyframe(0.25f, 0.95f), new Keyframe(1f, 1f));
                    var swellingOut = particles.sizeOverLifetime;
                    swellingOut.enabled = true;
                    swellingOut.size = new ParticleSystem.MinMaxCurve(1f, growingOut);
                    break;

                case Shape.Down:
                    // Puffs of down, tumbling and drifting slowly down.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.28f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.5f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 4f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.white);
                    // A positive modifier makes down sink, after its faster start speed first
                    // carries it outward from the sphere.
                    main.gravityModifier = 0.006f;
                    noise.strength = 0.25f;
                    noise.frequency = 0.3f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
                    break;

                // Low noise (0.04) keeps bolts on a straight course.
                case Shape.Bolt:
                    // Bolts shoot their way up, straight and steady.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.3f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
                    main.gravityModifier = -0.02f;
                    noise.strength = 0.04f;
                    break;

                case Shape.Drop:
                    // Drops fall instead of rising, plinking out in place.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.4f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 2.8f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.6f));
                    // Positive gravity: drops sink instead of rising.
                    main.gravityModifier = 0.03f;
                    noise.strength = 0.05f;
                    var plops = new AnimationCurve(new Keyframe(0f, 0.5f), new Keyframe(0.3f, 1.1f), new Keyframe(1f, 0.9f));
                    var going = particles.sizeOverLifetime;
                    going.enabled = true;
                    going.size = new ParticleSystem.MinMaxCurve(1f, plops);
                    break;

                case Shape.Tar:
                    // Lumps of tar, slow and heavy.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.26f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
                    // A near-white start colour lets the tar texture's baked browns and flame show
                    // as drawn instead of being tinted by the field colour.
                    main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.9f, 0.9f, 0.9f), Color.white);
                    main.gravityModifier = -0.005f;
                    noise.strength = 0.05f;
                    noise.frequency = 0.25f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    break;

                // Short lives and fast, high-frequency noise; the size dies down to 0.3 times by
                // the end.
                case Shape.Flame:
                    // Flames rise and lick, flickering in size and dying down.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.26f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, new Color(1f, 0.8f, 1f), 0.5f));
                    noise.strength = 0.18f;
                    noise.frequency = 0.8f;
                    var licking = new AnimationCurve(
                        new Keyframe(0f, 0.6f), new Keyframe(0.15f, 1.1f), new Keyframe(0.3f, 0.9f),
                        new Keyframe(0.45f, 1.05f), new Keyframe(1f, 0.3f));
                    var flickering = particles.sizeOverLifetime;
                    flickering.enabled = true;
                    flickering.size = new ParticleSystem.MinMaxCurve(1f, licking);
                    break;

                case Shape.Rested:
                    // The resting card drifts gently instead of rising off.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.2f, 0.32f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 4.2f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    // White start colours, so the rested icon keeps its own colours.
                    main.startColor = new ParticleSystem.MinMaxGradient(Color.white, new Color(1f, 0.92f, 0.85f));
                    noise.strength = 0.08f;
                    noise.frequency = 0.3f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    var breathing = new AnimationCurve(
                        new Keyframe(0f, 0.5f), new Keyframe(0.15f, 1.1f), new Keyframe(0.25f, 1f), new Keyframe(1f, 0.95f));
                    var swellBreath = particles.sizeOverLifetime;
                    swellBreath.enabled = true;
                    swellBreath.size = new ParticleSystem.MinMaxCurve(1f, breathing);
                    break;

                case Shape.Moon:
                    // Crescents drifting slowly, turning a little.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.28f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.14f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(2.8f, 4.2f);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                    main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.white, 0.5f));
                    noise.strength = 0.1f;
                    noise.frequency = 0.3f;
                    turning.enabled = true;
                    turning.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
                    break;

                case Shape.Fly:
                    // Flies buzz round in tight orbits on a fast, jittery noise.
                    main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.1f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
                    main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        Color.Lerp(color, Color.white, 0.2f), Color.Lerp(color, new Color(0.3f, 0.45f, 0.2f), 0.5f));
                    main.gravityModifier = 0f;
                    // Strong, fast-scrolling noise gives each fly its jitter.
                    noise.strength = 0.9f;
                    noise.frequency = 2.2f;
                    noise.scrollSpeed = 1.5f;
                    var buzzing = particles.velocityOverLifetime;
                    buzzing.enabled = true;
                    buzzing.orbitalX = 0f;
                    // Orbit speed round the vertical is picked between -2 and 2, so flies circle
                    // either way; the mostly negative radial range pulls them toward the centre.
                    buzzing.orbitalY = new ParticleSystem.MinMaxCurve(-2f, 2f);
                    buzzing.orbitalZ = 0f;
                    buzzing.radial = new ParticleSystem.MinMaxCurve(-0.25f, 0.05f);
                    break;
            }
        }

        // Embers lobbed from the fire a player rests at to the player, while Hearth Kindle holds.
        private const float EmberFlight = 1.6f;
        private const float EmberArc = 0.35f;
        /// <summary>
        /// Chance per 0.25 s scan that an ember is thrown, which averages about three embers a
        /// second.
        /// </summary>
        private const float EmberChance = 0.75f;
        /// <summary>
        /// Embers leave from 0.4 m above the fire's position.
        /// </summary>
        private const float EmberFrom = 0.4f;

        // The downward pull on a lobbed ember, in metres per second squared.
        private const float EmberFall = 1.0937499f;

        /// <summary>
        /// Base ember colour; each thrown ember is shifted randomly from it toward a paler orange.
        /// </summary>
        private static readonly Color EmberColor = new Color(1f, 0.62f, 0.25f);
        /// <summary>
        /// Created lazily on the first throw and destroyed once nobody rests and no ember remains
        /// in the air.
        /// </summary>
        private static ParticleSystem _restEmbers;
        private static float _nextRester;

        /// <summary>
        /// Every 0.25 s, and for the local player only, it may throw one ember from the fire to the
        /// player's centre. That needs the player to be alive and resting with Hearth Kindle
        /// active, both toggles on, RestKindle.Reaches true and a heat area under them.
        /// </summary>
        private static void UpdateRester()
        {
            if (Time.time < _nextRester) return;
            _nextRester = Time.time + HaulerRefresh;

            Player player = Player.m_localPlayer;
            bool resting = player
                && !player.IsDead()
                && PluginConfig.ShowDomainEffects.IsOn()
                && PluginConfig.ShowHearthKindleMotes.IsOn()
                && WeatherState.IsActive(WeatherKind.HearthKindle)
                && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting)
                && RestKindle.Reaches(player);
            // RestingFire runs only when every other condition holds, and a null fire blocks any
            // throw.
            Vector3? fire = resting ? RestingFire(player) : null;

            if (fire.HasValue && UnityEngine.Random.value < EmberChance)
            {
                // RestEmbers returns null when no ember material exists; this scan then throws
                // nothing and the next one tries again.
                if (!_restEmbers) _restEmbers = RestEmbers();
                if (_restEmbers) EmitEmber(_restEmbers, fire.Value, player.GetCenterPoint());
            }

            // The system goes once nobody rests and the last ember has landed.
            if (!_restEmbers || fire.HasValue || _restEmbers.particleCount > 0) return;
            // Reached only when a system exists, no fire was found this scan and every ember has
            // landed.
            UnityEngine.Object.Destroy(_restEmbers.gameObject);
            _restEmbers = null;
        }

        /// <summary>
        /// Finds a heat effect area at the player's position and starts embers from its Fireplace's
        /// transform when it has one, or from the area's own transform otherwise. Returns null
        /// outside any heat area.
        /// </summary>
        private static Vector3? RestingFire(Player player)
        {
            EffectArea area = EffectArea.IsPointInsideArea(player.transform.position, EffectArea.Type.Heat, 1f);
            if (!area) return null;

            Fireplace fireplace = area.GetComponentInParent<Fireplace>();
            return (fireplace ? fireplace.transform : area.transform).position + Vector3.up * EmberFrom;
        }

        /// <summary>
        /// A world-space ember system with no automatic emission; every particle in it comes from
        /// EmitEmber.
        /// </summary>
        private static ParticleSystem RestEmbers()
        {
            GameObject go = new GameObject("TempestRite_RestEmbers");
            ParticleSystem particles = MoteSystem(go, EmberColor, 0.05f, true, Shape.Ember);
            if (!particles)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }

            ParticleSystem.MainModule main = particles.main;
            // Physics.gravity times this modifier gives a downward pull of exactly EmberFall,
            // which is the pull EmitEmber's launch velocity assumes.
            main.gravityModifier = EmberFall / -Physics.gravity.y;
            // At most 30 embers in flight at once.
            main.maxParticles = 30;
            ParticleSystem.NoiseModule noise = particles.noise;
            // Noise would push embers off their computed arcs, so it is switched off.
            noise.enabled = false;
            ParticleSystem.EmissionModule emission = particles.emission;
            emission.rateOverTime = 0f;
            particles.Play();
            return particles;
        }

        // One ember on an arc that lands on the player after its flight time.
        private static void EmitEmber(ParticleSystem particles, Vector3 from, Vector3 to)
        {
            // Both ends are jittered a little so successive embers do not trace the same arc.
            from += new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f), UnityEngine.Random.Range(0f, 0.2f), UnityEngine.Random.Range(-0.15f, 0.15f));
            to += new Vector3(UnityEngine.Random.Range(-0.1f, 0.1f), UnityEngine.Random.Range(-0.1f, 0.15f), UnityEngine.Random.Range(-0.1f, 0.1f));
            // Flight time varies by ±15% around 1.6 s.
            float flight = EmberFlight * UnityEngine.Random.Range(0.85f, 1.15f);

            // Launch velocity is displacement / flight plus an upward EmberFall·flight/2. Under a
            // constant pull g = EmberFall, the position after time t is from + v·t − ½·g·t²·up. At
            // t = flight the upward terms cancel, so the ember reaches to just as its lifetime,
            // set to flight, ends. For a 1.6 s flight the extra lift is about 0.875 m/s.
            var emit = new ParticleSystem.EmitParams
            {
                position = from,
                velocity = (to - from) / flight + Vector3.up * (EmberFall * flight / 2f),
                startLifetime = flight,
                startSize = UnityEngine.Random.Range(0.06f, 0.1f),
                startColor = Color.Lerp(EmberColor, new Color(1f, 0.85f, 0.5f), UnityEngine.Random.value)
            };
            // Emit bypasses the emission module, so it works with rateOverTime at zero. The Ember
            // shape's stretch draws the particle as a streak along its arc.
            particles.Emit(emit, 1);
        }

        /// <summary>
        /// Lifetime of a burst object and of its slot in BurstsEnd. Burst caps mote lifetimes at 3
        /// s so every mote finishes within it.
        /// </summary>
        internal const float BurstSeconds = 4.5f;
        /// <summary>
        /// Bursts allowed to run at once per kind, unless a caller forces one.
        /// </summary>
        private const int MaxBursts = 6;

        // When each kind's running bursts end.
        private static readonly Dictionary<WeatherKind, Queue<float>> BurstsEnd =
            new Dictionary<WeatherKind, Queue<float>>();

        // The 'Hearth Kindle' symbol: a small burst rising out of whoever rested by the fire,
        // behind the display settings.
        internal static void RestedPuff(Character character)
        {
            // Nothing happens for a null character or with either display toggle off.
            if (!character || !PluginConfig.ShowDomainEffects.IsOn() || !PluginConfig.ShowHearthKindleMotes.IsOn()) return;
            // Forced with always = true, so a rest puff is never refused by the per-kind cap, and
            // drawn at 1.3 times size. It takes Hearth Kindle's Shapes entry, the rested card, not
            // the moon the field uses.
            Burst(WeatherKind.HearthKindle, character.GetCenterPoint(), Colors[WeatherKind.HearthKindle], 1.3f, true);
        }

        // Enough motes to read as a burst without becoming the screen.
        private const int BurstMotes = 6;
        /// <summary>
        /// Burst motes are drawn at three quarters of their shape's usual size, before the caller's
        /// scale is applied.
        /// </summary>
        private const float BurstSize = 0.75f;

        // A small burst that plays on its own and destroys itself once the motes have had
        // their life. Only a few per kind run at once unless it is forced.
        internal static bool Burst(WeatherKind kind, Vector3 at, Color color, float scale = 1f, bool always = false)
        {
            // Returns false, with nothing spawned, when the feature is disabled or the kind is at
            // its cap. Otherwise it returns true, even if no material could be made.
            if (PatchGuard.IsDisabled(Feature)) return false;

            // Each kind's queue holds end times in the order added. Every burst lasts
            // BurstSeconds, so they are also in time order, and pruning only needs to look at the
            // head.
            if (!BurstsEnd.TryGetValue(kind, out Queue<float> ends)) BurstsEnd[kind] = ends = new Queue<float>();
            while (ends.Count > 0 && ends.Peek() <= Time.time) ends.Dequeue();
            // For example, six bursts within 4.5 s fill the cap and a seventh unforced call
            // returns false. A forced burst is still enqueued, so the queue can grow past six.
            if (ends.Count >= MaxBursts && !always) return false;

            // The slot is taken before the system is built, so a burst with no material still
            // counts toward the cap.
            ends.Enqueue(Time.time + BurstSeconds);

            // The object initializer sets the position on the new object's existing transform.
            GameObject go = new GameObject("TempestRite_MoteBurst") { transform = { position = at } };
            UnityEngine.ParticleSystem particles = MoteSystem(go, color, 0.6f * scale,
                false, Shapes.TryGetValue(kind, out Shape shape) ? shape : Shape.Dot);
            if (particles)
            {
                ParticleSystem.MainModule main = particles.main;
                // Speed and size scale the ranges that Behave set, and lifetime is capped at 1.5
                // to 3 s so it fits inside BurstSeconds.
                main.startSpeed = new ParticleSystem.MinMaxCurve(main.startSpeed.constantMin * scale, main.startSpeed.constantMax * scale);
                main.startSize = new ParticleSystem.MinMaxCurve(main.startSize.constantMin * BurstSize * scale, main.startSize.constantMax * BurstSize * scale);
                main.startLifetime = new ParticleSystem.MinMaxCurve(
                    Mathf.Min(1.5f, main.startLifetime.constantMin), Mathf.Min(3f, main.startLifetime.constantMax));
                particles.Play();
                // A one-shot emit rather than a rate, of round(6 × scale) motes with a minimum of
                // 3. Scale 1 gives 6, RestedPuff's 1.3 gives 8, and 0.3 gives 3.
                particles.Emit(Mathf.Max(3, Mathf.RoundToInt(BurstMotes * scale)));
            }
            // Destroyed after 4.5 s in every case, including when particles is null.
            UnityEngine.Object.Destroy(go, BurstSeconds);
            return true;
        }

        /// <summary>
        /// Returns the cached material for a shape, rebuilding it if the cached one was destroyed.
        /// Rested borrows the game's rested icon through KinshipMotes; every other shape gets a
        /// texture painted by Pixel under Sprites/Default. Returns null when that shader cannot be
        /// found.
        /// </summary>
        private static Material MoteMaterial(Shape shape)
        {
            if (MoteMaterials.TryGetValue(shape, out Material existing) && existing) return existing;

            if (shape == Shape.Rested)
            {
                // The resting mote is a card: the game's own rested icon.
                Material card = KinshipMotes.Material("RestedMote", KinshipMotes.RestedIcon());
                if (card) MoteMaterials[shape] = card;
                // A failed card is not cached, so the icon is tried again on the next call;
                // meanwhile the Dot material stands in.
                return card ? card : MoteMaterial(Shape.Dot);
            }

            // Every other shape is drawn into a small texture of its own.
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) return null;

            // 32 × 32 RGBA32 keeps each shape's texture to 4096 bytes.
            const int size = 32;
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = $"TempestRite_Mote{shape}",
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            var pixels = new Color[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int column = 0; column < size; column++)
                {
                    // Maps each texel centre into -1..1, so column 0 gives -0.96875, column 31
                    // gives 0.96875 and (0,0) is the middle of the texture. Unity's row 0 is the
                    // bottom row, so positive y points up.
                    float x = (column + 0.5f) / size * 2f - 1f;
                    float y = (row + 0.5f) / size * 2f - 1f;
                    pixels[row * size + column] = Pixel(shape, x, y);
                }
            }
            texture.SetPixels(pixels);
            // Uploads without mipmaps and drops the CPU copy of the pixels, which are never read
            // again.
            texture.Apply(false, true);

            // Same shader and queue as the ring material; the mostly white texture is tinted per
            // particle by its start colour.
            var material = new Material(shader)
            {
                name = $"TempestRite_Motes{shape}",
                mainTexture = texture,
                renderQueue = 3100,
                hideFlags = HideFlags.HideAndDontSave
            };
            MoteMaterials[shape] = material;
            return material;
        }

        // The notch cut into a feather's vane.
        private static float Notch(float u, float v, float at)
        {
            // Returns a width factor of 0.45 on the slanted line u − 0.6·|v| = at, rising linearly
            // to 1 at 0.12 from it, so the vane pinches in along that line.
            return Mathf.Clamp01(Mathf.Abs(u - Mathf.Abs(v) * 0.6f - at) / 0.12f) * 0.55f + 0.45f;
        }

        /// <summary>
        /// Approximate signed distance to an axis-aligned ellipse: negative inside, zero on the
        /// edge, positive outside, scaled by the smaller radius so a circle gives its true
        /// distance. A circle of radius 0.3 gives -0.3 at its centre. Pixel merges these with Min
        /// for a union and Max for an intersection.
        /// </summary>
        private static float Oval(float x, float y, float cx, float cy, float rx, float ry)
        {
            float a = (x - cx) / rx, b = (y - cy) / ry;
            return (Mathf.Sqrt(a * a + b * b) - 1f) * Mathf.Min(rx, ry);
        }

        // An ellipse with its own axis turned by `angle`.
        private static float Leaflet(float x, float y, float cx, float cy, float rx, float ry, float angle)
        {
            // Rotates the point into the ellipse's own frame by angle, in radians, before
            // measuring.
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            float dx = x - cx, dy = y - cy;
            return Oval(dx * cos + dy * sin, -dx * sin + dy * cos, 0f, 0f, rx, ry);
        }

        /// <summary>
        /// Signed distance to a capsule: the distance to segment a–b, minus r.
        /// </summary>
        private static float Stroke(float x, float y, float ax, float ay, float bx, float by, float r)
        {
            float dx = bx - ax, dy = by - ay;
            // The projection onto the segment is clamped to 0..1, so points beyond either end
            // measure to that endpoint.
            float t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            float px = ax + t * dx, py = ay + t * dy;
            return Mathf.Sqrt((x - px) * (x - px) + (y - py) * (y - py)) - r;
        }

        /// <summary>
        /// Colour of one texel of a shape at (dx, dy) in -1..1, with y up. RGB is a brightness that
        /// the particle colour tints, and alpha is coverage. Most shapes turn a signed distance d
        /// into alpha with Clamp01(0.5 − d·k). With k = 20, alpha is 1 at d = −0.025, 0.5 on the
        /// edge and 0 at +0.025, a ramp narrower than one texel (2/32 = 0.0625).
        /// </summary>
        private static Color Pixel(Shape shape, float dx, float dy)
        {
            float distance = Mathf.Sqrt(dx * dx + dy * dy);
            // Radial falloff, 1 at the centre and 0 from the unit circle outward; squared, it
            // gives the soft glow that several shapes add.
            float soft = Mathf.Clamp01(1f - distance);
            switch (shape)
            {
                case Shape.Leaf:
                {
                    // A point at each end, thin through the middle, with a vein down the centre.
                    float width = 0.42f * (1f - dy * dy);
                    // The half-width 0.42·(1 − dy²) is widest at the middle and zero at dy = ±1.
                    // The second factor clips the tips at |dy| = 0.95, and the ×12 softens both
                    // edges.
                    float coverage = Mathf.Clamp01((width - Mathf.Abs(dx)) * 12f) * Mathf.Clamp01((0.95f - Mathf.Abs(dy)) * 12f);
                    // The vein is brightness 0.6 within 0.05 of the centre line; elsewhere
                    // brightness fades from 1 to 0.75 toward the edge.
                    float vein = Mathf.Abs(dx) < 0.05f ? 0.6f : 1f - 0.25f * Mathf.Abs(dx) / Mathf.Max(0.05f, width);
                    return new Color(vein, vein, vein, coverage);
                }
                case Shape.Bubble:
                {
                    // A ring stroke with its own highlight in the upper-left bend.
                    float ring = Mathf.Exp(-Mathf.Pow((distance - 0.78f) / 0.09f, 2f));
                    // A faint 0.12 fill inside radius 0.8, under a Gaussian ring that peaks at
                    // radius 0.78.
                    float body = distance < 0.8f ? 0.12f : 0f;
                    // Glint centred at (−0.35, 0.35), up and to the left since y points up, fading
                    // out by 0.18 from there.
                    float gdx = dx + 0.35f, gdy = dy - 0.35f;
                    float glint = Mathf.Clamp01(1f - Mathf.Sqrt(gdx * gdx + gdy * gdy) / 0.18f);
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(ring, body) + glint));
                }
                case Shape.Heart:
                {
                    // Mirroring dx makes the heart symmetric; the shift by 0.88 and the scale of
                    // 0.65 fit it into the texture with its point near dy = −0.88.
                    float hx = Mathf.Abs(dx) * 0.65f, hy = (dy + 0.88f) * 0.65f;
                    // Above the line hx + hy = 1 the distance is to a lobe circle of radius √2/4
                    // at (0.25, 0.75). Below it, the distance is to the nearer of the top point
                    // and the diagonal, signed by which side of hx = hy the texel lies. The
                    // pattern match only names s for reuse.
                    float f = hx + hy > 1f
                        ? Mathf.Sqrt((hx - 0.25f) * (hx - 0.25f) + (hy - 0.75f) * (hy - 0.75f)) - Mathf.Sqrt(2f) / 4f
                        : (0.5f * Mathf.Max(hx + hy, 0f)) is float s
                            ? Mathf.Sqrt(Mathf.Min(hx * hx + (hy - 1f) * (hy - 1f), (hx - s) * (hx - s) + (hy - s) * (hy - s))) * Mathf.Sign(hx - hy)
                            : 0f;
                    // Shading darkens by up to 25% toward the lower right.
                    float shade = 1f - 0.25f * Mathf.Clamp01((dx - dy + 0.6f) * 0.6f);
                    return new Color(shade, shade, shade, Mathf.Clamp01(0.5f - f * 24f));
                }
                case Shape.Star:
                {
                    // Two thin beams, horizontal and vertical, each 1/12 wide at the centre and
                    // tapering to nothing at the texture's edge.
                    float beams = Mathf.Max(
                        Mathf.Clamp01(1f - Mathf.Abs(dy) * 12f) * Mathf.Clamp01(1f - Mathf.Abs(dx)),
                        Mathf.Clamp01(1f - Mathf.Abs(dx) * 12f) * Mathf.Clamp01(1f - Mathf.Abs(dy)));
                    // A central sparkle reaching to distance 1/2.2, about 0.45, sharpened by
                    // squaring.
                    float sparkle = Mathf.Pow(Mathf.Clamp01(1f - distance * 2.2f), 2f);
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(beams, sparkle)));
                }
                case Shape.Amber:
                {
                    // The rough drop silhouette, shaded with a bright lump.
                    float drop = dy <= -0.3f
                        ? Mathf.Sqrt(Mathf.Max(0f, 0.36f - (dy + 0.3f) * (dy + 0.3f)))
                        : 0.6f * Mathf.Clamp01((0.95f - dy) / 1.25f);
                    // Below dy = −0.3 the silhouette is a circle of radius 0.6; above that, the
                    // half-width tapers linearly to zero at dy = 0.95. Both parts give 0.6 at dy =
                    // −0.3, so the outline has no step, and d is positive inside.
                    float d = drop - Mathf.Abs(dx);
                    float coverage = Mathf.Clamp01(d * 14f);
                    float shade = 0.6f + 0.4f * Mathf.Sqrt(Mathf.Clamp01(d / Mathf.Max(0.05f, drop)));
                    float ldx = dx + 0.15f, ldy = dy + 0.05f;
                    // A bright lump near (−0.15, −0.05), squeezed to half as wide as it is tall.
                    float lump = Mathf.Clamp01(1f - Mathf.Sqrt(ldx * ldx * 4f + ldy * ldy) / 0.22f);
                    float bright = Mathf.Clamp01(shade + lump);
                    return new Color(bright, bright, bright, coverage);
                }
                case Shape.Paw:
                {
                    // One pad oval plus four toe ovals, merged with Min.
                    float f = Oval(dx, dy, 0f, -0.32f, 0.36f, 0.28f);
                    f = Mathf.Min(f, Oval(dx, dy, -0.47f, 0.12f, 0.13f, 0.17f));
                    f = Mathf.Min(f, Oval(dx, dy, 0.47f, 0.12f, 0.13f, 0.17f));
                    f = Mathf.Min(f, Oval(dx, dy, -0.17f, 0.45f, 0.14f, 0.19f));
                    f = Mathf.Min(f, Oval(dx, dy, 0.17f, 0.45f, 0.14f, 0.19f));
                    float shade = 1f - 0.2f * Mathf.Clamp01((dx - dy + 0.8f) * 0.5f);
                    return new Color(shade, shade, shade, Mathf.Clamp01(0.5f - f * 20f));
                }
                case Shape.Fly:
                {
                    // Body and head ovals are merged; the wings form a separate union drawn at
                    // half alpha.
                    float body = Mathf.Min(Oval(dx, dy, 0f, -0.12f, 0.2f, 0.4f), Oval(dx, dy, 0f, 0.36f, 0.16f, 0.14f));
                    float wing = Mathf.Min(Oval(dx, dy, -0.36f, 0.02f, 0.34f, 0.2f), Oval(dx, dy, 0.36f, 0.02f, 0.34f, 0.2f));
                    float body01 = Mathf.Clamp01(0.5f - body * 20f);
                    float wing01 = Mathf.Clamp01(0.5f - wing * 20f) * 0.5f;
                    // Outside the body only the wing shows, in full white. Over the body the shade
                    // darkens toward 0.25, so the body reads darker than the wings.
                    if (body01 <= 0f) return new Color(1f, 1f, 1f, wing01);
                    float shade = Mathf.Lerp(1f, 0.25f, body01);
                    return new Color(shade, shade, shade, Mathf.Max(body01, wing01));
                }
                case Shape.Ghost:
                {
                    // t runs from 0 at dy = 0.25, where the cloth begins, to 1 at dy = −0.9. It
                    // drives the sway, the taper of the half-width from 0.34 to 0.04, and the fade
                    // toward the hem.
                    float t = Mathf.Clamp01((0.25f - dy) / 1.15f);
                    float sway = Mathf.Sin(t * Mathf.PI * 1.4f) * 0.14f * t;
                    // Rounded head and a swaying, tapering hem.
                    float cloth = Mathf.Max(Mathf.Abs(dx - sway) - Mathf.Lerp(0.34f, 0.04f, t), dy - 0.25f);
                    // Cuts the cloth off below dy = −0.92.
                    cloth = Mathf.Max(cloth, -0.92f - dy);
                    float d = Mathf.Min(Oval(dx, dy, 0f, 0.42f, 0.31f, 0.31f), cloth);
                    // Two raised-arm strokes, joined to the head and the cloth.
                    d = Mathf.Min(d, Mathf.Min(
                        Stroke(dx, dy, -0.22f, 0.12f, -0.6f, 0.62f, 0.09f),
                        Stroke(dx, dy, 0.22f, 0.12f, 0.6f, 0.62f, 0.09f)));
                    // Alpha falls to a quarter at the hem, where t = 1.
                    float alpha = Mathf.Clamp01(0.5f - d * 20f) * Mathf.Lerp(1f, 0.25f, t * t);
                    // The eyes and the open mouth.
                    float hole = Mathf.Min(
                        Mathf.Min(Oval(dx, dy, -0.12f, 0.47f, 0.07f, 0.1f), Oval(dx, dy, 0.12f, 0.47f, 0.07f, 0.1f)),
                        Oval(dx, dy, 0f, 0.26f, 0.06f, 0.09f));
                    // The eyes and mouth remove up to 85% of alpha rather than all of it, so the
                    // face stays faintly filled.
                    alpha *= 1f - 0.85f * Mathf.Clamp01(0.5f - hole * 30f);
                    float shading = 1f - 0.2f * Mathf.Clamp01(t);
                    return new Color(shading, shading, shading, alpha);
                }

                case Shape.Feather:
                {
                    // A quill: a notched, tapering vane along a curved shaft.
                    const float angle = 0.7f;
                    float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                    // Rotates the texel by 0.7 rad so the quill lies on a diagonal, then bends y
                    // quadratically toward the tip to curve the shaft.
                    float x = dx * cos + dy * sin, y = -dx * sin + dy * cos;
                    y -= 0.1f * Mathf.Pow(Mathf.Clamp01((x + 0.2f) / 1.1f), 2f);
                    float along = Mathf.Clamp01((x + 0.45f) / 1.35f);
                    // The vane width follows sin(π·along) raised to the 0.6 power and thins by 35%
                    // toward the tip; along is 0 at x = −0.45 and 1 at x = 0.9.
                    float width = Mathf.Pow(Mathf.Sin(along * Mathf.PI), 0.6f) * (1f - 0.35f * along);
                    // One notch on the upper side and two on the lower, each narrowing the vane by
                    // up to 55% along a slanted line.
                    float notch = y > 0f ? Notch(x, y, 0.25f) : Mathf.Min(Notch(x, y, -0.05f), Notch(x, y, 0.5f));
                    // The upper side of the vane is wider (0.4) than the lower side (0.3).
                    float halfWidth = (y > 0f ? 0.4f : 0.3f) * width * notch;
                    float barb = Mathf.Max(Mathf.Abs(y) - halfWidth, Mathf.Max(-(x + 0.45f), x - 0.9f));
                    // stem is a thin bar along the centre line; shaft is a faint stretched oval at
                    // the quill's base, added at 45% alpha on the next lines.
                    float stem = Mathf.Max(Mathf.Abs(y) - 0.05f, Mathf.Abs(x + 0.02f) - 0.94f);
                    float shaft = Mathf.Sqrt((x + 0.5f) * (x + 0.5f) / 1.69f + y * y) - 0.26f;
                    float coverage = Mathf.Max(Mathf.Max(Mathf.Clamp01(0.5f - barb * 22f), Mathf.Clamp01(0.5f - stem * 30f)), Mathf.Clamp01(0.5f - shaft * 12f) * 0.45f);
                    // Sine stripes slanted by |y| give the barbs a ±18% brightness texture.
                    float barbs = 0.82f + 0.18f * Mathf.Sin((x - Mathf.Abs(y) * 1.1f) * 28f);
                    float shade = stem < 0f ? 1f : barbs * (1f - 0.3f * Mathf.Clamp01(Mathf.Abs(y) / Mathf.Max(0.05f, halfWidth)));
                    return new Color(shade, shade, shade, coverage);
                }
                // A solid core out to radius 0.32 inside a squared soft glow at 75%.
                case Shape.Wisp:
                {
                    // A bright core in a soft glow.
                    float core = Mathf.Clamp01((0.32f - distance) * 8f);
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(core, soft * soft * 0.75f)));
                }
                case Shape.Sprout:
                {
                    // A stem with two leaves.
                    float stem = Stroke(dx, dy, 0f, -0.9f, 0.04f, 0.12f, 0.07f);
                    // Two leaves tilted ±0.6 rad on either side of a slightly leaning stem stroke.
                    float left = Leaflet(dx, dy, -0.3f, 0.32f, 0.36f, 0.17f, -0.6f);
                    float right = Leaflet(dx, dy, 0.3f, 0.4f, 0.3f, 0.15f, 0.6f);
                    float leaves = Mathf.Min(left, right);
                    float d = Mathf.Min(stem, leaves);
                    // Leaves are shaded brighter toward the top, and the stem is a flat 0.72.
                    float shade = leaves < stem ? 1f - 0.2f * Mathf.Clamp01((0.6f - dy) * 0.8f) : 0.72f;
                    return new Color(shade, shade, shade, Mathf.Clamp01(0.5f - d * 20f));
                }
                case Shape.Down:
                {
                    // A soft puff: bright fluff with wisps radiating from it.
                    float wisp = Mathf.Pow(Mathf.Abs(Mathf.Sin(Mathf.Atan2(dy, dx) * 4.5f)), 6f) * Mathf.Clamp01(1f - distance) * 0.8f;
                    // |sin(4.5·angle)| has nine peaks round the circle, so nine wisps radiate from
                    // a core of radius 0.35; the sixth power thins them.
                    float fluff = Mathf.Clamp01((0.35f - distance) * 5f);
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(fluff, wisp + soft * soft * 0.35f)));
                }
                case Shape.Bolt:
                {
                    // A shaft with an arrowhead at the top and fletching at the bottom.
                    float shaft = Stroke(dx, dy, 0f, -0.85f, 0f, 0.45f, 0.07f);
                    // An arrowhead triangle between dy 0.4 and 0.92 with half-width (0.92 −
                    // dy)·0.5, which is 0.26 at its base.
                    float head = Mathf.Max(Mathf.Abs(dx) - (0.92f - dy) * 0.5f, Mathf.Max(0.4f - dy, dy - 0.92f));
                    // Two fletching strokes splaying from (0, −0.55) to (±0.28, −0.9).
                    float notch = Mathf.Min(Stroke(dx, dy, 0f, -0.55f, -0.28f, -0.9f, 0.06f), Stroke(dx, dy, 0f, -0.55f, 0.28f, -0.9f, 0.06f));
                    float d = Mathf.Min(Mathf.Min(shaft, head), notch);
                    // Where the head is the nearest part it is shaded 0.75, against 1 for the
                    // shaft and fletching.
                    float shade = head < Mathf.Min(shaft, notch) ? 0.75f : 1f;
                    return new Color(shade, shade, shade, Mathf.Clamp01(0.5f - d * 20f));
                }
                case Shape.Drop:
                {
                    // The drop, its tail and a round sheen.
                    float capsule = Mathf.Clamp01(((dy <= -0.25f ? Mathf.Sqrt(Mathf.Max(0f, 0.3f - (dy + 0.25f) * (dy + 0.25f))) : 0.55f * Mathf.Clamp01((0.85f - dy) / 1.1f)) - Mathf.Abs(dx)) * 12f);
                    // Built like amber: a round base below dy = −0.25 tapering to a point at 0.85,
                    // a sheen at (−0.15, −0.1) lifting brightness from 0.75 to 1, and a faint soft
                    // glow underneath.
                    float ldx = dx + 0.15f, ldy = dy + 0.1f;
                    float sheen = Mathf.Clamp01(1f - Mathf.Sqrt(ldx * ldx * 4f + ldy * ldy) / 0.25f);
                    return new Color(1f, 1f, 1f, Mathf.Clamp01(Mathf.Max(capsule * (0.75f + 0.25f * sheen), soft * soft * 0.4f)));
                }
                case Shape.Tar:
                {
                    // A charred blob with two drips and a glowing lick of flame on top.
                    float body = Oval(dx, dy, 0f, -0.05f, 0.62f, 0.4f) - 0.04f * Mathf.Sin(dx * 9f);
                    // Two drips, each a vertical stroke ending in a bead oval.
                    float legs = Mathf.Min(Mathf.Min(Stroke(dx, dy, -0.3f, -0.2f, -0.3f, -0.62f, 0.09f), Oval(dx, dy, -0.3f, -0.68f, 0.13f, 0.14f)),
                        Mathf.Min(Stroke(dx, dy, 0.28f, -0.25f, 0.28f, -0.48f, 0.08f), Oval(dx, dy, 0.28f, -0.53f, 0.11f, 0.12f)));
                    float d = Mathf.Min(body, legs);
                    // A round lick of flame at (0.12, 0.38), drawn beneath the charred body.
                    float lick = Oval(dx, dy, 0.12f, 0.38f, 0.3f, 0.3f);
                    float coverage = Mathf.Clamp01(0.5f - d * 20f), licked = Mathf.Clamp01(0.5f - lick * 20f);
                    float shade = 1f - 0.45f * Mathf.Clamp01((dx - dy + 0.8f) * 0.6f);
                    // The flame colour is fixed rather than white and brightens toward the lick's
                    // centre. This and the charred colours are why Behave gives tar a near-white
                    // start colour.
                    Color burning = new Color(1f, 0.78f, 0.3f) * Mathf.Lerp(0.6f, 1.1f, Mathf.Clamp01(-lick / 0.12f)) * shade;
                    burning.a = licked;
                    // The body colour runs from dark brown at the core to a lighter brown within
                    // 0.08 of the edge.
                    Color charred = Color.Lerp(new Color(0.13f, 0.09f, 0.06f), new Color(0.5f, 0.32f, 0.14f), Mathf.Clamp01(1f + d / 0.08f) * 0.7f) * shade;
                    // Adds a pale highlight of up to 70% along the rim of an inner oval, only on
                    // its upper-left part.
                    charred = Color.Lerp(charred, new Color(0.85f, 0.8f, 0.7f), Mathf.Clamp01(1f - Mathf.Abs(Oval(dx, dy, -0.08f, -0.02f, 0.44f, 0.26f)) / 0.06f) * Mathf.Clamp01((dy + 0.02f) * 6f) * Mathf.Clamp01(-dx * 4f) * 0.7f);
                    charred.a = coverage;
                    // Charred is composited over burning: the combined alpha is a_c + a_b(1 −
                    // a_c), and the colours are weighted by their alpha and then divided back out.
                    // A texel covered by neither returns clear.
                    float resolved = charred.a + burning.a * (1f - charred.a);
                    if (resolved <= 0f) return Color.clear;
                    Color over = (charred * charred.a + burning * burning.a * (1f - charred.a)) / resolved;
                    over.a = resolved;
                    return over;
                }
                // Below dy = −0.35 the base is round with radius 0.5; above it, the half-width
                // tapers to zero at dy = 0.95. Both parts give 0.5 at the seam.
                case Shape.Flame:
                {
                    // A rounded tongue widest at the base, swaying as it rises, hottest at its root.
                    float wisps = dy <= -0.35f
                        ? Mathf.Sqrt(Mathf.Max(0f, 0.25f - (dy + 0.35f) * (dy + 0.35f)))
                        : 0.5f * Mathf.Pow(Mathf.Clamp01((0.95f - dy) / 1.3f), 0.8f);
                    // The centre line sways by up to 0.12, with a sine whose reach grows with
                    // height above dy = −0.35.
                    float wisp = 0.12f * Mathf.Sin((dy + 0.35f) * 3f) * Mathf.Clamp01(dy + 0.35f);
                    float d = wisps - Mathf.Abs(dx - wisp);
                    float coverage = Mathf.Clamp01(d * 12f);
                    // heat is positive inside a small oval at the root, making the base the
                    // brightest part; overall brightness stays between 0.7 and 1.
                    float heat = Mathf.Clamp01(-Oval(dx, dy, 0f, -0.4f, 0.22f, 0.3f) * 8f);
                    float hot = Mathf.Lerp(0.7f, 1f, Mathf.Clamp01(heat + Mathf.Clamp01(d / 0.3f) * 0.4f));
                    return new Color(hot, hot, hot, coverage);
                }
                case Shape.Moon:
                {
                    // A crescent: one circle with another cut out of it, in a faint halo.
                    float outer = Oval(dx, dy, 0f, 0f, 0.62f, 0.62f);
                    float cut = Oval(dx, dy, 0.32f, 0.12f, 0.52f, 0.52f);
                    // Max(outer, −cut) subtracts the offset circle from the outer one, leaving a
                    // crescent whose hollow faces the upper right.
                    float d = Mathf.Max(outer, -cut);
                    float alpha = Mathf.Clamp01(Mathf.Max(Mathf.Clamp01(0.5f - d * 20f), soft * soft * 0.25f));
                    return new Color(1f, 1f, 1f, alpha);
                }
                default:
                    // Dot, and any shape without a case above including Ember, becomes a soft
                    // round spot with alpha (1 − distance)², for example 0.25 at half radius.
                    return new Color(1f, 1f, 1f, soft * soft);
            }
        }
    }
}
