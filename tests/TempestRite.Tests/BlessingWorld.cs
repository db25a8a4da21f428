using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace TempestRite.Tests
{
    /// <summary>
    /// What the blessing tests need of the world: a blessing performed at an obliterator next to
    /// the local player, time passing, another character the game spawns as the local player (to
    /// die, or to load in place of the host's), and the messages shown since a point.
    /// </summary>
    internal static class BlessingWorld
    {
        /// <summary>Performs the rite at an obliterator two metres from the local player, who is blessed.</summary>
        internal static void Bless(Game game, WeatherKind kind)
        {
            RiteWorld.Perform(game, kind, Player.m_localPlayer.transform.position + new Vector3(2f, 0f, 0f));
        }

        /// <summary>Lets so many seconds of play pass, a second a frame.</summary>
        internal static void Pass(float seconds)
        {
            for (float left = seconds; left > 0f; left -= 1f) FrameLoop.Step(Mathf.Min(1f, left));
        }

        /// <summary>
        /// The game spawns a character as the local player (with its tombstone, as the game's
        /// player prefab has), at a place, and a frame runs.
        /// </summary>
        internal static Player Spawn(Game game, Vector3 at, Dictionary<string, string> customData = null)
        {
            GameObject grave = ZNetScene.instance.GetPrefab("Player_tombstone");
            if (!grave) grave = game.Host.Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
            // Built whole before it wakes, as the game's player prefab is.
            var made = new GameObject("Player");
            made.SetActive(false);
            made.transform.position = at;
            made.AddComponent<ZNetView>();
            made.AddComponent<ZSyncTransform>();
            var hand = new GameObject("RightHand");
            hand.transform.SetParent(made.transform, false);
            made.AddComponent<VisEquipment>().m_rightHand = hand.transform;
            Player player = made.AddComponent<Player>();
            made.AddComponent<Skills>();
            made.SetActive(true);
            player.m_tombstone = grave;
            player.SetPlayerID(player.GetPlayerID(), "Spawned");
            if (customData != null) player.m_customData = new Dictionary<string, string>(customData);
            Player.m_localPlayer = player;
            game.Host.Run(1);
            return player;
        }

        /// <summary>The spawned character leaves and the host's player is the local player again.</summary>
        internal static void Despawn(Game game, Player player)
        {
            if (player) ZNetScene.instance.Destroy(player.gameObject);
            Player.m_localPlayer = game.Host.Player;
            game.Host.Run(2);
        }

        /// <summary>An item the player holds in the right hand, worn by use as the game wears it.</summary>
        internal static ItemDrop.ItemData Wield(Game game, Player player, string name, ItemDrop.ItemData.ItemType type, float drain)
        {
            GameObject prefab = RiteWorld.Item(game, name);
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = type;
            shared.m_maxStackSize = 1;
            shared.m_useDurability = true;
            shared.m_useDurabilityDrain = drain;
            player.GetInventory().AddItem(prefab, 1);
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().Last();
            player.EquipItem(item);
            return item;
        }

        /// <summary>The item leaves the player's hand and inventory.</summary>
        internal static void Drop(Player player, ItemDrop.ItemData item)
        {
            player.UnequipItem(item);
            player.GetInventory().RemoveItem(item);
        }

        /// <summary>A creature of the wild at a place, looking at the player.</summary>
        internal static Character Creature(string name, Vector3 at, Player player)
        {
            var made = new GameObject(name, typeof(ZNetView));
            made.transform.SetPositionAndRotation(at, Quaternion.LookRotation(player.transform.position - at));
            Character creature = made.AddComponent<Humanoid>();
            creature.m_faction = Character.Faction.ForestMonsters;
            made.AddComponent<MonsterAI>();
            return creature;
        }

        /// <summary>Ground to stand on (the terrain), its top at the place, a box of a side.</summary>
        internal static GameObject Ground(Vector3 at, float side)
        {
            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            ground.transform.position = at + Vector3.down;
            ground.AddComponent<BoxCollider>().size = new Vector3(side, 2f, side);
            return ground;
        }

        /// <summary>A tamed wolf of the game's wolf prefab at a place.</summary>
        internal static Character Wolf(Game game, Vector3 at)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("Wolf");
            if (!prefab)
            {
                prefab = game.Host.Prefab("Wolf", typeof(ZNetView), typeof(Humanoid), typeof(Tameable));
                prefab.GetComponent<Humanoid>().m_name = "$enemy_wolf";
                prefab.GetComponent<Tameable>().m_commandable = true;
            }
            Character wolf = Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
            wolf.SetTamed(true);
            return wolf;
        }

        /// <summary>The player presses a shortcut for a frame.</summary>
        internal static void Press(Game game, BepInEx.Configuration.KeyboardShortcut shortcut)
        {
            foreach (KeyCode key in shortcut.Modifiers.Append(shortcut.MainKey)) Input.SetKey(key, true);
            game.Host.Run(1);
            foreach (KeyCode key in shortcut.Modifiers.Append(shortcut.MainKey)) Input.SetKey(key, false);
            game.Host.Run(1);
        }

        /// <summary>The name line and the text of the ability slot beside the guardian power, or nulls while it is hidden.</summary>
        internal static (string Name, string Text) Slot(string id)
        {
            Transform slot = Hud.instance.m_gpRoot.parent.Cast<Transform>()
                .FirstOrDefault(child => child.name.EndsWith("|" + id) && child.gameObject.activeSelf);
            return slot
                ? (slot.Find(Hud.instance.m_gpName.name).GetComponent<TMPro.TMP_Text>().text, slot.Find(Hud.instance.m_gpCooldown.name).GetComponent<TMPro.TMP_Text>().text)
                : (null, null);
        }

        /// <summary>Removes the item drops lying within a radius of a place.</summary>
        internal static void Sweep(Vector3 at, float radius)
        {
            foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                if (drop && Vector3.Distance(drop.transform.position, at) < radius) ZNetScene.instance.Destroy(drop.gameObject);
        }

        /// <summary>The number of messages shown so far, to read the ones shown after it.</summary>
        internal static int Mark() => MessageHud.instance.m_messages.Count;

        /// <summary>The texts shown since the mark.</summary>
        internal static List<string> Shown(int mark) =>
            MessageHud.instance.m_messages.Skip(mark).Select(message => message.m_text).ToList();
    }
}
