using System;
using System.IO;
using System.Linq;
using App.Patching;
using Corel.Interop.VGCore;
using CyvaVio.Loader;
using Xunit;

namespace X4Addon.Tests
{
    /// <summary>
    /// DocumentSaver (catalog versions other than 14, and file conversion) on the stand-in host.
    /// </summary>
    public class DocumentSaverTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "x4addon-" + Guid.NewGuid().ToString("N"));

        public DocumentSaverTests() { Directory.CreateDirectory(dir); }

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void SaveToPathWritesCatalogVersionFromACopyAndRestoresTheHost()
        {
            var app = new Application(24);
            Document doc = app.CreateDocument();
            // This gives two pages, which the document and the saved file must both still have
            // after the save.
            doc.AddPages(1);
            doc.ActiveLayer.CreateRectangle(0, 50, 50, 0);
            Shape text = doc.ActiveLayer.CreateArtisticText(10, 10, "text");
            string path = Path.Combine(dir, "out.cdr");

            // The checks below show the work ran on a copy: the text is still text here but is
            // gone from the saved file, both host flags are back at their defaults, and the copy
            // is closed again.
            Assert.True(DocumentSaver.SaveToPath(app, path, true, X4SaveScope.Document, FormatCatalog.Find(17)));

            Assert.Equal("VGCORE-STANDIN 17", File.ReadLines(path).First());
            Assert.Equal(cdrShapeType.cdrTextShape, text.Type);
            Assert.Equal(2, doc.Pages.Count);
            Assert.False(app.Optimization);
            Assert.True(app.EventsEnabled);
            Assert.Same(doc, app.ActiveDocument);
            Assert.Equal(1, app.Documents.Count);
            // Opening adds a document, so the Documents count has to be checked before this line.
            Document saved = app.OpenDocument(path);
            Assert.Equal(2, saved.Pages.Count);
            Assert.DoesNotContain(saved.ActivePage.Shapes.Cast<Shape>(), s => s.Type == cdrShapeType.cdrTextShape);
        }

        [Fact]
        public void SaveToPathRefusesEmptySelectionAndVersionsNewerThanTheHost()
        {
            var app = new Application(24);
            app.CreateDocument().ActiveLayer.CreateRectangle(0, 50, 50, 0);
            var empty = Assert.Throws<InvalidOperationException>(() => DocumentSaver.SaveToPath(app, Path.Combine(dir, "a.cdr"), false, X4SaveScope.Selection, FormatCatalog.Find(17)));
            Assert.Contains("选中", empty.Message);

            // A host at 16 cannot write a 17 file, so the refusal must name that format.
            var oldHost = new Application(16);
            oldHost.CreateDocument();
            var newer = Assert.Throws<InvalidOperationException>(() => DocumentSaver.SaveToPath(oldHost, Path.Combine(dir, "b.cdr"), false, X4SaveScope.Document, FormatCatalog.Find(17)));
            Assert.Contains(FormatCatalog.Find(17).Name, newer.Message);
        }

        [Fact]
        public void ConvertFileSavesTheOpenedFileAtTheTargetVersion()
        {
            var app = new Application(24);
            string input = Path.Combine(dir, "in.cdr"), output = Path.Combine(dir, "out.cdr");
            Document doc = app.CreateDocument();
            doc.ActiveLayer.CreateRectangle(0, 50, 50, 0);
            doc.SaveAs(input, new StructSaveAsOptions { Version = cdrFileVersion.cdrVersion24 });

            DocumentSaver.ConvertFile(app, input, output, 18);

            Assert.Equal("VGCORE-STANDIN 18", File.ReadLines(output).First());
            Assert.Equal(1, app.Documents.Count);
        }

        [Fact]
        public void ConvertFileRefusesTargetsOutside15To19AndHostsOlderThan16()
        {
            var app = new Application(24);
            string input = Path.Combine(dir, "in.cdr"), output = Path.Combine(dir, "out.cdr");
            // The input file is never written, so these throws show that the target range and host
            // version are checked before the file is opened.
            Assert.Throws<ArgumentOutOfRangeException>(() => DocumentSaver.ConvertFile(app, input, output, 14));
            Assert.Throws<ArgumentOutOfRangeException>(() => DocumentSaver.ConvertFile(app, input, output, 20));
            Assert.Throws<NotSupportedException>(() => DocumentSaver.ConvertFile(new Application(15), input, output, 15));
        }
    }
}
