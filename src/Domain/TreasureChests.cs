using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

// When a rite pays out treasure, the obliterator's owner strikes it down as treasure chests around the
// obliterator. They land on flat ground or on a house's floor, spread around randomly so they don't pile up,
// a moment apart. Each one is a chest the game knows and holds part of one killer's haul. The kind of chest
// depends on the biome of the boss or of the obliterator. A bolt of lightning strikes where each one appears,
// visible to anyone within a fair distance, and a column of light marks it until it's opened. A chest can't
// be taken apart, and it goes once it's empty.
namespace LanleRel.TempestRite.Domain;

internal static class TreasureChests
{
    /// <summary>
    /// Stable hashes, so every client and the server read the same ZDO keys.
    /// </summary>
    internal static readonly int ChestMark = "TempestRite_TreasureChest".GetStableHashCode();
    internal static readonly int OpenedMark = "TempestRite_TreasureChestOpened".GetStableHashCode();
    private static readonly int WidthMark = "TempestRite_TreasureChestWidth".GetStableHashCode();
    private static readonly int HeightMark = "TempestRite_TreasureChestHeight".GetStableHashCode();

    private const int MaxWidth = 8;
    private const int MaxHeight = 4;

    // The first chest shows up this long after the win, each next one Pause later still.
    private const float FirstDelay = 1.5f;
    private const float Pause = 0.8f;

    // Where the chests go, measured from where the obliterator was. The first ring reaches from Near out to
    // Far, with Tries spots tried in each ring, and each next ring reaches Grow further, up to MostFar.
    private const float Near = 2.5f;
    private const float Far = 10f;
    private const int Tries = 120;
    private const float Grow = 5f;
    private const float MostFar = 100f;

    // How a spot is judged: how much further from the obliterator's height the ground may be per metre
    // beyond Far, how far up and down the ground is looked for, how near the obliterator's height level
    // ground must be, how flat level ground or a floor must be, how near terrain must be, how rough terrain
    // may be, and how much room two chests keep between them.
    private const float HeightPerMeter = 0.3f;
    private const float Reach = 6f;
    private const float SameHeight = 0.6f;
    private const float Flat = 0.2f;
    private const float NearHeight = 2.5f;
    private const float Rough = 0.6f;
    private const float Gap = 0.4f;

    // How a spot ranks - the lower the better.
    private const int Level = 0;
    private const int Terrain = 1;
    private const int Floor = 2;
    private const int NoRoom = 3;

    // How far from a strike it's still seen.
    private const float StrikeSeenFrom = 150f;

    // Chest names that are never used for treasure.
    private static readonly string[] NeverUsed = { "wardrobe", "warderobe", "gift", "xmas", "yule", "present" };

    // Where each boss lives - every other killer's haul takes the obliterator's biome.
    private static readonly Dictionary<string, Heightmap.Biome> BossLands = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Eikthyr"] = Heightmap.Biome.Meadows,
        ["gd_king"] = Heightmap.Biome.BlackForest,
        ["Bonemass"] = Heightmap.Biome.Swamp,
        ["Dragon"] = Heightmap.Biome.Mountain,
        ["GoblinKing"] = Heightmap.Biome.Plains,
        ["SeekerQueen"] = Heightmap.Biome.Mistlands,
        ["Fader"] = Heightmap.Biome.AshLands,
    };

    // How big a chest is when its prefab isn't known, and the measured size of each one, cached.
    private static readonly Vector3 DefaultHalf = new(0.8f, 0.5f, 0.6f);
    private static readonly Dictionary<string, Vector3> Halves = new();

    // What a spot is judged against, found once: the ground, anything that may stand in the chest's way,
    // and the terrain's layer.
    private static int _groundMask;
    private static int _roomMask;
    private static int _terrainLayer;

    internal static void Register(ZRoutedRpc rpc)
    {
        rpc.Register<Vector3>("TempestRite_TreasureChest", RPC_Strike);
    }

    // A chest appears somewhere, and every client near it shows the same lightning. Nothing else - the chest
    // itself comes from its own network object.
    private static void RPC_Strike(long sender, Vector3 at)
    {
        // Only the local player's horizontal distance counts. A dedicated server has no local
        // player and shows nothing.
        if (Player.m_localPlayer && Utils.DistanceXZ(Player.m_localPlayer.transform.position, at) <= StrikeSeenFrom)
        {
            BlessingLightning.Strike(at);
        }
    }

    // Each killer's haul is sent to whoever owns the obliterator.
    internal static void Send(ZDO obliterator, string rite, List<(string Killer, List<(string Item, int Amount)> Stacks)> chests)
    {
        var package = new ZPackage();
        package.Write(rite);
        package.Write(chests.Count);

        foreach (var (killer, stacks) in chests)
        {
            package.Write(killer);
            package.Write(stacks.Count);

            foreach (var (item, amount) in stacks)
            {
                package.Write(item);
                package.Write(amount);
            }
        }

        // Routed to the peer that owns the obliterator, which calls Give.
        ZRoutedRpc.instance.InvokeRoutedRPC(obliterator.GetOwner(), obliterator.m_uid, "TempestRite_TreasureChests", package);
    }

    // The obliterator's owner reads each killer's haul, splits it between chests of the kinds for the boss's
    // land or the obliterator's biome, and strikes them down around the obliterator one by one. A haul with
    // no chest kind to go in goes into the obliterator.
    internal static void Give(Incinerator incinerator, long sender, ZPackage package)
    {
        // Only the obliterator's owner places chests, so each haul comes down once.
        if (!incinerator || !incinerator.m_nview || !incinerator.m_nview.IsOwner() ||
            !ObjectDB.instance || !ZNetScene.instance) return;
        // Only a haul sent by the server or by this peer itself is taken.
        if (ZRoutedRpc.instance == null ||
            (sender != ZRoutedRpc.instance.GetServerPeerID() && sender != ZRoutedRpc.instance.m_id)) return;

        var rite = package.ReadString();
        var kills = new List<(string Killer, List<(string Item, int Amount)> Stacks)>();

        var chestCount = package.ReadInt();

        for (var c = 0; c < chestCount; c++)
        {
            var killer = package.ReadString();
            var stacks = new List<(string Item, int Amount)>();
            var stackCount = package.ReadInt();

            for (var s = 0; s < stackCount; s++)
            {
                var item = package.ReadString();
                var amount = package.ReadInt();

                // Zero and negative amounts are skipped.
                if (amount <= 0) continue;

                var prefab = ObjectDB.instance.GetItemPrefab(item);

                if (!prefab || !prefab.GetComponent<ItemDrop>())
                {
                    Plugin.ModLogger.LogWarning($"{rite}: treasure \"{item}\" is not an item the game knows. Check its treasure settings.");
                    continue;
                }

                RagnarokLoot.Add(stacks, prefab.name, amount); // several donated stacks of one item are one stack to the game
            }

            // A killer left with no known items gets no chest.
            if (stacks.Count > 0) kills.Add((killer, stacks));
        }

        // Each haul's chests are of the kinds for the boss's land, or for the obliterator's biome.
        var at = incinerator.transform;
        // Meadows when there is no world generator to ask.
        var biome = WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at.position) : Heightmap.Biome.Meadows;
        var kinds = Kinds();
        var chests = new List<(GameObject Prefab, List<(string Item, int Amount)> Stacks)>();

        foreach (var (killer, stacks) in kills)
        {
            // Boss names match ignoring case. Any other killer takes the obliterator's biome.
            var forHere = ChestsFor(kinds, BossLands.TryGetValue(killer, out var bossLand) ? bossLand : biome);

            if (forHere.Count == 0)
            {
                foreach (var (item, amount) in stacks) CrimsonArena.PutIn(incinerator, ObjectDB.instance.GetItemPrefab(item), amount);
                continue;
            }

            var pieces = RagnarokLoot.Split(stacks, 32, StackSize, UnityEngine.Random.Range, 2, 5);

            // The first chest takes the first kind, the rest take the others in shuffled order.
            var others = new List<GameObject>();

            for (var i = 0; i < pieces.Count; i++)
            {
                // With a single kind, every chest is that kind.
                if (i == 0 || forHere.Count == 1)
                {
                    chests.Add((forHere[0], pieces[i]));
                    continue;
                }

                // Every kind after the first is used once, in shuffled order, before any is used
                // again. The list is refilled and reshuffled when it runs out.
                if (others.Count == 0)
                {
                    others.AddRange(forHere.GetRange(1, forHere.Count - 1));

                    // Fisher-Yates shuffle. k + 1 is needed because Random.Range with ints
                    // excludes its upper bound.
                    for (var k = others.Count - 1; k > 0; k--)
                    {
                        var j = UnityEngine.Random.Range(0, k + 1);
                        (others[k], others[j]) = (others[j], others[k]);
                    }
                }

                chests.Add((others[0], pieces[i]));
                others.RemoveAt(0);
            }
        }

        // Nothing to place.
        if (chests.Count == 0) return;

        Plugin.ModLogger.LogInfo($"{rite}: {chests.Count} treasure chests around the obliterator.");

        // This runs on the scene rather than on the obliterator, so the strikes carry on if the
        // obliterator goes. Its haul is then dropped on the ground instead.
        ZNetScene.instance.StartCoroutine(StrikeDown(incinerator, rite, at.position, chests));
    }

    private static System.Collections.IEnumerator StrikeDown(Incinerator incinerator, string rite,
        Vector3 center, List<(GameObject Prefab, List<(string Item, int Amount)> Stacks)> chests)
    {
        yield return new WaitForSeconds(FirstDelay);

        var placed = new List<(Vector3 Position, float Reach)>();

        for (var i = 0; i < chests.Count; i++)
        {
            // Waits sit outside the try, because C# allows no yield return inside a try that has a
            // catch. A failed chest is logged and the rest still come down.
            if (i > 0) yield return new WaitForSeconds(Pause);

            var whereItLands = center;

            try
            {
                if (FindSpot(center, chests[i].Prefab, placed, out var spot, out var turn, out var reach) &&
                    Spawn(rite, chests[i].Prefab, spot, turn, chests[i].Stacks))
                {
                    whereItLands = spot;
                    // Kept so later chests keep their distance from this one.
                    placed.Add((spot, reach));
                }
                else
                {
                    InObliterator(incinerator, center, chests[i].Stacks);
                }

                // Everyone near sees the strike - at the obliterator when no chest could be made
                ZRoutedRpc.instance?.InvokeRoutedRPC(0L, "TempestRite_TreasureChest", whereItLands);
            }
            catch (Exception e)
            {
                Plugin.ModLogger.LogError($"{rite} treasure chest failed: {e}");
            }
        }
    }

    // One chest is made and put on the spot with its share of the haul in it.
    private static bool Spawn(string rite, GameObject prefab, Vector3 at, Quaternion turn,
        List<(string Item, int Amount)> stacks)
    {
        var chest = UnityEngine.Object.Instantiate(prefab, at, turn);
        var nview = chest.GetComponent<ZNetView>();
        var box = chest.GetComponentInChildren<Container>();

        if (!nview || !nview.IsValid() || !box || box.GetInventory() == null)
        {
            Plugin.ModLogger.LogWarning($"{rite}: treasure chest \"{prefab.name}\" couldn't be made.");

            // A valid network object is destroyed through its view, so it goes on every client.
            // Otherwise only the local object is destroyed.
            if (nview && nview.IsValid()) nview.Destroy(); else UnityEngine.Object.Destroy(chest);
            return false;
        }

        // The chest opens as wide as the haul needs it. Recorded before anything is put in the box, so
        // every client sees the final shape.
        var width = Mathf.Clamp(Math.Max(box.m_width, stacks.Count), 1, MaxWidth);
        // Rounded-up division, so every stack has a slot. For example, 11 stacks in a 5×2 box give
        // width max(5, 11) = 11, clamped to 8, and height max(2, (11 + 7) / 8) = 2.
        var height = Mathf.Clamp(Math.Max(box.m_height, (stacks.Count + width - 1) / width), 1, MaxHeight);

        // The size is written before Mark, because Mark reads it back from the ZDO.
        nview.GetZDO().Set(ChestMark, true);
        nview.GetZDO().Set(WidthMark, width);
        nview.GetZDO().Set(HeightMark, height);
        Mark(chest);

        // This chest's share of the haul goes in it.
        var inventory = box.GetInventory();
        // Emptied first, so the chest holds nothing but its share.
        inventory.RemoveAll();

        foreach (var (item, amount) in stacks)
        {
            var itemPrefab = ObjectDB.instance.GetItemPrefab(item);

            // Whatever doesn't fit is dropped at the chest rather than lost.
            if (!inventory.AddItem(itemPrefab, amount))
                ItemDrop.DropItem(itemPrefab.GetComponent<ItemDrop>().m_itemData, amount, at + Vector3.up * FirstDelay, Quaternion.identity);
        }

        Plugin.ModLogger.LogInfo($"{rite}: {prefab.name} struck down at ({at.x:0}, {at.z:0}) with " +
                                 string.Join(", ", stacks.ConvertAll(s => $"{s.Amount} {s.Item}")) + ".");

        return true;
    }

    // A haul that no chest could take goes into the obliterator, or drops where it stood.
    private static void InObliterator(Incinerator incinerator, Vector3 center, List<(string Item, int Amount)> stacks)
    {
        foreach (var (item, amount) in stacks)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(item);

            if (incinerator) CrimsonArena.PutIn(incinerator, prefab, amount);
            else ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, amount, center + Vector3.up * FirstDelay, Quaternion.identity);
        }
    }

    // Every treasure chest is sized to its haul, melts away once empty, is marked by a column of light, and
    // can't be taken apart for materials.
    internal static void Mark(GameObject chest)
    {
        var nview = chest.GetComponent<ZNetView>();
        var zdo = nview ? nview.GetZDO() : null;
        // With no size recorded, both are 0, and the box keeps its own size. It still empties away
        // and gets the beam.
        var width = zdo?.GetInt(WidthMark) ?? 0;
        var height = zdo?.GetInt(HeightMark) ?? 0;

        foreach (var box in chest.GetComponentsInChildren<Container>())
        {
            box.m_autoDestroyEmpty = true; // once everything's taken from it, it goes

            if (width <= 0 || height <= 0) continue;

            box.m_width = width;
            box.m_height = height;

            var inventory = box.GetInventory();

            if (inventory != null)
            {
                inventory.m_width = width;
                inventory.m_height = height;
            }
        }

        // Checked first, so a chest marked twice doesn't get a second beam.
        if (!chest.GetComponent<ChestBeam>()) chest.AddComponent<ChestBeam>();

        // It can't be taken apart.
        var piece = chest.GetComponent<Piece>();

        if (!piece) return;

        piece.m_canBeRemoved = false;
        // Empty requirements, so destroying the piece gives back no materials.
        piece.m_resources = Array.Empty<Piece.Requirement>(); // and when it goes, nothing comes back out
    }

    // Whether this is one of the treasure chests.
    internal static bool IsChest(ZNetView nview)
    {
        return nview && nview.IsValid() && nview.GetZDO().GetBool(ChestMark);
    }

    internal static void Opened(ZNetView nview)
    {
        // An already opened chest is left alone, so opening it again doesn't claim ownership each
        // time.
        if (!IsChest(nview) || nview.GetZDO().GetBool(OpenedMark)) return;

        if (!nview.IsOwner()) nview.ClaimOwnership(); // only the owner writes its data

        nview.GetZDO().Set(OpenedMark, true);
    }

    // The chest kinds for each biome, from the settings - biome:name/name, separated by commas. Names that
    // aren't biomes, chests the game doesn't know, and chests never used for treasure are left out with a note.
    private static Dictionary<Heightmap.Biome, List<GameObject>> Kinds()
    {
        var kinds = new Dictionary<Heightmap.Biome, List<GameObject>>();

        // Entries look like "Swamp:a/b". An entry without exactly one colon is skipped without a
        // note. A biome named twice keeps its last entry.
        foreach (var entry in PluginConfig.RagnarokChests.Value.Split(','))
        {
            var pair = entry.Split(':');

            if (pair.Length != 2) continue;

            var biome = pair[0].Trim();

            if (!Enum.TryParse(biome, true, out Heightmap.Biome land))
            {
                Plugin.ModLogger.LogWarning($"Treasure chests: \"{biome}\" is not a biome. Check the Treasure Chests setting.");
                continue;
            }

            var boxes = new List<GameObject>();

            foreach (var word in pair[1].Split('/'))
            {
                var name = word.Trim();

                if (name.Length == 0) continue;

                // This is a substring match that ignores case, so any name containing one of these
                // words is left out.
                if (Array.Exists(NeverUsed, w => name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    Plugin.ModLogger.LogWarning($"Treasure chests: \"{name}\" is never used as a treasure chest.");
                    continue;
                }

                var prefab = ZNetScene.instance.GetPrefab(name);

                // A chest needs a container and a network object, because Spawn and Mark rely on
                // both.
                if (!prefab || !prefab.GetComponentInChildren<Container>() || !prefab.GetComponent<ZNetView>())
                {
                    Plugin.ModLogger.LogWarning($"Treasure chests: \"{name}\" is not a chest the game knows. Check the Treasure Chests setting.");
                    continue;
                }

                boxes.Add(prefab);
            }

            // A biome with no usable names isn't recorded, so ChestsFor falls back for it.
            if (boxes.Count > 0) kinds[land] = boxes;
        }

        return kinds;
    }

    // The chest kinds for a biome - the Meadows' ones when it has none, and failing that any at all.
    private static List<GameObject> ChestsFor(Dictionary<Heightmap.Biome, List<GameObject>> kinds, Heightmap.Biome biome)
    {
        if (kinds.TryGetValue(biome, out var boxes)) return boxes;
        if (kinds.TryGetValue(Heightmap.Biome.Meadows, out boxes)) return boxes;

        // This takes whichever biome's list the dictionary yields first.
        foreach (var others in kinds.Values) return others;

        // An empty list sends the haul into the obliterator.
        return new List<GameObject>();
    }

    private static int StackSize(string item)
    {
        var prefab = ObjectDB.instance.GetItemPrefab(item);
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;

        // Never less than 1, and an item the game doesn't know counts as 1.
        return drop ? Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize) : 1;
    }

    // A spot for a chest, clear of the ones already placed. Each ring out from the obliterator is tried in
    // turn, and a random one of its best-ranked spots is taken - or, failing all of them, one just beside
    // the obliterator.
    private static bool FindSpot(Vector3 center, GameObject prefab, List<(Vector3 Position, float Reach)> placed,
        out Vector3 spot, out Quaternion turn, out float reach)
    {
        Masks();

        var half = HalfSize(prefab);
        // The chest's horizontal half-diagonal. With the default half-size 0.8 × 0.6 it is 1.0, so
        // two such chests stay at least 1.0 + 1.0 + 0.4 = 2.4 m apart.
        var own = reach = new Vector2(half.x, half.z).magnitude;
        // This turn is only kept for the spot beside the obliterator. A spot from a ring takes its
        // own yaw.
        turn = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);

        var near = Near;

        // The rings end at 10, 15, … 100 m, which makes 19 rings of Tries spots each at most.
        for (var distance = Far; distance <= MostFar; distance += Grow)
        {
            // Outer rings accept ground further from the obliterator's height. At 25 m the
            // allowance is (25 − 10) × 0.3 = 4.5 m, and at 100 m it is 27 m.
            var allowance = (distance - Far) * HeightPerMeter;
            var wanted = NoRoom;
            var best = new List<(Vector3 Where, Quaternion Turn)>();

            for (var attempt = 0; attempt < Tries; attempt++)
            {
                var angle = UnityEngine.Random.value * 360f;
                // The squared distance is drawn between near² and distance², so the spots fall
                // evenly over the ring's area. For the first ring that is 6.25 to 100, giving 2.5
                // m to 10 m.
                var amount = Mathf.Sqrt(UnityEngine.Random.Range(near * near, distance * distance)); // spread evenly by area, not by distance
                var at = center + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * amount;

                if (placed.Exists(other => Utils.DistanceXZ(other.Position, at) < other.Reach + own + Gap)) continue;

                var yaw = Quaternion.Euler(0f, UnityEngine.Random.value * 360f, 0f);
                var rank = Rank(at, center.y, half, yaw, allowance, out var ground);

                // Only spots as good as the best found so far in this ring are kept. A better rank
                // drops the ones already kept.
                if (rank >= NoRoom || rank > wanted) continue;

                if (rank < wanted)
                {
                    wanted = rank;
                    best.Clear();
                }

                best.Add((ground, yaw));
            }

            if (best.Count > 0)
            {
                (spot, turn) = best[UnityEngine.Random.Range(0, best.Count)];
                return true;
            }

            // The next ring starts where this one ended, so no ground is tried twice.
            near = distance; // no good ground in this ring - look further out
        }

        // Nowhere suitable - just beside the obliterator, on whatever ground is under it.
        spot = center + turn * Vector3.forward * Near;

        // The fallback looks 6 m up and down. With no ground there, the chest goes at the
        // obliterator's height.
        if (Physics.Raycast(spot + Vector3.up * 6f, Vector3.down, out var below, 12f,
                _groundMask, QueryTriggerInteraction.Ignore))
        {
            spot = below.point;
        }

        return true;
    }

    // The best rank of any ground straight under a spot, and where that ground is - of equal ranks, the one
    // nearest the obliterator's height.
    private static int Rank(Vector3 at, float height, Vector3 half, Quaternion yaw, float allowance, out Vector3 ground)
    {
        ground = at;

        var rank = NoRoom;
        var span = Reach + allowance;

        // The ray starts span above the obliterator's height and runs 2 × span, so it sees every
        // surface within ±span of that height. In the first ring that is ±6 m. RaycastAll returns
        // every surface, so a house floor above terrain is also judged.
        foreach (var hit in Physics.RaycastAll(new Vector3(at.x, height + span, at.z), Vector3.down, span * 2f,
                     _groundMask, QueryTriggerInteraction.Ignore))
        {
            var hitRank = RankHit(hit, height, half, yaw, allowance);

            // Of equal ranks, the surface nearer the obliterator's height wins. A NoRoom hit never
            // replaces ground, so ground stays at the spot unless some hit ranks better.
            if (hitRank < rank ||
                hitRank == rank && hitRank < NoRoom && Mathf.Abs(hit.point.y - height) < Mathf.Abs(ground.y - height))
            {
                rank = hitRank;
                ground = hit.point;
            }
        }

        return rank;
    }

    // How good one piece of ground is: flat and at the obliterator's height, then terrain near that height,
    // then a flat floor at any height - as long as it's above water, under all four corners of the chest,
    // and nothing stands where the chest would be.
    private static int RankHit(RaycastHit hit, float height, Vector3 half, Quaternion yaw, float allowance)
    {
        // Ground tilted more than about 45° from level is never used.
        if (hit.normal.y < 0.7f) return NoRoom;
        if (ZoneSystem.instance && hit.point.y < ZoneSystem.instance.m_waterLevel) return NoRoom;

        // Terrain is known by its layer, or by a Heightmap among its parents.
        var terrain = hit.collider.gameObject.layer == _terrainLayer || hit.collider.GetComponentInParent<Heightmap>();

        if (!terrain && !IsFloor(hit.collider)) return NoRoom;

        var lowest = hit.point.y;
        var highest = hit.point.y;

        for (var corner = 0; corner < 4; corner++)
        {
            // The corners go (−x,−z), (+x,−z), (−x,+z), (+x,+z), turned by the same yaw the chest
            // will have.
            var offset = yaw * new Vector3(corner % 2 == 0 ? -half.x : half.x, 0f, corner < 2 ? -half.z : half.z);

            // The ray runs from 1 m above each corner down 2 m. A corner with no ground within ±1
            // m of the hit rules the spot out, for example at a ledge.
            if (!Physics.Raycast(hit.point + offset + Vector3.up, Vector3.down, out var below, 2f,
                    _groundMask, QueryTriggerInteraction.Ignore)) return NoRoom;

            lowest = Mathf.Min(lowest, below.point.y);
            highest = Mathf.Max(highest, below.point.y);
        }

        var unevenness = highest - lowest;
        var off = Mathf.Abs(hit.point.y - height);

        // Level needs flat ground within 0.6 m of the obliterator's height. Terrain allows rougher
        // ground further off. A floor must be flat, but may be at any height the ray reaches.
        var rank = unevenness <= Flat && off <= SameHeight ? Level
            : terrain && unevenness <= Rough && off <= NearHeight + allowance ? Terrain
            : !terrain && unevenness <= Flat ? Floor
            : NoRoom;

        if (rank == NoRoom) return NoRoom;

        // The box is checked from 5 cm above the highest corner, so the ground itself isn't
        // counted as being in the way. It is 10 cm wider on each side to keep a little room.
        var middle = new Vector3(hit.point.x, highest + 0.05f + half.y, hit.point.z);
        var extents = new Vector3(half.x + 0.1f, half.y, half.z + 0.1f);

        return Physics.CheckBox(middle, extents, yaw, _roomMask, QueryTriggerInteraction.Ignore) ? NoRoom : rank;
    }

    // A built floor - a piece named as one that isn't itself a chest.
    private static bool IsFloor(Collider collider)
    {
        var piece = collider.GetComponentInParent<Piece>();

        return piece && !piece.GetComponentInChildren<Container>() &&
               Utils.GetPrefabName(piece.gameObject).IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // Half the size of a chest, from its meshes, kept within sensible bounds.
    private static Vector3 HalfSize(GameObject prefab)
    {
        // Cached by prefab name, so each chest kind is measured once.
        if (Halves.TryGetValue(prefab.name, out var half)) return half;

        // Measured in the prefab's own space, so where the prefab sits in the world doesn't
        // matter.
        var toPrefab = prefab.transform.worldToLocalMatrix;
        var found = false;
        var bounds = default(Bounds);

        foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!filter.sharedMesh) continue;

            var mesh = filter.sharedMesh.bounds;
            var toLocal = toPrefab * filter.transform.localToWorldMatrix;

            for (var corner = 0; corner < 8; corner++)
            {
                var point = toLocal.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));

                // The first corner starts the bounds, so the prefab's origin isn't counted unless
                // a mesh reaches it.
                if (!found) bounds = new Bounds(point, Vector3.zero);
                else bounds.Encapsulate(point);

                found = true;
            }
        }

        // Odd or huge meshes are kept to between 0.3 m and 1.5 m across the ground, and 0.2 m to 1
        // m high.
        half = found
            ? new Vector3(Mathf.Clamp(bounds.extents.x, 0.3f, 1.5f), Mathf.Clamp(bounds.extents.y, 0.2f, 1f),
                Mathf.Clamp(bounds.extents.z, 0.3f, 1.5f))
            : DefaultHalf;

        Halves[prefab.name] = half;

        return half;
    }

    private static void Masks()
    {
        // A zero mask means the layers haven't been looked up yet.
        if (_groundMask != 0) return;

        _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        _roomMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "character", "character_net", "item");
        _terrainLayer = LayerMask.NameToLayer("terrain");
    }
}

// A column of light over a treasure chest until it's opened, on every client that shows one.
internal sealed class ChestBeam : MonoBehaviour
{
    // The beam's core and halo colours, its size, and how often the chest is checked.
    private static readonly Color Core = new(1f, 0.95f, 0.7f);
    private static readonly Color Halo = new(1f, 0.7f, 0.2f);
    private const float Height = 40f;
    private const float Width = 0.9f;
    private const float CheckEvery = 0.5f;

    private ZNetView _nview;
    private LightBeam _beam;
    private float _nextCheck;

    private void Start()
    {
        _nview = GetComponent<ZNetView>();

        // Lit for whoever is playing; a dedicated server has nobody standing at it.
        if (ZNet.instance && ZNet.instance.IsDedicated()) Destroy(this);
    }

    private void Update()
    {
        // The opened flag is checked twice a second, while the beam turns to face the view every
        // frame.
        if (Time.time >= _nextCheck)
        {
            _nextCheck = Time.time + CheckEvery;

            if (!_nview || !_nview.IsValid() || _nview.GetZDO().GetBool(TreasureChests.OpenedMark))
            {
                Destroy(this); // the chest's been opened, or is gone

                return;
            }

            // A beam that has gone away while the chest is still unopened is made again.
            if (_beam == null || !_beam.Alive)
                _beam = LightBeam.Make("TempestRite_ChestBeam", transform.position, Height, Width, Core, Halo);
        }

        _beam?.Face();
    }

    private void OnDestroy()
    {
        _beam?.Destroy();
        _beam = null;
    }
}
