/*
 * Checks that the plugin's settings are written to the config file and can be changed from outside
 * or from the game's own keyboard screen. The first test reads the file the shared Game wrote and
 * checks each entry's section, sync tag and ordering. The second edits that file while the game
 * runs and checks that valid values are reloaded and invalid ones are rejected. The third drives
 * the keyboard settings screen like a player would. Each test that changes shared state puts it
 * back in a finally block, so later tests in the Game collection see the defaults.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Xunit;

namespace TempestRite.Tests
{
    [Collection(nameof(Game))]
    public sealed class SettingsTests(Game game)
    {
        [Fact]
        public void SettingsFileHoldsEveryEntryMarkedSyncedOrNotInTheManagersOrder()
        {
            string text = File.ReadAllText(game.ConfigFile);
            foreach (var (section, keys) in new[]
            {
                ("0 - General", new[] { "Admin Locked", "Require Mod On Clients", "Who Can Change Weather" }),
                ("1 - Atmospheric - Clear Sky", new[] { "Enabled", "Duration Minutes", "Key Item", "Key Item Amount", "Environments" }),
                ("7 - Reckoning - Crimson", new[] { "Enabled", "Duration Minutes", "Key Item", "Key Item Amount", "Radius" }),
                ("5 - Blessings - Morgen-Pouch", new[] { "Enabled", "Creatures", "Capture Range" }),
                ("8 - Interface", new[] { "Rally Call Shortcut", "Show Messages" }),
                ("9 - Effects", new[] { "Show Domain Effects" }),
            })
            {
                // Lazily captures everything after the section's header line up to the next line
                // that starts with '[' or the end of the file. With Singleline the body can span
                // lines; a missing section yields an empty body, and the key assertions below then
                // fail.
                string body = Regex.Match(text, @"\[" + Regex.Escape(section) + @"\]\r?\n(.*?)(?=\r?\n\[|$)", RegexOptions.Singleline).Groups[1].Value;
                foreach (string key in keys)
                {
                    // The tag must end a line followed only by '#' comment lines and then "key =
                    // ", so it is matched to this entry and not to an earlier one, whose "key =
                    // value" line would break the chain.
                    var synced = Regex.Match(body, @"\[(Synced|Not Synced) with Server\]\r?\n(#.*\r?\n)*" + Regex.Escape(key) + " = ");
                    Assert.True(synced.Success, $"{section} > {key}");
                    // Only the Interface ("8 …") and Effects ("9 …") sections are expected to be
                    // local; every other section must be synced.
                    Assert.Equal(section.StartsWith("8") || section.StartsWith("9") ? "Not Synced" : "Synced", synced.Groups[1].Value);
                }
            }

            var clear = PluginConfig.For(WeatherKind.Clear)!;
            // Each entry carries exactly one ConfigurationManagerAttributes tag, or Single throws.
            // The Order values drop by one in declaration order, so the entries appear in the same
            // order as in the file.
            int[] order = new BepInEx.Configuration.ConfigEntryBase[] { clear.Enabled, clear.Minutes, clear.KeyItem, clear.KeyAmount, clear.Environments }
                .Select(entry => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().Order!.Value).ToArray();
            Assert.Equal(new[] { 1000, 999, 998, 997, 996 }, order);
        }

        [Fact]
        public void AnOutsideSaveIsReloadedAndABadValueLogsTheTwoErrorsUntilAGoodSave()
        {
            var minutes = PluginConfig.For(WeatherKind.Clear)!.Minutes;
            string original = File.ReadAllText(game.ConfigFile);
            using var log = new LogLines();
            try
            {
                // A valid number written from outside is reloaded into the live entry and
                // announced in the log.
                SaveClearMinutes(original, "45");
                Assert.Equal(45f, minutes.Value);
                Assert.True(log.Count("LanleRel.TempestRite.cfg changed, settings reloaded.") > 0);

                // An unparsable value leaves the previous 45 in place and logs both lines of the
                // error.
                SaveClearMinutes(original, "forty");
                Assert.Equal(45f, minutes.Value);
                Assert.True(log.Count("There was an issue loading your LanleRel.TempestRite.cfg") > 0);
                Assert.True(log.Count("Please check your config entries for spelling and format!") > 0);

                // A valid save after the bad one is accepted again, so one error does not stop
                // later reloads.
                SaveClearMinutes(original, "30");
                Assert.Equal(30f, minutes.Value);
            }
            finally
            {
                File.WriteAllText(game.ConfigFile, original);
                game.Host.Run(150);
            }
            // This runs only if the try block finished. The restored file still holds "Duration
            // Minutes = 20", so the reload brings the entry back to 20.
            Assert.Equal(20f, minutes.Value);
        }

        [Fact]
        public void TheShortcutsAreRowsOfTheKeyboardSettingsWhereARebindingIsSavedAndResetRestoresTheDefault()
        {
            var screen = new GameObject("Settings").AddComponent<KeyboardMouseSettings>();
            try
            {
                screen.Initialize();
                string[] names = { "TempestRite_RallyCall", "TempestRite_RallyRefuse", "TempestRite_DomainBorder", "TempestRite_MorgenPouch" };
                // They follow the left column's last row, and the grid grows to hold the longer column.
                Assert.Equal(names, screen.m_keys.Skip(10).Take(4).Select(key => key.m_keyName));
                // The new rows are also placed at sibling indexes 10 to 13 under the shared
                // parent, directly after the first ten rows.
                Assert.Equal(new[] { 10, 11, 12, 13 }, screen.m_keys.Skip(10).Take(4).Select(key => key.m_keyTransform.GetSiblingIndex()));
                Assert.Equal(14, screen.m_keyRows);
                // The expected height is 14 × 45 − 5 = 625.
                Assert.Equal(14 * 45f - 5f, ((RectTransform)screen.m_keys[0].m_keyTransform.parent).rect.height);
                KeySetting bounds = screen.m_keys.Single(key => key.m_keyName == "TempestRite_DomainBorder");
                Assert.EndsWith("Domain Bounds", bounds.m_keyTransform.Find("Label").GetComponent<TMP_Text>().text);
                Button button = bounds.m_keyTransform.GetComponentInChildren<Button>();
                Assert.Equal("LeftAlt + B", button.GetComponentInChildren<TMP_Text>().text);

                // The player clicks the row's button, presses a key, then OK.
                void Rebind(KeyCode key)
                {
                    button.onClick.Invoke();
                    Input.SetKey(key, true);
                    game.Host.Run(1);
                    Input.SetKey(key, false);
                    game.Host.Run(1);
                    screen.OnOkAsync();
                }
                Rebind(KeyCode.K);
                Assert.Equal("LeftAlt + K", button.GetComponentInChildren<TMP_Text>().text);
                Assert.Equal(new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt), PluginConfig.DomainBorderShortcut.Value);
                // Its own modifier as the key: LeftAlt alone, not LeftAlt + LeftAlt.
                Rebind(KeyCode.LeftAlt);
                Assert.Equal(new KeyboardShortcut(KeyCode.LeftAlt), PluginConfig.DomainBorderShortcut.Value);

                // Reset shows the default label at once, but the config entry only changes when OK
                // is pressed.
                screen.ResetBindings();
                Assert.Equal("LeftAlt + B", button.GetComponentInChildren<TMP_Text>().text);
                screen.OnOkAsync();
                Assert.Equal(new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt), PluginConfig.DomainBorderShortcut.Value);
            }
            finally
            {
                Object.DestroyImmediate(screen.gameObject);
                // Puts the config back to its default even if an assertion fails, because
                // PluginConfig is shared by every test in the collection.
                PluginConfig.DomainBorderShortcut.Value = (KeyboardShortcut)PluginConfig.DomainBorderShortcut.DefaultValue;
            }
        }

        // Another program saves the file while the game runs, and the game runs past the 2 s poll.
        private void SaveClearMinutes(string original, string value)
        {
            // The search starts at the Clear Sky header because other sections use the same
            // "Duration Minutes" key. The method expects that line to read exactly 20.
            int at = original.IndexOf("Duration Minutes = 20", original.IndexOf("[1 - Atmospheric - Clear Sky]"));
            // 21 is the length of "Duration Minutes = 20", so the whole line is swapped for the
            // new value.
            File.WriteAllText(game.ConfigFile, original.Remove(at, 21).Insert(at, "Duration Minutes = " + value));
            game.Host.Run(150);
        }
    }
}
