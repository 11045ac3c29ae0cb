/*
 * Rewrites the tagged chunks and record blobs of an archive for a target format. WriteChunks walks
 * a length-prefixed chunk tree. It replaces each length with a serial whose slot in a shared list
 * later receives the written size, and passes every leaf to TransformBlob, which dispatches on the
 * tag. Record blobs go through ConvertRecords, optional restoration of fields and pair tables,
 * ExpandRecords and ValidateRecords, and are retried without image summaries when validation
 * fails. Results depend on static state such as PendingIndex, ItemCount, DefaultId, MainId,
 * CachedBlob and NeedsRebuild, so blobs must be processed in stream order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Resources;

namespace App.Patching
{
    internal static partial class ArchiveRewriter2
    {
        /// <summary>
        /// Renumbers each record id to its one-based position in PendingIds, after checking that it
        /// equals the id expected at PendingIndex. The changes go into a copy and data itself is
        /// not written. Null data, data under 45 bytes or a null PendingIds returns data unchanged.
        /// Any walk failure ends as InvalidDataException. By then PendingIndex has moved past the
        /// records already renumbered, and TransformBlob resets it from its saved value.
        /// </summary>
        private static byte[] ExpandRecords(byte[] data)
        {
            if (data == null || data.Length < 45 || PendingIds == null) return data;
            // Working on a clone means a walk that throws halfway leaves no half-renumbered ids in
            // the caller's array.
            byte[] stable = (byte[])data.Clone();
            try
            {
                int p = 0;
                // Word 0 selects the layout: zero means 40-byte group tails and 5-byte record
                // heads, any other value 4-byte tails and 6-byte heads. The walk starts at 37,
                // right after the fixed header.
                uint formatVersion = BitConverter.ToUInt32(stable, p); p = 37;
                // Each group is 52 fixed bytes, then a word that adds 48 more bytes when it is 1
                // and 8 otherwise, then the tail. For example, a layout-0 group whose word is 1
                // spans 52 + 4 + 48 + 40 = 144 bytes.
                uint groupCount, recordCount;
                { groupCount = ReadCount(stable, ref p); for (uint i = 0; i < groupCount; i++) { CheckRange(stable, p, 56); p += 52; uint nMacro = BitConverter.ToUInt32(stable, p); p += 4; p += nMacro == 1 ? 48 : 8; p += formatVersion == 0 ? 40 : 4; CheckRange(stable, p, 0); } }
                recordCount = ReadCount(stable, ref p);
                // Rejects the blob up front when its records would run past the end of PendingIds.
                // With 10 ids and PendingIndex 7, a blob of 4 records fails and one of 3 passes.
                // Subtracting from Count avoids an overflow in PendingIndex plus recordCount.
                if (recordCount > int.MaxValue || PendingIndex > PendingIds.Count - (int)recordCount) throw new InvalidDataException(StringTable.GetString148());
                for (uint record = 0; record < recordCount; record++)
                {
                    CheckRange(stable, p, 5);
                    uint original = PendingIds[PendingIndex];
                    /// <summary>
                    /// A mismatch stops the walk, since the ordinal written next would not belong
                    /// to this record.
                    /// </summary>
                    if (BitConverter.ToUInt32(stable, p) != original) throw new InvalidDataException(StringTable.GetString149());
                    /// <summary>
                    /// The id becomes PendingIndex + 1, so the record matched at index 0 gets 1 and
                    /// the one at index 4 gets 5. ValidateRecords later checks these against
                    /// DefaultId.
                    /// </summary>
                    System.Buffer.BlockCopy(BitConverter.GetBytes((uint)(PendingIndex + 1)), 0, stable, p, 4);
                    /// <summary>
                    /// The fifth head byte is skipped together with the id, and a sixth only for
                    /// nonzero layouts.
                    /// </summary>
                    PendingIndex++; p += 5; if (formatVersion != 0) p++;
                    /// <summary>
                    /// An entry has 2 length bytes, a mask and an extended byte. Mask values 1, 2,
                    /// 4, 8, 16, 32 and 128 each add a 4-byte field and 64 a 52-byte one. Extended
                    /// bit 8 adds a counted UTF-16 string, and extended bit 32 adds 52 bytes only
                    /// when the byte at the cursor is nonzero. Mask 0x41, for example, skips 4 + 52
                    /// = 56 bytes.
                    /// </summary>
                    uint entryCount;
                    { entryCount = ReadCount(stable, ref p); for (uint entry = 0; entry < entryCount; entry++) { CheckRange(stable, p, 4); p += 2; byte flags = stable[p++], flags2 = stable[p++]; if ((flags & 1) != 0) p += 4; if ((flags & 2) != 0) p += 4; if ((flags & 4) != 0) p += 4; if ((flags & 8) != 0) p += 4; if ((flags & 16) != 0) p += 4; if ((flags & 32) != 0) p += 4; if ((flags & 64) != 0) p += 52; if ((flags & 128) != 0) p += 4; if ((flags2 & 8) != 0) { uint charCount = ReadCount(stable, ref p); p = checked(p + (int)charCount * 2); } if ((flags2 & 32) != 0) { CheckRange(stable, p, 1); if (stable[p] != 0) p += 52; } CheckRange(stable, p, 0); } }
                    /// <summary>
                    /// Each pair takes 8 bytes. Checked arithmetic turns a huge count into
                    /// OverflowException, which the catch below rewraps.
                    /// </summary>
                    uint pairCount = ReadCount(stable, ref p); p = checked(p + (int)pairCount * 8);
                    /// <summary>
                    /// The text occupies its length plus one trailing byte, so a length of 0 still
                    /// takes one byte.
                    /// </summary>
                    uint textLength = ReadCount(stable, ref p); p = checked(p + (int)textLength + 1);
                    CheckRange(stable, p, 0);
                }
                // The walk must consume the blob exactly, so any trailing bytes fail it.
                if (p != stable.Length) throw new InvalidDataException(StringTable.GetString150());
                return stable;
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException(StringTable.GetString151(), ex); }
        }

        /// <summary>
        /// Fills idRemap and NameToOrdinal from a token table. The table has a count at offset 8
        /// and, from 12, entries made of a 4-byte word, a 4-byte length and a body of at least 26
        /// bytes. The body's first word is the token and its name starts at body offset 22. The
        /// first malformed entry ends the scan quietly, keeping the mappings already made.
        /// </summary>
        private static void LearnIdRemaps(byte[] source)
        {
            if (source == null || source.Length < 20) return;
            // Counts below 0 or above 100000 leave both maps untouched.
            int entries = BitConverter.ToInt32(source, 8);
            if (entries < 0 || entries > 100000) return;
            // The offset-shift map is tried first, when the cache is not being replaced, so that
            // ResolveTypeId and the later writes can overwrite individual tokens.
            if (!ReplaceCache) BuildIdMap(source, entries);
            int p = 12;
            for (int i = 0; i < entries; i++)
            {
                if (p > source.Length - 8) return;
                int length = BitConverter.ToInt32(source, p + 4);
                int nameStart = p + 8;
                if (length < 26 || nameStart > source.Length - length) return;
                uint sourceToken = BitConverter.ToUInt32(source, nameStart);
                string name = ReadUnicodeString(source, nameStart + 22);
                // With ReplaceCache set, every token maps to itself and BuildIdMap has not run.
                uint v8Token = ReplaceCache ? sourceToken : ResolveTypeId(sourceToken, name);
                idRemap[sourceToken] = v8Token;
                // The name gets the low half of the target token, so NameToOrdinal follows any
                // remap chosen here.
                RegisterName(name, v8Token);
                // The next entry starts right after this body; the 8-byte prefix is not counted in
                // length.
                p = nameStart + length;
            }
        }

        /// <summary>
        /// Adds one offset shift for all tokens, but only when idRemap exists and is still empty.
        /// The low 16 bits of the entry named by GetString152 set a shift that moves them to 9. A
        /// low half of 7 gives delta 2, so token 0x00030005 maps to 0x00030007 with its high half
        /// kept. Nothing is written when the table ends malformed, the match is missing, or the
        /// shift is 0 or beyond ±3.
        /// </summary>
        private static void BuildIdMap(byte[] source, int entries)
        {
            if (idRemap == null || idRemap.Count > 0) return;
            List<uint> tokens = new List<uint>(entries);
            ushort targetOffset = 0;
            int p = 12;
            for (int i = 0; i < entries; i++)
            {
                if (p > source.Length - 8) return;
                int length = BitConverter.ToInt32(source, p + 4);
                int nameStart = p + 8;
                if (length < 26 || nameStart > source.Length - length) return;
                uint sourceToken = BitConverter.ToUInt32(source, nameStart);
                tokens.Add(sourceToken);
                string name = ReadUnicodeString(source, nameStart + 22);
                if (string.Equals(name, StringTable.GetString152(), StringComparison.OrdinalIgnoreCase))
                {
                    ushort offset = (ushort)sourceToken;
                    // Every matching entry must share the first match's low half, and a different
                    // one abandons the map. A match whose low half is 0 counts as not found.
                    if (targetOffset == 0) targetOffset = offset;
                    else if (targetOffset != offset) return;
                }
                p = nameStart + length;
            }
            int delta = 9 - targetOffset;
            if (targetOffset == 0 || delta == 0 || delta < -3 || delta > 3) return;
            // All shifted low halves must stay within 1 to 65535. They are checked before any
            // token is written, so the shift is applied to every token or to none.
            foreach (uint sourceToken in tokens)
            {
                int targetOffsetValue = (ushort)sourceToken + delta;
                if (targetOffsetValue <= 0 || targetOffsetValue > 65535) return;
            }
            foreach (uint sourceToken in tokens)
                idRemap[sourceToken] = (sourceToken & 0xffff0000u) | (uint)(ushort)((ushort)sourceToken + delta);
        }

        /// <summary>
        /// Rebuilds the token table LearnIdRemaps reads, keeping the 12-byte header and each
        /// entry's first word. An entry whose token has a ChunkData body of at least 26 bytes is
        /// replaced by that body, with its token left as stored. Any other entry keeps its bytes,
        /// with the token patched through idRemap when mapped. A malformed entry or an empty
        /// idRemap returns source itself rather than a partial table.
        /// </summary>
        private static byte[] RemapTable(byte[] source)
        {
            if (source == null || source.Length < 20 || idRemap == null || idRemap.Count == 0) return source;
            int entries = BitConverter.ToInt32(source, 8);
            if (entries < 0 || entries > 100000) return source;
            int pos = 12;
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(source, 0, 12);
                for (int i = 0; i < entries; i++)
                {
                    if (pos > source.Length - 8) return source;
                    int chunkLength = BitConverter.ToInt32(source, pos + 4);
                    int tokenPos = pos + 8;
                    if (chunkLength < 26 || tokenPos > source.Length - chunkLength) return source;
                    uint token = BitConverter.ToUInt32(source, tokenPos);
                    byte[] exactChunk;
                    if (ChunkData != null &&
                        ChunkData.TryGetValue(token, out exactChunk) &&
                        exactChunk != null &&
                        exactChunk.Length >= 26)
                    {
                        output.Write(source, pos, 4);
                        // The length word is rebuilt from the body actually emitted, which may
                        // differ from the source length.
                        output.Write(BitConverter.GetBytes(exactChunk.Length), 0, 4);
                        output.Write(exactChunk, 0, exactChunk.Length);
                    }
                    else
                    {
                        byte[] chunk = CopySegment(source, tokenPos, chunkLength);
                        uint stableToken;
                        // Only the first 4 bytes of the chunk, the token, are overwritten;
                        // unmapped tokens stay as they are.
                        if (idRemap.TryGetValue(token, out stableToken)) System.Buffer.BlockCopy(BitConverter.GetBytes(stableToken), 0, chunk, 0, 4);
                        output.Write(source, pos, 4);
                        output.Write(BitConverter.GetBytes(chunk.Length), 0, 4);
                        output.Write(chunk, 0, chunk.Length);
                    }
                    // The cursor advances by the source length even when a ChunkData body of
                    // another size was written.
                    pos = tokenPos + chunkLength;
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Each array is cloned, so writing into a value of the result leaves the source arrays
        /// unchanged. Null values stay null, and a null source gives null.
        /// </summary>
        private static Dictionary<uint, byte[]> BuildPackage(IDictionary<uint, byte[]> source)
        {
            if (source == null) return null;
            Dictionary<uint, byte[]> clone = new Dictionary<uint, byte[]>();
            foreach (KeyValuePair<uint, byte[]> pair in source) clone[pair.Key] = pair.Value == null ? null : (byte[])pair.Value.Clone();
            return clone;
        }

        /// <summary>
        /// Stores the low 16 bits of the token under the name. The first registration of a name
        /// wins and later tokens for it are ignored. Blank names and a null NameToOrdinal are
        /// skipped.
        /// </summary>
        private static void RegisterName(string name, uint token)
        {
            if (NameToOrdinal == null || string.IsNullOrWhiteSpace(name)) return;
            ushort offset = (ushort)token;
            if (!NameToOrdinal.ContainsKey(name)) NameToOrdinal[name] = offset;
        }

        /// <summary>
        /// Builds a version string from a sample header. The header is read 24 bytes in when the
        /// sample has at least 28 bytes and word 8 is 16, otherwise at 0, and its word 4 must be
        /// 1300. Selector byte 27 picks the form: 2 joins bytes 35 to 38 and 3 or 5 joins bytes 35
        /// to 37, each behind its own prefix and separated by GetString154. Any other selector, or
        /// a sample too short, yields null.
        /// </summary>
        private static string ReadVersionTag(byte[] sample)
        {
            if (sample == null) return null;
            int offset = sample.Length >= 28 && BitConverter.ToUInt32(sample, 8) == 16 ? 24 : 0;
            // The 38-byte minimum covers header bytes up to 37; selector 2 needs one more byte,
            // which is checked next.
            if (sample.Length < offset + 38 || BitConverter.ToUInt32(sample, offset + 4) != 1300) return null;
            byte selector = sample[offset + 27];
            if (selector == 2 && sample.Length >= offset + 39) return StringTable.GetString153() + sample[offset + 35] + StringTable.GetString154() + sample[offset + 36] + StringTable.GetString154() + sample[offset + 37] + StringTable.GetString154() + sample[offset + 38];
            if ((selector == 3 || selector == 5) && sample.Length >= offset + 38) return StringTable.GetString155() + sample[offset + 35] + StringTable.GetString154() + sample[offset + 36] + StringTable.GetString154() + sample[offset + 37];
            return null;
        }

        /// <summary>
        /// Returns an id string only when ReadVersionTag accepts the sample, reading the 16 bytes
        /// at header offset 44 as a GUID. An all-zero GUID gives the version tag followed by an
        /// empty GUID. Any other GUID gives a prefix, the GUID and header bytes 35 to 38.
        /// </summary>
        private static string ReadImageId(byte[] sample)
        {
            string baseKind = ReadVersionTag(sample);
            if (string.IsNullOrEmpty(baseKind) || sample == null) return null;
            int offset = sample.Length >= 28 && BitConverter.ToUInt32(sample, 8) == 16 ? 24 : 0;
            int guidOffset = offset + 44;
            // Requiring the GUID to fit means the sample reaches header byte 59, so reading byte
            // 38 below stays in range even for selectors 3 and 5.
            if (guidOffset > sample.Length - 16) return null;
            byte[] guidBytes = new byte[16];
            System.Buffer.BlockCopy(sample, guidOffset, guidBytes, 0, guidBytes.Length);
            Guid guid = new Guid(guidBytes);
            return guid == Guid.Empty
                ? baseKind + StringTable.GetString156() + Guid.Empty.ToString(StringTable.GetString157())
                : StringTable.GetString158() + guid.ToString(StringTable.GetString157()) + StringTable.GetString159() + sample[offset + 35] + StringTable.GetString154() + sample[offset + 36] + StringTable.GetString154() + sample[offset + 37] + StringTable.GetString154() + sample[offset + 38];
        }

        /// <summary>
        /// Re-emits the chunk tree between start and end, where each chunk is a 4-character tag, a
        /// 4-byte length, the body and a pad byte after odd lengths. In the output, the length word
        /// becomes a serial: the index of a slot appended to serials, which later receives the
        /// written body size. Slots are reserved in pre-order, so a container holding two leaves
        /// takes serial 0 and its leaves take 1 and 2.
        /// </summary>
        private static void WriteChunks(byte[] data, int start, int end, byte[][] chunks, IList<uint> serials, MemoryStream output)
        {
            int p = start;
            while (p + 8 <= end)
            {
                string tag = Encoding.ASCII.GetString(data, p, 4);
                // Checked addition makes a length that would overflow next throw OverflowException
                // instead of wrapping.
                int len = BitConverter.ToInt32(data, p + 4), body = p + 8, next = checked(body + len);
                if (len < 0 || next > end) throw new InvalidDataException(StringTable.GetString137());
                // In legacy index mode, GetString102 containers whose form type is GetString160 or
                // GetString161 are dropped, and they take no serial slot.
                if (HasLegacyIndex && tag == StringTable.GetString102() && len >= 4 && (Encoding.ASCII.GetString(data, body, 4) == StringTable.GetString160() || Encoding.ASCII.GetString(data, body, 4) == StringTable.GetString161())) { p = next + (len & 1); continue; }
                int serial = serials.Count; serials.Add(0);
                if ((tag == StringTable.GetString102() || tag == StringTable.GetString101()) && len >= 4)
                {
                    // A container keeps its 4-byte form type and recurses into its children. Its
                    // recorded size runs from the form type through all children as written.
                    WriteTag(output, tag); ArchiveRewriter.WriteUInt32(output, (uint)serial); long bodyStart = output.Position; output.Write(data, body, 4);
                    WriteChunks(data, body + 4, next, chunks, serials, output);
                    // Padding follows the written size rather than the source length, since the
                    // children may have changed size.
                    int bodyLength = checked((int)(output.Position - bodyStart)); serials[serial] = (uint)bodyLength; if ((bodyLength & 1) != 0) output.WriteByte(0);
                }
                else
                {
                    byte[] raw;
                    // A 16-byte body is read as a reference: a chunk index, a count and an offset.
                    // Index 0xFFFFFFFF means up to 8 bytes sit inline from body offset 8, so they
                    // stay inside the body. Any other index copies count bytes from chunks[index],
                    // starting at offset.
                    if (len == 16)
                    {
                        uint chunkIndex = BitConverter.ToUInt32(data, body); int count = BitConverter.ToInt32(data, body + 4), offset = BitConverter.ToInt32(data, body + 8);
                        if (chunkIndex == uint.MaxValue)
                        {
                            if (count < 0 || count > 8) throw new InvalidDataException(StringTable.GetString162()); raw = new byte[count]; System.Buffer.BlockCopy(data, body + 8, raw, 0, raw.Length);
                        }
                        else
                        {
                            if (chunkIndex >= chunks.Length || count < 0 || offset < 0 || offset + count > chunks[(int)chunkIndex].Length) throw new InvalidDataException(StringTable.GetString163()); raw = new byte[count]; System.Buffer.BlockCopy(chunks[(int)chunkIndex], offset, raw, 0, raw.Length);
                        }
                    }
                    else
                    {
                        raw = new byte[len]; System.Buffer.BlockCopy(data, body, raw, 0, raw.Length);
                    }
                    string outTag = tag;
                    // A GetString135 leaf is emitted as a GetString102 chunk whose body starts
                    // with the four tag characters. TransformBlob still sees the original tag.
                    if (tag == StringTable.GetString135()) { byte[] withLength = new byte[raw.Length + 4]; System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(StringTable.GetString135()), 0, withLength, 0, 4); System.Buffer.BlockCopy(raw, 0, withLength, 4, raw.Length); raw = withLength; outTag = StringTable.GetString102(); }
                    // The serial slot records the transformed length, and the padding follows that
                    // same length.
                    raw = TransformBlob(tag, raw); serials[serial] = (uint)raw.Length; WriteTag(output, outTag); ArchiveRewriter.WriteUInt32(output, (uint)serial); output.Write(raw, 0, raw.Length); if ((raw.Length & 1) != 0) output.WriteByte(0);
                }
                // The cursor moves by the source length, padded to even.
                p = next + (len & 1);
            }
        }

        /// <summary>
        /// Rewrites one leaf body according to its tag and returns the result, which may be the
        /// same array. Several branches also update shared state: DefaultId, NeedsRebuild,
        /// TableCount, ItemCount, PendingIndex, idRemap and MainId. The call order therefore
        /// matters; for example, a record blob is validated against the DefaultId that
        /// ReadCheckValue set from an earlier GetString135 blob.
        /// </summary>
        internal static byte[] TransformBlob(string tag, byte[] bytes)
        {
            if (tag == StringTable.GetString135())
            {
                // With ReplaceCache set, a body that already begins with the tag characters only
                // updates DefaultId and passes through unchanged.
                if (ReplaceCache && bytes != null && bytes.Length >= 8 && Encoding.ASCII.GetString(bytes, 0, 4) == StringTable.GetString135()) { ReadCheckValue(bytes); return bytes; }
                bytes = RemapEntryIds(bytes);
                // The legacy image conversion is tried first. On success it sets NeedsRebuild,
                // which later sends record blobs through ExpandRecords when FormatVersion is at
                // least 21.
                byte[] x4Asset = ConvertLegacyImage(bytes);
                if (x4Asset != null) { NeedsRebuild = true; ReadCheckValue(x4Asset); return x4Asset; }
                byte[] directAsset = RebuildBinary(bytes);
                if (directAsset != null) { ReadCheckValue(directAsset); return directAsset; }
                // When neither conversion applies, DefaultId comes from the remapped bytes, which
                // then fall through to the return.
                ReadCheckValue(bytes);
            }
            // In this container pipeline, when NormalizeContainer returns the very array it got, a
            // placeholder chunk is inserted and normalization runs again. A blob with one tagged
            // chunk skips the ordered-table rewrite and the hint table. The fixed and compact
            // headers always follow, and values are adjusted only outside legacy index mode.
            if (tag == StringTable.GetString164()) { bool sparse = HasOneTaggedChunk(bytes); byte[] asset = NormalizeContainer(bytes); if (ReferenceEquals(asset, bytes)) { asset = InsertPlaceholderChunk(asset); asset = NormalizeContainer(asset); } asset = RewriteVersionedTable(asset); asset = RewriteFlaggedTable(asset); if (!sparse) asset = RewriteOrderedTable(asset); bytes = sparse ? asset : RebuildHintTable(asset); bytes = BuildFixedHeaderTable(bytes); bytes = BuildCompactHeader(bytes); if (!HasLegacyIndex) bytes = AdjustTableValues(bytes); }
            else if (tag == StringTable.GetString143())
            {
                // Each record blob takes the next TableCount as its index, used in messages and
                // sample file names. In legacy mode, header words 0, 4 and 12 are saved for
                // writing back after conversion. They count as real references only when words 4
                // and 12 are not 0xFFFFFFFF.
                int index = TableCount++; uint savedFirst = bytes != null && bytes.Length >= 16 ? BitConverter.ToUInt32(bytes, 0) : 0, savedSecond = bytes != null && bytes.Length >= 16 ? BitConverter.ToUInt32(bytes, 4) : 0, savedFourth = bytes != null && bytes.Length >= 16 ? BitConverter.ToUInt32(bytes, 12) : 0; bool restoreHeader = HasLegacyIndex && bytes != null && bytes.Length >= 16; bool hasHeaderReferences = restoreHeader && savedSecond != uint.MaxValue && savedFourth != uint.MaxValue; bool hasManifest = HasManifestEntries(bytes);
                // ItemCount and PendingIndex are saved first because ConvertRecords and
                // ExpandRecords advance them, and a failure must roll both back. original keeps
                // the upgraded but unconverted bytes for the fallback and for restoring fields.
                if (SourceVersion >= 22) bytes = Upgrader.RestoreRecords(bytes); if (SourceVersion >= 17) bytes = Upgrader.RewriteRecordTypes(bytes); byte[] original = bytes; int savedItemCount = ItemCount, savedPendingIndex = PendingIndex; bytes = ConvertRecords(bytes); if (HasLegacyIndex) bytes = PreserveFields(original, bytes);
                // MainId is passed only when the blob has manifest entries, otherwise 0.
                bytes = RemapEntries(bytes, hasManifest ? MainId : 0u);
                if (HasLegacyIndex) bytes = MergeWithSource(bytes, original, savedItemCount, hasHeaderReferences);
                // The counters after the first attempt are kept so that acceptance under
                // compression can reinstate them.
                if (HasLegacyIndex && FormatVersion == 22 && Environment.GetEnvironmentVariable(StringTable.GetString165()) == StringTable.GetString166()) bytes = PatchFromSource(original, bytes, index, savedItemCount); int firstItemCount = ItemCount, firstPendingIndex = PendingIndex;
                // The saved header words go back only after ExpandRecords, and validation then
                // runs on the final bytes against DefaultId.
                try { if (FormatVersion >= 21 && NeedsRebuild && bytes != null) { bytes = ExpandRecords(bytes); firstPendingIndex = PendingIndex; } if (restoreHeader && bytes != null && bytes.Length >= 16) { System.Buffer.BlockCopy(BitConverter.GetBytes(savedFirst), 0, bytes, 0, 4); System.Buffer.BlockCopy(BitConverter.GetBytes(savedSecond), 0, bytes, 4, 4); System.Buffer.BlockCopy(BitConverter.GetBytes(savedFourth), 0, bytes, 12, 4); } ValidateRecords(bytes, DefaultId); }
                catch (InvalidDataException first)
                {
                    // Rolls back the counters consumed by the first attempt before the retry.
                    ItemCount = savedItemCount; PendingIndex = savedPendingIndex;
                    // The retry converts original without image summaries. When ConvertRecords
                    // returns original itself, there is nothing different to try.
                    string fallbackValidation = StringTable.GetString167(); byte[] fallback = ConvertRecords(original, true);
                    if (!ReferenceEquals(fallback, original))
                    {
                        if (HasLegacyIndex) fallback = PreserveFields(original, fallback);
                        fallback = RemapEntries(fallback, hasManifest ? MainId : 0u);
                        // A fallback that validates is returned at once; with compression on and
                        // FormatVersion 17 or lower, it also sets NeedsTempCopy.
                        try { if (FormatVersion >= 21 && NeedsRebuild) fallback = ExpandRecords(fallback); ValidateRecords(fallback, DefaultId); if (UseCompression && FormatVersion <= 17) NeedsTempCopy = true; return fallback; }
                        catch (InvalidDataException) { ItemCount = savedItemCount; PendingIndex = savedPendingIndex; }
                    }
                    // Picks the fallback's failure text for the final message: no result, an
                    // unchanged result, or the message of a fresh validation.
                    if (fallback == null) fallbackValidation = StringTable.GetString168(); else if (ReferenceEquals(fallback, original)) fallbackValidation = StringTable.GetString169(); else try { ValidateRecords(fallback, DefaultId); } catch (InvalidDataException fallbackError) { fallbackValidation = fallbackError.Message; }
                    string sampleDirectory = Environment.GetEnvironmentVariable(StringTable.GetString170());
                    // When the sample directory variable is set, the original, the first result
                    // and the fallback are written to files named from the blob index. A text file
                    // with both messages is written beside them. Any I/O error here is swallowed,
                    // so the exception below still surfaces.
                    if (!string.IsNullOrEmpty(sampleDirectory)) try { Directory.CreateDirectory(sampleDirectory); string path = Path.Combine(sampleDirectory, StringTable.GetString171() + index.ToString(StringTable.GetString172())); File.WriteAllBytes(path + StringTable.GetString173(), original ?? new byte[0]); File.WriteAllBytes(path + StringTable.GetString174(), bytes ?? new byte[0]); File.WriteAllBytes(path + StringTable.GetString175(), fallback ?? new byte[0]); File.WriteAllText(path + StringTable.GetString176(), first.Message + Environment.NewLine + fallbackValidation); } catch { }
                    // With compression on, this failure message still lets the converted bytes
                    // through, together with the counters they consumed.
                    if (UseCompression && bytes != null && first.Message.IndexOf(StringTable.GetString177(), StringComparison.Ordinal) >= 0) { ItemCount = firstItemCount; PendingIndex = firstPendingIndex; return bytes; }
                    // The message carries the blob index and both failure texts, with the first
                    // failure kept as the inner exception.
                    throw new InvalidDataException(StringTable.GetString178() + index.ToString() + StringTable.GetString179() + first.Message + StringTable.GetString180() + fallbackValidation + StringTable.GetString181(), first);
                }
            }
            else if (tag == StringTable.GetString182() && FormatVersion >= 21) { if (!IsCanonicalHeader(bytes)) bytes = Upgrader.BuildCompactHeader(bytes); }
            else if (tag == StringTable.GetString69() && bytes != null && bytes.Length > 28)
            {
                // Applies when FormatVersion is at least 21, or when bytes 24, 25 and 28 are 0xcc,
                // 6 and 56.
                if (FormatVersion >= 21 || (bytes[24] == 0xcc && bytes[25] == 6 && bytes[28] == 56))
                {
                    // Legacy mode uses NormalizeHeader, whose result depends on what its previous
                    // call left in CachedBlob and HasHeader.
                    if (HasLegacyIndex) bytes = NormalizeHeader(bytes);
                    else
                    {
                        // The clone leaves the caller's array unchanged. Bytes 24, 25 and 28 take
                        // 20, 5 and 0, the same marker NormalizeHeader writes.
                        bytes = (byte[])bytes.Clone();
                        bytes[24] = 20; bytes[25] = 5; bytes[28] = 0;
                    }
                }
            }
            else if (tag == StringTable.GetString81() && FormatVersion >= 21 && bytes != null && bytes.Length >= 20)
            {
                // The token is at 0 and the name at 18. The mapping goes into idRemap before any
                // replacement is considered, so later tables see it.
                uint originalToken = BitConverter.ToUInt32(bytes, 0);
                uint mappedToken = ResolveTypeId(originalToken, ReadUnicodeString(bytes, 18));
                idRemap[originalToken] = mappedToken;
                byte[] replacement;
                // A ChunkData body of at least 20 bytes replaces the blob outright, as a clone,
                // with no token patch.
                if (ChunkData != null && ChunkData.TryGetValue(originalToken, out replacement) && replacement != null && replacement.Length >= 20) return (byte[])replacement.Clone();
                // A copy is made only when the token actually changes.
                if (mappedToken != originalToken) { bytes = (byte[])bytes.Clone(); System.Buffer.BlockCopy(BitConverter.GetBytes(mappedToken), 0, bytes, 0, 4); }
            }
            else if (tag == StringTable.GetString138() || tag == StringTable.GetString139()) { if (!UseCompression) bytes = AddChecksumHeader(tag, bytes); if (tag == StringTable.GetString139() && MainId == 0 && HasFlaggedTerminalChunk(bytes)) MainId = BitConverter.ToUInt32(bytes, 0); if (tag == StringTable.GetString139()) RegisterContentId(bytes); }
            else if (tag == StringTable.GetString183()) { bytes = NormalizeEntryCount(bytes); }
            // Tags without a branch pass through unchanged.
            return bytes;
        }

        /// <summary>
        /// Converts a record blob from the layout ParseRecords reads (byte 20 is 12, counts from
        /// 41, JSON texts) to the one ParseIndex and ValidateRecords walk (counts from 37, byte 20
        /// is 11). Header bytes 37 to 40 are dropped, and nonzero ids at 0, 4 and 12 become
        /// 0xFFFFFFFF as in the 15-to-14 rewriter; legacy mode puts the originals back later.
        /// Group tails are written blank (40 bytes when word 0 is zero, else 4) and every JSON text
        /// is dropped. Each entry becomes a property of the same length: its 8-byte block fills the
        /// fields of mask bits 1 and 2, its name the text of extended bit 8. Runs become the pairs
        /// and the text is copied with its trailing byte. When Tables holds image summaries, one is
        /// taken per item from ItemCount on, and its three name indexes fill the mask-bit-0 field
        /// of the first three properties. The retry converts without the summaries; with none
        /// there is no alternative and data itself is returned. Input in any other layout, or one
        /// that does not walk to its end, is returned as it is and ItemCount does not move.
        /// </summary>
        internal static byte[] ConvertRecords(byte[] data, bool retry = false)
        {
            if (data == null || data.Length < 49 || data[20] != 12 || (retry && Tables == null)) return data;
            // taken counts items passed while Tables is set, including on the retry and past the
            // end of Tables. ItemCount moves by it only after the whole blob walks to its end.
            int taken = 0;
            try
            {
                using (MemoryStream output = new MemoryStream())
                {
                    // Layout 0 means 5-byte item heads and group tails that hold 16 bytes and a
                    // counted UTF-16 string. Any other value means 6-byte heads and 4-byte output
                    // tails.
                    uint layout = BitConverter.ToUInt32(data, 0);
                    byte[] header = CopySegment(data, 0, 37);
                    header[20] = 11;
                    // For example, words 7, 0 and 0 at offsets 0, 4 and 12 become 0xFFFFFFFF, 0
                    // and 0.
                    foreach (int position in new int[] { 0, 4, 12 }) if (BitConverter.ToUInt32(header, position) != 0u) System.Buffer.BlockCopy(BitConverter.GetBytes(uint.MaxValue), 0, header, position, 4);
                    output.Write(header, 0, header.Length);
                    // Source bytes 37 to 40 are skipped, so the output runs four bytes behind the
                    // source from here on.
                    int p = 41;
                    uint groupCount = ReadCount(data, ref p); ArchiveRewriter.WriteUInt32(output, groupCount);
                    for (uint group = 0; group < groupCount; group++)
                    {
                        // Each group is 52 bytes, then a word, then 48 bytes when that word is 1
                        // or 8 otherwise, all copied verbatim.
                        CheckRange(data, p, 56); int groupStart = p; p += 52; p += 4 + (BitConverter.ToUInt32(data, p) == 1 ? 48 : 8); CheckRange(data, p, 0);
                        output.Write(data, groupStart, p - groupStart);
                        // A layout-0 source tail of 16 bytes plus a counted string (three
                        // characters take 6 bytes after the count) becomes 40 zero bytes.
                        // PreserveFields may refill the first 16 of them.
                        if (layout == 0) { CheckRange(data, p, 20); p += 16; uint chars = ReadCount(data, ref p); p = checked(p + (int)chars * 2); CheckRange(data, p, 0); output.Write(new byte[40], 0, 40); }
                        else output.Write(new byte[4], 0, 4);
                    }
                    uint itemCount = ReadCount(data, ref p); ArchiveRewriter.WriteUInt32(output, itemCount);
                    for (uint item = 0; item < itemCount; item++)
                    {
                        // The item head is copied as is, and the counted attribute characters
                        // after it are dropped.
                        int head = layout != 0 ? 6 : 5; CheckRange(data, p, head); output.Write(data, p, head); p += head;
                        int attributeBytes = checked((int)ReadCount(data, ref p) * 2); CheckRange(data, p, attributeBytes); p += attributeBytes;
                        ItemSummary summary = null;
                        // On the first pass, item i takes Tables[ItemCount + i] while that index
                        // is in range.
                        if (Tables != null) { if (!retry && ItemCount + taken < Tables.Count) summary = Tables[ItemCount + taken]; taken++; }
                        uint entryCount = ReadCount(data, ref p); ArchiveRewriter.WriteUInt32(output, entryCount);
                        for (uint entry = 0; entry < entryCount; entry++)
                        {
                            // A source entry holds length, style and flag words. Flag 4 adds a
                            // counted name and flag 8 an 8-byte block. A nonzero style, or flag 4,
                            // adds counted style characters, which are dropped.
                            CheckRange(data, p, 6); ushort length = BitConverter.ToUInt16(data, p), style = BitConverter.ToUInt16(data, p + 2), flags = BitConverter.ToUInt16(data, p + 4); p += 6;
                            int nameStart = -1, nameChars = 0, blockStart = -1;
                            if ((flags & 4) != 0) { nameChars = checked((int)ReadCount(data, ref p)); CheckRange(data, p, checked(nameChars * 2)); nameStart = p; p += nameChars * 2; }
                            if ((flags & 8) != 0) { CheckRange(data, p, 8); blockStart = p; p += 8; }
                            if (style != 0 || (flags & 4) != 0) { int styleBytes = checked((int)ReadCount(data, ref p) * 2); CheckRange(data, p, styleBytes); p += styleBytes; }
                            // Only the first three entries can get a name index, taken from the
                            // summary's first, second and third fields; zero means none.
                            ushort nameIndex = summary == null || entry > 2 ? (ushort)0 : entry == 0 ? summary.FirstNameIndex : entry == 1 ? summary.SecondNameIndex : summary.ThirdNameIndex;
                            // Output mask value 1 marks a name index and values 2 and 4 the block;
                            // the extended byte is 8 when a name is present. An entry with a block
                            // and a name but no index writes mask 6 and extended 8.
                            Write(output, length); output.WriteByte((byte)((nameIndex != 0 ? 1 : 0) | (blockStart >= 0 ? 6 : 0))); output.WriteByte((byte)(nameStart >= 0 ? 8 : 0));
                            // The name index fills the 4-byte field of mask value 1 as two 16-bit
                            // words, the second one zero.
                            if (nameIndex != 0) { Write(output, nameIndex); Write(output, (ushort)0); }
                            if (blockStart >= 0) output.Write(data, blockStart, 8);
                            if (nameStart >= 0) { ArchiveRewriter.WriteUInt32(output, (uint)nameChars); output.Write(data, nameStart, nameChars * 2); }
                        }
                        // Runs are 8-byte records, carried over unchanged as the pairs.
                        uint runCount = ReadCount(data, ref p); int runBytes = checked((int)runCount * 8); CheckRange(data, p, runBytes);
                        ArchiveRewriter.WriteUInt32(output, runCount); output.Write(data, p, runBytes); p += runBytes;
                        uint textLength = ReadCount(data, ref p); int textBytes = checked((int)textLength + 1); CheckRange(data, p, textBytes);
                        ArchiveRewriter.WriteUInt32(output, textLength); output.Write(data, p, textBytes); p += textBytes;
                    }
                    // Leftover bytes mean the blob is not in this layout; the source is returned
                    // and ItemCount stays put.
                    if (p != data.Length) return data;
                    ItemCount += taken;
                    return output.ToArray();
                }
            }
            catch (InvalidDataException) { return data; }
            catch (OverflowException) { return data; }
        }

        /// <summary>
        /// Legacy mode: carries back what ConvertRecords leaves blank, the 16 leading bytes of each
        /// group tail (layout word 0 zero), from the original into the converted blob. Blobs that
        /// do not walk in step return converted as it is.
        /// </summary>
        private static byte[] PreserveFields(byte[] original, byte[] converted)
        {
            if (original == null || converted == null || ReferenceEquals(original, converted) || original.Length < 49 || original[20] != 12 || converted.Length < 45 || BitConverter.ToUInt32(original, 0) != 0u) return converted;
            byte[] result = (byte[])converted.Clone();
            try
            {
                // The two cursors start at the group-count offsets of the two layouts, 41 and 37.
                int source = 41, target = 37;
                uint groupCount = ReadCount(original, ref source);
                // The group counts must agree, otherwise the blobs do not describe the same
                // groups.
                if (ReadCount(result, ref target) != groupCount) return converted;
                for (uint group = 0; group < groupCount; group++)
                {
                    CheckRange(original, source, 56); source += 52; source += 4 + (BitConverter.ToUInt32(original, source) == 1 ? 48 : 8);
                    CheckRange(result, target, 56); target += 52; target += 4 + (BitConverter.ToUInt32(result, target) == 1 ? 48 : 8);
                    CheckRange(original, source, 20); CheckRange(result, target, 40);
                    // Copies the 16 leading source tail bytes over the first 16 of the 40 blank
                    // target bytes. The source's counted string is skipped, not copied.
                    System.Buffer.BlockCopy(original, source, result, target, 16);
                    source += 16; uint chars = ReadCount(original, ref source); source = checked(source + (int)chars * 2); target += 40;
                }
                return result;
            }
            catch (InvalidDataException) { return converted; }
            catch (OverflowException) { return converted; }
        }

        /// <summary>
        /// Legacy mode: when keep is set (the header references at 4 and 12 are real), the pair
        /// table of every item that got no image summary (its index savedCount + item lies past
        /// Tables) is restored from the original run words, undoing the slot reordering of
        /// RemapEntries where no renumbered section stands behind the item.
        /// </summary>
        private static byte[] MergeWithSource(byte[] converted, byte[] original, int savedCount, bool keep)
        {
            if (!keep || converted == null) return converted;
            // A null from RestorePairTables leaves converted as it was.
            return RestorePairTables(converted, original, item => Tables == null || savedCount + item >= Tables.Count) ?? converted;
        }

        /// <summary>
        /// Debug override (target 22, switched on by the environment): the items that did get an
        /// image summary take their original run words as well, so every pair table is the
        /// source's. Blobs that do not walk in step are reported with their index.
        /// </summary>
        private static byte[] PatchFromSource(byte[] original, byte[] converted, int index, int savedCount)
        {
            if (converted == null) return null;
            // Selects exactly the items MergeWithSource leaves alone, so the two selections
            // together cover every item.
            byte[] result = RestorePairTables(converted, original, item => Tables != null && savedCount + item < Tables.Count);
            if (result == null) throw new InvalidDataException(StringTable.GetString178() + index.ToString() + StringTable.GetString179());
            return result;
        }

        /// <summary>
        /// Copies the run table of each selected item of original (read by ParseRecords) over the
        /// pair table of the same item in converted (ParseIndex layout). Null when the blobs do not
        /// walk or their items or table sizes differ.
        /// </summary>
        private static byte[] RestorePairTables(byte[] converted, byte[] original, Func<int, bool> selected)
        {
            IList<ItemRecord> records = ParseRecords(original);
            List<int> pairs = FindPairTables(converted);
            if (records == null || pairs == null || records.Count != pairs.Count) return null;
            byte[] result = (byte[])converted.Clone();
            for (int item = 0; item < records.Count; item++)
            {
                byte[] runs = records[item].Runs;
                // The run count must equal the stored pair count. Any mismatch abandons the whole
                // copy with null, and converted is left unchanged.
                if ((uint)(runs.Length / 8) != BitConverter.ToUInt32(result, pairs[item])) return null;
                // The runs overwrite the pairs that follow the 4-byte count.
                if (selected(item)) System.Buffer.BlockCopy(runs, 0, result, pairs[item] + 4, runs.Length);
            }
            return result;
        }

        /// <summary>
        /// The offset of each item's pair count in a blob of the ParseIndex layout. Null when the
        /// walk fails.
        /// </summary>
        private static List<int> FindPairTables(byte[] data)
        {
            if (data == null || data.Length < 45) return null;
            List<int> tables = new List<int>();
            try
            {
                uint layout = BitConverter.ToUInt32(data, 0);
                int p = 37;
                uint groupCount = ReadCount(data, ref p);
                for (uint group = 0; group < groupCount; group++)
                {
                    CheckRange(data, p, 56); p += 52; p += 4 + (BitConverter.ToUInt32(data, p) == 1 ? 48 : 8);
                    p += layout == 0 ? 40 : 4;
                    CheckRange(data, p, 0);
                }
                uint itemCount = ReadCount(data, ref p);
                for (uint item = 0; item < itemCount; item++)
                {
                    // Item heads are 5 bytes in layout 0 and 6 bytes otherwise.
                    CheckRange(data, p, 5); p += layout != 0 ? 6 : 5;
                    uint entryCount = ReadCount(data, ref p);
                    for (uint entry = 0; entry < entryCount; entry++)
                    {
                        CheckRange(data, p, 4); p += 2; byte mask = data[p++], extended = data[p++];
                        // Field sizes match ExpandRecords: mask value 64 is a 52-byte field and
                        // every other set bit a 4-byte one. Mask 0x83, for example, adds 4 + 4 + 4
                        // = 12 bytes.
                        for (int bit = 1; bit < 256; bit <<= 1) if ((mask & bit) != 0) p += bit == 64 ? 52 : 4;
                        if ((extended & 8) != 0) { uint chars = ReadCount(data, ref p); p = checked(p + (int)chars * 2); }
                        if ((extended & 32) != 0) { CheckRange(data, p, 1); if (data[p] != 0) p += 52; }
                        CheckRange(data, p, 0);
                    }
                    // Records the cursor at the pair count, the position RestorePairTables reads.
                    tables.Add(p);
                    uint pairCount = ReadCount(data, ref p); p = checked(p + (int)pairCount * 8);
                    uint textLength = ReadCount(data, ref p); p = checked(p + (int)textLength + 1);
                    CheckRange(data, p, 0);
                }
                // Only a walk that ends exactly at the end of the blob yields the list; otherwise
                // the result is null.
                return p == data.Length ? tables : null;
            }
            catch (InvalidDataException) { return null; }
            catch (OverflowException) { return null; }
        }

        /// <summary>
        /// True when bytes 0 and 1 are 20 and 5 and bytes 4 and 5 are 123 and 32; bytes 2 and 3 are
        /// not checked. Null or short input gives false, and the GetString182 branch then rebuilds
        /// the header.
        /// </summary>
        private static bool IsCanonicalHeader(byte[] before)
        {
            return before != null && before.Length >= 6 && before[0] == 20 && before[1] == 5 && before[4] == 123 && before[5] == 32;
        }

        /// <summary>
        /// State moves between calls through CachedBlob and HasHeader. Both are read and cleared on
        /// entry, and CachedBlob is set again at the end from this header's trailing 56-byte block.
        /// Calls therefore depend on their order.
        /// </summary>
        private static byte[] NormalizeHeader(byte[] stripped)
        {
            byte[] numericWidthsSource = CachedBlob;
            CachedBlob = null;
            bool numericWidths = HasHeader;
            HasHeader = false;
            // In the direct case, the marker 0xcc, 6, 0, 0 sits at 24; it becomes 20, 5, and bytes
            // 28 to 31 are zeroed.
            if (stripped.Length >= 29 && stripped[24] == 0xcc && stripped[25] == 6 && stripped[26] == 0 && stripped[27] == 0)
            {
                byte[] x4Value = (byte[])stripped.Clone();
                x4Value[24] = 20; x4Value[25] = 5;
                for (int rowFlag = 28; rowFlag < 32 && rowFlag < x4Value.Length; rowFlag++) x4Value[rowFlag] = 0;
                // For a 96-byte header whose 56 bytes at 40 equal the block the previous call
                // cached, that range is cleared and 1.0 doubles are written at 40 and 72.
                if (x4Value.Length == 96 && numericWidthsSource != null && numericWidthsSource.Length == 56 && MatchBytes(x4Value, 40, numericWidthsSource, 0, 56))
                {
                    Array.Clear(x4Value, 40, 56);
                    System.Buffer.BlockCopy(BitConverter.GetBytes(1.0), 0, x4Value, 40, 8);
                    System.Buffer.BlockCopy(BitConverter.GetBytes(1.0), 0, x4Value, 72, 8);
                }
                else if (x4Value.Length == 96 && numericWidths)
                {
                    // Otherwise, when the previous state flag was set, the 8-byte ranges at 56 and
                    // 80 are cleared.
                    Array.Clear(x4Value, 56, 8);
                    Array.Clear(x4Value, 80, 8);
                }
                // The direct case leaves CachedBlob null for the next call.
                return x4Value;
            }

            byte[] result = null; byte[] savedWidths = null;
            // In the scan case, each marker from 32 onward whose size word is 56 or 307 is
            // rewritten the same way, with its size word zeroed. The clone is made on the first
            // hit, so a header with no hit returns stripped itself.
            for (int node = 32; node + 8 <= stripped.Length; node++)
            {
                if (stripped[node] != 0xcc || stripped[node + 1] != 6 || stripped[node + 2] != 0 || stripped[node + 3] != 0) continue;
                uint size = BitConverter.ToUInt32(stripped, node + 4);
                if (size != 56 && size != 307) continue;
                if (result == null) result = (byte[])stripped.Clone();
                result[node] = 20; result[node + 1] = 5; for (int rowFlag = node + 4; rowFlag < node + 8; rowFlag++) result[rowFlag] = 0;
                // A 56-byte node whose data ends the header is saved as the next CachedBlob; it
                // has 16 header bytes plus 56, so node + 72 equals the length.
                if (size == 56 && node + 72 == stripped.Length) { savedWidths = new byte[56]; System.Buffer.BlockCopy(stripped, node + 16, savedWidths, 0, 56); }
                // Together with the loop increment, this jumps 8 bytes, past the marker and its
                // size word.
                node += 7;
            }
            CachedBlob = savedWidths;
            return result ?? stripped;
        }

        /// <summary>
        /// Compares length bytes of two arrays. Null arrays, negative values or a range past either
        /// end give false instead of throwing, and a length of 0 within bounds gives true.
        /// </summary>
        private static bool MatchBytes(byte[] left, int leftOffset, byte[] right, int rightOffset, int length)
        {
            if (left == null || right == null || leftOffset < 0 || rightOffset < 0 || length < 0 ||
                leftOffset + length > left.Length || rightOffset + length > right.Length) return false;
            for (int index = 0; index < length; index++) if (left[leftOffset + index] != right[rightOffset + index]) return false;
            return true;
        }

        /// <summary>
        /// Sets DefaultId from the first word of a blob, skipping the four tag characters when they
        /// are present and the blob has at least 8 bytes. Values above 100000 are ignored and
        /// DefaultId keeps its previous value; for example, 35 is taken and 200000 is not.
        /// </summary>
        private static void ReadCheckValue(byte[] data)
        {
            if (data == null || data.Length < 4) return;
            int p = data.Length >= 8 && Encoding.ASCII.GetString(data, 0, 4) == StringTable.GetString135() ? 4 : 0;
            if (p > data.Length - 4) return;
            uint version = BitConverter.ToUInt32(data, p);
            if (version <= 100000) DefaultId = version;
        }

        /// <summary>
        /// Walks the record layout ExpandRecords uses and throws InvalidDataException at the first
        /// problem, wrapping any other exception. When expected is nonzero, no record id may exceed
        /// it: with expected 40, an id of 41 fails and 40 passes. Expected 0 skips the check.
        /// </summary>
        private static void ValidateRecords(byte[] content, uint expected)
        {
            if (content == null || content.Length < 45) throw new InvalidDataException(StringTable.GetString184());
            try
            {
                int p = 0; uint formatVersion = BitConverter.ToUInt32(content, p); p = 37;
                uint groupCount, recordCount;
                { groupCount = ReadCount(content, ref p); for (uint i = 0; i < groupCount; i++) { CheckRange(content, p, 56); p += 52; uint nMacro = BitConverter.ToUInt32(content, p); p += 4; p += nMacro == 1 ? 48 : 8; p += formatVersion == 0 ? 40 : 4; CheckRange(content, p, 0); } }
                { recordCount = ReadCount(content, ref p); for (uint record = 0; record < recordCount; record++) { CheckRange(content, p, 5); uint recordId = BitConverter.ToUInt32(content, p); if (expected != 0 && recordId > expected) throw new InvalidDataException(StringTable.GetString185() + recordId.ToString() + StringTable.GetString186() + expected.ToString() + StringTable.GetString187()); p += 5; if (formatVersion != 0) p++;
                    /// <summary>
                    /// Unlike ExpandRecords, the cursor is range-checked separately after the fixed
                    /// fields, after the string and after the optional block.
                    /// </summary>
                    uint entryCount;
                    { entryCount = ReadCount(content, ref p); for (uint entry = 0; entry < entryCount; entry++) { CheckRange(content, p, 4); p += 2; byte flags = content[p++], flags2 = content[p++]; if ((flags & 1) != 0) p += 4; if ((flags & 2) != 0) p += 4; if ((flags & 4) != 0) p += 4; if ((flags & 8) != 0) p += 4; if ((flags & 16) != 0) p += 4; if ((flags & 32) != 0) p += 4; if ((flags & 64) != 0) p += 52; if ((flags & 128) != 0) p += 4; CheckRange(content, p, 0); if ((flags2 & 8) != 0) { uint charCount = ReadCount(content, ref p); p = checked(p + (int)charCount * 2); CheckRange(content, p, 0); } if ((flags2 & 32) != 0) { CheckRange(content, p, 1); if (content[p] != 0) p += 52; CheckRange(content, p, 0); } } }
                    uint pairCount = ReadCount(content, ref p); p = checked(p + (int)pairCount * 8);
                    /// <summary>
                    /// The pair range is checked before the text count is read.
                    /// </summary>
                    CheckRange(content, p, 0);
                    uint textLength = ReadCount(content, ref p); p = checked(p + (int)textLength + 1);
                    CheckRange(content, p, 0);
                } }
                // The message gives the number of leftover bytes and ends with GetString177, the
                // text TransformBlob looks for before accepting the first result under
                // compression.
                if (p != content.Length) throw new InvalidDataException(StringTable.GetString188() + (content.Length - p).ToString() + StringTable.GetString177());
            }
            catch (InvalidDataException) { throw; }
            catch (Exception ex) { throw new InvalidDataException(StringTable.GetString189(), ex); }
        }

        /// <summary>
        /// Converts one fixed legacy image, returning null unless the input is exactly 3064 bytes,
        /// starts with the GetString135 tag characters and has seven set words in its 3060-byte
        /// body. Body bytes 280 to 339 are dropped, giving 280 + 2720 = 3000 bytes, and fixed words
        /// are written. A walk of the table sections then reaches 46 entries whose code slots
        /// MapCode rewrites, and the result is the tag characters plus the 3000 bytes.
        /// </summary>
        private static byte[] ConvertLegacyImage(byte[] data)
        {
            if (data == null || data.Length != 3064 || Encoding.ASCII.GetString(data, 0, 4) != StringTable.GetString135()) return null;
            byte[] body = CopySegment(data, 4, data.Length - 4);
            // Word 0 must be 46, the same number of entries the final loop walks.
            if (BitConverter.ToUInt32(body, 0) != 46 || BitConverter.ToUInt32(body, 4) != 2 || BitConverter.ToUInt32(body, 128) != 2 || BitConverter.ToUInt32(body, 156) != 3 || BitConverter.ToUInt32(body, 340) != 2 || BitConverter.ToUInt32(body, 368) != 2 || BitConverter.ToUInt32(body, 476) != 1) return null;
            // Word 156 lies before the dropped range, so it is copied first and then changed from
            // 3 to 2.
            byte[] out3000 = new byte[3000]; System.Buffer.BlockCopy(body, 0, out3000, 0, 280); System.Buffer.BlockCopy(body, 340, out3000, 280, body.Length - 340); System.Buffer.BlockCopy(BitConverter.GetBytes(2), 0, out3000, 156, 4);
            int[,] offsets = { { 76, 1 }, { 140, 6 }, { 180, 0 }, { 184, 9 }, { 188, 8782182 }, { 192, 11665417 }, { 196, 42333 }, { 200, 216031 }, { 204, 42333 }, { 240, 0 }, { 244, 9 }, { 248, 8782182 }, { 252, 11665417 }, { 284, 7 }, { 296, 8 }, { 312, 9 }, { 364, 10 }, { 420, 11 }, { 596, 12 } };
            // Each row pairs an output offset with the 32-bit value written there.
            for (int i = 0; i < offsets.GetLength(0); i++) System.Buffer.BlockCopy(BitConverter.GetBytes(offsets[i, 1]), 0, out3000, offsets[i, 0], 4);
            int pos = 4; int[] rowSizes = { 60, 12, 60, 12, 52, 152, 784 };
            // Seven tables, each a count followed by fixed-size rows; a count of 2 in the first
            // table adds 4 + 2 × 60 = 124 bytes.
            for (int i = 0; i < rowSizes.Length; i++) { int count = BitConverter.ToInt32(out3000, pos); pos += 4 + count * rowSizes[i]; }
            int ruleCount = BitConverter.ToInt32(out3000, pos); pos += 4;
            // A rule is 48 bytes plus 68 when its word at offset 44 is nonzero, else plus 12, so
            // either 116 or 60 bytes.
            for (int i = 0; i < ruleCount; i++) { int size = 48 + (BitConverter.ToInt32(out3000, pos + 44) != 0 ? 68 : 12); pos += size; }
            int[] trailingStrides = { 0x10, 0x24, 0x1c, 0xc };
            // Four more counted tables follow, with rows of 16, 36, 28 and 12 bytes.
            foreach (int stride in trailingStrides) { int count = BitConverter.ToInt32(out3000, pos); pos += 4 + count * stride; }
            for (int index = 0; index < 46; index++)
            {
                // Each of the 46 entries has 2 codes, plus 5 more if kind is over 1 and 5 more if
                // it is over 2. The codes come after 24 bytes and nameLength×2 bytes.
                int kind = BitConverter.ToInt32(out3000, pos), nameLength = BitConverter.ToInt32(out3000, pos + 20), slotCount = 2 + (kind > 1 ? 5 : 0) + (kind > 2 ? 5 : 0), slotStart = pos + 24 + nameLength * 2;
                for (int i = 0; i < slotCount; i++)
                {
                    // MapCode is consulted for every slot, but a write happens only when the code
                    // changes.
                    int p = slotStart + i * 4; uint value = BitConverter.ToUInt32(out3000, p), converted = MapCode(index, i, value);
                    if (converted != value) System.Buffer.BlockCopy(BitConverter.GetBytes(converted), 0, out3000, p, 4);
                }
                // The next entry starts right after the last slot.
                pos = slotStart + slotCount * 4;
            }
            byte[] output = new byte[out3000.Length + 4]; System.Buffer.BlockCopy(Encoding.ASCII.GetBytes(StringTable.GetString135()), 0, output, 0, 4); System.Buffer.BlockCopy(out3000, 0, output, 4, out3000.Length); return output;
        }

        /// <summary>
        /// Returns a fixed code for slot positions 0 to 6; entry 0 differs at positions 0 to 2 and
        /// entry 1 at 3 and 4. Positions 7 and later keep their value. For example, entry 1 of kind
        /// 2 gets 1, 3, 6, 8, 10, 11, 12, and entry 0 of kind 1 gets 2, 4.
        /// </summary>
        private static uint MapCode(int index, int position, uint value)
        {
            if (position == 0) return index == 0 ? 2u : 1u;
            if (position == 1) return index == 0 ? 4u : 3u;
            if (position == 2) return index == 0 ? 5u : 6u;
            if (position == 3) return index == 1 ? 8u : 7u;
            if (position == 4) return index == 1 ? 10u : 9u;
            if (position == 5) return 11u;
            if (position == 6) return 12u;
            return value;
        }
    }
}
