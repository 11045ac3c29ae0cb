using System;
using System.IO;
using System.Linq;
using App.Patching;
using Xunit;

namespace X4Addon.Tests
{
    public class PackageRewriterTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "x4pkg-" + Guid.NewGuid().ToString("N"));

        public PackageRewriterTests() { Directory.CreateDirectory(folder); }

        public void Dispose() { Directory.Delete(folder, true); }

        // The X4-compatible copy job: FormatResolver.TryResolve(source, target, 14, ...).
        [Fact]
        public void CopyJobRefusesTextFileAsPackage()
        {
            string source = Path.Combine(folder, "note.cdr"), target = Path.Combine(folder, "out", "note_x4.cdr");
            File.WriteAllText(source, "not a package");
            Assert.False(FormatResolver.TryResolve(source, target, 14, out string message, out string error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.False(File.Exists(target));
            Assert.Equal("not a package", File.ReadAllText(source));
        }

        [Fact]
        public void CopyJobRefusesTargetVersionOutsideRangeBeforeAnyFileWork()
        {
            string source = Path.Combine(folder, "new.cdr"), target = Path.Combine(folder, "out", "t.cdr");
            File.WriteAllText(source, "not a package");
            Assert.False(FormatResolver.TryResolve(source, target, 31, out string message, out string error));
            // The range refusal, not the unreadable source, gives the error.
            Assert.StartsWith(Resources.StringTable.GetString37(), error);
            Assert.False(Directory.Exists(Path.Combine(folder, "out")));
        }

        [Fact]
        public void CopyJobNamesMissingSource()
        {
            string source = Path.Combine(folder, "absent.cdr");
            Assert.False(FormatResolver.TryResolve(source, Path.Combine(folder, "t.cdr"), 14, out string message, out string error));
            Assert.Contains(Path.GetFullPath(source), error);
        }

        // ArchiveRewriter2: a record blob in the ParseRecords layout becomes the ParseIndex layout.
        [Fact]
        public void ConvertRecordsWritesIndexLayout()
        {
            byte[] header = new byte[41];
            header[4] = 5; header[20] = 12;
            byte[] group = Fill(52, 0xAB).Concat(U32(2)).Concat(Fill(8, 0x11)).ToArray();
            byte[] block = Fill(8, 0x22), runs = Fill(16, 0x33), name = { (byte)'A', 0 }, json = { (byte)'{', 0 };
            byte[] source = Join(header, U32(1), group, Fill(16, 0xCD), U32(1), json,
                U32(1), U32(7), new byte[] { 1 }, U32(1), json,
                U32(1), U16(2), U16(0), U16(12), U32(1), name, block, U32(1), json,
                U32(2), runs, U32(2), new byte[] { (byte)'h', (byte)'i', 0 });

            byte[] expectedHeader = new byte[37];
            expectedHeader[20] = 11;
            Array.Copy(U32(uint.MaxValue), 0, expectedHeader, 4, 4);
            byte[] expected = Join(expectedHeader, U32(1), group, new byte[40],
                U32(1), U32(7), new byte[] { 1 },
                U32(1), U16(2), new byte[] { 6, 8 }, block, U32(1), name,
                U32(2), runs, U32(2), new byte[] { (byte)'h', (byte)'i', 0 });

            Assert.Equal(expected, ArchiveRewriter2.ConvertRecords(source));
            // A blob that does not walk to its end, and a retry with no alternative, give the
            // input itself back, which TransformBlob reads as "no conversion".
            byte[] cut = source.Take(source.Length - 1).ToArray();
            Assert.Same(cut, ArchiveRewriter2.ConvertRecords(cut));
            Assert.Same(source, ArchiveRewriter2.ConvertRecords(source, true));
        }

        // ArchiveRewriter2's record branch (TransformBlob, and its copy TransformByKind): a record
        // whose id is not the next pending id fails the renumbering in the first pass and again in
        // the retry. Both failures are caught: the detailed report is raised and the counters are
        // back where the table started, so the next table is numbered from the same ids.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RecordIdMismatchIsReportedWithCountersRolledBack(bool remapperCopy)
        {
            byte[] header = new byte[41];
            header[20] = 12;
            byte[] Item(uint id) => Join(U32(id), new byte[1], U32(0), U32(0), U32(0), U32(0), new byte[1]);
            byte[] blob = Join(header, U32(0), U32(2), Item(7), Item(8));
            var tables = Field("Tables");
            try
            {
                Field("FormatVersion").SetValue(null, 21);
                Field("NeedsRebuild").SetValue(null, true);
                Field("PendingIds").SetValue(null, new System.Collections.Generic.List<uint> { 7, 9 });
                tables.SetValue(null, Activator.CreateInstance(tables.FieldType));
                Func<byte[]> transform = remapperCopy
                    ? (Func<byte[]>)(() => ArchiveRewriter2.TransformByKind(a.Strings.we(), blob))
                    : () => ArchiveRewriter2.TransformBlob(Resources.StringTable.GetString143(), blob);

                var error = Assert.Throws<InvalidDataException>(transform);

                Assert.StartsWith(remapperCopy ? a.Strings.xn() : Resources.StringTable.GetString178(), error.Message);
                Assert.Equal(0, Field("PendingIndex").GetValue(null));
                Assert.Equal(0, Field("ItemCount").GetValue(null));
            }
            finally
            {
                foreach (var field in new[] { "FormatVersion", "NeedsRebuild", "PendingIds", "Tables", "PendingIndex", "ItemCount", "TableCount" }.Select(Field))
                    field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }

        // ArchiveRewriter (15 to 14): a template section inside a larger table is recognized by a
        // leading 1, a byte count that fits the slice exactly, and braces at both ends. The
        // linkable-table marker (and HasLegacyMarker in ArchiveRewriter2) rests on it.
        [Fact]
        public void TemplateSectionNeedsLeadingOneAndExactLength()
        {
            byte[] section = Join(U32(1), U32(4), new[] { (byte)'{', (byte)'a', (byte)'b', (byte)'}' });
            byte[] table = Join(Fill(3, 0xEE), section, Fill(5, 0xEE));
            Assert.True(ArchiveRewriter.IsTemplateSection(table, 3, 3 + section.Length));
            Assert.False(ArchiveRewriter.IsTemplateSection(table, 3, 3 + section.Length + 1));
            table[3 + 4] = 5;
            Assert.False(ArchiveRewriter.IsTemplateSection(table, 3, 3 + section.Length));
        }

        private static System.Reflection.FieldInfo Field(string name) =>
            typeof(ArchiveRewriter2).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        private static byte[] Fill(int count, byte value) => Enumerable.Repeat(value, count).ToArray();
        private static byte[] U32(uint value) => BitConverter.GetBytes(value);
        private static byte[] U16(ushort value) => BitConverter.GetBytes(value);
        private static byte[] Join(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    }
}
