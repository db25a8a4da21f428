namespace LanleRel.TempestRite.Domain;

using System;
using System.Collections.Generic;
using Common;
using LanleRel.TempestRite.Settings;
using LanleRel.TempestRite.Settings.Constants;
using UnityEngine;
using static Settings.PluginConfig;

/// <summary>
/// Hoard-Bane Rite's field fight. Elite lairs sleep around the site with their soldiers, and each
/// pack wakes together once a player walks into its lair. The revealed bosses stand side by side,
/// slowed behind a shield until the server breaks it. Followers hunt from the start.
/// Elite names, tints and sizes travel on ZDOs, so every box dresses the creatures and their
/// corpses alike. The server's news and endings are announced to the players at the site.
/// </summary>
internal static class HoardBaneArena
{
    // Elite: sleeps in its lair and names itself. Boss: may stand behind the shield. Follower: hunts
    // at once. Guard: sleeps beside its elite.
    internal const int EliteRole = 1, BossRole = 2, FollowerRole = 3, GuardRole = 4;
    private const float StrikeSeenFrom = 50f;    // metres past the site a strike is seen from
    private const float WakeInterval = 0.25f;
    private const float DecorateInterval = 0.5f;
    private const float FollowerSpread = 5f;    // metres around the boss post where followers arrive
    private const float BrotherGap = 3f;        // metres apart the bosses stand side by side
    private const float NoHit = -1000f;
    private const float LairFuel = 0.1f;
    private const string GlowName = "TempestRite_EliteGlow";
    private const float BossScale = 1.15f;      // how much bigger a boss looks
    private const int BossLevel = 2;            // the level every boss is spawned at
    private const float ShieldedPace = 1.5f;    // most metres per second a shielded boss moves
    private const float ShieldedShare = 1f / 3f; // share of his run speed a shielded boss keeps
    private const int ArcherSeedTries = 500;     // seeds tried before giving up on arming a creature
    private const float PreyRange = 80f;         // how far away a player may be to be picked as a target
    private static float _nextWake, _nextDecorate;
    private const float LairTurn = 18f;          // degrees a lair may turn, left or right
    private const float LairPullIn = 0f;        // metres a lair may sit nearer the centre
    private const float BossTurn = 12f;          // degrees the boss's post may turn
    private const float BossPullIn = 5f;         // metres the boss's post may sit nearer the centre

    /// <summary>The creature whose corpse is being made; read by <see cref="CorpseLevel"/> and
    /// <see cref="CorpseMade"/>.</summary>
    internal static Character Dying;
    private const float PackShake = 0.2f;
    private const float GuardClearOfEdge = 1.5f; // metres a guard is kept clear of the site's edge

    internal static void Register(ZRoutedRpc rpc)
    {
        // These names must match the ones the server sends.
        rpc.Register<ZPackage>("TempestRite_HoardBaneSpawn", RPC_Spawn);
        rpc.Register<ZPackage>("TempestRite_HoardBaneReinforce", RPC_Reinforce);
        rpc.Register<ZPackage>("TempestRite_HoardBaneBegun", RPC_Begun);
        rpc.Register<ZPackage>("TempestRite_HoardBaneNews", RPC_News);
        rpc.Register<Vector3>("TempestRite_HoardBaneUnshield", RPC_Unshield);
        rpc.Register<int, bool, Vector3>("TempestRite_HoardBaneEnded", RPC_Ended);
        rpc.Register<string>("TempestRite_HoardBaneChestBack", RPC_ChestBack);
    }

    internal static void ClearSession()
    {
        Domes.Clear();
        Sleeping.Clear();
        ShieldLook.Clear();
        // Timers go to 0 so waking and decorating run on the first update of the next session.
        _nextWake = 0f;
        _nextDecorate = 0f;
    }

    private static float Radius => PluginConfig.Radius(WeatherKind.HoardBane);

    /// <summary>A lair's radius, in the configured range, at most a third of the site's.</summary>
    internal static float LairRadius => Mathf.Clamp(HoardBaneEliteRadius.Value, 1f, Radius / 3f);

    /// <summary>0 if `character` holds no role here.</summary>
    internal static int RoleOf(Character character)
    {
        if (!character)
        {
            return 0;
        }

        ZNetView view = character.m_nview;
        // A missing creature, or one without a valid network view, has role 0.
        return view && view.IsValid() ? view.GetZDO().GetInt(Role, 0) : 0;
    }

    internal static bool IsDormant(Character character)
    {
        int role = RoleOf(character);
        // A non-zero role proves the view valid, so the ZDO is read only then. Only elites and
        // guards ever sleep.
        return role is EliteRole or GuardRole && character.m_nview.GetZDO().GetBool(Dormant);
    }

    /// <summary>True for a boss whose shield still stands.</summary>
    internal static bool IsShielded(Character character)
    {
        return RoleOf(character) == BossRole && character.m_nview.GetZDO().GetBool(Shield);
    }

    private static void RPC_Spawn(long sender, ZPackage package)
    {
        if (!IncursionArena.FromServer(sender) || !ZNetScene.instance)
        {
            return;
        }

        // Fields are read in the order the server writes them, and all of them are read before the
        // encounter is checked.
        int kind = package.ReadInt();
        int encounter = package.ReadInt();
        Vector3 center = package.ReadVector3();
        float serverDistance = package.ReadSingle();
        bool spawn = package.ReadBool();
        int revealed = package.ReadInt();
        List<(int Which, float HealthBy, float DamageBy)> reveal = new();
        for (int i = 0; i < revealed; i++)
        {
            reveal.Add((package.ReadInt(), package.ReadSingle(), package.ReadSingle()));
        }
        Vector3 mount = package.ReadVector3();
        bool mounted = package.ReadBool();

        // An index the encounter table doesn't hold spawns nothing.
        if (encounter < 0 || encounter >= HoardBaneLoot.Encounters.Length)
        {
            return;
        }

        HoardBaneLoot.Encounter plan = HoardBaneLoot.Encounters[encounter];
        float radius = Radius;
        // The shake uses its own generator, seeded by the server's distance before HoardBaneTurn
        // overwrites it, so every box running this places the posts alike. For 12.3456 the seed is
        // 12346. Because it is apart from UnityEngine.Random, pack ids, facings and jitter drawn
        // there never shift it.
        System.Random shake = new System.Random(Mathf.RoundToInt(serverDistance * 1000f));
        ArenaRoom.HoardBaneTurn(center, serverDistance, advance: false, out serverDistance);
        List<(ZDOID, string)> hunts = new();
        List<ZDOID> sleepers = new();
        List<ZDOID> helpers = new();

        // First the elite lairs with their soldiers.
        Vector2[] lairs = HoardBaneLoot.LairPosts(radius, LairRadius, serverDistance, plan.Elites.Length);
        // Lairs are shaken even when nothing spawns, and always before the boss post, so the boss
        // post's draws stay the same whether or not spawn is set. Adding, removing or reordering a
        // Shake call moves every post drawn after it.
        for (int i = 0; i < lairs.Length; i++)
        {
            lairs[i] = Shake(lairs[i], shake, LairTurn, LairPullIn);
        }
        if (spawn)
        {
            for (int i = 0; i < lairs.Length; i++)
            {
                HoardBaneLoot.Elite plain = plan.Elites[i];
                Vector3 post = ArenaRoom.Nearby(
                    center + new Vector3(lairs[i].x, 0f, lairs[i].y), ArenaRoom.Elite, center, radius);
                // This is never 0, since the range starts at 1 and excludes int.MaxValue, and 0
                // means "no pack" to Wake and WakeNear.
                int pack = UnityEngine.Random.Range(1, int.MaxValue);
                Character captain = SpawnElite(plain, center, post, pack);
                if (captain)
                {
                    hunts.Add((captain.m_nview.GetZDO().m_uid, plain.Name));
                }

                // The soldiers stand around their lair's post, each guard entry counted out.
                List<HoardBaneLoot.Guard> list = new List<HoardBaneLoot.Guard>();
                foreach (HoardBaneLoot.Guard guard in plain.Guards)
                {
                    for (int n = 0; n < guard.Count; n++)
                    {
                        list.Add(guard);
                    }
                }
                Vector2[] room = HoardBaneLoot.PackPosts(LairRadius, UnityEngine.Random.Range(0f, 360f),
                    list.Count);
                for (int n = 0; n < list.Count; n++)
                {
                    // Each soldier's spot varies a little and is kept clear of the site's edge.
                    Vector2 offset = room[n] * UnityEngine.Random.Range(0.8f, 1.2f);
                    Vector3 place = post + new Vector3(offset.x, 0f, offset.y);
                    // Height is dropped so only ground distance counts. With a radius of 40 the
                    // limit is 38.5 m, and a spot 40.2 m out is pulled back to 38.5 m along its
                    // own bearing.
                    Vector3 fromCenter = place - center;
                    fromCenter.y = 0f;
                    float limit = radius - GuardClearOfEdge;
                    if (fromCenter.magnitude > limit)
                    {
                        place = center + fromCenter.normalized * limit;
                    }
                    // Re-grounded at the guard's own spot.
                    place = ArenaRoom.Nearby(place, ArenaRoom.Elite, center, radius);
                    Character soldier = SpawnGuard(list[n], center, place, post, pack);
                    if (soldier)
                    {
                        sleepers.Add(soldier.m_nview.GetZDO().m_uid);
                    }
                }
            }
        }

        // Then the bosses, side by side at one shaken post; a rider starts at the mount point.
        Vector2 bossPost = Shake(HoardBaneLoot.BossPost(radius, serverDistance, plan.Elites.Length),
            shake, BossTurn, BossPullIn);
        Vector3 at = center + new Vector3(bossPost.x, 0f, bossPost.y);
        Vector3 down = Vector3.up;
        Vector3 toward = (at - center).normalized;
        // This is horizontal and square to the line from the centre to the boss post, so the
        // bosses stand across the approach rather than one behind another.
        Vector3 side = Vector3.Cross(down, toward);
        List<(ZDOID, int)> spawned = new();
        foreach ((int which, float healthBy, float damageBy) in reveal)
        {
            // A boss index outside the encounter is skipped and not sent back.
            if (which < 0 || which >= plan.Bosses.Length)
            {
                continue;
            }

            // A rider with a mount point starts there; a zero mount means none was sent. Everyone
            // else stands on a line across the approach. With three leaders, boss 0 stands 3 m to
            // one side, boss 1 on the post and boss 2 3 m to the other side, and any later index
            // shares the last leader's place.
            Vector3 spot = plan.Rides(which) && mount != Vector3.zero
                ? mount
                : at + side * ((Math.Min(which, plan.Leaders.Length - 1) - (plan.Leaders.Length - 1) * 0.5f) * BrotherGap);
            spot = ArenaRoom.Nearby(spot, ArenaRoom.Boss, center, radius);
            Character boss = SpawnBoss(plan.Bosses[which], center, spot, healthBy, damageBy, mounted);
            if (boss)
            {
                spawned.Add((boss.m_nview.GetZDO().m_uid, which));
            }
        }

        // Four followers around the boss post.
        if (spawn)
        {
            for (int i = 0; i < 4; i++)
            {
                Vector2 off = UnityEngine.Random.insideUnitCircle * FollowerSpread;
                Vector3 spot = ArenaRoom.Nearby(
                    at + new Vector3(off.x, 0f, off.y), ArenaRoom.Elite, center, radius);
                Character follower = SpawnFollower(plan.Follower, center, spot);
                if (follower)
                {
                    helpers.Add(follower.m_nview.GetZDO().m_uid);
                }
            }
        }

        Plugin.ModLogger.LogInfo($"Hoard-Bane Rite: {spawned.Count} minibosses, {hunts.Count} elites, " +
                                 $"{sleepers.Count} guards and {helpers.Count} followers rise.");

        // Tells everyone which creatures rose, by role.
        ZPackage ready = new ZPackage();
        ready.Write(kind);
        ready.Write(hunts.Count);
        foreach ((ZDOID mark, string tell) in hunts)
        {
            ready.Write(mark);
            ready.Write(tell);
        }
        ready.Write(spawned.Count);
        foreach ((ZDOID mark, int which) in spawned)
        {
            ready.Write(mark);
            ready.Write(which);
        }
        ready.Write(sleepers.Count);
        foreach (ZDOID mark in sleepers)
        {
            ready.Write(mark);
        }
        ready.Write(helpers.Count);
        foreach (ZDOID mark in helpers)
        {
            ready.Write(mark);
        }
        ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_HoardBaneSpawned", ready);
    }

    /// <summary>Turns a post around the centre by up to <paramref name="turn"/> degrees either way and
    /// pulls it in by up to <paramref name="pullIn"/> metres, both drawn from <paramref name="shake"/>.</summary>
    private static Vector2 Shake(Vector2 post, System.Random shake, float turn, float pullIn)
    {
        float distance = post.magnitude;
        // A post at the centre is returned as it is and draws nothing from shake, so every later
        // draw moves up by two.
        if (distance < 0.01f)
        {
            return post;
        }

        float angle = Mathf.Atan2(post.y, post.x) * Mathf.Rad2Deg +
                      (float)(shake.NextDouble() * 2.0 - 1.0) * turn;
        // Each call takes two draws, turn then pull-in, even when pullIn is 0 as for lairs. With a
        // post at (20, 0), turn 18 and draws 0.75 and 0.5, the angle becomes 9 degrees, and a
        // pullIn of 5 leaves 17.5 metres. The distance never drops below 0.
        distance = Mathf.Max(0f, distance - (float)shake.NextDouble() * pullIn);
        float radians = angle * Mathf.Deg2Rad;
        return new Vector2(Mathf.Cos(radians) * distance, Mathf.Sin(radians) * distance);
    }

    private static void RPC_Reinforce(long sender, ZPackage package)
    {
        if (!IncursionArena.FromServer(sender) || !ZNetScene.instance)
        {
            return;
        }

        int kind = package.ReadInt();
        int encounter = package.ReadInt();
        Vector3 center = package.ReadVector3();
        Vector3 at = package.ReadVector3();
        if (encounter < 0 || encounter >= HoardBaneLoot.Encounters.Length)
        {
            return;
        }

        // Kept inside the grounds, and re-grounded.
        at = ArenaRoom.Nearby(at, ArenaRoom.Elite, center, Radius);
        Character follower = SpawnFollower(HoardBaneLoot.Encounters[encounter].Follower, center, at);
        if (!follower)
        {
            return;
        }

        ZPackage hunt = new ZPackage();
        hunt.Write(kind);
        hunt.Write(follower.m_nview.GetZDO().m_uid);
        ZRoutedRpc.instance.InvokeRoutedRPC("TempestRite_HoardBaneReinforced", hunt);
    }

    /// <summary>A lair's captain: spawned asleep at its post with the name, tint, size, weapon and level
    /// the encounter gives it; <see cref="HoardBaneArena.Wake"/> wakes it together with its pack.</summary>
    private static Character SpawnElite(HoardBaneLoot.Elite elite, Vector3 center, Vector3 post,
        int pack)
    {
        Character found = Spawn(elite.Prefab, center, OnGround(post));
        if (!found)
        {
            return null;
        }

        Sleep(found, EliteRole, post, pack);

        ZDO zdo = found.m_nview.GetZDO();
        zdo.Set(EliteName, elite.Name);
        zdo.Set(EliteTint, elite.Tint);
        zdo.Set(EliteSize, elite.Size);
        if (elite.Color != Vector3.one)
        {
            zdo.Set(EliteColor, elite.Color);
        }
        if (elite.Holds is { } carried)
        {
            Arm(found, item => NameHas(item, carried), carried);
        }
        found.SetLevel(elite.Level);
        // Health is refilled after the level change, so the creature starts at its new level's
        // full health.
        found.SetHealth(found.GetMaxHealth());
        return found;
    }

    // A lair's soldier: asleep beside its captain, levelled and armed as the encounter says.
    private static Character SpawnGuard(HoardBaneLoot.Guard guard, Vector3 center, Vector3 at,
        Vector3 post, int pack)
    {
        Character found = Spawn(guard.Prefab, center, OnGround(at));
        if (!found)
        {
            return null;
        }

        Sleep(found, GuardRole, post, pack);
        if (guard.Level > 1)
        {
            found.SetLevel(guard.Level);
            found.SetHealth(found.GetMaxHealth());
        }
        if (guard.Archers)
        {
            Arm(found, IsBow, "bow");
        }
        return found;
    }

    private static void Sleep(Character character, int role, Vector3 post, int pack)
    {
        ZDO zdo = character.m_nview.GetZDO();
        zdo.Set(Role, role);
        zdo.Set(Dormant, true);
        zdo.Set(Post, post);
        zdo.Set(PostRadius, LairRadius);
        zdo.Set(Pack, pack);
        // Parked at his own spot until a player comes close
        BaseAI ai = character.GetBaseAI();
        if (ai)
        {
            ai.SetPatrolPoint();
        }
    }

    /// <summary>Makes this creature carry something `wanted`: nothing changes if a default item fits,
    /// otherwise the first seed whose random draw hands it one is kept, so every box arms it alike.
    /// A warning is logged if no seed does.</summary>
    private static void Arm(Character character, Func<GameObject, bool> wanted, string what)
    {
        Humanoid humanoid = character as Humanoid;
        if (humanoid == null)
        {
            return;
        }

        // A creature already carrying a wanted default item keeps its seed untouched.
        foreach (GameObject held in humanoid.m_defaultItems)
        {
            if (wanted(held))
            {
                return;
            }
        }
        // Seeds start at 1 and stop at the first one that arms the creature. The seed goes both on
        // the creature and on its ZDO, so every box draws the same gear from it.
        for (int seed = 1; seed <= ArcherSeedTries; seed++)
        {
            if (!Picks(humanoid, seed, wanted))
            {
                continue;
            }

            humanoid.m_seed = seed;
            humanoid.m_nview.GetZDO().Set(ZDOVars.s_seed, seed);
            return;
        }
        Plugin.ModLogger.LogWarning($"Hoard-Bane Rite: {character.name} can't be made to carry a {what}.");
    }

    /// <summary>The random draw for `seed`, mirrored: shield, weapon, armor, set, in that order;
    /// true if any drawn item is `wanted`. The random state is restored afterwards.</summary>
    private static bool Picks(Humanoid humanoid, int seed, Func<GameObject, bool> wanted)
    {
        // Probing up to 500 seeds reseeds UnityEngine.Random, so its state is put back even if a
        // check throws, leaving later draws such as spawn facings undisturbed.
        UnityEngine.Random.State previous = UnityEngine.Random.state;
        try
        {
            // The draws must follow the creature's own draw order: shield, weapon, armor, set,
            // each drawn only if its list is non-empty. Otherwise a probed seed would not hand out
            // what it predicts here.
            UnityEngine.Random.InitState(seed);
            if (humanoid.m_randomShield.Length > 0 &&
                wanted(humanoid.m_randomShield[UnityEngine.Random.Range(0, humanoid.m_randomShield.Length)]))
            {
                return true;
            }
            if (humanoid.m_randomWeapon.Length > 0 &&
                wanted(humanoid.m_randomWeapon[UnityEngine.Random.Range(0, humanoid.m_randomWeapon.Length)]))
            {
                return true;
            }
            if (humanoid.m_randomArmor.Length > 0 &&
                wanted(humanoid.m_randomArmor[UnityEngine.Random.Range(0, humanoid.m_randomArmor.Length)]))
            {
                return true;
            }
            if (humanoid.m_randomSets.Length > 0)
            {
                foreach (GameObject item in humanoid.m_randomSets[
                    UnityEngine.Random.Range(0, humanoid.m_randomSets.Length)].m_items)
                {
                    if (wanted(item))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        finally
        {
            UnityEngine.Random.state = previous;
        }
    }

    /// <summary>Whether the prefab's name holds `part`, case-blind.</summary>
    private static bool NameHas(GameObject prefab, string part)
    {
        return prefab && prefab.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>Whether the prefab is a bow, by its item type or its skill.</summary>
    private static bool IsBow(GameObject prefab)
    {
        ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!item)
        {
            return false;
        }

        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        return shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || shared.m_skillType == Skills.SkillType.Bows;
    }

    /// <summary>A revealed boss: spawned hunting, with the encounter's health and damage scaling,
    /// behind the shield if <paramref name="shielded"/>.</summary>
    private static Character SpawnBoss(string prefab, Vector3 center, Vector3 at, float healthBy,
        float damageBy, bool shielded)
    {
        Character boss = Spawn(prefab, center, OnGround(at));
        if (!boss)
        {
            return null;
        }

        ZDO zdo = boss.m_nview.GetZDO();
        zdo.Set(Role, BossRole);
        zdo.Set(Shield, shielded);
        zdo.Set(IncursionArena.BossHealth, healthBy);
        zdo.Set(IncursionArena.BossDamage, damageBy);
        zdo.Set(EliteTint, HoardBaneLoot.DefaultTint);
        // Levelled, with his health scaled to match; his scale and glow come from Decorate.
        boss.SetLevel(BossLevel);
        // Max health is the base times the level, so a level-2 boss with a base of 1000 gets 2000,
        // then starts full. The encounter's health and damage factors are only recorded on the ZDO
        // here.
        boss.SetMaxHealth(boss.GetMaxHealthBase() * boss.GetLevel());
        boss.SetHealth(boss.GetMaxHealth());
        Hunt(boss, null);
        return boss;
    }

    private static Character SpawnFollower(string prefab, Vector3 center, Vector3 at)
    {
        Character character = Spawn(prefab, center, OnGround(at));
        if (!character)
        {
            return null;
        }

        character.m_nview.GetZDO().Set(Role, FollowerRole);

        // Stars rolled the way the game's spawners roll them, up to the most this creature comes in.
        int cap = VanillaStars.MostLevel(prefab);
        float chance = SpawnSystem.GetLevelUpChance(at, 0f);
        int level = 1;
        // Each further level is rolled at the spot's level-up chance, stopping at the first miss
        // or at cap. At 10 percent with a cap of 3, about one in ten reaches level 2 or more and
        // one in a hundred reaches level 3.
        while (level < cap && UnityEngine.Random.Range(0f, 100f) <= chance)
        {
            level++;
        }
        if (level > 1)
        {
            character.SetLevel(level);
            character.SetHealth(character.GetMaxHealth());
        }
        Hunt(character, null);
        return character;
    }

    /// <summary>Spawns the named creature facing a random way; null, with a warning, if it can't.</summary>
    private static Character Spawn(string prefabName, Vector3 center, Vector3 at)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (!prefab || !prefab.GetComponent<Character>())
        {
            Plugin.ModLogger.LogWarning($"Hoard-Bane Rite: can't spawn \"{prefabName}\": not a creature this game knows.");
            return null;
        }

        Quaternion facing = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
        GameObject gameObject = UnityEngine.Object.Instantiate(prefab, at, facing);
        ZNetView view = gameObject.GetComponent<ZNetView>();
        // A spawned object without a valid network view is destroyed, so no object is left only on
        // this box.
        if (!view || !view.IsValid())
        {
            Plugin.ModLogger.LogWarning($"Hoard-Bane Rite: \"{prefabName}\" spawned without a network object.");
            UnityEngine.Object.Destroy(gameObject);
            return null;
        }
        return gameObject.GetComponent<Character>();
    }

    /// <summary>The point set half a metre above the ground there, where the ground is found.</summary>
    internal static Vector3 OnGround(Vector3 point)
    {
        if (IncursionArena.GroundAt(point, out float ground))
        {
            point.y = ground + 0.5f;
        }

        return point;
    }

    private static void Hunt(Character character, Character target)
    {
        BaseAI ai = character.GetBaseAI();
        if (!ai)
        {
            return;
        }

        ai.SetPatrolPoint();
        ai.Alert();
        ai.SetHuntPlayer(true);
        // Creatures that can be aggravated are, so they don't stay peaceful.
        if (ai.IsAggravatable())
        {
            ai.SetAggravated(true, BaseAI.AggravatedReason.Damage);
        }
        if (target && ai is MonsterAI monster)
        {
            // A woken creature goes for whoever woke it.
            monster.m_targetCreature = target;
        }
    }

    /// <summary>Wakes a sleeping lair creature and, one by one, the rest of its pack. Only the owner may
    /// change what a monster's AI does, so only the owner's box does it.</summary>
    internal static void Wake(Character elite, Character by)
    {
        ZNetView view = elite.m_nview;
        if (!view || !view.IsValid() || !view.IsOwner() || !view.GetZDO().GetBool(Dormant))
        {
            return;
        }

        // The flag is cleared before the others are woken, so the recursive calls below skip this
        // creature and the walk through the pack ends.
        view.GetZDO().Set(Dormant, false);
        Hunt(elite, by);

        // The rest of the pack wakes with it.
        int pack = view.GetZDO().GetInt(Pack);
        if (pack == 0)
        {
            return;
        }
        // Only members this box owns are woken here. Members owned elsewhere wake on their own
        // box, where WakeNear sees this pack already awake.
        foreach (Character creature in Character.GetAllCharacters())
        {
            if (creature && creature != elite && !creature.IsDead() &&
                creature.m_nview && creature.m_nview.IsOwner() && IsDormant(creature) &&
                creature.m_nview.GetZDO().GetInt(Pack) == pack)
            {
                Wake(creature, by);
            }
        }
    }

    /// <summary>Wakes every sleeping lair creature this box owns whose pack is already awake, or whose
    /// lair a living player stands in.</summary>
    private static void WakeNear()
    {
        List<Player> all = Player.GetAllPlayers();
        List<Character> characters = Character.GetAllCharacters();
        AwakePacks.Clear();
        // Any awake member counts, whoever owns it, so a pack split across boxes wakes on each of
        // them within one wake interval.
        foreach (Character awake in characters)
        {
            if (!awake || RoleOf(awake) is not (EliteRole or GuardRole))
            {
                continue;
            }

            ZDO zdo = awake.m_nview.GetZDO();
            int pack = zdo.GetInt(Pack);
            if (pack != 0 && !zdo.GetBool(Dormant))
            {
                AwakePacks.Add(pack);
            }
        }

        foreach (Character lair in characters)
        {
            if (!lair || lair.IsDead() || !lair.m_nview || !lair.m_nview.IsOwner() || !IsDormant(lair))
            {
                continue;
            }

            ZDO zdo = lair.m_nview.GetZDO();
            int pack = zdo.GetInt(Pack);
            if (pack != 0 && AwakePacks.Contains(pack))
            {
                Wake(lair, null);
                continue;
            }

            // Distances ignore height and are measured from the lair's post, not from where the
            // creature has wandered. A creature without a recorded post uses where it stands, and
            // one without a recorded radius uses the current lair radius.
            Vector3 post = zdo.GetVec3(Post, lair.transform.position);
            float limit = zdo.GetFloat(PostRadius, LairRadius);
            foreach (Player player in all)
            {
                if (!player || player.IsDead() || Utils.DistanceXZ(player.transform.position, post) > limit)
                {
                    continue;
                }

                Wake(lair, player);
                if (pack != 0)
                {
                    AwakePacks.Add(pack);
                }
                // One player is enough. The pack is recorded so later sleepers of the same pack in
                // this pass wake without a player near.
                break;
            }
        }
    }

    /// <summary>The server has broken the shield: every shielded boss this box owns near the site
    /// loses it.</summary>
    private static void RPC_Unshield(long sender, Vector3 center)
    {
        if (!IncursionArena.FromServer(sender))
        {
            return;
        }

        // A shielded boss counts while within twice Radius + 2 of the centre, which is 64 m at a
        // radius of 30.
        float limit = Radius + 2f;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (character && character.m_nview && character.m_nview.IsOwner() && IsShielded(character) &&
                Utils.DistanceXZ(character.transform.position, center) <= limit * 2f)
            {
                character.m_nview.GetZDO().Set(Shield, false);
            }
        }
    }

    /// <summary>Shows a hit on a boss's shield.</summary>
    internal static void Hit(Character boss, Vector3 at)
    {
        ShieldLook.Hit(boss, at);
    }

    /// <summary>What to call an elite, by the name the server drafted.</summary>
    /// <returns>null for anything but a named elite; otherwise its name.</returns>
    internal static string NameOf(Character character)
    {
        if (RoleOf(character) != EliteRole)
        {
            return null;
        }
        string name = character.m_nview.GetZDO().GetString(EliteName);
        return name.Length > 0 ? name : null;
    }

    internal static void Update()
    {
        // Outside this weather the lair domes, the sleeper list and the shield looks are dropped
        // on every frame.
        if (IncursionArena.Kind != WeatherKind.HoardBane)
        {
            Domes.Clear();
            Sleeping.Clear();
            ShieldLook.Clear();
            return;
        }

        if (Time.time >= _nextWake)
        {
            _nextWake = Time.time + WakeInterval;
            WakeNear();
        }
        bool decorateDue = Time.time >= _nextDecorate;
        if (decorateDue)
        {
            _nextDecorate = Time.time + DecorateInterval;
        }

        // Domes are rebuilt each frame from the elites still asleep.
        Domes.Begin();
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character || character.IsDead())
            {
                continue;
            }

            int role = RoleOf(character);
            if (role == EliteRole)
            {
                ZDO zdo = character.m_nview.GetZDO();
                if (zdo.GetBool(Dormant))
                {
                    Domes.Add(zdo.GetVec3(Post, character.transform.position),
                        zdo.GetFloat(PostRadius, LairRadius), LairFuel, NoHit);
                    Sleeping.Add(character);
                }
                else if (Sleeping.Remove(character) && IncursionArena.Here(WeatherState.Position(WeatherKind.HoardBane), WeatherKind.HoardBane))
                {
                    PlayerMessages.Warning(string.Format(Constants.Messages.HoardBaneEliteWakes, Named(character)));
                }
                if (decorateDue)
                {
                    Decorate(character);
                }
            }
            else if (role == BossRole)
            {
                bool shielded = character.m_nview.GetZDO().GetBool(Shield);
                ShieldLook.Show(character, shielded);
                // Only the owner changes the speeds; the shield's look is shown on every box.
                if (character.m_nview.IsOwner())
                {
                    Pace(character, shielded);
                }
                if (decorateDue)
                {
                    Decorate(character);
                }
            }

            // Fear and target settings go on every role, guards and followers too, but only on the
            // owning box and only on the decorate beat. Sleepers get Fearless but are not stirred
            // until woken.
            if (decorateDue && role != 0 && character.m_nview.IsOwner())
            {
                Fearless(character);
                if (!IsDormant(character))
                {
                    Fierce(character);
                }
            }
        }
        Domes.End();
        ShieldLook.Prune();
    }

    /// <summary>A shielded boss is slowed to a crawl; without the shield he moves at his prefab's own
    /// speeds.</summary>
    private static void Pace(Character boss, bool shielded)
    {
        // The boss's stock speeds, read afresh each pass from his prefab.
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(boss.m_nview.GetZDO().GetPrefab()) : null;
        Character stock = prefab ? prefab.GetComponent<Character>() : null;
        if (!stock)
        {
            return;
        }

        // A shielded boss moves at a third of his stock run speed, at most 1.5 m/s: a run speed of
        // 6 gives 1.5, and 3 gives 1. Stock speeds come from the prefab on every pass, so dropping
        // the shield restores them even though the boss's own fields were overwritten.
        float slow = Mathf.Min(stock.m_runSpeed * ShieldedShare, ShieldedPace);
        boss.m_walkSpeed = shielded ? slow : stock.m_walkSpeed;
        boss.m_runSpeed = shielded ? slow : stock.m_runSpeed;
        boss.m_speed = shielded ? slow : stock.m_speed;
    }

    /// <summary>Disables stock flee behavior and prevents fire flight while preserving attacks.</summary>
    private static void Fearless(Character character)
    {
        if (character.GetBaseAI() is not MonsterAI monster)
        {
            return;
        }
        monster.m_fleeIfHurtWhenTargetCantBeReached = false;
        monster.m_fleeIfNotAlerted = false;
        monster.m_fleeIfLowHealth = 0f;
        monster.m_afraidOfFire = false;
        monster.m_avoidFire = false;
    }

    /// <summary>Keeps an awake encounter creature hostile, and without a living target sets it on the
    /// nearest player inside the grounds and within range.</summary>
    private static void Fierce(Character character)
    {
        if (character.GetBaseAI() is not MonsterAI monster)
        {
            return;
        }
        monster.m_passiveAggresive = false;
        if (!monster.HuntPlayer())
        {
            monster.SetHuntPlayer(true);
        }
        if (!monster.IsAlerted())
        {
            monster.Alert();
        }
        if (monster.m_targetCreature && !monster.m_targetCreature.IsDead())
        {
            return;
        }

        Player target = null;
        float nearest = PreyRange;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (!player || player.IsDead() || player.InGhostMode() || player.InDebugFlyMode() ||
                !IncursionArena.InGrounds(player.transform.position))
            {
                continue;
            }
            float distance = Vector3.Distance(player.transform.position, character.transform.position);
            if (distance < nearest)
            {
                nearest = distance;
                target = player;
            }
        }
        if (target)
        {
            monster.m_targetCreature = target;
        }
    }

    /// <summary>Scales an encounter creature, and once gives it a coloured glow and tints its renderers.</summary>
    private static void Decorate(Character creature)
    {
        // Elites and bosses: resized every pass, lit and tinted once.
        Resize(creature);
        // The glow child marks a creature already lit and tinted. Resizing still runs every pass,
        // since its natural scale follows its current level.
        if (creature.transform.Find(GlowName))
        {
            return;
        }

        GameObject glowObject = new GameObject(GlowName);
        glowObject.transform.SetParent(creature.transform, false);
        glowObject.transform.localPosition = Vector3.up * Mathf.Max(1f, creature.GetHeight() * 0.6f);
        Light glow = glowObject.AddComponent<Light>();
        glow.type = LightType.Point;
        // A red glow for every elite and boss.
        glow.color = new Color(1f, 0.12f, 0.08f);
        glow.range = Mathf.Clamp(creature.GetHeight() * 2.5f, 4f, 10f);
        glow.intensity = 1.6f;
        glow.shadows = LightShadows.None;

        (Vector3 shift, Vector3 color) look = LookOf(creature);
        Vector3 shift = look.shift;
        Vector3 color = look.color;
        if (creature.m_visual)
        {
            Tint(creature.m_visual, shift, color);
        }
    }

    /// <summary>How much bigger this face of the hoard is than the stock creature.</summary>
    internal static float LookScale(Character character)
    {
        return RoleOf(character) switch
        {
            EliteRole => character.m_nview.GetZDO().GetFloat(EliteSize, 1.35f),
            BossRole => BossScale,
            _ => 1f
        };
    }

    /// <summary>Sets the creature's scale to its natural one times its look scale.</summary>
    internal static void Resize(Character character)
    {
        float scale = LookScale(character);
        // A look scale of 1 leaves the creature's scale alone.
        if (scale == 1f)
        {
            return;
        }
        // Scale is written only when it differs, so a steady creature's transform isn't touched
        // each pass.
        Vector3 wanted = NaturalScale(character) * scale;
        if (character.transform.localScale != wanted)
        {
            character.transform.localScale = wanted;
        }
    }

    /// <summary>The creature's scale without its look: its level setup's scale where a
    /// <see cref="LevelEffects"/> sits on the creature itself, otherwise the prefab's scale times the
    /// game's enemy size and world-level multipliers.</summary>
    private static Vector3 NaturalScale(Character character)
    {
        LevelEffects effects = character.GetComponentInChildren<LevelEffects>();
        int level = character.GetLevel();
        // Only a LevelEffects on the creature's own transform sets its scale.
        if (effects && effects.transform == character.transform &&
            level > 1 && effects.m_levelSetups.Count > 0)
        {
            float body = effects.m_levelSetups[Mathf.Min(level, effects.m_levelSetups.Count + 1) - 2].m_scale;
            return new Vector3(body, body, body);
        }
        GameObject prefab = ZNetScene.instance
            ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(character.gameObject)) : null;
        Vector3 stock = prefab ? prefab.transform.localScale : Vector3.one;
        // The enemy size multiplier is skipped indoors, and the world-level factor applies only
        // when a world level is set.
        if (Game.m_enemySpeedSize != 1f && !character.InInterior())
        {
            stock *= Game.m_enemySpeedSize;
        }
        if (Game.m_worldLevel > 0 && Game.instance)
        {
            stock *= 1f + Game.m_worldLevel * Game.instance.m_worldLevelEnemyMoveSpeedMultiplier;
        }
        return stock;
    }

    /// <summary>The creature's recorded tint shift and colour multipliers.</summary>
    private static (Vector3 shift, Vector3 color) LookOf(Character character)
    {
        ZDO zdo = character.m_nview.GetZDO();
        return (zdo.GetVec3(EliteTint, HoardBaneLoot.DefaultTint), zdo.GetVec3(EliteColor, Vector3.one));
    }

    internal static void Tint(Character elite, Vector3 shift)
    {
        if (elite.m_visual)
        {
            Tint(elite.m_visual, shift, Vector3.one);
        }
    }

    /// <summary>Shifts hue, saturation and value, and multiplies the colour, on every mesh under
    /// `visual` whose material has a value, through property blocks.</summary>
    private static void Tint(GameObject visual, Vector3 shift, Vector3 color)
    {
        MaterialPropertyBlock block = new MaterialPropertyBlock();
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not (SkinnedMeshRenderer or MeshRenderer))
            {
                continue;
            }

            // Hue, saturation, value and colour are worked from the shared material's own values,
            // not the block's, so tinting twice gives the same result instead of stacking. Only
            // renderers whose material has _Value are touched.
            Material material = renderer.sharedMaterial;
            if (!material || !material.HasProperty(ValueId))
            {
                continue;
            }

            // The renderer's existing block is read first, so properties set on it elsewhere are
            // kept.
            renderer.GetPropertyBlock(block);
            if (material.HasProperty(HueId))
            {
                block.SetFloat(HueId, material.GetFloat(HueId) + shift.x);
            }
            if (color != Vector3.one && material.HasProperty(ColorId))
            {
                Color stock = material.GetColor(ColorId);
                // Alpha stays at the material's own.
                block.SetColor(ColorId, new Color(stock.r * color.x, stock.g * color.y, stock.b * color.z, stock.a));
            }
            if (material.HasProperty(SaturationId))
            {
                block.SetFloat(SaturationId, material.GetFloat(SaturationId) + shift.y);
            }
            block.SetFloat(ValueId, material.GetFloat(ValueId) + shift.z);
            renderer.SetPropertyBlock(block);
        }
    }

    /// <summary>For a resized creature dying past its defined level setups: the corpse takes the last
    /// setup's level and tint.</summary>
    internal static void CorpseLevel(ref int level, ref float hue, ref float saturation, ref float value)
    {
        if (LookScale(Dying) == 1f)
        {
            return;
        }
        LevelEffects effects = Dying.GetComponentInChildren<LevelEffects>();
        int defined = effects ? effects.m_levelSetups.Count : 0;
        // This changes only a resized creature whose level is past what its setups define. With 2
        // setups, level 4 becomes level 3 with the last setup's hue, saturation and value, while
        // level 3 is left alone. Dying must be set before this is called.
        if (defined == 0 || level - 1 <= defined)
        {
            return;
        }
        level = defined + 1;
        LevelEffects.LevelSetup beyond = effects.m_levelSetups[defined - 1];
        hue = beyond.m_hue;
        saturation = beyond.m_saturation;
        value = beyond.m_value;
    }

    /// <summary>Records the dying creature's look on the corpse it leaves behind, so every box dresses
    /// it alike.</summary>
    internal static void CorpseMade(Ragdoll ragdoll)
    {
        float scale = LookScale(Dying);
        // Corpses of creatures without a look scale get no record, so DressCorpse leaves them
        // untouched.
        if (scale == 1f || !ragdoll.m_nview || !ragdoll.m_nview.IsValid())
        {
            return;
        }
        (Vector3 shift, Vector3 color) = LookOf(Dying);

        // A corpse that already inherits the creature's scale keeps its own; otherwise the look's scale is added.
        Vector3 waiting = TakesScale(Dying, ragdoll) ? ragdoll.transform.localScale : ragdoll.transform.localScale * scale;
        ZDO zdo = ragdoll.m_nview.GetZDO();
        zdo.Set(CorpseSize, waiting);
        zdo.Set(EliteTint, shift);
        // Colour is stored only when it differs from plain multipliers of one, which is what
        // readers default to.
        if (color != Vector3.one)
        {
            zdo.Set(EliteColor, color);
        }
        DressCorpse(ragdoll);
    }

    /// <summary>Whether the creature's death effect that made this corpse inherits its scale.</summary>
    private static bool TakesScale(Character creature, Ragdoll ragdoll)
    {
        string shell = Utils.GetPrefabName(ragdoll.gameObject);
        foreach (EffectList.EffectData effect in creature.m_deathEffects.m_effectPrefabs)
        {
            if (effect.m_enabled && effect.m_prefab && effect.m_prefab.name == shell)
            {
                return effect.m_inheritParentScale;
            }
        }
        return false;
    }

    /// <summary>Applies a corpse's recorded size and tint, if it has them.</summary>
    internal static void DressCorpse(Ragdoll ragdoll)
    {
        if (!ragdoll.m_nview || !ragdoll.m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = ragdoll.m_nview.GetZDO();
        // A zero size means no look was recorded, and the corpse is left as it is.
        Vector3 size = zdo.GetVec3(CorpseSize, Vector3.zero);
        if (size == Vector3.zero)
        {
            return;
        }
        ragdoll.transform.localScale = size;
        Tint(ragdoll.gameObject, zdo.GetVec3(EliteTint, HoardBaneLoot.DefaultTint),
            zdo.GetVec3(EliteColor, Vector3.one));
    }

    /// <summary>Reports a downed elite or boss this box owns, by its id and where it fell.</summary>
    internal static void CreatureDied(Character character)
    {
        int role = RoleOf(character);
        // Only the owner reports, so one box sends each fall.
        if (role is not (EliteRole or BossRole) || !character.m_nview.IsOwner())
        {
            return;
        }

        ZRoutedRpc.instance?.InvokeRoutedRPC("TempestRite_HoardBaneDown", character.m_nview.GetZDO().m_uid,
            character.transform.position);
    }

    private static void RPC_Begun(long sender, ZPackage package)
    {
        if (!IncursionArena.FromServer(sender))
        {
            return;
        }

        List<string> tale = ReadNames(package);
        package.ReadInt();                     // kind
        Vector3 center = package.ReadVector3();
        // Only players at this site are told.
        if (!IncursionArena.Here(center, WeatherKind.HoardBane))
        {
            return;
        }

        PlayerMessages.Warning(string.Format(Constants.Messages.HoardBaneBegins, Together(tale)));
    }

    private static void RPC_News(long sender, ZPackage package)
    {
        if (!IncursionArena.FromServer(sender))
        {
            return;
        }

        // A news kind not listed gives no message; the remaining fields are still read first.
        HoardBaneRush.News news = (HoardBaneRush.News)package.ReadInt();
        string name = package.ReadString();
        package.ReadInt();                     // kind
        package.ReadInt();                     // instance
        Vector3 center = package.ReadVector3();
        int striking = package.ReadInt();
        for (int i = 0; i < striking; i++)
        {
            // Strikes play for a local player within Radius + 50 m, whether or not the site check
            // below passes.
            Vector3 spot = package.ReadVector3();
            if (Near(spot))
            {
                BlessingLightning.Strike(spot);
            }
        }
        // The names come after the strikes in the package, so every strike is read first even when
        // none is shown.
        List<string> tale = ReadNames(package);
        if (!IncursionArena.Here(center, WeatherKind.HoardBane))
        {
            return;
        }
        string message = news switch
        {
            HoardBaneRush.News.EliteFell => string.Format(Constants.Messages.HoardBaneEliteFalls, Name(name)),
            HoardBaneRush.News.ShieldBroke => string.Format(Constants.Messages.HoardBaneShieldBreaks,
                Together(tale)),
            HoardBaneRush.News.BossFell => string.Format(Constants.Messages.HoardBaneBossFalls, Name(name)),
            HoardBaneRush.News.BossReturns => string.Format(Constants.Messages.HoardBaneBossReturns, Name(name)),
            HoardBaneRush.News.RiderLeaps => string.Format(Constants.Messages.HoardBaneRiderLeaps, Name(name)),
            _ => null
        };
        if (message != null)
        {
            PlayerMessages.Warning(message);
        }
    }

    private static void RPC_Ended(long sender, int ending, bool treasure, Vector3 center)
    {
        if (!IncursionArena.FromServer(sender))
        {
            return;
        }

        // The site is cleared on every box, before any message, whether the player is near or far.
        IncursionArena.ClearInside(center, Radius, Constants.Messages.HoardBaneName);
        HoardBaneRush.Ending why = (HoardBaneRush.Ending)ending;
        // Lightning marks only a fight survived without treasure.
        if (why == HoardBaneRush.Ending.Survived && !treasure && Near(center))
        {
            BlessingLightning.Strike(center);
        }

        // Players neither inside nor at the site get the short far notice instead.
        if (!IncursionArena.WasInside(center) && !IncursionArena.Here(center, WeatherKind.HoardBane))
        {
            IncursionArena.TellFar(WeatherKind.HoardBane, why == HoardBaneRush.Ending.Survived);
            return;
        }

        string message = why switch
        {
            HoardBaneRush.Ending.Survived => treasure
                ? Constants.Messages.HoardBaneSurvived
                : Constants.Messages.HoardBaneSurvivedNoReward,
            HoardBaneRush.Ending.Obliterator => Constants.Messages.HoardBaneFailedObliterator,
            HoardBaneRush.Ending.Fallen => Constants.Messages.HoardBaneFailedFallen,
            HoardBaneRush.Ending.TimeUp => Constants.Messages.HoardBaneFailedTime,
                HoardBaneRush.Ending.NoOne => Constants.Messages.HoardBaneNoOne,
                HoardBaneRush.Ending.NoSpawn => Constants.Messages.HoardBaneFailedSpawn,
            _ => Constants.Messages.HoardBaneFailedEnded
        };
        // On any ending but survival, when treasure is set, the chest's return is added to the
        // message.
        PlayerMessages.Warning(why != HoardBaneRush.Ending.Survived && treasure
            ? message + "\n" + Constants.Messages.HoardBaneChestReturned
            : message);
    }

    /// <summary>The server returns this player's chest: into their inventory, or dropped at their feet
    /// if it won't fit.</summary>
    private static void RPC_ChestBack(long sender, string chest)
    {
        if (!IncursionArena.FromServer(sender) || !Player.m_localPlayer || !ObjectDB.instance)
        {
            return;
        }

        GameObject prefab = ObjectDB.instance.GetItemPrefab(chest);
        ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (!drop)
        {
            return;
        }

        Player player = Player.m_localPlayer;
        Inventory inventory = player.GetInventory();
        // If there is no room or the add fails, one chest is dropped a metre above the player's
        // feet.
        if (!inventory.CanAddItem(prefab, 1) || !inventory.AddItem(prefab, 1))
        {
            ItemDrop.DropItem(drop.m_itemData, 1, player.transform.position + Vector3.up, Quaternion.identity);
        }
        PlayerMessages.Warning(Constants.Messages.HoardBaneChestBack);
        Plugin.ModLogger.LogInfo($"Hoard-Bane Rite: {chest} is back with the player who burnt it.");
    }

    private static List<string> ReadNames(ZPackage package)
    {
        int count = package.ReadInt();
        List<string> names = new List<string>();
        for (int i = 0; i < count; i++)
        {
            names.Add(package.ReadString());
        }

        return names;
    }

    private static bool Near(Vector3 point)
    {
        return Player.m_localPlayer &&
               Utils.DistanceXZ(Player.m_localPlayer.transform.position, point) <= Radius + StrikeSeenFrom;
    }

    private static string Together(List<string> prefabs)
    {
        return string.Join(Constants.Messages.HoardBaneAnd,
            prefabs.ConvertAll(Name));
    }

    /// <summary>The creature's localized display name, looked up by prefab name; the prefab name itself
    /// if it names no creature.</summary>
    private static string Name(string prefabName)
    {
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        Character character = prefab ? prefab.GetComponent<Character>() : null;
        string name = character ? character.m_name : prefabName;
        return Localization.instance != null ? Localization.instance.Localize(name) : name;
    }

    /// <summary>A creature's own hover name, localized on this box.</summary>
    private static string Named(Character character)
    {
        return Localization.instance != null
            ? Localization.instance.Localize(character.GetHoverName())
            : character.GetHoverName();
    }

    /// <summary>The creature's part in the fight: one of the roles above, 0 for anything else.</summary>
    internal static readonly int Role = "TempestRite_HoardRole".GetStableHashCode();
    /// <summary>A lair creature still asleep.</summary>
    internal static readonly int Dormant = "TempestRite_HoardDormant".GetStableHashCode();
    private static readonly int Post = "TempestRite_HoardPost".GetStableHashCode();
    private static readonly int PostRadius = "TempestRite_HoardPostRadius".GetStableHashCode();
    private static readonly int Pack = "TempestRite_HoardPack".GetStableHashCode();
    /// <summary>A boss's shield still stands.</summary>
    internal static readonly int Shield = "TempestRite_HoardShield".GetStableHashCode();
    /// <summary>A lair's elite by name.</summary>
    internal static readonly int EliteName = "TempestRite_HoardName".GetStableHashCode();
    /// <summary>A creature's hue, saturation and value shift; its corpse keeps it.</summary>
    private static readonly int EliteTint = "TempestRite_HoardTint".GetStableHashCode();
    /// <summary>A creature's colour multipliers; its corpse keeps them too.</summary>
    private static readonly int EliteColor = "TempestRite_HoardColor".GetStableHashCode();
    /// <summary>An elite's look scale.</summary>
    private static readonly int EliteSize = "TempestRite_HoardSize".GetStableHashCode();
    /// <summary>A corpse's recorded scale.</summary>
    private static readonly int CorpseSize = "TempestRite_HoardCorpseSize".GetStableHashCode();

    /// <summary>Domes over the lairs this box sees still asleep.</summary>
    private static readonly DomeSet Domes = new DomeSet("TempestRite_HoardBaneDomes");
    /// <summary>The lair creatures this box counted resting last pass, to announce one waking.</summary>
    private static readonly HashSet<Character> Sleeping = new();
    /// <summary>
    /// This is cleared at the start of every wake pass.
    /// </summary>
    private static readonly HashSet<int> AwakePacks = new();
    private static readonly int HueId = Shader.PropertyToID("_Hue");
    private static readonly int SaturationId = Shader.PropertyToID("_Saturation");
    private static readonly int ValueId = Shader.PropertyToID("_Value");
    private static readonly int ColorId = Shader.PropertyToID("_Color");
}
