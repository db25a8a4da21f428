using System;
using System.Collections.Generic;
using LanleRel.TempestRite.Settings;
using UnityEngine;

namespace LanleRel.TempestRite.Domain
{
	// Moves rite materials from one inventory into an obliterator, the preferred item first,
	// and reports only what actually moved.
	internal static class RiteItems
	{
		private static readonly List<ItemDrop.ItemData> Matching = new List<ItemDrop.ItemData>();

		internal static int Missing(Inventory obliterator, WeatherKind kind) =>
			Math.Max(0, ObliteratorKeys.Amount(kind) - ObliteratorKeys.Count(obliterator, kind));

		internal static int Have(Inventory inventory, WeatherKind kind) =>
			ObliteratorKeys.Count(inventory, kind);

		internal static bool PutIn(Inventory from, Inventory to, WeatherKind kind, string preferred)
		{
			int needed = Missing(to, kind);
			// Nothing moves unless the source can cover the whole shortfall. Partial fills happen
			// only when room runs out mid-move.
			if (needed <= 0 || Have(from, kind) < needed) return false;

			Matching.Clear();
			foreach (ItemDrop.ItemData item in from.GetAllItems())
				if (ObliteratorKeys.KindOf(item) == kind && ObliteratorKeys.IsItem(item, preferred)) Matching.Add(item);
			foreach (ItemDrop.ItemData item in from.GetAllItems())
				if (ObliteratorKeys.KindOf(item) == kind && !ObliteratorKeys.IsItem(item, preferred)) Matching.Add(item);

			bool moved = false;
			foreach (ItemDrop.ItemData item in Matching)
			{
				while (needed > 0 && item.m_stack > 0)
				{
					// When no room is left, the method stops and reports whether anything moved
					// before.
					if (!Target(to, item, out int x, out int y, out int room)) return moved;

					int take = Math.Min(Math.Min(needed, item.m_stack), room);
					int stack = item.m_stack;

					// The target cell is given explicitly so the move lands where room was found.
					to.MoveItemToThis(from, item, take, x, y);

					// Judged by what arrived, never by the request.
					int moved1 = stack - item.m_stack;
					// If nothing arrived, the method stops here so the loop cannot spin forever.
					if (moved1 <= 0) return moved;

					needed -= moved1;
					moved = true;
				}
				if (needed <= 0) break;
			}
			return moved;
		}

		// Puts a single one of the given item in, unless the target already holds it.
		internal static bool PutOne(Inventory from, Inventory to, WeatherKind kind, string item)
		{
			// Returns false if the target already holds the item, so it never receives a second
			// one.
			if (Contains(to, item)) return false;

			foreach (ItemDrop.ItemData source in from.GetAllItems())
				if (ObliteratorKeys.KindOf(source) == kind && ObliteratorKeys.IsItem(source, item))
				{
					if (!Target(to, source, out int x, out int y, out _)) return false;
					int stack = source.m_stack;
					to.MoveItemToThis(from, source, 1, x, y);

					// Success is judged by what actually left the source.
					return source.m_stack < stack;
				}

			return false;
		}

		internal static bool Contains(Inventory inventory, string item)
		{
			foreach (ItemDrop.ItemData held in inventory.GetAllItems())
				if (ObliteratorKeys.IsItem(held, item)) return true;
			return false;
		}

		private static bool Target(Inventory inventory, ItemDrop.ItemData item, out int x, out int y, out int room)
		{
			// An existing stack of the same item with room goes first; an empty slot is the fallback.
			foreach (ItemDrop.ItemData held in inventory.GetAllItems())
				if (held.IsSameType(item))
				{
					room = held.m_shared.m_maxStackSize - held.m_stack;
					if (room > 0)
					{
						x = held.m_gridPos.x;
						y = held.m_gridPos.y;
						return true;
					}
				}

			// Empty slots are searched from the bottom row upward and left to right.
			for (y = inventory.GetHeight() - 1; y >= 0; y--)
				for (x = 0; x < inventory.GetWidth(); x++)
					if (inventory.GetItemAt(x, y) == null)
					{
						room = item.m_shared.m_maxStackSize;
						return true;
					}

			x = y = room = 0;
			return false;
		}
	}
}
