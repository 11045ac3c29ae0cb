/*
 * Converts a zip-based package from the version recorded in its metadata down to an equal or lower
 * target version and writes the result to a destination path. The two Try methods validate the
 * target, put it into ProgressState.Progress and turn exceptions into error text; UpgradeFile
 * reads the source version, checks that the route is allowed, writes into a temporary file,
 * re-reads that file's version and then replaces or creates the destination. Targets 14 and 15 go
 * to the ArchiveRewriter helpers. Higher targets go through RewritePackage, which loads every
 * entry into memory, runs staged downgrade steps that edit binary parts and keep a record map's
 * offsets in step, stamps the new version and writes the entries back. The remaining helpers
 * splice byte arrays and find and edit JSON text held inside binary records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Resources;

namespace App.Patching
{
    /// <summary>
    /// The only state is the readonly lookup tables at the end of the class; every method works on
    /// the paths or byte arrays passed to it.
    /// </summary>
    internal static class Upgrader
    {
        /// <summary>Highest package version that can be requested as a target.</summary>
        private const int MaxVersion = 30;

        /// <summary>
        /// Converts to version 14 with fixed title and caption strings. Any exception becomes error
        /// text and a false return, so callers never see an exception. On success the message holds
        /// a fixed string, error stays null and the PageExportInfo from UpgradeFile is dropped.
        /// </summary>
        public static bool TryUpgrade(string source, string destination, out string message, out string error)
        {
            message = null; error = null;
            try
            {
                ProgressState opts = new ProgressState();
                // UpgradeFile reads Progress as the target package version, and 14 is the lowest
                // target either entry point accepts.
                opts.Progress = 14;
                opts.Title = StringTable.GetString34();
                opts.Caption = StringTable.GetString35();
                UpgradeFile(source, destination, opts);
                message = StringTable.GetString36();
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Same contract as TryUpgrade, but for any target from 14 to MaxVersion. An out-of-range
        /// version fails before any file is touched, with error text built from MaxVersion and the
        /// requested value.
        /// </summary>
        public static bool TryUpgradeToVersion(string source, string destination, int version, out string message, out string error)
        {
            message = null; error = null;
            // For example, 13 or 31 returns false at once with message still null.
            if (version < 14 || version > MaxVersion)
            {
                error = StringTable.GetString37() + string.Format(StringTable.GetString38(), MaxVersion, version);
                return false;
            }
            try
            {
                ProgressState opts = new ProgressState();
                opts.Progress = version;
                // Version 14 uses the same title as TryUpgrade; any other version gets a prefix
                // followed by the number, so 20 yields the prefix plus "20".
                opts.Title =
                    version == 14
                        ? StringTable.GetString34()
                        : StringTable.GetString39() + version;
                opts.Caption = StringTable.GetString40() + version;
                UpgradeFile(source, destination, opts);
                // Targets 14 and 15 each get a dedicated success string, and every other target
                // gets a prefix plus its number.
                message = version == 14 ? StringTable.GetString36() : version == 15 ? StringTable.GetString42() : StringTable.GetString41() + version;
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Preconditions: options must be non-null and the source file must exist. The source is
        /// read only, and the destination is written only after the converted temporary file
        /// reports the expected version. The returned PageExportInfo holds the source version in
        /// PageIndex, the target in PageCount, the destination path in Title and a label chosen by
        /// route in Label.
        /// </summary>
        public static PageExportInfo UpgradeFile(string source, string destination, ProgressState options)
        {
            if (options == null)
            {
                throw new ArgumentNullException(StringTable.GetString43());
            }

            // Full paths let the same-file test below match a relative and an absolute spelling of
            // one file.
            string src = Path.GetFullPath(source);
            string dst = Path.GetFullPath(destination);
            if (!File.Exists(src))
            {
                throw new FileNotFoundException(StringTable.GetString44() + src);
            }

            // ReadPackageVersion throws InvalidDataException when the metadata entry or its
            // version text is missing, so a file that is not a package fails here, before anything
            // is written.
            int srcVersion = ReadPackageVersion(src);
            // Only equal or lower targets are allowed; a version-20 source with target 22 throws
            // here.
            if (srcVersion < options.Progress)
            {
                throw new InvalidOperationException(StringTable.GetString45());
            }

            // An equal version needs no conversion. The file is copied and overwrites any existing
            // destination, unless source and destination are the same path under a
            // case-insensitive comparison, in which case the file is left as it is.
            if (srcVersion == options.Progress)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                if (!string.Equals(src, dst, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(src, dst, true);
                }

                PageExportInfo samePlan = new PageExportInfo();
                samePlan.PageIndex = srcVersion;
                samePlan.PageCount = options.Progress;
                samePlan.Title = dst;
                samePlan.Label = StringTable.GetString46();
                return samePlan;
            }

            // Allows moves within the 22 to 27 band, for example 25 to 23.
            bool isSourceModern = srcVersion >= 22 && srcVersion <= 27 && options.Progress >= 22 && options.Progress <= 27;
            // The other allowed pairs are 21 to 20, any source from 22 to 27 to target 20 or 21,
            // and any source from 15 to 27 to a target from 14 to 19. For example, 27 to 18 and 21
            // to 16 pass, while any source of 28 or above reaches the throw below, because it
            // matches none of the ranges.
            bool isCrossV2 =
                (srcVersion == 21 && options.Progress == 20)
                || (srcVersion == 20 && options.Progress == 20)
                || (srcVersion >= 22 && srcVersion <= 27 && (options.Progress == 20 || options.Progress == 21))
                || (srcVersion >= 15 && srcVersion <= 27 && options.Progress >= 14 && options.Progress <= 19);
            if (!isSourceModern && !isCrossV2)
            {
                throw new NotSupportedException(StringTable.GetString47());
            }

            // The temporary name is the destination plus a GUID-based part, so it sits in the
            // destination folder and two runs never share one temporary file.
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            string temp = dst + StringTable.GetString48() + Guid.NewGuid().ToString(StringTable.GetString49()) + StringTable.GetString50();
            // Both names come from the temporary name, and the finally block deletes them if they
            // exist.
            string sidecarA = temp + StringTable.GetString51();
            string sidecarB = temp + StringTable.GetString52();

            try
            {
                // The version the temporary file must report. In the branch for targets 14 and 15
                // it is set to 14 or 15.
                int effectiveTarget = options.Progress;
                // Routes for targets 14 and 15, where the source is always at least 15: a
                // version-15 source going to 14 is rewritten by ArchiveRewriter, a version-15
                // source with any other target is copied as it is, and higher sources go to
                // ArchiveRewriter2 with their version passed in.
                if (options.Progress <= 15)
                {
                    if (srcVersion == 15)
                    {
                        if (options.Progress == 14)
                        {
                            ArchiveRewriter.RewriteArchive(src, temp);
                        }
                        else
                        {
                            File.Copy(src, temp, true);
                        }
                    }
                    else if (options.Progress == 14)
                    {
                        ArchiveRewriter2.RewriteCompressed(src, temp, srcVersion);
                    }
                    else
                    {
                        ArchiveRewriter2.RewriteWithVersion(src, temp, srcVersion);
                    }
                    effectiveTarget = options.Progress == 14 ? 14 : 15;
                }
                else
                {
                    // Targets 16 and above use the in-memory rewrite, which runs the downgrade
                    // steps in order.
                    RewritePackage(src, temp, srcVersion, options.Progress);
                }

                // Re-reading the written file catches a rewrite that left the wrong version before
                // the destination is touched. After the throw, the finally block removes the
                // temporary file.
                if (ReadPackageVersion(temp) != effectiveTarget)
                {
                    throw new InvalidDataException(StringTable.GetString53());
                }

                // File.Replace swaps the temporary file over an existing destination, and its null
                // backup name means no backup is kept; File.Move is used when there is no
                // destination yet. Either way the temporary file is gone afterwards, so the
                // cleanup below finds nothing.
                if (File.Exists(dst))
                {
                    File.Replace(temp, dst, null);
                }
                else
                {
                    File.Move(temp, dst);
                }
            }
            finally
            {
                // Cleanup runs on success and on failure. The empty catches keep a failed delete
                // from hiding the original exception or failing a run that succeeded.
                try
                {
                    if (File.Exists(temp))
                    {
                        File.Delete(temp);
                    }
                }
                catch
                {
                }
                try
                {
                    if (File.Exists(sidecarA))
                    {
                        File.Delete(sidecarA);
                    }

                    if (File.Exists(sidecarB))
                    {
                        File.Delete(sidecarB);
                    }
                }
                catch
                {
                }
            }

            // The label is chosen in this order: target 14, target 15, source 21 going to 20 or
            // below, target 22 or above, anything else. For example, 21 to 16 gets the third label
            // and 25 to 18 gets the last; the equal-version case returns its own label earlier.
            PageExportInfo plan = new PageExportInfo();
            plan.PageIndex = srcVersion;
            plan.PageCount = options.Progress;
            plan.Title = dst;
            plan.Label =
                options.Progress == 14 ? StringTable.GetString57()
                : options.Progress == 15 ? StringTable.GetString42()
                : srcVersion == 21 && options.Progress <= 20 ? StringTable.GetString56()
                : options.Progress >= 22 ? StringTable.GetString55()
                : StringTable.GetString54();
            return plan;
        }

        /// <summary>Detect the package version from its metadata only.</summary>
        public static int ReadPackageVersion(string path)
        {
            // Reads only the metadata text, not the parts. It looks for one entry name first and
            // falls back to a second, and throws InvalidDataException if neither exists.
            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry entry =
                    archive.GetEntry(StringTable.GetString58())
                    ?? archive.GetEntry(StringTable.GetString59());
                if (entry == null)
                {
                    throw new InvalidDataException(StringTable.GetString60());
                }

                string xml;
                using (StreamReader reader = new StreamReader(entry.Open()))
                {
                    xml = reader.ReadToEnd();
                }

                // The pattern comes from the string table, and its first capture group must hold
                // the number. int.Parse throws if that text is not a valid integer.
                Match match = Regex.Match(xml, StringTable.GetString61());
                if (!match.Success)
                {
                    throw new InvalidDataException(StringTable.GetString62());
                }

                // Integer division by 100 matches the version-times-100 form that SetHeaderVersion
                // and ReplaceVersionText write: 2100 yields 21, and so does 2150.
                return int.Parse(match.Groups[1].Value) / 100;
            }
        }

        /// <summary>
        /// Returns at once for versions 15 and below. For later versions it requires both the
        /// GetString63 entry, which the downgrade steps load as the record map, and the GetString64
        /// entry, which GetPartNames reads as the part list, and throws InvalidDataException if
        /// either is missing. It then reads the first of these in full.
        /// </summary>
        public static void CopyEmbeddedPart(string path)
        {
            if (ReadPackageVersion(path) <= 15)
            {
                return;
            }

            using (ZipArchive archive = ZipFile.OpenRead(path))
            {
                ZipArchiveEntry modelEntry = archive.GetEntry(StringTable.GetString63());
                ZipArchiveEntry mapEntry = archive.GetEntry(StringTable.GetString64());
                if (modelEntry == null || mapEntry == null)
                {
                    throw new InvalidDataException(StringTable.GetString65());
                }

                using (Stream source = modelEntry.Open())
                {
                    using (MemoryStream data = new MemoryStream())
                    {
                        source.CopyTo(data);
                        data.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Every entry is held in memory, so the steps can change part sizes freely before anything
        /// is written. The steps run from the newest layout down, and each sees the bytes the
        /// previous one left: 24 to 16 runs all three steps, 25 to 21 runs only DowngradeFrom22, 21
        /// to 20 runs only DowngradeFrom21, and 20 to 18 runs none, so only the version stamps
        /// change.
        /// </summary>
        private static void RewritePackage(string source, string destination, int fromVersion, int toVersion)
        {
            using (ZipArchive archive = ZipFile.OpenRead(source))
            using (ZipArchive output = ZipFile.Open(destination, ZipArchiveMode.Create))
            {
                // Ordinal keys keep the lookups exact. If a name appears twice in the source, the
                // bytes of the last occurrence win.
                Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream stream = entry.Open())
                    {
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            stream.CopyTo(buffer);
                            entries[entry.FullName] = buffer.ToArray();
                        }
                    }
                }

                if (fromVersion >= 22 && toVersion <= 21)
                {
                    DowngradeFrom22(entries);
                }

                if (fromVersion >= 21 && toVersion <= 20)
                {
                    DowngradeFrom21(entries);
                }

                if (fromVersion >= 17 && toVersion <= 16)
                {
                    DowngradeFrom17(entries);
                }

                // The map entry must exist; a missing key throws KeyNotFoundException here. The
                // downgrade steps have already stored their edited map under this key.
                entries[StringTable.GetString63()] = SetHeaderVersion(entries[StringTable.GetString63()], toVersion);

                // These two entries carry the version as plain text and get a text replacement;
                // either one may be absent.
                string[] schemaEntries = { StringTable.GetString58(), StringTable.GetString66() };
                foreach (string name in schemaEntries)
                {
                    byte[] content;
                    if (entries.TryGetValue(name, out content))
                    {
                        entries[name] = ReplaceVersionText(content, fromVersion, toVersion);
                    }
                }

                // Entries are written back in their original order and keep their timestamps.
                // Targets 16 and below are stored uncompressed; higher targets use Fastest
                // compression.
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    CompressionLevel level = toVersion <= 16
                        ? CompressionLevel.NoCompression
                        : CompressionLevel.Fastest;
                    ZipArchiveEntry created = output.CreateEntry(entry.FullName, level);
                    created.LastWriteTime = entry.LastWriteTime;
                    using (Stream stream = created.Open())
                    {
                        byte[] data = entries[entry.FullName];
                        stream.Write(data, 0, data.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a new part by copying the gaps between replacements and writing each NewData in
        /// offset order. It then corrects the map in place: each record of this part gets a
        /// DataOffset shifted by the net size change of every replacement that starts before it,
        /// and each replaced record gets its new length. Replacements must not overlap, because an
        /// overlap makes a copy count negative and Write throws.
        /// </summary>
        private static byte[] ApplyReplacements(byte[] data, byte[] map, List<RecordEntry> records, int partIndex, List<Replacement> replacements)
        {
            // Sorting in place also changes the order of the caller's list.
            replacements.Sort((left, right) => left.Offset.CompareTo(right.Offset));
            byte[] result;
            using (MemoryStream output = new MemoryStream())
            {
                int cursor = 0;
                foreach (Replacement chunk in replacements)
                {
                    output.Write(data, cursor, chunk.Offset - cursor);
                    output.Write(chunk.NewData, 0, chunk.NewData.Length);
                    cursor = chunk.Offset + chunk.OldLength;
                }

                output.Write(data, cursor, data.Length - cursor);
                result = output.ToArray();
            }

            // Only records of this part move; records that point into other parts keep their
            // offsets.
            List<RecordEntry> offs = records.FindAll(o => o.Index == partIndex);
            offs.Sort((left, right) => left.DataOffset.CompareTo(right.DataOffset));
            int chunkIndex = 0;
            int chunkShift = 0;
            foreach (RecordEntry off in offs)
            {
                int oldValue = off.DataOffset;
                // The strict comparison keeps a record that starts exactly at a replaced chunk in
                // place. For example, with chunks at 100 (20 bytes become 30) and 500 (10 bytes
                // become 4), records at 100, 300 and 600 end up at 100, 310 and 604.
                while (chunkIndex < replacements.Count && replacements[chunkIndex].Offset < oldValue)
                {
                    Replacement chunk = replacements[chunkIndex++];
                    chunkShift += chunk.NewData.Length - chunk.OldLength;
                }

                off.DataOffset = oldValue + chunkShift;
                // Writes go to the same map positions that CollectRecords read: the length is at
                // HeaderOffset plus 4 and the data offset at HeaderOffset plus 8.
                WriteInt32(map, off.HeaderOffset + 8, off.DataOffset);
            }

            foreach (Replacement chunk in replacements)
            {
                // The RecordEntry is updated together with the map bytes, so it stays consistent
                // with the map for any later use of the same list.
                chunk.Target.Length = chunk.NewData.Length;
                WriteInt32(map, chunk.Target.HeaderOffset + 4, chunk.NewData.Length);
            }

            return result;
        }

        /// <summary>
        /// For each part, finds the records of two kinds that point into it, runs RestoreRecords on
        /// each record's bytes and splices in the ones that changed. It then shifts the offsets of
        /// every record in that part with the same logic ApplyReplacements uses. The map array is
        /// changed in place and stored back at the end.
        /// </summary>
        private static void DowngradeFrom22(IDictionary<string, byte[]> entries)
        {
            string[] partNames = GetPartNames(entries);
            byte[] map = entries[StringTable.GetString63()];
            List<RecordEntry> offsets = new List<RecordEntry>();
            // Parsing starts at 12 to skip the map header, whose first four bytes, bytes 8 to 10
            // and byte 11 SetHeaderVersion checks and stamps.
            CollectRecords(map, 12, map.Length, offsets);

            // The loop position doubles as the part number, and it is matched against
            // RecordEntry.Index.
            for (int partIndex = 0; partIndex < partNames.Length; partIndex++)
            {
                string name = partNames[partIndex];
                byte[] data;
                // Names read from the list entry are checked in GetPartNames, so only the default
                // names can be missing here, and those are skipped.
                if (!entries.TryGetValue(name, out data))
                {
                    continue;
                }

                List<RecordEntry> refs = offsets.FindAll(o => o.Index == partIndex
                    && (o.Kind == StringTable.GetString164() || o.Kind == StringTable.GetString143()));
                refs.Sort((left, right) => left.DataOffset.CompareTo(right.DataOffset));
                List<Replacement> chunks = new List<Replacement>();
                foreach (RecordEntry r in refs)
                {
                    // A record that points outside its part throws, so no out-of-range copy is
                    // attempted.
                    if (r.DataOffset < 0 || r.Length < 0 || r.DataOffset + r.Length > data.Length)
                    {
                        throw new InvalidDataException(StringTable.GetString67());
                    }

                    byte[] oldChunk = new byte[r.Length];
                    Buffer.BlockCopy(data, r.DataOffset, oldChunk, 0, oldChunk.Length);
                    byte[] newChunk = RestoreRecords(oldChunk);
                    // Records that come back unchanged add no replacement, so their offsets and
                    // the map stay as they are.
                    if (!BytesEqual(oldChunk, newChunk))
                    {
                        chunks.Add(new Replacement
                        {
                            Target = r,
                            Offset = r.DataOffset,
                            OldLength = r.Length,
                            NewData = newChunk
                        });
                    }
                }

                // The chunks are already in ascending offset order because refs was sorted, and
                // the gap copying depends on that order.
                if (chunks.Count != 0)
                {
                    using (MemoryStream output = new MemoryStream())
                    {
                        int oldCursor = 0;
                        foreach (Replacement chunk in chunks)
                        {
                            output.Write(data, oldCursor, chunk.Offset - oldCursor);
                            output.Write(chunk.NewData, 0, chunk.NewData.Length);
                            oldCursor = chunk.Offset + chunk.OldLength;
                        }

                        output.Write(data, oldCursor, data.Length - oldCursor);
                        data = output.ToArray();
                    }

                    List<RecordEntry> outputRefs = offsets.FindAll(o => o.Index == partIndex);
                    outputRefs.Sort((left, right) => left.DataOffset.CompareTo(right.DataOffset));
                    int chunkIndex = 0;
                    int chunkShift = 0;
                    foreach (RecordEntry r in outputRefs)
                    {
                        int oldValue = r.DataOffset;
                        while (chunkIndex < chunks.Count && chunks[chunkIndex].Offset < oldValue)
                        {
                            Replacement chunk = chunks[chunkIndex++];
                            chunkShift += chunk.NewData.Length - chunk.OldLength;
                        }
                        r.DataOffset = oldValue + chunkShift;
                        WriteInt32(map, r.HeaderOffset + 8, r.DataOffset);
                    }
                    foreach (Replacement chunk in chunks)
                    {
                        chunk.Target.Length = chunk.NewData.Length;
                        WriteInt32(map, chunk.Target.HeaderOffset + 4, chunk.NewData.Length);
                    }
                }

                // The part is stored back even when nothing changed.
                entries[name] = data;
            }

            entries[StringTable.GetString63()] = map;
        }

        /// <summary>
        /// Same flow as DowngradeFrom22 with a different pair of record kinds. Records of kind
        /// GetString69 get PatchRecordHeader, and records of kind GetString143 get
        /// RewriteRecordTypes. Parts and map are then corrected by ApplyReplacements.
        /// </summary>
        private static void DowngradeFrom21(IDictionary<string, byte[]> entries)
        {
            string[] partNames = GetPartNames(entries);
            byte[] map = entries[StringTable.GetString63()];
            List<RecordEntry> offsets = new List<RecordEntry>();
            CollectRecords(map, 12, map.Length, offsets);

            for (int partIndex = 0; partIndex < partNames.Length; partIndex++)
            {
                string name = partNames[partIndex];
                byte[] data;
                if (!entries.TryGetValue(name, out data))
                {
                    continue;
                }

                List<RecordEntry> refs = offsets.FindAll(o => o.Index == partIndex
                    && (o.Kind == StringTable.GetString143() || o.Kind == StringTable.GetString69()));
                refs.Sort((left, right) => left.DataOffset.CompareTo(right.DataOffset));
                List<Replacement> chunks = new List<Replacement>();
                foreach (RecordEntry r in refs)
                {
                    if (r.DataOffset < 0 || r.Length < 0 || r.DataOffset + r.Length > data.Length)
                    {
                        throw new InvalidDataException(StringTable.GetString68());
                    }

                    byte[] oldChunk = new byte[r.Length];
                    Buffer.BlockCopy(data, r.DataOffset, oldChunk, 0, oldChunk.Length);
                    byte[] newChunk = r.Kind == StringTable.GetString69() ? PatchRecordHeader(oldChunk) : RewriteRecordTypes(oldChunk);
                    if (!BytesEqual(oldChunk, newChunk))
                    {
                        chunks.Add(new Replacement
                        {
                            Target = r,
                            Offset = r.DataOffset,
                            OldLength = r.Length,
                            NewData = newChunk
                        });
                    }
                }

                if (chunks.Count != 0)
                {
                    data = ApplyReplacements(data, map, offsets, partIndex, chunks);
                }

                entries[name] = data;
            }

            entries[StringTable.GetString63()] = map;
        }

        /// <summary>
        /// Returns the same array when it is shorter than 32 bytes or when bytes 24, 25 and 28 do
        /// not hold the expected values. A match returns a copy with those three bytes changed. The
        /// length never changes, so offsets do not shift, but the record still counts as replaced.
        /// </summary>
        private static byte[] PatchRecordHeader(byte[] data)
        {
            if (data == null || data.Length < 32)
            {
                return data;
            }

            if (data[24] != 204 || data[25] != 6 || data[28] != 56)
            {
                return data;
            }

            byte[] output = (byte[])data.Clone();
            output[24] = 20;
            output[25] = 5;
            output[28] = 0;
            return output;
        }

        /// <summary>
        /// Applies only to records of at least 40 bytes with 13 at byte 20, and returns the input
        /// untouched otherwise or when it holds no JSON block. Each block is re-encoded from UTF-8
        /// to UTF-16 (Encoding.Unicode) and its 4-byte prefix gets the character count. Byte 20
        /// then becomes 12. For example, a 7-byte ASCII block grows to 14 bytes, and every later
        /// block moves 7 bytes further on.
        /// </summary>
        internal static byte[] RewriteRecordTypes(byte[] data)
        {
            if (data == null || data.Length < 40 || data[20] != 13)
            {
                return data;
            }

            List<JsonBlock> blocks = FindJsonBlocks(data);
            if (blocks.Count == 0)
            {
                return data;
            }

            byte[] output = data;
            List<int> starts = new List<int>();
            List<int> ends = new List<int>();
            int shift = 0;
            foreach (JsonBlock block in blocks)
            {
                // FindJsonBlocks reported offsets in the original array. Adding the growth so far
                // maps them into the array as it has been rebuilt up to this block.
                int start = block.Start + shift;
                int end = block.End + shift;
                string text = Encoding.UTF8.GetString(output, start, end - start);
                byte[] wide = Encoding.Unicode.GetBytes(text);
                output = Splice(output, start, end, wide);
                // The prefix holds text.Length, the count of UTF-16 characters rather than bytes,
                // so 7 characters give 7 even though 14 bytes were written.
                WriteInt32(output, start - 4, text.Length);
                starts.Add(start);
                ends.Add(start + wide.Length);
                shift += wide.Length - (end - start);
            }

            output[20] = 12;
            JsonBlock first = blocks[0];
            // Applies only when the first block started at original offset 129 and holds exactly
            // one key, GetString70. The 4 bytes just after the first rebuilt block are set to 2,
            // and when there are at least four blocks, the byte 9 positions before the fourth
            // block's start is set to 3.
            if (first.Start == 129 && first.Values != null && first.Values.Count == 1 && first.Values.ContainsKey(StringTable.GetString70()))
            {
                WriteInt32(output, ends[0] + 4, 2);
                if (starts.Count >= 4)
                {
                    output[starts[3] - 9] = 3;
                }
            }

            return output;
        }

        /// <summary>
        /// Records of 176 to 299 bytes with the integer 2200 at offset 48 go to ShrinkRecord.
        /// Otherwise every JSON block has the RemovedKeys properties stripped and is adjusted by
        /// AdjustJsonBlock. The blocks are spliced in and their length prefixes rewritten, and then
        /// either the type byte and trailing zeros or the header offsets and trailing marker are
        /// updated. Without any JSON block the input comes back unchanged.
        /// </summary>
        internal static byte[] RestoreRecords(byte[] data)
        {
            byte[] source = data;
            if (source.Length < 300 && source.Length > 175 && BitConverter.ToInt32(source, 48) == 2200)
            {
                return ShrinkRecord(source);
            }

            List<JsonBlock> blocks = FindJsonBlocks(source);
            if (blocks.Count == 0)
            {
                return source;
            }

            List<Patch> patches = new List<Patch>();
            foreach (JsonBlock block in blocks)
            {
                byte[] json = new byte[block.End - block.Start];
                Buffer.BlockCopy(source, block.Start, json, 0, json.Length);
                foreach (string key in RemovedKeys)
                {
                    json = RemoveJsonProperty(json, key);
                }

                // block.Values was parsed before the removals above, so AdjustJsonBlock still sees
                // keys that are no longer in the bytes.
                json = AdjustJsonBlock(json, block.Values, block.HasNewline);
                patches.Add(new Patch
                {
                    Offset = block.Start,
                    EndOffset = block.End,
                    Data = json
                });
            }

            byte[] output = source;
            // Splicing from the last block to the first means each splice only moves bytes after
            // it, so the original offsets of the earlier blocks stay valid.
            for (int index = patches.Count - 1; index >= 0; index--)
            {
                Patch patch = patches[index];
                output = Splice(output, patch.Offset, patch.EndOffset, patch.Data);
            }

            // Each block's 4-byte prefix sits just before it and holds the new UTF-8 byte length.
            // MapOffset moves the block's original start to its new position, for example 200
            // becomes 190 when an earlier 50-byte block shrank to 40.
            foreach (Patch patch in patches)
            {
                int mapped = MapOffset(patch.Offset, patches);
                WriteInt32(output, mapped - 4, patch.Data.Length);
            }

            int firstOffset = patches[0].Offset;
            // This tests the original byte. When it is 14, the record is marked 13 and four
            // trailing zero bytes, if present, are cut.
            if (source.Length > 20 && source[20] == 14)
            {
                output[20] = 13;
                if (output.Length >= 4
                    && output[output.Length - 1] == 0
                    && output[output.Length - 2] == 0
                    && output[output.Length - 3] == 0
                    && output[output.Length - 4] == 0)
                {
                    Array.Resize(ref output, output.Length - 4);
                }
            }
            else
            {
                // Every 4-byte-aligned integer in the header before the first block that is not a
                // length prefix and lies between firstOffset and the source length is treated as
                // an offset and remapped. For example, a stored 200 becomes 190 after a block
                // before it shrank by 10 bytes.
                HashSet<int> lengthSlots = new HashSet<int>();
                foreach (Patch patch in patches)
                {
                    lengthSlots.Add(patch.Offset - 4);
                }

                for (int position = 0; position + 4 <= firstOffset; position += 4)
                {
                    if (lengthSlots.Contains(position))
                    {
                        continue;
                    }

                    int value = BitConverter.ToInt32(source, position);
                    if (value >= firstOffset && value <= source.Length)
                    {
                        WriteInt32(output, position, MapOffset(value, patches));
                    }
                }

                // A final-section integer of 1 eight bytes from the end is raised to 2; other
                // values are left alone.
                if (output.Length >= 8 && BitConverter.ToInt32(output, output.Length - 8) == 1)
                {
                    WriteInt32(output, output.Length - 8, 2);
                }
            }

            return output;
        }

        /// <summary>
        /// Removes bytes 171 to 174 first and then bytes 77 to 80, so the later cut does not move
        /// the earlier range. The result is 8 bytes shorter and has 1300 at offset 48. The integers
        /// at 0, 24, 28 and 32 are read from the original: values of 175 and above drop by 8 and
        /// values from 81 to 174 drop by 4, so 200 becomes 192, 100 becomes 96 and 50 stays 50.
        /// </summary>
        private static byte[] ShrinkRecord(byte[] data)
        {
            byte[] output = Splice(data, 171, 175, new byte[0]);
            output = Splice(output, 77, 81, new byte[0]);
            WriteInt32(output, 48, 1300);
            foreach (int position in new[] { 0, 24, 28, 32 })
            {
                int value = BitConverter.ToInt32(data, position);
                int adjusted = value >= 175 ? value - 8 : value >= 81 ? value - 4 : value;
                WriteInt32(output, position, adjusted);
            }

            return output;
        }

        /// <summary>
        /// Tries every opening-brace byte as a start and counts depth while skipping braces inside
        /// quoted text, with backslash escapes. At depth zero it hands the span to
        /// JavaScriptSerializer. A span that parses to an object becomes a block with an exclusive
        /// End, and scanning resumes after it. A failed parse just moves on to the next start, so
        /// an inner object can still be found when its outer span does not parse, and a brace that
        /// is never closed yields nothing.
        /// </summary>
        private static List<JsonBlock> FindJsonBlocks(byte[] data)
        {
            List<JsonBlock> blocks = new List<JsonBlock>();
            int resumeAt = -1;
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            for (int start = 0; start < data.Length; start++)
            {
                // Starts inside an accepted block are skipped, so nested objects are not reported
                // twice.
                if (data[start] != 123 || start < resumeAt)
                {
                    continue;
                }

                int depth = 0;
                bool inString = false;
                bool escaped = false;
                for (int position = start; position < data.Length; position++)
                {
                    byte value = data[position];
                    if (inString)
                    {
                        if (escaped)
                        {
                            escaped = false;
                        }
                        else if (value == 92)
                        {
                            escaped = true;
                        }
                        else if (value == 34)
                        {
                            inString = false;
                        }
                    }
                    else if (value == 34)
                    {
                        inString = true;
                    }
                    else if (value == 123)
                    {
                        depth++;
                    }
                    else if (value == 125)
                    {
                        depth--;
                        if (depth == 0)
                        {
                            try
                            {
                                string text = Encoding.UTF8.GetString(data, start, position + 1 - start);
                                // Parse errors are swallowed by the empty catch; only a result
                                // that is a dictionary counts as a block.
                                IDictionary<string, object> values = serializer.DeserializeObject(text) as IDictionary<string, object>;
                                if (values != null)
                                {
                                    blocks.Add(new JsonBlock
                                    {
                                        Start = start,
                                        End = position + 1,
                                        Values = values,
                                        HasNewline = text.IndexOf('\n') >= 0
                                    });
                                    resumeAt = position + 1;
                                }
                            }
                            catch
                            {
                            }
                            break;
                        }
                    }
                }
            }

            return blocks;
        }

        /// <summary>
        /// Removes every property whose key, wrapped on both sides by the GetString72 text, is
        /// followed by optional whitespace and a colon. Occurrences without a colon are skipped.
        /// When a comma follows the value, the text from the key through that comma goes; if the
        /// key starts its own line, the indent and the trailing newline go too, so the whole line
        /// vanishes. When the property is last, the comma before it goes together with the
        /// property.
        /// </summary>
        private static byte[] RemoveJsonProperty(byte[] json, string key)
        {
            byte[] pattern = Encoding.UTF8.GetBytes(StringTable.GetString72() + key + StringTable.GetString72());
            byte[] output = json;
            int searchFrom = 0;
            while (true)
            {
                int keyStart = IndexOf(output, pattern, searchFrom);
                if (keyStart < 0)
                {
                    return output;
                }

                int colon = keyStart + pattern.Length;
                while (colon < output.Length && IsWhitespace(output[colon]))
                {
                    colon++;
                }

                if (colon >= output.Length || output[colon] != 58)
                {
                    searchFrom = keyStart + pattern.Length;
                    continue;
                }

                int valueEnd = SkipJsonValue(output, colon + 1);
                // The line starts after the last newline before the key, or at 0 when there is
                // none; LastIndexOfByte returns -1 in that case.
                int lineStart = LastIndexOfByte(output, 10, keyStart - 1) + 1;
                bool ownLine = true;
                for (int position = lineStart; position < keyStart; position++)
                {
                    if (!IsWhitespace(output[position]))
                    {
                        ownLine = false;
                        break;
                    }
                }

                int after = valueEnd;
                // Spaces, tabs and carriage returns are skipped, but not line feeds, so only a
                // comma on the value's own line counts as trailing.
                while (after < output.Length && (output[after] == 32 || output[after] == 9 || output[after] == 13))
                {
                    after++;
                }

                int removeStart;
                int removeEnd;
                if (after < output.Length && output[after] == 44)
                {
                    after++;
                    if (ownLine && after < output.Length && output[after] == 10)
                    {
                        after++;
                    }

                    removeStart = ownLine ? lineStart : keyStart;
                    removeEnd = after;
                }
                else
                {
                    int before = keyStart - 1;
                    while (before >= 0 && IsWhitespace(output[before]))
                    {
                        before--;
                    }

                    // Walks back over whitespace to a preceding comma, so removing the final
                    // property does not leave a dangling comma behind.
                    removeStart = before >= 0 && output[before] == 44 ? before : keyStart;
                    removeEnd = valueEnd;
                }

                output = Splice(output, removeStart, removeEnd, new byte[0]);
                // The search resumes just before the cut, so a matching property that now sits
                // right after it is still found. Math.Max keeps the index from going below 0.
                searchFrom = Math.Max(0, removeStart - 1);
            }
        }

        /// <summary>
        /// Acts only on multi-line blocks whose parsed values contain a GetString73 object. If that
        /// object has both GetString74 and GetString75, the GetString75 value is recomputed and up
        /// to four values are copied into the object after the GetString80 anchor. If GetString75
        /// is absent, the GetString87 text is inserted before the marker line. All tests read the
        /// values parsed before RemoveJsonProperty ran.
        /// </summary>
        private static byte[] AdjustJsonBlock(byte[] json, IDictionary<string, object> values, bool hasNewline)
        {
            if (!hasNewline || values == null)
            {
                return json;
            }

            object settingsValue;
            IDictionary<string, object> settings = values.TryGetValue(StringTable.GetString73(), out settingsValue)
                ? settingsValue as IDictionary<string, object>
                : null;
            if (settings == null)
            {
                return json;
            }

            object firstValue;
            object positionText;
            if (settings.TryGetValue(StringTable.GetString74(), out firstValue) && settings.TryGetValue(StringTable.GetString75(), out positionText))
            {
                // Returns 0 when the child object or its GetString77 value is missing or is not a
                // numeric string.
                int size = GetInt(GetChild(settings, StringTable.GetString76()), StringTable.GetString77());
                int position;
                // Only a string value can parse; anything else gives null from the as cast and
                // leaves the value unchanged.
                if (int.TryParse(positionText as string, out position))
                {
                    // The position moves back by half the size, rounded up: position 100 with size
                    // 7 or 8 gives 96, and size 0 leaves 100.
                    int adjusted = position - (size + 1) / 2;
                    json = ReplaceJsonValue(json, StringTable.GetString75(), adjusted.ToString());
                }

                IDictionary<string, object> parent = GetChild(values, StringTable.GetString71());
                // Values come from the GetString78 child of the GetString71 object, or from its
                // GetString79 child when the first is absent.
                IDictionary<string, object> sourceValues = GetChild(parent, StringTable.GetString78()) ?? GetChild(parent, StringTable.GetString79());
                int anchor = IndexOf(json, Encoding.UTF8.GetBytes(StringTable.GetString80()), 0);
                if (anchor >= 0 && sourceValues != null)
                {
                    int objectStart = IndexOfByte(json, 123, anchor);
                    int objectEnd = SkipJsonValue(json, objectStart);
                    byte[] section = Slice(json, objectStart, objectEnd);
                    foreach (string key in new[] { StringTable.GetString81(), StringTable.GetString82(), StringTable.GetString83(), StringTable.GetString84() })
                    {
                        object value;
                        if (sourceValues.TryGetValue(key, out value))
                        {
                            // Keys missing from the source are left as they are; values that are
                            // not strings are written as the GetString85 text.
                            section = ReplaceJsonValue(section, key, value as string ?? StringTable.GetString85());
                        }
                    }

                    // The edited copy of the object replaces its original byte range, so the rest
                    // of the block is untouched.
                    json = Splice(json, objectStart, objectEnd, section);
                }
            }
            else if (!settings.ContainsKey(StringTable.GetString75()))
            {
                byte[] marker = Encoding.UTF8.GetBytes(StringTable.GetString86());
                int markerOffset = IndexOf(json, marker, 0);
                if (markerOffset >= 0)
                {
                    // The marker line's own indent is copied ahead of the inserted text, so the
                    // new text lines up with the marker. The insertion goes at the start of the
                    // line, before the marker.
                    int lineStart = LastIndexOfByte(json, 10, markerOffset - 1) + 1;
                    byte[] indent = Slice(json, lineStart, markerOffset);
                    byte[] insertion = Encoding.UTF8.GetBytes(StringTable.GetString87());
                    byte[] combined = new byte[indent.Length + insertion.Length];
                    Buffer.BlockCopy(indent, 0, combined, 0, indent.Length);
                    Buffer.BlockCopy(insertion, 0, combined, indent.Length, insertion.Length);
                    json = Splice(json, lineStart, lineStart, combined);
                }
            }

            return json;
        }

        /// <summary>
        /// Returns null for a null dictionary, a missing key or a value that is not an object. This
        /// lets chained lookups such as GetChild(GetChild(values, a), b) run without null checks.
        /// </summary>
        internal static IDictionary<string, object> GetChild(IDictionary<string, object> values, string key)
        {
            if (values == null)
            {
                return null;
            }

            object value;
            if (!values.TryGetValue(key, out value))
            {
                return null;
            }

            return value as IDictionary<string, object>;
        }

        /// <summary>
        /// Returns 0 for a null dictionary, a missing key, a value that is not a string or text
        /// that is not an integer. Callers cannot tell a stored 0 from a missing value.
        /// </summary>
        internal static int GetInt(IDictionary<string, object> values, string key)
        {
            if (values == null)
            {
                return 0;
            }

            object value;
            int result;
            if (!values.TryGetValue(key, out value) || !int.TryParse(value as string, out result))
            {
                return 0;
            }

            return result;
        }

        /// <summary>
        /// The pattern wraps the escaped key in GetString88 and GetString89 and must define two
        /// groups around the value; every match keeps those groups and puts the new text between
        /// them. The value is inserted as given, without quoting. A one-second timeout raises
        /// RegexMatchTimeoutException instead of hanging. The result is re-encoded as UTF-8 without
        /// a byte order mark.
        /// </summary>
        private static byte[] ReplaceJsonValue(byte[] json, string key, string value)
        {
            string text = Encoding.UTF8.GetString(json);
            string pattern = StringTable.GetString88() + Regex.Escape(key) + StringTable.GetString89();
            text = Regex.Replace(
                text,
                pattern,
                match => match.Groups[1].Value + value + match.Groups[2].Value,
                RegexOptions.None,
                TimeSpan.FromSeconds(1));
            return new UTF8Encoding(false).GetBytes(text);
        }

        /// <summary>
        /// Skips leading whitespace and returns the index just past the value. Strings go to
        /// SkipJsonString. Objects and arrays are closed by depth counting on their own bracket
        /// kind while quoted text is skipped, so [1,[2]] read from 0 returns 7. Scalars run up to
        /// the next comma, closing brace or closing bracket, trailing spaces included. Input that
        /// ends early or is unclosed throws InvalidDataException.
        /// </summary>
        private static int SkipJsonValue(byte[] data, int position)
        {
            while (position < data.Length && IsWhitespace(data[position]))
            {
                position++;
            }

            if (position >= data.Length)
            {
                throw new InvalidDataException(StringTable.GetString90());
            }

            if (data[position] == 34)
            {
                return SkipJsonString(data, position);
            }

            if (data[position] == 123 || data[position] == 91)
            {
                byte open = data[position];
                byte close = open == 123 ? (byte)125 : (byte)93;
                int depth = 0;
                while (position < data.Length)
                {
                    byte value = data[position];
                    if (value == 34)
                    {
                        position = SkipJsonString(data, position);
                    }
                    else
                    {
                        if (value == open)
                        {
                            depth++;
                        }
                        else if (value == close)
                        {
                            depth--;
                            if (depth == 0)
                            {
                                return position + 1;
                            }
                        }

                        position++;
                    }
                }

                throw new InvalidDataException(StringTable.GetString91());
            }

            while (position < data.Length && data[position] != 44 && data[position] != 125 && data[position] != 93)
            {
                position++;
            }

            return position;
        }

        /// <summary>
        /// Expects position at the opening quote and returns the index after the closing quote. A
        /// backslash makes the next byte count as plain text, and a string with no closing quote
        /// throws.
        /// </summary>
        private static int SkipJsonString(byte[] data, int position)
        {
            position++;
            bool escaped = false;
            while (position < data.Length)
            {
                byte value = data[position++];
                if (escaped)
                {
                    escaped = false;
                }
                else if (value == 92)
                {
                    escaped = true;
                }
                else if (value == 34)
                {
                    return position;
                }
            }

            throw new InvalidDataException(StringTable.GetString92());
        }

        /// <summary>
        /// Handles only the first record of kind GetString182 and does nothing when there is none.
        /// The record must lie inside its part, be at least 882 bytes long and start with the
        /// expected bytes, or the method throws. It is replaced by BuildCompactHeader's output, the
        /// map entry for it gets the new length, and later records in the same part get their data
        /// offsets moved by the growth. Unlike the other steps, only the map bytes change here, not
        /// the RecordEntry objects.
        /// </summary>
        private static void DowngradeFrom17(IDictionary<string, byte[]> entries)
        {
            byte[] map = entries[StringTable.GetString63()];
            string[] partNames = GetPartNames(entries);
            List<RecordEntry> offsets = new List<RecordEntry>();
            CollectRecords(map, 12, map.Length, offsets);

            RecordEntry record = offsets.Find(o => o.Kind == StringTable.GetString182());
            if (record == null)
            {
                return;
            }

            // An Index outside the part list leaves partData null, which the next check turns into
            // InvalidDataException.
            byte[] partData =
                record == null
                ? null
                : record.Index >= 0 && record.Index < partNames.Length
                    ? entries[partNames[record.Index]]
                    : null;
            if (record.DataOffset < 0 || record.Length < 882 || partData == null || record.DataOffset + record.Length > partData.Length)
            {
                throw new InvalidDataException(StringTable.GetString93());
            }

            byte[] oldModel = new byte[record.Length];
            Buffer.BlockCopy(partData, record.DataOffset, oldModel, 0, oldModel.Length);
            if (oldModel[0] != 52 || oldModel[1] != 8 || oldModel[4] != 0 || oldModel[5] != 31)
            {
                throw new InvalidDataException(StringTable.GetString94());
            }
            byte[] newModel = BuildCompactHeader(oldModel);
            // BuildCompactHeader writes 890 fixed-position bytes for the first 882, plus the tail,
            // so delta is always 8 plus the length of CompactHeaderTail.
            int delta = newModel.Length - oldModel.Length;
            using (MemoryStream output = new MemoryStream())
            {
                output.Write(partData, 0, record.DataOffset);
                output.Write(newModel, 0, newModel.Length);
                output.Write(partData, record.DataOffset + record.Length, partData.Length - record.DataOffset - record.Length);
                entries[partNames[record.Index]] = output.ToArray();
            }

            foreach (RecordEntry r in offsets)
            {
                if (r.Index != record.Index)
                {
                    continue;
                }

                // Only the record with exactly this offset and length gets the new length. Records
                // that start before it keep their offsets, and those after it move by delta.
                if (r.DataOffset == record.DataOffset && r.Length == record.Length)
                {
                    WriteInt32(map, r.HeaderOffset + 4, newModel.Length);
                }
                else if (r.DataOffset > record.DataOffset)
                {
                    WriteInt32(map, r.HeaderOffset + 8, r.DataOffset + delta);
                }
            }

            entries[StringTable.GetString63()] = map;
        }

        /// <summary>
        /// Builds the output from parts of the input: two fixed bytes, input bytes 2 and 3, two
        /// more fixed bytes, input bytes 6 to 868, an 8-byte constant, input bytes 869 to 881,
        /// CompactHeaderTail and then everything from 882 on. The output is 8 bytes plus the tail
        /// longer than the input. Input that is shorter than 882 bytes or has the wrong leading
        /// bytes throws.
        /// </summary>
        internal static byte[] BuildCompactHeader(byte[] data)
        {
            if (data == null || data.Length < 882 || data[0] != 52 || data[1] != 8 || data[4] != 0 || data[5] != 31)
            {
                throw new InvalidDataException(StringTable.GetString94());
            }

            using (MemoryStream output = new MemoryStream())
            {
                output.WriteByte(20);
                output.WriteByte(5);
                output.Write(data, 2, 2);
                output.WriteByte(123);
                output.WriteByte(32);
                output.Write(data, 6, 863);
                output.Write(new byte[] { 0xE8, 0x03, 0, 0, 0xE8, 0x03, 0, 0 }, 0, 8);
                output.Write(data, 869, 13);
                output.Write(CompactHeaderTail, 0, CompactHeaderTail.Length);
                output.Write(data, 882, data.Length - 882);
                return output.ToArray();
            }
        }

        /// <summary>
        /// Without a list entry, three default names are returned. Otherwise each non-empty line is
        /// trimmed, given the GetString98 prefix and must name an existing entry, or
        /// InvalidDataException is thrown. The line order sets the part number that
        /// RecordEntry.Index refers to.
        /// </summary>
        private static string[] GetPartNames(IDictionary<string, byte[]> entries)
        {
            byte[] listData;
            if (!entries.TryGetValue(StringTable.GetString64(), out listData))
            {
                return new[] { StringTable.GetString95(), StringTable.GetString96(), StringTable.GetString97() };
            }

            string[] lines = Encoding.UTF8.GetString(listData)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            string[] names = new string[lines.Length];
            for (int index = 0; index < lines.Length; index++)
            {
                string name = StringTable.GetString98() + lines[index].Trim();
                if (!entries.ContainsKey(name))
                {
                    throw new InvalidDataException(StringTable.GetString99() + name);
                }
                names[index] = name;
            }

            return names;
        }

        /// <summary>
        /// Walks a chunk list in which each chunk has a 4-byte ASCII kind, a 4-byte size and then
        /// its payload. The two container kinds are searched recursively after a 4-byte payload
        /// prefix. A 16-byte payload whose first integer is not -1 becomes a record: the part
        /// number at +0, the length at +4 and the data offset at +8. A chunk that runs past the end
        /// throws.
        /// </summary>
        private static void CollectRecords(byte[] data, int start, int end, IList<RecordEntry> records)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                string kind = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int dataOffset = offset + 8;
                // checked turns a huge size into an OverflowException instead of a wrapped offset
                // that could pass the bounds test.
                int next = checked(dataOffset + size);
                if (size < 0 || next > end)
                {
                    throw new InvalidDataException(StringTable.GetString100());
                }

                if ((kind == StringTable.GetString101() || kind == StringTable.GetString102()) && size >= 4)
                {
                    CollectRecords(data, dataOffset + 4, next, records);
                }
                else if (size == 16)
                {
                    int bank = BitConverter.ToInt32(data, dataOffset);
                    if (bank != -1)
                    {
                        // HeaderOffset is the payload start, which is why writers add 4 for the
                        // length and 8 for the data offset.
                        records.Add(new RecordEntry
                        {
                            Kind = kind,
                            HeaderOffset = dataOffset,
                            Index = bank,
                            Length = BitConverter.ToInt32(data, dataOffset + 4),
                            DataOffset = BitConverter.ToInt32(data, dataOffset + 8)
                        });
                    }
                }

                // An odd size has a pad byte: a chunk at 12 with size 5 is followed by the next
                // chunk at 26.
                offset = next + (size & 1);
            }
        }

        /// <summary>
        /// Works on a copy. The input must be at least 60 bytes long and have the GetString101 and
        /// GetString103 tags, or it throws. Byte 11 gets the VersionMarkers byte for the target,
        /// and each top-level chunk of the two named kinds with at least 10 bytes gets version
        /// times 100 at chunk offset 16. Both kinds must appear at least once, or the method
        /// throws.
        /// </summary>
        private static byte[] SetHeaderVersion(byte[] data, int version)
        {
            if (data.Length < 60 || Encoding.ASCII.GetString(data, 0, 4) != StringTable.GetString101() || Encoding.ASCII.GetString(data, 8, 3) != StringTable.GetString103())
            {
                throw new InvalidDataException(StringTable.GetString104());
            }

            byte[] output = (byte[])data.Clone();
            // RewritePackage only reaches this for targets 16 to 27, which are exactly the table's
            // keys; any other version would throw KeyNotFoundException.
            output[11] = VersionMarkers[version];
            int offset = 12;
            bool hasVariable = false;
            bool hasModel = false;

            while (offset + 8 <= output.Length)
            {
                string name = Encoding.ASCII.GetString(output, offset, 4);
                int size = BitConverter.ToInt32(output, offset + 4);
                int next = checked(offset + 8 + size);
                if (size < 0 || next > output.Length)
                {
                    throw new InvalidDataException(StringTable.GetString105());
                }

                if ((name == StringTable.GetString106() || name == StringTable.GetString107()) && size >= 10)
                {
                    // Written as a 16-bit value in the machine's byte order, so version 21 stores
                    // 2100. checked throws for versions above 655.
                    byte[] marker = BitConverter.GetBytes(checked((ushort)(version * 100)));
                    output[offset + 16] = marker[0];
                    output[offset + 17] = marker[1];
                    hasVariable |= name == StringTable.GetString106();
                    hasModel |= name == StringTable.GetString107();
                }

                offset = next + (size & 1);
            }

            if (!hasVariable || !hasModel)
            {
                throw new InvalidDataException(StringTable.GetString108());
            }

            return output;
        }

        /// <summary>
        /// Replaces every occurrence of the source version times 100 in the text, so with source 24
        /// and target 18 each 2400 becomes 1800. The result is re-encoded without a byte order
        /// mark.
        /// </summary>
        private static byte[] ReplaceVersionText(byte[] data, int fromVersion, int toVersion)
        {
            string text = Encoding.UTF8.GetString(data);
            text = text.Replace((fromVersion * 100).ToString(), (toVersion * 100).ToString());
            return new UTF8Encoding(false).GetBytes(text);
        }

        /// <summary>
        /// Uses the machine's byte order, matching the BitConverter.ToInt32 reads elsewhere. An
        /// offset closer than 4 bytes to the end throws.
        /// </summary>
        private static void WriteInt32(byte[] data, int offset, int value)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, data, offset, 4);
        }

        /// <summary>
        /// Adds the size change of every patch that ends at or before the given original offset.
        /// With patches [100,150) to 40 bytes and [200,260) to 70 bytes, 200 maps to 190 and 100
        /// stays 100.
        /// </summary>
        private static int MapOffset(int offset, IList<Patch> patches)
        {
            int mapped = offset;
            foreach (Patch patch in patches)
            {
                if (offset >= patch.EndOffset)
                {
                    mapped += patch.Data.Length - (patch.EndOffset - patch.Offset);
                }
            }

            return mapped;
        }

        /// <summary>
        /// Always returns a new array with [start, end) replaced. Equal start and end insert, and
        /// an empty replacement deletes. Splicing 1 byte over [2,5) of a 10-byte array gives 8
        /// bytes.
        /// </summary>
        private static byte[] Splice(byte[] data, int start, int end, byte[] replacement)
        {
            if (start < 0 || end < start || end > data.Length)
            {
                throw new ArgumentOutOfRangeException(StringTable.GetString109());
            }

            byte[] output = new byte[data.Length - (end - start) + replacement.Length];
            Buffer.BlockCopy(data, 0, output, 0, start);
            Buffer.BlockCopy(replacement, 0, output, start, replacement.Length);
            Buffer.BlockCopy(data, end, output, start + replacement.Length, data.Length - end);
            return output;
        }

        /// <summary>
        /// Copies the half-open range [start, end) into a new array.
        /// </summary>
        private static byte[] Slice(byte[] data, int start, int end)
        {
            byte[] output = new byte[end - start];
            Buffer.BlockCopy(data, start, output, 0, output.Length);
            return output;
        }

        private static bool BytesEqual(byte[] left, byte[] right)
        {
            // The reference test lets the unchanged arrays that the record rewriters return
            // compare equal at once.
            if (left == right)
            {
                return true;
            }

            if (left == null || right == null || left.Length != right.Length)
            {
                return false;
            }

            for (int index = 0; index < left.Length; index++)
            {
                if (left[index] != right[index])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsWhitespace(byte value)
        {
            // Treats space, tab, carriage return and line feed as whitespace.
            return value == 32 || value == 9 || value == 13 || value == 10;
        }

        /// <summary>
        /// Plain forward byte search. An empty pattern matches at start, and a negative start is
        /// treated as 0.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern, int start)
        {
            if (pattern.Length == 0)
            {
                return start;
            }

            for (int index = Math.Max(0, start); index + pattern.Length <= data.Length; index++)
            {
                bool matches = true;
                for (int offset = 0; offset < pattern.Length; offset++)
                {
                    if (data[index + offset] != pattern[offset])
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                {
                    return index;
                }
            }

            return -1;
        }

        private static int IndexOfByte(byte[] data, byte value, int start)
        {
            for (int index = Math.Max(0, start); index < data.Length; index++)
            {
                if (data[index] == value)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Searches backward from start, clamped to the last index. A start of -1 returns -1, which
        /// callers turn into line start 0 by adding 1.
        /// </summary>
        private static int LastIndexOfByte(byte[] data, byte value, int start)
        {
            for (int index = Math.Min(start, data.Length - 1); index >= 0; index--)
            {
                if (data[index] == value)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// The byte SetHeaderVersion writes at map header byte 11, keyed by target versions 16 to
        /// 27.
        /// </summary>
        private static readonly IDictionary<int, byte> VersionMarkers = new Dictionary<int, byte>
        {
            { 16, 0x47 }, { 17, 0x48 }, { 18, 0x4A }, { 19, 0x4B }, { 20, 0x4C },
            { 21, 0x4D }, { 22, 0x4E }, { 23, 0x4F }, { 24, 0x50 }, { 25, 0x52 },
            { 26, 0x54 }, { 27, 0x55 }
        };
        /// <summary>
        /// Decoded once when the class is first used. Its length is part of the growth that
        /// BuildCompactHeader causes.
        /// </summary>
        private static readonly byte[] CompactHeaderTail = Convert.FromBase64String(StringTable.GetString110());
        /// <summary>
        /// Property names RestoreRecords strips from every JSON block. GetString74 is among them,
        /// which is why AdjustJsonBlock tests for it in the values parsed before removal.
        /// </summary>
        private static readonly string[] RemovedKeys =
        {
            StringTable.GetString111(), StringTable.GetString74(), StringTable.GetString112(), StringTable.GetString113(),
            StringTable.GetString114(), StringTable.GetString115(), StringTable.GetString116()
        };

        /// <summary>
        /// A map record pointing at a byte range inside one part; its fields can change so that
        /// offset corrections stay in step with the map.
        /// </summary>
        private sealed class RecordEntry
        {
            /// <summary>
            /// Position of the record's 16-byte payload inside the map array.
            /// </summary>
            public int HeaderOffset;
            /// <summary>
            /// Part number, which is the position in the GetPartNames list; payloads holding -1
            /// here are never collected.
            /// </summary>
            public int Index;
            public int Length;
            public int DataOffset;
            public string Kind;
        }

        /// <summary>
        /// A JSON object found in a record, where Start is inclusive and End exclusive in the
        /// scanned array.
        /// </summary>
        private sealed class JsonBlock
        {
            public int Start;
            public int End;
            public IDictionary<string, object> Values;
            public bool HasNewline;
        }

        /// <summary>
        /// A planned replacement of the original range [Offset, EndOffset) with Data, used by
        /// RestoreRecords and MapOffset.
        /// </summary>
        private sealed class Patch
        {
            public int Offset;
            public int EndOffset;
            public byte[] Data;
        }

        /// <summary>
        /// A changed record range inside a part: Offset and OldLength describe the old bytes, and
        /// Target is the record whose length and later offsets must be updated.
        /// </summary>
        private sealed class Replacement
        {
            public RecordEntry Target;
            public int Offset;
            public int OldLength;
            public byte[] NewData;
        }
    }
}
