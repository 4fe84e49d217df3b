/*
 * Stand-in for the slot mod Equipment and Quick Slots, reduced to the part of its API that other
 * mods call to add slots of their own. Below the game's rows of the player's inventory it adds a
 * quick slot row and, under that, a row of custom slots, one cell for each added slot.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace EquipmentAndQuickSlots
{
    public static class API
    {
        private const int CustomSlots = 8;
        private static readonly List<Slot> Slots = new List<Slot>();

        // Gives the slot the next free cell of the custom slot row; false when the id is taken or
        // the row is full.
        public static bool AddSlot(string id, string owner, string label, Func<ItemDrop.ItemData, bool> itemFilter, Func<bool> isActive)
        {
            int x = 0;
            while (Slots.Exists(slot => slot.X == x))
            {
                x++;
            }
            if (x >= CustomSlots || Slots.Exists(slot => slot.Id == id))
            {
                return false;
            }
            Slots.Add(new Slot { Id = id, Owner = owner, Label = label, Active = isActive, X = x });
            return true;
        }

        public static void RemoveSlot(string id)
        {
            Slots.RemoveAll(slot => slot.Id == id);
        }

        // The slot as it stands, or null for an unknown id.
        public static string GetSlotInfoJson(string id)
        {
            Slot slot = Slots.Find(other => other.Id == id);
            return slot == null ? null : JsonSerializer.Serialize(new
            {
                id = slot.Id,
                owner = slot.Owner,
                label = slot.Label,
                gridX = slot.X,
                gridY = GetVisibleRows() + 1,
                active = slot.Active()
            });
        }

        // The rows of the game's own inventory; the quick slot row has this index.
        public static int GetVisibleRows()
        {
            return Player.m_localPlayer == null ? 0 : Player.m_localPlayer.GetInventory().GetHeight();
        }

        private sealed class Slot
        {
            public string Id;
            public string Owner;
            public string Label;
            public Func<bool> Active;
            public int X;
        }
    }
}
