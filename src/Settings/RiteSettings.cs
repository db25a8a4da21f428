/*
 * Builds the configuration entries for one rite from constructor arguments, composing each entry's
 * description text from the effect and key item names. The constructor always creates the Enabled,
 * Key Item and Key Item Amount entries. The Minutes, Radius and Environments entries are created
 * only when their arguments ask for them, so those properties can be null.
 */
using BepInEx.Configuration;
using LanleRel.TempestRite.Common;
using UnityEngine;
using System;

namespace LanleRel.TempestRite.Settings
{
    internal sealed class RiteSettings
    {
        internal ConfigInfo<Toggle> Enabled { get; }
        internal ConfigInfo<float> Minutes { get; }
        internal ConfigInfo<string> KeyItem { get; }
        internal ConfigInfo<int> KeyAmount { get; }
        internal ConfigInfo<string> Environments { get; }
        internal ConfigInfo<float> Radius { get; }
        /// <summary>
        /// Records which counting rule the Key Item and Key Item Amount descriptions were written
        /// for: distinct items once each, or any mix.
        /// </summary>
        internal bool DistinctKeys { get; }

        internal RiteSettings(string group, string effect, string keyItem, string keyItemName, string why,
            bool enabled, bool lasts = true, string environments = null,
            string namePrefix = "", int amount = 1, float minutes = 30f, float radius = 0f,
            string minutesDescription = null, bool distinctKeys = false)
        {
            DistinctKeys = distinctKeys;
            Enabled = new ConfigInfo<Toggle>(group, namePrefix + "Enabled", "Sacrificing " + keyItemName +
                " in the obliterator performs " + effect + ". " + why, enabled ? Toggle.On : Toggle.Off);
            // With lasts false, Minutes stays null, so any code reading it has to check for null
            // first.
            if (lasts)
            {
                // Unlike the Enabled, Key Item and Key Item Amount keys, this key takes no
                // namePrefix. A custom minutesDescription replaces the whole default text; the
                // range of 0.5 to 600 still applies.
                Minutes = new ConfigInfo<float>(group, "Duration Minutes", new ConfigDescription(minutesDescription ??
                    "How long " + effect + " lasts, in minutes of play. Sleeping doesn't shorten it; pausing a single " +
                    "player game pauses it. Performing it again starts the time over.", new AcceptableValueRange<float>(0.5f, 600f)), minutes);
            }
            // Only the middle sentence changes with distinctKeys. The default value is the raw
            // keyItem string, while keyItemName appears only in the text.
            KeyItem = new ConfigInfo<string>(group, namePrefix + "Key Item", "Prefab names of the items that " +
                "perform " + effect + " when sacrificed, separated by commas (default " + keyItem + ", " + keyItemName +
                "). " + (distinctKeys ? "Add others to let any of them work: each different one counts once toward the " +
                "Key Item Amount. " : "Add others to let any of them work: any mix of them counts toward the Key Item " +
                "Amount. ") + "An item performs one rite only: when two rites list it, the one listed first on the " +
                "rites page keeps it.", keyItem);
            KeyAmount = new ConfigInfo<int>(group, namePrefix + "Key Item Amount", new ConfigDescription("How many " +
                (distinctKeys ? "different key items have to be in the obliterator to perform " + effect + " (two of " +
                "the same count once). " : "key items (any mix of them) have to be in the obliterator to perform " + effect +
                ". ") + "Fewer are sacrificed for nothing.", new AcceptableValueRange<int>(1, 100)), amount);
            // The default radius of 0 creates no entry and leaves Radius null, so a rite has a
            // configurable radius only when a positive default is given.
            if (radius > 0f)
            {
                Radius = new ConfigInfo<float>(group, "Radius", new ConfigDescription("How far from the obliterator " +
                    effect + " works, in meters.", new AcceptableValueRange<float>(5f, 500f)), radius);
            }
            if (environments != null)
            {
                // The object initializer sets IsAdvanced on the entry after its constructor has
                // run.
                Environments = new ConfigInfo<string>(group, "Environments", "The game environment shown during " +
                    effect + " in each biome, as Biome: Environment pairs. Biomes: Meadows, BlackForest, Swamp, " +
                    "Mountain, Plains, Mistlands, AshLands, DeepNorth, Ocean; Default is used for any biome not " +
                    "listed. Any name the env console command takes works.", environments) { IsAdvanced = true };
            }
        }
    }
}
