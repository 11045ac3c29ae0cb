using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Resources;

namespace App.Patching
{
    internal static class ArchiveRewriter
    {
        [ThreadStatic] private static ushort _resolvedLunaObjectLibrary;

        private const uint LinkableMarker = 877_807_171u;

        private static readonly byte[][] InsertedBlocks = new byte[][] { Convert.FromBase64String(StringTable.GetString356()), Convert.FromBase64String(StringTable.GetString357()), Convert.FromBase64String(StringTable.GetString358()) };

        public static void RewriteArchive(string aroFilePath, string extensionDir)
        {
            List<ArchiveEntry> entries = ReadArchiveEntries(aroFilePath);
            ArchiveEntry manifest = entries.FirstOrDefault(e => e.EntryName == StringTable.GetString129());
            ArchiveEntry catalog = entries.FirstOrDefault(e => e.EntryName == StringTable.GetString59());
            // Both entries must exist before anything is changed. A missing one aborts with no
            // file written.
            if (manifest == null || catalog == null) throw new InvalidDataException(StringTable.GetString314());

            // The binary entry goes through the non-writing path (forWriting false), which
            // converts payloads and may reorder nodes. PatchBinaryImageDefault is the writing-path
            // entry point.
            manifest.EntryData = RewriteCatalog(manifest.EntryData, false);
            // IsCompressed true makes the entry get written with NoCompression below, so the
            // rewritten binary entry is always stored uncompressed.
            manifest.IsCompressed = true;
            string catalogText = Encoding.UTF8.GetString(catalog.EntryData);
            // The three regex passes run in order, and each sees the output of the one before.
            // ValidatePackage later requires the replacement text of the first pass to be present,
            // so that pass must keep producing it.
            catalogText = Regex.Replace(catalogText, StringTable.GetString315(), StringTable.GetString316());
            catalogText = Regex.Replace(catalogText, StringTable.GetString317(), StringTable.GetString318());
            catalogText = Regex.Replace(catalogText, StringTable.GetString319(), StringTable.GetString320());
            catalog.EntryData = Encoding.UTF8.GetBytes(catalogText);
            // These two entries are dropped from the package entirely. Ordered and ValidatePackage
            // do not depend on them.
            entries.RemoveAll(e => e.EntryName == StringTable.GetString502() || e.EntryName == StringTable.GetString503());

            // The temporary archive sits next to the target path, so the later File.Move stays on
            // the same volume. The GUID makes a name clash unlikely, and FileMode.CreateNew fails
            // rather than overwrite an existing file.
            string temp = extensionDir + StringTable.GetString181() + Guid.NewGuid().ToString(StringTable.GetString49()) + StringTable.GetString50();
            try
            {
                using (FileStream output = new FileStream(temp, FileMode.CreateNew))
                using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, false, Encoding.UTF8))
                {
                    // Entries are written in priority order, with unlisted entries last.
                    foreach (ArchiveEntry entry in Ordered(entries))
                    {
                        // Entries read as stored (uncompressed size equal to compressed size) are
                        // written back with NoCompression. Everything else uses Fastest.
                        using (Stream stream = zip.CreateEntry(entry.EntryName, entry.IsCompressed ? CompressionLevel.NoCompression : CompressionLevel.Fastest).Open())
                        {
                            stream.Write(entry.EntryData, 0, entry.EntryData.Length);
                        }
                    }
                }
                // Validation reopens the finished file from disk, so it checks what was actually
                // written, not the in-memory entries. It throws before the installed file is
                // touched.
                ValidatePackage(temp);
                // The temp file is consumed by a move here. On success it no longer exists, and
                // the finally block has nothing to delete.
                ReplaceVerifiedExtension(temp, extensionDir);
            }
            finally
            {
                // This cleanup only matters after an exception. A failed delete is ignored so the
                // original exception still propagates.
                if (File.Exists(temp))
                {
                    try { File.Delete(temp); } catch { }
                }
            }
        }

        /// <summary>
        /// Swaps the verified temp file into place. The existing file is first renamed to a backup,
        /// so at every point either the old or the new file is available under some name.
        /// </summary>
        private static void ReplaceVerifiedExtension(string temp, string extensionDir)
        {
            // No existing file means no backup is needed, so a plain move is enough.
            if (!File.Exists(extensionDir))
            {
                File.Move(temp, extensionDir);
                return;
            }

            string backup = extensionDir + StringTable.GetString181() + Guid.NewGuid().ToString(StringTable.GetString49()) + StringTable.GetString321();
            // The old file is renamed rather than copied, so the target path is free for the move
            // that follows.
            File.Move(extensionDir, backup);
            try
            {
                File.Move(temp, extensionDir);
                // The backup is deleted only after the new file is in place. If that delete fails,
                // a stray backup file is left but the install still counts as successful.
                try { File.Delete(backup); } catch { }
            }
            catch
            {
                // The backup is restored only if the target path is still empty, so a partly
                // successful move is never overwritten. The original exception is rethrown either
                // way.
                if (!File.Exists(extensionDir) && File.Exists(backup)) File.Move(backup, extensionDir);
                throw;
            }
        }

        /// <summary>
        /// Loads every entry fully into memory. IsCompressed records whether the entry was stored
        /// (its length equals its compressed length), and that flag is used again when writing.
        /// </summary>
        private static List<ArchiveEntry> ReadArchiveEntries(string filePath)
        {
            List<ArchiveEntry> entries = new List<ArchiveEntry>();
            using (FileStream input = File.OpenRead(filePath))
            using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read, false, Encoding.UTF8))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    using (Stream stream = entry.Open())
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // FullName keeps directory prefixes, so the name comparisons elsewhere
                        // match full paths.
                        entries.Add(new ArchiveEntry { EntryName = entry.FullName, EntryData = memory.ToArray(), IsCompressed = entry.Length == entry.CompressedLength });
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Listed names take their index in the priority array as sort key, and all others get 99.
        /// OrderBy is stable, so unlisted entries keep their original relative order after the
        /// listed ones.
        /// </summary>
        private static IEnumerable<ArchiveEntry> Ordered(List<ArchiveEntry> entries)
        {
            string[] priority = new string[] { StringTable.GetString129(), StringTable.GetString122(), StringTable.GetString322(), StringTable.GetString323(), StringTable.GetString125(), StringTable.GetString59(), StringTable.GetString126() };
            return entries.OrderBy(e => { int index = Array.IndexOf(priority, e.EntryName); return index < 0 ? 99 : index; });
        }

        /// <summary>
        /// Converts the binary catalog from version 1500 to 1400. The header is checked first: a
        /// tag at 0, a second tag at 8, and a 16-bit version of 1500 at offset 20. Any mismatch
        /// throws before anything is changed.
        /// </summary>
        private static byte[] RewriteCatalog(byte[] data, bool forWriting)
        {
            if (ReadTag(data, 0) != StringTable.GetString101() || ReadTag(data, 8) != StringTable.GetString134() || ReadUInt16(data, 20) != 1500) throw new InvalidDataException(StringTable.GetString324());

            List<int> chunkOffsets = new List<int>();
            // Chunks start at offset 12. Each chunk is a 4-byte tag, a 4-byte payload length, then
            // the payload padded to an even size. For example, length 5 occupies 8 + 5 + 1 = 14
            // bytes.
            int offset = 12;
            while (offset + 12 <= data.Length) { int length = (int)ReadUInt32(data, offset + 4); if (ReadTag(data, offset) == StringTable.GetString102() && ReadTag(data, offset + 8) == StringTable.GetString304()) chunkOffsets.Add(offset); offset += 8 + length + (length & 1); }
            // Only the second chunk with the matching tag pair gets rewritten, so at least two
            // such chunks are required.
            if (chunkOffsets.Count < 2) throw new InvalidDataException(StringTable.GetString325());

            int start = chunkOffsets[1];
            int oldLength = (int)ReadUInt32(data, start + 4);
            // fullLength is the full size of the chunk including padding, not an end offset.
            int fullLength = 8 + oldLength + (oldLength & 1);
            byte[] replacement = RewriteCatalogNode(Slice(data, start, fullLength), forWriting);

            using (MemoryStream stream = new MemoryStream())
            {
                // The file is spliced together as: bytes before the chunk, the rebuilt chunk, then
                // the bytes after the chunk. A rebuilt chunk of a different size shifts everything
                // after it.
                stream.Write(data, 0, start);
                stream.Write(replacement, 0, replacement.Length);
                stream.Write(data, start + fullLength, data.Length - start - fullLength);
                byte[] result = stream.ToArray();
                // RecalculateEntrySizes can grow the buffer by 4 bytes. It therefore has to run
                // before the total length at offset 4 is written.
                result = RecalculateEntrySizes(result);
                WriteTag(result, 8, StringTable.GetString312());
                // The length at offset 4 counts everything after the first 8 bytes. For example, a
                // 1000-byte result stores 992.
                WriteUInt32(result, 4, (uint)(result.Length - 8));
                // Version 1400 together with the tag written at 8 is exactly what ValidatePackage
                // checks for.
                WriteUInt16(result, 20, 1400);
                return result;
            }
        }

        /// <summary>
        /// The writing-path entry point. It enables identifier lookup by name, ship-save handling
        /// and record-header rewriting, and it keeps payloads in place instead of converting them.
        /// </summary>
        internal static byte[] PatchBinaryImageDefault(byte[] data)
        {
            return RewriteCatalog(data, true);
        }

        /// <summary>
        /// Works only on a chunk at offset 22 whose declared length is 48. Any other shape returns
        /// the input unchanged.
        /// </summary>
        private static byte[] RecalculateEntrySizes(byte[] data)
        {
            int start = 22;
            if (data.Length < start + 56 || ReadTag(data, start) != StringTable.GetString102() || ReadTag(data, start + 8) != StringTable.GetString304() || ReadUInt32(data, start + 4) != 48u) return data;

            // The result is exactly 4 bytes longer. Two 6-byte spans, at start+36 and start+50 in
            // the input, are each replaced by an 8-byte span.
            byte[] result = new byte[data.Length + 4];
            Buffer.BlockCopy(data, 0, result, 0, start);
            Buffer.BlockCopy(data, start, result, start, 36);
            // The chunk length grows from 48 to 52 to match, and the two size fields at +12 and
            // +20 become 16.
            WriteUInt32(result, start + 4, 52u);
            WriteUInt32(result, start + 12, 16u);
            WriteUInt32(result, start + 20, 16u);
            // Each 8-byte span is a complete zlib stream of empty input: the header 78 9C, an
            // empty final deflate block (03 00), and the big-endian Adler-32 of no data, which is
            // 1.
            result[start + 36] = 0x78;
            result[start + 37] = 0x9C;
            result[start + 38] = 0x03;
            result[start + 39] = 0;
            result[start + 40] = 0;
            result[start + 41] = 0;
            result[start + 42] = 0;
            result[start + 43] = 0x01;
            // The 8 bytes between the two old spans move to start+44. Everything after the second
            // old span shifts up by 4.
            Buffer.BlockCopy(data, start + 42, result, start + 44, 8);
            result[start + 52] = 0x78;
            result[start + 53] = 0x9C;
            result[start + 54] = 0x03;
            result[start + 55] = 0;
            result[start + 56] = 0;
            result[start + 57] = 0;
            result[start + 58] = 0;
            result[start + 59] = 0x01;
            Buffer.BlockCopy(data, start + 56, result, start + 60, data.Length - start - 56);
            return result;
        }

        /// <summary>
        /// Rebuilds one catalog chunk. It inflates the node tree and its length table, applies the
        /// conversions chosen by the flags below, then writes both back compressed with a fresh
        /// header.
        /// </summary>
        private static byte[] RewriteCatalogNode(byte[] data, bool forWriting)
        {
            int treeLength = (int)ReadUInt32(data, 12);
            int treeSize = (int)ReadUInt32(data, 16);
            // The stored size of the length table includes an 8-byte trailer, which is subtracted
            // here. The tree slice below likewise drops 8 bytes from treeLength.
            int stringsLength = (int)ReadUInt32(data, 20) - 8;
            int stringsSize = (int)ReadUInt32(data, 24);
            byte[] tree = Inflate(Slice(data, 36, treeLength - 8), treeSize);
            byte[] strings = Inflate(Slice(data, 36 + treeLength, stringsLength), stringsSize);
            // The length table is an array of little-endian uint32 values. Any remainder bytes
            // beyond a multiple of 4 are ignored.
            uint[] stringTable = new uint[strings.Length / 4];
            for (int index = 0; index < stringTable.Length; index++) stringTable[index] = ReadUInt32(strings, index * 4);

            List<ResourceNode> nodes = ReadNodes(tree, stringTable, 0, tree.Length);
            // This result is stored per thread for AlignRecordHeaders, which reads it several
            // calls deeper. It is always reset here so a value from an earlier call never leaks
            // into the next one. 0 means not found, and the later header write is then skipped.
            _resolvedLunaObjectLibrary = forWriting ? FindIdentifierByName(nodes, StringTable.GetString152()) : (ushort)0;
            // These detections run before any conversion, because ConvertPayloads and ShiftLevels
            // change the very payload sizes and values being tested.
            bool hasLegacyLayout = HasPayload(nodes, 2880, 44u);
            int levelShift = LevelShift(nodes);
            bool hasLinkableObjects = HasLinkableObjects(nodes);
            bool hasExtendedLayout = HasPayload(nodes, 3060, 46u);
            bool hasParsedRecords = !forWriting && HasRecordTable(nodes);
            bool isShipSave = forWriting && CountNodes(nodes, StringTable.GetString138()) == 2 && CountNodes(nodes, StringTable.GetString139()) == 4;
            bool hasReducedLayout = forWriting && HasPayload(nodes, 2312, 18u);
            // The writing path and tables that pass the record-table check both keep their
            // payloads and skip reordering.
            bool keepPayloads = forWriting | hasParsedRecords;
            bool skipOrdering = forWriting | hasParsedRecords;
            if (!keepPayloads) ConvertPayloads(nodes);
            // Shifts levels down by 2, only on the writing path when the legacy layout was seen.
            if (forWriting & hasLegacyLayout) ShiftLevels(nodes, -2);
            // Re-tested after conversion. ConvertPayloads turns 2880-byte payloads into 2760-byte
            // ones and 3060-byte ones into 3000-byte ones, so the converted forms must count too.
            hasLegacyLayout = hasLegacyLayout || HasPayload(nodes, 2760, 44u);
            hasLinkableObjects = hasLinkableObjects || HasLinkedObjects(nodes);
            hasExtendedLayout = hasExtendedLayout || HasPayload(nodes, 3000, 46u);
            // Identifier removal depends on the final legacy-layout flag, so it must run after the
            // re-test above.
            if (hasLegacyLayout) RemoveExtraIdentifiers(nodes);
            // The marker path never applies on the writing path.
            bool hasMarker = ContainsNode(nodes, StringTable.GetString326()) && !forWriting;
            if (hasMarker)
            {
                // Linkable tables are resized before identifiers shift. The resize reads sibling
                // payloads that the shift does not touch.
                RewriteLinkableTables(nodes, null, null);
                ShiftIdentifiers(nodes);
            }
            Dictionary<uint, uint> primaryMap = new Dictionary<uint, uint>();
            bool hasWideRecords = HasWideRecords(nodes);
            // The primary reorder fills primaryMap (old id to new id). WriteNodes needs that map
            // later, and runs after every reorder here.
            if ((!hasMarker && !skipOrdering) & hasWideRecords) ReorderPrimaryNodes(nodes, primaryMap);
            Dictionary<uint, uint> secondaryMap = new Dictionary<uint, uint>();
            if (!hasMarker && !skipOrdering)
            {
                // The secondary reorder runs when wide records or the extended layout are present,
                // or when there are exactly eight secondary nodes.
                if (hasWideRecords | hasExtendedLayout || CountNodes(nodes, StringTable.GetString139()) == 8) ReorderSecondaryNodes(nodes, secondaryMap);
            }
            bool rewriteRecords = forWriting | hasParsedRecords || CountNodes(nodes, StringTable.GetString138()) == 2 && ContainsNode(nodes, StringTable.GetString143());
            rewriteRecords |= hasMarker;
            bool reducedWide = hasReducedLayout & hasWideRecords;
            rewriteRecords |= reducedWide;
            bool skipTables = forWriting | hasParsedRecords | hasMarker | reducedWide;
            // Target level: on the legacy layout, 1 when writing and 3 otherwise; in all other
            // cases, the detected shift. WriteNodes adds (level - 3) to identifier values, so 3
            // means no change.
            int level = hasLegacyLayout ? forWriting ? 1 : 3 : levelShift;
            if (isShipSave) WrapShipSections(nodes);

            List<uint> lengths = new List<uint>();
            // lengths is filled in pre-order: each node reserves its slot before its children do.
            // That slot index is what gets written into the tree in place of a length.
            byte[] body = WriteNodes(nodes, lengths, hasMarker, primaryMap, secondaryMap, OrderIndex(nodes), new Dictionary<byte, byte>(), new int[1], level, rewriteRecords, skipTables, isShipSave, keepPayloads | hasLegacyLayout, keepPayloads, hasLinkableObjects, forWriting, forWriting);
            return WrapSection(body, lengths);
        }

        /// <summary>
        /// Wraps a node tree and its length table as one chunk: the tree compressed with a trailer,
        /// the table compressed, behind a header that records both sizes of each.
        /// </summary>
        internal static byte[] WrapSection(byte[] body, List<uint> lengths)
        {
            byte[] lengthTable = new byte[lengths.Count * 4];
            for (int index = 0; index < lengths.Count; index++) WriteUInt32(lengthTable, index * 4, lengths[index]);

            // The tree is zlib-compressed and then followed by an 8-byte trailer. The length table
            // gets no trailer, which is why its size field below adds 8.
            byte[] treeData = AppendTrailer(Compress(body));
            byte[] stringData = Compress(lengthTable);
            int payloadLength = 28 + treeData.Length + stringData.Length;
            // Odd payload lengths are padded to an even size, matching the chunk walk in
            // RewriteCatalog.
            byte[] result = new byte[8 + payloadLength + (payloadLength & 1)];
            WriteTag(result, 0, StringTable.GetString102());
            WriteUInt32(result, 4, (uint)payloadLength);
            WriteTag(result, 8, StringTable.GetString304());
            // The header records both compressed and uncompressed sizes for each part. Inflate
            // checks the uncompressed size exactly on the next read.
            WriteUInt32(result, 12, (uint)treeData.Length);
            WriteUInt32(result, 16, (uint)body.Length);
            WriteUInt32(result, 20, (uint)(stringData.Length + 8));
            WriteUInt32(result, 24, (uint)lengthTable.Length);
            WriteTag(result, 28, StringTable.GetString305());
            WriteUInt16(result, 32, 1);
            WriteUInt16(result, 34, 4);
            Buffer.BlockCopy(treeData, 0, result, 36, treeData.Length);
            Buffer.BlockCopy(stringData, 0, result, 36 + treeData.Length, stringData.Length);
            return result;
        }

        /// <summary>
        /// Parses a node list between offset and end. The 4-byte value after each tag is an index
        /// into the length table. An index past the end of the table is taken as the length itself.
        /// </summary>
        private static List<ResourceNode> ReadNodes(byte[] tree, uint[] lengths, int offset, int end)
        {
            List<ResourceNode> result = new List<ResourceNode>();
            int cursor = offset;
            while (cursor + 8 <= end)
            {
                while (cursor < end && tree[cursor] == 0) cursor++;
                if (cursor + 8 > end) break;
                uint lengthIndex = ReadUInt32(tree, cursor + 4);
                int count = (int)(lengthIndex < lengths.Length ? lengths[lengthIndex] : lengthIndex);
                int valueStart = cursor + 8;
                int valueEnd = valueStart + count;
                // A value that runs past its parent's end is treated as malformed. The caller's
                // catch uses this exception to fall back to storing raw bytes.
                if (valueEnd > end) throw new InvalidDataException(StringTable.GetString327());
                ResourceNode node = new ResourceNode { NodeType = Slice(tree, cursor, 4) };
                if (TagEquals(node.NodeType, StringTable.GetString102()))
                {
                    node.NodePrefix = Slice(tree, valueStart, 4);
                    // A container whose body is all zeros after its 4-byte prefix is kept as raw
                    // payload, not parsed as children.
                    bool hasFixedData = valueEnd > valueStart + 4;
                    for (int index = valueStart + 4; hasFixedData && index < valueEnd; index++) hasFixedData = tree[index] == 0;
                    if (hasFixedData) node.NodePayload = Slice(tree, valueStart + 4, count - 4);
                    else
                    {
                        try { node.ChildNodes = ReadNodes(tree, lengths, valueStart + 4, valueEnd); }
                        catch (InvalidDataException) { node.ChildNodes = null; node.NodePayload = Slice(tree, valueStart + 4, count - 4); }
                    }
                }
                else node.NodePayload = Slice(tree, valueStart, count);
                result.Add(node);
                cursor = valueEnd + (count & 1);
            }
            while (cursor < end && tree[cursor] == 0) cursor++;
            // Anything but zeros left after the last node makes the whole list invalid.
            if (cursor != end) throw new InvalidDataException(StringTable.GetString328());
            return result;
        }

        /// <summary>
        /// Builds a map from entry name (case-insensitive) to distinct object ids across all
        /// matching chunks. Unreadable chunks are skipped, not reported. The map is empty when the
        /// entry is missing or shorter than 22 bytes.
        /// </summary>
        internal static Dictionary<string, List<uint>> IndexIdentifiersByName(string aroFilePath)
        {
            Dictionary<string, List<uint>> result = new Dictionary<string, List<uint>>(StringComparer.OrdinalIgnoreCase);
            ArchiveEntry catalog = ReadArchiveEntries(aroFilePath).FirstOrDefault(e => e.EntryName == StringTable.GetString129());
            if (catalog == null || catalog.EntryData == null || catalog.EntryData.Length < 22) return result;

            byte[] data = catalog.EntryData;
            int offset = 12;
            while (offset + 12 <= data.Length)
            {
                int length = (int)ReadUInt32(data, offset + 4);
                int fullLength = 8 + length + (length & 1);
                // Negative or out-of-range lengths stop the walk, so a damaged chunk never causes
                // a read past the buffer.
                if (length < 0 || fullLength < 8 || offset > data.Length - fullLength) break;
                if (ReadTag(data, offset) == StringTable.GetString102() && ReadTag(data, offset + 8) == StringTable.GetString304())
                {
                    try { CollectIdentifiers(Slice(data, offset, fullLength), result); }
                    catch (InvalidDataException) { }
                }
                offset += fullLength;
            }
            return result;
        }

        /// <summary>
        /// Same walk as IndexIdentifiersByName, but it collects raw payload copies. A name can map
        /// to several payloads, duplicates included.
        /// </summary>
        internal static Dictionary<string, List<byte[]>> IndexBlobsByName(string aroFilePath)
        {
            Dictionary<string, List<byte[]>> result = new Dictionary<string, List<byte[]>>(StringComparer.OrdinalIgnoreCase);
            ArchiveEntry catalog = ReadArchiveEntries(aroFilePath).FirstOrDefault(e => e.EntryName == StringTable.GetString129());
            if (catalog == null || catalog.EntryData == null || catalog.EntryData.Length < 22) return result;

            byte[] data = catalog.EntryData;
            int offset = 12;
            while (offset + 12 <= data.Length)
            {
                int length = (int)ReadUInt32(data, offset + 4);
                int fullLength = 8 + length + (length & 1);
                if (length < 0 || fullLength < 8 || offset > data.Length - fullLength) break;
                if (ReadTag(data, offset) == StringTable.GetString102() && ReadTag(data, offset + 8) == StringTable.GetString304())
                {
                    try { CollectBlobs(Slice(data, offset, fullLength), result); }
                    catch (InvalidDataException) { }
                }
                offset += fullLength;
            }
            return result;
        }

        private static void CollectBlobs(byte[] data, Dictionary<string, List<byte[]>> result)
        {
            if (data == null || data.Length < 36) return;

            int treeLength = (int)ReadUInt32(data, 12);
            int treeSize = (int)ReadUInt32(data, 16);
            int stringsLength = (int)ReadUInt32(data, 20) - 8;
            int stringsSize = (int)ReadUInt32(data, 24);
            // treeLength here is the compressed tree size, and it must be at least 8 because the
            // 8-byte trailer is cut off. Short or inconsistent chunks return without adding
            // anything.
            if (treeLength < 8 || stringsLength < 0 || 36 + treeLength + stringsLength > data.Length) return;

            byte[] tree = Inflate(Slice(data, 36, treeLength - 8), treeSize);
            byte[] strings = Inflate(Slice(data, 36 + treeLength, stringsLength), stringsSize);
            uint[] stringTable = new uint[strings.Length / 4];
            for (int index = 0; index < stringTable.Length; index++) stringTable[index] = ReadUInt32(strings, index * 4);
            CollectBlobs(tree, stringTable, 0, tree.Length, result);
        }

        private static void CollectBlobs(byte[] tree, uint[] lengths, int offset, int end, Dictionary<string, List<byte[]>> result)
        {
            int cursor = offset;
            while (cursor + 8 <= end)
            {
                while (cursor < end && tree[cursor] == 0) cursor++;
                if (cursor + 8 > end) break;

                uint lengthIndex = ReadUInt32(tree, cursor + 4);
                int count = (int)(lengthIndex < lengths.Length ? lengths[lengthIndex] : lengthIndex);
                int valueStart = cursor + 8;
                int valueEnd = valueStart + count;
                // On a bad length the rest of this list is abandoned rather than thrown. Entries
                // already collected stay.
                if (count < 0 || valueEnd > end) return;

                string nodeType = ReadTag(tree, cursor);
                if (nodeType == StringTable.GetString102() && count >= 4)
                {
                    CollectBlobs(tree, lengths, valueStart + 4, valueEnd, result);
                }
                else if (nodeType == StringTable.GetString81() && count >= 20)
                {
                    int entryNameOffset = NameOffset(tree, valueStart, valueEnd);
                    int entryNameEnd = entryNameOffset;
                    while (entryNameEnd + 1 < valueEnd && (tree[entryNameEnd] != 0 || tree[entryNameEnd + 1] != 0)) entryNameEnd += 2;
                    string entryName = entryNameEnd <= entryNameOffset ? string.Empty : Encoding.Unicode.GetString(tree, entryNameOffset, entryNameEnd - entryNameOffset);
                    if (!string.IsNullOrWhiteSpace(entryName))
                    {
                        List<byte[]> entries;
                        if (!result.TryGetValue(entryName, out entries))
                        {
                            entries = new List<byte[]>();
                            result[entryName] = entries;
                        }
                        // The whole value is stored, not just the name.
                        entries.Add(Slice(tree, valueStart, count));
                    }
                }

                cursor = valueEnd + (count & 1);
            }
        }

        private static void CollectIdentifiers(byte[] data, Dictionary<string, List<uint>> result)
        {
            if (data == null || data.Length < 36) return;

            int treeLength = (int)ReadUInt32(data, 12);
            int treeSize = (int)ReadUInt32(data, 16);
            int stringsLength = (int)ReadUInt32(data, 20) - 8;
            int stringsSize = (int)ReadUInt32(data, 24);
            if (treeLength < 8 || stringsLength < 0 || 36 + treeLength + stringsLength > data.Length) return;

            byte[] tree = Inflate(Slice(data, 36, treeLength - 8), treeSize);
            byte[] strings = Inflate(Slice(data, 36 + treeLength, stringsLength), stringsSize);
            uint[] stringTable = new uint[strings.Length / 4];
            for (int index = 0; index < stringTable.Length; index++) stringTable[index] = ReadUInt32(strings, index * 4);
            CollectIdentifiers(tree, stringTable, 0, tree.Length, result);
        }

        private static void CollectIdentifiers(byte[] tree, uint[] lengths, int offset, int end, Dictionary<string, List<uint>> result)
        {
            int cursor = offset;
            while (cursor + 8 <= end)
            {
                while (cursor < end && tree[cursor] == 0) cursor++;
                if (cursor + 8 > end) break;

                uint lengthIndex = ReadUInt32(tree, cursor + 4);
                int count = (int)(lengthIndex < lengths.Length ? lengths[lengthIndex] : lengthIndex);
                int valueStart = cursor + 8;
                int valueEnd = valueStart + count;
                if (count < 0 || valueEnd > end) return;

                string nodeType = ReadTag(tree, cursor);
                if (nodeType == StringTable.GetString102() && count >= 4)
                {
                    CollectIdentifiers(tree, lengths, valueStart + 4, valueEnd, result);
                }
                else if (nodeType == StringTable.GetString81() && count >= 20)
                {
                    uint objectId = ReadUInt32(tree, valueStart);
                    int entryStart = NameOffset(tree, valueStart, valueEnd);
                    int entryEnd = entryStart;
                    while (entryEnd + 1 < valueEnd && (tree[entryEnd] != 0 || tree[entryEnd + 1] != 0)) entryEnd += 2;
                    string entryName = entryEnd <= entryStart ? string.Empty : Encoding.Unicode.GetString(tree, entryStart, entryEnd - entryStart);
                    if (!string.IsNullOrWhiteSpace(entryName))
                    {
                        List<uint> ids;
                        if (!result.TryGetValue(entryName, out ids))
                        {
                            ids = new List<uint>();
                            result[entryName] = ids;
                        }
                        // Ids are kept unique per name in first-seen order.
                        if (!ids.Contains(objectId)) ids.Add(objectId);
                    }
                }

                cursor = valueEnd + (count & 1);
            }
        }

        /// <summary>
        /// The name starts at +22 when a plausible length (1 to 256 characters) sits at +18 and
        /// fits inside the value. Otherwise it starts at +18. For example, a length of 10 needs 22
        /// + 20 bytes before end.
        /// </summary>
        private static int NameOffset(byte[] data, int offset, int end)
        {
            if (data == null || offset < 0 || end > data.Length || offset + 22 > end) return offset + 18;

            uint nameLength = ReadUInt32(data, offset + 18);
            if (nameLength > 0u && nameLength <= 256u && offset + 22 + (long)(nameLength * 2u) <= end) return offset + 22;

            return offset + 18;
        }

        private static bool ContainsNode(List<ResourceNode> nodes, string tag)
        {
            foreach (ResourceNode node in nodes)
            {
                if (TagEquals(node.NodeType, tag)) return true;
                if (node.ChildNodes != null && ContainsNode(node.ChildNodes, tag)) return true;
            }
            return false;
        }

        /// <summary>
        /// A payload matches only with the exact length and the given kind in its first 4 bytes.
        /// The search descends the whole tree.
        /// </summary>
        private static bool HasPayload(List<ResourceNode> nodes, int length, uint kind)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && node.NodePayload != null && node.NodePayload.Length == length && ReadUInt32(node.NodePayload, 0) == kind) return true;
                if (node.ChildNodes != null && HasPayload(node.ChildNodes, length, kind)) return true;
            }
            return false;
        }

        private static bool HasRecordTable(List<ResourceNode> nodes)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && IsRecordTable(node.NodePayload)) return true;
                if (node.ChildNodes != null && HasRecordTable(node.ChildNodes)) return true;
            }
            return false;
        }

        /// <summary>
        /// Strictly validates the record-table layout: numbered arrays with ids running 1, 2, 3…
        /// across all sections, a reference list, four more arrays, then count records that must
        /// end exactly at the end of the data. Any exception counts as not a table.
        /// </summary>
        private static bool IsRecordTable(byte[] data)
        {
            if (data == null || data.Length < 64) return false;
            int start = data.Length >= 8 && TagEquals(Slice(data, 0, 4), StringTable.GetString135()) ? 4 : 0;
            try
            {
                int offset = start;
                uint count = ReadUInt32(data, offset);
                offset += 4;
                if (count == 0u || count > 50000u) return false;
                uint nextId = 1u;
                foreach (int size in new int[] { 60, 12, 60, 12, 52, 152, 784 })
                {
                    if (!SkipNumberedArray(data, ref offset, size, ref nextId)) return false;
                }
                if (offset > data.Length - 4) return false;
                uint referenceCount = ReadUInt32(data, offset);
                offset += 4;
                if (referenceCount > 50000u) return false;
                for (uint index = 0u; index < referenceCount; index++)
                {
                    if (offset > data.Length - 52 || ReadUInt32(data, offset) != nextId++) return false;
                    // A reference row is 60 bytes when the value at +44 is 0, and 116 bytes
                    // otherwise.
                    int skip = 48 + (ReadUInt32(data, offset + 44) != 0u ? 68 : 12);
                    if (offset > data.Length - skip) return false;
                    offset += skip;
                }
                foreach (int size in new int[] { 28, 36, 28, 12 })
                {
                    if (!SkipNumberedArray(data, ref offset, size, ref nextId)) return false;
                }
                for (uint index = 0u; index < count; index++)
                {
                    if (offset > data.Length - 24) return false;
                    uint slotType = ReadUInt32(data, offset);
                    uint itemCount = ReadUInt32(data, offset + 20);
                    if (slotType > 3u || itemCount > 2000u) return false;
                    // Per record: a 24-byte head, a 2-byte item per count, and 2, 7 or 12 uint32
                    // fields for slot types 0–1, 2 and 3. For example, slot type 3 with 10 items
                    // gives 24 + 20 + 48 = 92 bytes.
                    int extra = 2 + (slotType > 1u ? 5 : 0) + (slotType > 2u ? 5 : 0);
                    long skip = 24L + itemCount * 2L + extra * 4L;
                    if (skip > int.MaxValue || offset > data.Length - (int)skip) return false;
                    offset += (int)skip;
                }
                return offset == data.Length;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Skips one array of fixed-size rows. Each row's first uint32 must equal nextId, which
        /// carries over between arrays, so the numbering is continuous across sections.
        /// </summary>
        private static bool SkipNumberedArray(byte[] data, ref int offset, int size, ref uint nextId)
        {
            if (offset < 0 || offset > data.Length - 4) return false;
            uint count = ReadUInt32(data, offset);
            offset += 4;
            if (count > 50000u || offset + (long)count * size > data.Length) return false;
            for (uint index = 0u; index < count; index++)
            {
                if (ReadUInt32(data, offset) != nextId++) return false;
                offset += size;
            }
            return true;
        }

        /// <summary>
        /// Returns 12 minus the 16-bit level read at +112 of the first 1420-byte kind-1 payload.
        /// Differences outside -3..3 give 0. For example, level 9 gives 3.
        /// </summary>
        private static int LevelShift(List<ResourceNode> nodes)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && node.NodePayload != null && node.NodePayload.Length == 1420 && ReadUInt32(node.NodePayload, 0) == 1u)
                {
                    int level = (ushort)ReadUInt32(node.NodePayload, 112);
                    int difference = 12 - level;
                    return difference >= -3 && difference <= 3 ? difference : 0;
                }
                if (node.ChildNodes != null)
                {
                    int result = LevelShift(node.ChildNodes);
                    // A zero from a subtree counts as not found, so a real shift of 0 keeps the
                    // search going.
                    if (result != 0) return result;
                }
            }
            return 0;
        }

        private static bool HasLinkableObjects(List<ResourceNode> nodes)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && node.NodePayload != null && node.NodePayload.Length == 1420 && ReadUInt32(node.NodePayload, 0) == 1u && ReadUInt32(node.NodePayload, 16) == 1u && ReadUInt32(node.NodePayload, 80) == 4u && ReadUInt32(node.NodePayload, 112) == 12u) return true;
                if (node.ChildNodes != null && HasLinkableObjects(node.ChildNodes)) return true;
            }
            return false;
        }

        private static bool HasLinkedObjects(List<ResourceNode> nodes)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && node.NodePayload != null && node.NodePayload.Length == 1420 && ReadUInt32(node.NodePayload, 0) == 1u && ReadUInt32(node.NodePayload, 16) == 2u && ReadUInt32(node.NodePayload, 80) == 3u && ReadUInt32(node.NodePayload, 112) == 7u) return true;
                if (node.ChildNodes != null && HasLinkedObjects(node.ChildNodes)) return true;
            }
            return false;
        }

        /// <summary>
        /// Acts only when exactly six identifier nodes exist. In that case the fourth and sixth in
        /// tree order (counter 3 and 5) are removed.
        /// </summary>
        private static void RemoveExtraIdentifiers(List<ResourceNode> nodes)
        {
            if (CountNodes(nodes, StringTable.GetString81()) != 6) return;
            int counter = 0;
            RemoveIdentifiers(nodes, ref counter);
        }

        private static void RemoveIdentifiers(List<ResourceNode> nodes, ref int counter)
        {
            int index = 0;
            while (index < nodes.Count)
            {
                ResourceNode node = nodes[index];
                if (TagEquals(node.NodeType, StringTable.GetString81()))
                {
                    int position = counter++;
                    if (position == 3 || position == 5)
                    {
                        nodes.RemoveAt(index);
                        // After RemoveAt the next node has slid into the same index, so index is
                        // not advanced.
                        continue;
                    }
                }
                if (node.ChildNodes != null) RemoveIdentifiers(node.ChildNodes, ref counter);
                index++;
            }
        }

        private static void ConvertPayloads(List<ResourceNode> nodes)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && node.NodePayload != null) node.NodePayload = ConvertRecord(node.NodePayload);
                if (node.ChildNodes != null) ConvertPayloads(node.ChildNodes);
            }
        }

        /// <summary>
        /// Maps each nonzero slot byte at +113 of record nodes to the order in which it was first
        /// seen. RebuildRecordTable sorts records by that order.
        /// </summary>
        private static Dictionary<uint, int> OrderIndex(List<ResourceNode> nodes)
        {
            Dictionary<uint, int> order = new Dictionary<uint, int>();
            if (nodes == null) return order;
            foreach (ResourceNode node in nodes) CollectOrder(node, order);
            return order;
        }

        private static void CollectOrder(ResourceNode node, Dictionary<uint, int> order)
        {
            if (node == null || order == null) return;
            if (TagEquals(node.NodeType, StringTable.GetString143()) && node.NodePayload != null && node.NodePayload.Length > 113 && node.NodePayload[113] != 0)
            {
                uint slot = node.NodePayload[113];
                if (!order.ContainsKey(slot)) order[slot] = order.Count;
            }
            if (node.ChildNodes == null) return;
            foreach (ResourceNode child in node.ChildNodes) CollectOrder(child, order);
        }

        private static int CountNodes(List<ResourceNode> nodes, string tag)
        {
            int count = 0;
            foreach (ResourceNode node in nodes)
            {
                // A node counts once when it or its single child carries the tag. Only otherwise
                // is it searched deeper.
                if (FindPayloadNode(node, tag) != null) count++;
                else if (node.ChildNodes != null) count += CountNodes(node.ChildNodes, tag);
            }
            return count;
        }

        private static bool HasWideRecords(List<ResourceNode> nodes)
        {
            foreach (ResourceNode node in nodes)
            {
                ResourceNode primary = FindPayloadNode(node, StringTable.GetString138());
                if (primary != null && primary.NodePayload != null && primary.NodePayload.Length >= 28 && ReadUInt32(primary.NodePayload, 8) == 16u) return true;
                ResourceNode secondary = FindPayloadNode(node, StringTable.GetString139());
                if (secondary != null && secondary.NodePayload != null && secondary.NodePayload.Length >= 28 && ReadUInt32(secondary.NodePayload, 8) == 16u) return true;
                if (node.ChildNodes != null && HasWideRecords(node.ChildNodes)) return true;
            }
            return false;
        }

        /// <summary>
        /// Children are reordered first, so each level renumbers only its own direct candidates.
        /// All levels share one map, and a later level overwrites earlier entries for the same old
        /// id.
        /// </summary>
        private static void ReorderPrimaryNodes(List<ResourceNode> nodes, Dictionary<uint, uint> map)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.ChildNodes != null) ReorderPrimaryNodes(node.ChildNodes, map);
            }
            List<Triple<ResourceNode, ResourceNode, int>> candidates = nodes.Select((node, index) => new Triple<ResourceNode, ResourceNode, int>(node, FindPrimaryNode(node), index)).Where(t => t.Second != null).ToList();
            if (candidates.Count < 2) return;
            // A list with exactly 19 candidates is left as it is.
            if (candidates.Count == 19) return;
            List<Quad<ResourceNode, ResourceNode, int, byte[]>> items = candidates.Select(t => new Quad<ResourceNode, ResourceNode, int, byte[]>(t.First, t.Second, t.Third, StripWideHeader(t.Second.NodePayload, true))).ToList();
            // Default order: the type byte at +27 descending (0 when the payload is too short),
            // then the payload bytes from +4, then the original position.
            List<Quad<ResourceNode, ResourceNode, int, byte[]>> ordered = items.OrderByDescending(q => q.Fourth.Length <= 27 ? (byte)0 : q.Fourth[27]).ThenBy(q => q.Fourth, PayloadComparer.Instance).ThenBy(q => q.Third).ToList();
            // The layout with nine candidates (one 22-byte and eight 97-byte payloads) gets a
            // fixed sequence, but only when the type counts and the pairs of matching type-3
            // payloads are as expected. Otherwise the default order is kept.
            if (items.Count == 9 && items.Count(q => q.Fourth.Length == 22) == 1 && items.Count(q => q.Fourth.Length == 97) == 8)
            {
                List<Quad<ResourceNode, ResourceNode, int, byte[]>> type3 = items.Where(q => q.Fourth.Length > 27 && q.Fourth[27] == 3).OrderBy(q => q.Fourth, PayloadComparer.Instance).ThenBy(q => q.Third).ToList();
                List<Quad<ResourceNode, ResourceNode, int, byte[]>> type5 = items.Where(q => q.Fourth.Length > 27 && q.Fourth[27] == 5).OrderBy(q => q.Fourth, PayloadComparer.Instance).ThenBy(q => q.Third).ToList();
                List<Quad<ResourceNode, ResourceNode, int, byte[]>> type9 = items.Where(q => q.Fourth.Length > 27 && q.Fourth[27] == 9).ToList();
                List<Quad<ResourceNode, ResourceNode, int, byte[]>> shortItems = items.Where(q => q.Fourth.Length == 22).ToList();
                if (type3.Count == 4 && type5.Count == 3 && type9.Count == 1 && shortItems.Count == 1 && PayloadsMatch(type3[0].Fourth, type3[1].Fourth) && PayloadsMatch(type3[2].Fourth, type3[3].Fourth))
                {
                    ordered = new List<Quad<ResourceNode, ResourceNode, int, byte[]>> { type3[0], type5[0], shortItems[0], type5[1], type9[0], type5[2], type3[2], type3[1], type3[3] };
                }
            }
            else
            {
                // Outside that layout, the 22-byte payload goes first and the rest keep the
                // default order.
                ordered = ordered.OrderBy(q => q.Fourth.Length == 22 ? 0 : 1).ThenByDescending(q => q.Fourth.Length <= 27 ? (byte)0 : q.Fourth[27]).ThenBy(q => q.Fourth, PayloadComparer.Instance).ThenBy(q => q.Third).ToList();
            }
            for (int index = 0; index < ordered.Count; index++)
            {
                uint oldId = ReadUInt32(ordered[index].Second.NodePayload, 0);
                // New ids are 1-based and follow the new order. The old id is read before it is
                // overwritten.
                map[oldId] = (uint)(index + 1);
                WriteUInt32(ordered[index].Second.NodePayload, 0, (uint)(index + 1));
            }
            List<ResourceNode> reordered = ordered.Select(q => q.First).ToList();
            // Reordered nodes go back into the original candidate positions. Non-candidate
            // siblings never move.
            for (int index = 0; index < candidates.Count; index++) nodes[candidates[index].Third] = reordered[index];
        }

        private static ResourceNode FindPrimaryNode(ResourceNode node)
        {
            if (TagEquals(node.NodeType, StringTable.GetString138()) && node.NodePayload != null) return node;
            if (node.ChildNodes == null || node.ChildNodes.Count != 1) return null;
            ResourceNode child = node.ChildNodes[0];
            if (!TagEquals(child.NodeType, StringTable.GetString138()) || child.NodePayload == null) return null;
            return child;
        }

        private static void ReorderSecondaryNodes(List<ResourceNode> nodes, Dictionary<uint, uint> map)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.ChildNodes != null) ReorderSecondaryNodes(node.ChildNodes, map);
            }
            List<Triple<ResourceNode, ResourceNode, int>> pairs = nodes.Select((node, index) => new Triple<ResourceNode, ResourceNode, int>(node, FindPayloadNode(node, StringTable.GetString139()), index)).Where(p => p.Second != null).ToList();
            // Only a group of exactly eight secondary nodes is reordered, and only in one of two
            // recognized matching-pair layouts.
            if (pairs.Count != 8) return;
            List<byte[]> payloads = pairs.Select(p => StripWideHeader(p.Second.NodePayload, false)).ToList();
            int[] order;
            int[] ids;
            if (PayloadsMatch(payloads[2], payloads[6]) && PayloadsMatch(payloads[4], payloads[5]))
            {
                order = new int[] { 3, 7, 0, 1, 2, 4 };
                // ids is indexed by original position, so equal values map two old ids onto one
                // new id. order keeps six of the eight nodes.
                ids = new int[] { 3, 4, 5, 1, 6, 6, 5, 2 };
            }
            else if (PayloadsMatch(payloads[0], payloads[1]) && PayloadsMatch(payloads[3], payloads[4]))
            {
                order = new int[] { 5, 7, 6, 2, 3, 0 };
                ids = new int[] { 6, 6, 4, 5, 5, 1, 3, 2 };
            }
            else
            {
                return;
            }
            List<Triple<ResourceNode, ResourceNode, int>> ordered = order.Select(index => pairs[index]).ToList();
            for (int index = 0; index < pairs.Count; index++)
            {
                uint oldId = ReadUInt32(pairs[index].Second.NodePayload, 0);
                map[oldId] = (uint)ids[index];
            }
            // The six kept nodes are renumbered 1 to 6 in their new order.
            for (int index = 0; index < ordered.Count; index++) WriteUInt32(ordered[index].Second.NodePayload, 0, (uint)(index + 1));
            HashSet<ResourceNode> replaced = new HashSet<ResourceNode>(pairs.Select(p => p.First));
            List<ResourceNode> result = new List<ResourceNode>();
            bool inserted = false;
            // The kept nodes are inserted as a block where the first original pair stood. The
            // other two pair nodes are dropped.
            foreach (ResourceNode node in nodes)
            {
                if (!replaced.Contains(node)) result.Add(node);
                else if (!inserted)
                {
                    result.AddRange(ordered.Select(p => p.First));
                    inserted = true;
                }
            }
            nodes.Clear();
            nodes.AddRange(result);
        }

        private static ResourceNode FindPayloadNode(ResourceNode node, string tag)
        {
            if (TagEquals(node.NodeType, tag) && node.NodePayload != null) return node;
            if (node.ChildNodes == null || node.ChildNodes.Count != 1) return null;
            ResourceNode child = node.ChildNodes[0];
            if (!TagEquals(child.NodeType, tag) || child.NodePayload == null) return null;
            return child;
        }

        /// <summary>
        /// Compares everything except the first 4 bytes, which hold the id, so renumbered copies
        /// still count as equal.
        /// </summary>
        private static bool PayloadsMatch(byte[] left, byte[] right)
        {
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int index = 4; index < left.Length; index++)
            {
                if (left[index] != right[index]) return false;
            }
            return true;
        }

        /// <summary>
        /// Serializes the node tree back to bytes. Nodes with the excluded tag are written only
        /// when includeMarked is set. Each node's 4-byte slot holds an index into lengths, not the
        /// length itself.
        /// </summary>
        private static byte[] WriteNodes(List<ResourceNode> nodes, List<uint> lengths, bool includeMarked, Dictionary<uint, uint> primaryMap, Dictionary<uint, uint> secondaryMap, Dictionary<uint, int> orderIndex, Dictionary<byte, byte> slotMap, int[] state, int level, bool rewriteRecords, bool skipTables, bool isShipSave, bool preserveTables, bool keepSectionIds, bool hasLinkableObjects, bool clearFlags, bool forWriting)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (ResourceNode node in nodes)
                {
                    if (includeMarked || !TagEquals(node.NodeType, StringTable.GetString329()))
                    {
                        int lengthIndex = lengths.Count;
                        // The placeholder is added before children are written, so a parent's slot
                        // index is lower than its children's.
                        lengths.Add(0u);
                        byte[] payload;
                        if (node.ChildNodes != null) payload = WriteNodes(node.ChildNodes, lengths, includeMarked, primaryMap, secondaryMap, orderIndex, slotMap, state, level, rewriteRecords, skipTables, isShipSave, preserveTables, keepSectionIds, hasLinkableObjects, clearFlags, forWriting);
                        else payload = TransformPayload(node.NodeType, node.NodePayload ?? new byte[0], rewriteRecords, isShipSave, skipTables, preserveTables, clearFlags, forWriting);

                        if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && !preserveTables)
                        {
                            payload = RemapReferences(payload, primaryMap, secondaryMap);
                            payload = RewriteRecordTable(payload, orderIndex, slotMap);
                        }
                        if (TagEquals(node.NodeType, StringTable.GetString81()) && payload.Length >= 2 && level != 3)
                        {
                            // Shifts identifier values by (level - 3). On level 2, a result of 366
                            // is replaced by 358.
                            WriteUInt16(payload, 0, (ushort)(ReadUInt16(payload, 0) + level - 3));
                            if (level == 2 && ReadUInt16(payload, 0) == 366) WriteUInt16(payload, 0, 358);
                        }
                        if (TagEquals(node.NodeType, StringTable.GetString143()) && payload.Length >= 104)
                        {
                            if (clearFlags) ClearRecordFlags(payload);
                            uint slot = ReadUInt32(payload, 100);
                            byte mappedSlot;
                            // Slot values are rewritten through slotMap, which RewriteRecordTable
                            // fills in. This relies on table nodes being written before the record
                            // nodes that refer to them.
                            if (slot <= 255u && slotMap.TryGetValue((byte)slot, out mappedSlot)) WriteUInt32(payload, 100, mappedSlot);
                            // These two byte-pattern rewrites apply only to 1265-byte records.
                            // They run in sequence, so a record changed by the first is not
                            // changed by the second, since byte 163 is then 7.
                            if (payload.Length == 1265 && ReadUInt32(payload, 4) == uint.MaxValue && ReadUInt32(payload, 12) == uint.MaxValue && payload[163] == 9 && payload[239] == 4)
                            {
                                WriteUInt32(payload, 4, 1u);
                                WriteUInt32(payload, 12, 1u);
                                payload[163] = 7;
                                payload[239] = 3;
                            }
                            if (payload.Length == 1265 && payload[109] == 1 && payload[163] == 9 && payload[239] == 3)
                            {
                                payload[109] = 0;
                                payload[163] = 12;
                                payload[239] = 1;
                            }
                        }
                        else if (TagEquals(node.NodeType, StringTable.GetString164()) && !keepSectionIds)
                        {
                            RewriteSectionIds(payload, primaryMap, secondaryMap, keepSectionIds);
                        }

                        byte[] framed;
                        if (node.NodePrefix == null) framed = payload;
                        else
                        {
                            framed = new byte[4 + payload.Length];
                            Buffer.BlockCopy(node.NodePrefix, 0, framed, 0, 4);
                            Buffer.BlockCopy(payload, 0, framed, 4, payload.Length);
                        }
                        // The recorded length includes the 4-byte prefix. An odd length is
                        // followed by one pad byte, which the reader skips.
                        lengths[lengthIndex] = (uint)framed.Length;
                        stream.Write(node.NodeType, 0, 4);
                        WriteUInt32(stream, (uint)lengthIndex);
                        stream.Write(framed, 0, framed.Length);
                        if ((framed.Length & 1) != 0) stream.WriteByte(0);
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Rewrites ids inside a section table in place. Layout: a 20-byte header, count+1 offsets
        /// starting at 20, count types, then the data. The count must be 1 to 64.
        /// </summary>
        private static void RewriteSectionIds(byte[] data, Dictionary<uint, uint> primaryMap, Dictionary<uint, uint> secondaryMap, bool force)
        {
            if (data == null || data.Length < 36 || !force && primaryMap.Count == 0 && secondaryMap.Count == 0) return;
            int count = (int)ReadUInt32(data, 4);
            if (count < 1 || count > 64) return;
            // For example, with count 6: types start at 20 + 28 = 48 and data at 48 + 24 = 72.
            int typeOffset = 20 + 4 * (count + 1);
            int dataStart = typeOffset + 4 * count;
            if (dataStart > data.Length) return;

            bool has14001 = false;
            bool has16015 = false;
            bool hasLinkSection = false;
            int section30 = -1;
            int section12000 = -1;
            int section14001 = -1;
            int section16015 = -1;
            int section40001 = -1;
            int section100 = -1;
            for (int index = 0; index < count; index++)
            {
                uint type = ReadUInt32(data, typeOffset + 4 * index);
                if (type == 14001u) { has14001 = true; section14001 = index; }
                if (type == 16015u) { has16015 = true; section16015 = index; }
                if (type == 16001u || type == 40001u)
                {
                    hasLinkSection = true;
                    if (type == 40001u) section40001 = index;
                }
                if (type == 30u) section30 = index;
                if (type == 100u) section100 = index;
                if (type == 12000u) section12000 = index;
            }
            if (section14001 >= 0 && secondaryMap.Count != 0)
            {
                // For these sections, the first uint32 of the section data holds a secondary id.
                int position = (int)ReadUInt32(data, 20 + 4 * section14001);
                uint mapped;
                if (position >= dataStart && position + 4 <= data.Length && secondaryMap.TryGetValue(ReadUInt32(data, position), out mapped)) WriteUInt32(data, position, mapped);
            }
            if (section40001 >= 0 && secondaryMap.Count != 0)
            {
                int position = (int)ReadUInt32(data, 20 + 4 * section40001);
                uint mapped;
                if (position >= dataStart && position + 4 <= data.Length && secondaryMap.TryGetValue(ReadUInt32(data, position), out mapped)) WriteUInt32(data, position, mapped);
            }
            // The compact layout has five sections typed 10, 20, 30, 100 and 12000, with a section
            // 30 of exactly 57 bytes.
            bool isCompactLayout = count == 5 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && section30 >= 0 && ReadUInt32(data, 24 + 4 * section30) - ReadUInt32(data, 20 + 4 * section30) == 57u;
            uint compactKind = uint.MaxValue;
            bool hasWideSection100 = false;
            if (has16015 && section100 >= 0)
            {
                int start = (int)ReadUInt32(data, 20 + 4 * section100);
                hasWideSection100 = (int)ReadUInt32(data, 24 + 4 * section100) - start == 92;
            }
            if (isCompactLayout && section12000 >= 0)
            {
                int position = (int)ReadUInt32(data, 20 + 4 * section12000);
                // The original kind is captured before the loop below, which can overwrite the
                // same value.
                if (position >= dataStart && position + 4 <= data.Length) compactKind = ReadUInt32(data, position);
            }
            if (count == 7 && section12000 == 5 && section40001 == 6 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 201u && ReadUInt32(data, typeOffset + 20) == 12000u && ReadUInt32(data, typeOffset + 24) == 40001u)
            {
                int start = (int)ReadUInt32(data, 36);
                uint end = ReadUInt32(data, 40);
                int target = (int)ReadUInt32(data, 44);
                if ((int)end - start == 24 && target + 4 <= data.Length) WriteUInt32(data, target, 1u);
            }
            for (int index = 0; index < count; index++)
            {
                if (ReadUInt32(data, typeOffset + 4 * index) != 12000u) continue;
                int start = (int)ReadUInt32(data, 20 + 4 * index);
                int end = (int)ReadUInt32(data, 24 + 4 * index);
                // A malformed 12000 section stops all further rewriting of this table, including
                // the fix-ups after the loop.
                if (start < dataStart || end < start || end > data.Length || end - start < 4) return;
                uint value = ReadUInt32(data, start);
                if (count == 4 && ReadUInt32(data, typeOffset) == 2000u && ReadUInt32(data, typeOffset + 4) == 12000u && ReadUInt32(data, typeOffset + 8) == 16001u && ReadUInt32(data, typeOffset + 12) == 40050u && value == 2u)
                {
                    WriteUInt32(data, start, 2u);
                }
                else if (has16015 && value == 5u)
                {
                    WriteUInt32(data, start, 5u);
                }
                else
                {
                    uint mapped;
                    // An id mapped by the primary reorder takes priority over the fixed value
                    // rules below.
                    if (primaryMap.TryGetValue(value, out mapped)) WriteUInt32(data, start, mapped);
                    else if (has16015 && !hasWideSection100 && value == 2u) WriteUInt32(data, start, 3u);
                    else if (!hasLinkSection && !has14001 && !has16015 && count == 5 && section30 >= 0)
                    {
                        int sectionStart = (int)ReadUInt32(data, 20 + 4 * section30);
                        int sectionLength = (int)ReadUInt32(data, 24 + 4 * section30) - sectionStart;
                        if (sectionLength == 92 && primaryMap.Count == 2 && (value == 3u || value == 4u)) WriteUInt32(data, start, 2u);
                        else if (sectionLength == 92 && value == 3u) WriteUInt32(data, start, 4u);
                        else if (sectionLength == 125 && value == 2u) WriteUInt32(data, start, 1u);
                        if (sectionLength == 125)
                        {
                            for (int inner = 0; inner < count; inner++)
                            {
                                if (ReadUInt32(data, typeOffset + 4 * inner) == 100u)
                                {
                                    int position = (int)ReadUInt32(data, 20 + 4 * inner);
                                    if ((int)ReadUInt32(data, 24 + 4 * inner) - position == 4 && ReadUInt32(data, position) == 2u) WriteUInt32(data, position, 1u);
                                }
                            }
                        }
                    }
                }
            }
            if (count == 6 && section30 == 3 && section12000 == 4 && section40001 == 5 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && ReadUInt32(data, typeOffset + 20) == 40001u)
            {
                int start = (int)ReadUInt32(data, 32);
                uint end = ReadUInt32(data, 36);
                int target = (int)ReadUInt32(data, 36);
                if ((int)end - start == 57 && target >= dataStart && target + 4 <= data.Length) WriteUInt32(data, target, 6u);
            }
            if (primaryMap.Count != 0 & isCompactLayout && section12000 >= 0)
            {
                int position = (int)ReadUInt32(data, 20 + 4 * section12000);
                if (position >= dataStart && position + 4 <= data.Length)
                {
                    if (compactKind == 1u) WriteUInt32(data, position, 5u);
                    else if (compactKind == 2u || compactKind == 5u || compactKind == 6u || ReadUInt32(data, position) == 5u) WriteUInt32(data, position, 6u);
                }
                int section20 = -1;
                for (int index = 0; index < count; index++)
                {
                    if (ReadUInt32(data, typeOffset + 4 * index) == 20u) section20 = index;
                }
                if (section20 >= 0)
                {
                    int counterPosition = (int)ReadUInt32(data, 20 + 4 * section20);
                    if (counterPosition >= dataStart && counterPosition + 4 <= data.Length)
                    {
                        uint value = ReadUInt32(data, counterPosition);
                        // Kinds 5 and 6 decrement the counter (never below 0). Every other kind
                        // increments it.
                        WriteUInt32(data, counterPosition, compactKind == 5u || compactKind == 6u ? (value > 0u ? value - 1u : 0u) : value + 1u);
                    }
                }
                if (section100 >= 0)
                {
                    int flagPosition = (int)ReadUInt32(data, 20 + 4 * section100);
                    if (flagPosition >= dataStart && flagPosition + 4 <= data.Length)
                    {
                        uint value = ReadUInt32(data, flagPosition);
                        if ((compactKind == 5u || compactKind == 6u) && value == 3u) WriteUInt32(data, flagPosition, 5u);
                        else if (value == 8u) WriteUInt32(data, flagPosition, 3u);
                    }
                }
            }
            if (primaryMap.Count != 0 && count == 6 && section16015 == 5 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && ReadUInt32(data, typeOffset + 20) == 16015u)
            {
                int countPosition = (int)ReadUInt32(data, 28);
                int start = (int)ReadUInt32(data, 32);
                int kindPosition = (int)ReadUInt32(data, 36);
                int flagPosition = (int)ReadUInt32(data, 20 + 4 * section16015);
                // This pattern is applied once and then returns, so the flag fix-up below cannot
                // also run.
                if (!(start < dataStart || kindPosition < dataStart || flagPosition < dataStart || (int)ReadUInt32(data, 36) - start != 8 || ReadUInt32(data, kindPosition) != 5u) && ReadUInt32(data, flagPosition) == 4u)
                {
                    uint value = ReadUInt32(data, countPosition);
                    if (value > 0u) WriteUInt32(data, countPosition, value - 1u);
                    WriteUInt32(data, kindPosition, 7u);
                    WriteUInt32(data, flagPosition, 1u);
                    return;
                }
                if (flagPosition >= dataStart && flagPosition + 4 <= data.Length && ReadUInt32(data, flagPosition) == 1u) WriteUInt32(data, flagPosition, 3u);
            }
        }

        /// <summary>
        /// Transforms one leaf payload by tag. At the call site, parameter forWriting receives
        /// clearFlags and keepTemplate receives the real writing flag.
        /// </summary>
        private static byte[] TransformPayload(byte[] tag, byte[] payload, bool rewriteRecords, bool isShipSave, bool skipTables, bool preserveTables, bool forWriting, bool keepTemplate)
        {
            if (TagEquals(tag, StringTable.GetString330()))
            {
                if (!keepTemplate) return InsertTemplateBlocks(payload);
                return payload;
            }
            // When records are rewritten, primary payloads keep their wide header. The same goes
            // for secondary payloads when tables are skipped.
            if (TagEquals(tag, StringTable.GetString138()) & rewriteRecords) return payload;
            if (TagEquals(tag, StringTable.GetString139()) & skipTables) return payload;
            if (TagEquals(tag, StringTable.GetString138()) || TagEquals(tag, StringTable.GetString139())) return StripWideHeader(payload, TagEquals(tag, StringTable.GetString138()));
            if (TagEquals(tag, StringTable.GetString81()))
            {
                if (payload == null || payload.Length < 2) return payload;
                // The payload is cloned so the parsed node is left unchanged. Identifiers get +3
                // here, and WriteNodes later adds (level - 3).
                byte[] copy = (byte[])payload.Clone();
                WriteUInt16(copy, 0, (ushort)(ReadUInt16(copy, 0) + 3));
                return copy;
            }
            // Order matters: mark the table, rewrite sections twice (a second pass catches layouts
            // produced by the first), then clear the marker.
            if (TagEquals(tag, StringTable.GetString164())) return ClearLinkableMarker(RewriteSections(RewriteSections(MarkLinkableTable(payload), isShipSave, forWriting), isShipSave, forWriting));
            if (TagEquals(tag, StringTable.GetString143()))
            {
                byte[] record = StripRecordText(payload, forWriting);
                if (forWriting) RewriteRecordHeaders(record);
                return record;
            }
            return payload;
        }

        private static byte[] StripRecordText(byte[] data, bool forWriting)
        {
            if (data == null || data.Length < 104) return data;
            // Compaction is tried only when byte 20 is below 12. A compacted record skips text
            // stripping.
            byte[] compacted = data[20] >= 12 ? null : CompactRecord(data, forWriting);
            if (compacted != null) return compacted;
            List<TextSpan> spans = FindTextSpans(data);
            if (spans == null || spans.Count == 0) return data;
            List<byte> bytes = new List<byte>(data);
            // Spans are removed from last to first, so earlier span offsets stay valid. Each
            // removal also takes the 4-byte length before the text.
            for (int index = spans.Count - 1; index >= 0; index--)
            {
                TextSpan span = spans[index];
                int length = span.EndOffset - span.StartOffset;
                if (length > 4 && span.StartOffset >= 4 && span.EndOffset <= data.Length) bytes.RemoveRange(span.StartOffset - 4, length + 4);
            }
            byte[] result = bytes.ToArray();
            // Byte 20 is always set to 9 on output, matching the compaction paths.
            if (result.Length > 20) result[20] = 9;
            if (!forWriting)
            {
                foreach (int position in new int[] { 0, 4, 12 })
                {
                    // Outside the writing path, every nonzero id at 0, 4 and 12 becomes
                    // 0xFFFFFFFF.
                    if (result.Length > position + 3 && ReadUInt32(result, position) != 0u) WriteUInt32(result, position, uint.MaxValue);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first identifier whose UTF-16 name at +18 matches, ignoring case. 0 means
        /// not found, so an identifier that is really 0 cannot be told apart from a miss.
        /// </summary>
        private static ushort FindIdentifierByName(IEnumerable<ResourceNode> nodes, string name)
        {
            if (nodes == null || string.IsNullOrEmpty(name)) return 0;
            foreach (ResourceNode node in nodes)
            {
                if (TagEquals(node.NodeType, StringTable.GetString81()) && node.NodePayload != null && node.NodePayload.Length >= 20)
                {
                    uint objectId = ReadUInt32(node.NodePayload, 0);
                    int entryEnd = 18;
                    while (entryEnd + 1 < node.NodePayload.Length && (node.NodePayload[entryEnd] != 0 || node.NodePayload[entryEnd + 1] != 0)) entryEnd += 2;
                    string entryName = entryEnd <= 18 ? string.Empty : Encoding.Unicode.GetString(node.NodePayload, 18, entryEnd - 18);
                    if (objectId <= 65535u && string.Equals(entryName, name, StringComparison.OrdinalIgnoreCase)) return (ushort)objectId;
                }
                if (node.ChildNodes != null)
                {
                    ushort found = FindIdentifierByName(node.ChildNodes, name);
                    if (found != 0) return found;
                }
            }
            return 0;
        }

        /// <summary>
        /// Walks record groups and aligns headers in place. Any bound failure or exception stops
        /// quietly and leaves the writes already made.
        /// </summary>
        private static void RewriteRecordHeaders(byte[] data)
        {
            if (data == null || data.Length < 104) return;
            try
            {
                uint version = ReadUInt32(data, 0);
                int offset = 36;
                if (offset > data.Length - 4) return;
                uint count = ReadUInt32(data, offset);
                offset += 4;
                if (count > 100000u) return;
                for (uint index = 0u; index < count; index++)
                {
                    if (offset > data.Length - 56) return;
                    offset += 52;
                    uint flag = ReadUInt32(data, offset);
                    offset += 4;
                    if (flag == 1u) offset += 40;
                    // Version 0 records carry 36 extra bytes per entry, and versions above 0 carry
                    // one extra byte per group header (see the group loop below).
                    if (version == 0u) offset += 36;
                    if (offset < 0 || offset > data.Length) return;
                }
                if (offset > data.Length - 4) return;
                uint groups = ReadUInt32(data, offset);
                offset += 4;
                if (groups > 100000u) return;
                for (uint group = 0u; group < groups; group++)
                {
                    if (offset > data.Length - 9) return;
                    offset += 4;
                    offset++;
                    if (version != 0u) offset++;
                    if (offset > data.Length - 4) return;
                    uint headerCount = ReadUInt32(data, offset);
                    offset += 4;
                    if (headerCount > 100000u) return;
                    List<RecordHeader> headers = new List<RecordHeader>();
                    for (uint index = 0u; index < headerCount; index++)
                    {
                        RecordHeader header;
                        if (!ReadRecordHeader(data, ref offset, out header)) return;
                        headers.Add(header);
                    }
                    if (offset > data.Length - 4) return;
                    uint pairCount = ReadUInt32(data, offset);
                    offset += 4;
                    long pairsEnd = offset + pairCount * 8L;
                    if (pairsEnd > data.Length) return;
                    AlignRecordHeaders(data, headers, pairCount);
                    offset = (int)pairsEnd;
                    if (offset > data.Length - 4) return;
                    uint textLength = ReadUInt32(data, offset);
                    offset += 4;
                    // The text is followed by one terminator byte.
                    long textEnd = offset + textLength + 1L;
                    if (textEnd > data.Length) return;
                    offset = (int)textEnd;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads one header. Flag bits decide which optional fields follow. Only the offsets of the
        /// value (bit 1) and the name (bit 4) are kept.
        /// </summary>
        private static bool ReadRecordHeader(byte[] data, ref int offset, out RecordHeader header)
        {
            header = null;
            if (offset < 0 || offset > data.Length - 4) return false;
            RecordHeader current = new RecordHeader { Tag = ReadUInt16(data, offset), Flags = data[offset + 2] };
            byte extraFlags = data[offset + 3];
            offset += 4;
            if ((current.Flags & 1) != 0)
            {
                if (offset > data.Length - 4) return false;
                current.ValueOffset = offset;
                current.ValueEndOffset = offset + 2;
                offset += 4;
            }
            foreach (byte bit in new byte[] { 2, 4, 8, 16, 32 })
            {
                if ((current.Flags & bit) != 0)
                {
                    if (offset > data.Length - 4) return false;
                    if (bit == 4) current.NameOffset = offset;
                    offset += 4;
                }
            }
            if ((current.Flags & 64) != 0)
            {
                if (offset > data.Length - 52) return false;
                offset += 52;
            }
            if ((current.Flags & 128) != 0)
            {
                if (offset > data.Length - 4) return false;
                offset += 4;
            }
            if ((extraFlags & 8) != 0)
            {
                if (offset > data.Length - 4) return false;
                uint length = ReadUInt32(data, offset);
                // The length counts UTF-16 units. For example, length 5 skips 4 + 10 bytes.
                long end = offset + 4L + length * 2L;
                if (end > data.Length) return false;
                offset = (int)end;
            }
            if ((extraFlags & 32) != 0)
            {
                if (offset >= data.Length) return false;
                if (data[offset] != 0)
                {
                    if (offset > data.Length - 52) return false;
                    offset += 52;
                }
            }
            header = current;
            return true;
        }

        private static void AlignRecordHeaders(byte[] data, IList<RecordHeader> headers, uint pairCount)
        {
            // Only groups with 90 to 120 pairs and one of two exact tag sequences are touched.
            if (headers == null || pairCount < 90u || pairCount > 120u) return;
            RecordHeader source;
            RecordHeader target;
            RecordHeader library;
            if (TagsMatch(headers, new ushort[] { 65, 5, 1, 18, 11, 2 }))
            {
                source = headers[1];
                target = headers[4];
                library = headers[5];
            }
            else if (TagsMatch(headers, new ushort[] { 58, 18, 7, 1, 11, 5, 2 }))
            {
                source = headers[5];
                target = headers[4];
                library = headers[6];
            }
            else
            {
                return;
            }
            // The target name value is raised to the source value, never lowered.
            if (source.NameOffset < 0 || target.NameOffset < 0 || ReadUInt32(data, source.NameOffset) <= ReadUInt32(data, target.NameOffset)) return;
            WriteUInt32(data, target.NameOffset, ReadUInt32(data, source.NameOffset));
            // The library value is written only when the lookup in RewriteCatalogNode found an id on this
            // thread.
            if (_resolvedLunaObjectLibrary == 0 || library.ValueOffset < 0 || library.ValueEndOffset < 0) return;
            WriteUInt16(data, library.ValueOffset, _resolvedLunaObjectLibrary);
            WriteUInt16(data, library.ValueEndOffset, 0);
        }

        private static bool TagsMatch(IList<RecordHeader> headers, ushort[] tags)
        {
            if (headers == null || tags == null || headers.Count != tags.Length) return false;
            for (int index = 0; index < tags.Length; index++)
            {
                if (headers[index].Tag != tags[index]) return false;
            }
            return true;
        }

        private static void ClearRecordFlags(byte[] data)
        {
            // Applies only to version 0 records. It clears byte 13 of each 36-byte tail.
            if (data == null || data.Length < 44 || ReadUInt32(data, 0) != 0u) return;
            try
            {
                int offset = 36;
                uint count = ReadUInt32(data, offset);
                offset += 4;
                if (count > 100000u) return;
                for (uint index = 0u; index < count; index++)
                {
                    if (offset > data.Length - 56) return;
                    offset += 52;
                    uint flag = ReadUInt32(data, offset);
                    offset += 4;
                    if (flag == 1u) offset += 40;
                    if (offset > data.Length - 36) return;
                    data[offset + 13] = 0;
                    offset += 36;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries slot compaction first. Otherwise it drops byte 29 and a 12-byte zero run, 13 bytes
        /// in all, which is why the run must start at 30 or later.
        /// </summary>
        private static byte[] CompactRecord(byte[] data, bool forWriting)
        {
            byte[] compacted = CompactSlotRecord(data, forWriting);
            if (compacted != null) return compacted;
            int marker = FindZeroRun(data);
            if (marker < 30) return null;
            byte[] result = new byte[data.Length - 13];
            Buffer.BlockCopy(data, 0, result, 0, 29);
            Buffer.BlockCopy(data, 30, result, 29, marker - 30);
            // Data after the run moves back by 13. For example, with the run at 100, bytes from
            // 112 land at 99.
            Buffer.BlockCopy(data, marker + 12, result, marker - 1, data.Length - marker - 12);
            if (!forWriting)
            {
                foreach (int position in new int[] { 0, 4, 12 })
                {
                    if (ReadUInt32(result, position) != 0u) WriteUInt32(result, position, uint.MaxValue);
                }
            }
            result[20] = 9;
            return result;
        }

        private static byte[] CompactSlotRecord(byte[] data, bool forWriting)
        {
            // Requires at least 249 bytes, kind 11 at byte 20, and version 0. The count sits at 37
            // and 104-byte rows start at 41.
            if (data == null || data.Length < 249 || data[20] != 11 || ReadUInt32(data, 0) != 0u) return null;
            uint count = ReadUInt32(data, 37);
            if (count <= 1u || count > 100000u) return null;
            if ((long)(41ul + count * 104ul) > data.Length) return null;
            List<byte> bytes = new List<byte>(data);
            for (int index = checked((int)count) - 1; index >= 0; index--)
            {
                int position = checked(41 + index * 104);
                // Every row must show the expected pattern. One mismatch cancels the whole
                // compaction, since bytes is still a separate copy.
                if (ReadUInt32(data, position + 52) != 0u || data[position + 72] != 1) return null;
                for (int inner = 0; inner < 12; inner++)
                {
                    if (data[position + 60 + inner] != 0) return null;
                }
                // Rows are processed last to first, so each removal leaves earlier row offsets
                // valid.
                bytes.RemoveRange(position + 60, 12);
            }
            // Removed after the rows, so the row offsets above still index the original layout.
            bytes.RemoveAt(36);
            byte[] result = bytes.ToArray();
            result[20] = 9;
            if (!forWriting)
            {
                foreach (int position in new int[] { 0, 4, 12 })
                {
                    if (ReadUInt32(result, position) != 0u) WriteUInt32(result, position, uint.MaxValue);
                }
            }
            return result;
        }

        /// <summary>
        /// Finds UTF-16 texts starting with '{', each preceded by a uint32 character count (2 to
        /// 65535). Only texts that pass IsTemplateText are returned.
        /// </summary>
        private static List<TextSpan> FindTextSpans(byte[] data)
        {
            List<TextSpan> spans = new List<TextSpan>();
            int offset = 4;
            while (offset + 2 <= data.Length)
            {
                if (data[offset] != 123 || data[offset + 1] != 0)
                {
                    offset++;
                    continue;
                }
                int length = (int)ReadUInt32(data, offset - 4);
                if (length <= 1 || length > 65535)
                {
                    offset++;
                    continue;
                }
                long end = offset + length * 2L;
                if (end > data.Length)
                {
                    offset++;
                    continue;
                }
                int spanEnd = (int)end;
                int byteCount = spanEnd - offset;
                if (byteCount <= 4)
                {
                    offset = spanEnd;
                    continue;
                }
                string text;
                try
                {
                    text = Encoding.Unicode.GetString(data, offset, byteCount).TrimEnd('\0');
                }
                catch
                {
                    offset = spanEnd;
                    continue;
                }
                if (IsTemplateText(text)) spans.Add(new TextSpan { StartOffset = offset, EndOffset = spanEnd });
                offset = spanEnd;
            }
            return spans;
        }

        private static bool IsTemplateText(string text)
        {
            return text != null && text.Length >= 2 && text[0] == '{' && text[text.Length - 1] == '}' && (text.IndexOf(StringTable.GetString209(), StringComparison.Ordinal) >= 0 || text.IndexOf(StringTable.GetString196(), StringComparison.Ordinal) >= 0 || text.IndexOf(StringTable.GetString210(), StringComparison.Ordinal) >= 0 || text.IndexOf(StringTable.GetString211(), StringComparison.Ordinal) >= 0 || text == StringTable.GetString331());
        }

        private static byte[] RewriteRecordTable(byte[] data, Dictionary<uint, int> orderIndex, Dictionary<byte, byte> slotMap)
        {
            if (data == null) return null;
            // Two exact 1420-byte table shapes pass through unchanged, before any rebuild is
            // tried.
            if (data.Length == 1420 && ReadUInt32(data, 0) == 1u && ReadUInt32(data, 16) == 1u && ReadUInt32(data, 80) == 4u && ReadUInt32(data, 112) == 12u && ReadUInt32(data, 1188) == 12u && ReadUInt32(data, 1220) == 8226u) return data;
            if (data.Length == 1420 && ReadUInt32(data, 0) == 1u && ReadUInt32(data, 16) == 2u && ReadUInt32(data, 80) == 2u && ReadUInt32(data, 112) == 12u && ReadUInt32(data, 1188) == 12u && ReadUInt32(data, 1220) == 8226u) return data;
            try
            {
                Dictionary<byte, byte> slotChanges;
                byte[] rebuilt = RebuildRecordTable(data, orderIndex, out slotChanges);
                // A rebuild is used only if it produced slot changes. Otherwise, or on an
                // exception, the payload goes through ConvertRecord instead.
                if (rebuilt != null && slotChanges != null && slotChanges.Count > 0 && slotMap != null)
                {
                    foreach (KeyValuePair<byte, byte> pair in slotChanges) slotMap[pair.Key] = pair.Value;
                    return rebuilt;
                }
            }
            catch
            {
            }
            return ConvertRecord(data);
        }

        /// <summary>
        /// Parses the table into 12 sections plus records, removes duplicates, renumbers ids
        /// densely from 1, sorts records by orderIndex and remaps every cross-reference. Any
        /// inconsistency returns null.
        /// </summary>
        private static byte[] RebuildRecordTable(byte[] data, Dictionary<uint, int> orderIndex, out Dictionary<byte, byte> slotChanges)
        {
            slotChanges = null;
            if (data == null || data.Length < 124 || orderIndex == null || orderIndex.Count == 0) return null;
            byte[] table = data;
            // A leading 4-byte tag with that value is stripped, and the rebuilt table is written
            // without it.
            if (data.Length > 4 && ReadUInt32(data, 0) == 1819570803u && data.Length > 8) table = Slice(data, 4, data.Length - 4);
            if (table.Length < 4) return null;
            int recordCount = (int)ReadUInt32(table, 0);
            if (recordCount < 0 || recordCount > 50000) return null;
            int offset = 4;
            int[] sizes = new int[] { 60, 12, 60, 12, 52, 152, 784 };
            List<Section> sections = new List<Section>(11);
            for (int index = 0; index < 7; index++)
            {
                if (offset + 4 > table.Length) return null;
                int itemCount = (int)ReadUInt32(table, offset);
                offset += 4;
                if (itemCount < 0 || itemCount > 50000) return null;
                int size = sizes[index];
                long byteCount = (long)itemCount * size;
                if (byteCount < 0L || offset + byteCount > table.Length) return null;
                List<byte[]> items = new List<byte[]>(itemCount);
                for (int item = 0; item < itemCount; item++)
                {
                    byte[] row = new byte[size];
                    Buffer.BlockCopy(table, offset + item * size, row, 0, size);
                    items.Add(row);
                }
                offset += (int)byteCount;
                string name;
                switch (index)
                {
                    case 0: name = StringTable.GetString338(); break;
                    case 1: name = StringTable.GetString337(); break;
                    case 2: name = StringTable.GetString336(); break;
                    case 3: name = StringTable.GetString335(); break;
                    case 4: name = StringTable.GetString334(); break;
                    case 5: name = StringTable.GetString333(); break;
                    default: name = StringTable.GetString332(); break;
                }
                sections.Add(new Section { SectionName = name, ItemSize = size, Items = items });
            }
            if (offset + 4 > table.Length) return null;
            int referenceCount = (int)ReadUInt32(table, offset);
            if (referenceCount < 0 || referenceCount > 50000) return null;
            offset += 4;
            List<byte[]> references = new List<byte[]>(referenceCount);
            for (int index = 0; index < referenceCount; index++)
            {
                if (offset + 52 > table.Length) return null;
                int tail = ReadUInt32(table, offset + 44) != 0u ? 68 : 12;
                int size = 48 + tail;
                if (offset + size > table.Length) return null;
                byte[] row = new byte[size];
                Buffer.BlockCopy(table, offset, row, 0, size);
                references.Add(row);
                offset += size;
            }
            sections.Add(new Section { SectionName = StringTable.GetString339(), ItemSize = -1, Items = references });
            foreach (int size in new int[] { 16, 36, 28, 12 })
            {
                if (offset + 4 > table.Length) return null;
                int itemCount = (int)ReadUInt32(table, offset);
                if (itemCount < 0 || itemCount > 50000) return null;
                offset += 4;
                long byteCount = (long)itemCount * size;
                if (byteCount < 0L || offset + byteCount > table.Length) return null;
                List<byte[]> items = new List<byte[]>(itemCount);
                for (int item = 0; item < itemCount; item++)
                {
                    byte[] row = new byte[size];
                    Buffer.BlockCopy(table, offset + item * size, row, 0, size);
                    items.Add(row);
                }
                offset += (int)byteCount;
                string name;
                switch (size)
                {
                    case 36: name = StringTable.GetString342(); break;
                    case 16: name = StringTable.GetString343(); break;
                    case 28: name = StringTable.GetString341(); break;
                    default: name = StringTable.GetString340(); break;
                }
                sections.Add(new Section { SectionName = name, ItemSize = size, Items = items });
            }

            List<IndexedRecord> records = new List<IndexedRecord>(recordCount);
            for (int index = 0; index < recordCount; index++)
            {
                if (offset + 24 > table.Length) return null;
                int columns = (int)ReadUInt32(table, offset);
                uint recordId = ReadUInt32(table, offset + 4);
                uint recordKey = ReadUInt32(table, offset + 8);
                int itemCount = (int)ReadUInt32(table, offset + 20);
                if (itemCount < 0 || itemCount > 2000) return null;
                int dataOffset = offset + 24 + itemCount * 2;
                if (dataOffset < offset + 24 || dataOffset > table.Length) return null;
                int fieldCount = 2;
                if (columns > 1) fieldCount += 5;
                if (columns > 2) fieldCount += 5;
                long length = (long)dataOffset - offset + fieldCount * 4;
                if (length < 0L || offset + length > table.Length) return null;
                int[] fieldOffsets = new int[fieldCount];
                for (int field = 0; field < fieldCount; field++) fieldOffsets[field] = dataOffset + field * 4;
                records.Add(new IndexedRecord { RecordId = recordId, RecordKey = recordKey, ColumnCount = columns, ItemCount = itemCount, FieldCount = fieldCount, StartOffset = offset, RecordLength = (int)length, DataOffset = dataOffset, FieldOffsets = fieldOffsets });
                offset += (int)length;
            }
            if (offset != table.Length) return null;

            List<Section> renumbered = new List<Section>(12);
            List<Dictionary<uint, uint>> idMaps = new List<Dictionary<uint, uint>>(12);
            for (int index = 0; index < sections.Count; index++)
            {
                Section section = sections[index];
                Dictionary<uint, uint> idMap = new Dictionary<uint, uint>();
                List<byte[]> items = new List<byte[]>();
                uint nextId = 1u;
                // Section 2 rows are grouped by GroupKey. One row per group survives: the one with
                // the most sentinel values, or the earliest on a tie. All old ids in the group map
                // to the survivor's new id.
                if (index == 2)
                {
                    Dictionary<string, int> groupIndex = new Dictionary<string, int>();
                    List<List<byte[]>> groups = new List<List<byte[]>>();
                    for (int item = 0; item < section.Items.Count; item++)
                    {
                        byte[] row = section.Items[item];
                        if (row.Length < section.ItemSize || section.ItemSize <= 0) return null;
                        uint id = ReadUInt32(row, 0);
                        string key = GroupKey(row);
                        int groupNumber;
                        if (!groupIndex.TryGetValue(key, out groupNumber))
                        {
                            groupNumber = groups.Count;
                            groupIndex[key] = groupNumber;
                            groups.Add(new List<byte[]>());
                        }
                        groups[groupNumber].Add(row);
                        if (!idMap.ContainsKey(id)) idMap[id] = 0u;
                    }
                    foreach (List<byte[]> group in groups)
                    {
                        byte[] best = null;
                        int bestScore = int.MinValue;
                        foreach (byte[] row in group)
                        {
                            int score = DefaultScore(row);
                            if (score > bestScore || best == null)
                            {
                                best = row;
                                bestScore = score;
                            }
                        }
                        if (best == null) return null;
                        foreach (byte[] row in group) idMap[ReadUInt32(row, 0)] = nextId;
                        byte[] copy = (byte[])best.Clone();
                        WriteUInt32(copy, 0, nextId++);
                        items.Add(copy);
                    }
                }
                else
                {
                    foreach (byte[] row in section.Items)
                    {
                        if (row.Length < section.ItemSize || section.ItemSize <= 0) return null;
                        uint id = ReadUInt32(row, 0);
                        // In other sections a repeated id keeps only its first row, and later
                        // duplicates are dropped.
                        if (!idMap.ContainsKey(id))
                        {
                            byte[] copy = (byte[])row.Clone();
                            WriteUInt32(copy, 0, nextId++);
                            idMap[id] = nextId - 1u;
                            items.Add(copy);
                        }
                    }
                }
                renumbered.Add(new Section { SectionName = section.SectionName, ItemSize = section.ItemSize, Items = items });
                idMaps.Add(idMap);
            }

            List<IndexedRecord> sorted = records.ToList();
            sorted.Sort((left, right) =>
            {
                // Records listed in orderIndex come first, in that order. The others follow sorted
                // by id, because their rank is Count + id.
                long leftRank = orderIndex.ContainsKey(left.RecordId) ? orderIndex[left.RecordId] : orderIndex.Count + left.RecordId;
                long rightRank = orderIndex.ContainsKey(right.RecordId) ? orderIndex[right.RecordId] : orderIndex.Count + right.RecordId;
                int order = leftRank.CompareTo(rightRank);
                if (order != 0) return order;
                return left.RecordId.CompareTo(right.RecordId);
            });
            Dictionary<uint, uint> recordMap = new Dictionary<uint, uint>(sorted.Count * 2);
            for (int index = 0; index < sorted.Count; index++) recordMap[sorted[index].RecordId] = (uint)(index + 1);
            // Records are remapped in original order but written in sorted order (below).
            foreach (IndexedRecord record in records)
            {
                int start = record.StartOffset;
                int end = record.StartOffset + record.RecordLength;
                if (end < start || end > table.Length) return null;
                byte[] bytes = Slice(table, start, record.RecordLength);
                WriteUInt32(bytes, 4, recordMap[record.RecordId]);
                uint parent = ReadUInt32(bytes, 8);
                uint mappedParent;
                if (parent != 0u && recordMap.TryGetValue(parent, out mappedParent)) WriteUInt32(bytes, 8, mappedParent);
                for (int field = 0; field < record.FieldOffsets.Length; field++)
                {
                    int position = record.FieldOffsets[field] - start;
                    if (position + 4 > bytes.Length) return null;
                    uint value = ReadUInt32(bytes, position);
                    uint mapped = value;
                    int sectionIndex = -1;
                    // Fields 0–5 point into sections 0–5 and field 6 into section 11. Fields 7–11
                    // point into sections 6–10. A zero or unmapped value is kept as it is.
                    if (field == 0) sectionIndex = 0;
                    else if (field == 1) sectionIndex = 1;
                    else if (record.ColumnCount > 1 && field == 2) sectionIndex = 2;
                    else if (record.ColumnCount > 1 && field == 3) sectionIndex = 3;
                    else if (record.ColumnCount > 1 && field == 4) sectionIndex = 4;
                    else if (record.ColumnCount > 1 && field == 5) sectionIndex = 5;
                    else if (record.ColumnCount > 1 && field == 6) sectionIndex = 11;
                    else if (record.ColumnCount > 2 && field == 7) sectionIndex = 6;
                    else if (record.ColumnCount > 2 && field == 8) sectionIndex = 7;
                    else if (record.ColumnCount > 2 && field == 9) sectionIndex = 8;
                    else if (record.ColumnCount > 2 && field == 10) sectionIndex = 9;
                    else if (record.ColumnCount > 2 && field == 11) sectionIndex = 10;
                    if (sectionIndex >= 0 && value != 0u && idMaps.Count > sectionIndex) idMaps[sectionIndex].TryGetValue(value, out mapped);
                    WriteUInt32(bytes, position, mapped);
                }
                record.RecordBytes = bytes;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                stream.Write(BitConverter.GetBytes((uint)sorted.Count), 0, 4);
                foreach (Section section in renumbered)
                {
                    stream.Write(BitConverter.GetBytes((uint)section.Items.Count), 0, 4);
                    foreach (byte[] row in section.Items) stream.Write(row, 0, row.Length);
                }
                foreach (IndexedRecord record in sorted) stream.Write(record.RecordBytes, 0, record.RecordBytes.Length);
                slotChanges = new Dictionary<byte, byte>(Math.Min(255, sorted.Count));
                foreach (KeyValuePair<uint, uint> pair in recordMap)
                {
                    // Only ids that fit in a byte become slot changes, since slots elsewhere are
                    // single bytes.
                    if (pair.Key <= 255u && pair.Value <= 255u) slotChanges[(byte)pair.Key] = (byte)pair.Value;
                }
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The key is the kind at +24 plus the distinct non-sentinel values at 36, 40 and 44,
        /// sorted. For example, kind 3 with values (5, 42333, 2) gives "3" followed by 2 and then
        /// 5, each after the separator.
        /// </summary>
        private static string GroupKey(byte[] row)
        {
            if (row == null || row.Length < 48) return string.Empty;
            uint kind = ReadUInt32(row, 24);
            uint defaultValue = 42333u;
            HashSet<uint> values = new HashSet<uint>();
            uint value = ReadUInt32(row, 36);
            if (value != defaultValue) values.Add(value);
            value = ReadUInt32(row, 40);
            if (value != defaultValue) values.Add(value);
            value = ReadUInt32(row, 44);
            if (value != defaultValue) values.Add(value);
            uint[] sorted = values.ToArray();
            Array.Sort(sorted);
            StringBuilder key = new StringBuilder();
            key.Append(kind);
            foreach (uint item in sorted) key.Append(StringTable.GetString265()).Append(item);
            return key.ToString();
        }

        private static void ShiftLevels(List<ResourceNode> nodes, int shift)
        {
            foreach (ResourceNode node in nodes)
            {
                if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString135()) && node.NodePayload != null && node.NodePayload.Length == 2760 && ReadUInt32(node.NodePayload, 0) == 44u)
                {
                    foreach (int position in new int[] { 112, 116, 120, 172, 176, 180 })
                    {
                        // A shift that would go below 0 or above the uint32 range is skipped for
                        // that field.
                        long value = ReadUInt32(node.NodePayload, position) + shift;
                        if (value >= 0L && value <= 4294967295L) WriteUInt32(node.NodePayload, position, (uint)value);
                    }
                }
                if (node.ChildNodes != null) ShiftLevels(node.ChildNodes, shift);
            }
        }

        /// <summary>
        /// Scores 0 to 3 by how many of the three columns hold the sentinel 42333.
        /// </summary>
        private static int DefaultScore(byte[] row)
        {
            if (row == null || row.Length < 48) return int.MinValue;
            uint defaultValue = 42333u;
            return (ReadUInt32(row, 36) == defaultValue ? 1 : 0) + (ReadUInt32(row, 40) == defaultValue ? 1 : 0) + (ReadUInt32(row, 44) == defaultValue ? 1 : 0);
        }

        /// <summary>
        /// Converts a known payload shape by its size and leading kind. Anything unrecognized is
        /// returned unchanged. The branches are tested in order, so the first match wins.
        /// </summary>
        private static byte[] ConvertRecord(byte[] data)
        {
            if (data.Length == 1420 && ReadUInt32(data, 0) == 1u && ReadUInt32(data, 16) == 2u && ReadUInt32(data, 80) == 3u && (ushort)ReadUInt32(data, 112) == 9)
            {
                byte[] result = (byte[])data.Clone();
                WriteUInt32(result, 80, 2u);
                foreach (int position in new int[] { 112, 116, 120 }) WriteUInt32(result, position, ReadUInt32(result, position) + 3u);
                WriteUInt32(result, 1188, 12u);
                WriteUInt32(result, 1220, 8226u);
                return result;
            }
            if (data.Length == 1420 && ReadUInt32(data, 16) == 2u && ReadUInt32(data, 80) == 3u && ReadUInt32(data, 112) == 7u) return data;
            if (data.Length == 1420 && ReadUInt32(data, 0) == 1u && ReadUInt32(data, 16) == 1u && ReadUInt32(data, 80) == 4u && ReadUInt32(data, 112) == 12u)
            {
                byte[] result = (byte[])data.Clone();
                WriteUInt32(result, 16, 2u);
                WriteUInt32(result, 80, 3u);
                WriteUInt32(result, 112, 7u);
                WriteUInt32(result, 116, ReadUInt32(result, 116) - 5u);
                WriteUInt32(result, 120, ReadUInt32(result, 120) - 5u);
                WriteUInt32(result, 1188, 131081u);
                WriteUInt32(result, 1220, 149u);
                return result;
            }
            // This null check runs after the three branches above, which read data.Length, so it
            // does not protect them.
            if (data == null || data.Length < 124) return data;
            if (data.Length == 1420 && ReadUInt32(data, 0) == 1u)
            {
                byte[] result = (byte[])data.Clone();
                WriteUInt32(result, 16, 1u);
                WriteUInt32(result, 80, 4u);
                uint shift = 12u - ReadUInt32(result, 112);
                foreach (int position in new int[] { 112, 116, 120 }) WriteUInt32(result, position, ReadUInt32(result, position) + shift);
                WriteUInt32(result, 1188, 12u);
                WriteUInt32(result, 1220, 8226u);
                return result;
            }
            if (data.Length == 2880 && ReadUInt32(data, 0) == 44u)
            {
                // 2880 becomes 2760 by dropping the 120 bytes at 208–327.
                byte[] result = new byte[2760];
                Buffer.BlockCopy(data, 0, result, 0, 208);
                Buffer.BlockCopy(data, 328, result, 208, data.Length - 328);
                WriteUInt32(result, 16, 1u);
                WriteUInt32(result, 80, 4u);
                WriteUInt32(result, 84, 2u);
                foreach (int position in new int[] { 112, 116, 120, 172, 176, 180 }) WriteUInt32(result, position, ReadUInt32(result, position) + 3u);
                for (int position = 208; position + 4 <= result.Length; position += 4)
                {
                    uint value = ReadUInt32(result, position);
                    // Values 7 to 10 after offset 208 shift down by 2. The fix-up table below then
                    // overwrites specific cells.
                    if (value >= 7u && value <= 10u) WriteUInt32(result, position, value - 2u);
                }
                int[,] fixups = new int[,] { { 556, 3 }, { 608, 3 }, { 660, 4 }, { 764, 3 }, { 788, 7 }, { 840, 8 }, { 868, 4 }, { 892, 9 }, { 944, 10 }, { 1024, 3 }, { 1076, 4 }, { 1284, 4 }, { 1440, 3 }, { 1492, 4 }, { 1544, 3 }, { 1700, 4 }, { 1908, 4 }, { 2012, 3 }, { 2116, 4 }, { 2272, 3 }, { 2324, 4 }, { 2376, 3 }, { 2428, 3 }, { 2532, 4 }, { 2584, 3 }, { 2636, 3 }, { 2688, 4 }, { 2740, 3 } };
                for (int index = 0; index < fixups.GetLength(0); index++) WriteUInt32(result, fixups[index, 0], (uint)fixups[index, 1]);
                return result;
            }
            if (data.Length == 3000 && ReadUInt32(data, 0) == 46u)
            {
                byte[] result = (byte[])data.Clone();
                WriteUInt32(result, 16, 1u);
                WriteUInt32(result, 76, 7u);
                WriteUInt32(result, 140, 2u);
                WriteUInt32(result, 152, 1u);
                foreach (int position in new int[] { 184, 244 }) WriteUInt32(result, position, 12u);
                foreach (int position in new int[] { 192, 252 }) WriteUInt32(result, position, ReadUInt32(result, position) + 3u);
                int tableStart = 608;
                for (int index = 0; index < 46; index++)
                {
                    int row = tableStart + index * 52;
                    // Any row that does not fit the expected pattern abandons the conversion and
                    // returns the original, including fields already changed in the clone.
                    if (row + 52 > result.Length || ReadUInt32(result, row) != 2u || ReadUInt32(result, row + 20) != 0u) return data;
                    int firstPosition = row + 24;
                    int secondPosition = row + 28;
                    uint first = ReadUInt32(result, firstPosition);
                    uint second = ReadUInt32(result, secondPosition);
                    if (first == 1u || first == 2u) WriteUInt32(result, firstPosition, (uint)(first == 1u ? 2 : 1));
                    if (second == 3u || second == 4u) WriteUInt32(result, secondPosition, (uint)(second == 3u ? 4 : 3));
                }
                return result;
            }
            if (data.Length == 3060 && ReadUInt32(data, 0) == 46u)
            {
                // 3060 becomes 3000 by dropping the 60 bytes at 280–339.
                byte[] result = new byte[3000];
                Buffer.BlockCopy(data, 0, result, 0, 280);
                Buffer.BlockCopy(data, 340, result, 280, data.Length - 340);
                WriteUInt32(result, 16, 7u);
                WriteUInt32(result, 76, 5u);
                WriteUInt32(result, 152, 3u);
                WriteUInt32(result, 156, 2u);
                for (int position = 260; position + 4 <= result.Length; position += 4)
                {
                    uint value = ReadUInt32(result, position);
                    if (value >= 8u && value <= 13u) WriteUInt32(result, position, value - 1u);
                }
                for (int row = 676; row + 20 <= result.Length; row += 52)
                {
                    foreach (int column in new int[] { 8, 12, 16 })
                    {
                        uint value = ReadUInt32(result, row + column);
                        if (value == 1u || value == 3u || value == 5u) WriteUInt32(result, row + column, value + 1u);
                    }
                }
                int[,] fixups = new int[,] { { 180, 0 }, { 184, 12 }, { 188, 8782182 }, { 192, 11665420 }, { 196, 42333 }, { 200, 216031 }, { 204, 42333 }, { 240, 0 }, { 244, 12 }, { 248, 8782182 }, { 252, 11665420 }, { 696, 8 }, { 700, 10 }, { 976, 8 }, { 1028, 9 }, { 1080, 10 }, { 1132, 11 }, { 1184, 12 }, { 1236, 13 }, { 2932, 7 }, { 2936, 9 }, { 2980, 6 } };
                for (int index = 0; index < fixups.GetLength(0); index++) WriteUInt32(result, fixups[index, 0], (uint)fixups[index, 1]);
                return result;
            }
            return data;
        }

        /// <summary>
        /// Removes the type-201 entry and the first template-like section. These can be different
        /// indices, which shifts the type/section pairing. It repeats until no 201 remains.
        /// </summary>
        private static byte[] RemoveTemplateSection(byte[] data)
        {
            if (data == null || data.Length < 36) return data;
            int count = (int)ReadUInt32(data, 4);
            if (count < 1 || count > 64) return data;
            int typeOffset = 20 + 4 * (count + 1);
            int dataStart = typeOffset + 4 * count;
            if (dataStart > data.Length) return data;
            int[] offsets = new int[count + 1];
            for (int index = 0; index <= count; index++)
            {
                offsets[index] = (int)ReadUInt32(data, 20 + 4 * index);
                if (offsets[index] < dataStart || offsets[index] > data.Length || index > 0 && offsets[index] < offsets[index - 1]) return data;
            }
            if (offsets[0] != dataStart || offsets[count] != data.Length) return data;
            List<int> types = new List<int>();
            List<byte[]> sections = new List<byte[]>();
            int typeIndex = -1;
            int textIndex = -1;
            for (int index = 0; index < count; index++)
            {
                int type = (int)ReadUInt32(data, typeOffset + 4 * index);
                byte[] section = Slice(data, offsets[index], offsets[index + 1] - offsets[index]);
                types.Add(type);
                sections.Add(section);
                if (type == 201 && typeIndex < 0) typeIndex = index;
                if (textIndex < 0 && IsTemplateSection(section)) textIndex = index;
            }
            if (typeIndex < 0 || textIndex < 0) return data;
            types.RemoveAt(typeIndex);
            sections.RemoveAt(textIndex);
            if (types.Count != sections.Count) return data;
            byte[] result = BuildSections(data, types.ToArray(), sections.ToArray());
            if (!types.Contains(201)) return result;
            return RemoveTemplateSection(result);
        }

        private static void RewriteLinkableTables(List<ResourceNode> nodes, byte[] defaultSize, byte[] defaultBounds)
        {
            byte[] size = defaultSize;
            byte[] bounds = defaultBounds;
            foreach (ResourceNode node in nodes)
            {
                if (TagEquals(node.NodeType, StringTable.GetString344()) && node.NodePayload != null && node.NodePayload.Length >= 16)
                {
                    size = node.NodePayload;
                    break;
                }
            }
            foreach (ResourceNode node in nodes)
            {
                byte[] found = FindBoundsPayload(node);
                if (found != null)
                {
                    bounds = found;
                    break;
                }
            }
            foreach (ResourceNode node in nodes)
            {
                if (TagEquals(node.NodeType, StringTable.GetString164()) && node.NodePayload != null)
                {
                    // Template removal runs before resizing, because ResizeLinkableTable requires
                    // exactly six sections.
                    node.NodePayload = ResizeLinkableTable(RemoveTemplateSection(node.NodePayload), size, bounds);
                }
                // Size and bounds found at this level serve as defaults for the children.
                if (node.ChildNodes != null) RewriteLinkableTables(node.ChildNodes, size, bounds);
            }
        }

        private static byte[] FindBoundsPayload(ResourceNode node)
        {
            if (node == null) return null;
            if (TagEquals(node.NodeType, StringTable.GetString69()) && node.NodePayload != null && node.NodePayload.Length >= 80) return node.NodePayload;
            if (node.ChildNodes == null) return null;
            foreach (ResourceNode child in node.ChildNodes)
            {
                byte[] found = FindBoundsPayload(child);
                if (found != null) return found;
            }
            return null;
        }

        private static void ShiftIdentifiers(List<ResourceNode> nodes)
        {
            foreach (ResourceNode node in nodes)
            {
                if (TagEquals(node.NodeType, StringTable.GetString81()) && node.NodePayload != null && node.NodePayload.Length >= 2)
                {
                    ushort value = ReadUInt16(node.NodePayload, 0);
                    if (value == 13) WriteUInt16(node.NodePayload, 0, 12);
                    else if (value == 1484) WriteUInt16(node.NodePayload, 0, 342);
                }
                if (node.ChildNodes != null) ShiftIdentifiers(node.ChildNodes);
            }
        }

        /// <summary>
        /// Replaces section 100 of a six-section table with a 57-byte shape built from width and
        /// height. The width and height come from a 128-byte bounds section when one is available,
        /// otherwise from the size node's corners.
        /// </summary>
        private static byte[] ResizeLinkableTable(byte[] data, byte[] size, byte[] bounds)
        {
            if (data == null || size == null || data.Length < 36 || size.Length < 16) return data;
            int count = (int)ReadUInt32(data, 4);
            if (count != 6) return data;
            int typeOffset = 20 + 4 * (count + 1);
            int dataStart = typeOffset + 4 * count;
            if (dataStart > data.Length) return data;
            int[] types = new int[count];
            int[] offsets = new int[count + 1];
            for (int index = 0; index < count; index++) types[index] = (int)ReadUInt32(data, typeOffset + 4 * index);
            int[] expected = new int[] { 10, 20, 30, 100, 12000, 40001 };
            for (int index = 0; index < count; index++)
            {
                if (types[index] != expected[index]) return data;
            }
            for (int index = 0; index <= count; index++) offsets[index] = (int)ReadUInt32(data, 20 + 4 * index);
            int boundsLength = offsets[4] - offsets[3];
            if (offsets[0] != dataStart || offsets[count] != data.Length || boundsLength != 24 && boundsLength != 128) return data;
            int width;
            int height;
            if (boundsLength == 128 && bounds != null && bounds.Length >= 80)
            {
                byte[] section = Slice(data, offsets[3], 128);
                double left = BitConverter.ToDouble(section, 0);
                double right = BitConverter.ToDouble(section, 8);
                if (!IsIntegral(left) || !IsIntegral(right)) return data;
                width = (int)left;
                height = (int)right;
            }
            else
            {
                // The size payload holds corners at 0, 4, 8 and 12. For example, (10, 20, 110, 80)
                // gives width 100 and height 60.
                width = (int)(ReadUInt32(size, 8) - ReadUInt32(size, 0));
                height = (int)(ReadUInt32(size, 12) - ReadUInt32(size, 4));
            }
            if (width == 0 || height == 0) return data;
            byte[] shape = new byte[57];
            shape[0] = 5;
            WriteUInt32(shape, 12, (uint)width);
            WriteUInt32(shape, 20, (uint)width);
            WriteUInt32(shape, 24, (uint)height);
            WriteUInt32(shape, 32, (uint)height);
            shape[44] = 12;
            shape[45] = 68;
            shape[46] = 68;
            shape[47] = 68;
            shape[48] = 72;
            byte[] result = BuildSections(data, new int[] { 10, 20, 30, 100, 12000, 40001 }, new byte[][] { Slice(data, offsets[0], offsets[1] - offsets[0]), Slice(data, offsets[1], offsets[2] - offsets[1]), Slice(data, offsets[2], offsets[3] - offsets[2]), shape, Slice(data, offsets[4], offsets[5] - offsets[4]), Slice(data, offsets[5], offsets[6] - offsets[5]) });
            WriteUInt32(result, 16, 3u);
            return result;
        }

        internal static bool IsTemplateTable(byte[] data)
        {
            if (data == null || data.Length < 32) return false;
            string text = DecodeTemplateText(data);
            if (text == null) return false;
            int start = text.IndexOf(StringTable.GetString209(), StringComparison.Ordinal);
            if (start < 0) return false;
            int end = text.IndexOf(StringTable.GetString196(), start, StringComparison.Ordinal);
            if (end < 0) end = Math.Min(text.Length, start + 768);
            return Regex.IsMatch(text.Substring(start, end - start), StringTable.GetString345(), RegexOptions.CultureInvariant);
        }

        private static void WrapShipSections(IList<ResourceNode> nodes)
        {
            if (nodes == null) return;
            foreach (ResourceNode node in nodes)
            {
                if (node != null && node.ChildNodes != null)
                {
                    if (node.NodePrefix != null && TagEquals(node.NodePrefix, StringTable.GetString346())) ResizeShipTable(node.ChildNodes);
                    WrapShipSections(node.ChildNodes);
                }
            }
        }

        private static void ResizeShipTable(IList<ResourceNode> nodes)
        {
            if (nodes == null) return;
            ResourceNode sizeNode = FindNode(nodes, StringTable.GetString344(), 16);
            ResourceNode tableNode = FindNode(nodes, StringTable.GetString164(), 36);
            if (sizeNode == null || tableNode == null) return;
            byte[] data = tableNode.NodePayload;
            int count = (int)ReadUInt32(data, 4);
            int typeOffset = 20 + 4 * (count + 1);
            if (count != 6 || typeOffset + 4 * count > data.Length || ReadUInt32(data, typeOffset) != 10u || ReadUInt32(data, typeOffset + 4) != 20u || ReadUInt32(data, typeOffset + 8) != 30u || ReadUInt32(data, typeOffset + 12) != 100u || ReadUInt32(data, typeOffset + 16) != 12000u || ReadUInt32(data, typeOffset + 20) != 40001u) return;

            int[] offsets = new int[count + 1];
            for (int index = 0; index <= count; index++)
            {
                uint offset = ReadUInt32(data, 20 + index * 4);
                if (offset > int.MaxValue) return;
                offsets[index] = (int)offset;
                if (offsets[index] < typeOffset + 4 * count || offsets[index] > data.Length || index > 0 && offsets[index] < offsets[index - 1]) return;
            }
            if (offsets[4] - offsets[3] != 128) return;
            long width = (long)BitConverter.ToInt32(sizeNode.NodePayload, 8) - BitConverter.ToInt32(sizeNode.NodePayload, 0);
            long height = (long)BitConverter.ToInt32(sizeNode.NodePayload, 12) - BitConverter.ToInt32(sizeNode.NodePayload, 4);
            if (width < int.MinValue || width > int.MaxValue || height < int.MinValue || height > int.MaxValue) return;

            byte[] replacement = new byte[24];
            WriteUInt32(replacement, 0, (uint)(int)width);
            WriteUInt32(replacement, 4, (uint)(int)height);
            byte[] macros = Slice(data, offsets[4], offsets[5] - offsets[4]);
            if (macros.Length == 4 && ReadUInt32(macros, 0) == 1u) WriteUInt32(macros, 0, 2u);
            tableNode.NodePayload = BuildSections(data, new int[] { 10, 20, 30, 100, 12000, 40001 }, new byte[][] { Slice(data, offsets[0], offsets[1] - offsets[0]), Slice(data, offsets[1], offsets[2] - offsets[1]), Slice(data, offsets[2], offsets[3] - offsets[2]), replacement, macros, Slice(data, offsets[5], offsets[6] - offsets[5]) });
        }

        private static ResourceNode FindNode(IEnumerable<ResourceNode> nodes, string tag, int length)
        {
            if (nodes == null) return null;
            foreach (ResourceNode node in nodes)
            {
                if (node != null)
                {
                    if (TagEquals(node.NodeType, tag) && node.NodePayload != null && node.NodePayload.Length >= length) return node;
                    ResourceNode child = FindNode(node.ChildNodes, tag, length);
                    if (child != null) return child;
                }
            }
            return null;
        }

        private static byte[] MarkLinkableTable(byte[] data)
        {
            if (data == null || data.Length < 36) return data;
            int count = (int)ReadUInt32(data, 4);
            int typeOffset = 20 + 4 * (count + 1);
            if (count != 6 || typeOffset + 4 * count > data.Length) return data;
            if (ReadUInt32(data, typeOffset) != 10u || ReadUInt32(data, typeOffset + 4) != 20u || ReadUInt32(data, typeOffset + 8) != 30u || ReadUInt32(data, typeOffset + 12) != 100u || ReadUInt32(data, typeOffset + 16) != 12000u || ReadUInt32(data, typeOffset + 20) != 40001u) return data;
            int start = (int)ReadUInt32(data, 28);
            int end = (int)ReadUInt32(data, 32);
            if (end - start < 4 || start < 0 || end > data.Length || !IsTemplateSection(data, start, end) || !IsTemplateTable(Slice(data, start, end - start))) return data;
            byte[] result = (byte[])data.Clone();
            // The first uint32 of section 20 is overwritten with LinkableMarker.
            // ClearLinkableMarker resets it to 0 after RewriteSections has seen it.
            WriteUInt32(result, start, LinkableMarker);
            return result;
        }

        private static byte[] ClearLinkableMarker(byte[] data)
        {
            if (data == null || data.Length < 36) return data;
            int count = (int)ReadUInt32(data, 4);
            int typeOffset = 20 + 4 * (count + 1);
            if (count != 6 || typeOffset + 4 * count > data.Length || ReadUInt32(data, typeOffset + 4) != 20u || ReadUInt32(data, typeOffset + 8) != 30u) return data;
            int macroOffset = (int)ReadUInt32(data, 24);
            int authOffset = (int)ReadUInt32(data, 28);
            uint authEnd = ReadUInt32(data, 32);
            bool hasMacroTable = macroOffset >= 0 && macroOffset + 4 <= data.Length && ReadUInt32(data, macroOffset) == LinkableMarker;
            bool hasAuthTable = (int)authEnd - authOffset >= 4 && ReadUInt32(data, authOffset) == LinkableMarker;
            if (!hasMacroTable && !hasAuthTable) return data;
            byte[] result = (byte[])data.Clone();
            WriteUInt32(result, hasMacroTable ? macroOffset : authOffset, 0u);
            return result;
        }

        private static bool HasLinkableMarker(byte[] data)
        {
            if (data == null || data.Length < 36) return false;
            int count = (int)ReadUInt32(data, 4);
            int typeOffset = 20 + 4 * (count + 1);
            if (count != 6 || typeOffset + 4 * count > data.Length || ReadUInt32(data, typeOffset + 4) != 20u || ReadUInt32(data, typeOffset + 8) != 30u) return false;
            int macroOffset = (int)ReadUInt32(data, 24);
            int authOffset = (int)ReadUInt32(data, 28);
            return macroOffset >= 0 && macroOffset + 4 <= data.Length && ReadUInt32(data, macroOffset) == LinkableMarker || authOffset >= 0 && authOffset + 4 <= data.Length && ReadUInt32(data, authOffset) == LinkableMarker;
        }

        private static string DecodeTemplateText(byte[] data)
        {
            if (data == null || data.Length < 4) return null;
            if (!IsTemplateSection(data, 0, data.Length)) return null;
            string text = null;
            if ((data.Length & 1) == 0)
            {
                try { text = Encoding.Unicode.GetString(data, 0, data.Length).TrimEnd('\0'); }
                catch { text = null; }
            }
            if (string.IsNullOrEmpty(text) || !IsTemplateText(text))
            {
                try { text = Encoding.UTF8.GetString(data, 0, data.Length).TrimEnd('\0'); }
                catch { return null; }
                if (!IsTemplateText(text)) return null;
            }
            return text;
        }

        private static bool IsTemplateSection(byte[] data)
        {
            return IsTemplateSection(data, 0, data.Length);
        }

        internal static bool IsTemplateSection(byte[] data, int start, int end)
        {
            if (data == null || start < 0 || end <= start || end > data.Length) return false;
            int length = end - start;
            if (length < 10) return false;
            // Recognizes a template section by a leading 1, a byte length that fits, a '{' at the
            // start and a '}' at the end. The check is done in both UTF-16 and 8-bit forms before
            // falling back to decoding.
            if ((length & 1) == 0 && end - start >= 14 && ReadUInt32(data, start) == 1u && length == BitConverter.ToInt32(data, start + 4) + 8 && data[start + 8] == 123 && data[start + 9] == 0 && data[end - 4] == 125 && data[end - 3] == 0 && data[end - 2] == 0 && data[end - 1] == 0) return true;
            if (ReadUInt32(data, start) == 1u && length >= 10 && (long)ReadUInt32(data, start + 4) == length - 8 && data[start + 8] == 123 && data[end - 1] == 125) return true;
            if (length > 4)
            {
                string text;
                try
                {
                    if ((length & 1) != 0) text = Encoding.ASCII.GetString(data, start, length);
                    else text = Encoding.Unicode.GetString(data, start, length).TrimEnd('\0');
                }
                catch
                {
                    return false;
                }
                if (IsTemplateText(text)) return true;
                try
                {
                    if ((length & 1) == 0)
                    {
                        text = Encoding.UTF8.GetString(data, start, length).TrimEnd('\0');
                        if (IsTemplateText(text)) return true;
                    }
                }
                catch
                {
                    return false;
                }
            }
            return false;
        }

        private static byte[] StripWideHeader(byte[] data, bool primary)
        {
            // Wide payloads (16 at +8) lose the 24 bytes at 4–27. The 4-byte id is kept.
            if (data == null || data.Length < 28 || ReadUInt32(data, 8) != 16u) return data;
            byte[] result = new byte[data.Length - 24];
            Buffer.BlockCopy(data, 0, result, 0, 4);
            Buffer.BlockCopy(data, 28, result, 4, data.Length - 28);
            return result;
        }

        private static byte[] InsertTemplateBlocks(byte[] data)
        {
            // Applies only to payloads of 12000 bytes or more that do not already hold the marker
            // text, so running it twice changes nothing.
            if (data == null || data.Length < 12000) return data;
            if (Find(data, Encoding.Unicode.GetBytes(StringTable.GetString347())) >= 0) return data;
            List<byte> bytes = new List<byte>(data);
            byte[] anchor = Encoding.Unicode.GetBytes(StringTable.GetString348());
            int anchorOffset = Find(data, anchor);
            int removeStart = anchorOffset - 4;
            if (anchorOffset < 4 || removeStart + 60 > data.Length) throw new InvalidDataException(StringTable.GetString349());
            int length = bytes.Count;
            // Inserts go from the end toward the front so each offset still refers to the original
            // layout. The removals after them also go from high to low offsets.
            bytes.InsertRange(length - 56, InsertedBlocks[2]);
            bytes.InsertRange(length - 1073, InsertedBlocks[1]);
            bytes.InsertRange(length - 1474, InsertedBlocks[0]);
            bytes.RemoveRange(removeStart, 60);
            bytes.RemoveRange(2459, 516);
            bytes.RemoveRange(2225, 152);
            bytes.RemoveRange(2038, 170);
            bytes.RemoveRange(1112, 476);
            return bytes.ToArray();
        }

        /// <summary>
        /// Builds a 17-point outline. Example: width 100, height -60 gives half sizes 30 and 30,
        /// and insets 13 (floor of 13.5) and 14 (ceiling of 13.5).
        /// </summary>
        private static byte[] BuildOutline(byte[] data, int width, int height)
        {
            if (data == null || data.Length != 128 || width <= 0 || height >= 0 || BitConverter.ToDouble(data, 16) <= 0.5 || BitConverter.ToDouble(data, 24) <= 0.5) return null;
            foreach (int position in new int[] { 40, 64, 88, 112 })
            {
                if (BitConverter.ToDouble(data, position) != 1d) return null;
            }
            long depth = -(long)height;
            long halfSmall = Math.Min((long)width, depth) / 2L;
            long halfLarge = Math.Min((long)width, depth) - halfSmall;
            if (halfSmall <= 0L || halfLarge <= 0L) return null;
            long insetSmall = (long)(halfSmall * 0.45);
            long insetLarge = (long)Math.Ceiling(halfLarge * 0.45);
            int small = checked((int)halfSmall);
            int large = checked((int)halfLarge);
            int smallInset = checked((int)insetSmall);
            int largeInset = checked((int)insetLarge);
            int[,] points = new int[,] { { small, 0 }, { width - large, 0 }, { width - largeInset, 0 }, { width, -smallInset }, { width, -small }, { width, -small }, { width, height + largeInset }, { width - largeInset, height }, { width - large, height }, { small, height }, { smallInset, height }, { 0, height + largeInset }, { 0, -small }, { 0, -small }, { 0, -smallInset }, { smallInset, 0 }, { small, 0 } };
            // 165 bytes: a 4-byte count, 17 × 8 bytes of points, and 17 segment bytes, ending at
            // 157. The rest is zero.
            byte[] result = new byte[165];
            WriteUInt32(result, 0, 17u);
            for (int index = 0; index < 17; index++)
            {
                WriteUInt32(result, 4 + index * 8, (uint)points[index, 0]);
                WriteUInt32(result, 8 + index * 8, (uint)points[index, 1]);
            }
            byte[] segments = new byte[] { 12, 84, 192, 192, 148, 84, 192, 192, 148, 84, 192, 192, 148, 84, 192, 192, 152 };
            Buffer.BlockCopy(segments, 0, result, 140, segments.Length);
            return result;
        }

        private static byte[] RewriteSections(byte[] data, bool isShipSave, bool forWriting)
        {
            if (data == null || data.Length < 36) return data;
            int count = (int)ReadUInt32(data, 4);
            if (count < 1 || count > 64) return data;
            int typeOffset = 20 + 4 * (count + 1);
            int dataStart = typeOffset + 4 * count;
            if (dataStart > data.Length) return data;
            int[] offsets = new int[count + 1];
            for (int index = 0; index <= count; index++)
            {
                offsets[index] = (int)ReadUInt32(data, 20 + index * 4);
                if (offsets[index] < dataStart || offsets[index] > data.Length || index > 0 && offsets[index] < offsets[index - 1]) return data;
            }
            if (offsets[0] != dataStart || offsets[count] != data.Length) return data;

            if (forWriting && !isShipSave)
            {
                int[] types = new int[count];
                bool hasLinkSection = false;
                int emptyIndex = -1;
                for (int index = 0; index < count; index++)
                {
                    types[index] = (int)ReadUInt32(data, typeOffset + index * 4);
                    hasLinkSection |= types[index] == 40001 || types[index] == 40070 || types[index] == 40200;
                    int length = offsets[index + 1] - offsets[index];
                    if (types[index] == 100 || types[index] == 12000 || types[index] == 12010 || types[index] == 40001)
                    {
                        if (length == 24)
                        {
                            bool empty = true;
                            for (int position = offsets[index] + 8; position < offsets[index + 1]; position++) empty &= data[position] == 0;
                            if (empty)
                            {
                                // A second all-zero 24-byte section makes the table ambiguous, so
                                // it is returned unchanged.
                                if (emptyIndex >= 0) return data;
                                emptyIndex = index;
                            }
                        }
                    }
                }
                if (hasLinkSection && emptyIndex >= 0)
                {
                    int start = offsets[emptyIndex];
                    uint width = ReadUInt32(data, start);
                    uint height = ReadUInt32(data, start + 4);
                    if (width != 0u && height != 0u)
                    {
                        byte[] shape = new byte[57];
                        shape[0] = 5;
                        WriteUInt32(shape, 12, width);
                        WriteUInt32(shape, 20, width);
                        WriteUInt32(shape, 24, height);
                        WriteUInt32(shape, 32, height);
                        shape[44] = 12;
                        shape[45] = 68;
                        shape[46] = 68;
                        shape[47] = 68;
                        shape[48] = 72;
                        byte[][] parts = new byte[count][];
                        for (int index = 0; index < count; index++) parts[index] = index == emptyIndex ? shape : Slice(data, offsets[index], offsets[index + 1] - offsets[index]);
                        byte[] result = BuildSections(data, types, parts);
                        WriteUInt32(result, 16, 3u);
                        return result;
                    }
                }
            }
            // On the writing path, this five-section shape is already in the target form.
            if (forWriting && count == 5 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && offsets[3] - offsets[2] == 92) return data;
            if (count == 6 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && ReadUInt32(data, typeOffset + 20) == 16015u && offsets[1] - offsets[0] == 4 && offsets[2] - offsets[1] == 4 && offsets[3] - offsets[2] == 4 && offsets[4] - offsets[3] == 92 && offsets[5] - offsets[4] == 4 && offsets[6] - offsets[5] == 4)
            {
                byte[] value = Slice(data, offsets[4], 4);
                return BuildSections(data, new int[] { 10, 20, 30, 100, 12000 }, new byte[][] { Slice(data, offsets[0], 4), Slice(data, offsets[2], 4), Slice(data, offsets[3], 92), value, (byte[])value.Clone() });
            }
            if (count == 5 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && offsets[3] - offsets[2] == 92 && offsets[4] - offsets[3] == 4)
            {
                return BuildSections(data, new int[] { 10, 20, 30, 100, 12000, 16015 }, new byte[][] { Slice(data, offsets[0], offsets[1] - offsets[0]), BitConverter.GetBytes(0), Slice(data, offsets[1], offsets[2] - offsets[1]), Slice(data, offsets[2], offsets[3] - offsets[2]), BitConverter.GetBytes(2), BitConverter.GetBytes(3) });
            }
            if (!isShipSave && count == 6 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && ReadUInt32(data, typeOffset + 20) == 40001u && offsets[4] - offsets[3] == 128 && !HasLinkableMarker(data))
            {
                byte[] bounds = Slice(data, offsets[3], offsets[4] - offsets[3]);
                uint width;
                uint height;
                if (bounds.Length == 128)
                {
                    double left = BitConverter.ToDouble(bounds, 0);
                    double right = BitConverter.ToDouble(bounds, 8);
                    if (!IsIntegral(left) || !IsIntegral(right)) return data;
                    width = (uint)(int)left;
                    height = (uint)(int)right;
                }
                else
                {
                    return data;
                }
                byte[] shape = forWriting ? BuildOutline(bounds, (int)width, (int)height) : null;
                if (shape == null)
                {
                    shape = new byte[57];
                    shape[0] = 5;
                    WriteUInt32(shape, 12, width);
                    WriteUInt32(shape, 20, width);
                    WriteUInt32(shape, 24, height);
                    WriteUInt32(shape, 32, height);
                    shape[44] = 12;
                    shape[45] = 68;
                    shape[46] = 68;
                    shape[47] = 68;
                    shape[48] = 72;
                }
                byte[] result = BuildSections(data, new int[] { 10, 20, 30, 100, 12000, 40001 }, new byte[][] { Slice(data, offsets[0], offsets[1] - offsets[0]), Slice(data, offsets[1], offsets[2] - offsets[1]), Slice(data, offsets[2], offsets[3] - offsets[2]), shape, Slice(data, offsets[4], offsets[5] - offsets[4]), Slice(data, offsets[5], offsets[6] - offsets[5]) });
                WriteUInt32(result, 16, 3u);
                return result;
            }
            if (count == 6 && ReadUInt32(data, typeOffset) == 10u && ReadUInt32(data, typeOffset + 4) == 20u && ReadUInt32(data, typeOffset + 8) == 30u && ReadUInt32(data, typeOffset + 12) == 100u && ReadUInt32(data, typeOffset + 16) == 12000u && ReadUInt32(data, typeOffset + 20) == 12000u)
            {
                byte[] counts = Slice(data, offsets[2], offsets[3] - offsets[2]);
                if (counts.Length < 4 || ReadUInt32(counts, 0) == 0u) return data;
                uint value = ReadUInt32(counts, 0);
                if (value < 5u) return data;
                WriteUInt32(counts, 0, value - 5u);
                byte[] extended = new byte[offsets[4] - offsets[3] + 8];
                Buffer.BlockCopy(data, offsets[3], extended, 0, offsets[4] - offsets[3]);
                return BuildSections(data, new int[] { 10, 20, 30, 100, 12000 }, new byte[][] { Slice(data, offsets[0], offsets[1] - offsets[0]), counts, extended, BitConverter.GetBytes(ReadUInt32(data, offsets[4]) + 1u), Slice(data, offsets[5], offsets[6] - offsets[5]) });
            }

            bool hasMarker = HasLinkableMarker(data);
            List<byte[]> sections = new List<byte[]>();
            bool changed = false;
            for (int index = 0; index < count; index++)
            {
                int length = offsets[index + 1] - offsets[index];
                byte[] section = Slice(data, offsets[index], length);
                if (ReadUInt32(data, typeOffset + 4 * index) == 30u)
                {
                    if (length == 22 || length == 49)
                    {
                        // Sections of type 30 with 22 or 49 bytes get 8 zero bytes appended.
                        Array.Resize(ref section, section.Length + 8);
                        changed = true;
                    }
                }
                if (ReadUInt32(data, typeOffset + 4 * index) == 40000u && length == 94 && section[0] > 0)
                {
                    Array.Resize(ref section, 102);
                    changed = true;
                }
                if (length == 128)
                {
                    double left = BitConverter.ToDouble(section, 0);
                    double right = BitConverter.ToDouble(section, 8);
                    if (IsIntegral(left) && IsIntegral(right))
                    {
                        byte[] size = new byte[24];
                        WriteUInt32(size, 0, (uint)(int)left);
                        WriteUInt32(size, 4, (uint)(int)right);
                        section = size;
                        changed = true;
                    }
                }
                if (hasMarker && ReadUInt32(data, typeOffset + 4 * index) == 40001u && section.Length == 4 && ReadUInt32(section, 0) == 5u)
                {
                    WriteUInt32(section, 0, 3u);
                    changed = true;
                }
                sections.Add(section);
            }
            // Unchanged tables are returned as the same instance.
            if (!changed) return data;
            int total = dataStart;
            int[] newOffsets = new int[count + 1];
            newOffsets[0] = dataStart;
            for (int index = 0; index < count; index++)
            {
                total += sections[index].Length;
                newOffsets[index + 1] = total;
            }
            using (MemoryStream stream = new MemoryStream())
            {
                byte[] header = Slice(data, 0, 20);
                WriteUInt32(header, 0, (uint)total);
                stream.Write(header, 0, header.Length);
                foreach (int offset in newOffsets) WriteUInt32(stream, (uint)offset);
                stream.Write(data, typeOffset, dataStart - typeOffset);
                foreach (byte[] section in sections) stream.Write(section, 0, section.Length);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Rebuilds a section table. The 20-byte header is copied from the template, the total size
        /// and count are updated, and the field at 12 moves by 4 per added section.
        /// </summary>
        private static byte[] BuildSections(byte[] template, int[] types, byte[][] sections)
        {
            int count = types.Length;
            int dataStart = 20 + 4 * (count + 1) + 4 * count;
            int total = dataStart;
            foreach (byte[] section in sections) total += section.Length;
            using (MemoryStream stream = new MemoryStream(total))
            {
                byte[] header = Slice(template, 0, 20);
                WriteUInt32(header, 0, (uint)total);
                WriteUInt32(header, 4, (uint)count);
                int delta = types.Length - (int)ReadUInt32(template, 4);
                long adjusted = ReadUInt32(header, 12) + delta * 4L;
                if (adjusted >= 0L && adjusted <= 4294967295L) WriteUInt32(header, 12, (uint)adjusted);
                stream.Write(header, 0, header.Length);
                int offset = dataStart;
                WriteUInt32(stream, (uint)offset);
                foreach (byte[] section in sections)
                {
                    offset += section.Length;
                    WriteUInt32(stream, (uint)offset);
                }
                foreach (int type in types) WriteUInt32(stream, (uint)type);
                foreach (byte[] section in sections) stream.Write(section, 0, section.Length);
                return stream.ToArray();
            }
        }

        private static bool IsIntegral(double value)
        {
            // True only for finite values in the int range within 0.0001 of a whole number, so the
            // later (int) casts cannot overflow.
            return !double.IsNaN(value) && !double.IsInfinity(value) && value >= -2.147483648e+09 && value <= 2.147483647e+09 && Math.Abs(value - Math.Round(value)) < 0.0001;
        }

        private static int Find(byte[] data, byte[] pattern)
        {
            for (int index = 0; index + pattern.Length <= data.Length; index++)
            {
                int match = 0;
                while (match < pattern.Length && data[index + match] == pattern[match]) match++;
                if (match == pattern.Length) return index;
            }
            return -1;
        }

        private static int FindZeroRun(byte[] data)
        {
            for (int last = Math.Min(data.Length - 13, 192), offset = 80; offset <= last; offset++)
            {
                bool zero = true;
                for (int index = 0; index < 12; index++)
                {
                    if (data[offset + index] != 0)
                    {
                        zero = false;
                        break;
                    }
                }
                if (zero && data[offset + 12] == 1) return offset;
            }
            return -1;
        }

        private static byte[] Inflate(byte[] data, int size)
        {
            if (data == null || data.Length < 6) throw new InvalidDataException(StringTable.GetString350());
            byte[] raw = data;
            // A zlib wrapper is recognized by compression method 8 and a header that is a multiple
            // of 31. The 2-byte header and the 4-byte Adler-32 are then stripped for
            // DeflateStream.
            if (data.Length >= 6 && (data[0] & 15) == 8 && (data[0] << 8 | data[1]) % 31 == 0)
            {
                raw = new byte[data.Length - 6];
                Buffer.BlockCopy(data, 2, raw, 0, raw.Length);
            }
            using (MemoryStream input = new MemoryStream(raw))
            using (DeflateStream stream = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream(size))
            {
                stream.CopyTo(output);
                byte[] result = output.ToArray();
                // A size mismatch throws, so a truncated or padded stream is never accepted.
                if (result.Length != size) throw new InvalidDataException(StringTable.GetString351());
                return result;
            }
        }

        private static byte[] RemapReferences(byte[] data, IDictionary<uint, uint> primaryMap, IDictionary<uint, uint> secondaryMap)
        {
            if (data == null || data.Length < 12 || (primaryMap == null || primaryMap.Count == 0) && (secondaryMap == null || secondaryMap.Count == 0)) return data;
            int start = data.Length >= 8 && TagEquals(Slice(data, 0, 4), StringTable.GetString135()) ? 4 : 0;
            try
            {
                int offset = start + 4;
                byte[] result = (byte[])data.Clone();
                offset = RemapArray(result, offset, 60, primaryMap);
                RemapArray(result, offset, 12, secondaryMap);
                return result;
            }
            catch
            {
                return data;
            }
        }

        private static int RemapArray(byte[] data, int offset, int size, IDictionary<uint, uint> map)
        {
            if (offset < 0 || offset > data.Length - 4) throw new InvalidDataException(StringTable.GetString352());
            uint count = ReadUInt32(data, offset);
            offset += 4;
            // Ids sit 8 bytes into each row. Counts above 100000 or rows past the end throw, and
            // RemapReferences turns that into returning the data unchanged.
            if (count > 100000u || offset + (long)count * size > data.Length) throw new InvalidDataException(StringTable.GetString353());
            for (uint index = 0u; index < count; index++)
            {
                int position = offset + (int)index * size + 8;
                uint value = ReadUInt32(data, position);
                uint mapped;
                if (map != null && value != 0u && map.TryGetValue(value, out mapped)) WriteUInt32(data, position, mapped);
            }
            return offset + checked((int)count * size);
        }

        private static byte[] Compress(byte[] bytes)
        {
            byte[] deflate;
            using (MemoryStream memory = new MemoryStream())
            {
                using (DeflateStream stream = new DeflateStream(memory, CompressionLevel.Fastest, true)) stream.Write(bytes, 0, bytes.Length);
                deflate = memory.ToArray();
            }

            // Wraps raw deflate in zlib form: header 78 9C, then the big-endian Adler-32 of the
            // uncompressed bytes.
            byte[] result = new byte[deflate.Length + 6];
            result[0] = 0x78;
            result[1] = 0x9C;
            Buffer.BlockCopy(deflate, 0, result, 2, deflate.Length);
            uint checksum = Adler32(bytes);
            result[result.Length - 4] = (byte)(checksum >> 24);
            result[result.Length - 3] = (byte)(checksum >> 16);
            result[result.Length - 2] = (byte)(checksum >> 8);
            result[result.Length - 1] = (byte)checksum;
            return result;
        }

        private static uint Adler32(byte[] bytes)
        {
            // Adler-32 modulo 65521. Empty input gives 1. For example, the single byte 0x01 gives
            // (2 << 16) | 2.
            uint first = 1, second = 0;
            foreach (byte value in bytes)
            {
                first = (first + value) % 65521u;
                second = (second + first) % 65521u;
            }
            return (second << 16) | first;
        }

        /// <summary>
        /// Appends a tag and two 16-bit values, 1 and 4, the same as the header written at offset
        /// 28.
        /// </summary>
        private static byte[] AppendTrailer(byte[] bytes)
        {
            byte[] result = new byte[bytes.Length + 8];
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            WriteTag(result, bytes.Length, StringTable.GetString305());
            WriteUInt16(result, bytes.Length + 4, 1);
            WriteUInt16(result, bytes.Length + 6, 4);
            return result;
        }

        private static void ValidatePackage(string path)
        {
            using (FileStream input = File.OpenRead(path))
            using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                ZipArchiveEntry binaryEntry = zip.GetEntry(StringTable.GetString129());
                ZipArchiveEntry textEntry = zip.GetEntry(StringTable.GetString59());
                if (binaryEntry == null || textEntry == null) throw new InvalidDataException(StringTable.GetString354());
                byte[] header = new byte[22];
                using (Stream stream = binaryEntry.Open())
                {
                    // Fewer than 22 bytes from one Read also fails validation.
                    if (stream.Read(header, 0, 22) != 22 || ReadTag(header, 8) != StringTable.GetString312() || ReadUInt16(header, 20) != 1400) throw new InvalidDataException(StringTable.GetString355());
                }
                using (StreamReader reader = new StreamReader(textEntry.Open(), Encoding.UTF8))
                {
                    if (!reader.ReadToEnd().Contains(StringTable.GetString316())) throw new InvalidDataException(StringTable.GetString355());
                }
            }
        }

        private static byte[] Slice(byte[] data, int offset, int length)
        {
            byte[] result = new byte[length];
            Buffer.BlockCopy(data, offset, result, 0, length);
            return result;
        }

        private static string ReadTag(byte[] data, int index) { return Encoding.ASCII.GetString(data, index, 4); }
        private static bool TagEquals(byte[] bytes, string value) { return bytes != null && Encoding.ASCII.GetString(bytes) == value; }
        /// <summary>
        /// All integers are little-endian, regardless of platform byte order.
        /// </summary>
        private static uint ReadUInt32(byte[] data, int index) { return data[index] | (uint)data[index + 1] << 8 | (uint)data[index + 2] << 16 | (uint)data[index + 3] << 24; }
        private static ushort ReadUInt16(byte[] data, int index) { return (ushort)(data[index] | (data[index + 1] << 8)); }
        private static void WriteUInt32(byte[] data, int index, uint value) { data[index] = (byte)value; data[index + 1] = (byte)(value >> 8); data[index + 2] = (byte)(value >> 16); data[index + 3] = (byte)(value >> 24); }
        private static void WriteUInt16(byte[] data, int index, ushort value) { data[index] = (byte)value; data[index + 1] = (byte)(value >> 8); }
        private static void WriteTag(byte[] bytes, int index, string value) { Buffer.BlockCopy(Encoding.ASCII.GetBytes(value), 0, bytes, index, value.Length); }
        internal static void WriteUInt32(Stream stream, uint value) { stream.WriteByte((byte)value); stream.WriteByte((byte)(value >> 8)); stream.WriteByte((byte)(value >> 16)); stream.WriteByte((byte)(value >> 24)); }

        private sealed class ArchiveEntry
        {
            public string EntryName;
            public byte[] EntryData;
            public bool IsCompressed;
        }

        private sealed class ResourceNode
        {
            public byte[] NodeType;
            public byte[] NodePrefix;
            public byte[] NodePayload;
            public List<ResourceNode> ChildNodes;
        }

        private sealed class IndexedRecord
        {
            public uint RecordId;
            public uint RecordKey;
            public int ColumnCount;
            public int ItemCount;
            public int FieldCount;
            public int StartOffset;
            public int RecordLength;
            public int DataOffset;
            public int[] FieldOffsets;
            public byte[] RecordBytes;
        }

        private sealed class Section
        {
            public string SectionName;
            public int ItemSize;
            public List<byte[]> Items;
        }

        private sealed class TextSpan
        {
            public int StartOffset;
            public int EndOffset;
        }

        private sealed class RecordHeader
        {
            public ushort Tag;
            public byte Flags;
            public int ValueOffset = -1;
            public int ValueEndOffset = -1;
            public int NameOffset = -1;
        }

        private sealed class PayloadComparer : IComparer<byte[]>
        {
            public static readonly PayloadComparer Instance = new PayloadComparer();

            public int Compare(byte[] left, byte[] right)
            {
                for (int length = Math.Min(left.Length, right.Length), index = 4; index < length; index++)
                {
                    int order = left[index].CompareTo(right[index]);
                    if (order != 0) return order;
                }
                return left.Length.CompareTo(right.Length);
            }
        }
    }
}
