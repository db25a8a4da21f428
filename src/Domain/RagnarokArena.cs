using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;
using Constants = LanleRel.TempestRite.Settings.Constants;
using Messages = LanleRel.TempestRite.Settings.Constants.Messages;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// The Ragnarök Rite's arena, on this peer. It tells the server which
    /// of the asked bosses the local hunter has faced. It spawns the bosses
    /// the server picks, each strengthened and stamped with its own number of
    /// stars, and reports their deaths. It shows the bolts and messages as
    /// bosses rise and fall and as the rite ends. It also puts a rite's
    /// treasure into the obliterator.
    /// </summary>
    internal static class RagnarokArena
    {
        // How far past the ring a hunter still sees the bolts.
        private const float StrikeSeenFrom = 50f;

        // Tries at a free spot, and how far from the centre a boss rises at
        // least.
        private const int SpawnTries = 40;
        /// <summary>
        /// On small rings the centre gap is capped at a third of the radius, so it can never
        /// swallow the whole spawn area.
        /// </summary>
        private const float SpawnClearOfCenter = 15f;

        // The bosses spread over this share of the arena, so they do not all
        // rise shoulder to shoulder.
        private const float SpawnShare = 0.6f;

        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage, Vector3>("TempestRite_RagnarokAsk", RPC_Ask);
            rpc.Register<ZPackage>("TempestRite_RagnarokSpawn", RPC_Spawn);
            rpc.Register<int, Vector3>("TempestRite_RagnarokBegun", RPC_Begun);
            rpc.Register<ZPackage>("TempestRite_RagnarokBoss", RPC_Boss);
            rpc.Register<int, bool, Vector3>("TempestRite_RagnarokEnded", RPC_Ended);
        }

        // ---- starting ----------------------------------------------------------------

        private static float Radius => PluginConfig.Radius(WeatherKind.Ragnarok);

        // Answers which of the asked bosses the local hunter has faced: by a
        // world or private key, or by having killed one.
        private static void RPC_Ask(long sender, ZPackage asked, Vector3 center)
        {
            // Only the server may ask. Any other sender is ignored without an answer.
            if (!IncursionArena.FromServer(sender)) return;

            var player = Player.m_localPlayer;
            // A missing game, profile or stats yields null, so the check falls back to keys alone.
            var kills = Game.instance
                ? Game.instance.GetPlayerProfile()?.m_playerStats?.m_enemyStats
                : null;
            var faced = new List<string>();
            var count = asked.ReadInt();
            for (var index = 0; index < count; index++)
            {
                var kind = asked.ReadString();
                // Both strings are read on every pass, whatever the outcome, so the package stays
                // aligned for the next entry.
                var killed = asked.ReadString();
                // The conditions are OR'ed, so any one of a world key, a private key or at least
                // one kill counts as facing that boss.
                if (player && (player.HaveUniqueKey(kind) || AdvancementProgression.HasPrivateKey(player, kind))
                    || kills != null && kills.TryGetValue(killed, out var n) && n > 0) faced.Add(kind);
            }

            var package = new ZPackage();
            package.Write(faced.Count);
            foreach (var kind in faced) package.Write(kind);
            ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_RagnarokAnswer", package);
        }

        private static void RPC_Spawn(long sender, ZPackage package)
        {
            // The read order below must match the order the server writes the fields in.
            if (!IncursionArena.FromServer(sender) || !ZNetScene.instance) return;

            var prefab = package.ReadString();
            var center = package.ReadVector3();
            var seed = package.ReadInt();
            var count = package.ReadInt();
            var healthBy = package.ReadSingle();
            var damageBy = package.ReadSingle();
            var stars = package.ReadInt();

            var boss = ZNetScene.instance.GetPrefab(prefab);
            // An unknown prefab or a non-creature is logged and nothing is reported back. The
            // server then gets no ids for this request.
            if (!boss || !boss.GetComponent<Character>())
            {
                Plugin.ModLogger.LogWarning(
                    "Ragnarök Rite: can't spawn \"" + prefab + "\": not a creature this game knows.");
                return;
            }

            var spawned = new List<ZDOID>();
            Vector3 first = center;
            for (var index = 0; index < count; index++)
            {
                var at = SpawnPoint(center);
                // The first spot is logged and reported even if that boss then fails to spawn.
                if (index == 0) first = at;
                var id = Spawn(boss, center, at, healthBy, damageBy, stars);
                // A boss that spawned without a network object is left out, so the count reported
                // can be below the count asked for.
                if (!id.IsNone()) spawned.Add(id);
            }

            // With zero bosses there is no report, so an empty list never reaches the server.
            if (spawned.Count == 0) return;

            Plugin.ModLogger.LogInfo(
                string.Format("Ragnarök Rite: {0}x {1} rise at ({2:0}, {3:0}), ",
                    spawned.Count, prefab, first.x, first.z) +
                string.Format("health x{0:0.##}, damage x{1:0.##}, {2} stars.", healthBy, damageBy, stars));

            // The ids go back, so the server knows exactly WHICH bosses were
            // spawned for this request.
            var report = new ZPackage();
            // The seed is echoed back so the server can match this report to its request.
            report.Write(seed);
            report.Write(first);
            report.Write(spawned.Count);
            foreach (var id in spawned) report.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_RagnarokSpawned", report);
        }

        // Spawned facing the centre and stamped with the arena's marks. It
        // then gets full health at its level and is sent off hunting.
        //
        // The stars are THIS boss's own, not those of the whole rite: several
        // bosses rise at once, and sharing one number would make them all
        // tougher than any one of them is.
        private static ZDOID Spawn(
            GameObject prefab, Vector3 center, Vector3 at, float healthBy, float damageBy, int stars)
        {
            var toward = new Vector3(center.x - at.x, 0f, center.z - at.z).normalized;
            // Nudged, so a boss standing dead centre (`toward` is zero) still
            // has a direction to face.
            var rotation = Quaternion.LookRotation(toward + Vector3.forward * 0.001f);
            var instance = Object.Instantiate(prefab, at, rotation);

            var view = instance.GetComponent<ZNetView>();
            if (!view || !view.IsValid())
            {
                Plugin.ModLogger.LogWarning(
                    "Ragnarök Rite: \"" + prefab.name + "\" spawned without a network object.");
                Object.Destroy(instance);
                return ZDOID.None;
            }

            var zdo = view.GetZDO();
            // The marks are written before any health is set, so a peer reading the ZDO already
            // sees a marked boss.
            zdo.Set(IncursionArena.BossMark, true);
            zdo.Set(IncursionArena.BossHealth, healthBy);
            zdo.Set(IncursionArena.BossDamage, damageBy);
            zdo.Set(IncursionArena.BossStars, stars);

            // Full health for its level.
            var creature = instance.GetComponent<Character>();
            // For example, a boss with 1000 base health at level 3 gets 3000 maximum health, and
            // SetHealth then fills it to that.
            creature.SetMaxHealth(creature.GetMaxHealthBase() * creature.GetLevel());
            creature.SetHealth(creature.GetMaxHealth());

            var ai = instance.GetComponent<BaseAI>();
            // Sent off hunting right away.
            if (ai)
            {
                ai.SetPatrolPoint();
                ai.Alert();
                ai.SetHuntPlayer(true);
            }

            return zdo.m_uid;
        }

        // Somewhere on dry ground inside the ring, off the centre. Falls back
        // to a spot just off the centre.
        private static Vector3 SpawnPoint(Vector3 center)
        {
            var radius = Radius;
            // A share of the ring, but never less than 5 m.
            var reach = Mathf.Max(5f, radius * SpawnShare);

            // Kept off the centre, by less on a small ring.
            var clear = Mathf.Min(SpawnClearOfCenter, radius / 3f);

            var zones = ZoneSystem.instance;
            for (var attempt = 0; attempt < SpawnTries; attempt++)
            {
                var offset = Random.insideUnitCircle * reach;
                // A point too close to the centre uses up a try. With 40 misses, the fallback is
                // used.
                if (offset.magnitude < clear) continue;

                var place = center + new Vector3(offset.x, 0f, offset.y);
                // Underwater ground and missing terrain both count as misses.
                if (!zones || !zones.GetSolidHeight(place, out var height, 1000) || height < zones.m_waterLevel) continue;

                // Just above the ground found.
                place.y = height + 1f;
                return place;
            }

            var fallback = center + Vector3.forward * clear;
            // The fallback never sits below the centre's height, so a boss is not sunk when the
            // ground there is lower.
            fallback.y = (zones && zones.GetSolidHeight(fallback, out var ground, 1000)
                ? Mathf.Max(ground, center.y)
                : center.y) + 1f;
            return fallback;
        }

        // ---- a boss going down ---------------------------------------------------

        // Called when a creature dies. Only the owner of a Ragnarök boss
        // reports it, and the server keeps the count.
        internal static void CreatureDied(Character character)
        {
            if (!character || !IncursionArena.IsRagnarokBoss(character)) return;

            var view = character.m_nview;
            // Only the owner reports a death. Without this check, every peer that saw the death
            // would report it and the server would count it more than once.
            if (!view.IsOwner()) return;

            ZRoutedRpc.instance?.InvokeRoutedRPC("TempestRite_RagnarokDown", view.GetZDO().m_uid);
        }

        // ---- feedback ------------------------------------------------------------

        private static void RPC_Begun(long sender, int count, Vector3 center)
        {
            if (!IncursionArena.FromServer(sender) || !IncursionArena.Here(center, WeatherKind.Ragnarok)) return;
            PlayerMessages.Warning(Messages.RagnarokBegins);
        }

        // A boss rose or fell. Hunters near enough see the bolts, and
        // hunters inside the ring also get a message naming the boss.
        private static void RPC_Boss(long sender, ZPackage package)
        {
            if (!IncursionArena.FromServer(sender)) return;

            var kind = package.ReadString();
            var standing = package.ReadInt();
            var total = package.ReadInt();
            var down = package.ReadBool();
            var hunter = package.ReadVector3();
            var struck = package.ReadVector3();

            // The bolts mark where a boss rose. A fall strikes at the hunter's position, but only
            // while bosses remain standing.
            if (!down && Near(struck)) BlessingLightning.Strike(struck);
            // No bolt on the last fall, when standing equals total, because the rite's end
            // feedback follows.
            if (down && standing < total && Near(hunter)) BlessingLightning.Strike(hunter);
            // Hunters outside the ring still see the bolts but get no message.
            if (!IncursionArena.Here(hunter, WeatherKind.Ragnarok)) return;
            PlayerMessages.Warning(string.Format(
                down ? Messages.RagnarokFalls : Messages.RagnarokRises, BossName(kind)));
        }

        private static void RPC_Ended(long sender, int ending, bool treasure, Vector3 center)
        {
            if (!IncursionArena.FromServer(sender)) return;

            // Whatever the rite left inside the ring goes.
            IncursionArena.ClearInside(center, Radius, Constants.Messages.RagnarokName);

            // The int is cast straight to the enum. An unknown value reaches the default arm
            // below.
            var reason = (RagnarokRush.Ending)ending;
            if (reason == RagnarokRush.Ending.Obliterator && Near(center)) BlessingLightning.Strike(center);

            // A hunter who was never inside only hears how it went.
            if (!IncursionArena.WasInside(center) && !IncursionArena.Here(center, WeatherKind.Ragnarok))
            {
                IncursionArena.TellFar(WeatherKind.Ragnarok, reason == RagnarokRush.Ending.Survived);
                return;
            }

            var message = reason switch
            {
                RagnarokRush.Ending.Survived => treasure ? Messages.RagnarokSurvived : Messages.RagnarokSurvivedNoReward,
                RagnarokRush.Ending.Obliterator => Messages.RagnarokFailedObliterator,
                RagnarokRush.Ending.Fallen => Messages.RagnarokFailedFallen,
                RagnarokRush.Ending.TimeUp => Messages.RagnarokFailedTime,
                RagnarokRush.Ending.NoBosses => Messages.RagnarokNoBosses,
                RagnarokRush.Ending.NoOne => Messages.RagnarokNoOne,
                RagnarokRush.Ending.TooEarly => Messages.RagnarokTooEarly,
                RagnarokRush.Ending.NoSpawn => Messages.RagnarokFailedSpawn,
                _ => Messages.RagnarokFailedEnded,
            };
            PlayerMessages.Warning(message);
        }

        // ---- plumbing ------------------------------------------------------------

        private static bool Near(Vector3 point)
        {
            // Without a local player nothing counts as near, so no bolt is shown.
            return Player.m_localPlayer &&
                Utils.DistanceXZ(Player.m_localPlayer.transform.position, point) <= Radius + StrikeSeenFrom;
        }

        private static string BossName(string prefabName)
        {
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var creature = prefab ? prefab.GetComponent<Character>() : null;
            var name = creature ? creature.m_name : prefabName;
            // This uses the creature's display name when known, and the raw prefab name otherwise.
            return Localization.instance != null ? Localization.instance.Localize(name) : name;
        }

        // Puts the treasure the server sent into the obliterator.
        internal static void Reward(
            Incinerator incinerator, long sender, ZPackage treasure, string rite)
        {
            // Only the obliterator's owner puts items in, so the treasure is not added once on
            // every peer.
            if (!incinerator || !incinerator.m_nview || !incinerator.m_nview.IsOwner()) return;
            if (!ObjectDB.instance) return;

            // Only the server pays out.
            if (ZRoutedRpc.instance == null ||
                sender != ZRoutedRpc.instance.GetServerPeerID() && sender != ZRoutedRpc.instance.m_id)
                return;

            var count = treasure.ReadInt();
            for (var index = 0; index < count; index++)
            {
                var item = treasure.ReadString();
                // The name and amount are read before any skip, so the package stays aligned for
                // the next entry.
                var amount = treasure.ReadInt();
                var prefab = ObjectDB.instance.GetItemPrefab(item);
                // A zero or negative amount is skipped without a warning.
                if (amount <= 0) continue;

                if (!prefab || !prefab.GetComponent<ItemDrop>())
                {
                    Plugin.ModLogger.LogWarning(rite + ": treasure \"" + item +
                        "\" is not an item the game knows. Check its treasure settings.");
                    continue;
                }

                CrimsonArena.PutIn(incinerator, prefab, amount);
                Plugin.ModLogger.LogInfo(string.Format("{0}: put {1} {2} in the obliterator.",
                    rite, amount, prefab.name));
            }
        }
    }
}
