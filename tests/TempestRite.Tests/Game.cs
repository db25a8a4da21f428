using System;
using System.IO;
using TempestRite.Host;
using Xunit;

namespace TempestRite.Tests
{
    /// <summary>
    /// The plug-in started once per test run, as the host starts it, in a config folder of its own.
    /// </summary>
    public sealed class Game : IDisposable
    {
        public string ConfigFolder { get; } = Path.Combine(Path.GetTempPath(), "TempestRite.Tests", Guid.NewGuid().ToString("N"));
        public GameHost Host { get; }

        public Game()
        {
            Host = GameHost.Start(ConfigFolder);
            Host.Run(3);
        }

        public string ConfigFile => Path.Combine(ConfigFolder, "LanleRel.TempestRite.cfg");

        public void Dispose() => Host.Stop();
    }

    [CollectionDefinition(nameof(Game))]
    public sealed class GameCollection : ICollectionFixture<Game>
    {
    }
}
