using System.Collections.Generic;
using UnityEngine;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain
{
    internal static class IncursionSite
    {
        // How far past a trader the bubble still counts as reaching its room.
        private const float TraderRoom = 10f;

        // How far past the bubble a dungeon generator still counts.
        private const float DungeonEntrance = 16f;

        // How far past the bubble objects are looked up.
        private const float LookBeyond = 64f;

        /// <summary>
        /// Order matters in What: a prefab matching several kinds takes the first one tested.
        /// </summary>
        private enum Thing { None, Shield, Boss, Trader, Bed, Creature, Dungeon, Ward }

        /// <summary>
        /// Filled lazily by What and never cleared; a hash with no prefab is cached as None too.
        /// </summary>
        private static readonly Dictionary<int, (Thing, float)> Prefabs = new Dictionary<int, (Thing, float)>();
        private static readonly HashSet<string> SpawnPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "StartTemple" };
        private static readonly HashSet<string> TraderPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" };
        private static readonly HashSet<string> AltarPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation" };
        private static readonly HashSet<string> DungeonPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Hildir_crypt", "Hildir_cave" };
        /// <summary>
        /// Keyed by the set instance itself, so each of the fixed sets above is hashed once.
        /// </summary>
        private static readonly Dictionary<HashSet<string>, HashSet<int>> HashesOf = new Dictionary<HashSet<string>, HashSet<int>>();

        // Why the rite was refused: a raid, a boss fight, a ward, a place, a shield, a boss, a bed, a trader, or hostiles in the bubble. Null when there is no reason.
        internal static string Refused(WeatherKind kind, Vector3 center)
        {
            string name = WeatherKinds.Name(kind);

            // Raids and boss fights refuse anywhere in the world, before the site is looked at.
            if (RaidGoing()) { return string.Format(Constants.Messages.IncursionRefusedRaid, name); }
            if (BossFightGoing()) { return string.Format(Constants.Messages.IncursionRefusedBossFight, name); }

            float radius = PluginConfig.Radius(kind);

            // Standing things first; the hostile count only counts when none of them refuses.
            int hostiles = 0;
            // The first non-null reason wins; Objects runs last and only then are hostiles
            // counted, so hostiles stays 0 whenever an earlier check refuses.
            string refusal = Ward(center, radius) ?? Places(center, radius) ?? Loaded(center, radius) ?? Objects(center, radius, out hostiles);
            if (refusal != null) { return string.Format(Constants.Messages.IncursionSiteRefused, name, refusal); }
            return hostiles > 0 ? string.Format(Constants.Messages.IncursionRefusedHostile, name) : null;
        }

        // A raid is running.
        private static bool RaidGoing()
        {
            RandEventSystem events = RandEventSystem.instance;
            return events && events.m_randomEvent != null;
        }

        private static bool BossFightGoing()
        {
            // The server's report comes first; the local scan below only sees characters loaded on
            // this machine.
            if (IncursionWatch.BossFight) { return true; }

            foreach (Character character in Character.GetAllCharacters())
            {
                // Bosses spawned by a rite do not make it a boss fight.
                if (character && !character.IsDead() && character.IsBoss() && !IncursionArena.IsRiteCreature(character)) { return true; }
            }
            return false;
        }

        // Whether this prefab is a boss, cached by prefab hash.
        internal static bool IsBoss(int hash)
        {
            // False without a scene, as What needs ZNetScene to look the prefab up.
            return ZNetScene.instance && What(hash).Item1 == Thing.Boss;
        }

        // A running Sovereign Ward whose bubble overlaps this one.
        private static string Ward(Vector3 center, float radius)
        {
            if (!WeatherState.IsActive(WeatherKind.SovereignWard)) { return null; }

            // The two bubbles overlap when their centres are closer than the sum of both radii.
            float overlap = radius + PluginConfig.Radius(WeatherKind.SovereignWard);
            if (Utils.DistanceXZ(WeatherState.Position(WeatherKind.SovereignWard), center) > overlap) { return null; }

            return string.Format(Constants.Messages.IncursionSiteWard, WeatherKinds.Name(WeatherKind.SovereignWard));
        }

        // At a known place from the world's location list, whether loaded or not.
        private static string Places(Vector3 center, float radius)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones) { return null; }

            // Covers the whole world's list, so places far from any player count too.
            foreach (ZoneSystem.LocationInstance location in zones.m_locationInstances.Values)
            {
                ZoneSystem.ZoneLocation type = location.m_location;
                if (type == null) { continue; }

                string site = PlaceKind(type.Hash);
                if (site == null) { continue; }

                // The place's own size.
                float reach = Mathf.Max(type.m_exteriorRadius, type.m_interiorRadius);
                // For example a bubble of 30 m and a place of reach 20 m refuse when the centres
                // are under 50 m apart.
                if (Utils.DistanceXZ(location.m_position, center) >= radius + reach) { continue; }

                return site;
            }
            return null;
        }

        private static string PlaceKind(string name)
        {
            return PlaceKind(name.GetStableHashCode());
        }

        private static string PlaceKind(int hash)
        {
            if (Hashes(SpawnPlaces).Contains(hash)) { return Constants.Messages.IncursionSiteSpawn; }
            if (Hashes(TraderPlaces).Contains(hash)) { return Constants.Messages.IncursionSiteTrader; }
            if (Hashes(AltarPlaces).Contains(hash)) { return Constants.Messages.IncursionSiteAltar; }
            if (Hashes(DungeonPlaces).Contains(hash)) { return Constants.Messages.IncursionSiteDungeon; }
            return null;
        }

        // The stable hashes of a set of place names, cached per set.
        private static HashSet<int> Hashes(HashSet<string> names)
        {
            if (HashesOf.TryGetValue(names, out HashSet<int> hashes)) { return hashes; }

            hashes = new HashSet<int>();
            foreach (string name in names) { hashes.Add(name.GetStableHashCode()); }
            return HashesOf[names] = hashes;
        }

        // Within loaded places, near loaded traders, or within reach of a loaded boss altar.
        private static string Loaded(Vector3 center, float radius)
        {
            foreach (Location location in Location.s_allLocations)
            {
                // IsInside with the bubble radius, so a place only touching the bubble counts.
                if (location && location.IsInside(center, radius, false))
                {
                    string site = PlaceKind(Utils.GetPrefabName(location.gameObject));
                    if (site != null) { return site; }

                    if (location.GetComponentInChildren<Trader>(true)) { return Constants.Messages.IncursionSiteTrader; }

                    foreach (OfferingBowl bowl in location.GetComponentsInChildren<OfferingBowl>(true))
                    {
                        if (bowl.m_bossPrefab) { return Constants.Messages.IncursionSiteAltar; }
                    }

                    // Any interior, generator, dungeon generator or teleport marks the loaded
                    // place as a dungeon.
                    if (location.m_hasInterior || location.m_generator || location.GetComponentInChildren<DungeonGenerator>(true) || location.GetComponentInChildren<Teleport>(true)) { return Constants.Messages.IncursionSiteDungeon; }
                }
            }

            foreach (Trader trader in Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (trader && Utils.DistanceXZ(trader.transform.position, center) < radius + TraderRoom) { return Constants.Messages.IncursionSiteTrader; }
            }

            foreach (OfferingBowl bowl in Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None))
            {
                if (bowl && bowl.m_bossPrefab && AltarReaches(bowl, center, radius)) { return Constants.Messages.IncursionSiteAltar; }
            }

            return null;
        }

        // Whether the altar's boss spawn distance, plus a 2 m margin, reaches the bubble.
        internal static bool AltarReaches(OfferingBowl bowl, Vector3 center, float radius)
        {
            // A negative spawn distance counts as 0.
            return Utils.DistanceXZ(bowl.transform.position, center) < radius + Mathf.Max(0f, bowl.m_spawnBossMaxDistance) + 2f;
        }

        // The shields, bosses, other players' beds, wards, traders and dungeons near the bubble, plus the hostiles in it.
        private static string Objects(Vector3 center, float radius, out int hostiles)
        {
            hostiles = 0;
            // Without the object index or the scene there is nothing to check, and no refusal and
            // no hostiles follow.
            if (ZDOMan.instance == null || !ZNetScene.instance) { return null; }

            var objects = new List<ZDO>();
            // Looked up 64 m past the bubble, so things whose reach extends into it are found.
            IncursionArena.FindAround(center, radius + LookBeyond, objects);
            foreach (ZDO zdo in objects)
            {
                (Thing thing, float extent) = What(zdo.GetPrefab());
                if (thing == Thing.None) { continue; }

                float distance = Utils.DistanceXZ(zdo.GetPosition(), center);

                if (thing == Thing.Dungeon)
                {
                    // Dungeon generators count before the interior check, as they sit in the
                    // interior themselves.
                    if (distance >= radius + DungeonEntrance) { continue; }
                    return Constants.Messages.IncursionSiteDungeon;
                }

                // Anything inside a dungeon interior does not count.
                if (Character.InInterior(zdo.GetPosition())) { continue; }

                switch (thing)
                {
                    case Thing.Bed:
                        // Only beds someone owns.
                        if (distance < radius && zdo.GetLong(ZDOVars.s_owner, 0L) != 0L) { return Constants.Messages.IncursionSiteBed; }
                        break;

                    case Thing.Creature:
                        // Not tamed, and not another rite's crew.
                        if (distance < radius && !zdo.GetBool(ZDOVars.s_tamed, false) && !zdo.GetBool(IncursionArena.BossMark, false) && zdo.GetInt(HoardBaneArena.Role, 0) == 0) { hostiles++; }
                        break;

                    case Thing.Boss:
                        // Another rite's crew does not count.
                        if (distance < radius && !zdo.GetBool(IncursionArena.BossMark, false) && zdo.GetInt(HoardBaneArena.Role, 0) == 0) { return Constants.Messages.IncursionSiteBoss; }
                        break;

                    case Thing.Shield:
                        // The shield's own maximum radius.
                        if (distance < radius + extent) { return Constants.Messages.IncursionSiteShield; }
                        break;

                    case Thing.Ward:
                        // Inside the bubble always; within the ward's radius only when it is switched on.
                        if (distance < radius || (distance < radius + extent && zdo.GetBool(ZDOVars.s_enabled, false))) { return Constants.Messages.IncursionSitePlayerWard; }
                        break;

                    case Thing.Trader:
                        if (distance < radius + TraderRoom) { return Constants.Messages.IncursionSiteTrader; }
                        break;
                }
            }
            return null;
        }

        // What a prefab is, and its reach where it has one; cached by prefab hash.
        private static (Thing, float) What(int hash)
        {
            if (Prefabs.TryGetValue(hash, out (Thing, float) cached)) { return cached; }

            GameObject prefab = ZNetScene.instance.GetPrefab(hash);
            var details = (Thing.None, 0f);
            if (prefab)
            {
                var shield = prefab.GetComponent<ShieldGenerator>();
                var character = prefab.GetComponent<Character>();

                if (shield) { details = (Thing.Shield, shield.m_maxShieldRadius); }
                else if (character && character.IsBoss()) { details = (Thing.Boss, 0f); }
                else if (character && IncursionArena.HostilePrefab(character)) { details = (Thing.Creature, 0f); }
                else if (prefab.GetComponent<Trader>()) { details = (Thing.Trader, 0f); }
                else if (prefab.GetComponent<Bed>()) { details = (Thing.Bed, 0f); }
                else if (prefab.GetComponent<PrivateArea>() is PrivateArea ward) { details = (Thing.Ward, ward.m_radius); }
                else if (prefab.GetComponent<DungeonGenerator>()) { details = (Thing.Dungeon, 0f); }
            }
            Prefabs[hash] = details;
            return details;
        }
    }
}
