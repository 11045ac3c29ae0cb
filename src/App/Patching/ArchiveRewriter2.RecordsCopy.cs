using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using a;
namespace App.Patching {
internal static partial class ArchiveRewriter2 {
        /// <summary>
        /// Walks the same layout as ValidateStructure. Each record id must equal the next entry of
        /// PendingIds and is renumbered to its 1-based position there. Works on a clone, so the
        /// input is untouched when this throws.
        /// </summary>
        private static byte[] RewriteIdTable(byte[] data) {
            if (data == null || data.Length < 45 || PendingIds == null) {
                return data;
            }
            byte[] buffer = (byte[])data.Clone();
            try {
                int offset = 0;
                uint header = BitConverter.ToUInt32(buffer, offset);
                offset = 37;
                uint layerCount = ReadCount(buffer, ref offset);
                for (uint layer = 0u; layer < layerCount; layer += 1u) {
                    CheckRange(buffer, offset, 56);
                    offset += 52;
                    uint layerKind = BitConverter.ToUInt32(buffer, offset);
                    // Layer size is 52 fixed bytes, a 4-byte kind, then 48 bytes for kind 1 or 8
                    // otherwise, then 40 when the header is 0 or 4 otherwise. For example, kind 1
                    // with header 0 takes 52+4+48+40 = 144 bytes.
                    offset += 4 + ((layerKind == 1u) ? 48 : 8);
                    offset += ((header == 0u) ? 40 : 4);
                    CheckRange(buffer, offset, 0);
                }
                uint recordCount = ReadCount(buffer, ref offset);
                // The count must fit an int, and enough resolved ids must remain. For example,
                // with PendingIndex 8 of 10 ids at most 2 records are allowed. Subtracting avoids
                // overflowing PendingIndex + count.
                if (recordCount > int.MaxValue || PendingIndex > PendingIds.Count - (int)recordCount) {
                    throw new InvalidDataException(Strings.wj());
                }
                uint record = 0u;
                while (record < recordCount) {
                    CheckRange(buffer, offset, 5);
                    uint expectedId = PendingIds[PendingIndex];
                    if (BitConverter.ToUInt32(buffer, offset) != expectedId) {
                        throw new InvalidDataException(Strings.wk());
                    }
                    // The first resolved id becomes 1, the second 2, and so on. PendingIndex
                    // persists across calls, so numbering continues from block to block.
                    Buffer.BlockCopy(BitConverter.GetBytes((uint)(PendingIndex + 1)), 0, buffer, offset, 4);
                    PendingIndex++;
                    offset += 5;
                    // A non-zero header adds one byte per record. Both walkers must skip it
                    // identically, or the final length check fails.
                    if (header != 0u) {
                        offset++;
                    }
                    uint fieldCount = ReadCount(buffer, ref offset);
                    for (uint field = 0u; field < fieldCount; field += 1u) {
                        CheckRange(buffer, offset, 4);
                        offset += 2;
                        byte flags = buffer[offset++];
                        byte extraFlags = buffer[offset++];
                        // Each set flag bit adds an optional value: 4 bytes, or 52 for bit 64. For
                        // example, flags 0x41 add 4+52 = 56 bytes after the 4-byte field head.
                        if ((flags & 1) != 0) {
                            offset += 4;
                        }
                        if ((flags & 2) != 0) {
                            offset += 4;
                        }
                        if ((flags & 4) != 0) {
                            offset += 4;
                        }
                        if ((flags & 8) != 0) {
                            offset += 4;
                        }
                        if ((flags & 16) != 0) {
                            offset += 4;
                        }
                        if ((flags & 32) != 0) {
                            offset += 4;
                        }
                        if ((flags & 64) != 0) {
                            offset += 52;
                        }
                        if ((flags & 128) != 0) {
                            offset += 4;
                        }
                        if ((extraFlags & 8) != 0) {
                            uint pointCount = ReadCount(buffer, ref offset);
                            offset = checked(offset + (int)pointCount * 2);
                        }
                        if ((extraFlags & 32) != 0) {
                            CheckRange(buffer, offset, 1);
                            if (buffer[offset] != 0) {
                                offset += 52;
                            }
                        }
                        CheckRange(buffer, offset, 0);
                    }
                    uint pairCount = ReadCount(buffer, ref offset);
                    offset = checked(offset + (int)pairCount * 8);
                    uint nameLength = ReadCount(buffer, ref offset);
                    // Name bytes plus one trailing byte.
                    offset = checked(offset + ((int)nameLength + 1));
                    CheckRange(buffer, offset, 0);
                    record += 1u;
                }
                // The table must end exactly at the buffer end; any leftover bytes mean the layout
                // was misread.
                if (offset != buffer.Length) {
                    throw new InvalidDataException(Strings.wl());
                }
                return buffer;
            } catch (InvalidDataException) {
                throw;
            } catch (Exception error) {
                throw new InvalidDataException(Strings.wm(), error);
            }
        }

        /// <summary>
        /// Entries start at offset 12, with the count at 8. Each entry is an 8-byte head (size at
        /// +4) followed by a body of at least 26 bytes: id at 0, UTF-16 name at 22. A malformed
        /// entry stops the loop and keeps what was already mapped.
        /// </summary>
        private static void ApplyIdMap(byte[] data) {
            if (data == null || data.Length < 20) {
                return;
            }
            // A negative count, or one above 100000, is taken as a different layout and left
            // alone.
            int count = BitConverter.ToInt32(data, 8);
            if (count < 0 || count > 100000) {
                return;
            }
            if (!ReplaceCache) {
                BuildIdMap(data, count);
            }
            int offset = 12;
            for (int i = 0; i < count; i++) {
                if (offset > data.Length - 8) {
                    return;
                }
                int size = BitConverter.ToInt32(data, offset + 4);
                int body = offset + 8;
                // Comparing against Length - size avoids overflowing body + size.
                if (size < 26 || body > data.Length - size) {
                    return;
                }
                uint id = BitConverter.ToUInt32(data, body);
                string name = ReadUnicodeString(data, body + 22);
                uint mapped = ReplaceCache ? id : ResolveTypeId(id, name);
                idRemap[id] = mapped;
                RegisterNameId(name, mapped);
                offset = body + size;
            }
        }

        /// <summary>
        /// Copies the 12-byte header unchanged, since the entry count does not change. Any
        /// malformed entry returns the original data and discards the partial output.
        /// </summary>
        private static byte[] RebuildWithOverrides(byte[] data) {
            if (data == null || data.Length < 20 || idRemap == null || idRemap.Count == 0) {
                return data;
            }
            int count = BitConverter.ToInt32(data, 8);
            if (count < 0 || count > 100000) {
                return data;
            }
            int offset = 12;
            using (MemoryStream output = new MemoryStream()) {
                output.Write(data, 0, 12);
                for (int i = 0; i < count; i++) {
                    if (offset > data.Length - 8) {
                        return data;
                    }
                    int size = BitConverter.ToInt32(data, offset + 4);
                    int body = offset + 8;
                    if (size < 26 || body > data.Length - size) {
                        return data;
                    }
                    uint key = BitConverter.ToUInt32(data, body);
                    byte[] cached;
                    // A cached body replaces the entry whole and takes precedence over idRemap. It
                    // needs the same 26-byte minimum as an entry.
                    if (ChunkData != null && ChunkData.TryGetValue(key, out cached) && cached != null && cached.Length >= 26) {
                        output.Write(data, offset, 4);
                        output.Write(BitConverter.GetBytes(cached.Length), 0, 4);
                        output.Write(cached, 0, cached.Length);
                    } else {
                        byte[] entry = CopySegment(data, body, size);
                        uint mapped;
                        if (idRemap.TryGetValue(key, out mapped)) {
                            Buffer.BlockCopy(BitConverter.GetBytes(mapped), 0, entry, 0, 4);
                        }
                        output.Write(data, offset, 4);
                        output.Write(BitConverter.GetBytes(entry.Length), 0, 4);
                        output.Write(entry, 0, entry.Length);
                    }
                    offset = body + size;
                }
                return output.ToArray();
            }
        }

        private static void RegisterNameId(string name, uint id) {
            if (NameToOrdinal == null || string.IsNullOrWhiteSpace(name)) {
                return;
            }
            // Only the low 16 bits are kept, and the first id registered for a name wins.
            ushort value = (ushort)id;
            if (!NameToOrdinal.ContainsKey(name)) {
                NameToOrdinal[name] = value;
            }
        }

        private static string BuildVersionTag(byte[] data) {
            if (data == null) {
                return null;
            }
            // When word 8 is 16, fields start 24 bytes later. For example, the kind byte then sits
            // at 51 and the parts at 59..62.
            int baseOffset = (data.Length >= 28 && BitConverter.ToUInt32(data, 8) == 16u) ? 24 : 0;
            if (data.Length < baseOffset + 38 || BitConverter.ToUInt32(data, baseOffset + 4) != 1300u) {
                return null;
            }
            byte kind = data[baseOffset + 27];
            // Kind 2 yields four parts from bytes 35..38; kinds 3 and 5 yield three.
            if (kind == 2 && data.Length >= baseOffset + 39) {
                return Strings.wo() + data[baseOffset + 35].ToString() + Strings.wp() + data[baseOffset + 36].ToString() + Strings.wp() + data[baseOffset + 37].ToString() + Strings.wp() + data[baseOffset + 38].ToString();
            }
            if ((kind == 3 || kind == 5) && data.Length >= baseOffset + 38) {
                return Strings.wq() + data[baseOffset + 35].ToString() + Strings.wp() + data[baseOffset + 36].ToString() + Strings.wp() + data[baseOffset + 37].ToString();
            }
            return null;
        }

        private static string BuildGuidTag(byte[] data) {
            string text = BuildVersionTag(data);
            if (string.IsNullOrEmpty(text) || data == null) {
                return null;
            }
            // Needs a version tag first. The 16 bytes at base+44 are read with Guid(byte[]), which
            // takes the first three fields little-endian. A non-empty guid always appends four
            // version bytes.
            int baseOffset = (data.Length >= 28 && BitConverter.ToUInt32(data, 8) == 16u) ? 24 : 0;
            int guidOffset = baseOffset + 44;
            // Written this way to avoid overflowing guidOffset + 16.
            if (guidOffset > data.Length - 16) {
                return null;
            }
            byte[] guidBytes = new byte[16];
            Buffer.BlockCopy(data, guidOffset, guidBytes, 0, guidBytes.Length);
            Guid guid = new Guid(guidBytes);
            if (guid == Guid.Empty) {
                return text + Strings.wr() + Guid.Empty.ToString(Strings.ws());
            }
            return Strings.wt() + guid.ToString(Strings.ws()) + Strings.wu() + data[baseOffset + 35].ToString() + Strings.wp() + data[baseOffset + 36].ToString() + Strings.wp() + data[baseOffset + 37].ToString() + Strings.wp() + data[baseOffset + 38].ToString();
        }

        /// <summary>
        /// Dispatches on the original chunk tag. A vw payload that was already rewritten only
        /// updates DefaultId.
        /// </summary>
        internal static byte[] TransformByKind(string kind, byte[] data) {
            if (kind == Strings.vw()) {
                if (ReplaceCache && data != null && data.Length >= 8 && Encoding.ASCII.GetString(data, 0, 4) == Strings.vw()) {
                    ReadRecordLimit(data);
                    return data;
                }
                data = RemapEntryIds(data);
                byte[] converted = ConvertLegacyBlob(data);
                if (converted != null) {
                    // Set only when the legacy conversion succeeds. It enables RewriteIdTable for
                    // targets 21 and up.
                    NeedsRebuild = true;
                    ReadRecordLimit(converted);
                    return converted;
                }
                byte[] rebuilt = RebuildBinary(data);
                if (rebuilt != null) {
                    ReadRecordLimit(rebuilt);
                    return rebuilt;
                }
                ReadRecordLimit(data);
            }
            if (kind == Strings.wz()) {
                // Computed before normalization, from the data as received.
                bool tagged = HasOneTaggedChunk(data);
                byte[] container = NormalizeContainer(data);
                // A returned array identical to the input means nothing changed. A placeholder
                // chunk is then inserted and normalization runs again.
                if (container == data) {
                    container = InsertPlaceholderChunk(container);
                    container = NormalizeContainer(container);
                }
                container = RewriteVersionedTable(container);
                container = RewriteFlaggedTable(container);
                if (!tagged) {
                    container = RewriteOrderedTable(container);
                }
                data = (tagged ? container : RebuildHintTable(container));
                data = BuildFixedHeaderTable(data);
                data = BuildCompactHeader(data);
                if (!HasLegacyIndex) {
                    data = AdjustTableValues(data);
                }
            } else if (kind == Strings.we()) {
                // The index advances even when conversion fails. It names the dump files and
                // appears in the error message.
                int index = TableCount++;
                uint savedFirst = (data != null && data.Length >= 16) ? BitConverter.ToUInt32(data, 0) : 0u;
                uint savedSecond = (data != null && data.Length >= 16) ? BitConverter.ToUInt32(data, 4) : 0u;
                uint savedFourth = (data != null && data.Length >= 16) ? BitConverter.ToUInt32(data, 12) : 0u;
                // Header words 0, 4 and 12 are saved before conversion and written back at the end
                // when extended data is present. Bytes 8..11 are not restored.
                bool restoreHeader = HasLegacyIndex && data != null && data.Length >= 16;
                bool hasHeaderReferences = restoreHeader && savedSecond != uint.MaxValue && savedFourth != uint.MaxValue;
                bool hasManifest = HasManifestEntries(data);
                // A source at version 22 or later goes through both conversions, the v22 one
                // first.
                if (SourceVersion >= 22) {
                    data = Upgrader.RestoreRecords(data);
                }
                if (SourceVersion >= 17) {
                    data = Upgrader.RewriteRecordTypes(data);
                }
                byte[] original = data;
                // Snapshot of the counters that ConvertRecords and RewriteIdTable advance. Each
                // failed validation rolls back to these values.
                int savedItemCount = ItemCount;
                int savedPendingIndex = PendingIndex;
                data = ConvertRecords(data);
                if (HasLegacyIndex) {
                    data = PreserveFields(original, data);
                }
                data = RemapEntries(data, hasManifest ? MainId : 0u);
                if (HasLegacyIndex) {
                    data = MergeWithSource(data, original, savedItemCount, hasHeaderReferences);
                }
                if (HasLegacyIndex && FormatVersion == 22 && Environment.GetEnvironmentVariable(Strings.xa()) == Strings.xb()) {
                    data = PatchFromSource(original, data, index, savedItemCount);
                }
                // The counters as the first-pass output consumed them.
                int firstItemCount = ItemCount;
                int firstPendingIndex = PendingIndex;
                try {
                    if (FormatVersion >= 21 && NeedsRebuild && data != null) {
                        data = RewriteIdTable(data);
                        firstPendingIndex = PendingIndex;
                    }
                    // The restore runs after every rewrite. ValidateStructure reads word 0 to choose
                    // the layer and record layout, so it checks the restored header.
                    if (restoreHeader && data != null && data.Length >= 16) {
                        Buffer.BlockCopy(BitConverter.GetBytes(savedFirst), 0, data, 0, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(savedSecond), 0, data, 4, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(savedFourth), 0, data, 12, 4);
                    }
                    ValidateStructure(data, DefaultId);
                } catch (InvalidDataException error) {
                    ItemCount = savedItemCount;
                    PendingIndex = savedPendingIndex;
                    string detail = Strings.xc();
                    // The retry passes true to ConvertRecords. If it returns the same array, there
                    // is no alternative and the retry is skipped. The retry pipeline omits
                    // MergeWithSource, the override and the header restore.
                    byte[] retry = ConvertRecords(original, true);
                    if (retry != original) {
                        if (HasLegacyIndex) {
                            retry = PreserveFields(original, retry);
                        }
                        retry = RemapEntries(retry, hasManifest ? MainId : 0u);
                        try {
                            if (FormatVersion >= 21 && NeedsRebuild) {
                                retry = RewriteIdTable(retry);
                            }
                            ValidateStructure(retry, DefaultId);
                            if (UseCompression && FormatVersion <= 17) {
                                NeedsTempCopy = true;
                            }
                            return retry;
                        } catch (InvalidDataException) {
                            ItemCount = savedItemCount;
                            PendingIndex = savedPendingIndex;
                        }
                    }
                    if (retry == null) {
                        detail = Strings.xd();
                    } else if (retry == original) {
                        detail = Strings.xe();
                    } else {
                        // Validation again, only to capture the retry's own error message for the
                        // report.
                        try {
                            ValidateStructure(retry, DefaultId);
                        } catch (InvalidDataException retryError) {
                            detail = retryError.Message;
                        }
                    }
                    // Dumps the original, the first-pass output, the retry and both messages; null
                    // arrays become empty files. Write failures are swallowed so the conversion
                    // error still surfaces.
                    string dumpFolder = Environment.GetEnvironmentVariable(Strings.xf());
                    if (!string.IsNullOrEmpty(dumpFolder)) {
                        try {
                            Directory.CreateDirectory(dumpFolder);
                            string basePath = Path.Combine(dumpFolder, Strings.xg() + index.ToString(Strings.xh()));
                            File.WriteAllBytes(basePath + Strings.xi(), original ?? new byte[0]);
                            File.WriteAllBytes(basePath + Strings.xj(), data ?? new byte[0]);
                            File.WriteAllBytes(basePath + Strings.xk(), retry ?? new byte[0]);
                            File.WriteAllText(basePath + Strings.xl(), error.Message + Environment.NewLine + detail);
                        } catch {
                        }
                    }
                    // xm is the suffix of ValidateStructure's trailing-bytes message. In legacy
                    // mode that error alone is tolerated, and the first-pass output is kept with the
                    // counters it consumed.
                    if (UseCompression && data != null && error.Message.IndexOf(Strings.xm(), StringComparison.Ordinal) >= 0) {
                        ItemCount = firstItemCount;
                        PendingIndex = firstPendingIndex;
                        return data;
                    }
                    throw new InvalidDataException(Strings.xn() + index.ToString() + Strings.xo() + error.Message + Strings.xp() + detail + Strings.xq(), error);
                }
            } else if (kind == Strings.xr() && FormatVersion >= 21) {
                if (!IsMarkedBlob(data)) {
                    data = Upgrader.BuildCompactHeader(data);
                }
            } else if (kind == Strings.ti() && data != null && data.Length > 28 && (FormatVersion >= 21 || (data[24] == 204 && data[25] == 6 && data[28] == 56))) {
                if (HasLegacyIndex) {
                    data = StripMarkers(data);
                } else {
                    data = (byte[])data.Clone();
                    data[24] = 20;
                    data[25] = 5;
                    data[28] = 0;
                }
            } else if (kind == Strings.tu() && FormatVersion >= 21 && data != null && data.Length >= 20) {
                uint id = BitConverter.ToUInt32(data, 0);
                uint mapped = ResolveTypeId(id, ReadUnicodeString(data, 18));
                // idRemap is updated even when the cached copy is returned. The cache is cloned so
                // it stays unchanged.
                idRemap[id] = mapped;
                byte[] cached;
                if (ChunkData != null && ChunkData.TryGetValue(id, out cached) && cached != null && cached.Length >= 20) {
                    return (byte[])cached.Clone();
                }
                if (mapped != id) {
                    data = (byte[])data.Clone();
                    Buffer.BlockCopy(BitConverter.GetBytes(mapped), 0, data, 0, 4);
                }
            } else if (kind == Strings.vz() || kind == Strings.wa()) {
                if (!UseCompression) {
                    data = AddChecksumHeader(kind, data);
                }
                // MainId comes from the first qualifying wa chunk, read after AddChecksumHeader
                // has run.
                if (kind == Strings.wa() && MainId == 0u && HasFlaggedTerminalChunk(data)) {
                    MainId = BitConverter.ToUInt32(data, 0);
                }
                if (kind == Strings.wa()) {
                    RegisterContentId(data);
                }
            } else if (kind == Strings.xs()) {
                data = NormalizeEntryCount(data);
            }
            return data;
        }

        private static bool IsMarkedBlob(byte[] data) {
            return data != null && data.Length >= 6 && data[0] == 20 && data[1] == 5 && data[4] == 123 && data[5] == 32;
        }

        /// <summary>
        /// CachedBlob and HasHeader are cleared on entry, so each affects only the next call.
        /// </summary>
        private static byte[] StripMarkers(byte[] data) {
            byte[] cached = CachedBlob;
            CachedBlob = null;
            bool hadHeader = HasHeader;
            HasHeader = false;
            if (data.Length >= 29 && data[24] == 204 && data[25] == 6 && data[26] == 0 && data[27] == 0) {
                byte[] result = (byte[])data.Clone();
                result[24] = 20;
                result[25] = 5;
                for (int i = 28; i < 32 && i < result.Length; i++) {
                    result[i] = 0;
                }
                // For a 96-byte result whose bytes 40..95 match the cached tail, those bytes are
                // cleared and 1.0 doubles are written at 40 and 72.
                if (result.Length == 96 && cached != null && cached.Length == 56 && MatchesBytes(result, 40, cached, 0, 56)) {
                    Array.Clear(result, 40, 56);
                    Buffer.BlockCopy(BitConverter.GetBytes(1.0), 0, result, 40, 8);
                    Buffer.BlockCopy(BitConverter.GetBytes(1.0), 0, result, 72, 8);
                } else if (result.Length == 96 && hadHeader) {
                    Array.Clear(result, 56, 8);
                    Array.Clear(result, 80, 8);
                }
                return result;
            }
            byte[] patched = null;
            byte[] tail = null;
            // Scans for the 4-byte marker followed by 56 or 307. The data is cloned on the first
            // hit, and each hit is patched and skipped as 8 bytes.
            for (int pos = 32; pos + 8 <= data.Length; pos++) {
                if (data[pos] == 204 && data[pos + 1] == 6 && data[pos + 2] == 0 && data[pos + 3] == 0) {
                    uint marker = BitConverter.ToUInt32(data, pos + 4);
                    if (marker == 56u || marker == 307u) {
                        if (patched == null) {
                            patched = (byte[])data.Clone();
                        }
                        patched[pos] = 20;
                        patched[pos + 1] = 5;
                        for (int k = pos + 4; k < pos + 8; k++) {
                            patched[k] = 0;
                        }
                        // When this record ends at the buffer end, its last 56 bytes are kept for
                        // the next call. For example, with 200 bytes and the marker at 128, bytes
                        // 144..199 are kept.
                        if (marker == 56u && pos + 72 == data.Length) {
                            tail = new byte[56];
                            Buffer.BlockCopy(data, pos + 16, tail, 0, 56);
                        }
                        pos += 7;
                    }
                }
            }
            CachedBlob = tail;
            return patched ?? data;
        }

        private static bool MatchesBytes(byte[] left, int leftOffset, byte[] right, int rightOffset, int count) {
            // Out-of-range input returns false instead of throwing; a count of 0 returns true.
            if (left == null || right == null || leftOffset < 0 || rightOffset < 0 || count < 0 || leftOffset + count > left.Length || rightOffset + count > right.Length) {
                return false;
            }
            for (int i = 0; i < count; i++) {
                if (left[leftOffset + i] != right[rightOffset + i]) {
                    return false;
                }
            }
            return true;
        }

        private static void ReadRecordLimit(byte[] data) {
            if (data == null || data.Length < 4) {
                return;
            }
            int offset = (data.Length >= 8 && Encoding.ASCII.GetString(data, 0, 4) == Strings.vw()) ? 4 : 0;
            if (offset > data.Length - 4) {
                return;
            }
            uint limit = BitConverter.ToUInt32(data, offset);
            // Values above 100000 are ignored, leaving DefaultId unchanged.
            if (limit <= 100000u) {
                DefaultId = limit;
            }
        }

        /// <summary>
        /// Same layout rules as RewriteIdTable, so a change to one walker needs the same change in
        /// the other. A maxId of 0 disables the id check.
        /// </summary>
        private static void ValidateStructure(byte[] data, uint maxId) {
            if (data == null || data.Length < 45) {
                throw new InvalidDataException(Strings.xt());
            }
            try {
                int offset = 0;
                uint header = BitConverter.ToUInt32(data, offset);
                offset = 37;
                uint layerCount = ReadCount(data, ref offset);
                for (uint layer = 0u; layer < layerCount; layer += 1u) {
                    CheckRange(data, offset, 56);
                    offset += 52;
                    uint layerKind = BitConverter.ToUInt32(data, offset);
                    offset += 4;
                    offset += ((layerKind == 1u) ? 48 : 8);
                    offset += ((header == 0u) ? 40 : 4);
                    CheckRange(data, offset, 0);
                }
                uint recordCount = ReadCount(data, ref offset);
                for (uint record = 0u; record < recordCount; record += 1u) {
                    CheckRange(data, offset, 5);
                    uint recordId = BitConverter.ToUInt32(data, offset);
                    if (maxId != 0u && recordId > maxId) {
                        throw new InvalidDataException(Strings.xu() + recordId.ToString() + Strings.xv() + maxId.ToString() + Strings.xw());
                    }
                    offset += 5;
                    if (header != 0u) {
                        offset++;
                    }
                    uint fieldCount = ReadCount(data, ref offset);
                    for (uint field = 0u; field < fieldCount; field += 1u) {
                        CheckRange(data, offset, 4);
                        offset += 2;
                        byte flags = data[offset++];
                        byte extraFlags = data[offset++];
                        if ((flags & 1) != 0) {
                            offset += 4;
                        }
                        if ((flags & 2) != 0) {
                            offset += 4;
                        }
                        if ((flags & 4) != 0) {
                            offset += 4;
                        }
                        if ((flags & 8) != 0) {
                            offset += 4;
                        }
                        if ((flags & 16) != 0) {
                            offset += 4;
                        }
                        if ((flags & 32) != 0) {
                            offset += 4;
                        }
                        if ((flags & 64) != 0) {
                            offset += 52;
                        }
                        if ((flags & 128) != 0) {
                            offset += 4;
                        }
                        CheckRange(data, offset, 0);
                        if ((extraFlags & 8) != 0) {
                            uint pointCount = ReadCount(data, ref offset);
                            offset = checked(offset + (int)pointCount * 2);
                            CheckRange(data, offset, 0);
                        }
                        if ((extraFlags & 32) != 0) {
                            CheckRange(data, offset, 1);
                            if (data[offset] != 0) {
                                offset += 52;
                            }
                            CheckRange(data, offset, 0);
                        }
                    }
                    uint pairCount = ReadCount(data, ref offset);
                    offset = checked(offset + (int)pairCount * 8);
                    CheckRange(data, offset, 0);
                    uint nameLength = ReadCount(data, ref offset);
                    offset = checked(offset + ((int)nameLength + 1));
                    CheckRange(data, offset, 0);
                }
                if (offset != data.Length) {
                    // The message ends with xm, which TransformByKind tests for in legacy mode.
                    throw new InvalidDataException(Strings.xx() + (data.Length - offset).ToString() + Strings.xm());
                }
            } catch (InvalidDataException) {
                throw;
            } catch (Exception error) {
                throw new InvalidDataException(Strings.xy(), error);
            }
        }

        /// <summary>
        /// Accepts only a 3064-byte vw blob carrying seven fixed words. Dropping source bytes
        /// 280..339 turns the 3060-byte body into 3000 bytes.
        /// </summary>
        private static byte[] ConvertLegacyBlob(byte[] data) {
            if (data == null || data.Length != 3064 || Encoding.ASCII.GetString(data, 0, 4) != Strings.vw()) {
                return null;
            }
            byte[] source = CopySegment(data, 4, data.Length - 4);
            if (BitConverter.ToUInt32(source, 0) != 46u || BitConverter.ToUInt32(source, 4) != 2u || BitConverter.ToUInt32(source, 128) != 2u || BitConverter.ToUInt32(source, 156) != 3u || BitConverter.ToUInt32(source, 340) != 2u || BitConverter.ToUInt32(source, 368) != 2u || BitConverter.ToUInt32(source, 476) != 1u) {
                return null;
            }
            byte[] target = new byte[3000];
            Buffer.BlockCopy(source, 0, target, 0, 280);
            Buffer.BlockCopy(source, 340, target, 280, source.Length - 340);
            // The source holds 3 at 156 (checked above); the output holds 2.
            Buffer.BlockCopy(BitConverter.GetBytes(2), 0, target, 156, 4);
            int[,] patches = new int[,] {
                {
                    76,
                    1
                },
                {
                    140,
                    6
                },
                {
                    180,
                    0
                },
                {
                    184,
                    9
                },
                {
                    188,
                    8782182
                },
                {
                    192,
                    11665417
                },
                {
                    196,
                    42333
                },
                {
                    200,
                    216031
                },
                {
                    204,
                    42333
                },
                {
                    240,
                    0
                },
                {
                    244,
                    9
                },
                {
                    248,
                    8782182
                },
                {
                    252,
                    11665417
                },
                {
                    284,
                    7
                },
                {
                    296,
                    8
                },
                {
                    312,
                    9
                },
                {
                    364,
                    10
                },
                {
                    420,
                    11
                },
                {
                    596,
                    12
                }
            };
            for (int i = 0; i < patches.GetLength(0); i++) {
                Buffer.BlockCopy(BitConverter.GetBytes(patches[i, 1]), 0, target, patches[i, 0], 4);
            }
            int offset = 4;
            int[] leadingSizes = new int[] {
                60,
                12,
                60,
                12,
                52,
                152,
                784
            };
            for (int group = 0; group < leadingSizes.Length; group++) {
                int itemCount = BitConverter.ToInt32(target, offset);
                // Each group is a count followed by fixed-size items. For example, a count of 2 in
                // the first group spans 4+2*60 = 124 bytes.
                offset += 4 + itemCount * leadingSizes[group];
            }
            int entryCount = BitConverter.ToInt32(target, offset);
            offset += 4;
            for (int entry = 0; entry < entryCount; entry++) {
                // For example, an entry whose word at +44 is non-zero spans 48+68 = 116 bytes.
                int entrySize = 48 + ((BitConverter.ToInt32(target, offset + 44) == 0) ? 12 : 68);
                offset += entrySize;
            }
            int[] trailingSizes = new int[] {
                16,
                36,
                28,
                12
            };
            for (int group = 0; group < trailingSizes.Length; group++) {
                int itemCount = BitConverter.ToInt32(target, offset);
                offset += 4 + itemCount * trailingSizes[group];
            }
            for (int section = 0; section < 46; section++) {
                int level = BitConverter.ToInt32(target, offset);
                int nameLength = BitConverter.ToInt32(target, offset + 20);
                // Level 1 has 2 slots, level 2 has 7 and level 3 or more has 12. Slots start after
                // the UTF-16 name, which is 2 bytes per character.
                int slotCount = 2 + ((level > 1) ? 5 : 0) + ((level > 2) ? 5 : 0);
                int slotStart = offset + 24 + nameLength * 2;
                for (int slot = 0; slot < slotCount; slot++) {
                    int slotOffset = slotStart + slot * 4;
                    uint value = BitConverter.ToUInt32(target, slotOffset);
                    uint mapped = MapIdValue(section, slot, value);
                    if (mapped != value) {
                        Buffer.BlockCopy(BitConverter.GetBytes(mapped), 0, target, slotOffset, 4);
                    }
                }
                offset = slotStart + slotCount * 4;
            }
            byte[] result = new byte[target.Length + 4];
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(Strings.vw()), 0, result, 0, 4);
            Buffer.BlockCopy(target, 0, result, 4, target.Length);
            return result;
        }

        /// <summary>
        /// Slots 0..2 give section 0 its own values, and slots 3..4 single out section 1. For
        /// example, section 1 slot 3 maps to 8 while section 5 slot 3 maps to 7. Slots past 6 keep
        /// their value.
        /// </summary>
        private static uint MapIdValue(int section, int slot, uint value) {
            if (slot == 0) {
                if (section == 0) {
                    return 2u;
                }
                return 1u;
            } else if (slot == 1) {
                if (section == 0) {
                    return 4u;
                }
                return 3u;
            } else if (slot == 2) {
                if (section == 0) {
                    return 5u;
                }
                return 6u;
            } else if (slot == 3) {
                if (section != 1) {
                    return 7u;
                }
                return 8u;
            } else if (slot == 4) {
                if (section != 1) {
                    return 9u;
                }
                return 10u;
            } else if (slot == 5) {
                return 11u;
            } else {
                if (slot != 6) {
                    return value;
                }
                return 12u;
            }
        }
}
}
