/*
 * Tests that each weather rite changes the shown environment, the time of day, the wind, the mist,
 * the Ashlands effects or the ocean spawns. WeatherWorld supplies the biome positions and the
 * GoTo, Prefab, Zone and Spawned helpers. RiteWorld performs rites and ends them. Each test keeps
 * the position returned by its first GoTo, then moves back and ends every rite in finally, so the
 * shared game starts the next test clean.
 */
using System;
using System.Linq;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Xunit;
using static TempestRite.Tests.WeatherWorld;

namespace TempestRite.Tests
{
    [Collection(nameof(Game))]
    public sealed class WeatherTests(Game game)
    {
        /// <summary>
        /// Env and Shown are re-read on each use, so they always reflect the environment after the
        /// latest frames.
        /// </summary>
        private static EnvMan Env => EnvMan.instance;

        private static string Shown => Env.GetCurrentEnvironment().m_name;

        [Fact]
        public void WeatherRitesShowTheirEnvironmentInTheAffectedBiomesAndKeepTheNaturalCold()
        {
            Vector3 from = GoTo(game, Meadows);
            try
            {
                RiteWorld.Perform(game, WeatherKind.Rain, Meadows);
                Assert.Equal("LightRain", Env.GetEnvironmentOverride());
                Assert.Equal("LightRain", Shown);
                RiteWorld.Perform(game, WeatherKind.Aurora, Meadows);
                Assert.Equal("TempestRite_Aurora", Shown);
                // The custom aurora environment has a low wind maximum. The GaleBreath test relies
                // on this to show that the wind is forced to full strength.
                Assert.Equal(0.1f, Env.GetCurrentEnvironment().m_windMax);
                RiteWorld.Perform(game, WeatherKind.Mist, Meadows);
                Assert.Equal("Misty", Shown);

                // In the mountains the rite's fog shows, and the cold of the mountains' own weather stays.
                GoTo(game, Mountain);
                Assert.Equal("Misty", Shown);
                Assert.True(EnvMan.s_isFreezing);
                Assert.True(EnvMan.s_isCold);

                // The Deep North is not among the affected biomes: it keeps its own weather.
                GoTo(game, DeepNorth);
                // No override is reported here, so the Deep North falls back to its own SnowStorm.
                Assert.Null(Env.GetEnvironmentOverride());
                Assert.Equal("SnowStorm", Shown);
            }
            finally
            {
                GoTo(game, from);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void ResetSunFallAndNaturesReboundEndTheRitesOfTheirOwnGroup()
        {
            Vector3 from = GoTo(game, Meadows);
            try
            {
                RiteWorld.Perform(game, WeatherKind.Clear, Meadows);
                RiteWorld.Perform(game, WeatherKind.PolarNight, Meadows);
                RiteWorld.Perform(game, WeatherKind.NoMist, Meadows);

                // Reset ends only the weather override. The sky stays at midnight, so Polar Night
                // is still active, and the mist stays lifted.
                RiteWorld.Perform(game, WeatherKind.Reset, Meadows);
                Assert.Null(Env.GetEnvironmentOverride());
                Assert.Equal(0f, Env.RescaleDayFraction(0.5f));
                Assert.False(ParticleMist.IsInMist(Mistlands));

                // Sun Fall ends Polar Night, so the day fraction passes through unchanged, but
                // True Sight still holds the mist back.
                RiteWorld.Perform(game, WeatherKind.SunFall, Meadows);
                Assert.Equal(0.5f, Env.RescaleDayFraction(0.5f));
                Assert.False(ParticleMist.IsInMist(Mistlands));

                // Nature's Rebound is the rite that brings the mist back.
                RiteWorld.Perform(game, WeatherKind.NaturesRebound, Meadows);
                Assert.True(ParticleMist.IsInMist(Mistlands));
            }
            finally
            {
                GoTo(game, from);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void PolarNightHoldsTheSkyAtMidnightWhileTheClockAndSleepGoOn()
        {
            Vector3 from = GoTo(game, Meadows);
            try
            {
                RiteWorld.Perform(game, WeatherKind.PolarNight, Meadows);
                // Time goes on to the morning of the next day.
                double day = Env.m_dayLengthSec;
                // Jumps to 0.3 of the way into the next day. For example, with day = 1200 and t =
                // 3000: (2 + 1.3) × 1200 = 3960, which is 360 seconds into day 3.
                ZNet.instance.m_netTime = (Math.Floor(ZNet.instance.m_netTime / day) + 1.3) * day;
                game.Host.Run(360);

                // The sky is still drawn at midnight even though the clock has moved to 0.3.
                Assert.Equal(0f, Env.RescaleDayFraction(0.3f));
                // The held night's cold is felt (the meadows are cold at night)...
                Assert.True(EnvMan.s_isCold);
                // ...while the clock shows the morning and beds go by it.
                Assert.True(EnvMan.IsDay());
                // Beds follow the daytime clock, so sleeping is not allowed.
                Assert.False(EnvMan.s_canSleep);
            }
            finally
            {
                GoTo(game, from);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void GaleBreathBlowsEveryWindAtFullStrength()
        {
            Vector3 from = GoTo(game, Meadows);
            try
            {
                // Gale Breath is performed before Aurora, so the test checks that full wind
                // survives a later change of environment.
                RiteWorld.Perform(game, WeatherKind.GaleBreath, Meadows);
                // The calm aurora sky brings its own wind, which turns over five seconds.
                RiteWorld.Perform(game, WeatherKind.Aurora, Meadows);
                game.Host.Run(310);
                Assert.Equal("TempestRite_Aurora", Shown);
                Assert.Equal(1f, Env.GetWindIntensity());
            }
            finally
            {
                GoTo(game, from);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void TrueSightLiftsTheMistlandsMist()
        {
            Vector3 from = GoTo(game, Mistlands);
            var demister = new GameObject("Demister");
            try
            {
                demister.AddComponent<Demister>();
                // The demister is placed 20 units east of the mist point so that its own bubble
                // doesn't cover that point.
                demister.transform.position = Mistlands + Vector3.right * 20f;
                game.Host.Run(5);
                Assert.True(ParticleMist.IsMistBlocked(demister.transform.position));
                Assert.True(ParticleMist.IsInMist(Mistlands));

                RiteWorld.Perform(game, WeatherKind.NoMist, Mistlands);
                // The mist drifting in stays as it was: no new particles, and none cleared either.
                int particles = ParticleMist.instance.m_particles;
                // Checks that there are particles to compare, so the equality below is not just 0
                // == 0.
                Assert.True(particles > 0);
                game.Host.Run(5);
                Assert.Equal(particles, ParticleMist.instance.m_particles);
                Assert.False(ParticleMist.IsInMist(Mistlands));
                Assert.False(ParticleMist.IsMistBlocked(demister.transform.position));
            }
            finally
            {
                UnityEngine.Object.Destroy(demister);
                GoTo(game, from);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void SootfallClearsTheAshlandsSmokeAndHeatShimmer()
        {
            Vector3 from = GoTo(game, Ashlands);
            Player player = game.Host.Player;
            Behaviour shimmer = GameCamera.instance.m_heatDistortImageEffect;
            try
            {
                GameObject ash = Env.GetCurrentEnvironment().m_psystems[0];
                // Setting a lava heat level turns on the camera's heat shimmer, so the rite has
                // something to clear.
                player.m_lavaHeatLevel = 0.5f;
                game.Host.Run(2);
                Assert.True(ash.activeSelf);
                Assert.True(shimmer.enabled);

                RiteWorld.Perform(game, WeatherKind.Sootfall, Ashlands);
                Assert.False(ash.activeSelf);
                Assert.False(shimmer.enabled);

                // When the rite ends the smoke comes back.
                RiteWorld.Perform(game, WeatherKind.NaturesRebound, Ashlands);
                Assert.True(ash.activeSelf);
            }
            finally
            {
                player.m_lavaHeatLevel = 0f;
                GoTo(game, from);
                RiteWorld.EndAll(game);
            }
        }

        [Fact]
        public void AbyssalSurgeBringsMoreSerpentsAndLargerStrongerFishSchools()
        {
            Vector3 from = GoTo(game, Ocean);
            GameObject serpent = Prefab(game, "Serpent", typeof(Character));
            GameObject fish = Prefab(game, "Fish1", typeof(Fish));
            // The spawn chance is divided by the serpent multiplier, so the rite's multiplied
            // chance comes to exactly 100.
            var serpents = new SpawnSystem.SpawnData { m_prefab = serpent, m_biome = Heightmap.Biome.Ocean, m_spawnChance = 100f / PluginConfig.SerpentMultiplier.Value, m_maxSpawned = 0, m_spawnInterval = 0f };
            var school = new SpawnSystem.SpawnData { m_prefab = fish, m_biome = Heightmap.Biome.Ocean, m_maxSpawned = 3, m_spawnInterval = 0f };
            GameObject zone = null;
            try
            {
                RiteWorld.Perform(game, WeatherKind.AbyssalSurge, Ocean);
                zone = Zone(game, serpents, school);
                game.Host.Run(5);

                // The serpents' chance, multiplied, comes to a sure spawn at each of the five updates.
                Assert.Equal(5, Spawned(serpent).Length);
                // Schools of one grow to two, up to twice the cap of three.
                Assert.Equal(Mathf.RoundToInt(3 * PluginConfig.FishMultiplier.Value), Spawned(fish).Length);
                // Only the fish school's level-up chance is raised; the serpents keep the base
                // chance.
                Assert.Equal(SpawnSystem.s_levelUpChance * PluginConfig.BigFishMultiplier.Value, SpawnSystem.GetLevelUpChance(Ocean, school));
                Assert.Equal(SpawnSystem.s_levelUpChance, SpawnSystem.GetLevelUpChance(Ocean, serpents));
                // The spawn data is put back after each update.
                Assert.Equal(1, school.m_groupSizeMax);
                Assert.Equal(3, school.m_maxSpawned);
            }
            finally
            {
                UnityEngine.Object.Destroy(zone);
                // Removes every serpent and fish spawned during the test, so later tests don't
                // count them.
                foreach (GameObject spawned in Spawned(serpent).Concat(Spawned(fish))) ZNetScene.instance.Destroy(spawned);
                GoTo(game, from);
                RiteWorld.EndAll(game);
            }
        }
    }
}
