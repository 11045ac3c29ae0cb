/*
 * Rebuilds a chunked archive stream and normalizes the typed part tables nested in it.
 * RebuildChunks walks tag, size and body chunks, recurses into list and group chunks, resolves
 * 16-byte bodies against inline bytes or shared blobs, and sends config, image, hashed and
 * resource chunks through their own rewrites. Each written chunk carries an index into the
 * caller's sizes list where its length was. Config payloads go through NormalizeContainer and,
 * when it declines, InsertPlaceholderChunk first; both rebuild a table made of a 20-byte header,
 * an offsets array, a types array and the packed parts. The table readers share the same layout
 * checks, return their input unchanged on anything they do not recognize, and several steps read
 * the shared flags HasLegacyIndex and UseCompression and the version fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using a;

namespace App.Patching
{
    internal static partial class ArchiveRewriter2
    {
        /// <summary>
        /// Reads a 32-bit count at offset and moves offset past it even when the count is then
        /// rejected. Counts above one million throw, and the message names the count and the offset
        /// where it started.
        /// </summary>
        private static uint ReadCount(byte[] data, ref int offset)
        {
            CheckRange(data, offset, checked(4 * 1));
            uint value = System.BitConverter.ToUInt32(data, offset);
            int start = offset;
            offset = checked(offset + 4 * 1);
            if (value > 1000000U)
                throw new System.IO.InvalidDataException(Strings.CountErrorStart() + value.ToString() + Strings.CountErrorOffset() + start.ToString() + Strings.CountErrorEnd());
            return value;
        }
        /// <summary>
        /// Throws unless length bytes starting at offset lie inside data. Comparing offset with
        /// data.Length - length, after length is known to be non-negative, avoids adding offset and
        /// length. With a 10-byte array, offset 8 and length 4 fail because 8 &gt; 6.
        /// </summary>
        private static void CheckRange(byte[] data, int offset, int length)
        {
            if (offset < 0 || length < 0 || offset > data.Length - length)
                throw new System.IO.InvalidDataException(Strings.RangeErrorStart() + offset.ToString() + Strings.RangeErrorLength() + length.ToString() + Strings.RangeErrorSize() + data.Length.ToString() + Strings.RangeErrorEnd());
        }
        /// <summary>
        /// Rewrites the chunks in data[start, end). Each chunk has a 4-byte ASCII tag, a 32-bit
        /// body size and the body, padded to an even length. A slot in sizes is reserved for each
        /// chunk before its children are visited, so slot numbers follow document order with
        /// parents ahead of their children. The written chunk holds that slot number where the size
        /// was, and the slot receives the final payload length once every rewrite is done.
        /// </summary>
        private static byte[] RebuildChunks(byte[] data, int start, int end, byte[][] blobs, IList<uint> sizes)
        {
            using (var output = new MemoryStream())
            {
                int position = start;
                // The loop stops when fewer than 8 bytes remain for a header, and such trailing
                // bytes are not copied.
                while (checked(position + 4 * 2) <= end)
                {
                    string tag = System.Text.Encoding.ASCII.GetString(data, position, 4 * 1);
                    int size = System.BitConverter.ToInt32(data, position + 4 * 1);
                    int bodyStart = checked(position + 4 * 2);
                    int bodyEnd = checked(bodyStart + size);
                    if (size < 0 || bodyEnd > end)
                        throw new System.IO.InvalidDataException(Strings.ChunkSizeError());
                    int sizeIndex = sizes.Count;
                    sizes.Add(0U);
                    byte[] payload;
                    // List and group bodies start with a 4-byte form word that is copied as is.
                    // Only the rest is parsed as nested chunks, which share blobs and sizes. A
                    // body shorter than 4 bytes falls through to the cases below.
                    if ((tag == Strings.ListTag() || tag == Strings.GroupTag()) && size >= checked(4 * 1))
                    {
                        byte[] inner = RebuildChunks(data, checked(bodyStart + 4 * 1), bodyEnd, blobs, sizes);
                        payload = new byte[checked(4 * 1 + inner.Length)];
                        System.Buffer.BlockCopy(data, bodyStart, payload, 0, 4 * 1);
                        System.Buffer.BlockCopy(inner, 0, payload, 4 * 1, inner.Length);
                    }
                    else if (size == checked(4 * 4))
                    {
                        // A 16-byte body is a reference made of a blob index, a length and a blob
                        // offset. An index of uint.MaxValue means the bytes sit inline from body
                        // offset 8, so at most 8 fit. Any other index slices the bytes out of
                        // blobs[index] at blobOffset.
                        uint blobIndex = System.BitConverter.ToUInt32(data, bodyStart);
                        int length = System.BitConverter.ToInt32(data, checked(bodyStart + 4));
                        int blobOffset = System.BitConverter.ToInt32(data, checked(bodyStart + 4 * 2));
                        if (blobIndex == uint.MaxValue)
                        {
                            if (length < 0 || length > 8)
                                throw new System.IO.InvalidDataException(Strings.InlineSizeError());
                            payload = new byte[length];
                            System.Buffer.BlockCopy(data, checked(bodyStart + 4 * 2), payload, 0, payload.Length);
                        }
                        else
                        {
                            // Rejects an index past blobs or a slice that would leave the blob.
                            // For example, a 100-byte blob with offset 90 and length 20 throws.
                            if (blobIndex >= blobs.Length || length < 0 || blobOffset < 0 || blobOffset + length > blobs[(int)blobIndex].Length)
                                throw new System.IO.InvalidDataException(Strings.BlobRefError());
                            payload = new byte[length];
                            System.Buffer.BlockCopy(blobs[(int)blobIndex], blobOffset, payload, 0, payload.Length);
                        }
                    }
                    else
                    {
                        // Any other body is copied unchanged.
                        payload = new byte[size];
                        System.Buffer.BlockCopy(data, bodyStart, payload, 0, payload.Length);
                    }
                    string outputTag = tag;
                    // A container chunk is emitted as a list chunk whose payload starts with the
                    // container tag as its form word. This is the same shape the list branch above
                    // writes.
                    if (tag == Strings.ContainerTag())
                    {
                        var wrapped = new byte[checked(payload.Length + 4)];
                        System.Buffer.BlockCopy(System.Text.Encoding.ASCII.GetBytes(Strings.ContainerTag()), 0, wrapped, 0, 4);
                        System.Buffer.BlockCopy(payload, 0, wrapped, 4, payload.Length);
                        payload = wrapped;
                        outputTag = Strings.ListTag();
                    }
                    // The config steps run in a fixed order. tagged is measured on the payload as
                    // it arrived, before any normalizing, and decides whether the ordered-table
                    // rewrite runs and whether the hint table is rebuilt. NormalizeContainer
                    // returns the same array when it does not recognize the layout. The reference
                    // comparison detects that case and retries after a type-12000 placeholder part
                    // has been inserted.
                    if (tag == Strings.ConfigTag())
                    {
                        bool tagged = HasOneTaggedChunk(payload);
                        byte[] converted = NormalizeContainer(payload);
                        if (converted == payload)
                        {
                            converted = InsertPlaceholderChunk(converted);
                            converted = NormalizeContainer(converted);
                        }
                        converted = RewriteVersionedTable(converted);
                        converted = RewriteFlaggedTable(converted);
                        if (!tagged)
                            converted = RewriteOrderedTable(converted);
                        payload = (tagged ? converted : RebuildHintTable(converted));
                        payload = BuildFixedHeaderTable(payload);
                        payload = BuildCompactHeader(payload);
                        if (!HasLegacyIndex)
                            payload = AdjustTableValues(payload);
                    }
                    else if (tag == Strings.ImageTag())
                    {
                        // Sources at version 22 or above get both record steps, 17 to 21 get only
                        // the type rewrite, and older ones get neither. PatchImageData runs in
                        // every case.
                        if (SourceVersion >= 22)
                            payload = Upgrader.RestoreRecords(payload);
                        if (SourceVersion >= 17)
                            payload = Upgrader.RewriteRecordTypes(payload);
                        payload = PatchImageData(payload);
                    }
                    else if (tag == Strings.PrimaryHashedTag() || tag == Strings.SecondaryHashedTag())
                        payload = AddChecksumHeader(tag, payload);
                    else if (tag == Strings.ResourceTag())
                        payload = NormalizeEntryCount(payload);
                    // The recorded length is the final one after all rewrites, and the padding
                    // byte is not counted.
                    sizes[sizeIndex] = (uint)payload.Length;
                    WriteTag(output, outputTag);
                    ArchiveRewriter.WriteUInt32(output, (uint)sizeIndex);
                    output.Write(payload, 0, payload.Length);
                    // An odd payload gets one zero pad byte. On input, the pad after an odd body
                    // is skipped by adding size & 1.
                    if ((payload.Length & 1) != 0)
                        output.WriteByte(0);
                    // Advances by the original body size rather than the new payload length, so
                    // rewrites never move the read position.
                    position = checked(bodyEnd + (size & 1));
                }
                return output.ToArray();
            }
        }
        /// <summary>
        /// Rewrites one recognized typed-part table and returns data itself, the same reference,
        /// for anything unrecognized or invalid. The table has a 20-byte header whose word 1 is the
        /// part count, then count + 1 part offsets from byte 20, then count type words, then the
        /// parts packed up to the end of data. The recognized layouts are tried in order and the
        /// first match wins.
        /// </summary>
        private static byte[] NormalizeContainer(byte[] data)
        {
            if (data == null || data.Length < checked(4 * 9))
                return data;
            int count = System.BitConverter.ToInt32(data, checked(4 * 1));
            if (count < 2 || count > 64)
                return data;
            // For example, count 3 puts the types at 20 + 16 = 36 and the data at 48.
            int typesOffset = checked(20 + 4 * (count + 1));
            int dataStart = checked(typesOffset + 4 * count);
            if (dataStart > data.Length)
                return data;
            int[] offsets = new int[checked(count + 1)];
            for (int index = 0; index < offsets.Length; index++)
            {
                offsets[index] = System.BitConverter.ToInt32(data, checked(20 + index * 4));
                // Offsets must lie in the data area and never decrease. Equal neighbours mean an
                // empty part.
                if (offsets[index] < dataStart || offsets[index] > data.Length || index > 0 && offsets[index] < offsets[checked(index - 1)])
                    return data;
            }
            // The parts must exactly tile the data area.
            if (offsets[0] != dataStart || offsets[count] != data.Length)
                return data;
            int[] types = new int[count];
            int taggedIndex = -1;
            for (int index = 0; index < types.Length; index++)
            {
                types[index] = System.BitConverter.ToInt32(data, checked(typesOffset + index * 4));
                // Type 201 marks the tagged part. A second 201 makes the layout unrecognized.
                if (types[index] != 201)
                    continue;
                if (taggedIndex >= 0)
                    return data;
                taggedIndex = index;
            }
            // Untagged two-part layout (100, 3000). The first part shrinks from L to L - 8 bytes
            // by dropping bytes 32 to 35 and its last 4 bytes, and its first word is set to 1300.
            // For L = 48 the result is 40 bytes: source 0..31 followed by source 36..43. The
            // type-100 slot then holds 4 zero bytes, the trimmed part goes under 3000, the old
            // 4-byte part goes under 12000, and HasHeader is set.
            if (taggedIndex < 0 && count == 2 && types[0] == 100 && types[1] == 3000 && checked(offsets[1] - offsets[0]) >= 40 && checked(offsets[2] - offsets[1]) == 4 && System.BitConverter.ToUInt32(data, offsets[0]) == 2200 && System.BitConverter.ToUInt32(data, checked(offsets[0] + 4 * 4)) == 125)
            {
                byte[] source = CopySegment(data, offsets[0], checked(offsets[1] - offsets[0]));
                byte[] trimmed = new byte[checked(source.Length - 8)];
                System.Buffer.BlockCopy(source, 0, trimmed, 0, 32);
                System.Buffer.BlockCopy(source, checked(20 + 4 * 4), trimmed, 32, checked(source.Length - checked(20 + 4 * 5)));
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(1300), 0, trimmed, 0, 4);
                HasHeader = true;
                return BuildTable(data, new int[]
                {
                    100,
                    3000,
                    12000
                }, new List<byte[]>
                {
                    new byte[4],
                    trimmed,
                    CopySegment(data, offsets[1], 4)
                });
            }
            // Every layout below needs a 201 part.
            if (taggedIndex < 0)
                return data;
            // Two parts, a config part under 100 and then 201. The config part becomes 4 zero
            // bytes, and the 201 data is kept under type 12000.
            if (count == 2 && types[0] == 100 && types[1] == 201 && LooksLikeConfigData(data, offsets[0], offsets[1]))
                return BuildTable(data, new int[]
                {
                    100,
                    12000
                }, new List<byte[]>
                {
                    new byte[4],
                    CopySegment(data, offsets[1], checked(offsets[2] - offsets[1]))
                });
            // Six-part layout whose type-20 part is config and whose type-100 part is 128 bytes.
            // The config part is replaced by a 4-byte marker that stays zero unless compression,
            // the legacy index and the legacy-marker test all hold. 201 is renamed 12000 with its
            // data kept.
            if (count == 6 && types[0] == 10 && types[1] == 20 && types[2] == 30 && types[3] == 100 && types[4] == 201 && types[5] == 40001 && LooksLikeConfigData(data, offsets[1], offsets[2]) && checked(offsets[4] - offsets[3]) == 4 * 32)
            {
                var marker = new byte[4];
                if (UseCompression && HasLegacyIndex && HasLegacyMarker(data, offsets[1], offsets[2]))
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(877807171U), 0, marker, 0, 4);
                return BuildTable(data, new int[]
                {
                    10,
                    20,
                    30,
                    100,
                    12000,
                    40001
                }, new List<byte[]>
                {
                    CopySegment(data, offsets[0], checked(offsets[1] - offsets[0])),
                    marker,
                    CopySegment(data, offsets[2], checked(offsets[3] - offsets[2])),
                    CopySegment(data, offsets[3], checked(offsets[4] - offsets[3])),
                    CopySegment(data, offsets[4], checked(offsets[5] - offsets[4])),
                    CopySegment(data, offsets[5], checked(offsets[6] - offsets[5]))
                });
            }
            // General case: exactly one part must look like config. Two or more make the layout
            // unrecognized, and none falls through to the versioned layouts below.
            int configIndex = -1;
            for (int index = 0; index < count; index++)
            {
                if (!LooksLikeConfigData(data, offsets[index], offsets[checked(index + 1)]))
                    continue;
                if (configIndex >= 0)
                    return data;
                configIndex = index;
            }
            if (configIndex >= 0)
            {
                List<int> newTypes = new List<int>(types);
                List<byte[]> parts = new List<byte[]>();
                bool hasPlaceholder = Array.IndexOf(types, 12000) >= 0;
                // Legacy index with no 12000 type. The 201 type is removed, and 12000 is inserted
                // before the first type above 12000 or at the end. The config data is dropped and
                // a 4-byte zero part takes its slot, one slot further left when the insertion
                // point lies past the removed 201 entry. Example: types 10, 20 (config), 201,
                // 40001 give types 10, 20, 12000, 40001 with parts p0, zero, p2, p3.
                if (HasLegacyIndex && !hasPlaceholder)
                {
                    newTypes.RemoveAt(taggedIndex);
                    int insertAt = newTypes.Count;
                    for (int index = 0; index < newTypes.Count; index++)
                    {
                        if (newTypes[index] <= 12000)
                            continue;
                        insertAt = index;
                        break;
                    }
                    newTypes.Insert(insertAt, 12000);
                    for (int index = 0; index < count; index++)
                    {
                        if (index != configIndex)
                            parts.Add(CopySegment(data, offsets[index], checked(offsets[checked(index + 1)] - offsets[index])));
                    }
                    int placeholderAt = checked(configIndex - (insertAt > taggedIndex ? 1 : 0));
                    // Clamped to the ends of parts so the insert cannot throw.
                    if (placeholderAt < 0)
                        placeholderAt = 0;
                    if (placeholderAt > parts.Count)
                        placeholderAt = parts.Count;
                    parts.Insert(placeholderAt, new byte[4]);
                    return BuildTable(data, newTypes.ToArray(), parts);
                }
                // Config first and 201 last: the config data becomes 4 zero bytes and 201 is
                // renamed 12000, so every slot is kept.
                if (configIndex == 0 && taggedIndex == count - 1)
                {
                    for (int index = 0; index < count; index++)
                        parts.Add(index == configIndex ? new byte[4] : CopySegment(data, offsets[index], checked(offsets[index + 1] - offsets[index])));
                    newTypes[taggedIndex] = 12000;
                    return BuildTable(data, newTypes.ToArray(), parts);
                }
                // Otherwise the config part and the 201 type are both removed. Where they sit at
                // different slots, each part between them pairs with the type one slot lower. For
                // example, config at 1 and 201 at 3 leave parts p0, p2, p3 under types t0, t1, t2.
                for (int index = 0; index < count; index++)
                {
                    if (index != configIndex)
                        parts.Add(CopySegment(data, offsets[index], checked(offsets[index + 1] - offsets[index])));
                }
                newTypes.RemoveAt(taggedIndex);
                if (newTypes.Count != parts.Count)
                    return data;
                // A trailing 16015 becomes 12000 when no 12000 exists.
                if (!hasPlaceholder && newTypes.Count != 0 && newTypes[checked(newTypes.Count - 1)] == 16015)
                    newTypes[checked(newTypes.Count - 1)] = 12000;
                // Type-30 parts of 22 or 49 bytes and type-40000 parts of 94 bytes each grow by 8
                // bytes, which Array.Resize fills with zeros.
                for (int index = 0; index < newTypes.Count; index++)
                {
                    if (newTypes[index] == 30)
                    {
                        if (parts[index].Length == 22 || parts[index].Length == 49)
                        {
                            byte[] grown = parts[index];
                            Array.Resize(ref grown, checked(grown.Length + 8));
                            parts[index] = grown;
                        }
                    }
                    if (newTypes[index] == 40000 && parts[index].Length == 94)
                    {
                        byte[] grown = parts[index];
                        Array.Resize(ref grown, 102);
                        parts[index] = grown;
                    }
                }
                return BuildTable(data, newTypes.ToArray(), parts);
            }
            // Seven-part layout ending in 12000 and 16015, with VersionMarker in the type-30 part,
            // a 4-byte type-100 part and an 8-byte 201 part. The type-30 text and the 201 entry
            // are dropped. Type 30 gets the type-100 word minus one, and type 100 gets four zero
            // bytes followed by the 201 part's second word minus one. Example: words 5 and 3 give
            // 4 and 00 00 00 00 02 00 00 00.
            if (count == 7 && types[0] == 10 && types[1] == 20 && types[2] == 30 && types[3] == 100 && types[4] == 201 && types[5] == 12000 && types[6] == 16015 && ContainsText(data, offsets[2], offsets[3], Strings.VersionMarker()) && checked(offsets[4] - offsets[3]) == 4 && checked(offsets[5] - offsets[4]) == 8)
            {
                uint firstValue = System.BitConverter.ToUInt32(data, offsets[3]);
                uint secondValue = System.BitConverter.ToUInt32(data, checked(offsets[4] + 4));
                // A zero value leaves the table unchanged, so neither subtraction wraps.
                if (firstValue == 0 || secondValue == 0)
                    return data;
                byte[] lastPart = CopySegment(data, offsets[6], checked(offsets[7] - offsets[6]));
                // A 16015 part whose first word is 4 gets 1 there instead.
                if (lastPart.Length >= 4 * 1 && System.BitConverter.ToUInt32(lastPart, 0) == 4)
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(1), 0, lastPart, 0, 4);
                uint decremented = secondValue - 1;
                return BuildTable(data, new int[]
                {
                    10,
                    20,
                    30,
                    100,
                    12000,
                    16015
                }, new List<byte[]>
                {
                    CopySegment(data, offsets[0], checked(offsets[1] - offsets[0])),
                    CopySegment(data, offsets[1], checked(offsets[2] - offsets[1])),
                    System.BitConverter.GetBytes(checked(firstValue - 1)),
                    new byte[]
                    {
                        0,
                        0,
                        0,
                        0,
                        (byte)(decremented & 255),
                        (byte)(decremented >> 8 & 255),
                        (byte)(decremented >> 16 & 255),
                        (byte)(decremented >> 24 & 255)
                    },
                    CopySegment(data, offsets[5], checked(offsets[6] - offsets[5])),
                    lastPart
                });
            }
            // Seven-part layout ending in 12000 and 14001. Type 30 gets the type-100 counter minus
            // one. Type 100 gets the 201 block after PatchEntryBlock, with the rest of the
            // type-100 part after its counter appended. The 12000 and 14001 parts follow, each
            // with a leading word 7 turned into 6. Example: a type-100 part [3, X] and a 201 block
            // [A, 5, Y] give type 30 = 2 and type 100 = [0, 4, Y, X].
            if (count == 7 && types[0] == 10 && types[1] == 20 && types[2] == 30 && types[3] == 100 && types[4] == 201 && types[5] == 12000 && types[6] == 14001 && ContainsText(data, offsets[2], offsets[3], Strings.VersionMarker()))
            {
                var parts = new List<byte[]>();
                parts.Add(CopySegment(data, offsets[0], checked(offsets[1] - offsets[0])));
                parts.Add(CopySegment(data, offsets[1], checked(offsets[2] - offsets[1])));
                byte[] counterPart = CopySegment(data, offsets[3], checked(offsets[4] - offsets[3]));
                // A short or zero counter leaves the table unchanged.
                if (counterPart.Length < 4 * 1)
                    return data;
                uint counter = System.BitConverter.ToUInt32(counterPart, 0);
                if (counter == 0)
                    return data;
                parts.Add(System.BitConverter.GetBytes(checked(counter - 1)));
                byte[] entryBlock = CopySegment(data, offsets[4], checked(offsets[5] - offsets[4]));
                PatchEntryBlock(entryBlock);
                var merged = new byte[checked(entryBlock.Length + counterPart.Length - 4 * 1)];
                System.Buffer.BlockCopy(entryBlock, 0, merged, 0, entryBlock.Length);
                System.Buffer.BlockCopy(counterPart, 4 * 1, merged, entryBlock.Length, checked(counterPart.Length - 4 * 1));
                parts.Add(merged);
                byte[] sixthPart = CopySegment(data, offsets[5], checked(offsets[6] - offsets[5]));
                byte[] seventhPart = CopySegment(data, offsets[6], checked(offsets[7] - offsets[6]));
                if (sixthPart.Length >= 4 * 1 && System.BitConverter.ToUInt32(sixthPart, 0) == 7)
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(6), 0, sixthPart, 0, 4);
                if (seventhPart.Length >= 4 * 1 && System.BitConverter.ToUInt32(seventhPart, 0) == 7)
                    System.Buffer.BlockCopy(System.BitConverter.GetBytes(6), 0, seventhPart, 0, 4);
                parts.Add(sixthPart);
                parts.Add(seventhPart);
                return BuildTable(data, new int[]
                {
                    10,
                    20,
                    30,
                    100,
                    12000,
                    14001
                }, parts);
            }
            // Last resort. The config slot is either the first part of a six-part layout whose
            // type-10 part holds HeaderMarker, or the single type-20 part holding both braces as
            // bytes or as UTF-16. Two candidates or none leave the table unchanged.
            int configSlot = -1;
            bool headerLayout = count == 6 && types[0] == 10 && types[1] == 20 && types[2] == 30 && types[3] == 100 && types[4] == 201 && types[5] == 12000 && ContainsText(data, offsets[0], offsets[1], Strings.HeaderMarker());
            if (headerLayout)
                configSlot = 0;
            for (int slot = 0; !headerLayout && slot < count; slot++)
            {
                if (types[slot] == 20 && (ContainsChar(data, offsets[slot], offsets[checked(slot + 1)], '{') || ContainsWideChar(data, offsets[slot], offsets[checked(slot + 1)], '{')) && (ContainsChar(data, offsets[slot], offsets[checked(slot + 1)], '}') || ContainsWideChar(data, offsets[slot], offsets[checked(slot + 1)], '}')))
                {
                    if (configSlot >= 0)
                        return data;
                    configSlot = slot;
                }
            }
            if (configSlot < 0)
                return data;
            List<byte[]> keptParts = new List<byte[]>();
            List<int> keptTypes = new List<int>();
            // dropConfig removes both the part and the type when the config slot is the 201 slot.
            // addPlaceholder is false only when the last type is 16015 and the 201 slot is not
            // last. In that case the config part is omitted and the type right after the 201 slot
            // is dropped, keeping both lists the same length. Every kept 201 type is written as
            // 12000.
            bool dropConfig = configSlot == taggedIndex;
            bool addPlaceholder = taggedIndex == count - 1 || types[checked(count - 1)] != 16015;
            int skippedType = addPlaceholder ? -1 : checked(taggedIndex + 1);
            for (int slot = 0; slot < count; slot++)
            {
                if (dropConfig && slot == configSlot)
                    continue;
                // In the header layout the final 12000 part is dropped. For example, types 10, 20,
                // 30, 100, 201, 12000 become 10, 20, 30, 100, 12000, with a zero placeholder
                // replacing the type-10 part.
                if (headerLayout && slot == count - 1)
                    continue;
                int length = checked(offsets[checked(slot + 1)] - offsets[slot]);
                byte[] part = new byte[length];
                System.Buffer.BlockCopy(data, offsets[slot], part, 0, length);
                if (slot == configSlot)
                {
                    if (addPlaceholder)
                        keptParts.Add(new byte[4]);
                }
                else
                    keptParts.Add(part);
                if (slot == skippedType)
                    continue;
                keptTypes.Add(types[slot] == 201 ? 12000 : types[slot]);
            }
            // Unequal part and type counts leave the table unchanged. This happens when dropConfig
            // and a skipped type both apply.
            if (keptParts.Count != keptTypes.Count)
                return data;
            int keptCount = keptParts.Count;
            // The table is written here directly. Header words 0, 1 and 3 get the total length,
            // the count and the types offset, and the other header words are copied from data.
            int keptDataStart = checked(20 + 4 * (keptCount + 1) + 4 * keptCount);
            List<int> keptOffsets = new List<int>
            {
                keptDataStart
            };
            foreach (byte[] part in keptParts)
                keptOffsets.Add(checked(keptOffsets[checked(keptOffsets.Count - 1)] + part.Length));
            using (var output = new MemoryStream())
            {
                byte[] header = new byte[20];
                System.Buffer.BlockCopy(data, 0, header, 0, header.Length);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(keptOffsets[checked(keptOffsets.Count - 1)]), 0, header, 0, 4);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(keptCount), 0, header, 4, 4);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(checked(20 + 4 * (keptCount + 1))), 0, header, checked(4 * 3), 4);
                output.Write(header, 0, header.Length);
                foreach (int offset in keptOffsets)
                    ArchiveRewriter.WriteUInt32(output, (uint)offset);
                foreach (int type in keptTypes)
                    ArchiveRewriter.WriteUInt32(output, (uint)type);
                foreach (byte[] part in keptParts)
                    output.Write(part, 0, part.Length);
                return output.ToArray();
            }
        }
        /// <summary>
        /// True only with HasLegacyIndex, a valid layout, at least one 201 type and exactly one
        /// config-like part.
        /// </summary>
        private static bool HasOneTaggedChunk(byte[] data)
        {
            // Uses the same layout checks as NormalizeContainer, and any failure gives false.
            if (!HasLegacyIndex || data == null || data.Length < checked(4 * 9))
                return false;
            int count = System.BitConverter.ToInt32(data, checked(4 * 1));
            if (count < 2 || count > 64)
                return false;
            int typesOffset = checked(20 + 4 * (count + 1));
            int dataStart = checked(typesOffset + 4 * count);
            if (dataStart > data.Length)
                return false;
            int[] offsets = new int[checked(count + 1)];
            for (int index = 0; index <= count; index++)
            {
                offsets[index] = System.BitConverter.ToInt32(data, checked(20 + 4 * index));
                if (offsets[index] < dataStart || offsets[index] > data.Length || index > 0 && offsets[index] < offsets[checked(index - 1)])
                    return false;
            }
            if (offsets[0] != dataStart || offsets[count] != data.Length)
                return false;
            bool hasTagged = false;
            int configCount = 0;
            // Config detection runs over every part, not only the 201 one, so a config-like part
            // of another type also counts.
            for (int index = 0; index < count; index++)
            {
                int type = System.BitConverter.ToInt32(data, checked(typesOffset + 4 * index));
                hasTagged |= type == 201;
                if (LooksLikeConfigData(data, offsets[index], offsets[checked(index + 1)]))
                    configCount++;
            }
            return hasTagged && configCount == 1;
        }
        /// <summary>
        /// True for a table that passes HasOneTaggedChunk and has no type-12000 entry yet. The
        /// count and types offset are read again without checks because HasOneTaggedChunk has
        /// already validated them.
        /// </summary>
        private static bool IsPlainContainer(byte[] data)
        {
            if (!HasOneTaggedChunk(data))
                return false;
            int count = System.BitConverter.ToInt32(data, checked(4 * 1));
            int typesOffset = checked(20 + 4 * (count + 1));
            for (int index = 0; index < count; index++)
            {
                if (System.BitConverter.ToInt32(data, checked(typesOffset + 4 * index)) == 12000)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Inserts a 24-byte header after the first word: a kind word (2400 for the primary hashed
        /// tag, 11 otherwise), the value 16, and the 16-byte MD5 of everything after the first
        /// word. A 12-byte input w0 w1 w2 becomes 36 bytes: w0, kind, 16, hash, w1, w2. Payloads
        /// that already show kind and 16 in words 1 and 2 are returned as is, so a second pass adds
        /// nothing. Inputs under 8 bytes pass through.
        /// </summary>
        private static byte[] AddChecksumHeader(string tag, byte[] data)
        {
            if (data == null || data.Length < 4 * 2)
                return data;
            int kind = tag == Strings.PrimaryHashedTag() ? 2400 : 11;
            if (data.Length >= 4 * 7 && System.BitConverter.ToInt32(data, checked(4 * 1)) == kind && System.BitConverter.ToInt32(data, checked(4 * 2)) == 16)
                return data;
            byte[] body = CopySegment(data, checked(4 * 1), checked(data.Length - 4 * 1));
            byte[] hash;
            using (HashAlgorithm hasher = MD5.Create())
                hash = hasher.ComputeHash(body);
            byte[] result = new byte[checked(data.Length + 24)];
            System.Buffer.BlockCopy(data, 0, result, 0, 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(kind), 0, result, checked(4 * 1), 4);
            System.Buffer.BlockCopy(System.BitConverter.GetBytes(16), 0, result, checked(4 * 2), 4);
            System.Buffer.BlockCopy(hash, 0, result, checked(4 * 3), 16);
            System.Buffer.BlockCopy(data, 4 * 1, result, checked(4 * 7), checked(data.Length - 4 * 1));
            return result;
        }
        /// <summary>
        /// Adds a type-12000 entry with a 4-byte zero part to a typed-part table that has none. It
        /// returns data unchanged if 12000 is already present or the layout fails the usual checks.
        /// Unlike NormalizeContainer it accepts counts of 0 and 1. The type goes before the first
        /// type above 12000, or last, and the part normally takes the same slot.
        /// </summary>
        private static byte[] InsertPlaceholderChunk(byte[] data)
        {
            if (data == null || data.Length < checked(4 * 6))
                return data;
            int count = System.BitConverter.ToInt32(data, checked(4 * 1));
            if (count < 0 || count > 64)
                return data;
            int typesOffset = checked(20 + 4 * (count + 1));
            int dataStart = checked(typesOffset + 4 * count);
            if (dataStart > data.Length)
                return data;
            int[] offsets = new int[checked(count + 1)];
            for (int index = 0; index <= count; index++)
            {
                offsets[index] = System.BitConverter.ToInt32(data, checked(20 + index * 4));
                if (offsets[index] < dataStart || offsets[index] > data.Length || index > 0 && offsets[index] < offsets[checked(index - 1)])
                    return data;
            }
            if (offsets[0] != dataStart || offsets[count] != data.Length)
                return data;
            int[] types = new int[count];
            int typeSlot = count;
            for (int index = 0; index < count; index++)
            {
                types[index] = System.BitConverter.ToInt32(data, checked(typesOffset + index * 4));
                if (types[index] == 12000)
                    return data;
                // typeSlot keeps the first type above 12000 that is found, and later types do not
                // change it.
                if (typeSlot == count && types[index] > 12000)
                    typeSlot = index;
            }
            int newCount = count + 1;
            int newDataStart = checked(20 + 4 * (newCount + 1) + 4 * newCount);
            List<byte[]> parts = new List<byte[]>();
            for (int index = 0; index < count; index++)
            {
                int length = checked(offsets[checked(index + 1)] - offsets[index]);
                byte[] part = new byte[length];
                System.Buffer.BlockCopy(data, offsets[index], part, 0, length);
                parts.Add(part);
            }
            int partSlot = typeSlot;
            // Four layouts place the zero part away from the type slot, so an existing part moves
            // under a neighbouring type. Example: a legacy single type 100 gives types 100, 12000
            // with parts zero, p0, which puts the old 100 data under 12000. Types 1000, 2000,
            // 40050 give 1000, 2000, 12000, 40050 with parts p0, zero, p1, p2.
            if (HasLegacyIndex && count == 1 && types[0] == 19130)
                partSlot = 1;
            else if (HasLegacyIndex && count == 1 && types[0] == 100)
                partSlot = 0;
            else if (count == 3 && types[0] == 1000 && types[1] == 2000 && types[2] == 40050)
                partSlot = typeSlot - 1;
            else if (count == 3 && types[0] == 2000 && types[1] == 16001 && types[2] == 40050)
                partSlot = typeSlot + 1;
            parts.Insert(partSlot, new byte[4]);
            using (var output = new MemoryStream())
            {
                byte[] header = new byte[20];
                System.Buffer.BlockCopy(data, 0, header, 0, 20);
                // The total length covers the header, both arrays and all parts, and goes into
                // header word 0. Words 1 and 3 get the new count and the types offset.
                int totalLength = newDataStart;
                foreach (byte[] part in parts)
                    totalLength += part.Length;
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(totalLength), 0, header, 0, 4);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(newCount), 0, header, 4, 4);
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(checked(20 + 4 * (newCount + 1))), 0, header, checked(4 * 3), 4);
                output.Write(header, 0, header.Length);
                int offset = newDataStart;
                ArchiveRewriter.WriteUInt32(output, (uint)offset);
                foreach (byte[] part in parts)
                {
                    offset += part.Length;
                    ArchiveRewriter.WriteUInt32(output, (uint)offset);
                }
                for (int index = 0; index < newCount; index++)
                    ArchiveRewriter.WriteUInt32(output, (uint)(index == typeSlot ? 12000 : types[index < typeSlot ? index : checked(index - 1)]));
                foreach (byte[] part in parts)
                    output.Write(part, 0, part.Length);
                return output.ToArray();
            }
        }
        /// <summary>
        /// Decides whether data[start, end) holds config, trying five forms in order. The first is
        /// UTF-8 text with both braces and one of the four config keys. The second is exactly 10
        /// bytes: words 1 and 2, then '{' and '}'. The third is word 1 and a length equal to length
        /// - 8, then text from '{' to a final '}'. The fourth is a UTF-16 string with a character
        /// count, and the fifth is even-length UTF-16 text with braces and a key. Ranges under 4
        /// bytes never count.
        /// </summary>
        private static bool LooksLikeConfigData(byte[] data, int start, int end)
        {
            if (data == null || start < 0 || end <= start || end > data.Length || checked(end - start) < 4)
                return false;
            int length = checked(end - start);
            string text = System.Text.Encoding.UTF8.GetString(data, start, length);
            if (text.IndexOf('{') >= 0 && text.IndexOf('}') >= 0 && (text.IndexOf(Strings.ConfigKeyOne(), System.StringComparison.Ordinal) >= 0 || text.IndexOf(Strings.ConfigKeyTwo(), System.StringComparison.Ordinal) >= 0 || text.IndexOf(Strings.ConfigKeyThree(), System.StringComparison.Ordinal) >= 0 || text.IndexOf(Strings.ConfigKeyFour(), System.StringComparison.Ordinal) >= 0))
                return true;
            if (length == checked(4 * 2 + 2) && System.BitConverter.ToInt32(data, start) == 1 && System.BitConverter.ToInt32(data, checked(start + 4)) == 2 && data[checked(start + 4 * 2)] == 123 && data[checked(start + 9)] == 125)
                return true;
            if (length >= checked(4 * 2 + 2) && System.BitConverter.ToInt32(data, start) == 1 && System.BitConverter.ToInt32(data, checked(start + 4)) == checked(length - checked(4 * 2)) && data[checked(start + 4 * 2)] == 123 && data[checked(end - 1)] == 125)
                return true;
            // Example of this form: 14 bytes holding word 1, count 3, then '{', '}' and a zero
            // character in UTF-16.
            if (length >= checked(4 * 3 + 2) && (length & 1) == 0 && System.BitConverter.ToInt32(data, start) == 1)
            {
                int charCount = System.BitConverter.ToInt32(data, checked(start + 4));
                int byteCount = checked(length - checked(4 * 2));
                if (charCount > 0 && checked(charCount * 2) == byteCount && data[checked(start + 4 * 2)] == 123 && data[checked(start + 4 * 2 + 1)] == 0 && data[checked(end - 4)] == 125 && data[checked(end - 3)] == 0 && data[checked(end - 2)] == 0 && data[checked(end - 1)] == 0)
                    return true;
            }
            if ((length & 1) != 0)
                return false;
            string wideText = System.Text.Encoding.Unicode.GetString(data, start, length);
            return wideText.IndexOf('{') >= 0 && wideText.IndexOf('}') >= 0 && (wideText.IndexOf(Strings.ConfigKeyOne(), System.StringComparison.Ordinal) >= 0 || wideText.IndexOf(Strings.ConfigKeyTwo(), System.StringComparison.Ordinal) >= 0 || wideText.IndexOf(Strings.ConfigKeyThree(), System.StringComparison.Ordinal) >= 0 || wideText.IndexOf(Strings.ConfigKeyFour(), System.StringComparison.Ordinal) >= 0);
        }
        /// <summary>
        /// True when text occurs in data[start, end), read as UTF-8 or, for an even byte count,
        /// as UTF-16 (the two forms LooksLikeConfigData accepts).
        /// </summary>
        private static bool ContainsText(byte[] data, int start, int end, string text)
        {
            if (data == null || string.IsNullOrEmpty(text) || start < 0 || end <= start || end > data.Length)
                return false;
            int length = checked(end - start);
            if (System.Text.Encoding.UTF8.GetString(data, start, length).IndexOf(text, System.StringComparison.Ordinal) >= 0)
                return true;
            return (length & 1) == 0 && System.Text.Encoding.Unicode.GetString(data, start, length).IndexOf(text, System.StringComparison.Ordinal) >= 0;
        }
        /// <summary>
        /// Byte scan for an ASCII character. Values above 127 give false. An empty or reversed
        /// range gives false because the loop never runs.
        /// </summary>
        private static bool ContainsChar(byte[] data, int start, int end, char value)
        {
            if (data == null || value > 127 || start < 0 || end > data.Length)
                return false;
            for (int index = start; index < end; index++)
            {
                if (data[index] == value)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Looks for the UTF-16LE form of value at even distances from start.
        /// </summary>
        private static bool ContainsWideChar(byte[] data, int start, int end, char value)
        {
            if (data == null || start < 0 || end > data.Length)
                return false;
            // A trailing odd byte is ignored.
            for (int index = start; index + 1 < end; index += 2)
            {
                if (data[index] == (byte)value && data[index + 1] == (byte)(value >> 8))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// The config slice gets the marker only where ArchiveRewriter would set it itself
        /// (MarkLinkableTable): a template section whose text holds the template table. The
        /// 15-to-14 pass then finds and clears it.
        /// </summary>
        private static bool HasLegacyMarker(byte[] data, int start, int end)
        {
            // The range is checked before CopySegment, so bad bounds give false.
            if (data == null || start < 0 || end <= start || end > data.Length)
                return false;
            return ArchiveRewriter.IsTemplateSection(data, start, end) && ArchiveRewriter.IsTemplateTable(CopySegment(data, start, checked(end - start)));
        }
        /// <summary>
        /// The 201 block becomes the head of the type-100 part, as in the 16015 layout: its first
        /// word is cleared and its second word goes down by one. A zero second word is left as it
        /// is instead of wrapping.
        /// </summary>
        private static void PatchEntryBlock(byte[] block)
        {
            // Blocks under 8 bytes are left untouched.
            if (block == null || block.Length < 4 * 2)
                return;
            System.Array.Clear(block, 0, 4);
            uint value = System.BitConverter.ToUInt32(block, 4);
            if (value != 0)
                System.Buffer.BlockCopy(System.BitConverter.GetBytes(value - 1), 0, block, 4, 4);
        }
        /// <summary>
        /// The rest of TransformBlob's record branch for RebuildChunks, without the legacy
        /// header restore and the retry: convert, carry the legacy fields, remap the entries,
        /// renumber, then validate against DefaultId.
        /// </summary>
        private static byte[] PatchImageData(byte[] data)
        {
            // HasManifestEntries looks at the unconverted data. When it finds none, the entries
            // are remapped with 0 instead of MainId.
            bool ownEntries = HasManifestEntries(data);
            byte[] converted = ConvertRecords(data);
            if (HasLegacyIndex)
                converted = PreserveFields(data, converted);
            converted = RemapEntries(converted, ownEntries ? MainId : 0u);
            // Expansion runs only for format 21 or later, with NeedsRebuild set and a non-null
            // conversion result.
            if (FormatVersion >= 21 && NeedsRebuild && converted != null)
                converted = ExpandRecords(converted);
            ValidateRecords(converted, DefaultId);
            return converted;
        }
    }
}
