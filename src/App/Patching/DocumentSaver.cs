/*
 * Saves CorelDRAW content as a .cdr file in an older format version chosen by number. SaveToPath
 * builds a throwaway export document from the active document, using the whole document, the
 * active page or the selection. It can turn the content into curves, saves it with the requested
 * file version and then closes it. ConvertFile opens a file from disk and saves it directly. Both
 * methods turn Optimization on and EventsEnabled off for the work. They restore the previous
 * values in finally, so a failed save still leaves these application settings as they were.
 */
using System;
using System.IO;
using System.Linq;
using Corel.Interop.VGCore;
using CyvaVio.Loader;

namespace App.Patching
{
    internal static class DocumentSaver
    {
        /// <summary>
        /// Version 14 is handed to the separate tool before any other check, so the document,
        /// version and selection checks below only apply to other versions. This path has no false
        /// return of its own: it either returns true or throws.
        /// </summary>
        public static bool SaveToPath(Corel.Interop.VGCore.Application app, string outputPath, bool curveText, X4SaveScope savePageScope, FormatEntry modelInfo)
        {
            if (modelInfo == null)
            {
                throw new ArgumentNullException("modelInfo");
            }
            if (modelInfo.Version == 14)
            {
                return CyvaVio.Loader.CurveAndSaveTool.SaveAsX4ToPath(app, outputPath, curveText, savePageScope);
            }
            if (app.Documents.Count == 0)
            {
                throw new InvalidOperationException("当前没有打开的 CorelDRAW 文档。");
            }
            // The entry's Version is cast directly to cdrFileVersion later, so it must not be
            // above the running application's major version; for example, entry 22 on an
            // application reporting 21 is refused here.
            if (modelInfo.Version > app.VersionMajor)
            {
                throw new InvalidOperationException("当前 CorelDRAW 不支持 " + modelInfo.Name + " 格式。");
            }
            // A Selection scope with nothing selected would copy an empty range, so it is rejected
            // before any document is created.
            if (savePageScope == X4SaveScope.Selection && app.ActiveSelectionRange.Count == 0)
            {
                throw new InvalidOperationException("导出为选中区域时，请先选中至少一个对象。");
            }

            Corel.Interop.VGCore.Document source = app.ActiveDocument;
            Corel.Interop.VGCore.Document exportDoc = null;
            // The current settings are captured before the try so finally can put them back
            // whatever fails.
            bool optimization = app.Optimization;
            bool events = app.EventsEnabled;
            try
            {
                // Curve conversion and SaveAs work on this new document, never on the user's
                // source document.
                exportDoc = CreateExportDocument(app, source, savePageScope);
                exportDoc.Activate();
                // Optimization on and events off are set after activation and stay in force for
                // the conversion and the save.
                app.Optimization = true;
                app.EventsEnabled = false;

                // Every page of the export document is converted; for the Page and Selection
                // scopes that document holds only the single pasted page.
                if (curveText)
                {
                    foreach (Corel.Interop.VGCore.Page page in exportDoc.Pages)
                    {
                        ShapeCurveConverter.ConvertShapesToCurves(app, page.Shapes.All());
                    }
                }

                StructSaveAsOptions saveOptions = app.CreateStructSaveAsOptions();
                saveOptions.Overwrite = true;
                // cdrAllPages saves every page of the export document, because the scope was
                // already applied when that document was built.
                saveOptions.Range = Corel.Interop.VGCore.cdrExportRange.cdrAllPages;
                saveOptions.KeepAppearance = false;
                // The catalogue number is used directly as the CorelDRAW file version enum value.
                saveOptions.Version = (cdrFileVersion)modelInfo.Version;
                exportDoc.SaveAs(Path.GetFullPath(outputPath), saveOptions);

                // If SaveAs returns without writing the file, this turns the missing output into
                // an IOException instead of a true result.
                if (!File.Exists(outputPath))
                {
                    throw new IOException("CorelDRAW 没有生成目标 .cdr 文件。");
                }
                return true;
            }
            finally
            {
                // Each restore step is wrapped on its own so one failing call does not skip the
                // rest, and the source is reactivated before the export copy is closed.
                try { app.EventsEnabled = events; } catch { }
                try { app.Optimization = optimization; } catch { }
                try { source.Activate(); } catch { }
                if (exportDoc != null)
                {
                    try { exportDoc.Close(); } catch { }
                }
                try { app.Refresh(); } catch { }
            }
        }

        /// <summary>
        /// Uses 15, the lowest version that ConvertFile accepts.
        /// </summary>
        public static void ConvertFileDefault(Corel.Interop.VGCore.Application app, string inputPath, string outputPath)
        {
            ConvertFile(app, inputPath, outputPath, 15);
        }

        /// <summary>
        /// Opens inputPath and saves it to outputPath as version x4Version. Requires an application
        /// major version of 16 or above, and an x4Version from 15 to 19 that is not above the
        /// application's version; for example, 17 on major 16 throws NotSupportedException.
        /// </summary>
        public static void ConvertFile(Corel.Interop.VGCore.Application app, string inputPath, string outputPath, int x4Version)
        {
            if (app == null)
            {
                throw new ArgumentNullException("app");
            }
            if (app.VersionMajor < 16)
            {
                throw new NotSupportedException("当前测试版拆分保存器需要 CorelDRAW 2021 或更新版本，因为 X4AAI.exe 的历史保存路径触发了版本校验崩溃。");
            }
            if (x4Version < 15 || x4Version > 19)
            {
                throw new ArgumentOutOfRangeException("x4Version", "后台内核只支持 15(X15)-19(X19)。");
            }
            if (x4Version > app.VersionMajor)
            {
                throw new NotSupportedException("当前 CorelDRAW 不支持目标格式。");
            }

            Corel.Interop.VGCore.Document inputDoc = null;
            bool optimization = app.Optimization;
            bool events = app.EventsEnabled;
            try
            {
                app.Optimization = true;
                app.EventsEnabled = false;
                // The file is opened after events are turned off, so open-document handlers do not
                // react to it.
                inputDoc = app.OpenDocument(Path.GetFullPath(inputPath));

                StructSaveAsOptions saveOptions = app.CreateStructSaveAsOptions();
                saveOptions.Overwrite = true;
                saveOptions.Range = Corel.Interop.VGCore.cdrExportRange.cdrAllPages;
                saveOptions.KeepAppearance = false;
                saveOptions.Version = (cdrFileVersion)x4Version;
                inputDoc.SaveAs(Path.GetFullPath(outputPath), saveOptions);

                if (!File.Exists(outputPath))
                {
                    throw new IOException("CorelDRAW 没有生成目标 .cdr 文件。");
                }
            }
            finally
            {
                // Unlike SaveToPath, this closes the opened document before restoring the
                // settings, and no earlier document is reactivated.
                if (inputDoc != null)
                {
                    try { inputDoc.Close(); } catch { }
                }
                try { app.EventsEnabled = events; } catch { }
                try { app.Optimization = optimization; } catch { }
                try { app.Refresh(); } catch { }
            }
        }

        /// <summary>
        /// Document scope returns a full duplicate. Otherwise it creates a new document sized like
        /// the active page and copies either the page's shapes or the selection into it through the
        /// clipboard. The pasted shapes are then moved so their center keeps the same offset from
        /// the page center as in the source. If any step throws, the new document is closed and the
        /// exception is rethrown.
        /// </summary>
        private static Corel.Interop.VGCore.Document CreateExportDocument(Corel.Interop.VGCore.Application app, Corel.Interop.VGCore.Document source, X4SaveScope savePageScope)
        {
            if (savePageScope == X4SaveScope.Document)
            {
                return source.Duplicate();
            }

            Corel.Interop.VGCore.Page page = source.ActivePage;
            Corel.Interop.VGCore.ShapeRange selected = savePageScope == X4SaveScope.Selection
                ? source.SelectionRange
                : page.Shapes.All();
            // For example, shapes centred at (120, 80) on a page centred at (100, 100) give an
            // offset of (20, -20), so the pasted shapes land at the new page centre plus (20,
            // -20).
            double offsetX = selected.CenterX - page.CenterX;
            double offsetY = selected.CenterY - page.CenterY;

            Corel.Interop.VGCore.Document doc = app.CreateDocument();
            try
            {
                doc.ActivePage.SetSize(page.SizeWidth, page.SizeHeight);
                // The source and its page are activated before Copy, and the new document is
                // activated before Paste.
                source.Activate();
                page.Activate();
                selected.Copy();
                doc.Activate();
                doc.ActiveLayer.Paste();
                Corel.Interop.VGCore.ShapeRange pasted = doc.SelectionRange;
                // If the paste leaves nothing selected, all shapes on the new page are used
                // instead; if that is empty too, the move is skipped.
                if (pasted == null || pasted.Count == 0)
                {
                    pasted = doc.ActivePage.Shapes.All();
                }
                if (pasted != null && pasted.Count > 0)
                {
                    pasted.CenterX = doc.ActivePage.CenterX + offsetX;
                    pasted.CenterY = doc.ActivePage.CenterY + offsetY;
                }
                return doc;
            }
            catch
            {
                try { doc.Close(); } catch { }
                throw;
            }
        }
    }
}
