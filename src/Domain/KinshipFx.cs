/*
 * Plays short local effects for kinship rites. Show picks a routine by WeatherKind, and each
 * routine borrows effect lists, particles and sounds from game prefabs, copies them through Local
 * or Embers, and queues follow-up steps with After. Timed work lives in four static lists: delayed
 * actions, fading lights, fading sounds and HUD pulses. These advance only when Update is called,
 * so some caller must invoke Update every frame for delayed steps, light curves, sound fades and
 * icon pulses to happen. Looked-up prefabs and components are cached in static fields, and
 * ClearSession empties the lists, destroys what they hold and drops those caches so the next
 * session looks them up again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LanleRel.TempestRite.Domain
{
    // Client-side show for the kinship rites: lights, embers, sounds and HUD pulses shown next to the
    // player the rite is about. Nothing here changes the game; the effects are the game's own prefabs,
    // instantiated locally with their network parts stripped.
    internal static class KinshipFx
    {
        /// <summary>
        /// Key passed to PatchGuard: Update skips all timed work while this feature is disabled,
        /// and reports its exceptions under this name.
        /// </summary>
        private const string Feature = "Kinship rites show";

        /// <summary>
        /// Values of Show's detail for a rally horn rite; Rally shows nothing for any other value.
        /// </summary>
        internal const int RallyLeaving = 1;
        internal const int RallyRisen = 2;

        private const string SkalMead = "MeadTamer";
        private const string FeastMead = "MeadTrollPheromones";
        private const string AnvilMead = "MeadBugRepellent";

        private const string FirePrefab = "fire_pit";   // the embers
        private const string ForgePrefab = "forge";      // the anvil's repair sound

        // For the drum's own sound: the mixer group is read off this prefab's audio source.
        private const string MixerFrom = "sfx_secretfound";

        /// <summary>
        /// Height above the player's origin, in world units, where lights and sparks are centred on
        /// the body.
        /// </summary>
        private const float Chest = 1.2f;
        /// <summary>
        /// Durations in seconds: how long mead effects and motes run, how long the anvil's mead
        /// effect runs before its lights fade over AnvilLightFade, and when Skal's second flare
        /// fires.
        /// </summary>
        private const float MotesSeconds = 4f;
        private const float AnvilSeconds = 1.5f;
        private const float AnvilLightFade = 1.2f;
        private const float SkalFlareAt = 0.8f;
        /// <summary>
        /// Pillar is skipped when the local player is farther than this from the rite; DrumVolume
        /// is the drum source's volume on Unity's 0 to 1 scale.
        /// </summary>
        private const float PillarRange = 80f;
        private const float DrumVolume = 0.85f;

        /// <summary>
        /// Lookup caches. Each value with its missing flag lets a failed lookup be logged once and
        /// not retried until ClearSession resets the flag; _setData holds the reflected
        /// AudioClip.SetData method.
        /// </summary>
        private static ItemDrop.ItemData.SharedData _sledge;
        private static bool _sledgeMissing;

        private static AudioClip _drumClip;
        private static AudioSource _drumSource;
        private static bool _drumFailed;
        private static MethodInfo _setData;

        /// <summary>
        /// The ember template is one particle object cloned from fire_pit; _fire is shared by
        /// FlareUp and Crackle, and _forge serves AnvilRing.
        /// </summary>
        private static GameObject _emberTemplate;
        private static bool _emberMissing;
        private static Fireplace _fire;
        private static CraftingStation _forge;

        private static readonly Color SkalColor = new Color(1f, 0.55f, 0.18f);
        private static readonly Color SkyCallColor = new Color(0.62f, 0.32f, 1f);
        private static readonly Color AnvilColor = new Color(1f, 0.18f, 0.12f);
        private static readonly Color FeastColor = new Color(1f, 0.82f, 0.2f);
        private static readonly Color RallyColor = new Color(1f, 0.82f, 0.38f);

        /// <summary>
        /// Items whose icons Eldhrimnir shows; Sledges is in order of preference, and the first one
        /// the game has is used.
        /// </summary>
        private static readonly string[] FeastItems = { "CookedMeat", "Bread", "OnionSoup" };
        private static readonly string[] Sledges = { "SledgeDemolisher", "SledgeIron", "SledgeStagbreaker" };

        // The anvil's strikes: when, which repair clip, its pitch, the sparks' size and the light's peak.
        private static readonly (float At, int Clip, float Pitch, float Sparks, float Light)[] Strikes =
        {
            (0.3f, 0, 0.95f, 1.8f, 2.5f),
            (1.3f, 1, 1.1f, 2.5f, 4f),
        };

        /// <summary>
        /// Pending work driven by Update. Due is a scratch list: RunDue moves ready entries out of
        /// Laters before running them, so an action that calls After while running only adds to
        /// Laters and does not disturb the loop.
        /// </summary>
        private static readonly List<Later> Laters = new List<Later>();
        private static readonly List<Lit> Lights = new List<Lit>();
        private static readonly List<Sound> Sounds = new List<Sound>();
        private static readonly List<Pulse> Pulses = new List<Pulse>();
        private static readonly List<Later> Due = new List<Later>();

        /// <summary>
        /// The default arm covers RallyHorn and any other kind, so every kind gets a colour.
        /// </summary>
        internal static Color ColorOf(WeatherKind kind)
        {
            return kind switch
            {
               WeatherKind.Skal => SkalColor,
               WeatherKind.SkyCall => SkyCallColor,
               WeatherKind.AnvilSpark => AnvilColor,
               WeatherKind.Eldhrimnir => FeastColor,
               _ => RallyColor,
            };
        }

        // A pillar of embers and light at the rite's place, for the local player when near enough.
        internal static void Pillar(WeatherKind kind, Vector3 position)
        {
            // With no local player, or more than PillarRange (80 units) away from it, nothing is
            // shown.
            Player local = Player.m_localPlayer;
            if (!local || Vector3.Distance(local.transform.position, position) > PillarRange)
            {
                return;
            }

            // A null parent makes the offsets world positions: embers start 0.6 above the spot for
            // 3 seconds, and a flash burns 2.5 above it for 3.5 seconds.
            Color color = ColorOf(kind);
            Embers(null, position + Vector3.up * 0.6f, color, 3f, 70f, 4.5f, 1.8f, 0.35f);
            Flash(null, position + Vector3.up * 2.5f, color, 4f, 14f, 3.5f, 0.1f);
        }

        /// <summary>
        /// detail means something different per kind: for SkyCall an int passed to
        /// ObjectDB.GetStatusEffect, for Eldhrimnir a food count, for RallyHorn RallyLeaving or
        /// RallyRisen; Skal and AnvilSpark ignore it.
        /// </summary>
        internal static void Show(Player player, WeatherKind kind, int detail)
        {
            // mine matters only for HUD pulses on the local player's own HUD, so SkyCall and
            // Eldhrimnir pulse icons only when the rite is about that player.
            bool mine = player == Player.m_localPlayer;

            // Kinds not listed here show nothing.
            switch (kind)
            {
                case WeatherKind.Skal: Skal(player); break;
                case WeatherKind.SkyCall: SkyCall(player, detail, mine); break;
                case WeatherKind.AnvilSpark: AnvilSpark(player); break;
                case WeatherKind.Eldhrimnir: Eldhrimnir(player, detail, mine); break;
                case WeatherKind.RallyHorn: Rally(player, detail); break;
            }
        }

        // The tamer mead's effect, the fire's crackle, and a flare a moment later. No mob is spawned.
        private static void Skal(Player player)
        {
            // The rested icon is the picture for heart particles, or for rising motes when the
            // mead effect has no hearts.
            MeadEffect(player, SkalMead, SkalColor, MotesSeconds, KinshipMotes.RestedIcon());
            Crackle(player);

            // First a long flickering glow: peak 2.5, range 7, lasting 6.5 seconds with a 0.4
            // second rise.
            Flash(player.transform, Vector3.up * Chest, SkalColor, 2.5f, 7f, 6.5f, 0.4f, true);
            // The player may be destroyed by the time the flare fires 0.8 seconds later, so the
            // closure checks it first.
            After(SkalFlareAt, () =>
            {
                if (!player)
                {
                    return;
                }

                FlareUp(player);
                Flash(player.transform, Vector3.up * Chest, SkalColor, 6f, 12f, 1.4f, 0.08f);
                Embers(player.transform, Vector3.up * 0.1f, SkalColor, 0.9f, 90f, 5f, 1.3f, 0.4f);
                Shake(player.transform.position, 10f, 0.2f);
            });
        }

        // The sledge's slam twice - the second one sound only - with a flare, embers and a shake.
        internal static void Kindle(Player player)
        {
            Color fire = new Color(1f, 0.42f, 0.1f);

            FlareUp(player);
            // The first slam at scale 2.2 and pitch 0.75 shows everything; 0.06 seconds later a
            // sound-only slam at pitch 0.55 thickens the hit. Its scale of 3 has no effect,
            // because SledgeSlam returns before scaling in sound-only mode.
            SledgeSlam(player, fire, 2.2f, 0.75f);
            After(0.06f, () =>
            {
                if (player)
                {
                    SledgeSlam(player, fire, 3f, 0.55f, true);
                }
            });
            Shake(player.transform.position, 25f, 1.4f);

            Flash(player.transform, Vector3.up * Chest, fire, 7f, 12f, 1.8f, 0.08f, true);
            Embers(player.transform, Vector3.up * 0.2f, fire, 1.2f, 120f, 5.5f, 1.4f, 0.6f);
            // Two ember bursts: one attached near the feet, and one left in the world at the spot
            // with a wider 1.6 spread.
            Embers(null, player.transform.position + Vector3.up * 0.1f, new Color(1f, 0.75f, 0.3f), 0.5f, 160f, 3f, 1f, 1.6f);
        }

        // The sledge's own hit effects, thrown locally in the given hue and scale. With soundOnly only the
        // effects that carry a sound are shown, and their renderers and lights are switched off.
        private static void SledgeSlam(Player player, Color color, float scale, float pitch, bool soundOnly = false)
        {
            // Null when the game has none of the listed sledges; then nothing is shown.
            ItemDrop.ItemData.SharedData sledge = Sledge();
            if (sledge == null)
            {
                return;
            }

            // Both the item's own trigger effects and its attack's trigger effects are copied.
            foreach (EffectList list in new[] { sledge.m_triggerEffect, sledge.m_attack.m_triggerEffect })
            {
                foreach (EffectList.EffectData data in list.m_effectPrefabs)
                {
                    if (!data.m_enabled || !data.m_prefab)
                    {
                        continue;
                    }

                    // An effect counts as a sound when any child, active or not, has a ZSFX or an
                    // AudioSource.
                    bool hasSound = data.m_prefab.GetComponentInChildren<ZSFX>(true)
                        || data.m_prefab.GetComponentInChildren<AudioSource>(true);
                    if (soundOnly && !hasSound)
                    {
                        continue;
                    }

                    // The setup lambda runs while the copy is still inactive (see Local), so its
                    // changes are in place before any component wakes.
                    GameObject shown = Local(data.m_prefab, player, false, player.transform.position, fx =>
                    {
                        // Aoe components are removed from the copy along with the network parts
                        // Local strips.
                        Strip<Aoe>(fx);

                        foreach (AudioSource source in fx.GetComponentsInChildren<AudioSource>(true))
                        {
                            // Fully 3D sound, audible out to at least 60 units.
                            source.spatialBlend = 1f;
                            source.maxDistance = Mathf.Max(source.maxDistance, 60f);
                        }
                        foreach (ZSFX clip in fx.GetComponentsInChildren<ZSFX>(true))
                        {
                            // Both volume bounds are pinned to 1, the concurrency field is zeroed,
                            // and the pitch is set to the caller's value.
                            clip.m_maxConcurrentSources = 0;
                            clip.m_minVol = clip.m_maxVol = 1f;
                            clip.SetPitchModifier(pitch);
                        }

                        // Sound-only copies keep their audio but switch off renderers and lights,
                        // and skip the scaling below.
                        if (soundOnly)
                        {
                            foreach (Renderer renderer in fx.GetComponentsInChildren<Renderer>(true))
                            {
                                renderer.enabled = false;
                            }
                            foreach (Light light in fx.GetComponentsInChildren<Light>(true))
                            {
                                light.enabled = false;
                            }
                            return;
                        }

                        // scale multiplies the prefab's own scale and each light's range;
                        // Hierarchy scaling mode makes the particles follow the enlarged
                        // transform.
                        fx.transform.localScale *= scale;
                        foreach (Light light in fx.GetComponentsInChildren<Light>(true))
                        {
                            light.color = color;
                            light.range *= scale;
                        }
                        foreach (ParticleSystem system in fx.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ParticleSystem.MainModule main = system.main;
                            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                            main.startColor = Warmed(main.startColor, color);
                        }
                    });

                    if (shown)
                    {
                        // Each copy is destroyed after 6 seconds.
                        Object.Destroy(shown, 6f);
                    }
                }
            }
        }

        // The first sledge of the list that the game has, read once.
        private static ItemDrop.ItemData.SharedData Sledge()
        {
            // A cached result or a remembered miss returns at once; a null ObjectDB returns null
            // without marking a miss, so a later call tries again.
            if (_sledge != null || _sledgeMissing)
            {
                return _sledge;
            }

            if (!ObjectDB.instance)
            {
                return null;
            }

            foreach (string name in Sledges)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item != null)
                {
                    _sledge = item.m_itemData.m_shared;
                    return _sledge;
                }
            }

            // Marked missing, so the warning is logged once per session.
            _sledgeMissing = true;
            Plugin.ModLogger.LogWarning("Kinship rites show: no sledge found (" + string.Join(", ", Sledges) + "), the Second-Kindle Rite has no slam.");
            return null;
        }

        // Halfway between the particles' own colours and the given one, keeping their alpha.
        private static ParticleSystem.MinMaxGradient Warmed(ParticleSystem.MinMaxGradient from, Color color)
        {
            // Halfway blend: fire orange (1, 0.42, 0.1) over a white particle colour gives (1,
            // 0.71, 0.55), with the particle's own alpha.
            Color Warm(Color c) => WithAlpha(Color.Lerp(c, color, 0.5f), c.a);

            switch (from.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(Warm(from.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(Warm(from.colorMin), Warm(from.colorMax));
                // Gradients are reduced to their midpoint colour, warmed, then flattened by Keyed
                // into one colour that keeps the original alpha keys.
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        Keyed(from.gradientMin, Warm(from.gradientMin.Evaluate(0.5f))),
                        Keyed(from.gradientMax, Warm(from.gradientMax.Evaluate(0.5f))));
                // Remaining modes use the gradient field; when it is null the value is returned
                // unchanged.
                default:
                    return from.gradient != null
                        ? new ParticleSystem.MinMaxGradient(Keyed(from.gradient, Warm(from.gradient.Evaluate(0.5f))))
                        : from;
            }
        }

        // The fire_pit's fuel-added effect, shown at the player.
        private static void FlareUp(Player player)
        {
            // The fire_pit Fireplace is looked up lazily and cached in _fire, which Crackle
            // shares; if no scene or prefab exists yet, nothing shows and the next call tries
            // again.
            if (!_fire && ZNetScene.instance)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(FirePrefab);
                if (prefab != null)
                {
                    _fire = prefab.GetComponent<Fireplace>();
                }
            }

            if (_fire)
            {
                Spawn(_fire.m_fuelAddedEffects, player, 4f, true);
            }
        }

        // Lightning (or only its thunder when the lightning is not to be shown), then the status
        // effect's start effects; the local player's guardian icon pulses twice.
        private static void SkyCall(Player player, int power, bool mine)
        {
            // The lightning strike or thunder happens at once. The sparkles at 0.1 seconds and the
            // status effect at 0.6 seconds follow through After, and each checks that the player
            // still exists.
            Vector3 position = player.transform.position;
            if (PluginConfig.ShowBlessingLightning.IsOn())
            {
                BlessingLightning.Strike(position);
            }
            else
            {
                BlessingLightning.Thunder(position);
            }

            Shake(position, 25f, 1.2f);
            Flash(null, position + Vector3.up * 3f, SkyCallColor, 6f, 14f, 2.5f, 0.05f);
            After(0.1f, () =>
            {
                if (player)
                {
                    KinshipMotes.Sparkles(player, SkyCallColor, 2.5f);
                }
            });
            After(0.6f, () =>
            {
                if (!player)
                {
                    return;
                }

                // The status effect's start effects play at the player for 4 seconds, if ObjectDB
                // knows the id.
                StatusEffect effect = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(power) : null;
                if (effect)
                {
                    Spawn(effect.m_startEffects, player, 4f, true);
                }

                Flash(player.transform, Vector3.up * Chest, SkyCallColor, 3f, 8f, 3f, 0.1f);
                Embers(player.transform, Vector3.up * 0.1f, SkyCallColor, 1.5f, 40f, 3f, 1.4f, 0.5f);
            });

            // The two guardian pulses run from 1.1 to 1.8 and from 1.9 to 2.4 seconds, so they do
            // not overlap, and they peak at 1.45 and 1.25 times the icon's size.
            if (!mine)
            {
                return;
            }

            PulseHud(GuardianIcon, 1.1f, 0.7f, 0.45f);
            PulseHud(GuardianIcon, 1.9f, 0.5f, 0.25f);
        }

        // Hammers, the repair mead's effect, and the forge's repair sound struck once per strike.
        private static void AnvilSpark(Player player)
        {
            KinshipMotes.Hammers(player, AnvilColor, AnvilSeconds);
            // The mead copies are kept so their lights can fade when the hammering ends.
            // MeadEffect also stops them after AnvilSeconds and destroys them 3 seconds later,
            // which leaves the 1.2 second fade time to finish.
            List<GameObject> mead = MeadEffect(player, AnvilMead, AnvilColor, AnvilSeconds);
            After(AnvilSeconds, () =>
            {
                foreach (GameObject shown in mead)
                {
                    FadeLights(shown, AnvilLightFade);
                }
            });

            // strike and last are declared inside the loop body, so each scheduled closure keeps
            // its own copy: strikes fire at 0.3 and 1.3 seconds, and only the second is marked
            // last.
            for (int i = 0; i < Strikes.Length; i++)
            {
                var strike = Strikes[i];
                bool last = i == Strikes.Length - 1;
                After(strike.At, () =>
                {
                    if (!player)
                    {
                        return;
                    }

                    AnvilRing(player, strike.Clip, strike.Pitch);
                    Vector2 jitter = Random.insideUnitCircle * 0.3f;
                    KinshipMotes.ForgeSparks(player.transform.position + new Vector3(jitter.x, Chest, jitter.y), strike.Sparks);
                    // The last strike's light lasts 1.2 seconds instead of 0.7; only that strike
                    // also sparks at both hands and shakes the camera.
                    Flash(player.transform, Vector3.up * Chest, AnvilColor, strike.Light, 6f, last ? 1.2f : 0.7f, 0.03f);
                    if (!last)
                    {
                        return;
                    }

                    VisEquipment equipment = player.m_visEquipment;
                    if (equipment != null)
                    {
                        foreach (Transform hand in new[] { equipment.m_rightHand, equipment.m_leftHand })
                        {
                            if (hand)
                            {
                                KinshipMotes.ForgeSparks(hand.position, 1f);
                            }
                        }
                    }

                    Shake(player.transform.position, 15f, 0.4f);
                });
            }
        }

        // The feast mead's effect with food icons, then one eating effect per food.
        private static void Eldhrimnir(Player player, int foods, bool mine)
        {
            // Icons the game lacks are dropped; the cast to bool is Unity's check for missing or
            // destroyed objects.
            Texture[] icons = FeastItems.Select(KinshipMotes.ItemIcon).Where(icon => (bool)icon).ToArray();
            MeadEffect(player, FeastMead, FeastColor, MotesSeconds, icons);
            Flash(player.transform, Vector3.up * Chest, FeastColor, 2.4f, 7f, 6f, 0.5f, true);

            // count is clamped to 1..5, and each food is its own step 0.55 seconds apart with a
            // slightly higher pitch. For 3 foods, steps come at 0.6, 1.15 and 1.7 seconds with
            // pitch 1, 1.06 and 1.12.
            for (int count = Mathf.Clamp(foods, 1, 5), i = 0; i < count; i++)
            {
                // food copies i because a for loop's variable is shared by all iterations;
                // capturing i directly would give every closure the final value.
                int food = i;
                After(0.6f + food * 0.55f, () =>
                {
                    if (!player)
                    {
                        return;
                    }

                    Spawn(player.m_consumeItemEffects, player, 3f, true, 1f + food * 0.06f);
                    if (mine)
                    {
                        // The food icon is looked up when the pulse starts; an index past the
                        // HUD's food icons yields null, and the pulse is dropped.
                        PulseHud(() => FoodIcon(food), 0f, 0.5f, 0.4f);
                    }
                });
            }
        }

        private static void Rally(Player player, int moment)
        {
            // Leaving shows at a fixed world spot that stays behind; Risen attaches to the player
            // and adds a shake. Other moment values do nothing.
            Vector3 position = player.transform.position;
            if (moment == RallyLeaving)
            {
                Embers(null, position, RallyColor, 2.5f, 50f, 3.5f, 1.5f, 0.35f);
                Flash(null, position + Vector3.up * 1.5f, RallyColor, 5f, 10f, 3.5f, 0.05f);
                AudioClip horn = RallyHorn.HornClip;
                if (horn != null)
                {
                    // Horn at volume 0.45 and pitch 0.8, lasting 4 seconds, the last 1.5 of them
                    // fading.
                    Play(horn, null, position, 0.45f, 0.8f, 4f, 1.5f);
                }
            }
            else if (moment == RallyRisen)
            {
                Flash(player.transform, Vector3.up * Chest, RallyColor, 3f, 8f, 2f, 0.1f);
                AudioClip horn = RallyHorn.HornClip;
                if (horn != null)
                {
                    Play(horn, player.transform, Vector3.up, 0.6f, 1f, 1.6f, 0.5f);
                }

                Shake(position, 12f, 0.3f);
            }
        }

        /// <summary>
        /// Three pulses on the same slot, starting at 0.3, 1.0 and 1.7 seconds and each 0.55
        /// seconds long. None overlap, so each starts from the slot's reset scale.
        /// </summary>
        internal static void PulseRallySlot(string slotId)
        {
            for (int i = 0; i < 3; i++)
            {
                PulseHud(() => SlotRect(slotId), 0.3f + i * 0.7f, 0.55f, 0.35f);
            }
        }

        // The drum: made once from DrumSound's samples, played flat on its own source.
        internal static void Drum()
        {
            // MakeDrum builds the clip once; after a failure it never tries again, so the drum
            // stays silent.
            MakeDrum();
            if (!_drumClip)
            {
                return;
            }

            // One shared source, created once and kept across scene loads; spatialBlend 0 makes it
            // non-positional, and it bypasses reverb zones.
            if (!_drumSource)
            {
                GameObject holder = new GameObject("TempestRite_KinshipDrum");
                Object.DontDestroyOnLoad(holder);
                _drumSource = holder.AddComponent<AudioSource>();
                _drumSource.playOnAwake = false;
                _drumSource.spatialBlend = 0f;
                _drumSource.bypassReverbZones = true;
            }

            // The mixer group is looked up again on each play until the source prefab can be
            // found.
            if (!_drumSource.outputAudioMixerGroup)
            {
                _drumSource.outputAudioMixerGroup = Mixer();
            }

            _drumSource.volume = DrumVolume;
            // PlayOneShot lets a new drum overlap one that is still playing.
            _drumSource.PlayOneShot(_drumClip);
        }

        private static void MakeDrum()
        {
            if (_drumClip || _drumFailed)
            {
                return;
            }

            // Marked failed before trying, so an exception leaves the flag set and later calls
            // skip; success clears it.
            _drumFailed = true;
            try
            {
                DrumSound.Samples(out float[] left, out float[] right);
                _drumClip = MakeClip("TempestRite_KinshipDrum", left, right, 44100);
                _drumFailed = false;
            }
            catch (Exception e)
            {
                Plugin.ModLogger.LogWarning("The kinship rites' drum could not be made, they sound no drum: " + e.Message);
            }
        }

        internal static AudioClip MakeClip(string name, float[] left, float[] right, int sampleRate)
        {
            // Interleaves stereo frames: left [a, b] and right [c, d] become [a, c, b, d]. right
            // must have at least left.Length samples.
            float[] data = new float[left.Length * 2];
            for (int i = 0; i < left.Length; i++)
            {
                data[i * 2] = left[i];
                data[i * 2 + 1] = right[i];
            }

            // Length is in frames per channel, not total floats; stream false means all the data
            // is set in one call.
            AudioClip clip = AudioClip.Create(name, left.Length, 2, sampleRate, false);
            SetClipData(clip, data, 0);
            // HideAndDontSave keeps the runtime clip out of the hierarchy and out of unused-asset
            // unloading.
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        private static void SetClipData(AudioClip clip, float[] data, int offset)
        {
            if (_setData == null)
            {
                // SetData is found by reflection with the (float[], int) signature and cached; if
                // it is absent, the MissingMethodException reaches MakeDrum's catch.
                _setData = typeof(AudioClip).GetMethod("SetData", new[] { typeof(float[]), typeof(int) })
                    ?? throw new MissingMethodException("AudioClip", "SetData");
            }

            _setData.Invoke(clip, new object[] { data, offset });
        }

        internal static AudioMixerGroup Mixer()
        {
            // The mixer group is borrowed from the audio source of a known game prefab. Null comes
            // back when the scene, prefab or source is not available, which leaves Unity's default
            // output.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(MixerFrom) : null;
            AudioSource source = prefab ? prefab.GetComponentInChildren<AudioSource>(true) : null;
            if (!source)
            {
                return null;
            }

            return source.outputAudioMixerGroup;
        }

        /// <summary>
        /// Runs the action at once, in the caller's frame, when seconds is zero or less. Otherwise
        /// the action is queued against Time.time, so scaled or paused game time delays it too, and
        /// RunDue runs it on the first Update at or after that moment.
        /// </summary>
        internal static void After(float seconds, Action action)
        {
            if (seconds <= 0f)
            {
                action();
                return;
            }

            Laters.Add(new Later(Time.time + seconds, action));
        }

        private static void Flash(Transform parent, Vector3 offset, Color color, float intensity, float range, float seconds, float rise, bool flicker = false)
        {
            // Each flash gets its own holder object carrying one point light.
            GameObject holder = new GameObject("TempestRite_KinshipLight");
            if (parent)
            {
                holder.transform.SetParent(parent, false);
            }

            // With no parent, the offset is a world position.
            holder.transform.localPosition = offset;
            Light light = holder.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = 0f;
            light.shadows = LightShadows.None;
            // Intensity starts at 0 and UpdateLights drives it. The rise is capped at half the
            // duration: 3.5 seconds with rise 0.1 keeps 0.1, but 1 second with rise 0.8 becomes
            // 0.5.
            Lights.Add(new Lit(light, Time.time, seconds, Mathf.Min(rise, seconds * 0.5f), intensity, flicker));
            // The holder outlives the light curve by half a second, after UpdateLights has dropped
            // the entry.
            Object.Destroy(holder, seconds + 0.5f);
        }

        // The fire_pit's ember particles, copied, recoloured and made to emit for a while.
        private static void Embers(Transform parent, Vector3 offset, Color color, float seconds, float rate, float speed, float lifetime, float spread)
        {
            // Without a template, as when fire_pit has no matching particle system, nothing is
            // shown.
            GameObject template = EmberTemplate();
            if (!template)
            {
                return;
            }

            GameObject embers;
            // Cloned under an inactive holder, so playOnAwake cannot start the particles before
            // they are configured; they start once moved to an active parent or the scene root.
            GameObject holder = new GameObject("TempestRite_EmberHolder");
            holder.SetActive(false);
            try
            {
                embers = Object.Instantiate(template, holder.transform);
                embers.name = "TempestRite_Embers";
                embers.transform.localScale = Vector3.one;
                embers.transform.localRotation = Quaternion.identity;

                foreach (ParticleSystem system in embers.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = system.main;
                    main.loop = true;
                    main.playOnAwake = true;
                    main.startColor = color;
                    main.startSpeed = speed;
                    main.startLifetime = lifetime;
                    // Leaves room for twice the expected particle count: 70 per second with a 1.8
                    // second lifetime allows at least 252.
                    main.maxParticles = Mathf.Max(main.maxParticles, (int)(rate * lifetime * 2f));

                    ParticleSystem.EmissionModule emission = system.emission;
                    emission.enabled = true;
                    emission.rateOverTime = rate;

                    ParticleSystem.ShapeModule shape = system.shape;
                    shape.enabled = true;
                    // A narrow 8 degree cone turned -90 degrees about X, so particles leave
                    // upward; spread is the cone's base radius.
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = 8f;
                    shape.radius = spread;
                    shape.rotation = new Vector3(-90f, 0f, 0f);
                }

                if (parent)
                {
                    embers.transform.SetParent(parent, false);
                }
                else
                {
                    embers.transform.SetParent(null, false);
                }

                embers.transform.localPosition = offset;
            }
            finally
            {
                // The holder is destroyed even when setup throws, and it is empty by then because
                // embers were moved out.
                Object.Destroy(holder);
            }

            // After seconds, emission stops but live particles finish. The object is destroyed
            // once the last of them can have died, plus half a second.
            After(seconds, () =>
            {
                if (!embers)
                {
                    return;
                }

                foreach (ParticleSystem system in embers.GetComponentsInChildren<ParticleSystem>(true))
                {
                    system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            });
            Object.Destroy(embers, seconds + lifetime + 0.5f);
        }

        private static GameObject EmberTemplate()
        {
            // Returns the cached template or the remembered miss; without a scene it returns null
            // without marking a miss, so it is tried again.
            if (_emberTemplate || _emberMissing || !ZNetScene.instance)
            {
                return _emberTemplate;
            }

            GameObject fire = ZNetScene.instance.GetPrefab(FirePrefab);
            List<string> seen = new List<string>();
            if (fire)
            {
                foreach (ParticleSystem system in fire.GetComponentsInChildren<ParticleSystem>(true))
                {
                    string name = system.gameObject.name.ToLowerInvariant();
                    seen.Add(system.gameObject.name);
                    // The first leaf particle system whose name contains spar or ember, in any
                    // letter case, is used; that object alone, not the whole fire_pit, is cloned
                    // later.
                    if ((name.Contains("spar") || name.Contains("ember")) && system.transform.childCount <= 0)
                    {
                        _emberTemplate = system.gameObject;
                        break;
                    }
                }
            }

            if (!_emberTemplate)
            {
                _emberMissing = true;
                // The warning lists every particle system name seen, to show what fire_pit
                // contains.
                Plugin.ModLogger.LogWarning("No embers found in fire_pit (" + string.Join(", ", seen) + "): the kinship rites show no embers.");
            }

            return _emberTemplate;
        }

        /// <summary>
        /// Plays a 3D sound on its own holder for seconds; UpdateSounds then lowers the volume over
        /// the last fade seconds and stops it.
        /// </summary>
        private static void Play(AudioClip clip, Transform parent, Vector3 offset, float volume, float pitch, float seconds, float fade, bool loop = false, AudioSource like = null)
        {
            GameObject holder = new GameObject("TempestRite_KinshipSound");
            if (parent)
            {
                holder.transform.SetParent(parent, false);
            }

            holder.transform.localPosition = offset;
            AudioSource source = holder.AddComponent<AudioSource>();
            source.clip = clip;
            source.loop = loop;
            source.spatialBlend = 1f;
            source.pitch = pitch;
            source.volume = volume;
            // like copies a reference source's mixer group and distance rolloff; without it,
            // falloff is linear between 8 and 70 units through Mixer's group.
            if (like)
            {
                source.outputAudioMixerGroup = like.outputAudioMixerGroup;
                source.rolloffMode = like.rolloffMode;
                source.minDistance = like.minDistance;
                source.maxDistance = like.maxDistance;
            }
            else
            {
                source.outputAudioMixerGroup = Mixer();
                source.rolloffMode = AudioRolloffMode.Linear;
                source.minDistance = 8f;
                source.maxDistance = 70f;
            }

            source.Play();
            // For Crackle's 6 seconds with a 2 second fade: full volume until 4 seconds, half at
            // 5, silent at 6.
            Sounds.Add(new Sound(source, Time.time, seconds, fade, volume));
            Object.Destroy(holder, seconds + 0.5f);
        }

        // The fire_pit's looping crackle, played at the player for a few seconds.
        private static void Crackle(Player player)
        {
            // Shares the lazily filled _fire cache with FlareUp.
            if (!_fire && ZNetScene.instance)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(FirePrefab);
                if (prefab != null)
                {
                    _fire = prefab.GetComponent<Fireplace>();
                }
            }

            if (!_fire)
            {
                return;
            }

            // Uses the first looping source on fire_pit: its ZSFX's first clip if it has any, else
            // the source's own clip, at pitch 0.85 with that source's volume and distances.
            foreach (AudioSource source in _fire.GetComponentsInChildren<AudioSource>(true))
            {
                ZSFX sfx = source.GetComponent<ZSFX>();
                AudioClip clip = sfx && sfx.m_audioClips.Length != 0 ? sfx.m_audioClips[0] : source.clip;
                if (clip && source.loop)
                {
                    Play(clip, player.transform, Vector3.up, source.volume, 0.85f, 6f, 2f, true, source);
                    return;
                }
            }
        }

        /// <summary>
        /// DestroyImmediate rather than Destroy, so the components are gone before the copy
        /// activates; deferred destruction would let them wake first.
        /// </summary>
        private static void Strip<T>(GameObject shown) where T : Component
        {
            foreach (T component in shown.GetComponentsInChildren<T>(true))
            {
                Object.DestroyImmediate(component);
            }
        }

        // The mead's own start effects, silenced and recoloured; heart particles show the icons instead,
        // or the icons rise as motes when the effect has none.
        private static List<GameObject> MeadEffect(Player player, string item, Color color, float seconds, params Texture[] icons)
        {
            // Returns the copies shown; the list is empty when the mead or its status effect
            // cannot be found.
            List<GameObject> shownList = new List<GameObject>();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            StatusEffect effect = drop != null ? drop.m_itemData.m_shared.m_consumeStatusEffect : null;
            if (!effect)
            {
                Plugin.ModLogger.LogWarning("Kinship rites show: " + item + " not found, its effect is not shown.");
                return shownList;
            }

            // Missing or destroyed icons are dropped before choosing between hearts and motes.
            Texture[] pictures = icons.Where(icon => (bool)icon).ToArray();
            bool hearts = false;
            foreach (EffectList.EffectData data in effect.m_startEffects.m_effectPrefabs)
            {
                if (!data.m_enabled || !data.m_prefab)
                {
                    continue;
                }

                // The setup lambda runs inside Local before it returns, so hearts is already set
                // when the loop ends.
                GameObject shown = Local(data.m_prefab, player, data.m_attach, player.GetCenterPoint(), fx =>
                {
                    Silence(fx);
                    hearts |= Recolor(fx, color, pictures);
                });

                if (shown)
                {
                    shownList.Add(shown);
                    // Each copy stops emitting after seconds and is destroyed 3 seconds after
                    // that.
                    After(seconds, () => StopShown(shown));
                }
            }

            // Motes are the fallback: used only when there are pictures and no copied effect had
            // heart particles to carry them.
            if (pictures.Length != 0 && !hearts)
            {
                KinshipMotes.Rising(player, pictures, seconds);
            }

            return shownList;
        }

        internal static void StopShown(GameObject shown)
        {
            // A destroyed or null copy is ignored; otherwise emission stops and live particles get
            // 3 seconds before the object is destroyed.
            if (!shown)
            {
                return;
            }

            foreach (ParticleSystem system in shown.GetComponentsInChildren<ParticleSystem>(true))
            {
                system.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }

            Object.Destroy(shown, 3f);
        }

        private static void FadeLights(GameObject shown, float seconds)
        {
            if (!shown)
            {
                return;
            }

            // LightFlicker components are disabled so they do not overwrite the fade. Each lit
            // light then fades from its current intensity to 0 with no rise; unlit lights are
            // skipped.
            foreach (LightFlicker flicker in shown.GetComponentsInChildren<LightFlicker>(true))
            {
                flicker.enabled = false;
            }

            foreach (Light light in shown.GetComponentsInChildren<Light>(true))
            {
                if (light.intensity > 0f)
                {
                    Lights.Add(new Lit(light, Time.time, seconds, 0f, light.intensity, false));
                }
            }
        }

        internal static List<GameObject> CallFlourish(Player player)
        {
            // A short rally-coloured tamer mead effect with the horn's icon. A missing icon leaves
            // a null that MeadEffect filters out, and then no pictures are shown.
            Sprite icon = WeatherIcons.For(WeatherKind.RallyHorn);
            return MeadEffect(player, SkalMead, RallyColor, 2.5f, new Texture[] { icon != null ? icon.texture : null });
        }

        private static void Silence(GameObject shown)
        {
            // Every ZSFX and AudioSource on the copy is removed, so mead copies play no sound of
            // their own.
            foreach (ZSFX sfx in shown.GetComponentsInChildren<ZSFX>(true))
            {
                Object.DestroyImmediate(sfx);
            }

            foreach (AudioSource source in shown.GetComponentsInChildren<AudioSource>(true))
            {
                Object.DestroyImmediate(source);
            }
        }

        private static bool Named(string name, string part)
        {
            // Case-insensitive substring test; a null name never matches.
            return name != null && name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsHeart(ParticleSystem system)
        {
            // A system counts as hearts by its own name, its material's name, or its main
            // texture's name.
            if (Named(system.name, "heart"))
            {
                return true;
            }

            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            Material material = renderer != null ? renderer.sharedMaterial : null;
            return material && (Named(material.name, "heart") || material.mainTexture && Named(material.mainTexture.name, "heart"));
        }

        // Lights and particles in the given colour; heart particles get the pictures, one copy per picture.
        // Returns whether any hearts were found.
        private static bool Recolor(GameObject shown, Color color, Texture[] pictures)
        {
            foreach (Light light in shown.GetComponentsInChildren<Light>(true))
            {
                light.color = color;
            }

            List<ParticleSystem> hearts = new List<ParticleSystem>();
            foreach (ParticleSystem system in shown.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                // Heart systems are set aside only when there are pictures; otherwise they are
                // recoloured like the rest.
                if (pictures.Length != 0 && IsHeart(system) && renderer)
                {
                    hearts.Add(system);
                    continue;
                }

                ParticleSystem.MainModule main = system.main;
                main.startColor = Tinted(main.startColor, color);
                ParticleSystem.ColorOverLifetimeModule overLifetime = system.colorOverLifetime;
                if (overLifetime.enabled)
                {
                    overLifetime.color = Whitened(overLifetime.color);
                }

                if (renderer && renderer.sharedMaterial)
                {
                    // renderer.material gives this renderer its own material instance, so the
                    // prefab's shared material is not changed.
                    Material material = renderer.material;
                    foreach (string property in TintProperties)
                    {
                        if (material.HasProperty(property))
                        {
                            // Each tint property the shader has takes the colour but keeps its old
                            // alpha.
                            material.SetColor(property, WithAlpha(color, material.GetColor(property).a));
                        }
                    }
                }
            }

            foreach (ParticleSystem heart in hearts)
            {
                // The original heart gets the first picture, and its emission rate is divided by
                // the picture count. Copies made after that inherit the divided rate, so with 3
                // pictures and a rate of 12, three systems each emit 4 and the total stays 12.
                Picture(heart, pictures[0], pictures.Length);
                for (int i = 1; i < pictures.Length; i++)
                {
                    GameObject copy = Object.Instantiate(heart.gameObject, heart.transform.parent);
                    copy.name = heart.name;
                    copy.transform.SetLocalPositionAndRotation(heart.transform.localPosition, heart.transform.localRotation);
                    copy.transform.localScale = heart.transform.localScale;
                    ParticleSystem system = copy.GetComponent<ParticleSystem>();
                    if (system != null)
                    {
                        Picture(system, pictures[i], 1);
                    }
                }
            }

            return hearts.Count > 0;
        }

        private static void Picture(ParticleSystem system, Texture picture, int share)
        {
            // Swaps the texture for the picture, whitens the tints and colours, and turns texture
            // sheet animation off so the whole picture is used.
            Material material = system.GetComponent<ParticleSystemRenderer>().material;
            material.mainTexture = picture;
            foreach (string property in TintProperties)
            {
                if (material.HasProperty(property))
                {
                    material.SetColor(property, WithAlpha(Color.white, material.GetColor(property).a));
                }
            }

            ParticleSystem.TextureSheetAnimationModule sheet = system.textureSheetAnimation;
            sheet.enabled = false;
            ParticleSystem.MainModule main = system.main;
            main.startColor = Whitened(main.startColor);
            ParticleSystem.ColorOverLifetimeModule overLifetime = system.colorOverLifetime;
            if (overLifetime.enabled)
            {
                overLifetime.color = Whitened(overLifetime.color);
            }

            // share 1 or less leaves the rate alone, which is how copies avoid being divided
            // twice.
            if (share <= 1)
            {
                return;
            }

            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTimeMultiplier /= share;
        }

        private static Color WithAlpha(Color color, float alpha)
        {
            return new Color(color.r, color.g, color.b, alpha);
        }

        private static ParticleSystem.MinMaxGradient Tinted(ParticleSystem.MinMaxGradient from, Color color)
        {
            // Single colours take the colour; two colours take the colour and a version 35% toward
            // white for the range's other end. For (1, 0.55, 0.18), that lighter end is about (1,
            // 0.71, 0.47). Alpha always comes from the original.
            Color light = Color.Lerp(color, Color.white, 0.35f);
            switch (from.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(WithAlpha(color, from.color.a));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(WithAlpha(color, from.colorMin.a), WithAlpha(light, from.colorMax.a));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Keyed(from.gradientMin, color), Keyed(from.gradientMax, light));
                default:
                    // Other modes flatten gradient, and fall back to gradientMax when gradient is
                    // null.
                    return new ParticleSystem.MinMaxGradient(Keyed(from.gradient ?? from.gradientMax, color));
            }
        }

        private static ParticleSystem.MinMaxGradient Whitened(ParticleSystem.MinMaxGradient from)
        {
            // Same mode handling as Tinted, but every colour becomes white while the alpha is
            // kept.
            switch (from.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(WithAlpha(Color.white, from.color.a));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(WithAlpha(Color.white, from.colorMin.a), WithAlpha(Color.white, from.colorMax.a));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(Keyed(from.gradientMin, Color.white), Keyed(from.gradientMax, Color.white));
                default:
                    return new ParticleSystem.MinMaxGradient(Keyed(from.gradient ?? from.gradientMax, Color.white));
            }
        }

        // One colour over the whole gradient, keeping its alpha keys.
        private static Gradient Keyed(Gradient from, Color color)
        {
            Gradient gradient = new Gradient();
            GradientAlphaKey[] alphas = from?.alphaKeys;
            // A missing or empty alpha key set becomes fully opaque at both ends.
            if (alphas == null || alphas.Length == 0)
            {
                alphas = new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
            }

            gradient.SetKeys(new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) }, alphas);
            return gradient;
        }

        // The forge's repair-done effect, with one chosen clip at the given pitch.
        private static void AnvilRing(Player player, int clip, float pitch)
        {
            // The forge's CraftingStation is looked up lazily and cached like _fire.
            if (!_forge && ZNetScene.instance)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(ForgePrefab);
                if (prefab != null)
                {
                    _forge = prefab.GetComponent<CraftingStation>();
                }
            }

            if (_forge)
            {
                Spawn(_forge.m_repairItemDoneEffects, player, 3f, true, pitch, clip);
            }
        }

        /// <summary>
        /// Copies each enabled effect with Local and destroys it after lifetime seconds.
        /// </summary>
        private static void Spawn(EffectList effects, Player player, float lifetime, bool spatial, float pitch = 1f, int clip = -1)
        {
            foreach (EffectList.EffectData data in effects.m_effectPrefabs)
            {
                GameObject prefab = data.m_prefab;
                if (!data.m_enabled || !prefab)
                {
                    continue;
                }

                GameObject shown = Local(prefab, player, data.m_attach, player.transform.position, fx =>
                {
                    // spatial forces every source in the copy to full 3D.
                    if (spatial)
                    {
                        foreach (AudioSource source in fx.GetComponentsInChildren<AudioSource>(true))
                        {
                            source.spatialBlend = 1f;
                        }
                    }

                    foreach (ZSFX sfx in fx.GetComponentsInChildren<ZSFX>(true))
                    {
                        // pitch is applied only when it differs from 1.
                        if (!Mathf.Approximately(pitch, 1f))
                        {
                            sfx.SetPitchModifier(pitch);
                        }

                        // clip, when 0 or more, cuts a ZSFX with several clips down to one,
                        // wrapped by modulo: clip 1 with 3 clips keeps the second, and clip 3 with
                        // 2 clips keeps the second. A single-clip ZSFX is left as it is.
                        if (clip >= 0)
                        {
                            AudioClip[] clips = sfx.m_audioClips;
                            if (clips != null && clips.Length > 1)
                            {
                                sfx.m_audioClips = new[] { clips[clip % clips.Length] };
                            }
                        }
                    }
                });

                if (shown)
                {
                    Object.Destroy(shown, lifetime);
                }
            }
        }

        // A local copy of a prefab, set up while inactive and without its network components.
        private static GameObject Local(GameObject prefab, Player player, bool attach, Vector3 at, Action<GameObject> setup)
        {
            // The copy is made under an inactive holder, so nothing on it wakes while network
            // parts are stripped and setup runs.
            GameObject holder = new GameObject("TempestRite_EffectHolder");
            holder.SetActive(false);
            try
            {
                GameObject shown = Object.Instantiate(prefab, holder.transform);
                // Network components are removed before setup, so the copy exists only on this
                // client.
                Strip<ZSyncTransform>(shown);
                Strip<ZNetView>(shown);
                setup(shown);
                // attach parents the copy to the player so it follows; otherwise it sits at the
                // scene root.
                if (attach)
                {
                    shown.transform.SetParent(player.transform, false);
                }
                else
                {
                    shown.transform.SetParent(null, false);
                }

                // Position and rotation are set in world space after parenting: at the given
                // point, facing the player's way.
                shown.transform.SetPositionAndRotation(at, player.transform.rotation);
                return shown;
            }
            finally
            {
                Object.Destroy(holder);
            }
        }

        private static void Shake(Vector3 at, float range, float strength)
        {
            // Without a game camera there is no shake.
            if (GameCamera.instance)
            {
                GameCamera.instance.AddShake(at, range, strength, false);
            }
        }

        private static void PulseHud(Func<RectTransform> find, float delay, float seconds, float size)
        {
            // The pulse waits delay seconds; its target is only looked up when it starts.
            Pulses.Add(new Pulse(find, Time.time + delay, seconds, size));
        }

        private static RectTransform GuardianIcon()
        {
            if (!Hud.instance || !Hud.instance.m_gpIcon)
            {
                return null;
            }

            return Hud.instance.m_gpIcon.rectTransform;
        }

        private static RectTransform FoodIcon(int index)
        {
            Image[] icons = Hud.instance ? Hud.instance.m_foodIcons : null;
            // A missing HUD, an index past the food icons, or a destroyed icon all give null,
            // which drops the pulse.
            if (icons == null || index >= icons.Length || !icons[index])
            {
                return null;
            }

            return icons[index].rectTransform;
        }

        private static RectTransform SlotRect(string slotId)
        {
            // Slots are searched among the siblings of the guardian power root: children of its
            // parent whose names start with AbilityKit_Slot| and end with | plus the id. A match
            // that is not a RectTransform gives null.
            Transform bar = Hud.instance && Hud.instance.m_gpRoot ? Hud.instance.m_gpRoot.parent : null;
            if (!bar)
            {
                return null;
            }

            foreach (Transform child in bar)
            {
                if (child.name.StartsWith("AbilityKit_Slot|", StringComparison.Ordinal)
                    && child.name.EndsWith("|" + slotId, StringComparison.Ordinal))
                {
                    return child as RectTransform;
                }
            }

            return null;
        }

        internal static void Update()
        {
            // While the feature is disabled, nothing advances: queued actions wait and lights,
            // sounds and pulses freeze.
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                float now = Time.time;
                // Delayed actions run first, so lights, sounds and pulses they add are updated in
                // the same frame.
                RunDue(now);
                UpdateLights(now);
                UpdateSounds(now);
                UpdatePulses(now);
            }
            catch (Exception e)
            {
                // Any exception outside a single delayed action goes to PatchGuard.Fail for this
                // feature.
                PatchGuard.Fail(Feature, e);
            }
        }

        private static void RunDue(float now)
        {
            if (Laters.Count == 0)
            {
                return;
            }

            // Walking backwards keeps indexes valid across RemoveAt. Ready entries land in Due in
            // reverse, and Due is run backwards, so actions run in the order they were queued: a,
            // b, c due together go into Due as c, b, a and run as a, b, c.
            for (int i = Laters.Count - 1; i >= 0; i--)
            {
                if (now >= Laters[i].At)
                {
                    Due.Add(Laters[i]);
                    Laters.RemoveAt(i);
                }
            }

            for (int i = Due.Count - 1; i >= 0; i--)
            {
                try
                {
                    // Each action is caught on its own, so one failure is logged and the rest
                    // still run.
                    Due[i].Action();
                }
                catch (Exception e)
                {
                    Plugin.ModLogger.LogWarning("Kinship rites show: " + e.Message);
                }
            }

            // Cleared after the run; Due never holds entries between frames.
            Due.Clear();
        }

        private static void UpdateLights(float now)
        {
            for (int i = Lights.Count - 1; i >= 0; i--)
            {
                Lit lit = Lights[i];
                float age = now - lit.Start;
                // A destroyed light or a finished curve ends the entry.
                if (!lit.Light || age >= lit.Seconds)
                {
                    Lights.RemoveAt(i);
                    continue;
                }

                // A linear rise to 1 over Rise, then a linear fall to 0 at Seconds, smoothed. With
                // Seconds 2.5 and Rise 0.05, age 0.025 gives 0.5, and age 1.275 gives 1 - 1.225 /
                // 2.45 = 0.5. With Rise 0, as FadeLights passes, the curve only falls.
                float level = age < lit.Rise ? age / lit.Rise : 1f - (age - lit.Rise) / (lit.Seconds - lit.Rise);
                level = Mathf.SmoothStep(0f, 1f, level);
                if (lit.Flicker)
                {
                    // Flicker scales the level between about 0.75 and 1 with Perlin noise; the
                    // per-light seed keeps lights from flickering in step.
                    level *= 0.75f + 0.25f * Mathf.PerlinNoise(now * 7f, lit.Seed);
                }

                lit.Light.intensity = lit.Peak * level;
            }
        }

        private static void UpdateSounds(float now)
        {
            for (int i = Sounds.Count - 1; i >= 0; i--)
            {
                Sound sound = Sounds[i];
                float left = sound.Start + sound.Seconds - now;
                // A destroyed source or a finished duration ends the entry; a source still alive
                // is stopped first.
                if (!sound.Source || left <= 0f)
                {
                    if (sound.Source)
                    {
                        sound.Source.Stop();
                    }

                    Sounds.RemoveAt(i);
                    continue;
                }

                // A fade of 0 keeps full volume until the end.
                sound.Source.volume = sound.Volume * (sound.Fade > 0f ? Mathf.Clamp01(left / sound.Fade) : 1f);
            }
        }

        private static void UpdatePulses(float now)
        {
            for (int i = Pulses.Count - 1; i >= 0; i--)
            {
                Pulse pulse = Pulses[i];
                // Pulses not yet started are left alone.
                if (now < pulse.Start)
                {
                    continue;
                }

                if (!pulse.Rect)
                {
                    // The target is found on first run, so a HUD element made after the pulse was
                    // queued is still found; no target drops the pulse.
                    pulse.Rect = pulse.Find();
                    if (!pulse.Rect)
                    {
                        Pulses.RemoveAt(i);
                        continue;
                    }

                    // Another pulse on the same icon already knows its real scale.
                    Pulse other = Pulses.Find(p => p != pulse && p.Rect == pulse.Rect);
                    pulse.BaseScale = other != null ? other.BaseScale : pulse.Rect.localScale;
                }

                float progress = (now - pulse.Start) / pulse.Seconds;
                if (progress >= 1f)
                {
                    pulse.Rect.localScale = pulse.BaseScale;
                    Pulses.RemoveAt(i);
                }
                else
                {
                    // Size is the peak growth at halfway: 0.45 gives 1.45 times the base at
                    // progress 0.5, returning to 1 at the end, after which the scale is reset
                    // exactly.
                    pulse.Rect.localScale = pulse.BaseScale * (1f + pulse.Size * Mathf.Sin(Mathf.PI * progress));
                }
            }
        }

        internal static void ClearSession()
        {
            // Call between sessions: pending actions are dropped without running, lights and
            // sounds are destroyed with their holders, and pulsed icons return to their base
            // scale. Caches and missing flags are reset, so prefabs are looked up again and
            // warnings can log again. The drum clip, drum source and reflected method are kept.
            Laters.Clear();
            Due.Clear();

            foreach (Lit lit in Lights)
            {
                if (lit.Light)
                {
                    Object.Destroy(lit.Light.gameObject);
                }
            }
            Lights.Clear();

            foreach (Sound sound in Sounds)
            {
                if (sound.Source)
                {
                    Object.Destroy(sound.Source.gameObject);
                }
            }
            Sounds.Clear();

            foreach (Pulse pulse in Pulses)
            {
                if (pulse.Rect)
                {
                    pulse.Rect.localScale = pulse.BaseScale;
                }
            }
            Pulses.Clear();

            _fire = null;
            _forge = null;
            _sledge = null;
            _sledgeMissing = false;
            _emberTemplate = null;
            _emberMissing = false;
        }

        /// <summary>
        /// Shader colour properties tried wherever materials are tinted or whitened; only those the
        /// material has are set.
        /// </summary>
        internal static readonly string[] TintProperties = { "_TintColor", "_Color" };

        /// <summary>
        /// A queued action and the Time.time at which it becomes due.
        /// </summary>
        private sealed class Later
        {
            public Later(float at, Action action)
            {
                At = at;
                Action = action;
            }

            internal float At { get; }

            internal Action Action { get; }
        }

        /// <summary>
        /// One light's curve: start time, total seconds, rise time, peak intensity and whether it
        /// flickers. Seed is a random 0 to 100 row for the Perlin noise.
        /// </summary>
        private sealed class Lit
        {
            public Lit(Light light, float start, float seconds, float rise, float peak, bool flicker)
            {
                Light = light;
                Start = start;
                Seconds = seconds;
                Rise = rise;
                Peak = peak;
                Flicker = flicker;
                Seed = Random.value * 100f;
            }

            internal Light Light { get; }

            internal float Start { get; }

            internal float Seconds { get; }

            internal float Rise { get; }

            internal float Peak { get; }

            internal bool Flicker { get; }

            internal float Seed { get; }
        }

        /// <summary>
        /// One fading sound: its base volume is scaled down over the last Fade seconds of Seconds.
        /// </summary>
        private sealed class Sound
        {
            public Sound(AudioSource source, float start, float seconds, float fade, float volume)
            {
                Source = source;
                Start = start;
                Seconds = seconds;
                Fade = fade;
                Volume = volume;
            }

            internal AudioSource Source { get; }

            internal float Start { get; }

            internal float Seconds { get; }

            internal float Fade { get; }

            internal float Volume { get; }
        }

        /// <summary>
        /// Rect and BaseScale are filled when the pulse first runs; the BaseScale of one set here
        /// is only a placeholder until then.
        /// </summary>
        private sealed class Pulse
        {
            internal RectTransform Rect;
            internal Vector3 BaseScale;

            public Pulse(Func<RectTransform> find, float start, float seconds, float size)
            {
                Find = find;
                Start = start;
                Seconds = seconds;
                Size = size;
                BaseScale = Vector3.one;
            }

            internal Func<RectTransform> Find { get; }

            internal float Start { get; }

            internal float Seconds { get; }

            internal float Size { get; }
        }
    }
}
