/*
 * Builds five extra sky environments by cloning ones the game already defines, and adds them to
 * the EnvMan's environment list under names that start with "TempestRite_". Ensure is the only
 * entry point. It rebuilds all five skies only when the EnvMan instance or one of the three
 * configured base names differs from its last call, so calling it often costs little. Each Make
 * method logs a warning and returns null when its base is missing, and Replace then leaves the
 * list untouched. The Blood, Ember, Curse and Gilt filters average a colour down to one brightness
 * and rebuild it with fixed per-channel weights, so the original hue plays no part in the result.
 */
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // Each rite's sky, built as a recoloured copy of an environment the game already has.
    internal static class CustomEnvironments
    {
        /// <summary>
        /// Names passed to EnvMan.GetEnv; the aurora and swamp mist skies always use these fixed
        /// bases rather than configured ones.
        /// </summary>
        private const string AuroraBase = "Clear";
        private const string SwampMistRain = "SwampRain";
        private const string SwampMistFog = "Misty";

        /// <summary>
        /// The EnvMan the skies were last added to; when a different instance is passed in, the
        /// skies are built and added to its list afresh.
        /// </summary>
        private static EnvMan _madeFor;
        // A sky is built from a base the player chooses, so a change of base has to rebuild it. Remembered apart from
        // _madeFor, which is about the EnvMan and not about which rite's base it was copied from.
        private static string _bloodmoonBase = string.Empty;
        private static string _ragnarokBase = string.Empty;
        private static string _hoardBaneBase = string.Empty;

        internal static void Ensure(EnvMan envMan)
        {
            string bloodmoon = PluginConfig.BloodmoonBase.Value;
            string ragnarok = PluginConfig.RagnarokSkyBase.Value;
            string hoardBane = PluginConfig.HoardBaneSkyBase.Value;
            // Example: the EnvMan is the same and only the Ragnarök base has changed. This
            // comparison fails, and all five skies are rebuilt, not just the Ragnarök one.
            if (_madeFor == envMan && bloodmoon == _bloodmoonBase && ragnarok == _ragnarokBase && hoardBane == _hoardBaneBase) return;
            // The remembered values are stored before building. A base that fails to resolve is
            // therefore not retried on every call, only once the EnvMan or a base changes again.
            _madeFor = envMan;
            _bloodmoonBase = bloodmoon;
            _ragnarokBase = ragnarok;
            _hoardBaneBase = hoardBane;

            // Aurora scans the whole list for a donor, but IsOurs makes it skip the copies, so the
            // other builds cannot change which donor it picks.
            Replace(envMan, MakeAurora(envMan));
            Replace(envMan, MakeBloodmoon(envMan, bloodmoon));
            Replace(envMan, MakeRagnarok(envMan, ragnarok));
            Replace(envMan, MakeHoardBane(envMan, hoardBane));
            Replace(envMan, MakeSwampMist(envMan));
        }

        private static void Replace(EnvMan envMan, EnvSetup env)
        {
            if (env == null) return;
            // Removing every entry with the same name before adding keeps a rebuild from leaving
            // two skies under one name; null entries are skipped so the name check does not throw.
            envMan.m_environments.RemoveAll(e => e != null && e.m_name == env.m_name);
            envMan.m_environments.Add(env);
        }

        // Clear sky, calmed, with someone else's auroras. "Clear" has none of its own, so we borrow the ones from
        // whichever installed environment has them strongest at night.
        private static EnvSetup MakeAurora(EnvMan envMan)
        {
            EnvSetup clear = envMan.GetEnv(AuroraBase);
            if (clear == null) return null;

            EnvSetup aurora = clear.Clone();
            aurora.m_name = "TempestRite_Aurora";

            EnvSetup donor = null;
            foreach (EnvSetup env in envMan.m_environments)
            {
                // Our own copies are skipped, so an earlier aurora sky can never donate to the
                // next one, and an entry without a gradient texture cannot supply auroras.
                if (env == null || IsOurs(env)) continue;
                if (!env.m_auroraGradientTexture) continue;
                // Keeps the highest night intensity; on a tie the entry earlier in the list stays
                // the donor.
                if (donor == null || env.m_auroraIntensityNight > donor.m_auroraIntensityNight) donor = env;
            }
            // A donor whose strongest night intensity is zero or less counts as having no auroras.
            if (donor != null && donor.m_auroraIntensityNight > 0f)
            {
                aurora.m_auroraColors = donor.m_auroraColors;
                aurora.m_auroraGradientTexture = donor.m_auroraGradientTexture;
                aurora.m_auroraIntensityNight = donor.m_auroraIntensityNight;
                // Evening and morning get half the night strength, so a donor night intensity of
                // 0.8 gives 0.4 for each; daytime gets none.
                aurora.m_auroraIntensityEvening = donor.m_auroraIntensityNight * 0.5f;
                aurora.m_auroraIntensityMorning = donor.m_auroraIntensityNight * 0.5f;
                aurora.m_auroraIntensityDay = 0f;
            }
            else
            {
                Plugin.ModLogger.LogWarning("Aurora Rite: none of the game's environments has auroras to borrow; the sky will be clear and calm only.");
            }

            // Wind is held to at most 0.1 and the clone's ambient volume is halved whether or not
            // a donor was found.
            aurora.m_windMin = 0f;
            aurora.m_windMax = 0.1f;
            aurora.m_ambientVol *= 0.5f;
            return aurora;
        }

        private static EnvSetup MakeBloodmoon(EnvMan envMan, string baseName)
        {
            EnvSetup baseEnv = envMan.GetEnv(baseName);
            // IsOurs refuses a configured base that is itself one of these copies, such as
            // "TempestRite_Aurora", so a sky is never recoloured from an earlier build.
            if (baseEnv == null || IsOurs(baseEnv))
            {
                Plugin.ModLogger.LogWarning("Crimson Rite: blood moon base environment \"" + baseName + "\" is not one the game knows.");
                return null;
            }
            EnvSetup blood = baseEnv.Clone();
            blood.m_name = "TempestRite_Bloodmoon";

            // Only the night and day ambient colours are recoloured; every field not assigned
            // below keeps the base environment's value.
            blood.m_ambColorNight = Blood(blood.m_ambColorNight);
            blood.m_ambColorDay = Blood(blood.m_ambColorDay);

            blood.m_fogColorNight = Blood(blood.m_fogColorNight);
            blood.m_fogColorMorning = Blood(blood.m_fogColorMorning);
            blood.m_fogColorDay = Blood(blood.m_fogColorDay);
            blood.m_fogColorEvening = Blood(blood.m_fogColorEvening);

            blood.m_fogColorSunNight = Blood(blood.m_fogColorSunNight);
            blood.m_fogColorSunMorning = Blood(blood.m_fogColorSunMorning);
            blood.m_fogColorSunDay = Blood(blood.m_fogColorSunDay);
            blood.m_fogColorSunEvening = Blood(blood.m_fogColorSunEvening);

            blood.m_sunColorNight = Blood(blood.m_sunColorNight);
            blood.m_sunColorMorning = Blood(blood.m_sunColorMorning);
            blood.m_sunColorDay = Blood(blood.m_sunColorDay);
            blood.m_sunColorEvening = Blood(blood.m_sunColorEvening);

            return blood;
        }

        // The Burning Sky, in ash and gold.
        private static EnvSetup MakeRagnarok(EnvMan envMan, string baseName)
        {
            EnvSetup baseEnv = envMan.GetEnv(baseName);
            if (baseEnv == null || IsOurs(baseEnv))
            {
                Plugin.ModLogger.LogWarning("Ragnarök Rite: burning sky base environment \"" + baseName + "\" is not one the game knows.");
                return null;
            }
            EnvSetup ragnarok = baseEnv.Clone();
            ragnarok.m_name = "TempestRite_Ragnarok";

            ragnarok.m_ambColorNight = Ember(ragnarok.m_ambColorNight);
            ragnarok.m_ambColorDay = Ember(ragnarok.m_ambColorDay);

            ragnarok.m_fogColorNight = Ember(ragnarok.m_fogColorNight);
            ragnarok.m_fogColorMorning = Ember(ragnarok.m_fogColorMorning);
            ragnarok.m_fogColorDay = Ember(ragnarok.m_fogColorDay);
            ragnarok.m_fogColorEvening = Ember(ragnarok.m_fogColorEvening);

            ragnarok.m_fogColorSunNight = Ember(ragnarok.m_fogColorSunNight);
            ragnarok.m_fogColorSunMorning = Ember(ragnarok.m_fogColorSunMorning);
            ragnarok.m_fogColorSunDay = Ember(ragnarok.m_fogColorSunDay);
            ragnarok.m_fogColorSunEvening = Ember(ragnarok.m_fogColorSunEvening);

            ragnarok.m_sunColorNight = Ember(ragnarok.m_sunColorNight);
            ragnarok.m_sunColorMorning = Ember(ragnarok.m_sunColorMorning);
            ragnarok.m_sunColorDay = Ember(ragnarok.m_sunColorDay);
            ragnarok.m_sunColorEvening = Ember(ragnarok.m_sunColorEvening);

            return ragnarok;
        }

        // The Hoard-Bane sky. The daylight dims and the fog thickens too.
        private static EnvSetup MakeHoardBane(EnvMan envMan, string baseName)
        {
            EnvSetup baseEnv = envMan.GetEnv(baseName);
            if (baseEnv == null || IsOurs(baseEnv))
            {
                Plugin.ModLogger.LogWarning("Hoard-Bane Rite: cursed sky base environment \"" + baseName + "\" is not one the game knows.");
                return null;
            }
            EnvSetup hoardBane = baseEnv.Clone();
            hoardBane.m_name = "TempestRite_HoardBane";

            hoardBane.m_ambColorNight = Curse(hoardBane.m_ambColorNight);
            hoardBane.m_ambColorDay = Curse(hoardBane.m_ambColorDay);

            hoardBane.m_fogColorNight = Curse(hoardBane.m_fogColorNight);
            hoardBane.m_fogColorMorning = Curse(hoardBane.m_fogColorMorning);
            hoardBane.m_fogColorDay = Curse(hoardBane.m_fogColorDay);
            hoardBane.m_fogColorEvening = Curse(hoardBane.m_fogColorEvening);

            hoardBane.m_fogColorSunNight = Curse(hoardBane.m_fogColorSunNight);
            hoardBane.m_fogColorSunMorning = Curse(hoardBane.m_fogColorSunMorning);
            hoardBane.m_fogColorSunDay = Curse(hoardBane.m_fogColorSunDay);
            hoardBane.m_fogColorSunEvening = Curse(hoardBane.m_fogColorSunEvening);

            // The sun is turned gold with Gilt, while the ambient and fog colours above use Curse,
            // whose blue channel carries the most weight.
            hoardBane.m_sunColorNight = Gilt(hoardBane.m_sunColorNight);
            hoardBane.m_sunColorMorning = Gilt(hoardBane.m_sunColorMorning);
            hoardBane.m_sunColorDay = Gilt(hoardBane.m_sunColorDay);
            hoardBane.m_sunColorEvening = Gilt(hoardBane.m_sunColorEvening);

            // Example: a day light intensity of 1.0 becomes 0.75, and a fog density of 0.01
            // becomes 0.013 at each time of day.
            hoardBane.m_lightIntensityDay = hoardBane.m_lightIntensityDay * 0.75f;
            hoardBane.m_fogDensityNight = hoardBane.m_fogDensityNight * 1.3f;
            hoardBane.m_fogDensityMorning = hoardBane.m_fogDensityMorning * 1.3f;
            hoardBane.m_fogDensityDay = hoardBane.m_fogDensityDay * 1.3f;
            hoardBane.m_fogDensityEvening = hoardBane.m_fogDensityEvening * 1.3f;

            return hoardBane;
        }

        private static EnvSetup MakeSwampMist(EnvMan envMan)
        {
            // SwampRain as the base, with the thicker of its fog and Misty's, and the particle effects of both.

            EnvSetup rain = envMan.GetEnv(SwampMistRain);
            EnvSetup fog = envMan.GetEnv(SwampMistFog);
            // Both environments are required, since the fog densities below are compared between
            // them.
            if (rain == null || fog == null)
            {
                Plugin.ModLogger.LogWarning("Shrouding Rite: \"SwampRain\" or \"Misty\" is not an environment the game knows; no swamp mist.");
                return null;
            }
            EnvSetup env = rain.Clone();
            env.m_name = "TempestRite_SwampMist";
            // Each time of day takes the larger density; for example, rain at 0.02 and Misty at
            // 0.05 gives 0.05.
            env.m_fogDensityNight = Mathf.Max(rain.m_fogDensityNight, fog.m_fogDensityNight);
            env.m_fogDensityMorning = Mathf.Max(rain.m_fogDensityMorning, fog.m_fogDensityMorning);
            env.m_fogDensityDay = Mathf.Max(rain.m_fogDensityDay, fog.m_fogDensityDay);
            env.m_fogDensityEvening = Mathf.Max(rain.m_fogDensityEvening, fog.m_fogDensityEvening);

            List<GameObject> particles = new List<GameObject>();
            // Rain's particle systems come first, then Misty's. Null arrays are skipped, null or
            // destroyed objects fail the Unity truth test, and a system shared by both is added
            // once.
            foreach (GameObject[] set in new[] { rain.m_psystems, fog.m_psystems })
            {
                if (set == null) continue;
                foreach (GameObject p in set) if (p && !particles.Contains(p)) particles.Add(p);
            }
            // A new array replaces the clone's reference, so the rain environment's own array is
            // left as it was.
            env.m_psystems = particles.ToArray();
            return env;
        }

        private static Color Curse(Color color)
        {
            // Example: colour (0.3, 0.6, 0.9) has lum 0.6 and becomes (0.57, 0.26, 0.85); alpha is
            // carried over unchanged.
            float lum = (color.r + color.g + color.b) / 3f;
            return new Color(
                Mathf.Clamp01(lum * 0.85f + 0.06f),
                Mathf.Clamp01(lum * 0.40f + 0.02f),
                Mathf.Clamp01(lum * 1.25f + 0.10f),
                color.a);
        }

        private static Color Gilt(Color color)
        {
            // Example: lum 0.6 gives (0.72, 0.57, 0.27); with no offsets, black stays black.
            float lum = (color.r + color.g + color.b) / 3f;
            return new Color(
                Mathf.Clamp01(lum * 1.20f),
                Mathf.Clamp01(lum * 0.95f),
                Mathf.Clamp01(lum * 0.45f),
                color.a);
        }

        private static Color Ember(Color color)
        {
            // Example: lum 0.6 gives (0.96, 0.53, 0.132); at lum 1.0 red would be 1.52, so Clamp01
            // holds it at 1.
            float lum = (color.r + color.g + color.b) / 3f;
            return new Color(
                Mathf.Clamp01(lum * 1.40f + 0.12f),
                Mathf.Clamp01(lum * 0.80f + 0.05f),
                Mathf.Clamp01(lum * 0.22f),
                color.a);
        }

        // Brightness kept, hue replaced: dark stays dark, lit stays lit, and everything is the same blood colour.
        private static Color Blood(Color color)
        {
            // Example: colour (0.3, 0.6, 0.9) has lum 0.6 and becomes (0.89, 0.168, 0.144); pure
            // black still gets red 0.08.
            float lum = (color.r + color.g + color.b) / 3f;
            return new Color(
                Mathf.Clamp01(lum * 1.35f + 0.08f),
                Mathf.Clamp01(lum * 0.28f),
                Mathf.Clamp01(lum * 0.24f),
                color.a);
        }

        private static bool IsOurs(EnvSetup env)
        {
            // Ordinal comparison, so the prefix match is case-sensitive and does not depend on
            // culture.
            return env.m_name.StartsWith("TempestRite_", System.StringComparison.Ordinal);
        }
    }
}
