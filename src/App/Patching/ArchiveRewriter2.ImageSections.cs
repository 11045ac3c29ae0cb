using System;
using System.Collections.Generic;
using System.Text;

namespace App.Patching
{
    internal static partial class ArchiveRewriter2
    {
        private static byte[] RebuildBinary(byte[] data)
        {
            if (data == null || data.Length < 4)
            {
                return null;
            }

            var body = data;
            // The header is recognised only when at least 4 body bytes follow it.
            var hasHeader = data.Length >= 8 && Encoding.ASCII.GetString(data, 0, 4) == a.Strings.vw();
            if (hasHeader)
            {
                body = CopySegment(data, 4, data.Length - 4);
                if (body.Length < 4)
                {
                    return null;
                }
            }

            if (body.Length < 4)
            {
                return null;
            }

            // Any exception while parsing or writing yields null, the same result as a failed
            // check.
            try
            {
                var recordCount = BitConverter.ToInt32(body, 0);
                if (recordCount < 0 || recordCount > 50000)
                {
                    return null;
                }

                int offset = 4;
                var rowSizes = new[]
                {
                    60, 12, 60, 12, 52, 152, 784
                };
                var tables = new List<List<byte[]>>(8);
                for (int tableIndex = 0; tableIndex < rowSizes.Length; tableIndex++)
                {
                    int rowCount = BitConverter.ToInt32(body, offset);
                    offset += 4;
                    if (rowCount < 0 || rowCount > 100000)
                    {
                        return null;
                    }

                    // At the caps, the largest table is 100000 × 784 = 78,400,000 bytes, so this
                    // product stays within int.
                    int tableLength = rowCount * rowSizes[tableIndex];
                    if (offset + tableLength > body.Length)
                    {
                        return null;
                    }

                    var rows = new List<byte[]>(rowCount);
                    for (int row = 0; row < rowCount; row++)
                    {
                        int rowStart = offset + row * rowSizes[tableIndex];
                        int rowSize = rowSizes[tableIndex];
                        var rowData = new byte[rowSize];
                        Buffer.BlockCopy(body, rowStart, rowData, 0, rowSize);
                        rows.Add(rowData);
                    }

                    tables.Add(rows);
                    offset += tableLength;
                }

                int variableCount = BitConverter.ToInt32(body, offset);
                if (variableCount < 0 || variableCount > 50000)
                {
                    return null;
                }

                offset += 4;
                var variableRows = new List<byte[]>(variableCount);
                for (int entry = 0; entry < variableCount; entry++)
                {
                    if (offset + 12 > body.Length)
                    {
                        return null;
                    }

                    // The int at entry offset 44 selects the entry size: 116 bytes when it is
                    // non-zero, otherwise 60.
                    int entryLength = 48 + ((BitConverter.ToInt32(body, offset + 44) != 0) ? 68 : 12);
                    if (offset + entryLength > body.Length)
                    {
                        return null;
                    }

                    var entryData = new byte[entryLength];
                    Buffer.BlockCopy(body, offset, entryData, 0, entryLength);
                    variableRows.Add(entryData);
                    offset += entryLength;
                }

                tables.Add(variableRows);
                int[] trailingSizes = new[]
                {
                    28, 36, 28, 12
                };
                foreach (int trailingSize in trailingSizes)
                {
                    int trailingCount = BitConverter.ToInt32(body, offset);
                    if (trailingCount < 0 || trailingCount > 50000)
                    {
                        return null;
                    }

                    offset += 4;
                    int trailingLength = trailingCount * trailingSize;
                    if (offset + trailingLength > body.Length)
                    {
                        return null;
                    }

                    var trailingRows = new List<byte[]>(trailingCount);
                    for (int row = 0; row < trailingCount; row++)
                    {
                        int rowStart = offset + row * trailingSize;
                        var rowData = new byte[trailingSize];
                        Buffer.BlockCopy(body, rowStart, rowData, 0, trailingSize);
                        trailingRows.Add(rowData);
                    }

                    tables.Add(trailingRows);
                    offset += trailingLength;
                }

                var sections = new List<RecordSection>();
                // Each section has a 24-byte header, then a UTF-16 name of nameLength chars, then
                // uint32 slots. Kind 0 or 1 has 2 slots, kind 2 has 7 and kind 3 or more has 12.
                // For example, kind 3 with a 5-char name takes 24 + 10 + 48 = 82 bytes.
                for (int sectionIndex = 0; sectionIndex < recordCount; sectionIndex++)
                {
                    if (offset + 24 > body.Length)
                    {
                        return null;
                    }

                    int kind = BitConverter.ToInt32(body, offset);
                    int nameLength = BitConverter.ToInt32(body, offset + 20);
                    if (nameLength < 0 || offset + 24 + nameLength * 2 > body.Length)
                    {
                        return null;
                    }

                    int slotCount = 2;
                    if (kind > 1)
                    {
                        slotCount += 5;
                    }

                    if (kind > 2)
                    {
                        slotCount += 5;
                    }

                    int slotStart = offset + 24 + nameLength * 2;
                    if (slotStart + slotCount * 4 > body.Length)
                    {
                        return null;
                    }

                    int sectionEnd = slotStart + slotCount * 4;
                    var slotOffsets = new int[slotCount];
                    for (int slot = 0; slot < slotCount; slot++)
                    {
                        slotOffsets[slot] = slotStart + slot * 4;
                    }

                    sections.Add(new RecordSection
                    {
                        Kind = kind, Id = BitConverter.ToUInt32(body, offset + 4), Start = offset,
                        End = sectionEnd, SlotOffsets = slotOffsets
                    });
                    offset = sectionEnd;
                }

                // Trailing bytes are rejected, so a successful parse accounts for every byte of
                // the body.
                if (offset != body.Length)
                {
                    return null;
                }

                var referencedIds = new List<HashSet<uint>>(tables.Count);
                for (int i = 0; i < tables.Count; i++)
                {
                    referencedIds.Add(new HashSet<uint>());
                }

                foreach (var section in sections)
                {
                    for (int slot = 0; slot < section.SlotOffsets.Length; slot++)
                    {
                        int tableIdx = MapSlotIndex(section.Kind, slot);
                        if (tableIdx < 0 || tableIdx >= tables.Count)
                        {
                            continue;
                        }

                        uint id = BitConverter.ToUInt32(body, section.SlotOffsets[slot]);
                        if (id != 0)
                        {
                            referencedIds[tableIdx].Add(id);
                        }
                    }
                }

                var idMaps = new List<Dictionary<uint, uint>>(tables.Count);
                var rebuiltTables = new List<byte[][]>(tables.Count);
                // One counter runs across all twelve tables, so new ids are unique package-wide,
                // not per table. It starts at 1 so that 0 still means "no reference". For example,
                // table 0 rows with ids 7, 7, 9 become 1 and 2, and table 1 then starts at 3.
                uint nextId = 1;
                for (int tableIdx = 0; tableIdx < tables.Count; tableIdx++)
                {
                    var sourceRows = tables[tableIdx];
                    var map = new Dictionary<uint, uint>();
                    var newRows = new List<byte[]>();
                    for (int rowIndex = 0; rowIndex < sourceRows.Count; rowIndex++)
                    {
                        var sourceRow = sourceRows[rowIndex];
                        uint oldId = BitConverter.ToUInt32(sourceRow, 0);
                        if (sourceRow.Length < 4)
                        {
                            return null;
                        }

                        // When a table holds a duplicate id, the first row is kept and later rows
                        // with that id are dropped.
                        if (map.ContainsKey(oldId))
                        {
                            continue;
                        }

                        // Only table 2 is pruned: a row there survives only if some section slot
                        // referenced its old id.
                        if (tableIdx == 2 && !referencedIds[tableIdx].Contains(oldId))
                        {
                            continue;
                        }

                        uint newId = nextId++;
                        var copy = (byte[])sourceRow.Clone();
                        Buffer.BlockCopy(BitConverter.GetBytes(newId), 0, copy, 0, 4);
                        if (tableIdx == 2 && copy.Length >= 36)
                        {
                            for (int fieldOffset = 24; fieldOffset <= 32; fieldOffset += 4)
                            {
                                uint value = BitConverter.ToUInt32(copy, fieldOffset);
                                if (idRemap == null || !idRemap.TryGetValue(value, out uint mapped))
                                {
                                    continue;
                                }

                                Buffer.BlockCopy(BitConverter.GetBytes(mapped), 0, copy, fieldOffset, 4);
                            }
                        }

                        newRows.Add(copy);
                        map[oldId] = newId;
                    }

                    idMaps.Add(map);
                    rebuiltTables.Add(newRows.ToArray());
                }

                foreach (var section in sections)
                {
                    var sectionData = CopySegment(body, section.Start, section.End - section.Start);
                    for (int slot = 0; slot < section.SlotOffsets.Length; slot++)
                    {
                        if (sectionData.Length < section.SlotOffsets[slot] - section.Start + 4)
                        {
                            continue;
                        }

                        int relativeOffset = section.SlotOffsets[slot] - section.Start;
                        uint oldValue = BitConverter.ToUInt32(sectionData, relativeOffset);
                        int tableIdx = MapSlotIndex(section.Kind, slot);
                        if (tableIdx < 0 || tableIdx >= idMaps.Count)
                        {
                            continue;
                        }

                        var map = idMaps[tableIdx];
                        // Slot values that are 0, or not found in their table's map, are left as
                        // they were.
                        if (map != null && oldValue != 0 && map.TryGetValue(oldValue, out uint newValue))
                        {
                            Buffer.BlockCopy(BitConverter.GetBytes(newValue), 0, sectionData, relativeOffset, 4);
                        }
                    }

                    section.Bytes = sectionData;
                }

                IList<RecordSection> outputSections = sections;
                // Reordering happens only when PendingIds has exactly one entry per record and
                // every id names a parsed section. Otherwise the original order is written. Slots
                // are still renumbered, but header bytes 4 and 8 keep their old values.
                if (PendingIds != null && PendingIds.Count == recordCount)
                {
                    var sectionsById = new Dictionary<uint, RecordSection>();
                    foreach (var section in sections)
                    {
                        // If several sections share an id, the first one is the one used for
                        // reordering.
                        if (!sectionsById.ContainsKey(section.Id))
                        {
                            sectionsById.Add(section.Id, section);
                        }
                    }

                    var orderById = new Dictionary<uint, uint>();
                    bool allFound = true;
                    for (int i = 0; i < PendingIds.Count; i++)
                    {
                        uint id = PendingIds[i];
                        if (!sectionsById.ContainsKey(id))
                        {
                            allFound = false;
                            break;
                        }

                        // When an id repeats in PendingIds, its first position is the order
                        // number that parents resolve to.
                        if (!orderById.ContainsKey(id))
                        {
                            orderById[id] = (uint)(i + 1);
                        }
                    }

                    if (allFound && orderById.Count != 0)
                    {
                        var ordered = new List<RecordSection>(recordCount);
                        var pendingIds = HasLegacyIndex ? new List<uint>(recordCount) : null;
                        var pendingRecords = HasLegacyIndex ? new List<ItemSummary>(recordCount) : null;
                        for (int i = 0; i < PendingIds.Count; i++)
                        {
                            var section = sectionsById[PendingIds[i]];
                            if (PendingRefs != null && i < PendingRefs.Count)
                            {
                                // This may substitute a better-matching section. The id recorded
                                // in pendingIds is the substitute's.
                                section = FindMatchingSection(section, PendingRefs[i], sections, rebuiltTables);
                            }

                            pendingIds?.Add(section.Id);
                            var sectionData = (byte[])section.Bytes.Clone();
                            // Bytes 4 and 8 are rewritten to 1-based output positions. For
                            // example, the third listed section gets id 3. A parent that is not in
                            // the list becomes 0.
                            Buffer.BlockCopy(BitConverter.GetBytes((uint)(i + 1)), 0, sectionData, 4, 4);
                            uint parentId = BitConverter.ToUInt32(sectionData, 8);
                            if (parentId != 0)
                            {
                                uint newParent = orderById.TryGetValue(parentId, out uint order) ? order : 0;
                                Buffer.BlockCopy(BitConverter.GetBytes(newParent), 0, sectionData, 8, 4);
                            }

                            if (PendingRefs != null && i < PendingRefs.Count)
                            {
                                PatchSectionFields(sectionData, section, PendingRefs[i], rebuiltTables);
                            }

                            // The temporary section carries Start and SlotOffsets because slot reads use
                            // SlotOffsets[slot] - Start, and it carries the patched bytes so the summary
                            // reflects the patches.
                            pendingRecords?.Add(BuildItemSummary(new RecordSection
                            {
                                Kind = section.Kind, Start = section.Start, SlotOffsets = section.SlotOffsets, Bytes = sectionData
                            }, rebuiltTables));
                            ordered.Add(new RecordSection
                            {
                                Kind = section.Kind, Id = (uint)(i + 1), Bytes = sectionData
                            });
                        }

                        outputSections = ordered;
                        NeedsRebuild = true;
                        // When HasLegacyIndex is set, the count always equals recordCount. The
                        // pending state is then replaced and ItemCount restarts at 0.
                        if (pendingIds != null && pendingIds.Count == recordCount)
                        {
                            ResolvedIds = pendingIds;
                            ItemCount = 0;
                            Tables = pendingRecords;
                        }
                    }
                }

                // The write order must mirror the parse order: record count, twelve counted
                // tables, then section bytes. Both branches emit exactly recordCount sections.
                using (var stream = new System.IO.MemoryStream())
                {
                    stream.Write(BitConverter.GetBytes(recordCount), 0, 4);
                    for (int i = 0; i < tables.Count; i++)
                    {
                        var rows = rebuiltTables[i];
                        stream.Write(BitConverter.GetBytes(rows.Length), 0, 4);
                        foreach (var row in rows)
                        {
                            stream.Write(row, 0, row.Length);
                        }
                    }

                    foreach (var section in outputSections)
                    {
                        stream.Write(section.Bytes, 0, section.Bytes.Length);
                    }

                    var result = stream.ToArray();
                    if (!hasHeader)
                    {
                        return result;
                    }

                    // The 4-byte header is restored only when the input carried one.
                    var withHeader = new byte[result.Length + 4];
                    Buffer.BlockCopy(Encoding.ASCII.GetBytes(a.Strings.vw()), 0, withHeader, 0, 4);
                    Buffer.BlockCopy(result, 0, withHeader, 4, result.Length);
                    return withHeader;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Slot order does not follow table order. Slots 0 to 5 refer to tables 0 to 5, and slot 6
        /// refers to table 11 (the last trailing table, with 12-byte rows). Slots 7 to 11 refer to
        /// tables 6 to 10. Slot 6 exists from kind 2 upward and slots 7 to 11 only from kind 3,
        /// matching the slot counts used when parsing. Any other pair gives -1.
        /// </summary>
        private static int MapSlotIndex(int kind, int slot)
        {
            if (slot == 0)
            {
                return 0;
            }

            if (slot == 1)
            {
                return 1;
            }

            if (kind > 1 && slot == 2)
            {
                return 2;
            }

            if (kind > 1 && slot == 3)
            {
                return 3;
            }

            if (kind > 1 && slot == 4)
            {
                return 4;
            }

            if (kind > 1 && slot == 5)
            {
                return 5;
            }

            if (kind > 1 && slot == 6)
            {
                return 11;
            }

            if (kind > 2 && slot == 7)
            {
                return 6;
            }

            if (kind > 2 && slot == 8)
            {
                return 7;
            }

            if (kind > 2 && slot == 9)
            {
                return 8;
            }

            if (kind > 2 && slot == 10)
            {
                return 9;
            }

            if (kind > 2 && slot == 11)
            {
                return 10;
            }

            return -1;
        }

        private static RecordSection FindMatchingSection(RecordSection current, ReferenceEntry filter,
            IList<RecordSection> sections, IList<byte[][]> tables)
        {
            // tables.Count must exceed 8 because MatchesCriteria reads table 8.
            if (current == null || filter == null || filter.Value == 0 || sections == null || tables == null ||
                tables.Count <= 8 || tables[2] == null)
            {
                return current;
            }

            var candidateIds = new HashSet<uint>();
            uint matchId = FindMatchingId(filter, tables[2]);
            if (matchId != 0)
            {
                candidateIds.Add(matchId);
            }

            if (candidateIds.Count == 0)
            {
                return current;
            }

            RecordSection best = null;
            foreach (var section in sections)
            {
                if (section.Kind <= 1 || section.Bytes == null || section.SlotOffsets == null || section.SlotOffsets.Length <= 2)
                {
                    continue;
                }

                // Slot offsets are absolute within the parsed body. Subtracting Start turns them into
                // indexes into Bytes.
                int offset = section.SlotOffsets[2] - section.Start;
                if (offset < 0 || offset > section.Bytes.Length - 4)
                {
                    continue;
                }

                uint value = BitConverter.ToUInt32(section.Bytes, offset);
                if (!candidateIds.Contains(value) || !MatchesCriteria(section, filter, tables))
                {
                    continue;
                }

                // The current section is kept when it qualifies itself. With filter.StrictMatch set, it
                // also has to be kind 3 or higher.
                if (ReferenceEquals(section, current) && (!filter.StrictMatch || section.Kind > 2))
                {
                    return current;
                }

                // The first match is taken. With filter.StrictMatch set, a kind-2 pick is replaced by the
                // first kind-3-or-higher match.
                if (best == null || (filter.StrictMatch && best.Kind <= 2 && section.Kind > 2))
                {
                    best = section;
                }
            }

            return best ?? current;
        }

        private static bool MatchesCriteria(RecordSection section, ReferenceEntry filter, IList<byte[][]> tables)
        {
            // Without filter.StrictMatch every section passes. With it, a section needs kind 3 or more and
            // at least 10 slots, since slot 9 is read.
            if (section == null || filter == null || !filter.StrictMatch)
            {
                return true;
            }

            if (section.Kind <= 2 || section.SlotOffsets == null || section.SlotOffsets.Length <= 9)
            {
                return false;
            }

            uint firstRef = ReadSectionValue(section, 3);
            uint secondRef = ReadSectionValue(section, 4);
            uint thirdRef = ReadSectionValue(section, 9);
            if (!string.IsNullOrEmpty(filter.RowName))
            {
                uint expected = FindIdByName(tables[0], filter.RowName);
                // The name check applies only when the name resolves to a row id.
                if (expected != 0 && ReadSectionValue(section, 0) != expected)
                {
                    return false;
                }
            }

            // The chain short-circuits, and a referenced row that is missing fails the match. Slot
            // 9 refers to table 8 (see MapSlotIndex).
            return TryFindFieldValue(tables, 3, firstRef, 8, out uint value) && value == filter.Table3Field8 &&
                   TryFindFieldValue(tables, 4, secondRef, 12, out value) && value == filter.Table4Field12 &&
                   TryFindFieldValue(tables, 4, secondRef, 24, out value) && value == filter.Table4Field24 &&
                   TryFindFieldValue(tables, 4, secondRef, 28, out value) && value == filter.Table4Field28 &&
                   TryFindFieldValue(tables, 4, secondRef, 32, out value) && value == filter.Table4Field32 &&
                   TryFindFieldValue(tables, 8, thirdRef, 20, out value) && value == filter.Table8Field20;
        }

        private static uint ReadSectionValue(RecordSection section, int slot)
        {
            // Returns 0 for an absent slot or an out-of-range offset, the same value as "no
            // reference".
            if (section == null || section.Bytes == null || section.SlotOffsets == null || slot < 0 || slot >= section.SlotOffsets.Length)
            {
                return 0;
            }

            int offset = section.SlotOffsets[slot] - section.Start;
            if (offset < 0 || offset > section.Bytes.Length - 4)
            {
                return 0;
            }

            return BitConverter.ToUInt32(section.Bytes, offset);
        }

        private static ItemSummary BuildItemSummary(RecordSection section, IList<byte[][]> tables)
        {
            var summary = new ItemSummary();
            if (section == null || tables == null)
            {
                return summary;
            }

            summary.RowNameId = FindFieldValue(tables, 0, ReadSectionValue(section, 0));
            summary.Reference = FindFieldValue(tables, 1, ReadSectionValue(section, 1));
            summary.ReferenceRowId = ReadSectionValue(section, 1);
            uint rowId = ReadSectionValue(section, 2);
            if (tables.Count <= 2 || tables[2] == null)
            {
                return summary;
            }

            foreach (var row in tables[2])
            {
                // Rows must have 60 bytes, the table 2 row size. A slot value of 0 never matches a
                // renumbered row, because new ids start at 1.
                if (row == null || row.Length < 60 || BitConverter.ToUInt32(row, 0) != rowId)
                {
                    continue;
                }

                // These three fields keep only their low 16 bits.
                summary.FirstNameIndex = (ushort)BitConverter.ToUInt32(row, 24);
                summary.SecondNameIndex = (ushort)BitConverter.ToUInt32(row, 28);
                summary.ThirdNameIndex = (ushort)BitConverter.ToUInt32(row, 32);
                summary.FirstValue = BitConverter.ToUInt32(row, 36);
                summary.SecondValue = BitConverter.ToUInt32(row, 40);
                summary.ThirdValue = BitConverter.ToUInt32(row, 44);
                break;
            }

            return summary;
        }

        private static uint FindFieldValue(IList<byte[][]> tables, int tableIndex, uint id)
        {
            if (id == 0 || tables == null || tableIndex < 0 || tableIndex >= tables.Count || tables[tableIndex] == null)
            {
                return 0;
            }

            foreach (byte[] row in tables[tableIndex])
            {
                if (row != null && row.Length >= 12 && BitConverter.ToUInt32(row, 0) == id)
                {
                    // Returns field 8 of the first row with that id. A result of 0 means either no
                    // row or a stored 0.
                    return BitConverter.ToUInt32(row, 8);
                }
            }

            return 0;
        }

        private static bool TryFindFieldValue(IList<byte[][]> tables, int tableIndex, uint id, int fieldOffset,
            out uint value)
        {
            value = 0;
            if (tables == null || tableIndex < 0 || tableIndex >= tables.Count || tables[tableIndex] == null)
            {
                return false;
            }

            foreach (byte[] row in tables[tableIndex])
            {
                if (row == null || row.Length < 4 || BitConverter.ToUInt32(row, 0) != id)
                {
                    continue;
                }

                // A field outside the row reports "not found" instead of throwing.
                if (fieldOffset < 0 || fieldOffset > row.Length - 4)
                {
                    return false;
                }

                value = BitConverter.ToUInt32(row, fieldOffset);
                return true;
            }

            return false;
        }

        private static void PatchSectionFields(byte[] data, RecordSection section, ReferenceEntry filter,
            IList<byte[][]> tables)
        {
            if (data == null || section == null || filter == null || section.SlotOffsets == null || tables == null)
            {
                return;
            }

            // Patches go in this order: slot 2 from the filter, slot 0 from the name, slot 1 from
            // MainId. Each is written only when its lookup returns non-zero.
            if (section.Kind > 1 && section.SlotOffsets.Length > 2 && tables.Count > 2)
            {
                uint matchId = FindMatchingId(filter, tables[2]);
                if (matchId != 0)
                {
                    WriteSectionValue(data, section, 2, matchId);
                }
            }

            if (!string.IsNullOrEmpty(filter.RowName) && tables.Count > 0)
            {
                uint nameId = FindIdByName(tables[0], filter.RowName);
                if (nameId != 0)
                {
                    WriteSectionValue(data, section, 0, nameId);
                }
            }

            if (!filter.UseMainId || MainId == 0 || tables.Count <= 1)
            {
                return;
            }

            uint rootRef = FindIdByReference(tables[1], MainId);
            if (rootRef != 0)
            {
                WriteSectionValue(data, section, 1, rootRef);
            }
        }

        private static uint FindMatchingId(ReferenceEntry filter, byte[][] rows)
        {
            if (filter == null || filter.Value == 0 || rows == null)
            {
                return 0;
            }

            // Without filter.HasCriteria, the first two criteria both use Name and the third has no name.
            ushort firstIndex = LookupNameIndex(filter.HasCriteria ? filter.FirstName : filter.Name),
                secondIndex = LookupNameIndex(filter.HasCriteria ? filter.SecondName : filter.Name),
                thirdIndex = LookupNameIndex(filter.HasCriteria ? filter.ThirdName : null);
            foreach (byte[] row in rows)
            {
                // Each row has three criterion groups. The name index is the low 16 bits of the
                // field at 24/28/32, paired with the values at 36/40/44 and at 48/52/56.
                if (row == null || row.Length < 60 ||
                    !RecordMatches(row, 24, 36, 48, firstIndex, filter.FirstValue, filter.FirstExtra) ||
                    !RecordMatches(row, 28, 40, 52, secondIndex, filter.SecondValue, filter.SecondExtra) ||
                    !RecordMatches(row, 32, 44, 56, thirdIndex, filter.ThirdValue, filter.ThirdExtra))
                {
                    continue;
                }

                return BitConverter.ToUInt32(row, 0);
            }

            // The fallback pass looks for Value among the fields at 36, 40 and 44. It prefers a row
            // that also matches the name index and the value 24 bytes further on. Otherwise it
            // returns the first row where Value appeared, or 0.
            var baseIndex = LookupNameIndex(filter.Name);
            uint fallback = 0;
            foreach (byte[] row in rows)
            {
                if (row == null || row.Length < 48)
                {
                    continue;
                }

                for (int fieldOffset = 24; fieldOffset <= 32; fieldOffset += 4)
                {
                    if (BitConverter.ToUInt32(row, fieldOffset + 12) != filter.Value)
                    {
                        continue;
                    }

                    uint rowId = BitConverter.ToUInt32(row, 0);
                    if (fallback == 0)
                    {
                        fallback = rowId;
                    }

                    uint index = BitConverter.ToUInt32(row, fieldOffset);
                    if (baseIndex != 0 && (ushort)index != baseIndex)
                    {
                        continue;
                    }

                    uint expected = (fieldOffset == 28) ? filter.SecondExtra : ((fieldOffset == 24) ? filter.FirstExtra : filter.ThirdExtra);
                    if (expected != 0 && row.Length >= 60 && BitConverter.ToUInt32(row, fieldOffset + 24) != expected)
                    {
                        continue;
                    }

                    return rowId;
                }
            }

            return fallback;
        }

        private static ushort LookupNameIndex(string name)
        {
            ushort index = 0;
            if (!string.IsNullOrWhiteSpace(name) && NameToOrdinal != null)
            {
                NameToOrdinal.TryGetValue(name, out index);
            }

            return index;
        }

        private static bool RecordMatches(byte[] row, int indexOffset, int secondOffset, int thirdOffset,
            ushort index, uint second, uint third)
        {
            // Each zero criterion acts as a wildcard. That includes a name that LookupNameIndex
            // could not find.
            if (index == 0 && second == 0 && third == 0)
            {
                return true;
            }

            if (index != 0 && (ushort)BitConverter.ToUInt32(row, indexOffset) != index)
            {
                return false;
            }

            if (second != 0 && BitConverter.ToUInt32(row, secondOffset) != second)
            {
                return false;
            }

            return third == 0 || BitConverter.ToUInt32(row, thirdOffset) == third;
        }

        private static uint FindIdByReference(byte[][] rows, uint reference)
        {
            if (rows == null || reference == 0)
            {
                return 0;
            }

            foreach (byte[] row in rows)
            {
                if (row != null && row.Length >= 12 && BitConverter.ToUInt32(row, 8) == reference)
                {
                    return BitConverter.ToUInt32(row, 0);
                }
            }

            return 0;
        }

        private static uint FindIdByName(byte[][] rows, string name)
        {
            if (rows == null || string.IsNullOrEmpty(name) || IdToName == null)
            {
                return 0;
            }

            foreach (byte[] row in rows)
            {
                if (row == null || row.Length < 12)
                {
                    continue;
                }

                uint nameId = BitConverter.ToUInt32(row, 8);
                // Field 8 holds a name id, which is resolved through IdToName and compared
                // case-insensitively.
                if (!IdToName.TryGetValue(nameId, out string rowName) ||
                    !string.Equals(rowName, name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return BitConverter.ToUInt32(row, 0);
            }

            return 0;
        }

        private static void WriteSectionValue(byte[] data, RecordSection section, int slot, uint value)
        {
            if (slot < 0 || slot >= section.SlotOffsets.Length)
            {
                return;
            }

            // data must have the section's own layout, starting at Start. Slots out of range are
            // skipped silently.
            int offset = section.SlotOffsets[slot] - section.Start;
            if (offset < 0 || offset > data.Length - 4)
            {
                return;
            }

            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 4);
        }

        private static uint ResolveTypeId(uint id, string typeName)
        {
            // An explicit idRemap entry wins over the name-based rules below.
            if (idRemap != null && idRemap.TryGetValue(id, out uint mapped))
            {
                return mapped;
            }

            ushort typeIndex;
            if (string.Equals(typeName, a.Strings.wn(), StringComparison.OrdinalIgnoreCase) &&
                ((ushort)id == 10 || (ushort)id == 9))
            {
                typeIndex = 9;
            }
            else if (string.Equals(typeName, a.Strings.xz(), StringComparison.OrdinalIgnoreCase) &&
                     ((ushort)id == 13 || (ushort)id == 12))
            {
                typeIndex = 12;
            }
            else if (string.Equals(typeName, a.Strings.ya(), StringComparison.OrdinalIgnoreCase) &&
                     (ushort)id == 61)
            {
                typeIndex = 61;
            }
            else if (string.Equals(typeName, a.Strings.yb(), StringComparison.OrdinalIgnoreCase))
            {
                typeIndex = 342;
            }
            else if (string.Equals(typeName, a.Strings.yc(), StringComparison.OrdinalIgnoreCase))
            {
                typeIndex = 358;
            }
            else
            {
                return id;
            }

            // The upper 16 bits are kept and the low 16 are replaced. For example, 0x0003000A
            // under the first rule becomes 0x00030009.
            return (id & 4294901760u) | typeIndex;
        }

        private static string ReadUnicodeString(byte[] data, int offset)
        {
            if (data == null || offset < 0 || offset >= data.Length)
            {
                return string.Empty;
            }

            // The scan moves in 2-byte units up to a 00 00 pair or the end of the data. A
            // terminator right at offset gives an empty string.
            int end = offset;
            while (end + 1 < data.Length)
            {
                if (data[end] == 0 && data[end + 1] == 0)
                {
                    break;
                }

                end += 2;
            }

            return end > offset ? Encoding.Unicode.GetString(data, offset, end - offset) : string.Empty;
        }

        private static byte[] RemapEntries(byte[] data, uint ownerId)
        {
            if (data == null || data.Length < 45 || idRemap == null || idRemap.Count == 0)
            {
                return data;
            }

            // The work is done on a copy. Any exception while walking makes the method return the
            // untouched input, so a partial remap is never returned.
            var result = (byte[])data.Clone();
            try
            {
                int offset = 0;
                uint version = BitConverter.ToUInt32(result, offset);
                // The header count sits at byte 37. Each header then takes 52 + 4 + (48 or 8) +
                // (40 or 4) bytes. For example, mode 1 with version 0 takes 144 bytes.
                offset = 37;
                uint headerCount = ReadCount(result, ref offset);
                for (uint i = 0; i < headerCount; i++)
                {
                    CheckRange(result, offset, 56);
                    offset += 52;
                    uint mode = BitConverter.ToUInt32(result, offset);
                    offset += 4;
                    offset += mode == 1 ? 48 : 8;
                    offset += (version == 0) ? 40 : 4;
                    CheckRange(result, offset, 0);
                }

                uint entryCount = ReadCount(result, ref offset);
                for (uint e = 0; e < entryCount; e++)
                {
                    CheckRange(result, offset, 5);
                    // When DefaultId is 1, the first 4 bytes of each entry are set to 1.
                    if (DefaultId == 1)
                    {
                        Buffer.BlockCopy(BitConverter.GetBytes(1), 0, result, offset, 4);
                    }

                    offset += 5;
                    if (version != 0)
                    {
                        offset++;
                    }

                    uint fieldCount = ReadCount(result, ref offset);
                    var fieldIds = new List<ushort>();
                    for (uint f = 0; f < fieldCount; f++)
                    {
                        CheckRange(result, offset, 4);
                        fieldIds.Add(BitConverter.ToUInt16(result, offset));
                        offset += 2;
                        byte flags = result[offset++];
                        byte extraFlags = result[offset++];
                        if ((flags & 1) != 0)
                        {
                            CheckRange(result, offset, 4);
                            // The field is 4 bytes wide, and only its first 2 bytes are remapped.
                            if (TryRemapShort(BitConverter.ToUInt16(result, offset), out ushort remapped))
                            {
                                Buffer.BlockCopy(BitConverter.GetBytes(remapped), 0, result, offset, 2);
                            }

                            offset += 4;
                        }

                        if ((flags & 2) != 0)
                        {
                            offset += 4;
                        }

                        if ((flags & 4) != 0)
                        {
                            offset += 4;
                        }

                        if ((flags & 8) != 0)
                        {
                            offset += 4;
                        }

                        if ((flags & 16) != 0)
                        {
                            offset += 4;
                        }

                        if ((flags & 32) != 0)
                        {
                            offset += 4;
                        }

                        if ((flags & 64) != 0)
                        {
                            offset += 52;
                        }

                        if ((flags & 128) != 0)
                        {
                            CheckRange(result, offset, 4);
                            // An ownerId of 0 leaves the stored owner as it was.
                            if (ownerId != 0)
                            {
                                Buffer.BlockCopy(BitConverter.GetBytes(ownerId), 0, result, offset, 4);
                            }

                            offset += 4;
                        }

                        if ((extraFlags & 8) != 0)
                        {
                            // The count is in UTF-16 units, so twice that many bytes are skipped.
                            uint length = ReadCount(result, ref offset);
                            offset = checked(offset + (int)length * 2);
                        }

                        if ((extraFlags & 32) != 0)
                        {
                            CheckRange(result, offset, 1);
                            // A zero byte here means no block. A non-zero byte starts a 52-byte
                            // block.
                            if (result[offset] != 0)
                            {
                                offset += 52;
                            }
                        }

                        CheckRange(result, offset, 0);
                    }

                    uint pairCount = ReadCount(result, ref offset);
                    int pairStart = offset;
                    offset = checked(offset + (int)pairCount * 8);
                    // Pairs are 8 bytes each and are reordered using the field ids collected for
                    // this entry.
                    ReorderEntries(result, pairStart, pairCount, fieldIds);
                    uint trailerLength = ReadCount(result, ref offset);
                    // Skips trailerLength plus one bytes.
                    offset = checked(offset + ((int)trailerLength + 1));
                    CheckRange(result, offset, 0);
                }

                return result;
            }
            catch
            {
                return data;
            }
        }

        private static bool HasManifestEntries(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }

            string text = Encoding.UTF8.GetString(data);
            int position = 0, count = 0;
            while ((position = text.IndexOf(a.Strings.yf(), position, StringComparison.Ordinal)) >= 0)
            {
                // The block ends at the first '}' after its '{'. The key has to appear before that
                // point.
                int open = text.IndexOf('{', position);
                int close = (open < 0) ? -1 : text.IndexOf('}', open + 1);
                if (close < 0)
                {
                    return false;
                }

                int keyIndex = text.IndexOf(a.Strings.yd(), open, close - open, StringComparison.Ordinal);
                if (keyIndex < 0)
                {
                    return false;
                }

                int colon = text.IndexOf(':', keyIndex);
                int quoteStart = (colon < 0) ? -1 : text.IndexOf('"', colon + 1);
                int quoteEnd = (quoteStart < 0) ? -1 : text.IndexOf('"', quoteStart + 1);
                // Every occurrence must carry the key with exactly the expected quoted value. One
                // failure makes the whole result false, and zero occurrences is also false.
                if (quoteEnd < 0 || text.Substring(quoteStart + 1, quoteEnd - quoteStart - 1) != a.Strings.ye())
                {
                    return false;
                }

                count++;
                position = close + 1;
            }

            return count != 0;
        }

        private static bool HasFlaggedTerminalChunk(byte[] data)
        {
            if (data == null || data.Length < 20)
            {
                return false;
            }

            try
            {
                int offset = 4;
                // Chunks start at byte 4, each with an 8-byte id and length header. The first
                // chunk with id 1 decides the result from the int 6 bytes into its payload.
                while (offset <= data.Length - 8)
                {
                    uint chunkId = BitConverter.ToUInt32(data, offset);
                    int chunkLength = BitConverter.ToInt32(data, offset + 4);
                    offset += 8;
                    if (chunkId == 1)
                    {
                        CheckRange(data, offset, 10);
                        return BitConverter.ToInt32(data, offset + 6) == 0;
                    }

                    // Writing the check as a subtraction avoids the int overflow that offset +
                    // chunkLength could hit with a huge length.
                    if (chunkLength < 0 || offset > data.Length - chunkLength)
                    {
                        return false;
                    }

                    offset += chunkLength;
                }
            }
            catch
            {
            }

            return false;
        }

        private static void RegisterContentId(byte[] data)
        {
            if (data == null || data.Length < 5 || IdAlias == null || OrdinalNames == null)
            {
                return;
            }

            uint id = BitConverter.ToUInt32(data, 0);
            // The key is the Base64 of everything after the 4-byte id. Identical payloads
            // therefore share one canonical id: the first id seen with that payload. For example,
            // ids 5 and 9 with equal payloads both alias to 5.
            string key = Convert.ToBase64String(data, 4, data.Length - 4);
            if (!OrdinalNames.TryGetValue(key, out uint canonical))
            {
                canonical = id;
                OrdinalNames[key] = canonical;
            }

            IdAlias[id] = canonical;
        }
    }
}
