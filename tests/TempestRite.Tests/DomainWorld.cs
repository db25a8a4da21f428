using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using LanleRel.TempestRite.Settings;
using TMPro;
using UnityEngine;
using Xunit;

namespace TempestRite.Tests
{
    /// <summary>
    /// The world a domain rite works in: the game's objects placed inside and outside its circle,
    /// the player walking and pressing keys, and everything put back afterwards.
    /// </summary>
    internal static class DomainWorld
    {
        private static readonly List<GameObject> Placed = new List<GameObject>();

        /// <summary>The scene's prefab of that name; one the host's scene lacks is added with these components.</summary>
        internal static GameObject Prefab(Game game, string name, params System.Type[] components) =>
            ZNetScene.instance.GetPrefab(name) ?? game.Host.Prefab(name, components);

        /// <summary>An object of one of the scene's prefabs, placed as the game places it.</summary>
        internal static T Place<T>(string prefab, Vector3 at) where T : Component
        {
            GameObject made = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            Placed.Add(made);
            return made.GetComponent<T>();
        }

        /// <summary>The player puts a mead base in a fermenter, which starts fermenting it.</summary>
        internal static void Fill(Game game, Fermenter fermenter, string item)
        {
            game.Host.Player.GetInventory().AddItem(RiteWorld.Item(game, item), 1);
            Assert.True(fermenter.UseItem(game.Host.Player, game.Host.Player.GetInventory().GetAllItems().Last()));
        }

        /// <summary>A blow of so much blunt damage.</summary>
        internal static HitData Blow(float damage)
        {
            var hit = new HitData();
            hit.m_damage.m_blunt = damage;
            return hit;
        }

        /// <summary>One of the item, dropped at a place from the player's inventory.</summary>
        internal static ItemDrop Drop(Game game, string item, Vector3 at)
        {
            Inventory bag = game.Host.Player.GetInventory();
            bag.AddItem(RiteWorld.Item(game, item), 1);
            ItemDrop.ItemData held = bag.GetAllItems().Last();
            bag.RemoveItem(held, 1);
            ItemDrop drop = ItemDrop.DropItem(held, 1, at, Quaternion.identity);
            Placed.Add(drop.gameObject);
            return drop;
        }

        /// <summary>A boar, a forest creature that senses only what is close.</summary>
        internal static void Creature(Game game)
        {
            GameObject boar = Prefab(game, "Boar", typeof(ZNetView), typeof(Character), typeof(MonsterAI));
            boar.GetComponent<Character>().m_faction = Character.Faction.ForestMonsters;
            boar.GetComponent<MonsterAI>().m_viewRange = boar.GetComponent<MonsterAI>().m_hearRange = 5f;
        }

        /// <summary>So many tamed animals of a prefab, side by side.</summary>
        internal static List<Character> Herd(string prefab, Vector3 at, int count)
        {
            var herd = new List<Character>();
            for (int i = 0; i < count; i++)
            {
                Character animal = Place<Character>(prefab, at + new Vector3(i, 0f, 0f));
                animal.SetTamed(true);
                herd.Add(animal);
            }
            return herd;
        }

        /// <summary>Whether the creature's name plate shows the icon of that name.</summary>
        internal static bool Icon(Character creature, string icon) =>
            EnemyHud.instance.m_huds.TryGetValue(creature, out EnemyHud.HudData hud)
            && hud.m_gui.GetComponentsInChildren<Transform>().Any(part => part.name == icon);

        /// <summary>An oven that burns its own fuel and cooks raw meat in 3 s; what stays in burns to coal.</summary>
        internal static void Oven(Game game)
        {
            CookingStation oven = Prefab(game, "piece_oven", typeof(ZNetView), typeof(Piece), typeof(CookingStation)).GetComponent<CookingStation>();
            if (oven.m_slots.Length > 0) return;
            oven.m_requireFire = false;
            oven.m_useFuel = true;
            oven.m_overCookedItem = RiteWorld.Item(game, "Coal").GetComponent<ItemDrop>();
            oven.m_conversion.Add(new CookingStation.ItemConversion
            {
                m_from = RiteWorld.Item(game, "RawMeat").GetComponent<ItemDrop>(),
                m_to = RiteWorld.Item(game, "CookedMeat").GetComponent<ItemDrop>(),
                m_cookTime = 3f,
            });
            var slot = new GameObject("slot0");
            slot.transform.SetParent(oven.transform);
            oven.m_slots = new[] { slot.transform };
        }

        /// <summary>The oven is fuelled and the player puts the item on it.</summary>
        internal static void Cook(Game game, CookingStation oven, string item)
        {
            oven.m_nview.GetZDO().Set("fuel", (float)oven.m_maxFuel);
            oven.SetSlot(0, item, 0f, CookingStation.Status.NotDone, false);
        }

        /// <summary>The resting the player gets by a fire under a roof.</summary>
        internal static StatusEffect Resting()
        {
            var resting = ScriptableObject.CreateInstance<SE_Cozy>();
            resting.name = "Resting";
            return resting;
        }

        /// <summary>The player walks to a place, a few metres a frame.</summary>
        internal static void Walk(Game game, Vector3 to)
        {
            Transform player = game.Host.Player.transform;
            Vector3 from = player.position;
            int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / 5f);
            for (int step = 1; step <= steps; step++)
            {
                player.position = Vector3.Lerp(from, to, (float)step / steps);
                game.Host.Run(1);
            }
        }

        /// <summary>The player presses the domain border's shortcut for a frame.</summary>
        internal static void PressBorderShortcut(Game game)
        {
            KeyboardShortcut shortcut = PluginConfig.DomainBorderShortcut.Value;
            foreach (KeyCode key in shortcut.Modifiers.Append(shortcut.MainKey)) Input.SetKey(key, true);
            game.Host.Run(1);
            foreach (KeyCode key in shortcut.Modifiers.Append(shortcut.MainKey)) Input.SetKey(key, false);
            game.Host.Run(1);
        }

        /// <summary>The text under an ability slot beside the guardian power, or null while it is not shown.</summary>
        internal static string SlotText(string id)
        {
            Transform slot = Hud.instance.m_gpRoot.parent.Cast<Transform>()
                .FirstOrDefault(child => child.name.EndsWith("|" + id) && child.gameObject.activeSelf);
            return slot ? slot.Find(Hud.instance.m_gpCooldown.name).GetComponent<TMP_Text>().text : null;
        }

        /// <summary>The last message shown to the player.</summary>
        internal static string LastMessage() => MessageHud.instance.m_messages.LastOrDefault().m_text;

        /// <summary>Ends every rite, removes what was placed and walks the player back to the start.</summary>
        internal static void Clear(Game game)
        {
            Walk(game, Vector3.zero);
            RiteWorld.EndAll(game);
            foreach (GameObject made in Placed)
                if (made) ZNetScene.instance.Destroy(made);
            Placed.Clear();
            game.Host.Run(1);
        }
    }
}
