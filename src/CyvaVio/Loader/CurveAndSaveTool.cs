/*
 * Saves the active CorelDRAW document, or a selection or page of it, in version 14 form. The
 * public entry points lead into RunCurveAndSaveCore. It guards against re-entry with the static
 * _busyFlag, asks for a path when none is given, and builds a working copy. It can then turn
 * outlines into objects and text into curves before saving. When the application's VersionMajor is
 * above the requested target, the copy is saved in the application's own version to a temp file,
 * which UpgradeLegacyFileToVersion14 converts to the final path. Progress is shown in a
 * ProgressWindow, and results and errors appear in message boxes rather than being thrown.
 */
using Corel.Interop.VGCore;
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using App.Patching;
using Resources;
using Application = Corel.Interop.VGCore.Application;

namespace CyvaVio.Loader
{
    /// <summary>
    /// Backward-compatible CorelDRAW between-version save helper.
    /// </summary>
    public class CurveAndSaveTool
    {
        /// <summary>
        /// Holds 0 when idle and 1 while a save runs. SaveAsX4ToPath and the four-argument
        /// RunCurveAndSaveCore set and clear it with Interlocked.Exchange, so a second request
        /// during a save only shows a message.
        /// </summary>
        private static int _busyFlag;

        public static void SaveAsX4(Application app)
        {
            RunCurveAndSaveCore(app, false, 14);
        }

        public static void SaveAsX4WithCurves(Application app)
        {
            RunCurveAndSaveCore(app, true, 14);
        }

        /// <summary>
        /// Passing 22 instead of 14 changes only the legacy-export decision: a VersionMajor of 24
        /// takes the temp-file upgrade, while 22 or below saves directly. Both branches still write
        /// version 14.
        /// </summary>
        public static void SaveAsX4ForStandalone(Application app, bool curveTextAndOutlines)
        {
            RunCurveAndSaveCore(app, curveTextAndOutlines, 22);
        }

        /// <summary>
        /// Uses Selection scope, so it stops with a message when nothing is selected.
        /// </summary>
        public static void SaveSelectionAsX4ForStandalone(Application app)
        {
            RunCurveAndSaveCore(app, false, X4SaveScope.Selection, 22);
        }

        public static bool SaveAsX4ToPath(Application app, string destinationPath, bool curveAllText, X4SaveScope scope)
        {
            // Takes the busy flag itself and calls the five-argument core directly; going through
            // the four-argument overload would find the flag already set and refuse.
            if (Interlocked.Exchange(ref _busyFlag, 1) != 0)
            {
                System.Windows.Forms.MessageBox.Show(StringTable.GetString5(), StringTable.GetString6(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return false;
            }

            try
            {
                // Returns true only when the file was written, and upgraded when needed; the flag
                // is released in finally even if the core throws.
                return RunCurveAndSaveCore(app, curveAllText, scope, destinationPath, 14);
            }
            finally
            {
                Interlocked.Exchange(ref _busyFlag, 0);
            }
        }

        private static void RunCurveAndSaveCore(Application app, bool curveAllText, int targetVersion)
        {
            RunCurveAndSaveCore(app, curveAllText, X4SaveScope.Document, targetVersion);
        }

        private static void RunCurveAndSaveCore(Application app, bool curveAllText, X4SaveScope scope, int targetVersion)
        {
            if (Interlocked.Exchange(ref _busyFlag, 1) != 0)
            {
                System.Windows.Forms.MessageBox.Show(StringTable.GetString5(), StringTable.GetString6(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }

            try
            {
                // A null destination makes the core ask for a path with a save dialog; the bool
                // result is dropped because this overload returns nothing.
                RunCurveAndSaveCore(app, curveAllText, scope, null, targetVersion);
            }
            finally
            {
                Interlocked.Exchange(ref _busyFlag, 0);
            }
        }

        private static bool RunCurveAndSaveCore(Application app, bool curveAllText, X4SaveScope scope, string destinationPath, int targetVersion = 14)
        {
            // With no open document there is nothing to copy, so the method stops before any
            // dialog or window appears.
            if (app.Documents.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(StringTable.GetString7(), StringTable.GetString8(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return false;
            }

            if (scope == X4SaveScope.Selection && app.ActiveSelectionRange.Count == 0)
            {
                System.Windows.Forms.MessageBox.Show(StringTable.GetString9(), StringTable.GetString10(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return false;
            }

            string savePath = destinationPath;
            if (string.IsNullOrWhiteSpace(savePath))
            {
                // The suggested name is the current file name without its extension, plus one of
                // two table suffixes chosen by curveAllText; cancelling the dialog returns false
                // with no message.
                SaveFileDialog sfd = new SaveFileDialog { Filter = StringTable.GetString11(), FileName = Path.GetFileNameWithoutExtension(app.ActiveDocument.FileName) + (curveAllText ? StringTable.GetString13() : StringTable.GetString12()) };
                if (sfd.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                savePath = sfd.FileName;
            }
            // The path is normalized to absolute first so the directory check and CreateDirectory
            // see the same folder the save will use; a bare root such as C:\ has no directory name
            // and throws. A folder that cannot be made is reported like a failed save.
            try
            {
                savePath = Path.GetFullPath(savePath);
                string saveDirectory = Path.GetDirectoryName(savePath);
                if (string.IsNullOrWhiteSpace(saveDirectory))
                {
                    throw new InvalidOperationException(StringTable.GetString14());
                }

                Directory.CreateDirectory(saveDirectory);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(StringTable.GetString23() + ex.Message, StringTable.GetString24(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return false;
            }

            // A unique temp file name built from a fresh Guid; it is used only on the legacy path
            // and deleted by UpgradeLegacyFileToVersion14.
            string legacyPath = Path.Combine(Path.GetTempPath(), string.Format(StringTable.GetString15(), Guid.NewGuid()));
            int originalVersion = app.VersionMajor;
            // For example, VersionMajor 24 with target 14 gives true, so the copy is saved as
            // version 24 to legacyPath and upgraded afterwards; with VersionMajor 14 it is false,
            // and version 14 is written straight to savePath.
            bool useLegacyExport = originalVersion > targetVersion;
            Document original = app.ActiveDocument;
            Document temp = null;
            ProgressWindow progress = new ProgressWindow();
            progress.Show();
            WindowActivator.BringToFront(progress);
            progress.UpdateProgress(5, StringTable.GetString16());

            // Optimization and EventsEnabled are recorded before being changed and restored in
            // finally, whatever the outcome.
            bool oldOptimization = app.Optimization;
            bool oldEvents = app.EventsEnabled;
            try
            {
                // Normalizing and curving are done on this working document; original is
                // reactivated in finally.
                temp = CreateWorkingDocument(app, original, scope);
                temp.Activate();
                app.Optimization = true;
                app.EventsEnabled = false;
                progress.UpdateProgress(12, StringTable.GetString17());

                if (curveAllText)
                {
                    PdfNormalizer.NormalizeDocument(app, temp, true);
                }

                int pageCount = temp.Pages.Count;
                int pageIndex = 0;
                foreach (Page page in temp.Pages)
                {
                    pageIndex++;
                    // Pages fill the 25 to 50 percent band: with 4 pages, page 2 shows 25 + 25*2/4
                    // = 37.5. Math.Max keeps the divisor at least 1.
                    progress.UpdateProgress(25 + (25.0 * pageIndex / Math.Max(1, pageCount)), curveAllText ? string.Format(StringTable.GetString19(), pageIndex, pageCount) : string.Format(StringTable.GetString18(), pageIndex, pageCount));
                    if (curveAllText)
                    {
                        // Outlines are converted first, while text is still text, so text shapes
                        // that carry an outline are among the outline targets; the text is curved
                        // only afterwards.
                        ConvertOutlinesToObjects(app, page.Shapes.All());

                        ShapeCurveConverter.ConvertShapesToCurves(app, page.Shapes.All());
                    }
                }

                StructSaveAsOptions opt = app.CreateStructSaveAsOptions();
                opt.Overwrite = true;
                // Overwrite lets SaveAs replace an existing file at the path without prompting,
                // and every page of the working copy is written.
                opt.Range = cdrExportRange.cdrAllPages;
                opt.KeepAppearance = false;

                if (!useLegacyExport)
                {
                    progress.UpdateProgress(65, StringTable.GetString20());
                    opt.Version = cdrFileVersion.cdrVersion14;
                    temp.SaveAs(savePath, opt);
                }
                else
                {
                    progress.UpdateProgress(55, StringTable.GetString21());
                    opt.Version = (cdrFileVersion)originalVersion;
                    temp.SaveAs(legacyPath, opt);
                    // A missing temp file after SaveAs is treated as a failure and reported by the
                    // catch below.
                    if (!File.Exists(legacyPath))
                    {
                        throw new IOException(StringTable.GetString22() + legacyPath);
                    }
                }
            }
            catch (Exception ex)
            {
                // The window is closed here on failure. On non-legacy success it is closed further
                // down, and on the legacy path it is closed inside UpgradeLegacyFileToVersion14.
                progress.Close();
                System.Windows.Forms.MessageBox.Show(StringTable.GetString23() + ex.Message, StringTable.GetString24(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return false;
            }
            finally
            {
                // Each restore step has its own try, so one failure cannot skip the rest; this
                // runs before the legacy upgrade, so the working document is already closed then.
                try { app.EventsEnabled = oldEvents; } catch { }
                try { app.Optimization = oldOptimization; } catch { }
                try { original.Activate(); } catch { }
                if (temp != null)
                {
                    try { temp.Close(); } catch { }
                }
                try { app.Refresh(); } catch { }
            }

            if (!useLegacyExport)
            {
                progress.UpdateProgress(100, StringTable.GetString25());
                progress.Close();
                System.Windows.Forms.MessageBox.Show(StringTable.GetString26(), StringTable.GetString27(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return true;
            }

            // At this point the temp file exists and the working copy is closed, so the result
            // depends entirely on the upgrade.
            return UpgradeLegacyFileToVersion14(legacyPath, savePath, progress);
        }

        /// <summary>
        /// Returns how many shapes had their outline converted without an exception; failing shapes
        /// are skipped.
        /// </summary>
        private static int ConvertOutlinesToObjects(Application app, ShapeRange shapes)
        {
            ShapeRange expanded = app.CreateShapeRange();
            CollectOutlineTargets(shapes, expanded);

            int converted = 0;
            foreach (Shape s in expanded)
            {
                try
                {
                    s.Outline.ConvertToObject();
                    converted++;
                }
                catch
                {
                    // skip individual shape failures
                }
            }

            return converted;
        }

        /// <summary>
        /// Recurses into group members and PowerClip contents, then adds the shape itself if it is
        /// unlocked and has an outline other than cdrNoOutline, so group shapes can be added too.
        /// Each check has its own try, so one failing lookup does not stop the others.
        /// </summary>
        private static void CollectOutlineTargets(ShapeRange rootShapes, ShapeRange output)
        {
            if (rootShapes == null) return;

            foreach (Shape shape in rootShapes)
            {
                try
                {
                    if (shape.Type == cdrShapeType.cdrGroupShape)
                    {
                        CollectOutlineTargets(shape.Shapes.All(), output);
                    }
                }
                catch { }

                try
                {
                    if (shape.PowerClip != null && shape.PowerClip.Shapes.Count > 0)
                    {
                        CollectOutlineTargets(shape.PowerClip.Shapes.All(), output);
                    }
                }
                catch { }

                try
                {
                    if (!shape.Locked && shape.Outline != null && shape.Outline.Type != cdrOutlineType.cdrNoOutline)
                    {
                        output.Add(shape);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Document scope duplicates the source. Any other scope copies shapes through the
        /// clipboard into a new document with the same page size: the selection for Selection, and
        /// otherwise all shapes on the active page.
        /// </summary>
        private static Document CreateWorkingDocument(Application app, Document source, X4SaveScope scope)
        {
            if (scope == X4SaveScope.Document)
            {
                return source.Duplicate();
            }

            Page sourcePage = source.ActivePage;
            ShapeRange selected = scope == X4SaveScope.Selection ? source.SelectionRange : sourcePage.Shapes.All();
            // The shapes keep their offset from the page center. For example, page center (100,
            // 150) and selection center (120, 140) give (20, -10), and the pasted shapes are
            // centered at the new page's center plus that offset.
            double selectedCenterX = selected.CenterX - sourcePage.CenterX;
            double selectedCenterY = selected.CenterY - sourcePage.CenterY;

            Document working = app.CreateDocument();
            try
            {
                working.ActivePage.SetSize(sourcePage.SizeWidth, sourcePage.SizeHeight);
                System.Windows.Forms.IDataObject oldClipboard = null;
                // The clipboard contents are saved and put back after the copy and paste; if they
                // could not be read, the copied shapes stay on the clipboard.
                try { oldClipboard = System.Windows.Forms.Clipboard.GetDataObject(); } catch { }
                try
                {
                    source.Activate();
                    sourcePage.Activate();
                    selected.Copy();
                    working.Activate();
                    working.ActiveLayer.Paste();
                }
                finally
                {
                    if (oldClipboard != null)
                    {
                        try { System.Windows.Forms.Clipboard.SetDataObject(oldClipboard, true); } catch { }
                    }
                }

                ShapeRange pasted = working.SelectionRange;
                // If Paste left nothing selected, every shape on the new page is positioned
                // instead.
                if (pasted == null || pasted.Count == 0)
                {
                    pasted = working.ActivePage.Shapes.All();
                }
                if (pasted != null && pasted.Count > 0)
                {
                    pasted.CenterX = working.ActivePage.CenterX + selectedCenterX;
                    pasted.CenterY = working.ActivePage.CenterY + selectedCenterY;
                }
                return working;
            }
            catch
            {
                // A partly built document is closed before the exception is rethrown, so a failure
                // does not leave an extra document open.
                try { working.Close(); } catch { }
                throw;
            }
        }


        private static bool UpgradeLegacyFileToVersion14(string legacyPath, string finalPath, ProgressWindow progress)
        {
            try
            {
                progress.UpdateProgress(70, StringTable.GetString28());
                string statusMessage;
                string message;
                // TryUpgradeToVersion reports failure through its return value. Its message, or a
                // table fallback when that is blank, becomes the exception text shown by the
                // catch.
                if (!Upgrader.TryUpgradeToVersion(legacyPath, finalPath, 14, out statusMessage, out message))
                {
                    throw new InvalidDataException(string.IsNullOrWhiteSpace(message) ? StringTable.GetString29() : message);
                }
                progress.UpdateProgress(100, StringTable.GetString30());
                System.Windows.Forms.MessageBox.Show(StringTable.GetString31(), StringTable.GetString27(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return true;
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(StringTable.GetString32() + ex.Message, StringTable.GetString33(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
                return false;
            }
            finally
            {
                // The progress window is closed and the temp file deleted whether the upgrade
                // succeeded or failed.
                progress.Close();
                if (File.Exists(legacyPath))
                {
                    try { File.Delete(legacyPath); } catch { }
                }
            }
        }
    }
}
