using System.Linq;
using BepInEx.Configuration;
using LanleRel.TempestRite.Domain;
using UnityEngine;

namespace TempestRite.Tests
{
    /// <summary>
    /// The world the kinship rites need: a player with a used guardian power, worn gear and half-eaten
    /// food, another player's game joined to this one, and the keys the local player presses.
    /// </summary>
    internal static class KinshipWorld
    {
        /// <summary>Another player's game, joined and validated as the game lets a client in.</summary>
        internal static RemoteGame OtherPlayer()
        {
            var other = new RemoteGame("kinship-" + System.Guid.NewGuid().ToString("N"), remoteIsServer: false);
            other.SendVersion("1.0.2");
            other.SendPeerInfo();
            return other;
        }

        /// <summary>
        /// The other player sounds the Rally-Horn at an obliterator: their game asks the server, and, as
        /// the call reaches the caller's own game too, signs it off there.
        /// </summary>
        internal static void Call(Game game, RemoteGame caller, Vector3 at)
        {
            caller.SendRouted("TempestRite_Request", RiteWorld.Request(at, WeatherKind.RallyHorn));
            caller.SendRouted("TempestRite_RallyDone", true);
            game.Host.Run(5);
        }

        /// <summary>The local player presses a shortcut's key for a frame.</summary>
        internal static void Press(Game game, KeyboardShortcut shortcut)
        {
            Input.SetKey(shortcut.MainKey, true);
            game.Host.Run(1);
            Input.SetKey(shortcut.MainKey, false);
            game.Host.Run(1);
        }

        /// <summary>
        /// The player has used their guardian power, wears a worn sword and has eaten meat a while ago;
        /// returns the sword.
        /// </summary>
        internal static ItemDrop.ItemData Ready(Game game)
        {
            Player me = game.Host.Player;
            me.m_guardianSE = ScriptableObject.CreateInstance<StatusEffect>();
            me.m_guardianSE.name = "GP_Eikthyr";
            me.m_guardianPowerCooldown = 1200f;

            GameObject sword = RiteWorld.Item(game, "SwordIron");
            sword.GetComponent<ItemDrop>().m_itemData.m_shared.m_useDurability = true;
            me.GetInventory().AddItem(sword, 1);
            ItemDrop.ItemData worn = me.GetInventory().GetAllItems().Last();
            me.EquipItem(worn);
            worn.m_durability = 10f;

            ItemDrop.ItemData meat = RiteWorld.Item(game, "CookedMeat").GetComponent<ItemDrop>().m_itemData;
            meat.m_shared.m_food = 30f;
            meat.m_shared.m_foodBurnTime = 20f;
            me.EatFood(meat);
            game.Host.Run(300);
            return worn;
        }

        /// <summary>
        /// Runs the frames, with the player's controls fed as the game feeds them, until the player is
        /// no longer held; then puts the player back as they were: no power, sword or meat, not
        /// emoting, at full health, where they stood.
        /// </summary>
        internal static void Restore(Game game, ItemDrop.ItemData sword, Vector3 at)
        {
            Player me = game.Host.Player;
            for (int i = 0; i < 60; i++)
            {
                me.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, true, false);
                if (me.m_autoRun) break;
                game.Host.Run(60);
            }
            me.m_autoRun = false;
            me.StopEmote();
            me.m_guardianSE = null;
            me.m_guardianPowerCooldown = 0f;
            if (sword != null)
            {
                me.UnequipItem(sword);
                me.GetInventory().RemoveItem(sword);
            }
            me.GetFoods().RemoveAll(food => food.m_name == "$item_cookedmeat");
            me.SetHealth(me.GetMaxHealth());
            me.transform.position = at;
        }
    }
}
