/*
 * Saves a player's worn kit on their tombstone at death and puts it back on when that grave is
 * reclaimed. Remember fills the shared Pending list from the inventory, and Bind then writes that
 * list to the tombstone's ZDO and clears it, so Remember has to run before Bind. Each piece is
 * stored as one pipe-separated line. Reequip reads those lines back and equips a matching
 * inventory item for each, using the saved grid slot only to choose between identical items.
 */
using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Settings;

namespace LanleRel.TempestRite.Domain
{
    /// <summary>Grave-Bind's remembered kit. The flag and the kit go on the tombstone
    /// ZDO rather than the player's custom data, so they travel with the grave.
    /// Each piece is written as its identifying fields and matched against them on
    /// the way back.</summary>
    internal static class GraveGear
    {
        private const string Feature = "Grave-Bind gear";
        /// <summary>
        /// Field names are hashed to the int keys the ZDO stores values under; the same string
        /// gives the same key on every peer.
        /// </summary>
        private static readonly int BoundKey = "TempestRite_GraveBound".GetStableHashCode();
        private static readonly int GearKey = "TempestRite_GraveGear".GetStableHashCode();
        /// <summary>
        /// Holds the kit between Remember and Bind; when empty, Bind writes only the bound flag.
        /// </summary>
        private static readonly List<Worn> Pending = new List<Worn>();

        internal static void ClearSession()
        {
            Pending.Clear();
        }

        /// <summary>Run before a death proceeds: remembers everything equipped, and the
        /// items hidden from the hands, before it all goes into the grave.</summary>
        internal static void Remember(Player player)
        {
            // Cleared first, so a later Remember replaces the earlier list rather than adding to
            // it.
            Pending.Clear();
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                // Items hidden from the hands are not equipped at that moment, so they are checked
                // by reference alongside the equipped ones.
                if (item.m_equipped || item == player.m_hiddenRightItem || item == player.m_hiddenLeftItem)
                {
                    Pending.Add(new Worn(item));
                }
            }
        }

        /// <summary>Marks the tombstone as bound and stores the remembered kit on it.
        /// The kit is written only if something was remembered.</summary>
        internal static void Bind(TombStone tombstone)
        {
            ZDO zdo = tombstone.m_nview.GetZDO();
            // Set even when nothing was remembered, so IsBound still reports a grave with no kit
            // as bound.
            zdo.Set(BoundKey, true);

            List<string> lines = new List<string>();
            foreach (Worn worn in Pending)
            {
                lines.Add(worn.Write());
            }

            if (lines.Count > 0)
            {
                // One line per piece, joined with newlines; Reequip splits on the same character.
                zdo.Set(GearKey, string.Join("\n", lines));
            }

            // Emptied so the same kit cannot be written to a second tombstone.
            Pending.Clear();
        }

        /// <summary>Whether the tombstone was bound by Grave-Bind.</summary>
        internal static bool IsBound(TombStone tombstone)
        {
            return tombstone.m_nview && tombstone.m_nview.IsValid()
                && tombstone.m_nview.GetZDO().GetBool(BoundKey, false);
        }

        /// <summary>On reclaiming a bound grave, after the contents are back in the pack:
        /// equips the remembered kit again, preferring the piece in its old slot.</summary>
        internal static void Reequip(TombStone tombstone)
        {
            if (PatchGuard.IsDisabled(Feature))
            {
                return;
            }

            try
            {
                Player player = Player.m_localPlayer;
                // Only the tombstone's owner continues, which limits the GearKey clear below to
                // that one peer.
                if (!player || player.IsDead() || !IsBound(tombstone) || !tombstone.IsOwner())
                {
                    return;
                }

                ZDO zdo = tombstone.m_nview.GetZDO();
                string stored = zdo.GetString(GearKey, "");
                if (string.IsNullOrEmpty(stored))
                {
                    return;
                }

                // Cleared before the setting is read, so the kit is fetched at most once.
                zdo.Set(GearKey, string.Empty);

                if (!PluginConfig.GraveReequip.IsOn())
                {
                    return;
                }

                List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems();
                // Each inventory item may serve only one saved line. Two identical saved pieces
                // therefore go to two different items, not both to the first.
                HashSet<ItemDrop.ItemData> claimed = new HashSet<ItemDrop.ItemData>();
                int returned = 0;
                foreach (string line in stored.Split('\n'))
                {
                    Worn? worn = Worn.Read(line);
                    // A line that fails to parse is skipped, and the rest of the kit is still
                    // handled.
                    if (worn is not { } word)
                    {
                        continue;
                    }

                    ItemDrop.ItemData exact = null;
                    ItemDrop.ItemData any = null;
                    foreach (ItemDrop.ItemData item in items)
                    {
                        if (claimed.Contains(item) || !word.Matches(item))
                        {
                            continue;
                        }

                        // A match in the saved slot is taken at once. Otherwise the first match
                        // found is kept as a fallback in case no slot match turns up.
                        if (item.m_gridPos == word.Slot)
                        {
                            exact = item;
                            break;
                        }

                        any ??= item;
                    }

                    ItemDrop.ItemData pick = exact ?? any;
                    if (pick == null)
                    {
                        continue;
                    }

                    claimed.Add(pick);
                    // A piece that is already equipped counts as returned, so the message can
                    // appear without any call to EquipItem.
                    if (player.IsItemEquiped(pick) || player.EquipItem(pick))
                    {
                        returned++;
                    }
                }

                if (returned > 0)
                {
                    PlayerMessages.TopLeft(Constants.Messages.GraveBindReequipped);
                }
            }
            catch (Exception ex)
            {
                PatchGuard.Fail(Feature, ex);
            }
        }

        /// <summary>
        /// The fields that identify a piece, plus its grid position at death.
        /// </summary>
        private readonly struct Worn
        {
            internal readonly string Name;
            internal readonly int Quality;
            internal readonly int Variant;
            internal readonly long Crafter;
            internal readonly int WorldLevel;
            /// <summary>
            /// Left out of Matches, so a piece that moved in the pack still matches; the slot only
            /// ranks matching items.
            /// </summary>
            internal readonly Vector2i Slot;

            internal Worn(ItemDrop.ItemData item)
            {
                Name = item.m_shared.m_name;
                Quality = item.m_quality;
                Variant = item.m_variant;
                Crafter = item.m_crafterID;
                WorldLevel = item.m_worldLevel;
                Slot = item.m_gridPos;
            }

            private Worn(string name, int quality, int variant, long crafter, int worldLevel, Vector2i slot)
            {
                Name = name;
                Quality = quality;
                Variant = variant;
                Crafter = crafter;
                WorldLevel = worldLevel;
                Slot = slot;
            }

            internal bool Matches(ItemDrop.ItemData item)
            {
                return item.m_shared.m_name == Name
                    && item.m_quality == Quality && item.m_variant == Variant
                    && item.m_crafterID == Crafter && item.m_worldLevel == WorldLevel;
            }

            internal string Write()
            {
                // For example, name "$item_x", quality 3, variant 0, crafter 12345, world level 0
                // and slot (2,0) give "$item_x|3|0|12345|0|2|0".
                return string.Join("|", Name, Quality, Variant, Crafter, WorldLevel, Slot.x, Slot.y);
            }

            internal static Worn? Read(string line)
            {
                string[] cut = line.Split('|');
                // Needs exactly seven fields. The name is taken as written, and every other field
                // must parse as a number.
                if (cut.Length != 7
                    || !int.TryParse(cut[1], out int quality)
                    || !int.TryParse(cut[2], out int variant)
                    || !long.TryParse(cut[3], out long crafter)
                    || !int.TryParse(cut[4], out int worldLevel)
                    || !int.TryParse(cut[5], out int x)
                    || !int.TryParse(cut[6], out int y))
                {
                    return null;
                }

                return new Worn(cut[0], quality, variant, crafter, worldLevel, new Vector2i(x, y));
            }
        }
    }
}
