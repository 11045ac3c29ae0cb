// Stand-in for CorelDRAW's object model (Corel.Interop.VGCore). It is not the host: it holds
// only the types and members the add-in calls, keeps an in-memory document of pages and
// shapes, writes its own plain text format for SaveAs and PublishToPDF, reads it back in
// OpenDocument and ImportEx, and copies and pastes through its own clipboard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public enum cdrFileVersion
    {
        cdrVersion14 = 14, cdrVersion15 = 15, cdrVersion16 = 16, cdrVersion17 = 17, cdrVersion18 = 18,
        cdrVersion19 = 19, cdrVersion20 = 20, cdrVersion21 = 21, cdrVersion22 = 22, cdrVersion23 = 23,
        cdrVersion24 = 24, cdrVersion25 = 25, cdrVersion26 = 26, cdrVersion27 = 27
    }

    public enum cdrExportRange { cdrAllPages = 0, cdrCurrentPage = 1, cdrSelection = 2 }

    public enum cdrShapeType
    {
        cdrNoShape = 0, cdrRectangleShape = 1, cdrEllipseShape = 2, cdrCurveShape = 3, cdrPolygonShape = 4,
        cdrTextShape = 6, cdrGroupShape = 7, cdrCustomShape = 27
    }

    public enum cdrOutlineType { cdrNoOutline = 0, cdrOutline = 1 }

    public enum cdrFillType { cdrNoFill = 0, cdrUniformFill = 1, cdrFountainFill = 2, cdrPatternFill = 3 }

    public enum cdrTransparencyType { cdrNoTransparency = 0, cdrUniformTransparency = 1 }

    public enum cdrFilter { cdrAI9 = 1 }

    public enum pdfExportRange { pdfWholeDocument = 0, pdfSelection = 3 }

    public interface IVGApplication
    {
        Document OpenDocument(string FileName, int CodePage = 0);
    }

    public class Application : IVGApplication
    {
        internal readonly List<Shape> Clipboard = new List<Shape>();
        private Document active;

        public Application(int versionMajor)
        {
            VersionMajor = versionMajor;
            Documents = new Documents();
        }

        public int VersionMajor { get; }
        public Documents Documents { get; }
        public bool Optimization { get; set; }
        public bool EventsEnabled { get; set; } = true;
        public Document ActiveDocument => active;
        public ShapeRange ActiveSelectionRange => active == null ? new ShapeRange() : active.SelectionRange;

        public Document CreateDocument()
        {
            var doc = new Document(this);
            doc.AddPage();
            Documents.Items.Add(doc);
            active = doc;
            return doc;
        }

        /// <summary>
        /// CodePage is ignored here. CorelDRAW uses it to read text in older files.
        /// </summary>
        public Document OpenDocument(string FileName, int CodePage = 0)
        {
            var doc = new Document(this) { FileName = FileName };
            var lines = File.ReadAllLines(FileName);
            if (lines.Length == 0 || !lines[0].StartsWith(StubFile.Header, StringComparison.Ordinal))
            {
                throw new IOException("Not a document of this stand-in: " + FileName);
            }
            doc.FileVersion = int.Parse(lines[0].Substring(StubFile.Header.Length), CultureInfo.InvariantCulture);
            var pageLines = new List<List<string>>();
            foreach (var line in lines.Skip(1))
            {
                var f = line.Split('\t');
                if (f[0] == "page")
                {
                    doc.AddPage().SetSize(StubFile.D(f[1]), StubFile.D(f[2]));
                    pageLines.Add(new List<string>());
                }
                else if (line.Length > 0)
                {
                    pageLines[pageLines.Count - 1].Add(line);
                }
            }
            for (int i = 0; i < pageLines.Count; i++)
            {
                StubFile.ReadShapes(pageLines[i], doc.Pages.Items[i].Layer);
            }
            Documents.Items.Add(doc);
            active = doc;
            return doc;
        }

        public ShapeRange CreateShapeRange() => new ShapeRange();
        public StructSaveAsOptions CreateStructSaveAsOptions() => new StructSaveAsOptions();
        public StructImportOptions CreateStructImportOptions() => new StructImportOptions();
        /// <summary>
        /// This is empty here, whereas in CorelDRAW it redraws the application window.
        /// </summary>
        public void Refresh() { }

        internal void Activate(Document doc) => active = doc;

        internal void Closed(Document doc)
        {
            Documents.Items.Remove(doc);
            if (active == doc) active = Documents.Items.LastOrDefault();
        }
    }

    public class Documents
    {
        internal readonly List<Document> Items = new List<Document>();
        public int Count => Items.Count;
    }

    public class Document
    {
        private readonly Application app;
        private readonly List<Shape> selection = new List<Shape>();
        private Page activePage;

        internal Document(Application app) { this.app = app; }

        internal Application App => app;

        public string FileName { get; internal set; } = string.Empty;
        /// <summary>The file version this document was read at (0 for a new document).</summary>
        public int FileVersion { get; internal set; }
        public Pages Pages { get; } = new Pages();
        public Page ActivePage => activePage;
        public Layer ActiveLayer => activePage.Layer;
        public PDFSettings PDFSettings { get; } = new PDFSettings();

        public ShapeRange SelectionRange
        {
            get
            {
                selection.RemoveAll(s => s.Parent == null);
                return new ShapeRange(selection);
            }
        }

        internal Page AddPage()
        {
            var page = new Page(this, Pages.Items.Count + 1);
            Pages.Items.Add(page);
            activePage = activePage ?? page;
            return page;
        }

        public Page AddPages(int count)
        {
            Page last = null;
            for (int i = 0; i < count; i++) last = AddPage();
            return last;
        }

        internal void SetActivePage(Page page) => activePage = page;
        internal void Select(IEnumerable<Shape> shapes) { selection.Clear(); selection.AddRange(shapes); }

        public void Activate() => app.Activate(this);
        public void ClearSelection() => selection.Clear();
        public void Close() => app.Closed(this);

        public Document Duplicate()
        {
            var copy = new Document(app) { FileName = FileName, FileVersion = FileVersion };
            foreach (var page in Pages.Items)
            {
                var p = copy.AddPage();
                p.SetSize(page.SizeWidth, page.SizeHeight);
                foreach (var shape in page.Layer.Items) p.Layer.Insert(shape.Clone(), p.Layer.Items.Count);
            }
            copy.activePage = copy.Pages.Items[activePage.Index - 1];
            app.Documents.Items.Add(copy);
            return copy;
        }

        public void SaveAs(string FileName, StructSaveAsOptions Options)
        {
            int version = (int)Options.Version;
            if (version > app.VersionMajor)
            {
                throw new InvalidOperationException("The host cannot write a newer file version.");
            }
            if (File.Exists(FileName) && !Options.Overwrite)
            {
                throw new IOException("File exists: " + FileName);
            }
            var lines = new List<string> { StubFile.Header + version.ToString(CultureInfo.InvariantCulture) };
            foreach (var page in Pages.Items)
            {
                lines.Add("page\t" + StubFile.S(page.SizeWidth) + "\t" + StubFile.S(page.SizeHeight));
                StubFile.WriteShapes(page.Layer.Items, 0, lines);
            }
            File.WriteAllLines(FileName, lines);
        }

        /// <summary>Writes the selected shapes (the export range the add-in sets) to the file.</summary>
        public void PublishToPDF(string FileName)
        {
            // This is always the selection, whatever PDFSettings holds. CorelDRAW takes the range
            // and options from PDFSettings, which this stub leaves empty.
            var lines = new List<string> { StubFile.Header + "0" };
            StubFile.WriteShapes(SelectionRange.Items, 0, lines);
            File.WriteAllLines(FileName, lines);
        }
    }

    public class PDFSettings
    {
    }

    public class Pages : IEnumerable
    {
        internal readonly List<Page> Items = new List<Page>();
        public int Count => Items.Count;
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();
    }

    public class Page
    {
        internal Page(Document doc, int index)
        {
            Document = doc;
            Index = index;
            Layer = new Layer(doc);
        }

        internal Document Document { get; }
        internal Layer Layer { get; }
        public int Index { get; }
        public double SizeWidth { get; private set; } = 210;
        public double SizeHeight { get; private set; } = 297;
        public double CenterX => SizeWidth / 2;
        public double CenterY => SizeHeight / 2;
        public Shapes Shapes => new Shapes(Layer.Items);

        public void SetSize(double Width, double Height) { SizeWidth = Width; SizeHeight = Height; }
        public void Activate() => Document.SetActivePage(this);
    }

    public class Layer
    {
        internal readonly List<Shape> Items = new List<Shape>();

        internal Layer(Document doc) { Document = doc; }

        internal Document Document { get; }

        internal void Insert(Shape shape, int index)
        {
            shape.SetParent(this, Items);
            Items.Insert(index, shape);
        }

        public Shape CreateRectangle(double Left, double Top, double Right, double Bottom) =>
            Add(new Shape(cdrShapeType.cdrRectangleShape, Left, Top, Right, Bottom));

        public Shape CreateArtisticText(double Left, double Bottom, string Text) =>
            Add(new Shape(cdrShapeType.cdrTextShape, Left, Bottom + 10, Left + 10 * (Text ?? string.Empty).Length, Bottom) { Text = Text });

        /// <summary>Pastes the clipboard's shapes on top of the layer and selects them.</summary>
        public void Paste()
        {
            var app = Document.App;
            var pasted = app.Clipboard.Select(s => s.Clone()).ToList();
            for (int i = pasted.Count - 1; i >= 0; i--) Insert(pasted[i], 0);
            Document.Select(pasted);
        }

        public ImportFilter ImportEx(string FileName, cdrFilter Filter, StructImportOptions Options) =>
            new ImportFilter(this, FileName);

        private Shape Add(Shape shape)
        {
            Insert(shape, 0);
            return shape;
        }
    }

    public class ImportFilter
    {
        private readonly Layer layer;
        private readonly string path;

        internal ImportFilter(Layer layer, string path) { this.layer = layer; this.path = path; }

        /// <summary>Reads the shapes of a published file onto the layer and selects them.</summary>
        public void Finish()
        {
            var lines = File.ReadAllLines(path);
            var scratch = new Layer(layer.Document);
            StubFile.ReadShapes(lines.Skip(1), scratch);
            var imported = scratch.Items.ToList();
            for (int i = imported.Count - 1; i >= 0; i--) layer.Insert(imported[i], 0);
            layer.Document.Select(imported);
        }
    }

    public class Shapes : IEnumerable
    {
        private readonly List<Shape> items;
        internal Shapes(List<Shape> items) { this.items = items; }
        public int Count => items.Count;
        public ShapeRange All() => new ShapeRange(items);
        public IEnumerator GetEnumerator() => items.ToList().GetEnumerator();
    }

    public class ShapeRange : IEnumerable
    {
        internal readonly List<Shape> Items;

        public ShapeRange() { Items = new List<Shape>(); }
        internal ShapeRange(IEnumerable<Shape> shapes) { Items = shapes.ToList(); }

        public int Count => Items.Count;
        /// <summary>1-based, as in the host.</summary>
        public Shape this[int Index] => Items[Index - 1];
        public void Add(Shape Shape) => Items.Add(Shape);
        public IEnumerator GetEnumerator() => Items.ToList().GetEnumerator();

        public double CenterX
        {
            get => (Items.Min(s => s.Left) + Items.Max(s => s.Right)) / 2;
            set { double dx = value - CenterX; Items.ForEach(s => s.Move(dx, 0)); }
        }

        public double CenterY
        {
            get => (Items.Min(s => s.Bottom) + Items.Max(s => s.Top)) / 2;
            set { double dy = value - CenterY; Items.ForEach(s => s.Move(0, dy)); }
        }

        public void Copy()
        {
            if (Items.Count == 0) return;
            var app = Items[0].Layer.Document.App;
            app.Clipboard.Clear();
            app.Clipboard.AddRange(Items.Select(s => s.Clone()));
        }

        /// <summary>Groups the shapes where the front-most of them stood.</summary>
        public Shape Group()
        {
            var first = Items[0];
            var owner = first.Siblings;
            var layer = first.Layer;
            int index = Items.Min(s => owner.IndexOf(s));
            var group = new Shape(cdrShapeType.cdrGroupShape, 0, 0, 0, 0);
            foreach (var s in Items.ToList())
            {
                s.Delete();
                group.Children.Add(s);
                s.SetParent(layer, group.Children);
            }
            group.SetParent(layer, owner);
            owner.Insert(Math.Min(index, owner.Count), group);
            return group;
        }
    }

    public class Shape
    {
        internal readonly List<Shape> Children = new List<Shape>();
        private double left, top, right, bottom;

        internal Shape(cdrShapeType type, double left, double top, double right, double bottom)
        {
            Type = type;
            this.left = left; this.top = top; this.right = right; this.bottom = bottom;
            Outline = new Outline(this);
        }

        internal List<Shape> Siblings { get; private set; }
        internal object Parent => Siblings;
        internal string Text { get; set; }

        public string Name { get; set; } = string.Empty;
        public cdrShapeType Type { get; internal set; }
        public bool Locked { get; set; }
        public Layer Layer { get; private set; }
        public Outline Outline { get; private set; }
        public Fill Fill { get; } = new Fill();
        public Transparency Transparency { get; } = new Transparency();
        /// <summary>
        /// This is always null here, so no shape ever has PowerClip contents. CorelDRAW returns the
        /// PowerClip of a shape that has one.
        /// </summary>
        public PowerClip PowerClip => null;
        public Shapes Shapes => new Shapes(Children);

        internal double Left => Children.Count > 0 ? Children.Min(c => c.Left) : left;
        internal double Right => Children.Count > 0 ? Children.Max(c => c.Right) : right;
        internal double Bottom => Children.Count > 0 ? Children.Min(c => c.Bottom) : bottom;
        internal double Top => Children.Count > 0 ? Children.Max(c => c.Top) : top;

        public double CenterX
        {
            get => (Left + Right) / 2;
            set => Move(value - CenterX, 0);
        }

        public double CenterY
        {
            get => (Bottom + Top) / 2;
            set => Move(0, value - CenterY);
        }

        public void ConvertToCurves()
        {
            if (Locked) throw new InvalidOperationException("The shape is locked.");
            Type = cdrShapeType.cdrCurveShape;
            Text = null;
        }

        public void CreateSelection() => Layer.Document.Select(new[] { this });

        /// <summary>Moves the shape just in front of the other one, into whatever holds that one.</summary>
        public void OrderFrontOf(Shape Shape)
        {
            Siblings.Remove(this);
            SetParent(Shape.Layer, Shape.Siblings);
            Siblings.Insert(Siblings.IndexOf(Shape), this);
        }

        public void Delete()
        {
            Siblings?.Remove(this);
            Siblings = null;
        }

        internal void SetParent(Layer layer, List<Shape> siblings)
        {
            Layer = layer;
            Siblings = siblings;
            foreach (var c in Children) c.SetParent(layer, Children);
        }

        internal void Move(double dx, double dy)
        {
            left += dx; right += dx; top += dy; bottom += dy;
            Children.ForEach(c => c.Move(dx, dy));
        }

        internal Shape Clone()
        {
            var copy = new Shape(Type, left, top, right, bottom) { Name = Name, Locked = Locked, Text = Text };
            copy.Outline.Type = Outline.Type;
            copy.Fill.Type = Fill.Type;
            copy.Transparency.Type = Transparency.Type;
            copy.Children.AddRange(Children.Select(c => c.Clone()));
            return copy;
        }

        /// <summary>Makes the outline a curve of its own, just in front of the shape.</summary>
        internal void OutlineToObject()
        {
            var curve = new Shape(cdrShapeType.cdrCurveShape, left, top, right, bottom) { Name = Name };
            curve.Fill.Type = cdrFillType.cdrUniformFill;
            curve.Outline.Type = cdrOutlineType.cdrNoOutline;
            Outline.Type = cdrOutlineType.cdrNoOutline;
            var siblings = Siblings;
            curve.SetParent(Layer, siblings);
            siblings.Insert(siblings.IndexOf(this), curve);
        }
    }

    public class Outline
    {
        private readonly Shape owner;
        internal Outline(Shape owner) { this.owner = owner; }
        public cdrOutlineType Type { get; set; } = cdrOutlineType.cdrOutline;
        public void ConvertToObject()
        {
            if (Type == cdrOutlineType.cdrNoOutline) throw new InvalidOperationException("The shape has no outline.");
            owner.OutlineToObject();
        }
    }

    public class Fill
    {
        public cdrFillType Type { get; set; } = cdrFillType.cdrUniformFill;
    }

    public class Transparency
    {
        public cdrTransparencyType Type { get; set; }
    }

    public class PowerClip
    {
        public Shapes Shapes { get; } = new Shapes(new List<Shape>());
    }

    public class StructSaveAsOptions
    {
        public bool Overwrite { get; set; }
        public cdrExportRange Range { get; set; }
        public bool KeepAppearance { get; set; }
        public cdrFileVersion Version { get; set; }
    }

    public class StructImportOptions
    {
        public bool MaintainLayers { get; set; }
    }

    /// <summary>The stand-in's own plain file format: a header with the version, then tab-separated lines.</summary>
    internal static class StubFile
    {
        internal const string Header = "VGCORE-STANDIN ";

        internal static string S(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        internal static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);

        internal static void WriteShapes(IEnumerable<Shape> shapes, int depth, List<string> lines)
        {
            foreach (var s in shapes)
            {
                lines.Add(string.Join("\t", "shape", depth.ToString(CultureInfo.InvariantCulture), ((int)s.Type).ToString(CultureInfo.InvariantCulture),
                    s.Locked ? "1" : "0", S(s.Left), S(s.Top), S(s.Right), S(s.Bottom),
                    ((int)s.Outline.Type).ToString(CultureInfo.InvariantCulture), ((int)s.Fill.Type).ToString(CultureInfo.InvariantCulture),
                    ((int)s.Transparency.Type).ToString(CultureInfo.InvariantCulture), Escape(s.Name), Escape(s.Text)));
                WriteShapes(s.Children, depth + 1, lines);
            }
        }

        internal static void ReadShapes(IEnumerable<string> lines, Layer layer)
        {
            var stack = new List<List<Shape>> { layer.Items };
            foreach (var line in lines)
            {
                var f = line.Split('\t');
                if (f[0] != "shape") continue;
                int depth = int.Parse(f[1], CultureInfo.InvariantCulture);
                var s = new Shape((cdrShapeType)int.Parse(f[2], CultureInfo.InvariantCulture), D(f[4]), D(f[5]), D(f[6]), D(f[7]))
                {
                    Locked = f[3] == "1",
                    Name = Unescape(f[11]),
                    Text = f[12].Length == 0 ? null : Unescape(f[12])
                };
                s.Outline.Type = (cdrOutlineType)int.Parse(f[8], CultureInfo.InvariantCulture);
                s.Fill.Type = (cdrFillType)int.Parse(f[9], CultureInfo.InvariantCulture);
                s.Transparency.Type = (cdrTransparencyType)int.Parse(f[10], CultureInfo.InvariantCulture);
                stack.RemoveRange(depth + 1, stack.Count - depth - 1);
                stack[depth].Add(s);
                stack.Add(s.Children);
            }
            foreach (var s in layer.Items) s.SetParent(layer, layer.Items);
        }

        private static string Escape(string s) => (s ?? string.Empty).Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n");
        private static string Unescape(string s) => s.Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\\\", "\\");
    }
}
