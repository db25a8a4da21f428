/*
 * Raises the Hoard-Bane encounter when the server asks, and then keeps it running each frame.
 * Sleeping elites are placed at bubble posts, each with a ring of guards that share its random
 * pack number. Shielded bosses stand in a row, and followers gather near the bosses. The ids of
 * everything raised go back in one routed reply. Update wakes sleepers near players, draws domes
 * over dormant elites, slows shielded bosses, and resizes, lights and tints the creatures. The
 * corpse methods read the static Dying character, and the client handlers turn server news into
 * on-screen warnings and return a burnt chest.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>
    /// Hoard-Bane weather: raises the minibosses, the sleeping elites with their guards and the followers, wakes
    /// the sleepers when a player comes near, keeps the bosses shielded and slowed, dresses the creatures and
    /// their corpses, and carries the announcements to the clients.
    /// </summary>
    internal static class HoardBaneArena
    {
        // ZDO values: the host's identity, the brood's, who is still asleep, and what a shielded one looks like.
        internal static readonly int Role = "TempestRite_HoardRole".GetStableHashCode();
        /// <summary>
        /// Values stored under Role. RoleOf returns 0 for anything without a role, so 0 means an
        /// ordinary creature.
        /// </summary>
        internal const int EliteRole = 1;
        internal const int BossRole = 2;
        internal const int FollowerRole = 3;
        internal const int GuardRole = 4;
        /// <summary>
        /// Read only for elites and guards. IsDormant ignores it for every other role.
        /// </summary>
        internal static readonly int Dormant = "TempestRite_HoardDormant".GetStableHashCode();
        /// <summary>
        /// The point a sleeper wakes around. For a guard this is its elite's post, not the guard's
        /// own spawn point.
        /// </summary>
        private static readonly int Post = "TempestRite_HoardPost".GetStableHashCode();
        /// <summary>
        /// Copied from BubbleRadius when the creature falls asleep, so a later config change does
        /// not alter an existing sleeper's wake distance.
        /// </summary>
        private static readonly int PostRadius = "TempestRite_HoardPostRadius".GetStableHashCode();
        /// <summary>
        /// A random number shared by an elite and its guards. Zero means no pack, and WakeNear and
        /// Wake both treat 0 that way.
        /// </summary>
        private static readonly int Pack = "TempestRite_HoardPack".GetStableHashCode();
        /// <summary>
        /// Set on each boss at spawn and cleared only by RPC_Unshield. Update reads it every frame
        /// for both the shield look and the pace.
        /// </summary>
        internal static readonly int Shield = "TempestRite_HoardShield".GetStableHashCode();
        internal static readonly int EliteName = "TempestRite_HoardName".GetStableHashCode();
        private static readonly int EliteTint = "TempestRite_HoardTint".GetStableHashCode();
        private static readonly int EliteColor = "TempestRite_HoardColor".GetStableHashCode();
        private static readonly int EliteSize = "TempestRite_HoardSize".GetStableHashCode();
        /// <summary>
        /// Stored on the ragdoll's ZDO. DressCorpse treats a zero vector as a corpse that was never
        /// marked.
        /// </summary>
        private static readonly int CorpseSize = "TempestRite_HoardCorpseSize".GetStableHashCode();

        /// <summary>
        /// Extra horizontal distance beyond the arena radius at which the local player still sees
        /// lightning strikes; see Near.
        /// </summary>
        private const float StrikeSeenFrom = 50f;
        /// <summary>
        /// Seconds between WakeNear passes in Update.
        /// </summary>
        private const float WakeInterval = 0.25f;
        /// <summary>
        /// Seconds between decoration and fearlessness passes in Update.
        /// </summary>
        private const float DecorateInterval = 0.5f;
        private const float FollowerSpread = 5f;
        /// <summary>
        /// Metres between neighbouring bosses along their row.
        /// </summary>
        private const float BrotherGap = 3f;
        private const float NoHit = -1000f;
        private const float BubbleFuel = 0.1f;
        private const string GlowName = "TempestRite_EliteGlow";
        private const float BossScale = 1.15f;
        private const int BossLevel = 2;
        private const float ShieldedPace = 1.5f;
        /// <summary>
        /// A shielded boss moves at a third of its prefab run speed, capped by ShieldedPace. For
        /// example, run speed 6 gives 2, which is capped to 1.5.
        /// </summary>
        private const float ShieldedShare = 0.33333334f;
        /// <summary>
        /// Arm tries seeds 1 to this value when looking for one that makes a humanoid carry a
        /// wanted item.
        /// </summary>
        private const int ArcherSeedTries = 500;
        /// <summary>
        /// Fierce only considers players closer than this many metres, measured in 3D.
        /// </summary>
        private const float PreyRange = 80f;

        /// <summary>
        /// Rebuilt each frame between Begin and End in Update, with one dome per dormant elite.
        /// </summary>
        private static readonly DomeSet Domes = new DomeSet("TempestRite_HoardBaneDomes");
        private static float _nextWake;
        private static float _nextDecorate;

        /// <summary>
        /// The character whose corpse is being made. If it is null, LookScale gives 1 and both
        /// CorpseLevel and CorpseMade return at once.
        /// </summary>
        internal static Character Dying;

        /// <summary>
        /// Elites seen dormant. Removing an elite the first time it is seen awake is what limits
        /// the wake warning to once per elite.
        /// </summary>
        private static readonly HashSet<Character> Sleeping = new HashSet<Character>();

        /// <summary>
        /// Binds each routed call name to its handler. The first three and RPC_Unshield act on
        /// creatures, and the rest only produce messages or hand back a chest.
        /// </summary>
        internal static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>("TempestRite_HoardBaneSpawn", RPC_Spawn);
            rpc.Register<ZPackage>("TempestRite_HoardBaneReinforce", RPC_Reinforce);
            rpc.Register<ZPackage>("TempestRite_HoardBaneBegun", RPC_Begun);
            rpc.Register<ZPackage>("TempestRite_HoardBaneNews", RPC_News);
            rpc.Register<Vector3>("TempestRite_HoardBaneUnshield", RPC_Unshield);
            rpc.Register<int, bool, Vector3>("TempestRite_HoardBaneEnded", RPC_Ended);
            rpc.Register<string>("TempestRite_HoardBaneChestBack", RPC_ChestBack);
        }

        /// <summary>Fresh session: the bubbles, the sleepers, the shield looks.</summary>
        internal static void ClearSession()
        {
            Domes.Clear();
            Sleeping.Clear();
            ShieldLook.Clear();
            _nextWake = 0f;
            _nextDecorate = 0f;
        }

        /// <summary>
        /// The arena radius configured for this weather kind.
        /// </summary>
        private static float Radius => PluginConfig.Radius(WeatherKind.HoardBane);
        /// <summary>
        /// Elite bubble radius from config, kept between 1 and a third of the arena radius. For
        /// example, with radius 60 a configured 30 becomes 20 and a configured 0.5 becomes 1.
        /// </summary>
        private static float BubbleRadius => Mathf.Clamp(PluginConfig.HoardBaneEliteRadius.Value, 1f, Radius / 3f);

        internal static int RoleOf(Character character)
        {
            // Returns 0 for a destroyed or null character or one with no valid network view. A
            // nonzero result therefore means its ZDO is readable.
            if (!character) return 0;
            var view = character.m_nview;
            return view && view.IsValid() ? view.GetZDO().GetInt(Role) : 0;
        }
        internal static bool IsDormant(Character character)
        {
            var role = RoleOf(character);
            // Only elites and guards can be dormant. Bosses and followers return false even if the
            // flag were set.
            return (role == EliteRole || role == GuardRole) && character.m_nview.GetZDO().GetBool(Dormant);
        }
        internal static bool IsShielded(Character character) => RoleOf(character) == BossRole && character.m_nview.GetZDO().GetBool(Shield);

        // Raising the host.

        private static void RPC_Spawn(long sender, ZPackage package)
        {
            // Ignored unless the sender is the server and a scene exists. The package holds
            // session, encounter index, centre, heading and brood flag, then a count of entries.
            // In each entry the first int is used below as an index into the encounter's bosses,
            // followed by health and damage factors.
            if (!IncursionArena.FromServer(sender) || !ZNetScene.instance) return;
            var session = package.ReadInt();
            var encounter = package.ReadInt();
            var center = package.ReadVector3();
            var heading = package.ReadSingle();
            var brood = package.ReadBool();
            var stats = new List<(int Encounter, float Health, float Damage)>();
            var statCount = package.ReadInt();
            // The whole stat list is read before validation, so the package is fully consumed even
            // when the request is dropped.
            for (var i = 0; i < statCount; i++) stats.Add((package.ReadInt(), package.ReadSingle(), package.ReadSingle()));
            // An encounter index outside the table drops the request without any reply.
            if (encounter < 0 || encounter >= HoardBaneLoot.Encounters.Length) return;

            var loot = HoardBaneLoot.Encounters[encounter];
            var radius = Radius;
            var elites = new List<(ZDOID, string)>();
            var guards = new List<ZDOID>();
            var followers = new List<ZDOID>();

            // Elites, guards and followers appear only when brood is set. Bosses are raised in
            // either case.
            if (brood)
            {
                // The post at each index is paired with the elite at the same index in
                // loot.Elites.
                var posts = HoardBaneLoot.BubblePosts(radius, BubbleRadius, heading, loot.Elites.Length);
                for (var i = 0; i < posts.Length; i++)
                {
                    var elite = loot.Elites[i];
                    var point = center + new Vector3(posts[i].x, 0f, posts[i].y);
                    // Range with an int upper bound excludes that bound, so the pack is between 1
                    // and int.MaxValue - 1 and never 0, which keeps 0 free to mean no pack.
                    var pack = UnityEngine.Random.Range(1, int.MaxValue);
                    // If the elite fails to spawn, its guards are still raised with the same post
                    // and pack.
                    var spawned = SpawnElite(elite, center, point, pack);
                    if (spawned) elites.Add((spawned.m_nview.GetZDO().m_uid, elite.Name));
                    // Each guard row is expanded by its Count. For example, rows (A, 2) and (B, 1)
                    // give A, A, B, and each entry gets its own slot on the ring.
                    var waiting = new List<HoardBaneLoot.Guard>();
                    foreach (var row in elite.Guards)
                        for (var j = 0; j < row.Count; j++) waiting.Add(row);
                    // The ring starts at a random angle, so packs are not all turned the same way.
                    var rung = HoardBaneLoot.PackPosts(BubbleRadius, UnityEngine.Random.Range(0f, 360f), waiting.Count);
                    for (var j = 0; j < waiting.Count; j++)
                    {
                        // Guard positions are offset from the elite's point, and the elite's point
                        // is passed as the guard's post. The whole pack therefore wakes from one
                        // circle.
                        var at = point + new Vector3(rung[j].x, 0f, rung[j].y);
                        var guard = SpawnGuard(waiting[j], center, at, point, pack);
                        if (guard) guards.Add(guard.m_nview.GetZDO().m_uid);
                    }
                }
            }

            var bossPost = HoardBaneLoot.BossPost(radius, heading, loot.Elites.Length);
            var where = center + new Vector3(bossPost.x, 0f, bossPost.y);
            // A horizontal direction perpendicular to the line from the centre to the boss post,
            // so the bosses stand side by side across that line.
            var forward = Vector3.Cross(Vector3.up, (where - center).normalized);
            var bosses = new List<(ZDOID, int)>();
            foreach (var (Boss, Health, Damage) in stats)
            {
                // An entry whose boss index is out of range is skipped, so no boss is raised for
                // it.
                if (Boss < 0 || Boss >= loot.Bosses.Length) continue;
                // Centres the row on the boss post. With three bosses the indices 0, 1 and 2 give
                // offsets of -3, 0 and +3 metres.
                var point = where + forward * ((Boss - (loot.Bosses.Length - 1) * 0.5f) * BrotherGap);
                var spawned = SpawnBoss(loot.Bosses[Boss], center, point, Health, Damage);
                if (spawned) bosses.Add((spawned.m_nview.GetZDO().m_uid, Boss));
            }

            // Four followers are scattered within a 5 m disc around the boss post.
            if (brood)
                for (var i = 0; i < 4; i++)
                {
                    var offset = UnityEngine.Random.insideUnitCircle * FollowerSpread;
                    var follower = SpawnFollower(loot.Follower, center, where + new Vector3(offset.x, 0f, offset.y));
                    if (follower) followers.Add(follower.m_nview.GetZDO().m_uid);
                }

            Plugin.ModLogger.LogInfo($"Hoard-Bane Rite: {bosses.Count} minibosses, {elites.Count} elites, {guards.Count} guards and "
                + $"{followers.Count} followers rise.");

            // The reply mirrors what actually spawned: session, then elite (id, name) pairs, boss
            // (id, index) pairs, guard ids and follower ids, each list prefixed by its count.
            var reply = new ZPackage();
            reply.Write(session);
            reply.Write(elites.Count);
            foreach (var (zDOID, name) in elites)
            {
                reply.Write(zDOID);
                reply.Write(name);
            }
            reply.Write(bosses.Count);
            foreach (var (zDOID, boss) in bosses)
            {
                reply.Write(zDOID);
                reply.Write(boss);
            }
            reply.Write(guards.Count);
            foreach (var guard in guards) reply.Write(guard);
            reply.Write(followers.Count);
            foreach (var follower in followers) reply.Write(follower);
            ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_HoardBaneSpawned", reply);
        }

        /// <summary>One more follower at the point the server asked for, reported back with its id.</summary>
        private static void RPC_Reinforce(long sender, ZPackage package)
        {
            // Reads session, encounter, arena centre and the requested point. It replies only when
            // the follower really spawned.
            if (!IncursionArena.FromServer(sender) || !ZNetScene.instance) return;
            var session = package.ReadInt();
            var encounter = package.ReadInt();
            var center = package.ReadVector3();
            var at = package.ReadVector3();
            if (encounter < 0 || encounter >= HoardBaneLoot.Encounters.Length) return;
            var follower = SpawnFollower(HoardBaneLoot.Encounters[encounter].Follower, center, at);
            if (!follower) return;
            var reply = new ZPackage();
            reply.Write(session);
            reply.Write(follower.m_nview.GetZDO().m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_HoardBaneReinforced", reply);
        }

        private static Character SpawnElite(HoardBaneLoot.Elite elite, Vector3 center, Vector3 post, int pack)
        {
            // The order is spawn, put to sleep, store the look values, fix the equipment, then
            // level up and fill health to the new maximum.
            var creature = Spawn(elite.Prefab, center, OnGround(post));
            if (!creature) return null;
            Sleep(creature, EliteRole, post, pack);
            var zdo = creature.m_nview.GetZDO();
            zdo.Set(EliteName, elite.Name);
            zdo.Set(EliteTint, elite.Tint);
            zdo.Set(EliteSize, elite.Size);
            // Colour is stored only when it differs from white, and LookOf falls back to white
            // when nothing is stored.
            if (elite.Color != Vector3.one) zdo.Set(EliteColor, elite.Color);
            // The elite must carry an item whose prefab name contains Holds, compared
            // case-insensitively.
            if (elite.Holds != null) Arm(creature, item => NameHas(item, elite.Holds), elite.Holds);
            creature.SetLevel(elite.Level);
            creature.SetHealth(creature.GetMaxHealth());
            return creature;
        }

        private static Character SpawnGuard(HoardBaneLoot.Guard guard, Vector3 center, Vector3 at, Vector3 post, int pack)
        {
            var creature = Spawn(guard.Prefab, center, OnGround(at));
            if (!creature) return null;
            Sleep(creature, GuardRole, post, pack);
            // Level 1 is left as spawned. Higher levels are set and health is refilled to the
            // raised maximum.
            if (guard.Level > 1)
            {
                creature.SetLevel(guard.Level);
                creature.SetHealth(creature.GetMaxHealth());
            }
            if (guard.Archers) Arm(creature, IsBow, "bow");
            return creature;
        }

        /// <summary>
        /// Writes every value WakeNear and Wake rely on: role, dormant flag, post, wake radius and
        /// pack.
        /// </summary>
        private static void Sleep(Character character, int role, Vector3 post, int pack)
        {
            var zdo = character.m_nview.GetZDO();
            zdo.Set(Role, role);
            zdo.Set(Dormant, true);
            zdo.Set(Post, post);
            zdo.Set(PostRadius, BubbleRadius);
            zdo.Set(Pack, pack);
            var ai = character.GetBaseAI();
            // Fixes the AI's patrol point where the creature now stands, so it stays near its post
            // while asleep.
            if (ai) ai.SetPatrolPoint();
        }

        private static void RPC_Unshield(long sender, Vector3 center)
        {
            // Each client clears the flag only on bosses it owns, and the change spreads to
            // everyone through the ZDO. The reach is twice the radius plus 2, so 124 m for a
            // radius of 60.
            if (!IncursionArena.FromServer(sender)) return;
            var reach = Radius + 2f;
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || !character.m_nview || !character.m_nview.IsOwner() || !IsShielded(character)) continue;
                if (Utils.DistanceXZ(character.transform.position, center) > reach * 2f) continue;
                character.m_nview.GetZDO().Set(Shield, false);
            }
        }

        private static void Arm(Character character, Func<GameObject, bool> wanted, string what)
        {
            // Non-humanoids have no equipment picks and are left as they are.
            if (!(character is Humanoid humanoid)) return;
            // If a default item already matches, no seed search is needed.
            foreach (var item in humanoid.m_defaultItems)
                if (wanted(item)) return;
            // The chosen seed goes both on the humanoid and into its ZDO, so every client rolls
            // the same random equipment.
            for (var seed = 1; seed <= ArcherSeedTries; seed++)
            {
                if (!Picks(humanoid, seed, wanted)) continue;
                humanoid.m_seed = seed;
                humanoid.m_nview.GetZDO().Set(ZDOVars.s_seed, seed);
                return;
            }
            Plugin.ModLogger.LogWarning($"Hoard-Bane Rite: {character.name} can't be made to carry a {what}.");
        }

        /// <summary>Replays the humanoid's random equipment picks for a seed, on a saved random state.</summary>
        private static bool Picks(Humanoid humanoid, int seed, Func<GameObject, bool> wanted)
        {
            // Random.state is restored in finally, so the replay does not disturb any other random
            // draws in the game.
            var saved = UnityEngine.Random.state;
            try
            {
                UnityEngine.Random.InitState(seed);
                // Each Range call consumes random state, so the draws follow a fixed order of
                // shield, weapon, armour, then one set. The seed counts as a match as soon as any
                // drawn item is wanted.
                if (humanoid.m_randomShield.Length > 0 && wanted(humanoid.m_randomShield[UnityEngine.Random.Range(0, humanoid.m_randomShield.Length)])) return true;
                if (humanoid.m_randomWeapon.Length > 0 && wanted(humanoid.m_randomWeapon[UnityEngine.Random.Range(0, humanoid.m_randomWeapon.Length)])) return true;
                if (humanoid.m_randomArmor.Length > 0 && wanted(humanoid.m_randomArmor[UnityEngine.Random.Range(0, humanoid.m_randomArmor.Length)])) return true;
                if (humanoid.m_randomSets.Length > 0)
                    foreach (var item in humanoid.m_randomSets[UnityEngine.Random.Range(0, humanoid.m_randomSets.Length)].m_items)
                        if (wanted(item)) return true;
                return false;
            }
            finally
            {
                UnityEngine.Random.state = saved;
            }
        }

        private static bool NameHas(GameObject prefab, string part)
            => prefab && prefab.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool IsBow(GameObject prefab)
        {
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return false;
            var shared = drop.m_itemData.m_shared;
            // Counts as a bow by item type or by the Bows skill.
            return shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || shared.m_skillType == Skills.SkillType.Bows;
        }

        private static Character SpawnBoss(string prefab, Vector3 center, Vector3 at, float healthBy, float damageBy)
        {
            // The boss starts shielded, hunting and at level 2.
            var creature = Spawn(prefab, center, OnGround(at));
            if (!creature) return null;
            var zdo = creature.m_nview.GetZDO();
            zdo.Set(Role, BossRole);
            zdo.Set(Shield, true);
            // The server's health and damage factors are stored under IncursionArena's keys on the
            // ZDO.
            zdo.Set(IncursionArena.BossHealth, healthBy);
            zdo.Set(IncursionArena.BossDamage, damageBy);
            zdo.Set(EliteTint, HoardBaneLoot.DefaultTint);
            creature.SetLevel(BossLevel);
            // Maximum health becomes base times level. For example, base 1000 at level 2 gives
            // 2000, which is then filled.
            creature.SetMaxHealth(creature.GetMaxHealthBase() * creature.GetLevel());
            creature.SetHealth(creature.GetMaxHealth());
            Hunt(creature, null);
            return creature;
        }

        private static Character SpawnFollower(string prefab, Vector3 center, Vector3 at)
        {
            // The follower's level is rolled from the requested point and capped by the highest
            // level the game ever gives this prefab.
            var point = OnGround(at);
            var creature = Spawn(prefab, center, point);
            if (!creature) return null;
            creature.m_nview.GetZDO().Set(Role, FollowerRole);
            var levels = MostLevel(prefab);
            var chance = SpawnSystem.GetLevelUpChance(at, 0f);
            var level = 1;
            while (level < levels && UnityEngine.Random.Range(0f, 100f) <= chance) level++;
            if (level > 1)
            {
                creature.SetLevel(level);
                creature.SetHealth(creature.GetMaxHealth());
            }
            Hunt(creature, null);
            return creature;
        }

        /// <summary>
        /// Level caps per prefab name. This cache is never cleared.
        /// </summary>
        private static readonly Dictionary<string, int> MostLevels = new Dictionary<string, int>();

        /// <summary>
        /// The highest level any spawn list, creature spawner or spawn area gives the prefab, cached per prefab.
        /// </summary>
        private static int MostLevel(string prefab)
        {
            // Starts at 1, so a prefab no spawner mentions stays at level 1.
            if (MostLevels.TryGetValue(prefab, out var cached)) return cached;
            var most = 1;
            // Spawn lists come from the zone control prefab's SpawnSystem.
            var system = ZoneSystem.instance && ZoneSystem.instance.m_zoneCtrlPrefab
                ? ZoneSystem.instance.m_zoneCtrlPrefab.GetComponent<SpawnSystem>()
                : null;
            if (system)
                foreach (var list in system.m_spawnLists)
                {
                    if (!list) continue;
                    foreach (var data in list.m_spawners)
                        if (data.m_prefab && data.m_prefab.name == prefab) most = Math.Max(most, data.m_maxLevel);
                }
            if (ZNetScene.instance)
                foreach (var prefabs in ZNetScene.instance.m_prefabs)
                {
                    if (!prefabs) continue;
                    // Inactive children are included (true), so spawners and areas on disabled
                    // parts of prefabs still count.
                    foreach (var spawner in prefabs.GetComponentsInChildren<CreatureSpawner>(true))
                        if (spawner.m_creaturePrefab && spawner.m_creaturePrefab.name == prefab) most = Math.Max(most, spawner.m_maxLevel);
                    foreach (var area in prefabs.GetComponentsInChildren<SpawnArea>(true))
                        foreach (var data in area.m_prefabs)
                            if (data.m_prefab && data.m_prefab.name == prefab) most = Math.Max(most, data.m_maxLevel);
                }
            // The result is cached even when neither source was available, in which case it is 1.
            MostLevels[prefab] = most;
            // Stars are levels above 1, so most - 1 is logged.
            Plugin.ModLogger.LogInfo($"Hoard-Bane Rite: followers {prefab} rise with up to {most - 1} stars.");
            return most;
        }

        private static Character Spawn(string prefabName, Vector3 center, Vector3 at)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            // Anything without a Character component is rejected with a warning.
            if (!prefab || !prefab.GetComponent<Character>())
            {
                Plugin.ModLogger.LogWarning("Hoard-Bane Rite: can't spawn \"" + prefabName + "\": not a creature this game knows.");
                return null;
            }
            // Each creature faces a random direction around the vertical axis.
            var rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            var instance = UnityEngine.Object.Instantiate(prefab, at, rotation);
            var view = instance.GetComponent<ZNetView>();
            // A copy without a valid network view is destroyed at once, so only networked
            // creatures are ever returned.
            if (!view || !view.IsValid())
            {
                Plugin.ModLogger.LogWarning("Hoard-Bane Rite: \"" + prefabName + "\" spawned without a network object.");
                UnityEngine.Object.Destroy(instance);
                return null;
            }
            return instance.GetComponent<Character>();
        }

        internal static Vector3 OnGround(Vector3 point)
        {
            var zone = ZoneSystem.instance;
            // Raises the point to 0.5 m above the solid ground found within a height of 1000.
            // Without a zone system or a hit, the point is returned unchanged.
            if (zone && zone.GetSolidHeight(point, out var height, 1000)) point.y = height + 0.5f;
            return point;
        }

        /// <summary>
        /// Puts the AI into full pursuit: patrol point here, alerted, hunting players and, where
        /// allowed, aggravated. A target is set only when one is given and the AI is a MonsterAI.
        /// </summary>
        private static void Hunt(Character character, Character target)
        {
            var ai = character.GetBaseAI();
            if (!ai) return;
            ai.SetPatrolPoint();
            ai.Alert();
            ai.SetHuntPlayer(true);
            if (ai.IsAggravatable()) ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
            if (target && ai is MonsterAI monster) monster.m_targetCreature = target;
        }

        /// <summary>Wakes a sleeper and every other sleeper of its pack.</summary>
        internal static void Wake(Character elite, Character by)
        {
            var view = elite.m_nview;
            // Only the owner changes the flag. Clearing it before recursing means a pack mate that
            // is already awake fails this check, which stops the chain.
            if (!view || !view.IsValid() || !view.IsOwner() || !view.GetZDO().GetBool(Dormant)) return;
            view.GetZDO().Set(Dormant, false);
            Hunt(elite, by);
            var pack = view.GetZDO().GetInt(Pack);
            // A creature without a pack wakes alone.
            if (pack == 0) return;
            // Reaches only pack mates this client owns. Mates owned elsewhere are picked up by
            // their owner's WakeNear through AwakePacks.
            foreach (var other in Character.GetAllCharacters())
                if (other && other != elite && !other.IsDead() && other.m_nview && other.m_nview.IsOwner() && IsDormant(other)
                    && other.m_nview.GetZDO().GetInt(Pack) == pack)
                    Wake(other, by);
        }

        /// <summary>
        /// A reused buffer holding packs that have at least one awake member.
        /// </summary>
        private static readonly HashSet<int> AwakePacks = new HashSet<int>();

        /// <summary>
        /// Runs every WakeInterval in two passes. The first collects packs with any awake elite or
        /// guard, whoever owns them. The second wakes each owned sleeper whose pack is already
        /// awake, or whose post has a living player within its stored radius.
        /// </summary>
        private static void WakeNear()
        {
            var players = Player.GetAllPlayers();
            var characters = Character.GetAllCharacters();
            AwakePacks.Clear();
            foreach (var character in characters)
            {
                if (!character || RoleOf(character) != EliteRole && RoleOf(character) != GuardRole) continue;
                var zdo = character.m_nview.GetZDO();
                var pack = zdo.GetInt(Pack);
                if (pack != 0 && !zdo.GetBool(Dormant)) AwakePacks.Add(pack);
            }
            foreach (var character in characters)
            {
                if (!character || character.IsDead() || !character.m_nview || !character.m_nview.IsOwner() || !IsDormant(character)) continue;
                var zdo = character.m_nview.GetZDO();
                var pack = zdo.GetInt(Pack);
                if (pack != 0 && AwakePacks.Contains(pack)) { Wake(character, null); continue; }
                // Falls back to the creature's position and the current BubbleRadius when no post
                // or radius is stored.
                var post = zdo.GetVec3(Post, character.transform.position);
                var reach = zdo.GetFloat(PostRadius, BubbleRadius);
                foreach (var player in players)
                {
                    if (!player || player.IsDead()) continue;
                    // Only horizontal distance counts, so height differences are ignored.
                    if (Utils.DistanceXZ(player.transform.position, post) > reach) continue;
                    Wake(character, player);
                    if (pack == 0) break;
                    // Marking the pack awake lets later sleepers of that pack wake in this same
                    // pass without a distance check.
                    AwakePacks.Add(pack);
                    break;
                }
            }
        }

        /// <summary>
        /// Forwards a hit on a boss to ShieldLook.
        /// </summary>
        internal static void Hit(Character boss, Vector3 at) => ShieldLook.Hit(boss, at);

        internal static string NameOf(Character character)
            => RoleOf(character) == EliteRole ? character.m_nview.GetZDO().GetString(EliteName, "") is var name && name.Length > 0 ? name : null : null;

        internal static void Update()
        {
            // Outside this weather, domes, sleepers and shield looks are dropped every frame until
            // it returns.
            if (IncursionArena.Kind != WeatherKind.HoardBane)
            {
                Domes.Clear();
                Sleeping.Clear();
                ShieldLook.Clear();
                return;
            }
            // Each timer is moved forward only when it fires, so waking and decoration run at
            // their own fixed intervals.
            var awake = Time.time >= _nextWake;
            if (awake) _nextWake = Time.time + WakeInterval;
            var decorate = Time.time >= _nextDecorate;
            if (decorate) _nextDecorate = Time.time + DecorateInterval;
            if (awake) WakeNear();

            Domes.Begin();
            foreach (var character in Character.GetAllCharacters())
            {
                if (!character || character.IsDead()) continue;
                var role = RoleOf(character);
                if (role == EliteRole)
                {
                    var zdo = character.m_nview.GetZDO();
                    var dormant = zdo.GetBool(Dormant);
                    if (dormant)
                    {
                        // A dormant elite shows a dome over its post with its stored wake radius.
                        Domes.Add(zdo.GetVec3(Post, character.transform.position), zdo.GetFloat(PostRadius, BubbleRadius), BubbleFuel, NoHit);
                        Sleeping.Add(character);
                    }
                    else if (Sleeping.Remove(character) && IncursionArena.Here(WeatherState.Position(WeatherKind.HoardBane), WeatherKind.HoardBane))
                        PlayerMessages.Warning(string.Format(Constants.Messages.HoardBaneEliteWakes, Named(character)));
                    if (decorate) Decorate(character);
                }
                else if (role == BossRole)
                {
                    var shielded = character.m_nview.GetZDO().GetBool(Shield);
                    // The shield look is updated on every client, but the pace is changed only by
                    // the owner.
                    ShieldLook.Show(character, shielded);
                    if (character.m_nview.IsOwner()) Pace(character, shielded);
                    if (decorate) Decorate(character);
                }
                // Every role-bearing creature this client owns is made fearless, and those already
                // awake are kept fierce. This includes followers and bosses.
                if (decorate && role != 0 && character.m_nview.IsOwner())
                {
                    Fearless(character);
                    if (!IsDormant(character)) Fierce(character);
                }
            }
            Domes.End();
            ShieldLook.Prune();
        }

        /// <summary>
        /// A shielded boss is held to a slow pace; otherwise it moves at its prefab's own speeds. Owner only.
        /// </summary>
        private static void Pace(Character boss, bool shielded)
        {
            // Speeds are read from the prefab, not from the live creature, so removing the shield
            // restores the original speeds exactly.
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(boss.m_nview.GetZDO().GetPrefab()) : null;
            var data = prefab ? prefab.GetComponent<Character>() : null;
            if (!data) return;
            var slow = Mathf.Min(data.m_runSpeed * ShieldedShare, ShieldedPace);
            boss.m_walkSpeed = shielded ? slow : data.m_walkSpeed;
            boss.m_runSpeed = shielded ? slow : data.m_runSpeed;
            boss.m_speed = shielded ? slow : data.m_speed;
        }

        /// <summary>Everything that makes a monster flee or avoid fire, switched off.</summary>
        private static void Fearless(Character character)
        {
            // Only MonsterAI has these fields. This is reapplied on every decoration pass.
            if (!(character.GetBaseAI() is MonsterAI ai)) return;
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = false;
        }

        /// <summary>
        /// Keeps the monster hunting and alerted and, while it has no live target, sets it on the nearest player
        /// inside the bubble.
        /// </summary>
        private static void Fierce(Character character)
        {
            // Only MonsterAI is handled. A live target is left alone, so a creature already
            // fighting keeps its foe.
            if (!(character.GetBaseAI() is MonsterAI ai)) return;
            ai.m_passiveAggresive = false;
            if (!ai.HuntPlayer()) ai.SetHuntPlayer(true);
            if (!ai.IsAlerted()) ai.Alert();
            if (ai.m_targetCreature && !ai.m_targetCreature.IsDead()) return;
            Player prey = null;
            var nearest = PreyRange;
            foreach (var player in Player.GetAllPlayers())
            {
                if (!player || player.IsDead() || player.InGhostMode() || player.InDebugFlyMode()) continue;
                // Only players inside the arena bubble count, and ghost-mode and fly-mode players
                // are skipped.
                if (!IncursionArena.InBubble(player.transform.position)) continue;
                var away = Vector3.Distance(player.transform.position, character.transform.position);
                if (away >= nearest) continue;
                nearest = away;
                prey = player;
            }
            // If no player qualifies, the creature keeps its dead or missing target.
            if (prey) ai.m_targetCreature = prey;
        }

        private static void Decorate(Character creature)
        {
            // Resize runs on every pass. The glow child doubles as the marker that this creature
            // was already dressed, so the light and tint are added only once.
            Resize(creature);
            if (creature.transform.Find(GlowName)) return;

            var glow = new GameObject(GlowName);
            glow.transform.SetParent(creature.transform, false);
            // The light sits at 60% of the creature's height, but never below 1 m.
            glow.transform.localPosition = Vector3.up * Mathf.Max(1f, creature.GetHeight() * 0.6f);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.12f, 0.08f);
            // The range is 2.5 times the height, kept between 4 and 10. For example, height 2
            // gives 5 and height 6 is capped at 10.
            light.range = Mathf.Clamp(creature.GetHeight() * 2.5f, 4f, 10f);
            light.intensity = 1.6f;
            light.shadows = LightShadows.None;

            var (shift, color) = LookOf(creature);
            if (creature.m_visual) Tint(creature.m_visual, shift, color);
        }

        // Sizing.

        internal static float LookScale(Character character)
        {
            switch (RoleOf(character))
            {
                // An elite with no stored size uses 1.35.
                case EliteRole: return character.m_nview.GetZDO().GetFloat(EliteSize, 1.35f);
                case BossRole: return BossScale;
                default: return 1f;
            }
        }

        /// <summary>The creature's size before this mod resizes it: its level setup's scale, or else the prefab's
        /// scale with the world's enemy size and world level speed settings applied.</summary>
        private static Vector3 NaturalScale(Character character)
        {
            var effects = character.GetComponentInChildren<LevelEffects>();
            var level = character.GetLevel();
            // A level setup is used only when LevelEffects sits on the character's own transform
            // and the creature is above level 1.
            if (effects && effects.transform == character.transform && level > 1 && effects.m_levelSetups.Count > 0)
            {
                // Level 2 takes the first setup. Higher levels are capped at the last one: with 2
                // setups, level 5 gives Min(5, 3) - 2 = 1.
                var setup = effects.m_levelSetups[Mathf.Min(level, effects.m_levelSetups.Count + 1) - 2].m_scale;
                return new Vector3(setup, setup, setup);
            }
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(character.gameObject)) : null;
            var scale = prefab ? prefab.transform.localScale : Vector3.one;
            // The world's enemy size setting is skipped indoors.
            if (Game.m_enemySpeedSize != 1f && !character.InInterior()) scale *= Game.m_enemySpeedSize;
            if (Game.m_worldLevel > 0 && Game.instance) scale *= 1f + Game.m_worldLevel * Game.instance.m_worldLevelEnemyMoveSpeedMultiplier;
            return scale;
        }

        internal static void Resize(Character character)
        {
            // Creatures with no extra look scale are left untouched.
            var scale = LookScale(character);
            if (scale == 1f) return;
            // The size is built from the natural scale, not the current one, so repeated calls
            // every decoration pass never compound.
            var size = NaturalScale(character) * scale;
            if (character.transform.localScale != size) character.transform.localScale = size;
        }

        private static (Vector3 Shift, Vector3 Color) LookOf(Character character)
        {
            var zdo = character.m_nview.GetZDO();
            // Falls back to the default tint and white.
            return (zdo.GetVec3(EliteTint, HoardBaneLoot.DefaultTint), zdo.GetVec3(EliteColor, Vector3.one));
        }

        /// <summary>
        /// Tints with the shift only, leaving the colour neutral.
        /// </summary>
        internal static void Tint(Character elite, Vector3 shift) { if (elite.m_visual) Tint(elite.m_visual, shift, Vector3.one); }

        private static readonly int HueId = Shader.PropertyToID("_Hue");
        private static readonly int SaturationId = Shader.PropertyToID("_Saturation");
        private static readonly int ValueId = Shader.PropertyToID("_Value");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Adds the shift to each material's own hue, saturation and value (shift x, y and z)
        /// through a property block. Because the base values come from the shared material,
        /// repeated calls give the same result.
        /// </summary>
        private static void Tint(GameObject visual, Vector3 shift, Vector3 color)
        {
            var block = new MaterialPropertyBlock();
            foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is SkinnedMeshRenderer || renderer is MeshRenderer)) continue;
                var material = renderer.sharedMaterial;
                // Renderers whose material has no _Value property are skipped entirely.
                if (!material || !material.HasProperty(ValueId)) continue;
                // Fetching the renderer's existing block first keeps any other overrides already
                // on it.
                renderer.GetPropertyBlock(block);
                if (material.HasProperty(HueId)) block.SetFloat(HueId, material.GetFloat(HueId) + shift.x);
                // Colour is multiplied channel by channel, keeping the original alpha.
                if (color != Vector3.one && material.HasProperty(ColorId))
                {
                    var tint = material.GetColor(ColorId);
                    block.SetColor(ColorId, new Color(tint.r * color.x, tint.g * color.y, tint.b * color.z, tint.a));
                }
                if (material.HasProperty(SaturationId)) block.SetFloat(SaturationId, material.GetFloat(SaturationId) + shift.y);
                block.SetFloat(ValueId, material.GetFloat(ValueId) + shift.z);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// For a resized creature, a corpse level past its level setups is brought down to the highest setup,
        /// with that setup's hue, saturation and value.
        /// </summary>
        internal static void CorpseLevel(ref int level, ref float hue, ref float saturation, ref float value)
        {
            // Applies only to creatures this mod resizes.
            if (LookScale(Dying) == 1f) return;
            var effects = Dying.GetComponentInChildren<LevelEffects>();
            var setups = effects ? effects.m_levelSetups.Count : 0;
            // Nothing changes when there are no setups or the level is within them. For example,
            // with 2 setups, level 3 stays while level 5 becomes 3 and takes the last setup's hue,
            // saturation and value.
            if (setups == 0 || level - 1 <= setups) return;
            level = setups + 1;
            var setup = effects.m_levelSetups[setups - 1];
            hue = setup.m_hue;
            saturation = setup.m_saturation;
            value = setup.m_value;
        }

        /// <summary>
        /// Stores the resized creature's corpse size and colours on the corpse, so every client can dress it.
        /// </summary>
        internal static void CorpseMade(Ragdoll ragdoll)
        {
            var scale = LookScale(Dying);
            if (scale == 1f || !ragdoll.m_nview || !ragdoll.m_nview.IsValid()) return;
            var (shift, color) = LookOf(Dying);
            // If the death effect already inherits the creature's scale, the ragdoll's size is
            // kept. Otherwise the look scale is applied to it.
            var took = TakesScale(Dying, ragdoll);
            var size = took ? ragdoll.transform.localScale : ragdoll.transform.localScale * scale;
            var shared = ragdoll.m_nview.GetZDO();
            shared.Set(CorpseSize, size);
            shared.Set(EliteTint, shift);
            if (color != Vector3.one) shared.Set(EliteColor, color);
            // The corpse is dressed here right away, using the same values other clients read from
            // its ZDO.
            DressCorpse(ragdoll);
        }

        /// <summary>Whether the death effect that made this corpse already inherits the creature's scale.</summary>
        private static bool TakesScale(Character creature, Ragdoll ragdoll)
        {
            var prefab = Utils.GetPrefabName(ragdoll.gameObject);
            // The first enabled death effect whose prefab name matches the ragdoll decides. When
            // none matches, the result is false.
            foreach (var effect in creature.m_deathEffects.m_effectPrefabs)
                if (effect.m_enabled && effect.m_prefab && effect.m_prefab.name == prefab) return effect.m_inheritParentScale;
            return false;
        }

        /// <summary>Applies the size and colours stored on the corpse.</summary>
        internal static void DressCorpse(Ragdoll ragdoll)
        {
            if (!ragdoll.m_nview || !ragdoll.m_nview.IsValid()) return;
            var zdo = ragdoll.m_nview.GetZDO();
            var size = zdo.GetVec3(CorpseSize, Vector3.zero);
            // A corpse without a stored size was never marked by CorpseMade and is left as it is.
            if (size == Vector3.zero) return;
            ragdoll.transform.localScale = size;
            Tint(ragdoll.gameObject, zdo.GetVec3(EliteTint, HoardBaneLoot.DefaultTint), zdo.GetVec3(EliteColor, Vector3.one));
        }

        /// <summary>The owner of a fallen elite or boss reports it.</summary>
        internal static void CreatureDied(Character character)
        {
            var role = RoleOf(character);
            if (role != EliteRole && role != BossRole) return;
            // Only the owner reports, by the ZDO id, so each death is reported once per owner.
            if (!character.m_nview.IsOwner()) return;
            ZRoutedRpc.instance?.InvokeRoutedRPC("TempestRite_HoardBaneDown", character.m_nview.GetZDO().m_uid);
        }

        // The client's part: the announcements, the ending, and the chest handed back.

        private static void RPC_Begun(long sender, ZPackage package)
        {
            if (!IncursionArena.FromServer(sender)) return;
            // Reads boss names, skips one int, then the centre. The warning shows only for players
            // here.
            var bosses = ReadNames(package);
            package.ReadInt();
            if (!IncursionArena.Here(package.ReadVector3(), WeatherKind.HoardBane)) return;
            PlayerMessages.Warning(string.Format(Constants.Messages.HoardBaneBegins, Together(bosses)));
        }

        private static void RPC_News(long sender, ZPackage package)
        {
            if (!IncursionArena.FromServer(sender)) return;
            // Every field is read in order, even the two skipped ints, so the strike points and
            // names line up.
            var what = (HoardBaneRush.News)package.ReadInt();
            var name = package.ReadString();
            package.ReadInt();
            package.ReadInt();
            var center = package.ReadVector3();
            for (var count = package.ReadInt(); count > 0; count--)
            {
                var point = package.ReadVector3();
                // Strikes are shown to any player within range, even one not counted as here.
                if (Near(point)) BlessingLightning.Strike(point);
            }
            var bosses = ReadNames(package);
            if (!IncursionArena.Here(center, WeatherKind.HoardBane)) return;
            // Kinds without a case produce no message.
            var line = what switch
            {
                HoardBaneRush.News.EliteFell => string.Format(Constants.Messages.HoardBaneEliteFalls, Name(name)),
                HoardBaneRush.News.ShieldBroke => string.Format(Constants.Messages.HoardBaneShieldBreaks, Together(bosses)),
                HoardBaneRush.News.BossFell => string.Format(Constants.Messages.HoardBaneBossFalls, Name(name)),
                HoardBaneRush.News.BossReturns => string.Format(Constants.Messages.HoardBaneBossReturns, Name(name)),
                _ => null,
            };
            if (line != null) PlayerMessages.Warning(line);
        }

        private static void RPC_Ended(long sender, int ending, bool treasure, Vector3 center)
        {
            if (!IncursionArena.FromServer(sender)) return;
            // Arena leftovers are cleared on every client, wherever the player is.
            IncursionArena.ClearInside(center, Radius, Constants.Messages.HoardBaneName);
            var how = (HoardBaneRush.Ending)ending;
            if (how == HoardBaneRush.Ending.Survived && Near(center)) BlessingLightning.Strike(center);
            // Players who were never inside and are not here get only the short far-away notice.
            if (!IncursionArena.WasInside(center) && !IncursionArena.Here(center, WeatherKind.HoardBane))
            {
                IncursionArena.TellFar(WeatherKind.HoardBane, how == HoardBaneRush.Ending.Survived);
                return;
            }
            var line = how switch
            {
                HoardBaneRush.Ending.Survived => treasure ? Constants.Messages.HoardBaneSurvived : Constants.Messages.HoardBaneSurvivedNoReward,
                HoardBaneRush.Ending.Obliterator => Constants.Messages.HoardBaneFailedObliterator,
                HoardBaneRush.Ending.Fallen => Constants.Messages.HoardBaneFailedFallen,
                HoardBaneRush.Ending.TimeUp => Constants.Messages.HoardBaneFailedTime,
                HoardBaneRush.Ending.NoOne => Constants.Messages.HoardBaneNoOne,
                HoardBaneRush.Ending.NoSpawn => Constants.Messages.HoardBaneFailedSpawn,
                _ => Constants.Messages.HoardBaneFailedEnded,
            };
            // A failed ending with treasure adds a line saying the chest was returned.
            PlayerMessages.Warning(how != HoardBaneRush.Ending.Survived && treasure ? line + "\n" + Constants.Messages.HoardBaneChestReturned : line);
        }

        private static void RPC_ChestBack(long sender, string chest)
        {
            if (!IncursionArena.FromServer(sender) || !Player.m_localPlayer || !ObjectDB.instance) return;
            var prefab = ObjectDB.instance.GetItemPrefab(chest);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) return;
            var player = Player.m_localPlayer;
            var inventory = player.GetInventory();
            // If the item cannot be added, it is dropped just above the player. The message is
            // shown either way.
            if (!inventory.CanAddItem(prefab, 1) || !inventory.AddItem(prefab, 1))
                ItemDrop.DropItem(drop.m_itemData, 1, player.transform.position + Vector3.up, Quaternion.identity);
            PlayerMessages.Warning(Constants.Messages.HoardBaneChestBack);
            Plugin.ModLogger.LogInfo($"Hoard-Bane Rite: {chest} is back with the player who burnt it.");
        }

        private static List<string> ReadNames(ZPackage package)
        {
            // Names come as a count followed by that many strings.
            var count = package.ReadInt();
            var names = new List<string>();
            for (var i = 0; i < count; i++) names.Add(package.ReadString());
            return names;
        }

        private static bool Near(Vector3 point)
            => Player.m_localPlayer && Utils.DistanceXZ(Player.m_localPlayer.transform.position, point) <= Radius + StrikeSeenFrom;

        private static string Together(List<string> prefabs)
            => string.Join(Constants.Messages.HoardBaneAnd, prefabs.ConvertAll(Name));

        private static string Name(string prefabName)
        {
            // Uses the creature's display name when the prefab is known, otherwise the raw prefab
            // name, localised when localisation exists.
            var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var character = prefab ? prefab.GetComponent<Character>() : null;
            var name = character ? character.m_name : prefabName;
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        private static string Named(Character character)
            => Localization.instance == null ? character.GetHoverName() : Localization.instance.Localize(character.GetHoverName());
    }
}
