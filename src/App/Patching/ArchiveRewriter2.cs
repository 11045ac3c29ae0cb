namespace App.Patching
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Text;
    using Resources;

    internal static partial class ArchiveRewriter2
    {
        [ThreadStatic]
        private static int FormatVersion;

        [ThreadStatic]
        private static int SourceVersion;

        [ThreadStatic]
        private static bool UseCompression;

        [ThreadStatic]
        private static bool NeedsTempCopy;

        [ThreadStatic]
        private static bool ReplaceCache;

        [ThreadStatic]
        private static bool HasLegacyIndex;

        [ThreadStatic]
        private static byte[] CachedBlob;

        [ThreadStatic]
        private static bool HasHeader;

        [ThreadStatic]
        private static List<uint> ResolvedIds;

        [ThreadStatic]
        private static int ItemCount;

        [ThreadStatic]
        private static List<ItemSummary> Tables;

        [ThreadStatic]
        private static int TableCount;

        [ThreadStatic]
        private static bool NeedsRebuild;

        [ThreadStatic]
        private static List<uint> PendingIds;

        [ThreadStatic]
        private static int PendingIndex;

        [ThreadStatic]
        private static List<ReferenceEntry> PendingRefs;

        [ThreadStatic]
        private static Dictionary<uint, uint> idRemap;

        [ThreadStatic]
        private static Dictionary<string, ushort> NameToOrdinal;

        [ThreadStatic]
        private static Dictionary<uint, byte[]> ChunkData;

        [ThreadStatic]
        private static Dictionary<string, uint> NameToId;

        [ThreadStatic]
        private static Dictionary<string, uint> TypeNameToId;

        [ThreadStatic]
        private static Dictionary<uint, string> IdToName;

        [ThreadStatic]
        private static uint MainId;

        [ThreadStatic]
        private static Dictionary<uint, uint> IdAlias;

        [ThreadStatic]
        private static Dictionary<string, uint> OrdinalNames;

        [ThreadStatic]
        private static uint DefaultId;

        [ThreadStatic]
        private static Dictionary<uint, uint> SourceIdRemap;

        [ThreadStatic]
        private static Dictionary<string, ushort> SourceNameOrdinals;

        [ThreadStatic]
        private static Dictionary<uint, byte[]> SourceChunks;

        /// <summary>
        /// 按源文件自身的版本重写归档文件。
        /// </summary>
        /// <param name="sourcePath">输入归档文件路径。</param>
        /// <param name="targetPath">输出归档文件路径。</param>
        public static void Rewrite(string sourcePath, string targetPath)
        {
            RewriteWithVersion(sourcePath, targetPath, Upgrader.ReadPackageVersion(sourcePath));
        }

        /// <summary>
        /// 应用来自外部的 Id 映射和名称映射。
        /// </summary>
        internal static void SetRemaps(IDictionary<uint, uint> idRemaps, IDictionary<string, ushort> nameOrdinals)
        {
            SetRemapsWithChunks(idRemaps, nameOrdinals, null);
        }

        /// <summary>
        /// 应用外部映射和原始数据块字节。
        /// </summary>
        internal static void SetRemapsWithChunks(
            IDictionary<uint, uint> idRemaps,
            IDictionary<string, ushort> nameOrdinals,
            IDictionary<uint, byte[]> chunks)
        {
            // 复制输入数据，而不修改调用方的快照。
            SourceIdRemap = idRemaps == null ? null : new Dictionary<uint, uint>(idRemaps);

            SourceNameOrdinals = nameOrdinals == null
                ? null
                : new Dictionary<string, ushort>(nameOrdinals,
                    StringComparer.OrdinalIgnoreCase);

            SourceChunks = BuildPackage(chunks);
        }

        internal static void RewriteWithVersion(string sourcePath, string targetPath, int version)
        {
            RewriteCore(sourcePath, targetPath, version, false);
        }

        internal static void RewriteCompressed(string sourcePath, string targetPath, int version)
        {
            RewriteCore(sourcePath, targetPath, version, true);
        }

        /// <summary>
        /// Every pass works on the thread-static fields below. This method saves them on entry and
        /// restores them in the outer finally, so the nested call at the temporary-copy step cannot
        /// leave its state in the outer pass. Calls on other threads never share that state.
        /// </summary>
        private static void RewriteCore(string sourcePath, string targetPath, int version, bool compressed)
        {
            // 保存当前线程的上下文，结束后恢复，以便支持嵌套调用。
            int savedFormatVersion = FormatVersion;
            int savedSourceVersion = SourceVersion;
            bool savedUseCompression = UseCompression;
            bool savedNeedsTempCopy = NeedsTempCopy;
            bool savedReplaceCache = ReplaceCache;
            bool savedHasLegacyIndex = HasLegacyIndex;
            byte[] savedBuffer = CachedBlob;
            bool savedHasHeader = HasHeader;
            List<uint> savedResolvedIds = ResolvedIds;
            int savedItemCount = ItemCount;
            List<ItemSummary> savedTables = Tables;
            int savedTableCount = TableCount;
            bool savedNeedsRebuild = NeedsRebuild;
            List<uint> savedPendingIds = PendingIds;
            int savedPendingIndex = PendingIndex;
            List<ReferenceEntry> savedPendingRefs = PendingRefs;
            Dictionary<uint, uint> savedIdRemap = idRemap;
            Dictionary<string, ushort> savedNameToOrdinal = NameToOrdinal;
            Dictionary<uint, byte[]> savedChunkData = ChunkData;
            Dictionary<string, uint> savedNameToId = NameToId;
            Dictionary<string, uint> savedTypeNameToId = TypeNameToId;
            Dictionary<uint, string> savedIdToName = IdToName;
            uint savedMainId = MainId;
            Dictionary<uint, uint> savedIdAlias = IdAlias;
            Dictionary<string, uint> savedOrdinalNames = OrdinalNames;
            uint savedDefaultId = DefaultId;

            FormatVersion = version;
            SourceVersion = Upgrader.ReadPackageVersion(sourcePath);
            UseCompression = compressed;
            NeedsTempCopy = false;
            ReplaceCache = false;
            HasLegacyIndex = false;
            CachedBlob = null;
            HasHeader = false;
            ResolvedIds = null;
            ItemCount = 0;
            Tables = null;
            TableCount = 0;
            NeedsRebuild = false;
            PendingIds = null;
            PendingIndex = 0;
            PendingRefs = null;
            // The remaps come from copies, so the maps passed to SetRemaps are used for one
            // rewrite only. They are cleared just below, and a later call does not see them.
            idRemap = SourceIdRemap == null
                ? new Dictionary<uint, uint>()
                : new Dictionary<uint, uint>(SourceIdRemap);
            NameToOrdinal = SourceNameOrdinals == null
                ? new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, ushort>(SourceNameOrdinals, StringComparer.OrdinalIgnoreCase);
            ChunkData = BuildPackage(SourceChunks) ?? new Dictionary<uint, byte[]>();
            SourceIdRemap = null;
            SourceNameOrdinals = null;
            SourceChunks = null;
            NameToId = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            TypeNameToId = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            IdToName = new Dictionary<uint, string>();
            MainId = 0u;
            IdAlias = new Dictionary<uint, uint>();
            OrdinalNames = new Dictionary<string, uint>(StringComparer.Ordinal);
            DefaultId = 0u;

            try
            {
                Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                using (ZipArchive archive = ZipFile.OpenRead(sourcePath))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        using (Stream input = entry.Open())
                        using (MemoryStream memory = new MemoryStream())
                        {
                            input.CopyTo(memory);
                            // Entry names are matched by exact ordinal case. If an entry name
                            // appears more than once, the last copy wins.
                            entries[entry.FullName] = memory.ToArray();
                        }
                    }
                }

                byte[] remapData;
                if (entries.TryGetValue(StringTable.GetString117(), out remapData))
                {
                    LearnIdRemaps(remapData);
                }

                byte[] package = BuildPackage(entries);

                if (compressed && NeedsTempCopy)
                {
                    string tempPath = targetPath + StringTable.GetString118()
                        + Guid.NewGuid().ToString(StringTable.GetString49()) + StringTable.GetString119();
                    try
                    {
                        // This nested call runs with compressed = false, so it cannot take this
                        // branch again. It writes an uncompressed archive to tempPath, and that
                        // file is then passed to ArchiveRewriter.RewriteArchive. The return still
                        // runs both finally blocks, so tempPath is deleted and the outer state is
                        // restored.
                        RewriteCore(sourcePath, tempPath, version, false);
                        ArchiveRewriter.RewriteArchive(tempPath, targetPath);
                        return;
                    }
                    finally
                    {
                        try
                        {
                            if (File.Exists(tempPath))
                            {
                                File.Delete(tempPath);
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                if (compressed)
                {
                    package = ArchiveRewriter.PatchBinaryImageDefault(package);
                }

                // The compressed output is marked with version 1400 and the uncompressed output
                // with 1500. The same value goes into the version entry and into StampVersion.
                int targetVersion = compressed ? 1400 : 1500;
                string outputPath = targetPath + (compressed ? StringTable.GetString121() : StringTable.GetString120())
                    + Guid.NewGuid().ToString(StringTable.GetString49()) + StringTable.GetString50();
                try
                {
                    using (ZipArchive output = ZipFile.Open(outputPath, ZipArchiveMode.Create))
                    {
                        // The first entry is written with no compression, ahead of all the others.
                        AddEntry(output, StringTable.GetString122(),
                            Encoding.ASCII.GetBytes(StringTable.GetString123()), CompressionLevel.NoCompression);

                        byte[] remapEntry;
                        if (entries.TryGetValue(StringTable.GetString117(), out remapEntry))
                        {
                            AddEntry(output, StringTable.GetString117(), RemapTable(remapEntry), CompressionLevel.Optimal);
                        }

                        AddEntry(output, StringTable.GetString59(), BuildVersionEntry(entries, targetVersion), CompressionLevel.Optimal);

                        byte[] extraEntry;
                        if (entries.TryGetValue(StringTable.GetString124(), out extraEntry))
                        {
                            AddEntry(output, StringTable.GetString125(), extraEntry, CompressionLevel.Optimal);
                        }

                        AddEntry(output, StringTable.GetString126(),
                            Encoding.UTF8.GetBytes(StringTable.GetString127()), CompressionLevel.Optimal);

                        // Only entries whose names start with this prefix are copied across
                        // unchanged. Any other source entry that is not written explicitly above
                        // is left out of the output.
                        foreach (KeyValuePair<string, byte[]> pair in entries)
                        {
                            if (pair.Key.StartsWith(StringTable.GetString128(), StringComparison.Ordinal))
                            {
                                AddEntry(output, pair.Key, pair.Value, CompressionLevel.Optimal);
                            }
                        }

                        // The rebuilt package is stored with no compression and is always the last
                        // entry.
                        AddEntry(output, StringTable.GetString129(), package, CompressionLevel.NoCompression);
                    }

                    // The version is stamped on the finished temporary file before it replaces the
                    // target. If stamping fails, the target is left untouched.
                    StampVersion(outputPath, targetVersion);

                    // File.Replace needs the destination to already exist, and File.Move needs it
                    // to be absent. That is why each path has its own call.
                    if (File.Exists(targetPath))
                    {
                        File.Replace(outputPath, targetPath, null);
                    }
                    else
                    {
                        File.Move(outputPath, targetPath);
                    }
                }
                finally
                {
                    // After a successful replace or move, outputPath no longer exists. This
                    // cleanup only removes the file left behind after a failure, and any error
                    // during cleanup is ignored.
                    try
                    {
                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            finally
            {
                FormatVersion = savedFormatVersion;
                SourceVersion = savedSourceVersion;
                UseCompression = savedUseCompression;
                NeedsTempCopy = savedNeedsTempCopy;
                ReplaceCache = savedReplaceCache;
                HasLegacyIndex = savedHasLegacyIndex;
                CachedBlob = savedBuffer;
                HasHeader = savedHasHeader;
                ResolvedIds = savedResolvedIds;
                ItemCount = savedItemCount;
                Tables = savedTables;
                TableCount = savedTableCount;
                NeedsRebuild = savedNeedsRebuild;
                PendingIds = savedPendingIds;
                PendingIndex = savedPendingIndex;
                PendingRefs = savedPendingRefs;
                idRemap = savedIdRemap;
                NameToOrdinal = savedNameToOrdinal;
                ChunkData = savedChunkData;
                NameToId = savedNameToId;
                TypeNameToId = savedTypeNameToId;
                IdToName = savedIdToName;
                MainId = savedMainId;
                IdAlias = savedIdAlias;
                OrdinalNames = savedOrdinalNames;
                DefaultId = savedDefaultId;
            }
        }

        /// <summary>
        /// The part names used when the package has no manifest entry, the same three that
        /// Upgrader.GetPartNames falls back to.
        /// </summary>
        private static readonly string[] ManifestNames = { StringTable.GetString95(), StringTable.GetString96(), StringTable.GetString97() };

        private static void AddEntry(ZipArchive archive, string name, byte[] data, CompressionLevel level)
        {
            using (Stream stream = archive.CreateEntry(name, level).Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// The version document of the output is the source's own one (the entry that
        /// Upgrader.ReadPackageVersion reads first), with its version value set to version.
        /// </summary>
        private static byte[] BuildVersionEntry(IDictionary<string, byte[]> entries, int version)
        {
            byte[] document;
            if (!entries.TryGetValue(StringTable.GetString58(), out document) && !entries.TryGetValue(StringTable.GetString59(), out document))
            {
                throw new InvalidDataException(StringTable.GetString60());
            }

            return SetVersionValue(document, version);
        }

        /// <summary>
        /// Rewrites the version documents inside the finished archive, so that ReadPackageVersion
        /// reads version back from whichever of the two entries it finds first. An entry without
        /// the version pattern throws, and the archive is not used.
        /// </summary>
        private static void StampVersion(string path, int version)
        {
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Update))
            {
                foreach (string name in new[] { StringTable.GetString58(), StringTable.GetString59() })
                {
                    ZipArchiveEntry entry = archive.GetEntry(name);
                    if (entry == null)
                    {
                        continue;
                    }

                    using (Stream stream = entry.Open())
                    {
                        byte[] document;
                        using (MemoryStream memory = new MemoryStream())
                        {
                            stream.CopyTo(memory);
                            document = memory.ToArray();
                        }

                        byte[] stamped = SetVersionValue(document, version);
                        stream.SetLength(0);
                        stream.Write(stamped, 0, stamped.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces the value that ReadPackageVersion's pattern captures (the version times 100)
        /// and leaves the rest of the document as it is.
        /// </summary>
        private static byte[] SetVersionValue(byte[] document, int version)
        {
            string text = Encoding.UTF8.GetString(document);
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(text, StringTable.GetString61());
            if (!match.Success)
            {
                throw new InvalidDataException(StringTable.GetString62());
            }

            System.Text.RegularExpressions.Group value = match.Groups[1];
            return new UTF8Encoding(false).GetBytes(text.Substring(0, value.Index) + version + text.Substring(value.Index + value.Length));
        }

        private static void WriteTag(Stream stream, string tag)
        {
            stream.Write(Encoding.ASCII.GetBytes(tag), 0, 4);
        }

        private static void Write(Stream stream, ushort value)
        {
            stream.WriteByte((byte)value);
            stream.WriteByte((byte)(value >> 8));
        }

        private static byte[] BuildPackage(IDictionary<string, byte[]> entries)
        {
            byte[] main = entries[StringTable.GetString63()];
            string[] names = ReadManifest(entries);
            byte[][] parts = new byte[names.Length][];
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = entries[names[i]];
            }

            // This flag must be set before LoadSection and CollectIds run, because CollectIds and
            // ScanSection pick their parsing path from it.
            HasLegacyIndex = UseCompression && ContainsTargetDeep(main, 60, main.Length, parts);
            if (UseCompression)
            {
                // In compressed mode, the remaps copied in from SetRemapsWithChunks are discarded.
                // Only the ids learned from this archive's own remap entry are kept.
                ReplaceCache = true;
                idRemap.Clear();
                NameToOrdinal.Clear();
                byte[] remapData;
                if (entries.TryGetValue(StringTable.GetString117(), out remapData))
                {
                    LearnIdRemaps(remapData);
                }
            }

            // LoadSection fills the name and id maps that the later steps read, so it must run
            // before CollectIds and before the chunks are written out.
            LoadSection(main, 60, main.Length, parts);
            CollectIds(main, 60, main.Length, parts);

            List<uint> primaryIds = new List<uint>();
            List<uint> otherIds = new List<uint>();
            byte[] primaryData;
            byte[] otherData;
            using (MemoryStream primary = new MemoryStream())
            using (MemoryStream other = new MemoryStream())
            {
                int offset = 60;
                while (offset + 8 <= main.Length)
                {
                    string tag = Encoding.ASCII.GetString(main, offset, 4);
                    int size = BitConverter.ToInt32(main, offset + 4);
                    int dataStart = offset + 8;
                    // Each chunk's data is padded to an even length, so the next chunk starts one
                    // byte later when size is odd. For example, size 5 at offset 60 gives next =
                    // 60 + 8 + 5 + 1 = 74. The checked addition throws OverflowException instead
                    // of wrapping to a small offset.
                    int next = checked(dataStart + size + (size & 1));
                    // size is read as a signed value, so a negative size or a chunk that runs past
                    // the end of the buffer stops the whole rewrite.
                    if (size < 0 || next > main.Length)
                    {
                        throw new InvalidDataException(StringTable.GetString130());
                    }

                    string kind = (tag == StringTable.GetString102() || tag == StringTable.GetString101()) && size >= 4
                        ? Encoding.ASCII.GetString(main, dataStart, 4)
                        : string.Empty;
                    // Chunks of this kind go to the primary section. Chunks of the other excluded
                    // kind, and chunks with the excluded tag, are dropped. Every other chunk goes
                    // to the other section.
                    if (kind == StringTable.GetString131())
                    {
                        WriteChunks(main, offset, next, parts, primaryIds, primary);
                    }
                    else if (kind != StringTable.GetString132() && tag != StringTable.GetString133())
                    {
                        WriteChunks(main, offset, next, parts, otherIds, other);
                    }

                    offset = next;
                }

                primaryData = primary.ToArray();
                otherData = other.ToArray();
            }

            byte[] otherSection = ArchiveRewriter.WrapSection(otherData, otherIds);
            // The primary section is written into the body before the other section, whatever
            // order the chunks had in main.
            byte[] primarySection = ArchiveRewriter.WrapSection(primaryData, primaryIds);
            using (MemoryStream body = new MemoryStream())
            {
                WriteTag(body, StringTable.GetString134());
                WriteTag(body, StringTable.GetString107());
                // The body header is written in a fixed order: two tags, then the value 2, then
                // the version number 1500.
                ArchiveRewriter.WriteUInt32(body, 2u);
                Write(body, (ushort)1500);
                body.Write(primarySection, 0, primarySection.Length);
                body.Write(otherSection, 0, otherSection.Length);
                byte[] content = body.ToArray();
                using (MemoryStream result = new MemoryStream())
                {
                    WriteTag(result, StringTable.GetString101());
                    // The length written in the outer header counts only the content bytes. It
                    // does not include this 8-byte chunk header.
                    ArchiveRewriter.WriteUInt32(result, (uint)content.Length);
                    result.Write(content, 0, content.Length);
                    return result.ToArray();
                }
            }
        }

        /// <summary>
        /// This walks nested chunks and looks for a section whose length and leading count match
        /// one of the fixed shapes. A 4-byte tag before the count adds 4 to the length, for example
        /// 3060 and 3064. Malformed framing gives false rather than an exception.
        /// </summary>
        private static bool ContainsTarget(byte[] data, int start, int end, byte[][] parts)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                string tag = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int dataStart = offset + 8;
                int dataEnd = checked(dataStart + size);
                if (size < 0 || dataEnd > end)
                {
                    return false;
                }

                offset = dataEnd + (size & 1);

                if ((tag == StringTable.GetString102() || tag == StringTable.GetString101()) && size >= 4)
                {
                    if (ContainsTarget(data, dataStart + 4, dataEnd, parts))
                    {
                        return true;
                    }

                    continue;
                }

                if (tag == StringTable.GetString135())
                {
                    byte[] section = ReadSectionBytes(data, dataStart, size, parts);
                    if (section != null
                        && ((section.Length == 3060 && BitConverter.ToUInt32(section, 0) == 46u)
                            || (section.Length == 3064 && Encoding.ASCII.GetString(section, 0, 4) == StringTable.GetString135() && BitConverter.ToUInt32(section, 4) == 46u)
                            || (section.Length == 2312 && BitConverter.ToUInt32(section, 0) == 18u)
                            || (section.Length == 2316 && Encoding.ASCII.GetString(section, 0, 4) == StringTable.GetString135() && BitConverter.ToUInt32(section, 4) == 18u)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// This is the same walk as ContainsTarget. A section also counts if it passes the full
        /// IsValidImage layout check, or if it matches a second set of fixed sizes.
        /// </summary>
        private static bool ContainsTargetDeep(byte[] data, int start, int end, byte[][] parts)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                string tag = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int dataStart = offset + 8;
                int dataEnd = checked(dataStart + size);
                if (size < 0 || dataEnd > end)
                {
                    return false;
                }

                offset = dataEnd + (size & 1);

                if ((tag == StringTable.GetString102() || tag == StringTable.GetString101()) && size >= 4)
                {
                    if (ContainsTargetDeep(data, dataStart + 4, dataEnd, parts))
                    {
                        return true;
                    }

                    continue;
                }

                if (tag == StringTable.GetString135())
                {
                    byte[] section = ReadSectionBytes(data, dataStart, size, parts);
                    if (IsValidImage(section))
                    {
                        return true;
                    }

                    if (section != null
                        && ((section.Length == 3388 && BitConverter.ToUInt32(section, 0) == 28u)
                            || (section.Length == 7636 && BitConverter.ToUInt32(section, 0) == 48u)
                            || (section.Length == 1312 && BitConverter.ToUInt32(section, 0) == 7u)
                            || (section.Length == 1316 && Encoding.ASCII.GetString(section, 0, 4) == StringTable.GetString135() && BitConverter.ToUInt32(section, 4) == 7u)))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// This method accepts a section only if its tables use the whole buffer exactly, with
        /// nothing left over and nothing cut short. Every table entry's first uint must continue
        /// one id sequence that starts at 1 and is shared by all tables. Any exception during the
        /// read counts as invalid.
        /// </summary>
        private static bool IsValidImage(byte[] data)
        {
            if (data == null || data.Length < 64)
            {
                return false;
            }

            // An optional 4-byte tag comes before the record count. It is only checked for when at
            // least 8 bytes are present.
            int offset = data.Length >= 8 && Encoding.ASCII.GetString(data, 0, 4) == StringTable.GetString135() ? 4 : 0;
            try
            {
                uint recordCount = BitConverter.ToUInt32(data, offset);
                offset += 4;
                if (recordCount == 0u || recordCount > 50000u)
                {
                    return false;
                }

                uint nextId = 1u;
                foreach (int stride in new int[] { 60, 12, 60, 12, 52, 152, 784 })
                {
                    if (!ValidateTable(data, ref offset, stride, ref nextId))
                    {
                        return false;
                    }
                }

                if (offset > data.Length - 4)
                {
                    return false;
                }

                uint itemCount = BitConverter.ToUInt32(data, offset);
                offset += 4;
                if (itemCount > 50000u)
                {
                    return false;
                }

                for (uint i = 0u; i < itemCount; i++)
                {
                    if (offset > data.Length - 52 || BitConverter.ToUInt32(data, offset) != nextId++)
                    {
                        return false;
                    }

                    // Each item takes 48 bytes plus a tail. The tail is 68 bytes when the uint at
                    // +44 is nonzero, giving 116 bytes, and 12 bytes otherwise, giving 60.
                    int itemSize = 48 + (BitConverter.ToUInt32(data, offset + 44) != 0u ? 68 : 12);
                    if (offset > data.Length - itemSize)
                    {
                        return false;
                    }

                    offset += itemSize;
                }

                foreach (int stride in new int[] { 28, 36, 28, 12 })
                {
                    if (!ValidateTable(data, ref offset, stride, ref nextId))
                    {
                        return false;
                    }
                }

                for (uint i = 0u; i < recordCount; i++)
                {
                    if (offset > data.Length - 24)
                    {
                        return false;
                    }

                    uint level = BitConverter.ToUInt32(data, offset);
                    uint count = BitConverter.ToUInt32(data, offset + 20);
                    if (level > 3u || count > 2000u)
                    {
                        return false;
                    }

                    // Each record is 24 bytes, plus 2 bytes for each of its count entries, plus 2,
                    // 7 or 12 extra uints depending on its level. For example, level 2 with count
                    // 3 gives 24 + 6 + 28 = 58 bytes.
                    int extra = 2 + (level > 1u ? 5 : 0) + (level > 2u ? 5 : 0);
                    // The length is computed as a long so that the check below happens before the
                    // value is cast to int.
                    long length = 24L + count * 2L + extra * 4L;
                    if (length > int.MaxValue || offset > data.Length - (int)length)
                    {
                        return false;
                    }

                    offset += (int)length;
                }

                return offset == data.Length;
            }
            catch
            {
                return false;
            }
        }

        private static bool ValidateTable(byte[] data, ref int offset, int stride, ref uint nextId)
        {
            if (offset < 0 || offset > data.Length - 4)
            {
                return false;
            }

            uint count = BitConverter.ToUInt32(data, offset);
            offset += 4;
            // The count is multiplied by the stride as a long, so a count near the 50000 limit
            // cannot overflow int. For example, 50000 × 784 = 39,200,000.
            if (count > 50000u || offset + (long)count * stride > data.Length)
            {
                return false;
            }

            for (uint i = 0u; i < count; i++)
            {
                if (BitConverter.ToUInt32(data, offset) != nextId++)
                {
                    return false;
                }

                offset += stride;
            }

            return true;
        }

        /// <summary>
        /// If the manifest entry is missing or has no lines, the built-in ManifestNames list is
        /// used. Each line is trimmed and given a prefix. A name with no matching entry throws, so
        /// every returned key can be looked up directly.
        /// </summary>
        private static string[] ReadManifest(IDictionary<string, byte[]> entries)
        {
            byte[] manifest;
            if (!entries.TryGetValue(StringTable.GetString64(), out manifest))
            {
                return ManifestNames;
            }

            string[] lines = Encoding.UTF8.GetString(manifest).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length == 0)
            {
                return ManifestNames;
            }

            string[] names = new string[lines.Length];
            for (int i = 0; i < lines.Length; i++)
            {
                string name = lines[i].Trim();
                string key = StringTable.GetString98() + name;
                if (!entries.ContainsKey(key))
                {
                    throw new InvalidDataException(StringTable.GetString136() + key);
                }

                names[i] = key;
            }

            return names;
        }

        private static byte[] RewriteSection(byte[] data, int start, int end, byte[][] parts, IList<uint> ids)
        {
            using (MemoryStream output = new MemoryStream())
            {
                WriteChunks(data, start, end, parts, ids, output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// This fills the id remap, the name and type maps, MainId and the aliases from records
        /// found at any nesting depth. Broken chunk framing throws here, unlike the ContainsTarget
        /// walks, which just return false.
        /// </summary>
        private static void LoadSection(byte[] data, int start, int end, byte[][] parts)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                string tag = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int dataStart = offset + 8;
                int dataEnd = checked(dataStart + size);
                if (size < 0 || dataEnd > end)
                {
                    throw new InvalidDataException(StringTable.GetString137());
                }

                offset = dataEnd + (size & 1);

                if ((tag == StringTable.GetString102() || tag == StringTable.GetString101()) && size >= 4)
                {
                    LoadSection(data, dataStart + 4, dataEnd, parts);
                    continue;
                }

                if (tag != StringTable.GetString81() && tag != StringTable.GetString138() && tag != StringTable.GetString139())
                {
                    continue;
                }

                byte[] body;
                // A 16-byte body is a reference, not data. Part index uint.MaxValue means up to 8
                // bytes stored inline after the first 8 bytes. Any other index selects a slice of
                // parts.
                if (size == 16)
                {
                    uint partIndex = BitConverter.ToUInt32(data, dataStart);
                    int length = BitConverter.ToInt32(data, dataStart + 4);
                    int partOffset = BitConverter.ToInt32(data, dataStart + 8);
                    if (partIndex == uint.MaxValue)
                    {
                        if (length < 0 || length > 8)
                        {
                            throw new InvalidDataException(StringTable.GetString140());
                        }

                        body = new byte[length];
                        System.Buffer.BlockCopy(data, dataStart + 8, body, 0, body.Length);
                    }
                    else
                    {
                        if (partIndex >= parts.Length || length < 0 || partOffset < 0
                            || partOffset + length > parts[(int)partIndex].Length)
                        {
                            throw new InvalidDataException(StringTable.GetString141());
                        }

                        body = new byte[length];
                        System.Buffer.BlockCopy(parts[(int)partIndex], partOffset, body, 0, body.Length);
                    }
                }
                else
                {
                    body = new byte[size];
                    System.Buffer.BlockCopy(data, dataStart, body, 0, body.Length);
                }

                if (tag == StringTable.GetString81() && body.Length >= 20)
                {
                    uint oldId = BitConverter.ToUInt32(body, 0);
                    string name = ReadUnicodeString(body, 18);
                    uint newId = ResolveTypeId(oldId, name);
                    idRemap[oldId] = newId;
                    RegisterName(name, newId);
                }
                else if (tag == StringTable.GetString138())
                {
                    string versionName = ReadVersionTag(body);
                    if (versionName != null)
                    {
                        uint id = BitConverter.ToUInt32(body, 0);
                        // For names, the first id found wins in NameToId, but IdToName keeps the
                        // last name found for each id.
                        if (!NameToId.ContainsKey(versionName))
                        {
                            NameToId[versionName] = id;
                        }

                        IdToName[id] = versionName;
                    }

                    string typeName = ReadImageId(body);
                    if (typeName != null)
                    {
                        uint id = BitConverter.ToUInt32(body, 0);
                        if (!TypeNameToId.ContainsKey(typeName))
                        {
                            TypeNameToId[typeName] = id;
                        }
                    }
                }
                else if (tag == StringTable.GetString139() && MainId == 0u && HasFlaggedTerminalChunk(body))
                {
                    MainId = BitConverter.ToUInt32(body, 0);
                }

                if (tag == StringTable.GetString139())
                {
                    RegisterContentId(body);
                }
            }
        }

        /// <summary>
        /// This runs only for format version 21 and above. The scanned ids are kept only when their
        /// number equals the count read from the section, and each id lies between 1 and that
        /// count. Otherwise the pending state is left as it was, or reset if the scan throws.
        /// </summary>
        private static void CollectIds(byte[] data, int start, int end, byte[][] parts)
        {
            if (FormatVersion < 21)
            {
                return;
            }

            List<uint> ids = new List<uint>();
            List<ReferenceEntry> references = new List<ReferenceEntry>();
            uint expectedCount = 0u;
            try
            {
                ScanSection(data, start, end, parts, ids, references, ref expectedCount);
                if (expectedCount == 0u || ids.Count != expectedCount)
                {
                    return;
                }

                foreach (uint id in ids)
                {
                    if (id == 0u || id > expectedCount)
                    {
                        return;
                    }
                }

                PendingIds = ids;
                // References are kept only when there is exactly one for each id. This keeps the
                // two lists aligned by index.
                PendingRefs = references.Count == ids.Count ? references : null;
                PendingIndex = 0;
                if (HasLegacyIndex)
                {
                    // This call is made for what it sets, not for its return value. NeedsRebuild
                    // is cleared straight after it.
                    HasPatchMarker(data, start, end, parts);
                    NeedsRebuild = false;
                }
            }
            catch
            {
                PendingIds = null;
                PendingRefs = null;
                PendingIndex = 0;
            }
        }

        private static bool HasPatchMarker(byte[] data, int start, int end, byte[][] parts)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                string tag = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int dataStart = offset + 8;
                int dataEnd = checked(dataStart + size);
                if (size < 0 || dataEnd > end)
                {
                    return false;
                }

                offset = dataEnd + (size & 1);

                if ((tag == StringTable.GetString102() || tag == StringTable.GetString101()) && size >= 4)
                {
                    if (HasPatchMarker(data, dataStart + 4, dataEnd, parts))
                    {
                        return true;
                    }

                    continue;
                }

                if (tag == StringTable.GetString135())
                {
                    return RebuildBinary(ReadSectionBytes(data, dataStart, size, parts)) != null && ResolvedIds != null;
                }
            }

            return false;
        }

        private static void ScanSection(
            byte[] data,
            int start,
            int end,
            byte[][] parts,
            IList<uint> ids,
            IList<ReferenceEntry> references,
            ref uint expectedCount)
        {
            int offset = start;
            while (offset + 8 <= end)
            {
                string tag = Encoding.ASCII.GetString(data, offset, 4);
                int size = BitConverter.ToInt32(data, offset + 4);
                int dataStart = offset + 8;
                int dataEnd = checked(dataStart + size);
                if (size < 0 || dataEnd > end)
                {
                    throw new InvalidDataException(StringTable.GetString142());
                }

                offset = dataEnd + (size & 1);

                if ((tag == StringTable.GetString102() || tag == StringTable.GetString101()) && size >= 4)
                {
                    ScanSection(data, dataStart + 4, dataEnd, parts, ids, references, ref expectedCount);
                    continue;
                }

                if (tag != StringTable.GetString135() && tag != StringTable.GetString143())
                {
                    continue;
                }

                byte[] body = ReadSectionBytes(data, dataStart, size, parts);
                // The last valid count seen, between 1 and 100000, becomes expectedCount. A zero
                // or too-large count leaves the earlier value in place.
                if (tag == StringTable.GetString135() && body.Length >= 4)
                {
                    int headerSize = body.Length >= 8 && Encoding.ASCII.GetString(body, 0, 4) == StringTable.GetString135() ? 4 : 0;
                    uint count = BitConverter.ToUInt32(body, headerSize);
                    if (count > 0u && count <= 100000u)
                    {
                        expectedCount = count;
                    }
                }
                else if (tag == StringTable.GetString143())
                {
                    // The upgrader steps run in a fixed order: records are restored first, for
                    // version 22 and above, and then record types are rewritten, for version 17
                    // and above.
                    if (SourceVersion >= 22)
                    {
                        body = Upgrader.RestoreRecords(body);
                    }

                    if (SourceVersion >= 17)
                    {
                        body = Upgrader.RewriteRecordTypes(body);
                    }

                    IList<ReferenceEntry> found = ToReferences(ParseRecords(body));
                    int before = ids.Count;
                    if (HasLegacyIndex)
                    {
                        IList<ItemRecord> items = ParseRecords(body);
                        if (items == null)
                        {
                            throw new InvalidDataException(StringTable.GetString144());
                        }

                        foreach (ItemRecord item in items)
                        {
                            ids.Add(item.Id);
                        }
                    }
                    else
                    {
                        body = ConvertRecords(body);
                        if (!ParseIndex(body, ids))
                        {
                            throw new InvalidDataException(StringTable.GetString145());
                        }
                    }

                    // If the number of references parsed does not match the number of ids just
                    // added, nulls are added instead. This keeps references indexed the same way
                    // as ids.
                    int added = ids.Count - before;
                    if (found.Count == added)
                    {
                        foreach (ReferenceEntry reference in found)
                        {
                            references.Add(reference);
                        }
                    }
                    else
                    {
                        for (int i = 0; i < added; i++)
                        {
                            references.Add(null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This uses the same 16-byte reference form as LoadSection. Here the slice bounds are
        /// checked with subtraction so that partOffset + length cannot overflow.
        /// </summary>
        private static byte[] ReadSectionBytes(byte[] data, int offset, int size, byte[][] parts)
        {
            if (size != 16)
            {
                return CopySegment(data, offset, size);
            }

            uint partIndex = BitConverter.ToUInt32(data, offset);
            int length = BitConverter.ToInt32(data, offset + 4);
            int partOffset = BitConverter.ToInt32(data, offset + 8);
            if (partIndex == uint.MaxValue)
            {
                if (length < 0 || length > 8)
                {
                    throw new InvalidDataException(StringTable.GetString146());
                }

                return CopySegment(data, offset + 8, length);
            }

            if (partIndex >= parts.Length || length < 0 || partOffset < 0
                || partOffset > parts[(int)partIndex].Length - length)
            {
                throw new InvalidDataException(StringTable.GetString147());
            }

            return CopySegment(parts[(int)partIndex], partOffset, length);
        }

        private static bool ParseIndex(byte[] data, IList<uint> ids)
        {
            if (data == null || data.Length < 45 || ids == null)
            {
                return false;
            }

            try
            {
                uint flags = BitConverter.ToUInt32(data, 0);
                // The index data has a fixed 37-byte header, and the first uint of that header is
                // the flags value. Each group then takes 52 + 4 + (48 or 8) + (40 or 4) bytes. The
                // first choice depends on the group's kind, and the second on whether flags is
                // zero.
                int offset = 37;

                uint groupCount = ReadCount(data, ref offset);
                for (uint group = 0u; group < groupCount; group++)
                {
                    CheckRange(data, offset, 56);
                    offset += 52;
                    uint kind = BitConverter.ToUInt32(data, offset);
                    offset += 4 + (kind == 1u ? 48 : 8);
                    offset += flags == 0u ? 40 : 4;
                    CheckRange(data, offset, 0);
                }

                uint itemCount = ReadCount(data, ref offset);
                for (uint item = 0u; item < itemCount; item++)
                {
                    CheckRange(data, offset, 5);
                    ids.Add(BitConverter.ToUInt32(data, offset));
                    offset += 5;
                    if (flags != 0u)
                    {
                        offset++;
                    }

                    uint propertyCount = ReadCount(data, ref offset);
                    for (uint property = 0u; property < propertyCount; property++)
                    {
                        CheckRange(data, offset, 4);
                        offset += 2;
                        // The bits of the first mask add fixed-size fields: bits 0 to 5 and bit 7
                        // each add 4 bytes, and bit 6 adds 52. For example, mask 0x41 adds 56
                        // bytes.
                        byte mask = data[offset++];
                        byte extendedMask = data[offset++];
                        if ((mask & 1) != 0) offset += 4;
                        if ((mask & 2) != 0) offset += 4;
                        if ((mask & 4) != 0) offset += 4;
                        if ((mask & 8) != 0) offset += 4;
                        if ((mask & 16) != 0) offset += 4;
                        if ((mask & 32) != 0) offset += 4;
                        if ((mask & 64) != 0) offset += 52;
                        if ((mask & 128) != 0) offset += 4;

                        if ((extendedMask & 8) != 0)
                        {
                            uint charCount = ReadCount(data, ref offset);
                            // A very large character count overflows int in this checked
                            // calculation and throws. The catch below turns that into false.
                            offset = checked(offset + (int)charCount * 2);
                        }

                        if ((extendedMask & 32) != 0)
                        {
                            CheckRange(data, offset, 1);
                            if (data[offset] != 0)
                            {
                                offset += 52;
                            }
                        }

                        CheckRange(data, offset, 0);
                    }

                    uint pairCount = ReadCount(data, ref offset);
                    offset = checked(offset + (int)pairCount * 8);
                    uint textLength = ReadCount(data, ref offset);
                    // The text length does not count a single trailing byte, so one more byte is
                    // skipped after the text.
                    offset = checked(offset + ((int)textLength + 1));
                    CheckRange(data, offset, 0);
                }

                // The parse succeeds only if it ends exactly at the end of the data, with no bytes
                // left over.
                return offset == data.Length;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// One parsed section of an image body (RebuildBinary): kind, key, its byte range in the
        /// body, the absolute offsets of its slots and, once renumbered, its own bytes.
        /// </summary>
        private sealed class RecordSection
        {
            public int Kind;
            public uint Id;
            public int Start;
            public int End;
            public int[] SlotOffsets;
            public byte[] Bytes;
        }

        /// <summary>
        /// What a record of the record blob asks of its image section: the criteria names and
        /// values matched against the rows of table 2 (FindMatchingId), the field values checked
        /// in tables 3, 4 and 8 (MatchesCriteria), a row name and the switches UseMainId and
        /// StrictMatch.
        /// </summary>
        private sealed class ReferenceEntry
        {
            public string Name;
            public uint Value;
            public string FirstName;
            public uint FirstValue;
            public uint FirstExtra;
            public string SecondName;
            public uint SecondValue;
            public uint SecondExtra;
            public string ThirdName;
            public uint ThirdValue;
            public uint ThirdExtra;
            public bool HasCriteria;
            public uint Table3Field8;
            public uint Table8Field20;
            public uint Table4Field12;
            public uint Table4Field24;
            public uint Table4Field28;
            public uint Table4Field32;
            public string RowName;
            public bool UseMainId;
            public bool StrictMatch;
        }

        /// <summary>
        /// The values of one renumbered image section that the record conversion reads back
        /// (BuildItemSummary): name and reference fields, and the three criteria of its table-2
        /// row.
        /// </summary>
        private sealed class ItemSummary
        {
            public uint RowNameId;
            public uint Reference;
            public uint ReferenceRowId;
            public ushort FirstNameIndex;
            public ushort SecondNameIndex;
            public ushort ThirdNameIndex;
            public uint FirstValue;
            public uint SecondValue;
            public uint ThirdValue;
        }

        private sealed class ItemRecord
        {
            public uint Id;
            public IDictionary<string, object> Attributes;
            public List<RecordEntry> Entries = new List<RecordEntry>();
            public byte[] Runs;
            public uint TextByteLength;
        }

        private sealed class RecordEntry
        {
            public ushort Length;
            public ushort Style;
            public ushort Flags;
            public string Name;
            public int ByteSize;
            public IDictionary<string, object> Attributes;
            public bool TextResolved;
            public bool ContainsWideCharacters;
        }
    }
}
