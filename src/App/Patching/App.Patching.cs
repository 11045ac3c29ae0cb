/*
 * Supplies helpers for a CorelDRAW save workflow. ShapeCurveConverter walks a shape range,
 * including group members and PowerClip contents, gathers the unlocked text shapes into a new
 * range and converts each one to curves. ProgressWindow is a small fixed-size WPF window whose
 * UpdateProgress repaints it during long work on the UI thread. WindowActivator raises a window
 * above the others. The remaining classes are plain value holders with no logic.
 */
using System;
using Resources;

namespace App.Patching
{
    internal static class WindowActivator
    {
        /// <summary>
        /// Bring a window to the foreground.
        /// </summary>
        public static void BringToFront(System.Windows.Window window)
        {
            if (window == null) return;
            try
            {
                // Setting Topmost true and then back to false lifts the window above other windows
                // and then unpins it, so it can be covered normally later; any exception from the
                // window is swallowed.
                window.Topmost = true;
                window.Activate();
                window.Topmost = false;
            }
            catch { }
        }
    }

    internal static class ShapeCurveConverter
    {
        /// <summary>
        /// Batch translate all text shapes in a ShapeRange to curves.
        /// Returns the count of shapes processed.
        /// </summary>
        public static int ConvertShapesToCurves(Corel.Interop.VGCore.Application app, Corel.Interop.VGCore.ShapeRange shapes)
        {
            // Collection finishes before any conversion starts, and conversion then runs over the
            // separate targets range.
            Corel.Interop.VGCore.ShapeRange targets = app.CreateShapeRange();
            CollectTextShapes(shapes, targets);
            // The count is taken before conversion, so it counts every collected shape, including
            // any whose ConvertToCurves threw; a failure on one shape does not stop the rest.
            int count = targets.Count;
            foreach (Corel.Interop.VGCore.Shape shape in targets)
            {
                try
                {
                    shape.ConvertToCurves();
                }
                catch
                {
                }
            }
            return count;
        }

        /// <summary>
        /// Recursively appends each unlocked text shape in shapes to output, descending into group
        /// members and PowerClip contents; a null range adds nothing.
        /// </summary>
        private static void CollectTextShapes(Corel.Interop.VGCore.ShapeRange shapes, Corel.Interop.VGCore.ShapeRange output)
        {
            if (shapes == null) return;
            foreach (Corel.Interop.VGCore.Shape shape in shapes)
            {
                try
                {
                    // A shape whose name matches this table string exactly (ordinal,
                    // case-sensitive) is skipped together with everything inside it; if reading
                    // the name throws, the shape is still examined.
                    if (string.Equals(shape.Name, StringTable.GetString3(), StringComparison.Ordinal))
                        continue;
                }
                catch { }

                // Processing of a text shape ends here: a locked one is left out, and its
                // PowerClip is never searched.
                if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrTextShape)
                {
                    try
                    {
                        if (!shape.Locked)
                        {
                            output.Add(shape);
                        }
                    }
                    catch { }
                    continue;
                }

                // Groups are searched only through their members; the PowerClip check below is
                // reached only by shapes that are neither text nor group.
                if (shape.Type == Corel.Interop.VGCore.cdrShapeType.cdrGroupShape)
                {
                    try { CollectTextShapes(shape.Shapes.All(), output); }
                    catch { }
                    continue;
                }

                try
                {
                    if (shape.PowerClip != null && shape.PowerClip.Shapes.Count > 0)
                    {
                        CollectTextShapes(shape.PowerClip.Shapes.All(), output);
                    }
                }
                catch { }
            }
        }
    }

    internal sealed class ProgressWindow : System.Windows.Window
    {
        private readonly System.Windows.Controls.ProgressBar progressBar;
        private readonly System.Windows.Controls.TextBlock statusText;

        public ProgressWindow()
        {
            Title = StringTable.GetString4();
            Width = 390;
            Height = 130;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            // The bar runs from 0 to 100, matching the percentages that callers pass to
            // UpdateProgress.
            progressBar = new System.Windows.Controls.ProgressBar { Height = 16, Minimum = 0, Maximum = 100 };
            statusText = new System.Windows.Controls.TextBlock { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) };
            panel.Children.Add(statusText);
            panel.Children.Add(progressBar);
            Content = panel;
        }

        /// <summary>
        /// Sets the bar and the label, showing null text as empty, then makes an empty
        /// Background-priority dispatcher call. That call returns only after queued work of higher
        /// priority, such as layout and rendering, has run, so the window repaints while the caller
        /// keeps the UI thread busy.
        /// </summary>
        public void UpdateProgress(double value, string text)
        {
            progressBar.Value = value;
            statusText.Text = text ?? string.Empty;
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        }
    }

    internal sealed class ProgressState
    {
        private int progress;
        private string title;
        private string caption;

        public int Progress
        {
            get { return progress; }
            set { progress = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string Caption
        {
            get { return caption; }
            set { caption = value; }
        }
    }

    /// <summary>
    /// Plain mutable holder; nothing checks that PageIndex lies within PageCount.
    /// </summary>
    internal sealed class PageExportInfo
    {
        private int pageIndex;
        private int pageCount;
        private string title;
        private string label;

        public int PageIndex
        {
            get { return pageIndex; }
            set { pageIndex = value; }
        }

        public int PageCount
        {
            get { return pageCount; }
            set { pageCount = value; }
        }

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        public string Label
        {
            get { return label; }
            set { label = value; }
        }
    }

    /// <summary>
    /// Three values carried together through a query.
    /// </summary>
    internal sealed class Triple<A, B, C>
    {
        /// <summary>
        /// Values are set only here, because the properties have no setters.
        /// </summary>
        public Triple(A first, B second, C third)
        {
            First = first;
            Second = second;
            Third = third;
        }

        public A First { get; }
        public B Second { get; }
        public C Third { get; }
    }

    /// <summary>
    /// Four values carried together through a query.
    /// </summary>
    internal sealed class Quad<A, B, C, D>
    {
        public Quad(A first, B second, C third, D fourth)
        {
            First = first;
            Second = second;
            Third = third;
            Fourth = fourth;
        }

        public A First { get; }
        public B Second { get; }
        public C Third { get; }
        public D Fourth { get; }
    }
}
