/*
 * Builds the rites' custom skies by cloning named base environments from EnvMan, recolouring or
 * retuning each clone, and putting it into EnvMan's list under a name starting with TempestRite_.
 * Ensure rebuilds everything only when the EnvMan instance or one of the configured base names
 * changes. Replace drops any older entry with the same name before adding, so rebuilding never
 * leaves duplicates. Each colour helper maps a colour through its average brightness to a fixed
 * tint and keeps its alpha, and IsOurs stops the skies from being built on, or borrowing from, one
 * another.
 */
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // The rite's skies, built as copies of plain Valheim environments and handed
    // to the game under names of their own. EnvMan looks environments up by name,
    // so each copy is registered under its own.
    internal static class CustomEnvironments
    {
        private const string AuroraBase = "Clear";
        /// <summary>
        /// The EnvMan the copies were last built into; a different instance after a world load
        /// triggers a rebuild.
        /// </summary>
        private static EnvMan _madeFor;

        // What the copies were made from, remembered because the bases are configuration:
        // changing one rebuilds the sky rather than changing nothing until the next world
        // load. Each rite's own base.
        private static string _bloodmoonBase = string.Empty;
        private static string _ragnarokBase = string.Empty;
        private static string _hoardBaneBase = string.Empty;

        internal static void Ensure(EnvMan envMan)
        {
            string baseName = Settings.PluginConfig.BloodmoonBase.Value;
            string ragnarokBase = Settings.PluginConfig.RagnarokSkyBase.Value;
            string hoardBaneBase = Settings.PluginConfig.HoardBaneSkyBase.Value;

            // Nothing is rebuilt unless the EnvMan or one of the three configured bases differs
            // from the last build.
            if (envMan == _madeFor && baseName == _bloodmoonBase && ragnarokBase == _ragnarokBase && hoardBaneBase == _hoardBaneBase)
            {
                return;
            }
            _madeFor = envMan;
            _bloodmoonBase = baseName;
            _ragnarokBase = ragnarokBase;
            _hoardBaneBase = hoardBaneBase;

            // Each copy replaces the previous one with its name. A null result from an unknown
            // base leaves the list as it is.
            Replace(envMan, MakeAurora(envMan));
            Replace(envMan, MakeBloodmoon(envMan, baseName));
            Replace(envMan, MakeRagnarok(envMan, ragnarokBase));
            Replace(envMan, MakeHoardBane(envMan, hoardBaneBase));
        }

        private static void Replace(EnvMan envMan, EnvSetup env)
        {
            if (env == null)
            {
                return;
            }
            // Matching is by name, and null entries in the list are skipped.
            envMan.m_environments.RemoveAll(e => e != null && e.m_name == env.m_name);
            envMan.m_environments.Add(env);
        }

        // The Aurora's copy of Clear, with aurora settings borrowed from another of the
        // game's environments.
        private static EnvSetup MakeAurora(EnvMan envMan)
        {
            EnvSetup clear = envMan.GetEnv(AuroraBase);
            if (clear == null)
            {
                return null;
            }

            // A clone, so the game's own Clear environment keeps its settings.
            EnvSetup env = clear.Clone();
            env.m_name = "TempestRite_Aurora";

            // The aurora needs a gradient texture, so colours and texture are borrowed
            // from the environment with the strongest night aurora, at half strength in
            // the evening and morning and none by day.
            EnvSetup sky = null;
            foreach (EnvSetup other in envMan.m_environments)
            {
                // Only game environments with an aurora texture are candidates; the rite's own
                // copies are never borrowed from.
                if (other == null || IsOurs(other) || !other.m_auroraGradientTexture)
                {
                    continue;
                }
                if (sky == null || other.m_auroraIntensityNight > sky.m_auroraIntensityNight)
                {
                    sky = other;
                }
            }
            // The strongest candidate must actually show an aurora at night. Evening and morning
            // get half of it, so a night intensity of 0.8 gives 0.4 in each.
            if (sky != null && sky.m_auroraIntensityNight > 0f)
            {
                env.m_auroraColors = sky.m_auroraColors;
                env.m_auroraGradientTexture = sky.m_auroraGradientTexture;
                env.m_auroraIntensityNight = sky.m_auroraIntensityNight;
                env.m_auroraIntensityEvening = sky.m_auroraIntensityNight * 0.5f;
                env.m_auroraIntensityMorning = sky.m_auroraIntensityNight * 0.5f;
                env.m_auroraIntensityDay = 0f;
            }
            else
            {
                Plugin.ModLogger.LogWarning("Aurora Rite: none of the game's environments has auroras to borrow; the sky will be clear and calm only.");
            }

            // The Aurora's sky is calm: little wind and quieter ambience.
            env.m_windMin = 0f;
            env.m_windMax = 0.1f;
            // Halves whatever ambient volume the cloned base had.
            env.m_ambientVol *= 0.5f;

            return env;
        }

        // The Bloodmoon's: the base tinted red in its ambient, fog and sun colours.
        private static EnvSetup MakeBloodmoon(EnvMan envMan, string baseName)
        {
            EnvSetup night = envMan.GetEnv(baseName);
            // A copy can't serve as a base, so a base setting that names one of the rite's skies
            // counts as unknown.
            if (night == null || IsOurs(night))
            {
                Plugin.ModLogger.LogWarning("Crimson Rite: blood moon base environment \"" + baseName + "\" is not one the game knows.");
                return null;
            }
            EnvSetup env = night.Clone();
            env.m_name = "TempestRite_Bloodmoon";
            env.m_ambColorNight = Blood(env.m_ambColorNight);
            env.m_ambColorDay = Blood(env.m_ambColorDay);
            env.m_fogColorNight = Blood(env.m_fogColorNight);
            env.m_fogColorMorning = Blood(env.m_fogColorMorning);
            env.m_fogColorDay = Blood(env.m_fogColorDay);
            env.m_fogColorEvening = Blood(env.m_fogColorEvening);
            env.m_fogColorSunNight = Blood(env.m_fogColorSunNight);
            env.m_fogColorSunMorning = Blood(env.m_fogColorSunMorning);
            env.m_fogColorSunDay = Blood(env.m_fogColorSunDay);
            env.m_fogColorSunEvening = Blood(env.m_fogColorSunEvening);

            // The sun's colours as well, at every time of day.
            env.m_sunColorNight = Blood(env.m_sunColorNight);
            env.m_sunColorMorning = Blood(env.m_sunColorMorning);
            env.m_sunColorDay = Blood(env.m_sunColorDay);
            env.m_sunColorEvening = Blood(env.m_sunColorEvening);

            return env;
        }

        // Ragnarök's: the base tinted ember.
        private static EnvSetup MakeRagnarok(EnvMan envMan, string baseName)
        {
            EnvSetup night = envMan.GetEnv(baseName);
            if (night == null || IsOurs(night))
            {
                Plugin.ModLogger.LogWarning("Ragnarök Rite: burning sky base environment \"" + baseName + "\" is not one the game knows.");
                return null;
            }
            EnvSetup env = night.Clone();
            env.m_name = "TempestRite_Ragnarok";
            env.m_ambColorNight = Ember(env.m_ambColorNight);
            env.m_ambColorDay = Ember(env.m_ambColorDay);
            env.m_fogColorNight = Ember(env.m_fogColorNight);
            env.m_fogColorMorning = Ember(env.m_fogColorMorning);
            env.m_fogColorDay = Ember(env.m_fogColorDay);
            env.m_fogColorEvening = Ember(env.m_fogColorEvening);
            env.m_fogColorSunNight = Ember(env.m_fogColorSunNight);
            env.m_fogColorSunMorning = Ember(env.m_fogColorSunMorning);
            env.m_fogColorSunDay = Ember(env.m_fogColorSunDay);
            env.m_fogColorSunEvening = Ember(env.m_fogColorSunEvening);

            // The sun's colours as well, at every time of day.
            env.m_sunColorNight = Ember(env.m_sunColorNight);
            env.m_sunColorMorning = Ember(env.m_sunColorMorning);
            env.m_sunColorDay = Ember(env.m_sunColorDay);
            env.m_sunColorEvening = Ember(env.m_sunColorEvening);

            return env;
        }

        // The Hoard-Bane's: the base in shadowed steel and violet, the sun gilt and dimmed,
        // and a thicker fog.
        private static EnvSetup MakeHoardBane(EnvMan envMan, string baseName)
        {
            EnvSetup night = envMan.GetEnv(baseName);
            if (night == null || IsOurs(night))
            {
                Plugin.ModLogger.LogWarning("Hoard-Bane Rite: cursed sky base environment \"" + baseName + "\" is not one the game knows.");
                return null;
            }
            EnvSetup env = night.Clone();
            env.m_name = "TempestRite_HoardBane";
            env.m_ambColorNight = Curse(env.m_ambColorNight);
            env.m_ambColorDay = Curse(env.m_ambColorDay);
            env.m_fogColorNight = Curse(env.m_fogColorNight);
            env.m_fogColorMorning = Curse(env.m_fogColorMorning);
            env.m_fogColorDay = Curse(env.m_fogColorDay);
            env.m_fogColorEvening = Curse(env.m_fogColorEvening);
            env.m_fogColorSunNight = Curse(env.m_fogColorSunNight);
            env.m_fogColorSunMorning = Curse(env.m_fogColorSunMorning);
            env.m_fogColorSunDay = Curse(env.m_fogColorSunDay);
            env.m_fogColorSunEvening = Curse(env.m_fogColorSunEvening);

            env.m_sunColorNight = Gilt(env.m_sunColorNight);
            env.m_sunColorMorning = Gilt(env.m_sunColorMorning);
            env.m_sunColorDay = Gilt(env.m_sunColorDay);
            env.m_sunColorEvening = Gilt(env.m_sunColorEvening);

            // The daylight is dimmed.
            env.m_lightIntensityDay *= 0.75f;

            // Thicker fog at every time of day.
            env.m_fogDensityNight *= 1.3f;
            env.m_fogDensityMorning *= 1.3f;
            env.m_fogDensityDay *= 1.3f;
            env.m_fogDensityEvening *= 1.3f;

            return env;
        }

        // The base's colour pulled toward shadow, steel and a touch of violet.
        private static Color Curse(Color color)
        {
            // Only the channel average is used, so every hue of the same brightness ends up as the
            // same tint.
            float luma = (color.r + color.g + color.b) / 3f;
            // A grey of 0.3 becomes (0.315, 0.14, 0.475). The blue channel leads, and black still
            // comes out as a faint violet (0.06, 0.02, 0.10).
            return new Color(
                Mathf.Clamp01((luma * 0.85f) + 0.06f),
                Mathf.Clamp01((luma * 0.40f) + 0.02f),
                Mathf.Clamp01((luma * 1.25f) + 0.10f),
                color.a);
        }

        // Low gold for the sun.
        private static Color Gilt(Color color)
        {
            float luma = (color.r + color.g + color.b) / 3f;
            // No offsets here, so black stays black. A grey of 0.5 becomes (0.6, 0.475, 0.225).
            return new Color(
                Mathf.Clamp01(luma * 1.2f),
                Mathf.Clamp01(luma * 0.95f),
                Mathf.Clamp01(luma * 0.45f),
                color.a);
        }

        // Bright embers for the sky, so the night reads as burning red rather than a
        // dark red.
        private static Color Ember(Color color)
        {
            float luma = (color.r + color.g + color.b) / 3f;
            // Red gets both gain and offset, so a grey of 0.5 becomes (0.82, 0.45, 0.11) and black
            // becomes (0.12, 0.05, 0).
            return new Color(
                Mathf.Clamp01((luma * 1.4f) + 0.12f),
                Mathf.Clamp01((luma * 0.8f) + 0.05f),
                Mathf.Clamp01(luma * 0.22f),
                color.a);
        }

        // The base's colour pulled toward blood red, keeping midnight darkest.
        private static Color Blood(Color color)
        {
            float luma = (color.r + color.g + color.b) / 3f;
            // Black maps to (0.08, 0, 0), which keeps the darkest hours darkest. A grey of 0.3
            // becomes (0.485, 0.084, 0.072).
            return new Color(
                Mathf.Clamp01((luma * 1.35f) + 0.08f),
                Mathf.Clamp01(luma * 0.28f),
                Mathf.Clamp01(luma * 0.24f),
                color.a);
        }

        private static bool IsOurs(EnvSetup env)
        {
            // The prefix is matched with an ordinal, case-sensitive comparison.
            return env.m_name.StartsWith("TempestRite_", System.StringComparison.Ordinal);
        }
    }
}
