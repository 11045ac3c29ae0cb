using System.Collections.Generic;
using a;

namespace App.Patching
{
    internal static partial class ArchiveRewriter2
    {
        /// <summary>
        /// Rewrites the slot field of 8-byte entries so that each slot holds as many entries as
        /// expectedCounts asks for. Slot s (1-based) is compared with expectedCounts[s], and index
        /// 0 is unused.
        /// </summary>
        private static void ReorderEntries(byte[] data, int offset, uint entryCount, IList<ushort> expectedCounts)
        {
            // Needs at least two slots. The cap on entryCount keeps the int loop bound from going
            // negative.
            if (expectedCounts == null || expectedCounts.Count < 3 || entryCount == 0 || entryCount > int.MaxValue)
                return;
            int slotCount = expectedCounts.Count - 1;
            int[] actualCounts = new int[slotCount];
            for (int entry = 0; entry < (int)entryCount; entry++)
            {
                // The kind is the high 16 bits of an entry's first word. Only even kinds of 2 or
                // more name a slot, and kind / 2 is that slot's 1-based number.
                int kind = (int)(System.BitConverter.ToUInt32(data, offset + entry * 8) >> 16);
                if (kind < 2 || (kind & 1) != 0)
                    continue;
                int slot = kind / 2;
                if (slot <= slotCount)
                    actualCounts[slot - 1]++;
            }
            int[] assigned = new int[slotCount];
            bool[] used = new bool[slotCount];
            for (int target = 0; target < slotCount; target++)
            {
                int match = -1;
                for (int candidate = 0; candidate < slotCount; candidate++)
                {
                    if (used[candidate] || actualCounts[candidate] != expectedCounts[target + 1])
                        continue;
                    // If a count matches two unused slots, the mapping is ambiguous, so nothing is
                    // rewritten. A target with no match also leaves the data untouched.
                    if (match >= 0)
                        return;
                    match = candidate;
                }
                if (match < 0)
                    return;
                assigned[target] = match;
                used[match] = true;
            }
            int[] mapping = new int[slotCount];
            bool changed = false;
            for (int target = 0; target < slotCount; target++)
            {
                int source = assigned[target];
                mapping[source] = target;
                changed |= source != target;
            }
            if (!changed)
                return;
            for (int entry = 0; entry < (int)entryCount; entry++)
            {
                int position = offset + entry * 8;
                uint value = System.BitConverter.ToUInt32(data, position);
                int kind = (int)(value >> 16);
                if (kind < 2 || (kind & 1) != 0)
                    continue;
                int slot = kind / 2 - 1;
                if (slot < 0 || slot >= slotCount)
                    continue;
                // The low 16 bits are kept. For example, kind 6 (slot index 2) mapped to target 0
                // becomes kind 2.
                uint newKind = (uint)((mapping[slot] + 1) * 2);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(value & 65535U | newKind << 16), 0, data, position, 4);
            }
        }
        private static byte[] RemapEntryIds(byte[] data)
        {
            if (data == null || data.Length < 100 || idRemap == null || idRemap.Count == 0)
                return data;

            // An optional 4-byte container tag shifts the whole layout by 4.
            int start = data.Length >= 8 && System.Text.Encoding.ASCII.GetString(data, 0, 4) == Strings.ContainerTag() ? 4 : 0;
            try
            {
                int position = start + 4;
                int firstCount = System.BitConverter.ToInt32(data, position);
                if (firstCount < 0 || firstCount > 100000)
                    return data;

                // Skips a table of 60-byte rows and then a table of 12-byte rows. With start 4,
                // firstCount 2 and secondCount 3, the records begin at 176.
                position += 4 + firstCount * 60;
                int secondCount = System.BitConverter.ToInt32(data, position);
                if (secondCount < 0 || secondCount > 100000)
                    return data;

                position += 4 + secondCount * 12;
                int recordCount = System.BitConverter.ToInt32(data, position);
                if (recordCount < 0 || recordCount > 100000)
                    return data;

                position += 4;
                CheckRange(data, position, checked(recordCount * 60));
                // Works on a copy, so a read past the end returns the input untouched.
                byte[] result = (byte[])data.Clone();
                for (int record = 0; record < recordCount; record++)
                {
                    int recordStart = position + record * 60;
                    // The ids sit at record offsets 24, 28 and 32.
                    for (int field = 24; field <= 32; field += 4)
                    {
                        uint oldId = System.BitConverter.ToUInt32(result, recordStart + field);
                        if (idRemap.TryGetValue(oldId, out uint newId))
                            System.Buffer.BlockCopy(System.BitConverter.GetBytes(newId), 0, result, recordStart + field, 4);
                    }
                }
                return result;
            }
            catch
            {
                return data;
            }
        }
        private static bool TryRemapShort(ushort value, out ushort mapped)
        {
            // Compares only the low 16 bits of each key. The first match in enumeration order
            // wins.
            foreach (var pair in idRemap)
            {
                if ((ushort)pair.Key != value)
                    continue;
                mapped = (ushort)pair.Value;
                return true;
            }
            mapped = value;
            return false;
        }
    }
}
