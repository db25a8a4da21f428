/*
 * Judges whether an expedition's field can stand at a place, through two entry points that share
 * the same checks. Refused gates the start: it runs the checks in a fixed order and returns the
 * first reason as a formatted message, or null. Survey collects every blocker and hostile at once
 * into a Findings, for repeated checks while a field stands. Ward, Places, Loaded and Objects all
 * report through Found: with no list they return the first phrase and stop, and with a list they
 * record each find and keep going. What a prefab is, and the hashes of the place names, are cached
 * in static dictionaries that are never cleared.
 */
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using LanleRel.TempestRite.Settings.Constants;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    // Before an expedition begins, and on a full circuit once it has, the place is surveyed for the things that would
    // make a mess of it: a raid, somebody else's boss fight, fixed places and structures standing where the kind's
    // Blood Grounds would be, hostile creatures, water and the room the kind needs.
    internal static class IncursionSite
    {
        /// <summary>
        /// Category that What assigns to a prefab; None means the survey ignores the prefab.
        /// </summary>
        private enum Thing
        {
            None,
            Shield,
            Boss,
            Trader,
            Bed,
            Creature,
            Dungeon,
            Ward
        }

        /// <summary>
        /// A phrase for what stands in the way, with where it stands.
        /// </summary>
        internal readonly struct Blocker
        {
            public Blocker(string what, Vector3 at)
            {
                What = what;
                At = at;
            }

            internal string What { get; }
            internal Vector3 At { get; }
        }

        // What a survey turned up.
        internal sealed class Findings
        {
            internal readonly List<Blocker> Blockers = new List<Blocker>();
            internal readonly List<ZDOID> Hostiles = new List<ZDOID>();
            internal bool Raid;
            internal bool BossFight;
            internal bool Wet;
            /// <summary>
            /// Clear is true only when nothing at all was found. Wet keeps its last value when
            /// Survey runs without checkWater, because only that branch writes it.
            /// </summary>
            internal bool Clear => Blockers.Count == 0 && Hostiles.Count == 0 && !Raid && !BossFight && !Wet;
        }

        /// <summary>
        /// Margins added to the field's radius: 10 for traders and 16 for dungeon objects.
        /// LookBeyond widens the object search to 64 past the radius, so that shields and wards
        /// whose own radius reaches in are seen.
        /// </summary>
        private const float TraderRoom = 10;
        private const float DungeonEntrance = 16;
        private const float LookBeyond = 64;

        // Spacing of the grid on which the field's ground is checked against the water level.
        private const float DryStep = 4;

        // Null when the place will do for the kind; otherwise a phrase for why it is refused.
        internal static string Refused(WeatherKind kind, Vector3 center)
        {
            // The order decides which reason is given: raid, other boss fight, site blockers,
            // hostiles, water, then room; the first failure returns.
            var name = WeatherKinds.Name(kind);
            if (RaidGoing())
            {
                return string.Format(Messages.IncursionRefusedRaid, name);
            }

            if (BossFightGoing())
            {
                return string.Format(Messages.IncursionRefusedBossFight, name);
            }

            var radius = PluginConfig.Radius(kind);
            var hostiles = 0;
            // Each check runs with a null list and so returns its first phrase, and the ?? chain
            // stops at the first hit. hostiles starts at 0 and is counted only if the chain
            // reaches Objects with no earlier blocker.
            var what = Ward(center, radius, null) ?? Places(center, radius, null) ?? Loaded(center, radius, null) ?? Objects(center, radius, null, null, out hostiles);
            if (what != null)
            {
                return string.Format(Messages.IncursionSiteRefused, name, what);
            }

            if (hostiles > 0)
            {
                return string.Format(Messages.IncursionRefusedHostile, name);
            }

            // Water is checked only once the site has no blockers and no hostiles, because the
            // ground sampling is the costlier check.
            if (Wet(center, radius))
            {
                return string.Format(Messages.IncursionRefusedWater, name);
            }

            return ArenaRoom.Cramped(kind, center) ? string.Format(Messages.IncursionRefusedRoom, name, ArenaRoom.What(kind)) : null;
        }

        // Fills the findings with all that stands in the way of a field here.
        internal static void Survey(Vector3 center, float radius, Findings findings, bool checkWater)
        {
            // Each survey starts from empty lists, and Raid and BossFight are worked out afresh
            // every time.
            findings.Blockers.Clear();
            findings.Hostiles.Clear();
            findings.Raid = RaidGoing();
            findings.BossFight = BossFightGoing();
            Ward(center, radius, findings.Blockers);
            Places(center, radius, findings.Blockers);
            Loaded(center, radius, findings.Blockers);
            Objects(center, radius, findings.Blockers, findings.Hostiles, out _);
            if (checkWater)
            {
                findings.Wet = Wet(center, radius);
            }
        }

        private static bool Wet(Vector3 center, float radius)
        {
            var zones = ZoneSystem.instance;
            // Without a ZoneSystem the place counts as dry.
            if (!zones)
            {
                return false;
            }

            var sea = zones.m_waterLevel;
            // Example: a radius of 10 gives a range of ceil(2.5) = 3, so offsets run from -12 to
            // 12 in steps of 4. Only points within 10 of the center are sampled, so (8, 0) is
            // tested but (8, 8), at 11.3, is not. Points where GroundAt fails are skipped.
            var range = Mathf.CeilToInt(radius / DryStep);
            for (var dx = -range; dx <= range; dx++)
            {
                for (var dz = -range; dz <= range; dz++)
                {
                    var offset = new Vector3(dx, 0, dz) * DryStep;
                    if (offset.magnitude <= radius && IncursionArena.GroundAt(center + offset, out var height) && height < sea)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        private static bool RaidGoing()
        {
            var events = RandEventSystem.instance;
            // Any running random event counts as a raid, wherever it is happening.
            return events && events.m_randomEvent != null;
        }

        // A living boss that is not the rite's own is a fight a player is already having.
        private static bool BossFightGoing()
        {
            // IncursionWatch.BossFight is checked first; after that, any living boss loaded
            // anywhere, not only near the center, counts unless it is a rite creature.
            if (IncursionWatch.BossFight)
            {
                return true;
            }

            foreach (var character in Character.GetAllCharacters())
            {
                if (character && !character.IsDead() && character.IsBoss() && !IncursionArena.IsRiteCreature(character))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool IsBoss(int hash)
        {
            // ZNetScene is required because What loads prefabs from it.
            return ZNetScene.instance && What(hash).Item1 == Thing.Boss;
        }

        private static string Ward(Vector3 center, float radius, List<Blocker> all)
        {
            if (!WeatherState.IsActive(WeatherKind.SovereignWard))
            {
                return null;
            }

            // The two circles must not overlap: with a field of 30 and a ward radius of 40, a ward
            // center within 70 blocks the field.
            var keep = radius + PluginConfig.Radius(WeatherKind.SovereignWard);
            var at = WeatherState.Position(WeatherKind.SovereignWard);
            return Utils.DistanceXZ(at, center) > keep ? null : Found(all, string.Format(Messages.IncursionSiteWard, WeatherKinds.Name(WeatherKind.SovereignWard)), at);
        }

        /// <summary>
        /// With no list, Found returns the phrase so the caller stops at once; with a list, it
        /// records the find and returns null so the caller keeps going.
        /// </summary>
        private static string Found(List<Blocker> all, string what, Vector3 at)
        {
            if (all == null)
            {
                return what;
            }

            all.Add(new Blocker(what, at));
            return null;
        }

        // The fixed places the game lays on the map: the starting temple, the traders' camps, the bosses' altars and
        // Hildir's dungeons.
        private static readonly HashSet<string> SpawnPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "StartTemple" };
        private static readonly HashSet<string> TraderPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Vendor_BlackForest", "Hildir_camp", "BogWitch_Camp" };
        private static readonly HashSet<string> AltarPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Eikthyrnir", "GDKing", "Bonemass", "Dragonqueen", "GoblinKing", "Mistlands_DvergrBossEntrance1", "FaderLocation" };
        private static readonly HashSet<string> DungeonPlaces = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { "Hildir_crypt", "Hildir_cave" };

        private static string Places(Vector3 center, float radius, List<Blocker> all)
        {
            var zones = ZoneSystem.instance;
            if (!zones)
            {
                return null;
            }

            // Every location instance in the ZoneSystem is checked. A location is near enough when
            // it is closer than the field radius plus the larger of its exterior and interior
            // radii.
            foreach (var instance in zones.m_locationInstances.Values)
            {
                var location = instance.m_location;
                if (location == null)
                {
                    continue;
                }

                var kind = PlaceKind(location.Hash);
                if (kind != null && Utils.DistanceXZ(instance.m_position, center) < radius + Mathf.Max(location.m_exteriorRadius, location.m_interiorRadius))
                {
                    var taken = Found(all, kind, instance.m_position);
                    if (taken != null)
                    {
                        return taken;
                    }
                }
            }

            return null;
        }

        private static string PlaceKind(string name)
        {
            return PlaceKind(name.GetStableHashCode());
        }

        // Compared by stable hash.
        private static string PlaceKind(int hash)
        {
            // Sets are tried in this order, so a hash found in more than one set is named by the
            // first.
            if (Hashes(SpawnPlaces).Contains(hash))
            {
                return Messages.IncursionSiteSpawn;
            }

            if (Hashes(TraderPlaces).Contains(hash))
            {
                return Messages.IncursionSiteTrader;
            }

            if (Hashes(AltarPlaces).Contains(hash))
            {
                return Messages.IncursionSiteAltar;
            }

            return Hashes(DungeonPlaces).Contains(hash) ? Messages.IncursionSiteDungeon : null;
        }

        /// <summary>
        /// Keyed by the set object itself; each set's hashes are worked out on first use and then
        /// kept.
        /// </summary>
        private static readonly Dictionary<HashSet<string>, HashSet<int>> HashesOf = new Dictionary<HashSet<string>, HashSet<int>>();

        private static HashSet<int> Hashes(HashSet<string> names)
        {
            if (HashesOf.TryGetValue(names, out var hashes))
            {
                return hashes;
            }

            hashes = new HashSet<int>();
            foreach (var name in names)
            {
                hashes.Add(name.GetStableHashCode());
            }

            return HashesOf[names] = hashes;
        }

        // What the world has loaded near where the field would stand: locations and traders it adds anywhere, and any bowl with a
        // boss reachable beyond the field.
        private static string Loaded(Vector3 center, float radius, List<Blocker> all)
        {
            // Loaded Location components count when IsInside reports the place within the field
            // radius, and only if LocationKind gives them a kind.
            foreach (var location in Location.s_allLocations)
            {
                if (!location || !location.IsInside(center, radius, false))
                {
                    continue;
                }

                var kind = LocationKind(location);
                if (kind != null)
                {
                    var name = Found(all, kind, location.transform.position);
                    if (name != null)
                    {
                        return name;
                    }
                }
            }

            // Searches every loaded Trader on each call, whatever its distance, and blocks it
            // within the radius plus 10.
            foreach (var trader in Object.FindObjectsByType<Trader>(FindObjectsSortMode.None))
            {
                if (trader && Utils.DistanceXZ(trader.transform.position, center) < radius + TraderRoom)
                {
                    var name = Found(all, Messages.IncursionSiteTrader, trader.transform.position);
                    if (name != null)
                    {
                        return name;
                    }
                }
            }

            foreach (var bowl in Object.FindObjectsByType<OfferingBowl>(FindObjectsSortMode.None))
            {
                // Only bowls with a boss prefab count.
                if (bowl && bowl.m_bossPrefab && AltarReaches(bowl, center, radius))
                {
                    var name = Found(all, Messages.IncursionSiteAltar, bowl.transform.position);
                    if (name != null)
                    {
                        return name;
                    }
                }
            }

            return null;
        }

        // What a location instance is, when it is more than a bare clearing: by name first (authoritative for the
        // game's own locations), then by what is standing in it.
        private static string LocationKind(Location location)
        {
            // A known name decides the kind; only unnamed locations are judged by their contents.
            var named = PlaceKind(Utils.GetPrefabName(location.gameObject));
            if (named != null)
            {
                return named;
            }

            if (location.GetComponentInChildren<Trader>(true))
            {
                return Messages.IncursionSiteTrader;
            }

            foreach (var bowl in location.GetComponentsInChildren<OfferingBowl>(true))
            {
                if (bowl.m_bossPrefab)
                {
                    return Messages.IncursionSiteAltar;
                }
            }

            // An interior, a generator, a DungeonGenerator child or a Teleport child makes the
            // location a dungeon.
            return location.m_hasInterior || location.m_generator || location.GetComponentInChildren<DungeonGenerator>(true) || location.GetComponentInChildren<Teleport>(true) ? Messages.IncursionSiteDungeon : null;
        }

        // True when the bowl's boss spawn distance, with a small margin, reaches into the field.
        internal static bool AltarReaches(OfferingBowl bowl, Vector3 center, float radius)
        {
            // Example: a bowl 50 from the center, with a field radius of 30 and a maximum spawn
            // distance of 20, reaches in, since 50 < 30 + 20 + 2 = 52. A negative spawn distance
            // counts as 0.
            return Utils.DistanceXZ(bowl.transform.position, center) < radius + Mathf.Max(0, bowl.m_spawnBossMaxDistance) + 2;
        }

        private static string Objects(Vector3 center, float radius, List<Blocker> all, List<ZDOID> hostileIds, out int hostiles)
        {
            hostiles = 0;
            if (ZDOMan.instance == null || !ZNetScene.instance)
            {
                return null;
            }

            var zdos = new List<ZDO>();
            // Searches out to the radius plus 64, and each object is then held to its own margin
            // below.
            IncursionArena.FindAround(center, radius + LookBeyond, zdos);
            foreach (var zdo in zdos)
            {
                var (kind, keep) = What(zdo.GetPrefab());
                if (kind == Thing.None)
                {
                    continue;
                }

                var at = zdo.GetPosition();
                var distance = Utils.DistanceXZ(at, center);
                // Dungeon objects block within the radius plus 16, and they are checked before the
                // interior test, so they count even when they stand inside an interior.
                if (kind == Thing.Dungeon)
                {
                    if (distance < radius + DungeonEntrance)
                    {
                        var taken = Found(all, Messages.IncursionSiteDungeon, at);
                        if (taken != null)
                        {
                            return taken;
                        }
                    }

                    continue;
                }

                // Every other kind of object standing in an interior is ignored.
                if (Character.InInterior(at))
                {
                    continue;
                }

                string what = null;
                switch (kind)
                {
                    case Thing.Bed:
                        // A bed blocks only inside the field, and only when its ZDO has a nonzero
                        // owner.
                        if (distance < radius && zdo.GetLong(ZDOVars.s_owner, 0) != 0)
                        {
                            what = Messages.IncursionSiteBed;
                        }

                        break;
                    case Thing.Creature:
                        // Tame creatures and the rite's own are left out.
                        if (distance < radius && Hostile(zdo))
                        {
                            // Hostiles are counted up to the point where a blocker stops the loop;
                            // their ids are kept only when Survey passes a list.
                            hostiles++;
                            hostileIds?.Add(zdo.m_uid);
                        }

                        break;
                    case Thing.Shield:
                        // A shield blocks while its maximum shield radius reaches into the field.
                        if (distance < radius + keep)
                        {
                            what = Messages.IncursionSiteShield;
                        }

                        break;
                    case Thing.Ward:
                        // A ward inside the field counts; one whose area reaches into it counts while enabled.
                        if (distance < radius || (distance < radius + keep && zdo.GetBool(ZDOVars.s_enabled, false)))
                        {
                            what = Messages.IncursionSitePlayerWard;
                        }

                        break;
                    case Thing.Boss:
                        // The rite's own bosses are not somebody else's fight.
                        if (distance < radius && !zdo.GetBool(IncursionArena.BossMark, false) && zdo.GetInt(HoardBaneArena.Role, 0) == 0)
                        {
                            what = Messages.IncursionSiteBoss;
                        }

                        break;
                    case Thing.Trader:
                        // Traders get the same 10-unit margin as in Loaded.
                        if (distance < radius + TraderRoom)
                        {
                            what = Messages.IncursionSiteTrader;
                        }

                        break;
                }

                // Creatures never set what, so they are counted but never listed as blockers.
                if (what == null)
                {
                    continue;
                }

                var name = Found(all, what, at);
                if (name != null)
                {
                    return name;
                }
            }

            return null;
        }

        // A creature is hostile unless it is tame, marked as an arena's boss, or given a role by the Hoard-Bane.
        private static bool Hostile(ZDO zdo)
        {
            return !zdo.GetBool(ZDOVars.s_tamed, false) && !zdo.GetBool(IncursionArena.BossMark, false) && zdo.GetInt(HoardBaneArena.Role, 0) == 0;
        }

        // What a prefab is, cached by hash, with the radius it keeps for shields and wards.
        private static readonly Dictionary<int, (Thing Kind, float Radius)> Prefabs = new Dictionary<int, (Thing, float)>();

        /// <summary>
        /// The first matching category wins, in the order shield, boss, hostile creature, trader,
        /// bed, ward, then dungeon. Every result is cached by hash, including None for a hash with
        /// no prefab.
        /// </summary>
        private static (Thing, float) What(int hash)
        {
            if (Prefabs.TryGetValue(hash, out var cached))
            {
                return cached;
            }

            var prefab = ZNetScene.instance.GetPrefab(hash);
            var result = (Thing.None, 0f);
            if (prefab)
            {
                var shield = prefab.GetComponent<ShieldGenerator>();
                var character = prefab.GetComponent<Character>();
                if (shield)
                {
                    // A shield keeps its maximum shield radius as its margin.
                    result = (Thing.Shield, shield.m_maxShieldRadius);
                }
                else if (character && character.IsBoss())
                {
                    result = (Thing.Boss, 0);
                }
                else if (character && IncursionArena.HostilePrefab(character))
                {
                    result = (Thing.Creature, 0);
                }
                else if (prefab.GetComponent<Trader>())
                {
                    result = (Thing.Trader, 0);
                }
                else if (prefab.GetComponent<Bed>())
                {
                    result = (Thing.Bed, 0);
                }
                else
                {
                    var area = prefab.GetComponent<PrivateArea>();
                    if (area)
                    {
                        // A ward keeps its area radius, which Objects uses only while the ward is
                        // enabled and outside the field.
                        result = (Thing.Ward, area.m_radius);
                    }
                    else if (prefab.GetComponent<DungeonGenerator>())
                    {
                        result = (Thing.Dungeon, 0);
                    }
                }
            }

            Prefabs[hash] = result;
            return result;
        }
    }
}
