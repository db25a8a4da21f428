using System.IO;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using Xunit;

namespace TempestRite.Tests
{
    [Collection(nameof(Game))]
    public sealed class SettingsTests(Game game)
    {
        [Fact]
        public void SettingsFileHoldsTheRitesAndAnOutsideChangeIsReadBack()
        {
            string text = File.ReadAllText(game.ConfigFile);
            Assert.Contains("[1 - Atmospheric - Clear Sky]", text);
            Assert.Contains("[Synced with Server]", text);
            Assert.Equal(20f, PluginConfig.For(WeatherKind.Clear)!.Minutes.Value);

            // Another program saves the file while the game runs: the plug-in's poll reloads it.
            int at = text.IndexOf("Duration Minutes = 20", text.IndexOf("[1 - Atmospheric - Clear Sky]"));
            File.WriteAllText(game.ConfigFile, text.Remove(at, 21).Insert(at, "Duration Minutes = 45"));
            game.Host.Run(150);
            Assert.Equal(45f, PluginConfig.For(WeatherKind.Clear)!.Minutes.Value);
        }
    }
}
