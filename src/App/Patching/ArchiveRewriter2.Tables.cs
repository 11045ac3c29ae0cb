using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Resources;

namespace App.Patching
{
	internal static partial class ArchiveRewriter2
	{
		private static byte[] RewriteVersionedTable(byte[] data)
		{
			if (!HasLegacyIndex || data == null || data.Length < 36)
			{
				return data;
			}
			int count = BitConverter.ToInt32(data, 4);
			if (count < 1 || count > 64)
			{
				return data;
			}
			// Table layout: a 20-byte header with the section count at offset 4, count+1 ascending
			// end offsets from offset 20, then count section ids, then the section bodies.
			// Example: 3 sections put the ids at 36 and the data at 48.
			int idsOffset = 20 + 4 * (count + 1);
			int bodyOffset = idsOffset + 4 * count;
			if (bodyOffset > data.Length)
			{
				return data;
			}
			int[] offsets = new int[count + 1];
			int[] sectionIds = new int[count];
			for (int i = 0; i <= count; i++)
			{
				offsets[i] = BitConverter.ToInt32(data, 20 + i * 4);
				// Offsets must stay inside the data and never decrease, and the first and last
				// must bound the body exactly; otherwise the input is returned unchanged.
				if (offsets[i] < bodyOffset || offsets[i] > data.Length || (i > 0 && offsets[i] < offsets[i - 1]))
				{
					return data;
				}
			}
			if (offsets[0] != bodyOffset || offsets[count] != data.Length)
			{
				return data;
			}
			int target = -1;
			for (int j = 0; j < count; j++)
			{
				sectionIds[j] = BitConverter.ToInt32(data, idsOffset + j * 4);
				int size = offsets[j + 1] - offsets[j];
				if (size >= 49)
				{
					uint pointCount = BitConverter.ToUInt32(data, offsets[j]);
					// A point table whose size is exactly a 4-byte count plus 9 bytes per point.
					// Example: 5 points take 49 bytes, which is where the 49-byte minimum comes
					// from.
					if (pointCount >= 5u && pointCount <= 100000u && 4 + pointCount * 9 == size)
					{
						// Two candidate sections make the target ambiguous, so nothing is changed.
						if (target >= 0)
						{
							return data;
						}
						target = j;
					}
				}
			}
			if (target < 0)
			{
				return data;
			}
			List<byte[]> sections = new List<byte[]>(count);
			for (int k = 0; k < count; k++)
			{
				byte[] section = CopySegment(data, offsets[k], offsets[k + 1] - offsets[k]);
				if (k == target)
				{
					// The extra 8 bytes are appended as zeros.
					Array.Resize(ref section, section.Length + 8);
				}
				sections.Add(section);
			}
			return BuildTable(data, sectionIds, sections);
		}

		private static byte[] RewriteFlaggedTable(byte[] data)
		{
			if (!HasLegacyIndex || data == null || data.Length < 80)
			{
				return data;
			}
			int count = BitConverter.ToInt32(data, 4);
			if (count < 6 || count > 12)
			{
				return data;
			}
			int idsOffset = 20 + 4 * (count + 1);
			int bodyOffset = idsOffset + 4 * count;
			if (bodyOffset > data.Length)
			{
				return data;
			}
			int[] offsets = new int[count + 1];
			int[] sectionIds = new int[count];
			bool has40070 = false;
			int target = -1;
			for (int i = 0; i <= count; i++)
			{
				offsets[i] = BitConverter.ToInt32(data, 20 + i * 4);
				if (offsets[i] < bodyOffset || offsets[i] > data.Length || (i > 0 && offsets[i] < offsets[i - 1]))
				{
					return data;
				}
			}
			if (offsets[0] != bodyOffset || offsets[count] != data.Length)
			{
				return data;
			}
			for (int j = 0; j < count; j++)
			{
				sectionIds[j] = BitConverter.ToInt32(data, idsOffset + j * 4);
				// Id 40070 must be present somewhere before any section is replaced.
				has40070 |= sectionIds[j] == 40070;
				int size = offsets[j + 1] - offsets[j];
				if ((sectionIds[j] != 12000 && sectionIds[j] != 40001) || size != 24)
				{
					continue;
				}
				bool allZero = true;
				// A 24-byte section of id 12000 or 40001 qualifies only if everything after its
				// first two words is zero.
				for (int k = offsets[j] + 8; k < offsets[j + 1]; k++)
				{
					allZero &= data[k] == 0;
				}
				if (allZero)
				{
					if (target >= 0)
					{
						return data;
					}
					target = j;
				}
			}
			if (!(has40070 && target >= 0))
			{
				return data;
			}
			int targetOffset = offsets[target];
			// Its two non-zero leading words are each written twice into the 57-byte replacement
			// at offsets 12/20 and 24/32.
			uint firstWord = BitConverter.ToUInt32(data, targetOffset);
			uint secondWord = BitConverter.ToUInt32(data, targetOffset + 4);
			if (firstWord == 0 || secondWord == 0)
			{
				return data;
			}
			byte[] replacement = new byte[57];
			replacement[0] = 5;
			Buffer.BlockCopy(BitConverter.GetBytes(firstWord), 0, replacement, 12, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(firstWord), 0, replacement, 20, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(secondWord), 0, replacement, 24, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(secondWord), 0, replacement, 32, 4);
			replacement[44] = 12;
			replacement[45] = 68;
			replacement[46] = 68;
			replacement[47] = 68;
			replacement[48] = 72;
			List<byte[]> sections = new List<byte[]>(count);
			for (int l = 0; l < count; l++)
			{
				sections.Add((l == target) ? replacement : CopySegment(data, offsets[l], offsets[l + 1] - offsets[l]));
			}
			byte[] table = BuildTable(data, sectionIds, sections);
			// Overwrites header offset 16 after rebuilding, so BuildTable's copy of that field is
			// replaced.
			Buffer.BlockCopy(BitConverter.GetBytes(3), 0, table, 16, 4);
			return table;
		}

		private static byte[] RewriteOrderedTable(byte[] data)
		{
			if (data == null || data.Length < 36)
			{
				return data;
			}
			int count = BitConverter.ToInt32(data, 4);
			if (count < 1 || count > 64)
			{
				return data;
			}
			int idsOffset = 20 + 4 * (count + 1);
			int bodyOffset = idsOffset + 4 * count;
			if (bodyOffset > data.Length)
			{
				return data;
			}
			int[] offsets = new int[count + 1];
			int[] sectionIds = new int[count];
			for (int i = 0; i <= count; i++)
			{
				offsets[i] = BitConverter.ToInt32(data, 20 + i * 4);
			}
			if (offsets[0] != bodyOffset || offsets[count] != data.Length)
			{
				return data;
			}
			int target = -1;
			for (int j = 0; j < count; j++)
			{
				if (offsets[j] > offsets[j + 1])
				{
					return data;
				}
				sectionIds[j] = BitConverter.ToInt32(data, idsOffset + j * 4);
				int size = offsets[j + 1] - offsets[j];
				// When several sections match, the last one wins, unlike the stricter methods that
				// reject duplicates.
				if (sectionIds[j] == 30 && (size == 22 || size == 49))
				{
					target = j;
				}
			}
			if (target < 0)
			{
				return data;
			}
			List<byte[]> sections = new List<byte[]>();
			for (int k = 0; k < count; k++)
			{
				byte[] section = CopySegment(data, offsets[k], offsets[k + 1] - offsets[k]);
				if (k == target)
				{
					Array.Resize(ref section, section.Length + 8);
				}
				sections.Add(section);
			}
			return BuildTable(data, sectionIds, sections);
		}

		/// <summary>
		/// Writes a fresh table: the header is copied from data with total size, count and the
		/// id-array offset refreshed, then cumulative end offsets, ids and bodies. Sections must
		/// line up one-to-one with sectionIds.
		/// </summary>
		private static byte[] BuildTable(byte[] data, int[] sectionIds, List<byte[]> sections)
		{
			int count = sectionIds.Length;
			int bodyOffset = 20 + 4 * (count + 1) + 4 * count;
			int totalSize = bodyOffset;
			foreach (byte[] section in sections)
			{
				totalSize += section.Length;
			}
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] header = new byte[20];
				Buffer.BlockCopy(data, 0, header, 0, 20);
				Buffer.BlockCopy(BitConverter.GetBytes(totalSize), 0, header, 0, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(count), 0, header, 4, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(20 + 4 * (count + 1)), 0, header, 12, 4);
				memoryStream.Write(header, 0, header.Length);
				int end = bodyOffset;
				ArchiveRewriter.WriteUInt32(memoryStream, (uint)end);
				foreach (byte[] section in sections)
				{
					end += section.Length;
					ArchiveRewriter.WriteUInt32(memoryStream, (uint)end);
				}
				foreach (int id in sectionIds)
				{
					ArchiveRewriter.WriteUInt32(memoryStream, (uint)id);
				}
				foreach (byte[] section in sections)
				{
					memoryStream.Write(section, 0, section.Length);
				}
				return memoryStream.ToArray();
			}
		}

		/// <summary>
		/// Fills missing samples in place, in three passes: a cubic estimate for isolated gaps,
		/// linear fill for gap runs, then interpolation or extrapolation for what remains. The
		/// layout is a 4-byte count, then 8 bytes per point. The first and last points are never
		/// filled by the first two passes.
		/// </summary>
		private static void SmoothCurveValues(byte[] data)
		{
			if (data == null || data.Length < 31)
			{
				return;
			}
			int pointCount = BitConverter.ToInt32(data, 0);
			if (pointCount < 5 || pointCount > 100000 || data.Length < 4 + pointCount * 9)
			{
				return;
			}
			byte[] original = (byte[])data.Clone();
			for (int i = 2; i < pointCount - 2; i++)
			{
				for (int j = 0; j < 2; j++)
				{
					int pos = 4 + i * 8 + j * 4;
					// The value 2 marks a missing sample; each point holds two 4-byte channels, so
					// the same channel of the next point is 8 bytes on.
					if (BitConverter.ToInt32(original, pos) != 2)
					{
						continue;
					}
					int before2 = BitConverter.ToInt32(original, pos - 16);
					int before1 = BitConverter.ToInt32(original, pos - 8);
					int after1 = BitConverter.ToInt32(original, pos + 8);
					int after2 = BitConverter.ToInt32(original, pos + 16);
					// Only a sample whose four neighbours are all real values is replaced; any
					// neighbour equal to 2 leaves it for the gap passes below.
					if (before2 != 2 && before1 != 2 && after1 != 2 && after2 != 2)
					{
						// Cubic estimate (-a + 4b + 4c - d) / 6 from the values two and one slot
						// away on each side. Reads come from the clone so earlier writes in this
						// pass never feed later estimates.
						long estimate = (-(long)before2 + 4 * (long)before1 + 4 * (long)after1 - after2) / 6;
						if (estimate >= int.MinValue && estimate <= int.MaxValue)
						{
							Buffer.BlockCopy(BitConverter.GetBytes((int)estimate), 0, data, pos, 4);
						}
					}
				}
			}
			for (int k = 0; k < 2; k++)
			{
				int i = 1;
				while (i < pointCount - 1)
				{
					int pos = 4 + i * 8 + k * 4;
					if (BitConverter.ToInt32(data, pos) != 2)
					{
						i++;
						continue;
					}
					int runStart = i;
					for (; i < pointCount - 1; i++)
					{
						pos = 4 + i * 8 + k * 4;
						if (BitConverter.ToInt32(data, pos) != 2)
						{
							break;
						}
					}
					int runEnd = i - 1;
					// Runs of one sample are skipped here and left to the single-point pass below.
					if (runStart == runEnd)
					{
						continue;
					}
					int leftPos = 4 + (runStart - 1) * 8 + k * 4;
					int rightPos = 4 + (runEnd + 1) * 8 + k * 4;
					int leftValue = BitConverter.ToInt32(data, leftPos);
					int rightValue = BitConverter.ToInt32(data, rightPos);
					if (leftValue != 2 && rightValue != 2)
					{
						// Linear fill across a run of missing samples between two known ends.
						// Example: ends 10 and 40 with two gaps give divisor 3, so the gaps become
						// 20 and 30.
						int divisor = runEnd - runStart + 2;
						for (int l = runStart; l <= runEnd; l++)
						{
							long value = (long)leftValue + ((long)rightValue - (long)leftValue) * (l - runStart + 1) / divisor;
							int fillPos = 4 + l * 8 + k * 4;
							Buffer.BlockCopy(BitConverter.GetBytes((int)value), 0, data, fillPos, 4);
						}
					}
				}
			}
			for (int m = 0; m < 2; m++)
			{
				for (int n = 0; n < pointCount; n++)
				{
					int pos = 4 + n * 8 + m * 4;
					if (BitConverter.ToInt32(data, pos) != 2)
					{
						continue;
					}
					int left = -1;
					int right = -1;
					// Looks up to 8 points away on each side for the nearest known sample on the
					// same channel.
					for (int distance = 1; distance <= 8; distance++)
					{
						if (left < 0 && n - distance >= 0 && BitConverter.ToInt32(data, 4 + (n - distance) * 8 + m * 4) != 2)
						{
							left = n - distance;
						}
						if (right < 0 && n + distance < pointCount && BitConverter.ToInt32(data, 4 + (n + distance) * 8 + m * 4) != 2)
						{
							right = n + distance;
						}
					}
					long value;
					if (left >= 0 && right >= 0)
					{
						int leftValue = BitConverter.ToInt32(data, 4 + left * 8 + m * 4);
						int rightValue = BitConverter.ToInt32(data, 4 + right * 8 + m * 4);
						value = (long)leftValue + ((long)rightValue - (long)leftValue) * (n - left) / (right - left);
					}
					else if (right >= 0 && right + 1 < pointCount)
					{
						int rightValue = BitConverter.ToInt32(data, 4 + right * 8 + m * 4);
						int nextValue = BitConverter.ToInt32(data, 4 + (right + 1) * 8 + m * 4);
						if (nextValue == 2)
						{
							continue;
						}
						// With no known value before, extrapolates backwards from the slope
						// between the next two known points. Example: 50 then 60, two slots back,
						// gives 50 - 10*2 = 30.
						value = (long)rightValue - (long)(nextValue - rightValue) * (right - n);
					}
					else
					{
						if (left <= 0)
						{
							continue;
						}
						int leftValue = BitConverter.ToInt32(data, 4 + left * 8 + m * 4);
						int previousValue = BitConverter.ToInt32(data, 4 + (left - 1) * 8 + m * 4);
						if (previousValue == 2)
						{
							continue;
						}
						// With no known value after, extrapolates forwards from the last two
						// points. A left neighbour at index 0 has no earlier point, so it is
						// skipped.
						value = (long)leftValue + (long)(leftValue - previousValue) * (n - left);
					}
					// Results outside the int range are dropped and the marker stays in place.
					if (value >= int.MinValue && value <= int.MaxValue)
					{
						Buffer.BlockCopy(BitConverter.GetBytes((int)value), 0, data, pos, 4);
					}
				}
			}
		}

		private static byte[] RebuildHintTable(byte[] data)
		{
			if (data == null || data.Length < 36)
			{
				return data;
			}
			int count = BitConverter.ToInt32(data, 4);
			if (count < 1 || count > 64)
			{
				return data;
			}
			int idsOffset = 20 + 4 * (count + 1);
			int bodyOffset = idsOffset + 4 * count;
			if (bodyOffset > data.Length)
			{
				return data;
			}
			int[] offsets = new int[count + 1];
			int[] sectionIds = new int[count];
			int section100 = -1;
			bool has14001 = false;
			for (int i = 0; i <= count; i++)
			{
				offsets[i] = BitConverter.ToInt32(data, 20 + i * 4);
				if (offsets[i] < bodyOffset || offsets[i] > data.Length || (i > 0 && offsets[i] < offsets[i - 1]))
				{
					return data;
				}
			}
			for (int j = 0; j < count; j++)
			{
				sectionIds[j] = BitConverter.ToInt32(data, idsOffset + j * 4);
				if (sectionIds[j] == 100)
				{
					section100 = j;
				}
				if (sectionIds[j] == 14001)
				{
					has14001 = true;
				}
			}
			if (!has14001 || section100 < 0)
			{
				return data;
			}
			// Proceeds only on the exact six-section id sequence; the earlier id-100 and 14001
			// checks are implied by it.
			if (!(count == 6 && sectionIds[0] == 10 && sectionIds[1] == 20 && sectionIds[2] == 30 && sectionIds[3] == 100 && sectionIds[4] == 12000 && sectionIds[5] == 14001))
			{
				return data;
			}
			List<byte[]> sections = new List<byte[]>();
			for (int k = 0; k < count; k++)
			{
				int size = offsets[k + 1] - offsets[k];
				byte[] section = new byte[size];
				Buffer.BlockCopy(data, offsets[k], section, 0, size);
				if (k == section100)
				{
					Array.Resize(ref section, section.Length + 8);
				}
				if (sectionIds[k] == 30 && section.Length >= 4)
				{
					uint counter = BitConverter.ToUInt32(section, 0);
					if (counter != 0)
					{
						// In the id-30 section, decrements a non-zero leading counter by one; zero
						// stays zero.
						Buffer.BlockCopy(BitConverter.GetBytes(counter - 1), 0, section, 0, 4);
					}
				}
				sections.Add(section);
			}
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] header = new byte[20];
				Buffer.BlockCopy(data, 0, header, 0, 20);
				// The rebuild matches BuildTable except that header offsets 4 and 12 are kept as
				// copied, which holds only because the count does not change.
				int totalSize = 20 + 4 * (count + 1) + 4 * count;
				foreach (byte[] section in sections)
				{
					totalSize += section.Length;
				}
				Buffer.BlockCopy(BitConverter.GetBytes(totalSize), 0, header, 0, 4);
				memoryStream.Write(header, 0, header.Length);
				int end = 20 + 4 * (count + 1) + 4 * count;
				ArchiveRewriter.WriteUInt32(memoryStream, (uint)end);
				foreach (byte[] section in sections)
				{
					end += section.Length;
					ArchiveRewriter.WriteUInt32(memoryStream, (uint)end);
				}
				foreach (int id in sectionIds)
				{
					ArchiveRewriter.WriteUInt32(memoryStream, (uint)id);
				}
				foreach (byte[] section in sections)
				{
					memoryStream.Write(section, 0, section.Length);
				}
				return memoryStream.ToArray();
			}
		}

		private static byte[] BuildFixedHeaderTable(byte[] data)
		{
			if (data == null || data.Length < 80)
			{
				return data;
			}
			int count = BitConverter.ToInt32(data, 4);
			if (count != 5)
			{
				return data;
			}
			int idsOffset = 44;
			int[] sectionIds = new int[count];
			int[] offsets = new int[count + 1];
			for (int i = 0; i <= count; i++)
			{
				offsets[i] = BitConverter.ToInt32(data, 20 + i * 4);
			}
			for (int j = 0; j < count; j++)
			{
				sectionIds[j] = BitConverter.ToInt32(data, idsOffset + j * 4);
			}
			// A five-section layout ending in 16015 gets a four-byte zero section inserted as the
			// second entry and becomes six sections. Note that the id list given puts 12000 fifth
			// while the zero body is second.
			int[] layoutIds = new int[5] { 10, 20, 30, 100, 16015 };
			int[] layoutSizes = new int[5] { 4, 4, 8, 4, 4 };
			bool matchesLayout = true;
			for (int k = 0; k < count; k++)
			{
				if (sectionIds[k] != layoutIds[k] || offsets[k + 1] - offsets[k] != layoutSizes[k])
				{
					matchesLayout = false;
				}
			}
			if (matchesLayout)
			{
				return BuildTable(data, new int[6] { 10, 20, 30, 100, 12000, 16015 }, new List<byte[]>
				{
					CopySegment(data, offsets[0], 4),
					new byte[4],
					CopySegment(data, offsets[1], 4),
					CopySegment(data, offsets[2], 8),
					CopySegment(data, offsets[3], 4),
					CopySegment(data, offsets[4], 4)
				});
			}
			int[] otherLayoutIds = new int[5] { 10, 20, 30, 100, 12000 };
			int[] otherLayoutSizes = new int[5] { 4, 4, 8, 4, 4 };
			for (int l = 0; l < count; l++)
			{
				if (sectionIds[l] != otherLayoutIds[l] || offsets[l + 1] - offsets[l] != otherLayoutSizes[l])
				{
					return data;
				}
			}
			// The other accepted layout keeps only the first and fifth bodies; zero bodies take
			// their places and a new last section holds the value 3.
			List<byte[]> sections = new List<byte[]>
			{
				CopySegment(data, offsets[0], 4),
				new byte[4],
				new byte[4],
				new byte[8],
				CopySegment(data, offsets[4], 4),
				BitConverter.GetBytes(3)
			};
			int[] newIds = new int[6] { 10, 20, 30, 100, 12000, 16015 };
			int newCount = newIds.Length;
			int bodyOffset = 20 + 4 * (newCount + 1) + 4 * newCount;
			using (MemoryStream memoryStream = new MemoryStream())
			{
				byte[] header = CopySegment(data, 0, 20);
				int totalSize = bodyOffset;
				foreach (byte[] section in sections)
				{
					totalSize += section.Length;
				}
				Buffer.BlockCopy(BitConverter.GetBytes(totalSize), 0, header, 0, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(newCount), 0, header, 4, 4);
				Buffer.BlockCopy(BitConverter.GetBytes(20 + 4 * (newCount + 1)), 0, header, 12, 4);
				memoryStream.Write(header, 0, header.Length);
				int end = bodyOffset;
				ArchiveRewriter.WriteUInt32(memoryStream, (uint)end);
				foreach (byte[] section in sections)
				{
					end += section.Length;
					ArchiveRewriter.WriteUInt32(memoryStream, (uint)end);
				}
				foreach (int id in newIds)
				{
					ArchiveRewriter.WriteUInt32(memoryStream, (uint)id);
				}
				foreach (byte[] section in sections)
				{
					memoryStream.Write(section, 0, section.Length);
				}
				return memoryStream.ToArray();
			}
		}

		private static byte[] BuildCompactHeader(byte[] data)
		{
			if (data == null || data.Length != 78 || BitConverter.ToInt32(data, 4) != 3)
			{
				return data;
			}
			int[] offsets = new int[4];
			for (int i = 0; i < offsets.Length; i++)
			{
				offsets[i] = BitConverter.ToInt32(data, 20 + i * 4);
			}
			int idsOffset = 36;
			int[] sectionIds = new int[3];
			for (int j = 0; j < sectionIds.Length; j++)
			{
				sectionIds[j] = BitConverter.ToInt32(data, idsOffset + j * 4);
			}
			// Only an exact 78-byte, three-section layout with ids 201, 12000 and 19130 and body
			// sizes 16, 4 and 10 is rebuilt. The result is a fixed 60-byte two-section table: the
			// 16-byte body plus four zero bytes.
			if (sectionIds[0] != 201 || sectionIds[1] != 12000 || sectionIds[2] != 19130 || offsets[1] - offsets[0] != 16 || offsets[2] - offsets[1] != 4 || offsets[3] - offsets[2] != 10)
			{
				return data;
			}
			byte[] body = CopySegment(data, offsets[0], 16);
			byte[] header = CopySegment(data, 0, 20);
			Buffer.BlockCopy(BitConverter.GetBytes(60), 0, header, 0, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(2), 0, header, 4, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(32), 0, header, 12, 4);
			using (MemoryStream memoryStream = new MemoryStream())
			{
				memoryStream.Write(header, 0, header.Length);
				ArchiveRewriter.WriteUInt32(memoryStream, 40u);
				ArchiveRewriter.WriteUInt32(memoryStream, 56u);
				ArchiveRewriter.WriteUInt32(memoryStream, 60u);
				ArchiveRewriter.WriteUInt32(memoryStream, 12000u);
				ArchiveRewriter.WriteUInt32(memoryStream, 19130u);
				memoryStream.Write(body, 0, body.Length);
				memoryStream.Write(new byte[4], 0, 4);
				return memoryStream.ToArray();
			}
		}

		private static byte[] AdjustTableValues(byte[] data)
		{
			if (FormatVersion <= 16 || data == null || data.Length < 44)
			{
				return data;
			}
			int count = BitConverter.ToInt32(data, 4);
			if (count < 5 || count > 10)
			{
				return data;
			}
			int idsOffset = 20 + 4 * (count + 1);
			int bodyOffset = idsOffset + 4 * count;
			if (bodyOffset > data.Length)
			{
				return data;
			}
			int[] offsets = new int[count + 1];
			int[] sectionIds = new int[count];
			for (int i = 0; i <= count; i++)
			{
				offsets[i] = BitConverter.ToInt32(data, 20 + i * 4);
				if (offsets[i] < bodyOffset || offsets[i] > data.Length || (i != 0 && offsets[i] < offsets[i - 1]))
				{
					return data;
				}
			}
			if (offsets[0] != bodyOffset || offsets[count] != data.Length)
			{
				return data;
			}
			int section30 = -1;
			int section100 = -1;
			int section12000 = -1;
			bool has40001 = false;
			for (int j = 0; j < count; j++)
			{
				sectionIds[j] = BitConverter.ToInt32(data, idsOffset + j * 4);
				switch (sectionIds[j])
				{
				case 30:
					section30 = j;
					break;
				case 100:
					section100 = j;
					break;
				case 12000:
					section12000 = j;
					break;
				case 40001:
					has40001 = true;
					break;
				}
			}
			if (section30 < 0 || section100 < 0 || section12000 < 0)
			{
				return data;
			}
			int section30Size = offsets[section30 + 1] - offsets[section30];
			// Edits a copy, so the caller's array is left untouched even when nothing changes.
			byte[] result = (byte[])data.Clone();
			if (count == 5 && section30Size == 92)
			{
				int firstOffset = offsets[0];
				if (offsets[1] - firstOffset == 4 && BitConverter.ToUInt32(result, firstOffset) == 1)
				{
					Buffer.BlockCopy(BitConverter.GetBytes(0), 0, result, firstOffset, 4);
				}
				return result;
			}
			if (count == 5 && section30Size == 125)
			{
				int counterOffset = offsets[section30] + 48;
				uint counter = BitConverter.ToUInt32(result, counterOffset);
				if (counter != 0 && (counter & 1) != 0)
				{
					// Maps an odd counter n to (n-1)/2, for example 7 becomes 3. Even values are
					// left unchanged.
					Buffer.BlockCopy(BitConverter.GetBytes((counter - 1) / 2), 0, result, counterOffset, 4);
				}
				int offset100 = offsets[section100];
				if (BitConverter.ToUInt32(result, offset100) == 2)
				{
					Buffer.BlockCopy(BitConverter.GetBytes(1), 0, result, offset100, 4);
				}
				int offset12000 = offsets[section12000];
				uint value = BitConverter.ToUInt32(result, offset12000);
				if (value == 1 || value == 2)
				{
					// Swaps 1 and 2; other values stay as they are.
					Buffer.BlockCopy(BitConverter.GetBytes(3 - value), 0, result, offset12000, 4);
				}
				return result;
			}
			if (has40001 && section30Size == 4)
			{
				int offset12000 = offsets[section12000];
				if (BitConverter.ToUInt32(result, offset12000) == 2)
				{
					Buffer.BlockCopy(BitConverter.GetBytes(1), 0, result, offset12000, 4);
				}
			}
			return result;
		}

		private static byte[] NormalizeEntryCount(byte[] data)
		{
			if (FormatVersion <= 16 || data == null || data.Length < 12)
			{
				return data;
			}
			if (HasLegacyIndex)
			{
				return data;
			}
			uint count = BitConverter.ToUInt32(data, 0);
			if (count == 0 || (count & 1) == 0 || BitConverter.ToUInt32(data, 4) != 1)
			{
				return data;
			}
			byte[] result = (byte[])data.Clone();
			// Same odd-count halving as above, applied only when the second word is 1 and the
			// table is not a legacy index.
			Buffer.BlockCopy(BitConverter.GetBytes((count - 1) / 2), 0, result, 0, 4);
			return result;
		}

		private static byte[] CopySegment(byte[] source, int offset, int count)
		{
			byte[] segment = new byte[count];
			Buffer.BlockCopy(source, offset, segment, 0, count);
			return segment;
		}

		private static IList<ItemRecord> ParseRecords(byte[] data)
		{
			if (data == null || data.Length < 49 || data[20] != 12)
			{
				return null;
			}
			try
			{
				int offset = 41;
				uint formatVersion = BitConverter.ToUInt32(data, 0);
				uint groupCount = ReadCount(data, ref offset);
				for (uint group = 0u; group < groupCount; group++)
				{
					CheckRange(data, offset, 56);
					offset += 52;
					uint blockFlag = BitConverter.ToUInt32(data, offset);
					// A flag word of 1 means a 48-byte block follows, otherwise an 8-byte one.
					offset += 4 + ((blockFlag == 1) ? 48 : 8);
					CheckRange(data, offset, 0);
					if (formatVersion == 0)
					{
						CheckRange(data, offset, 20);
						offset += 16;
						uint nameLength = ReadCount(data, ref offset);
						offset = checked((int)((long)offset + (long)((ulong)nameLength * 2uL)));
						CheckRange(data, offset, 0);
					}
				}
				uint recordCount = ReadCount(data, ref offset);
				List<ItemRecord> records = new List<ItemRecord>();
				JavaScriptSerializer javaScriptSerializer = new JavaScriptSerializer
				{
					MaxJsonLength = int.MaxValue
				};
				for (uint recordIndex = 0u; recordIndex < recordCount; recordIndex++)
				{
					CheckRange(data, offset, 5);
					uint id = BitConverter.ToUInt32(data, offset);
					offset += 5;
					// A non-zero first header word means each record carries one more byte after
					// its id and a one-byte field.
					if (formatVersion != 0)
					{
						offset++;
					}
					int jsonByteLength = checked((int)(ReadCount(data, ref offset) * 2));
					CheckRange(data, offset, jsonByteLength);
					string json = Encoding.Unicode.GetString(data, offset, jsonByteLength);
					offset += jsonByteLength;
					CheckRange(data, offset, 0);
					uint entryCount = ReadCount(data, ref offset);
					ItemRecord record = new ItemRecord
					{
						Id = id
					};
					try
					{
						IDictionary<string, object> dict = javaScriptSerializer.DeserializeObject(json) as IDictionary<string, object>;
						record.Attributes = Upgrader.GetChild(dict, StringTable.GetString71());
					}
					catch
					{
					}
					for (uint entryIndex = 0u; entryIndex < entryCount; entryIndex++)
					{
						CheckRange(data, offset, 6);
						RecordEntry entry = new RecordEntry
						{
							Length = BitConverter.ToUInt16(data, offset),
							Style = BitConverter.ToUInt16(data, offset + 2),
							Flags = BitConverter.ToUInt16(data, offset + 4),
							Name = string.Empty,
							ByteSize = 6
						};
						offset += 6;
						if ((entry.Flags & 4) != 0)
						{
							int nameByteLength = checked((int)(ReadCount(data, ref offset) * 2));
							CheckRange(data, offset, nameByteLength);
							entry.Name = Encoding.Unicode.GetString(data, offset, nameByteLength);
							offset += nameByteLength;
							entry.ByteSize += 4 + nameByteLength;
						}
						if ((entry.Flags & 8) != 0)
						{
							CheckRange(data, offset, 8);
							offset += 8;
							entry.ByteSize += 8;
						}
						if (entry.Style != 0 || (entry.Flags & 4) != 0)
						{
							int entryJsonByteLength = checked((int)(ReadCount(data, ref offset) * 2));
							CheckRange(data, offset, entryJsonByteLength);
							string entryJson = Encoding.Unicode.GetString(data, offset, entryJsonByteLength);
							offset += entryJsonByteLength;
							try
							{
								IDictionary<string, object> dict2 = javaScriptSerializer.DeserializeObject(entryJson) as IDictionary<string, object>;
								entry.Attributes = Upgrader.GetChild(dict2, StringTable.GetString71());
							}
							catch
							{
							}
						}
						record.Entries.Add(entry);
					}
					uint runCount = ReadCount(data, ref offset);
					int runByteCount = checked((int)(runCount * 8));
					CheckRange(data, offset, runByteCount);
					record.Runs = CopySegment(data, offset, runByteCount);
					offset += runByteCount;
					CheckRange(data, offset, 0);
					uint textByteLength = ReadCount(data, ref offset);
					record.TextByteLength = textByteLength;
					CheckRange(data, offset, checked((int)textByteLength));
					bool allAscii = true;
					for (int j = 0; j < textByteLength; j++)
					{
						byte b = data[offset + j];
						if (b >= 128 || (b < 32 && b != 9 && b != 10 && b != 13))
						{
							allAscii = false;
							break;
						}
					}
					string text;
					bool textResolved;
					// Text is taken as UTF-16 when its size is two bytes per run, and as code page
					// 1252 when it is one byte per run and every byte is printable ASCII or a tab
					// or line break. Otherwise it is decoded per run using the entry names as
					// hints.
					if (textByteLength == runCount * 2)
					{
						text = Encoding.Unicode.GetString(data, offset, (int)textByteLength);
						textResolved = true;
					}
					else if (textByteLength == runCount && allAscii)
					{
						text = Encoding.GetEncoding(1252).GetString(data, offset, (int)textByteLength);
						textResolved = true;
					}
					else
					{
						string[] hints = new string[(int)runCount];
						for (int k = 0; k < hints.Length; k++)
						{
							uint runWord = BitConverter.ToUInt32(record.Runs, k * 8);
							// Run words map to an entry index as ((w >> 16) | (w & 1)) >> 1.
							// Out-of-range indices give an empty hint or mark nothing.
							int entryIndex = (int)((runWord >> 16) | (runWord & 1)) >> 1;
							hints[k] = ((entryIndex >= 0 && entryIndex < record.Entries.Count) ? record.Entries[entryIndex].Name : string.Empty);
						}
						text = DecodeText(data, offset, (int)textByteLength, (int)runCount, hints);
						textResolved = text != null;
						if (text == null)
						{
							// When decoding fails, the fallback uses an even/odd byte count to
							// choose UTF-16 or 1252, and the entries stay unresolved.
							text = ((textByteLength % 2 == 0) ? Encoding.Unicode.GetString(data, offset, (int)textByteLength) : Encoding.GetEncoding(1252).GetString(data, offset, (int)textByteLength));
						}
					}
					bool anyRunMapped = false;
					if (textResolved)
					{
						foreach (RecordEntry entry in record.Entries)
						{
							entry.TextResolved = true;
						}
					}
					int charCount = Math.Min((int)runCount, text.Length);
					for (int l = 0; l < charCount; l++)
					{
						uint runWord = BitConverter.ToUInt32(record.Runs, l * 8);
						int entryIndex = (int)((runWord >> 16) | (runWord & 1)) >> 1;
						if (entryIndex >= 0 && entryIndex < record.Entries.Count)
						{
							anyRunMapped = true;
							if (IsWideCharacter(text[l]))
							{
								record.Entries[entryIndex].ContainsWideCharacters = true;
							}
						}
					}
					// When no run maps to an entry, text positions are shared out in entry order
					// by each entry's Length.
					if (!anyRunMapped)
					{
						int textPos = 0;
						foreach (RecordEntry entry in record.Entries)
						{
							int span = Math.Min(entry.Length, Math.Max(0, text.Length - textPos));
							for (int m = 0; m < span; m++)
							{
								if (IsWideCharacter(text[textPos + m]))
								{
									entry.ContainsWideCharacters = true;
									break;
								}
							}
							textPos += span;
						}
					}
					// Skips one trailing byte after the text.
					offset = checked((int)((long)offset + ((long)textByteLength + 1L)));
					CheckRange(data, offset, 0);
					records.Add(record);
				}
				// Any range failure, overflow or leftover byte makes the whole parse return null
				// instead of a partial list.
				return (offset == data.Length) ? records : null;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// One reference per parsed record, in record order, for FindMatchingSection. The values
		/// come from the record's source settings (the GetString78 or GetString79 child of its
		/// attributes, the object whose four keys Upgrader.AdjustJsonBlock copies): the name under
		/// GetString81 and the value under GetString82. When three or more entries carry such
		/// settings, the first three give the three criteria (name, GetString82 and GetString83
		/// values). A record without settings gives a reference that matches nothing (Value 0).
		/// </summary>
		private static IList<ReferenceEntry> ToReferences(IList<ItemRecord> records)
		{
			List<ReferenceEntry> references = new List<ReferenceEntry>();
			if (records == null)
			{
				return references;
			}
			foreach (ItemRecord record in records)
			{
				IDictionary<string, object> settings = Upgrader.GetChild(record.Attributes, StringTable.GetString78()) ?? Upgrader.GetChild(record.Attributes, StringTable.GetString79());
				ReferenceEntry reference = new ReferenceEntry
				{
					Name = GetText(settings, StringTable.GetString81()),
					Value = (uint)Upgrader.GetInt(settings, StringTable.GetString82())
				};
				List<IDictionary<string, object>> criteria = new List<IDictionary<string, object>>();
				foreach (RecordEntry entry in record.Entries)
				{
					IDictionary<string, object> entrySettings = Upgrader.GetChild(entry.Attributes, StringTable.GetString78()) ?? Upgrader.GetChild(entry.Attributes, StringTable.GetString79());
					if (entrySettings != null)
					{
						criteria.Add(entrySettings);
					}
				}
				if (criteria.Count >= 3)
				{
					reference.HasCriteria = true;
					reference.FirstName = GetText(criteria[0], StringTable.GetString81());
					reference.FirstValue = (uint)Upgrader.GetInt(criteria[0], StringTable.GetString82());
					reference.FirstExtra = (uint)Upgrader.GetInt(criteria[0], StringTable.GetString83());
					reference.SecondName = GetText(criteria[1], StringTable.GetString81());
					reference.SecondValue = (uint)Upgrader.GetInt(criteria[1], StringTable.GetString82());
					reference.SecondExtra = (uint)Upgrader.GetInt(criteria[1], StringTable.GetString83());
					reference.ThirdName = GetText(criteria[2], StringTable.GetString81());
					reference.ThirdValue = (uint)Upgrader.GetInt(criteria[2], StringTable.GetString82());
					reference.ThirdExtra = (uint)Upgrader.GetInt(criteria[2], StringTable.GetString83());
				}
				references.Add(reference);
			}
			return references;
		}

		private static string GetText(IDictionary<string, object> values, string key)
		{
			object value;
			return values != null && values.TryGetValue(key, out value) ? value as string : null;
		}

		/// <summary>
		/// Decodes text whose byte length fits neither one nor two bytes per run. Each run is one
		/// character of one or two bytes, and runs with the same entry name (hint) share a width:
		/// the names whose run counts add up to the byteLength - runCount two-byte characters are
		/// read as UTF-16, the others as code page 1252. Null when no set of names fits.
		/// </summary>
		private static string DecodeText(byte[] data, int offset, int byteLength, int runCount, string[] hints)
		{
			int wide = byteLength - runCount;
			if (data == null || hints == null || hints.Length != runCount || wide < 0 || wide > runCount || offset < 0 || offset > data.Length - byteLength)
			{
				return null;
			}
			List<string> names = new List<string>();
			List<int> counts = new List<int>();
			foreach (string hint in hints)
			{
				int index = names.IndexOf(hint ?? string.Empty);
				if (index < 0)
				{
					names.Add(hint ?? string.Empty);
					counts.Add(1);
				}
				else
				{
					counts[index]++;
				}
			}
			// reach[n][s]: some choice among the first n names gives s two-byte runs.
			bool[][] reach = new bool[names.Count + 1][];
			reach[0] = new bool[wide + 1];
			reach[0][0] = true;
			for (int n = 0; n < names.Count; n++)
			{
				reach[n + 1] = (bool[])reach[n].Clone();
				for (int s = counts[n]; s <= wide; s++)
				{
					reach[n + 1][s] |= reach[n][s - counts[n]];
				}
			}
			if (!reach[names.Count][wide])
			{
				return null;
			}
			HashSet<string> wideNames = new HashSet<string>();
			for (int n = names.Count, s = wide; n > 0; n--)
			{
				if (!reach[n - 1][s])
				{
					wideNames.Add(names[n - 1]);
					s -= counts[n - 1];
				}
			}
			StringBuilder text = new StringBuilder(runCount);
			Encoding narrow = Encoding.GetEncoding(1252);
			int position = offset;
			for (int k = 0; k < runCount; k++)
			{
				int width = wideNames.Contains(hints[k] ?? string.Empty) ? 2 : 1;
				text.Append(width == 2 ? Encoding.Unicode.GetString(data, position, 2) : narrow.GetString(data, position, 1));
				position += width;
			}
			return text.ToString();
		}

		private static bool IsWideCharacter(char c)
		{
			if ((c < '⺀' || c > '鿿') && (c < '豈' || c > '﫿'))
			{
				return c >= '＀' && c <= '￯';
			}
			return true;
		}
	}
}
