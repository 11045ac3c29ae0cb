using System;
using System.Linq;
using App.Patching;
using Corel.Interop.VGCore;
using Resources;
using Xunit;

namespace X4Addon.Tests
{
    /// <summary>
    /// The shape work of the save jobs (text to curves, PDF normalization) on the stand-in host.
    /// </summary>
    public class ShapeJobsTests
    {
        [Fact]
        public void TextInPageAndGroupsBecomesCurvesButLockedAndMarkedTextStays()
        {
            var app = new Application(24);
            Document doc = app.CreateDocument();
            Layer layer = doc.ActiveLayer;
            Shape top = layer.CreateArtisticText(10, 10, "top");
            Shape inGroup = layer.CreateArtisticText(10, 40, "grouped");
            Shape box = layer.CreateRectangle(0, 100, 50, 60);
            var range = app.CreateShapeRange();
            range.Add(inGroup);
            range.Add(box);
            // Grouping moves inGroup and box one level down. The walk over the page's top-level
            // shapes must therefore enter the group to reach inGroup.
            range.Group();
            Shape locked = layer.CreateArtisticText(10, 80, "locked");
            locked.Locked = true;
            Shape marked = layer.CreateArtisticText(10, 120, "marked");
            // A shape carrying this name is skipped by the converter, as the asserts below show.
            marked.Name = StringTable.GetString3();

            int count = ShapeCurveConverter.ConvertShapesToCurves(app, doc.ActivePage.Shapes.All());

            // Only top and inGroup count here. locked and marked are skipped, and the rectangle is
            // not text.
            Assert.Equal(2, count);
            Assert.Equal(cdrShapeType.cdrCurveShape, top.Type);
            Assert.Equal(cdrShapeType.cdrCurveShape, inGroup.Type);
            Assert.Equal(cdrShapeType.cdrTextShape, locked.Type);
            Assert.Equal(cdrShapeType.cdrTextShape, marked.Type);
            Assert.Equal(cdrShapeType.cdrRectangleShape, box.Type);
        }

        [Fact]
        public void NormalizeDocumentConvertsRectanglesOnEveryPageAndKeepsLocks()
        {
            var app = new Application(24);
            Document doc = app.CreateDocument();
            Shape plain = doc.ActiveLayer.CreateRectangle(0, 50, 50, 0);
            Shape locked = doc.ActiveLayer.CreateRectangle(60, 50, 90, 0);
            locked.Locked = true;
            Shape text = doc.ActiveLayer.CreateArtisticText(0, 60, "text");
            doc.AddPages(1).Activate();
            Shape inGroup = doc.ActiveLayer.CreateRectangle(0, 50, 50, 0);
            var range = app.CreateShapeRange();
            range.Add(inGroup);
            range.Add(doc.ActiveLayer.CreateArtisticText(0, 70, "label"));
            range.Group();

            // The rectangles on the inactive first page count too, giving 3 changed. The lock on
            // locked is set back after converting, and the text is left alone.
            int changed = PdfNormalizer.NormalizeDocument(app, doc, true);

            Assert.Equal(3, changed);
            Assert.All(new[] { plain, locked, inGroup }, s => Assert.Equal(cdrShapeType.cdrCurveShape, s.Type));
            Assert.True(locked.Locked);
            Assert.Equal(cdrShapeType.cdrTextShape, text.Type);
        }

        [Fact]
        public void NormalizeDocumentReportsFailuresAfterWalkingAllPages()
        {
            var app = new Application(24);
            Document doc = app.CreateDocument();
            Shape patterned = doc.ActiveLayer.CreateRectangle(0, 50, 50, 0);
            patterned.Fill.Type = cdrFillType.cdrPatternFill;
            doc.AddPages(1).Activate();
            Shape later = doc.ActiveLayer.CreateRectangle(0, 50, 50, 0);

            // A fill above code 2 sends the shape through a PDF round trip; the hidden temp-name
            // format stops that round trip here, so it is counted as an error.
            var error = Assert.Throws<InvalidOperationException>(() => PdfNormalizer.NormalizeDocument(app, doc, true));

            Assert.Contains(StringTable.GetString372() + "1", error.Message);
            // The second page is still processed after the first page fails.
            Assert.Equal(cdrShapeType.cdrCurveShape, later.Type);
            // The shape that failed stays on its page.
            Assert.Contains(patterned, doc.Pages.Cast<Page>().First().Shapes.Cast<Shape>());
        }
    }
}
