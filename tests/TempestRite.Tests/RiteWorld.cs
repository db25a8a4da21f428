using System.Collections.Generic;
using System.Linq;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Domain.Networking;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace TempestRite.Tests
{
    /// <summary>
    /// The world a rite needs: the game's items in ObjectDB, obliterators (the game's incinerator
    /// piece), and a rite performed at one as a player does it.
    /// </summary>
    internal static class RiteWorld
    {
        private static readonly List<GameObject> Built = new List<GameObject>();

        /// <summary>The item prefab of that name, added to ObjectDB and ZNetScene as the game holds it.</summary>
        internal static GameObject Item(Game game, string name)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab) return prefab;
            prefab = game.Host.Prefab(name, typeof(ZNetView), typeof(ItemDrop));
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_maxStackSize = 100;
            ObjectDB.instance.m_items.Add(prefab);
            return prefab;
        }

        /// <summary>A rite's key items as its Key Item setting names them.</summary>
        internal static string[] Keys(WeatherKind kind) =>
            (PluginConfig.For(kind)?.KeyItem.Value ?? "").Split(',').Select(name => name.Trim()).Where(name => name.Length > 0).ToArray();

        /// <summary>Every rite's configured key items, so the game knows them all from the start.</summary>
        private static void Items(Game game)
        {
            foreach (WeatherKind kind in WeatherKinds.All)
                foreach (string name in Keys(kind))
                    Item(game, name);
        }

        /// <summary>The game's incinerator prefab, as the host's ZNetScene holds it.</summary>
        internal static GameObject Prefab(Game game)
        {
            Items(game);
            return ZNetScene.instance.GetPrefab("incinerator");
        }

        /// <summary>An obliterator standing at a place, built from the game's incinerator prefab.</summary>
        internal static Incinerator Obliterator(Game game, Vector3 at)
        {
            GameObject made = Object.Instantiate(Prefab(game), at, Quaternion.identity);
            Built.Add(made);
            return made.GetComponent<Incinerator>();
        }

        /// <summary>The player builds an obliterator at a place.</summary>
        internal static Incinerator Build(Game game, Vector3 at)
        {
            game.Host.Player.PlacePiece(Prefab(game).GetComponent<Piece>(), at, Quaternion.identity);
            Incinerator made = ZNetScene.instance.m_instances.Values
                .Select(view => view ? view.GetComponent<Incinerator>() : null)
                .First(incinerator => incinerator && incinerator.transform.position == at && !Built.Contains(incinerator.gameObject));
            Built.Add(made.gameObject);
            return made;
        }

        /// <summary>
        /// Performs a rite at the obliterator standing at a place (built there if none stands): the
        /// player switches it on if it is off, puts the rite's key items in and pulls the lever, and
        /// the frames run until the answers have come back.
        /// </summary>
        internal static Incinerator Perform(Game game, WeatherKind kind, Vector3 at)
        {
            Incinerator obliterator = At(at) ?? Obliterator(game, at);
            if (!ObliteratorSwitch.IsOn(obliterator)) ObliteratorSwitch.Toggle(obliterator.m_container);
            Put(game, kind, obliterator, ObliteratorKeys.Amount(kind));
            Pull(game, obliterator);
            return obliterator;
        }

        /// <summary>Puts so many of a rite's key items in the obliterator, from the player's inventory.</summary>
        internal static void Put(Game game, WeatherKind kind, Incinerator obliterator, int amount)
        {
            Inventory bag = game.Host.Player.GetInventory();
            Inventory hatch = obliterator.m_container.GetInventory();
            string[] keys = Keys(kind);
            for (int i = 0; i < amount; i++)
            {
                // A rite that asks for different items gets one of each; any other, its first item.
                string key = ObliteratorKeys.Distinct(kind) ? keys[i % keys.Length] : keys[0];
                bag.AddItem(Item(game, key), 1);
                ItemDrop.ItemData held = bag.GetAllItems().Last(item => item.m_dropPrefab.name == key);
                Vector2i slot = Free(hatch, held);
                hatch.MoveItemToThis(bag, held, 1, slot.x, slot.y);
            }
        }

        /// <summary>The player pulls the lever and the frames run until the burn is answered.</summary>
        internal static void Pull(Game game, Incinerator obliterator)
        {
            obliterator.OnIncinerate(null, game.Host.Player, null);
            game.Host.Run(5);
        }

        /// <summary>
        /// Ends every rite as the plug-in does: clearing the player's status effects ends the
        /// blessings and kinship rites, and the ending rites end the others. The obliterators
        /// built here go too.
        /// </summary>
        internal static void EndAll(Game game)
        {
            game.Host.Player.GetSEMan().RemoveAllStatusEffects();
            WeatherSync.RequestChange(new List<WeatherKind>
            {
                WeatherKind.Reset, WeatherKind.SunFall, WeatherKind.NaturesRebound, WeatherKind.Grounding, WeatherKind.Sanctuary,
            }, Vector3.zero);
            game.Host.Run(2);
            foreach (GameObject made in Built)
                if (made) ZNetScene.instance.Destroy(made);
            Built.Clear();
            game.Host.Run(1);
        }

        /// <summary>The player opens the obliterator's hatch: its owner's answer arrives and the screen shows it.</summary>
        internal static void Open(Game game, Incinerator obliterator)
        {
            obliterator.m_container.RPC_OpenResponse(ZNet.instance.GetUID(), true);
            game.Host.Run(1);
        }

        /// <summary>The player closes the inventory screen.</summary>
        internal static void Close(Game game)
        {
            InventoryGui.instance.Hide();
            game.Host.Run(1);
        }

        /// <summary>The shown button of that name on the open container panel, or null.</summary>
        internal static UnityEngine.UI.Button Button(string name) =>
            InventoryGui.instance.m_container.GetComponentsInChildren<UnityEngine.UI.Button>()
                .FirstOrDefault(button => button.name == name);

        /// <summary>The names of the shown buttons on the container panel.</summary>
        internal static List<string> Buttons() =>
            InventoryGui.instance.m_container.GetComponentsInChildren<UnityEngine.UI.Button>().Select(button => button.name).ToList();

        /// <summary>The player clicks the shown button of that name on the container panel, and a frame runs.</summary>
        internal static void Click(Game game, string name)
        {
            Button(name).onClick.Invoke();
            game.Host.Run(1);
        }

        /// <summary>A rite request as a client sends it to the server.</summary>
        internal static ZPackage Request(Vector3 at, params WeatherKind[] kinds)
        {
            var package = new ZPackage();
            package.Write(kinds.Length);
            foreach (WeatherKind kind in kinds) package.Write((int)kind);
            package.Write(at);
            return package;
        }

        /// <summary>
        /// The rites' state as a server sends it: the running rites (each with the time it has left,
        /// called by "Remote" at a place), then what was just performed and by whom.
        /// </summary>
        internal static ZPackage State(Vector3 at, long caller, WeatherKind[] performed, params (WeatherKind Kind, float Remaining)[] running)
        {
            var package = new ZPackage();
            package.Write(running.Length);
            foreach ((WeatherKind kind, float remaining) in running)
            {
                package.Write((int)kind);
                package.Write(remaining);
                package.Write(remaining);
                package.Write("Remote");
                package.Write(at);
            }
            package.Write(performed.Length);
            foreach (WeatherKind kind in performed) package.Write((int)kind);
            package.Write(0);
            package.Write(at);
            package.Write(caller);
            package.Write("Remote");
            package.Write(0);
            return package;
        }

        /// <summary>
        /// The world is quit and started again: a network manager of the same world goes, as
        /// quitting destroys it (a second one, so the run's own stays), and the world's network then
        /// runs again as at the next start.
        /// </summary>
        internal static void Restart(Game game)
        {
            ZNet server = ZNet.instance;
            ZRoutedRpc routed = ZRoutedRpc.instance;
            ZDOMan objects = ZDOMan.instance;
            Object.DestroyImmediate(new GameObject("_QuitNetworkManager", typeof(ZNet)));
            ZNet.instance = server;
            ZRoutedRpc.instance = routed;
            ZDOMan.instance = objects;
            ZNet.m_connectionStatus = ZNet.ConnectionStatus.Connected;
            game.Host.Run(1);
        }

        private static Incinerator At(Vector3 at)
        {
            foreach (GameObject made in Built)
                if (made && Vector3.Distance(made.transform.position, at) < 0.5f) return made.GetComponent<Incinerator>();
            return null;
        }

        // A stack of the same item with room, else the first empty slot.
        private static Vector2i Free(Inventory inventory, ItemDrop.ItemData item)
        {
            foreach (ItemDrop.ItemData held in inventory.GetAllItems())
                if (held.IsSameType(item) && held.m_stack < held.m_shared.m_maxStackSize) return held.m_gridPos;
            for (int y = 0; y < inventory.GetHeight(); y++)
                for (int x = 0; x < inventory.GetWidth(); x++)
                    if (inventory.GetItemAt(x, y) == null) return new Vector2i(x, y);
            return new Vector2i(-1, -1);
        }
    }
}
