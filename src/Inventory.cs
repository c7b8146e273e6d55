/*
 * Holds a fixed array of item stacks and makes every change in place on those array elements,
 * raising Changed afterwards so listeners can refresh. Add tops up existing stacks before filling
 * empty slots, Remove is all-or-nothing and drains from the last slot, and Move handles drags
 * between any two bags by moving, merging or swapping. Write and ReadInto carry the full slot list
 * for the network, while ToSave and FromSave keep only filled slots. Add and Move cap stacks at
 * the item's MaxStack from Items.Get.
 */
using System;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>A fixed size slot bag. Slots are refs into the array, so simple inventory code stays readable
/// while the authoritative server keeps using slots directly.</summary>
public sealed class Inventory
{
    public readonly ItemStack[] Slots;

    public int Size => Slots.Length;

    public Inventory(int size) => Slots = new ItemStack[size];

    /// <summary>
    /// Raised after every change made through this class; code that edits Slots directly calls
    /// NotifyChanged itself.
    /// </summary>
    public event Action Changed;

    public void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Total of the item over all slots that hold it.
    /// </summary>
    public int Count(ItemId id)
    {
        int n = 0;
        foreach (var s in Slots) if (s.Id == id) n += s.Count;
        return n;
    }

    public bool Has(ItemId id, int count) => Count(id) >= count;

    /// <summary>Adds items; returns how many did not fit (0 = all added).</summary>
    public int Add(ItemId id, int count)
    {
        // An unknown item or a count of zero or less returns the count unchanged and raises no
        // event.
        var def = Items.Get(id);
        if (def == null || count <= 0) return count;
        // First pass tops up stacks already holding the item, in slot order. With MaxStack 10, 7
        // in slot 0 and 15 added, slot 0 takes 3, and the second pass puts 10 and 2 into the first
        // two empty slots, returning 0.
        for (int i = 0; i < Slots.Length && count > 0; i++)
        {
            if (Slots[i].Id == id && Slots[i].Count < def.MaxStack)
            {
                int take = Math.Min(def.MaxStack - Slots[i].Count, count);
                Slots[i].Count += take;
                count -= take;
            }
        }
        for (int i = 0; i < Slots.Length && count > 0; i++)
        {
            if (Slots[i].IsEmpty)
            {
                int take = Math.Min(def.MaxStack, count);
                Slots[i] = new ItemStack(id, take);
                count -= take;
            }
        }
        // Raised even when nothing fitted.
        Changed?.Invoke();
        return count;
    }

    /// <summary>Removes items; returns false (and removes nothing) if they are not all there.</summary>
    public bool Remove(ItemId id, int count)
    {
        // Checks the total first, so a short request leaves every slot untouched.
        if (Count(id) < count) return false;
        // Walks from the last slot backwards, so later stacks are drained before earlier ones.
        for (int i = Slots.Length - 1; i >= 0 && count > 0; i--)
            if (Slots[i].Id == id)
            {
                int take = Math.Min(Slots[i].Count, count);
                Slots[i].Count -= take;
                count -= take;
                if (Slots[i].Count <= 0) Slots[i] = ItemStack.Empty;
            }
        Changed?.Invoke();
        return true;
    }

    /// <summary>Takes up to count from one slot, returning it as a pickup.</summary>
    public ItemStack TakeSlot(int slot, int count)
    {
        // An out-of-range or empty slot gives an empty stack and raises no event; a count above
        // the stack size takes the whole stack.
        if (slot < 0 || slot >= Slots.Length || Slots[slot].IsEmpty) return ItemStack.Empty;
        int take = Math.Min(count, Slots[slot].Count);
        var got = new ItemStack(Slots[slot].Id, take);
        Slots[slot].Count -= take;
        if (Slots[slot].Count <= 0) Slots[slot] = ItemStack.Empty;
        Changed?.Invoke();
        return got;
    }

    /// <summary>Drag an ItemStack from one slot to another (swap/merge/split). count 0 = whole stack.
    /// With count, the same rules move exactly that many. Slot only transfers. Returns whether anything moved.</summary>
    public static bool Move(Inventory from, int fromSlot, Inventory to, int toSlot, int count)
    {
        if (fromSlot < 0 || fromSlot >= from.Size || toSlot < 0 || toSlot >= to.Size) return false;
        // Dropping a slot onto itself moves nothing.
        if (ReferenceEquals(from, to) && fromSlot == toSlot) return false;
        ref var a = ref from.Slots[fromSlot];
        ref var b = ref to.Slots[toSlot];
        if (a.IsEmpty) return false;
        // A count of zero or less, or one above the stack, means the whole stack.
        if (count <= 0 || count > a.Count) count = a.Count;
        var def = Items.Get(a.Id);
        if (b.IsEmpty)
        {
            b = new ItemStack(a.Id, count);
            a.Count -= count;
            if (a.Count <= 0) a = ItemStack.Empty;
        }
        else if (b.Id == a.Id && b.Count < def.MaxStack)
        {
            int add = Math.Min(count, def.MaxStack - b.Count);
            b.Count += add;
            a.Count -= add;
            if (a.Count <= 0) a = ItemStack.Empty;
        }
        else if (count == a.Count)
        {
            // Different item in the way and a whole stack being moved: swap.
            (a, b) = (b, a);
        }
        else return false;
        from.Changed?.Invoke();
        // The target bag is notified separately only when it is a different bag.
        if (!ReferenceEquals(from, to)) to.Changed?.Invoke();
        return true;
    }

    /// <summary>Clears everything (on death).</summary>
    public void Clear()
    {
        // Resets every slot to its default value.
        Array.Clear(Slots);
        Changed?.Invoke();
    }

    /// <summary>Wire form: per slot, item id then count.</summary>
    public void Write(NetWriter w)
    {
        // The slot count and each item id are written as single bytes and the count as a 32-bit
        // integer; empty slots are sent with count 0.
        w.B((byte)Slots.Length);
        foreach (var s in Slots)
        {
            w.B((byte)s.Id);
            w.I32(s.IsEmpty ? 0 : s.Count);
        }
    }

    public void ReadInto(NetReader r)
    {
        // Every sent entry is read even when there are more than local slots, so the reader stays
        // aligned; local slots past the sent count keep their contents.
        int n = r.B();
        for (int i = 0; i < n; i++)
        {
            var id = (ItemId)r.B();
            int c = r.I32();
            // A count of zero or less becomes an empty slot whatever id was sent.
            if (i < Slots.Length) Slots[i] = c > 0 ? new ItemStack(id, c) : ItemStack.Empty;
        }
        Changed?.Invoke();
    }

    /// <summary>Save form: only the filled slots, as index/id/count.</summary>
    public List<int[]> ToSave()
    {
        // Each entry is {slot index, item id, count}; empty slots are left out.
        var list = new List<int[]>();
        for (int i = 0; i < Slots.Length; i++)
            if (!Slots[i].IsEmpty) list.Add(new[] { i, (int)Slots[i].Id, Slots[i].Count });
        return list;
    }

    public void FromSave(List<int[]> data)
    {
        // Cleared first, so slots missing from the data come back empty, and null data gives an
        // empty bag.
        Array.Clear(Slots);
        if (data != null)
            foreach (var e in data)
                if (e.Length == 3 && e[0] >= 0 && e[0] < Slots.Length && Items.Get((ItemId)e[1]) != null)
                    Slots[e[0]] = new ItemStack((ItemId)e[1], e[2]);
        Changed?.Invoke();
    }
}
