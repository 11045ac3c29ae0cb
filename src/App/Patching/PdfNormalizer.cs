/*
 * Walks every page of a CorelDRAW document and rewrites shapes that need it. Qualifying shapes, or
 * shapes whose fill type is above 2, are published alone to a temporary PDF, re-imported into the
 * same layer and swapped in for the original. Rectangles are converted to curves in place. Groups
 * and PowerClip contents are visited recursively, and transparency and outline findings are only
 * logged. All steps share one NormalizationStats instance and a log file in the temp folder that
 * is rewritten at the start of each document and appended to afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Corel.Interop.VGCore;
using Resources;

namespace App.Patching
{
    /// <summary>
    /// 对底层对象做一次受控的 Corel PDF round-trip，并导回原页面。
    /// </summary>
    internal static class PdfNormalizer
    {
        internal const string NormalizedMarker = "__ZalbebexX4PdfNormalized";

        /// <summary>
        /// Recursion stops once depth exceeds this, so nesting levels 0 through 64 are processed
        /// and anything deeper is counted as an error and left unchanged.
        /// </summary>
        private const int MaxRecursiveDepth = 64;
        /// <summary>
        /// Serializes appends to the shared log file when LogLine is called from more than one
        /// thread in this process.
        /// </summary>
        private static readonly object LogLock = new object();

        /// <summary>
        /// Counters shared by one document run. They are written to the log summary at the end, and
        /// ErrorCount alone decides whether NormalizeDocument throws.
        /// </summary>
        private sealed class NormalizationStats
        {
            public int ShapesVisited;
            public int RectanglesConverted;
            public int ShapesReplaced;
            public int FillShapesReplaced;
            public int PowerClipsExpanded;
            public int TransparencyIssues;
            public int FillIssues;
            /// <summary>
            /// Raised by every swallowed-and-logged failure, including the recursion depth limit
            /// and a failed page, rectangle conversion or round trip.
            /// </summary>
            public int ErrorCount;
        }

        /// <summary>
        /// Holds the document's PDF publish settings as read before a round trip. The fields are
        /// object because they are read late-bound, and a null field means that property could not
        /// be read.
        /// </summary>
        private sealed class PdfExportSettings
        {
            public object ExportRange;
            public object ExportSelectionOnly;
            public object ExportVersion;
            public object EmbedFonts;
            public object EmbedProfiles;
            public object CompressImages;
            public object ConvertToRgb;
            public object ExportBookmarks;
            public object IncludeHiddenLayers;
            public object PreserveOverprint;
        }

        /// <summary>
        /// 对当前文档执行一次 PDF 归一化。
        /// </summary>
        public static int NormalizeDocument(Application app, Document doc, bool doNotShowDialog)
        {
            // A null application or document is treated as nothing to do: no log is written and
            // zero changes are reported.
            if (app == null || doc == null)
            {
                return 0;
            }

            NormalizationStats stats = new NormalizationStats();
            // Overwrites the log file, so the log only covers this run.
            LogDocumentBegin(doc, doNotShowDialog);

            foreach (Page page in doc.Pages)
            {
                // Each page has its own try block, so an exception on one page is counted and
                // logged and the remaining pages are still processed.
                try
                {
                    // The round trip works through the document selection and the application's
                    // active selection range, so the page is activated before its shapes are
                    // touched.
                    page.Activate();
                    // The snapshot is a fixed list, so deleting a shape and inserting its
                    // replacement during the loop does not change what is being iterated. Shapes
                    // are taken from the end of that list backwards.
                    List<Shape> shapes = SnapshotShapes(page.Shapes.All());
                    for (int i = shapes.Count - 1; i >= 0; i--)
                    {
                        NormalizeShape(app, doc, shapes[i], doNotShowDialog, stats, 0,
                            StringTable.GetString360() + page.Index);
                    }
                }
                catch (Exception ex)
                {
                    stats.ErrorCount++;
                    LogLine(StringTable.GetString361() + page.Index + StringTable.GetString362() + ex.Message);
                }
            }

            // The summary is written even when errors occurred, so the log is complete before the
            // exception below is raised.
            LogLine(StringTable.GetString85());
            LogLine(StringTable.GetString363());
            LogLine(StringTable.GetString364() + stats.ShapesVisited);
            LogLine(StringTable.GetString365() + stats.RectanglesConverted);
            LogLine(StringTable.GetString366() + stats.ShapesReplaced);
            LogLine(StringTable.GetString367() + stats.FillShapesReplaced);
            LogLine(StringTable.GetString368() + stats.PowerClipsExpanded);
            LogLine(StringTable.GetString369() + stats.TransparencyIssues);
            LogLine(StringTable.GetString370() + stats.FillIssues);
            LogLine(StringTable.GetString371() + stats.ErrorCount);
            // Any single recorded error fails the whole call after the document has already been
            // modified. The message points to the log file for details.
            if (stats.ErrorCount > 0)
            {
                throw new InvalidOperationException(StringTable.GetString372() + stats.ErrorCount + StringTable.GetString373() + GetLogPath());
            }
            // Counts only shapes that were actually changed. For example, 3 rectangles converted,
            // 2 shapes replaced and 1 fill replacement give 6, while visits, PowerClips and logged
            // issues are not counted.
            return stats.RectanglesConverted + stats.ShapesReplaced + stats.FillShapesReplaced;
        }

        /// <summary>
        /// Returns the shape that now stands in the document at this position: a round-trip
        /// replacement, the same object after in-place conversion, or the original on failure.
        /// Callers' loops ignore this value, because replacements already happen inside the
        /// document.
        /// </summary>
        private static Shape NormalizeShape(Application app, Document doc, Shape shape, bool doNotShowDialog, NormalizationStats stats, int depth, string path)
        {
            if (shape == null)
            {
                return null;
            }
            // At the limit nothing below this shape is visited. The shape is counted as an error,
            // which later makes NormalizeDocument throw.
            if (depth > MaxRecursiveDepth)
            {
                stats.ErrorCount++;
                LogLine(StringTable.GetString374() + path);
                return shape;
            }

            Shape result = shape;
            stats.ShapesVisited++;

            try
            {
                // A round-trip target is replaced as a whole. Its PowerClip contents and children
                // are not visited separately, because the re-imported copy already contains them.
                if (IsRoundTripTarget(result))
                {
                    Shape pdfNormalized = NormalizeViaSinglePdfRoundTrip(app, doc, result, doNotShowDialog, stats, path, StringTable.GetString375());
                    if (pdfNormalized != null)
                    {
                        stats.ShapesReplaced++;
                        return pdfNormalized;
                    }
                    return result;
                }

                List<Shape> powerClipInnerShapes;
                // PowerClip contents are handled before group children. A shape that is both a
                // group and a PowerClip container gets both passes, one level deeper each.
                if (TryGetPowerClipInnerShapes(result, out powerClipInnerShapes))
                {
                    stats.PowerClipsExpanded++;
                    for (int i = powerClipInnerShapes.Count - 1; i >= 0; i--)
                    {
                        NormalizeShape(app, doc, powerClipInnerShapes[i], doNotShowDialog, stats, depth + 1,
                            path + StringTable.GetString376());
                    }
                }

                if (result.Type == cdrShapeType.cdrGroupShape)
                {
                    List<Shape> children = SnapshotShapes(result.Shapes.All());
                    for (int i = children.Count - 1; i >= 0; i--)
                    {
                        NormalizeShape(app, doc, children[i], doNotShowDialog, stats, depth + 1,
                            path + StringTable.GetString377());
                    }
                }

                // The shape object is kept after conversion, so current normally refers to the
                // same shape. The null check only guards against a null return.
                Shape current = ConvertRectangleToCurvesInPlace(result, stats, path);
                if (current == null)
                {
                    current = result;
                }

                // Transparency and outline findings are only counted and logged; neither changes
                // the shape.
                int transparencyType = GetTransparencyType(current);
                if (transparencyType != 0)
                {
                    stats.TransparencyIssues++;
                    LogLine(StringTable.GetString378() + path + StringTable.GetString379() + transparencyType + StringTable.GetString380() + GetShapeType(current));
                }

                int outlineType = GetOutlineType(current);
                // Only positive values are counted. A failed read yields 0 and is not reported.
                if (outlineType > 0)
                {
                    stats.FillIssues++;
                    LogLine(StringTable.GetString381() + path + StringTable.GetString382() + outlineType + StringTable.GetString380() + GetShapeType(current));
                }

                // The fill read falls back to 0 on failure, which never triggers a round trip. If
                // the round trip returns null, the converted shape is kept as it is.
                if (NeedsFillRoundTrip(GetFillType(current)))
                {
                    Shape pdfResult = NormalizeViaSinglePdfRoundTrip(app, doc, current, doNotShowDialog, stats, path, StringTable.GetString383());
                    if (pdfResult != null)
                    {
                        stats.FillShapesReplaced++;
                        return pdfResult;
                    }
                }

                return current;
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is counted, and the original shape is
                // returned, so the caller's loop continues with the next sibling.
                stats.ErrorCount++;
                LogLine(StringTable.GetString384() + path + StringTable.GetString379() + GetShapeType(result) + StringTable.GetString362() + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// A variant of the traversal that only converts rectangles and expands groups and
        /// PowerClips, without round trips or issue logging. Unlike NormalizeShape, it checks the
        /// group type on the converted shape and visits group children before PowerClip contents.
        /// </summary>
        private static void VisitShapeForCoverage(Application app, Document doc, Shape shape, bool doNotShowDialog, NormalizationStats stats, int depth, string path)
        {
            // Past the depth limit this walk returns silently, without counting an error.
            if (shape == null || depth > MaxRecursiveDepth)
            {
                return;
            }

            try
            {
                Shape current = ConvertRectangleToCurvesInPlace(shape, stats, path) ?? shape;

                if (current.Type == cdrShapeType.cdrGroupShape)
                {
                    List<Shape> children = SnapshotShapes(current.Shapes.All());
                    for (int i = children.Count - 1; i >= 0; i--)
                    {
                        VisitShapeForCoverage(app, doc, children[i], doNotShowDialog, stats, depth + 1,
                            path + StringTable.GetString377());
                    }
                }

                List<Shape> powerClipInnerShapes;
                if (TryGetPowerClipInnerShapes(current, out powerClipInnerShapes))
                {
                    stats.PowerClipsExpanded++;
                    for (int i = powerClipInnerShapes.Count - 1; i >= 0; i--)
                    {
                        VisitShapeForCoverage(app, doc, powerClipInnerShapes[i], doNotShowDialog, stats, depth + 1,
                            path + StringTable.GetString376());
                    }
                }
            }
            catch (Exception ex)
            {
                stats.ErrorCount++;
                LogLine(StringTable.GetString385() + path + StringTable.GetString362() + ex.Message);
            }
        }

        /// <summary>
        /// Returns the same shape object in every case. Non-rectangles and null pass through
        /// untouched, and only a successful conversion raises RectanglesConverted.
        /// </summary>
        private static Shape ConvertRectangleToCurvesInPlace(Shape shape, NormalizationStats stats, string path)
        {
            if (shape == null || shape.Type != cdrShapeType.cdrRectangleShape)
            {
                return shape;
            }

            // A locked shape is unlocked for the conversion and relocked in the finally block,
            // even if ConvertToCurves throws. A failure to read or change the lock is ignored, and
            // conversion is still attempted.
            bool wasLocked = false;
            try
            {
                try
                {
                    wasLocked = shape.Locked;
                    if (wasLocked)
                    {
                        shape.Locked = false;
                    }
                }
                catch
                {
                }

                // The conversion happens on the existing object, so no replacement has to be
                // reordered or relocated.
                shape.ConvertToCurves();
                stats.RectanglesConverted++;
                LogLine(StringTable.GetString386() + path);
                return shape;
            }
            catch (Exception ex)
            {
                stats.ErrorCount++;
                LogLine(StringTable.GetString387() + path + StringTable.GetString362() + ex.Message);
            }
            finally
            {
                if (wasLocked)
                {
                    try
                    {
                        shape.Locked = true;
                    }
                    catch
                    {
                    }
                }
            }

            return shape;
        }

        /// <summary>
        /// Fill types 0, 1 and 2 are left alone, while 3 and above are sent through the PDF round
        /// trip.
        /// </summary>
        private static bool NeedsFillRoundTrip(int fillType)
        {
            return fillType > 2;
        }

        private static int GetFillType(Shape shape)
        {
            try
            {
                return (int)shape.Fill.Type;
            }
            catch
            {
                // Failure maps to 0, which NeedsFillRoundTrip treats as not needing a round trip.
                return 0;
            }
        }

        private static int GetTransparencyType(Shape shape)
        {
            try
            {
                return (int)shape.Transparency.Type;
            }
            catch
            {
                // Failure maps to 0, which the caller treats as no transparency.
                return 0;
            }
        }

        /// <summary>
        /// Reads one property from the shape by name, then another property from that result, both
        /// late-bound. A missing first property, a null second value (which Convert.ToInt32 turns
        /// into 0) or any exception all give 0.
        /// </summary>
        private static int GetOutlineType(Shape shape)
        {
            try
            {
                object property = GetSettingsValue(shape, StringTable.GetString388());
                if (property == null)
                {
                    return 0;
                }
                return Convert.ToInt32(GetSettingsValue(property, StringTable.GetString389()));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A shape qualifies only if its type is one of six listed kinds, and then either the named
        /// property can be read as non-null or its type is 100 or custom. A group, for example,
        /// passes the type filter but qualifies only through the property check.
        /// </summary>
        private static bool IsRoundTripTarget(Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            // GetShapeType returns -1 on failure, which matches none of the listed types, so the
            // shape is rejected here.
            int shapeType = GetShapeType(shape);
            if (shapeType != (int)cdrShapeType.cdrRectangleShape &&
                shapeType != (int)cdrShapeType.cdrEllipseShape &&
                shapeType != (int)cdrShapeType.cdrCurveShape &&
                shapeType != (int)cdrShapeType.cdrPolygonShape &&
                shapeType != (int)cdrShapeType.cdrGroupShape &&
                shapeType != (int)cdrShapeType.cdrCustomShape)
            {
                return false;
            }

            try
            {
                // GetSettingsValue also returns null when the property is missing or throws, so
                // only a readable, non-null value selects the shape.
                if (GetSettingsValue(shape, StringTable.GetString375()) != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Reaching this point means the property check did not succeed, so the decision
                // rests on the shape type alone.
                return shape.Type == (cdrShapeType)100 || shape.Type == cdrShapeType.cdrCustomShape;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Always gives a non-null list. It returns true only when at least one non-null inner
        /// shape was collected.
        /// </summary>
        private static bool TryGetPowerClipInnerShapes(Shape shape, out List<Shape> innerShapes)
        {
            innerShapes = new List<Shape>();
            if (shape == null)
            {
                return false;
            }

            try
            {
                if (shape.PowerClip == null || shape.PowerClip.Shapes == null || shape.PowerClip.Shapes.Count == 0)
                {
                    return false;
                }

                foreach (Shape innerShape in shape.PowerClip.Shapes)
                {
                    if (innerShape != null)
                    {
                        innerShapes.Add(innerShape);
                    }
                }

                return innerShapes.Count > 0;
            }
            catch
            {
                // Shapes gathered before an exception are discarded, so the caller never sees a
                // partial list paired with false.
                innerShapes.Clear();
                return false;
            }
        }

        /// <summary>
        /// Copies a live ShapeRange into a plain list, skipping nulls. A null range yields an empty
        /// list, and an enumeration failure keeps the shapes gathered up to that point.
        /// </summary>
        private static List<Shape> SnapshotShapes(ShapeRange shapes)
        {
            List<Shape> snapshot = new List<Shape>();
            if (shapes == null)
            {
                return snapshot;
            }

            try
            {
                foreach (Shape shape in shapes)
                {
                    if (shape != null)
                    {
                        snapshot.Add(shape);
                    }
                }
            }
            catch
            {
            }

            return snapshot;
        }

        /// <summary>
        /// Replaces one shape with its own copy after a trip through PDF, and returns the
        /// replacement, or null if nothing was replaced. On null the original is still in place,
        /// with its lock state restored on the exception path. Document PDF settings and the temp
        /// file are restored or removed in every case.
        /// </summary>
        private static Shape NormalizeViaSinglePdfRoundTrip(Application app, Document doc, Shape shape, bool doNotShowDialog, NormalizationStats stats, string path, string label)
        {
            if (shape == null)
            {
                return null;
            }

            string tempFolder = Path.GetTempPath();
            // A fresh GUID in the file name keeps repeated round trips in one run from colliding
            // on the same temp file.
            string pdfPath = Path.Combine(tempFolder, StringTable.GetString390() + Guid.NewGuid().ToString(StringTable.GetString49()) + StringTable.GetString391());
            PdfExportSettings oldPublishSettings = null;
            bool wasLocked = false;

            try
            {
                // The position and layer are captured before anything changes, so the replacement
                // can be placed where the original was.
                double centerX = shape.CenterX;
                double centerY = shape.CenterY;
                Layer layer = shape.Layer;

                try
                {
                    wasLocked = shape.Locked;
                    if (wasLocked)
                    {
                        shape.Locked = false;
                    }
                }
                catch
                {
                }

                // The snapshot is taken before the settings are overwritten. Once it exists, the
                // finally block writes it back, even if publishing fails.
                oldPublishSettings = GetPublishSettings(doc.PDFSettings);
                ApplyVectorPdfSettings(doc.PDFSettings, doNotShowDialog);
                // Clearing first and then selecting only this shape means the selection-range
                // export contains just this shape.
                doc.ClearSelection();
                shape.CreateSelection();
                doc.PublishToPDF(pdfPath);

                // A publish that returns without producing the file is logged but not counted as
                // an error; the original shape stays.
                if (!File.Exists(pdfPath))
                {
                    LogLine(StringTable.GetString392() + path + StringTable.GetString393() + label);
                    return null;
                }

                // MaintainLayers is off, so the imported content lands in the captured layer
                // instead of recreating the PDF's own layers.
                StructImportOptions importOptions = app.CreateStructImportOptions();
                importOptions.MaintainLayers = false;
                layer.ImportEx(pdfPath, cdrFilter.cdrAI9, importOptions).Finish();

                // The import's result is taken from the application's active selection range; an
                // empty range is logged as a non-error and leaves the original untouched.
                ShapeRange importedShapes = app.ActiveSelectionRange;
                if (importedShapes == null || importedShapes.Count == 0)
                {
                    LogLine(StringTable.GetString394() + path + StringTable.GetString393() + label);
                    return null;
                }

                // ShapeRange indexing is one-based, so a single imported shape is item 1. Several
                // imported shapes are grouped so that one shape can replace the original.
                Shape replacement = importedShapes.Count == 1 ? importedShapes[1] : importedShapes.Group();
                try
                {
                    replacement.Name = StringTable.GetString3();
                }
                catch
                {
                }
                // Only the center is restored. The size of the imported copy is not adjusted.
                replacement.CenterX = centerX;
                replacement.CenterY = centerY;

                // Ordering directly in front of the original, which is still in place, restores
                // its stacking position inside whatever holds it: the layer, a group or clipped
                // contents.
                replacement.OrderFrontOf(shape);

                // The lock is moved to the replacement, because the original is about to be
                // deleted while unlocked.
                if (wasLocked)
                {
                    try
                    {
                        replacement.Locked = true;
                    }
                    catch
                    {
                    }
                }

                // The original is deleted only after the replacement has been positioned, ordered
                // and locked, so a failure before this point leaves the original in the document.
                shape.Delete();
                LogLine(StringTable.GetString395() + path + StringTable.GetString393() + label + StringTable.GetString396() + importedShapes.Count);
                return replacement;
            }
            catch (Exception ex)
            {
                stats.ErrorCount++;
                LogLine(StringTable.GetString397() + path + StringTable.GetString393() + label + StringTable.GetString362() + ex.Message);
                // The original shape may still exist after a failure, so its lock is put back
                // before null is returned.
                if (wasLocked)
                {
                    try
                    {
                        shape.Locked = true;
                    }
                    catch
                    {
                    }
                }
                return null;
            }
            finally
            {
                // Settings whose original value read as null are skipped on restore, so they keep
                // the vector values applied for the export.
                if (oldPublishSettings != null)
                {
                    ApplyPublishSettings(doc.PDFSettings, oldPublishSettings);
                }

                // The temp PDF is removed whatever the outcome, and a failed delete is ignored.
                try
                {
                    if (File.Exists(pdfPath))
                    {
                        File.Delete(pdfPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads ten publish properties by name, late-bound. Any property that cannot be read is
        /// stored as null.
        /// </summary>
        private static PdfExportSettings GetPublishSettings(object publishSettings)
        {
            PdfExportSettings snapshot = new PdfExportSettings();
            snapshot.ExportRange = GetSettingsValue(publishSettings, StringTable.GetString398());
            snapshot.ExportSelectionOnly = GetSettingsValue(publishSettings, StringTable.GetString399());
            snapshot.ExportVersion = GetSettingsValue(publishSettings, StringTable.GetString400());
            snapshot.EmbedFonts = GetSettingsValue(publishSettings, StringTable.GetString401());
            snapshot.EmbedProfiles = GetSettingsValue(publishSettings, StringTable.GetString402());
            snapshot.CompressImages = GetSettingsValue(publishSettings, StringTable.GetString403());
            snapshot.ConvertToRgb = GetSettingsValue(publishSettings, StringTable.GetString404());
            snapshot.ExportBookmarks = GetSettingsValue(publishSettings, StringTable.GetString405());
            snapshot.IncludeHiddenLayers = GetSettingsValue(publishSettings, StringTable.GetString406());
            snapshot.PreserveOverprint = GetSettingsValue(publishSettings, StringTable.GetString407());
            return snapshot;
        }

        /// <summary>
        /// Writes the same ten properties that GetPublishSettings reads, with fixed export values.
        /// The range is set to the selection, so only the selected shape is published, and the
        /// second property takes the caller's flag.
        /// </summary>
        private static void ApplyVectorPdfSettings(object publishSettings, bool doNotShowDialog)
        {
            SetSettingsValue(publishSettings, StringTable.GetString398(), pdfExportRange.pdfSelection);
            SetSettingsValue(publishSettings, StringTable.GetString399(), doNotShowDialog);
            SetSettingsValue(publishSettings, StringTable.GetString400(), 1);
            SetSettingsValue(publishSettings, StringTable.GetString401(), false);
            SetSettingsValue(publishSettings, StringTable.GetString402(), false);
            SetSettingsValue(publishSettings, StringTable.GetString403(), false);
            SetSettingsValue(publishSettings, StringTable.GetString404(), false);
            SetSettingsValue(publishSettings, StringTable.GetString405(), false);
            SetSettingsValue(publishSettings, StringTable.GetString406(), true);
            SetSettingsValue(publishSettings, StringTable.GetString407(), true);
        }

        /// <summary>
        /// Writes back the values from GetPublishSettings. Null entries are skipped, so properties
        /// that could not be read are left as they are.
        /// </summary>
        private static void ApplyPublishSettings(object publishSettings, PdfExportSettings snapshot)
        {
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString398(), snapshot.ExportRange);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString399(), snapshot.ExportSelectionOnly);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString400(), snapshot.ExportVersion);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString401(), snapshot.EmbedFonts);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString402(), snapshot.EmbedProfiles);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString403(), snapshot.CompressImages);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString404(), snapshot.ConvertToRgb);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString405(), snapshot.ExportBookmarks);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString406(), snapshot.IncludeHiddenLayers);
            SetSettingsValueIfNotNull(publishSettings, StringTable.GetString407(), snapshot.PreserveOverprint);
        }

        /// <summary>
        /// A late-bound property read. A null object, a missing property and an exception all give
        /// null, so callers cannot tell a missing property from a null value.
        /// </summary>
        private static object GetSettingsValue(object obj, string propertyName)
        {
            if (obj == null)
            {
                return null;
            }

            try
            {
                return obj.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, obj, null);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns whether the late-bound write succeeded, but the callers in this class do not
        /// check the result.
        /// </summary>
        private static bool SetSettingsValue(object obj, string propertyName, object value)
        {
            if (obj == null)
            {
                return false;
            }

            try
            {
                obj.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, obj, new object[] { value });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null is the marker for a value that could not be read, so it is never written back.
        /// </summary>
        private static void SetSettingsValueIfNotNull(object obj, string propertyName, object value)
        {
            if (value == null)
            {
                return;
            }
            SetSettingsValue(obj, propertyName, value);
        }

        /// <summary>
        /// Returns -1 when the type cannot be read, a value that matches no shape type checked
        /// here.
        /// </summary>
        private static int GetShapeType(Shape shape)
        {
            try
            {
                return (int)shape.Type;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Starts the log with a header line holding the time, file name and dialog flag. An
        /// unreadable file name becomes empty, and any write failure is ignored.
        /// </summary>
        private static void LogDocumentBegin(Document doc, bool doNotShowDialog)
        {
            try
            {
                string fileName = string.Empty;
                try
                {
                    fileName = doc.FileName ?? string.Empty;
                }
                catch
                {
                }

                // WriteAllText replaces any earlier log, while every later line is appended by
                // LogLine.
                File.WriteAllText(GetLogPath(),
                    StringTable.GetString408() + DateTime.Now.ToString(StringTable.GetString409()) +
                    StringTable.GetString410() + fileName +
                    StringTable.GetString411() + doNotShowDialog +
                    StringTable.GetString412(),
                    Encoding.UTF8);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends one line to the log. Failures are swallowed, so logging can never interrupt
        /// normalization.
        /// </summary>
        private static void LogLine(string message)
        {
            try
            {
                lock (LogLock)
                {
                    File.AppendAllText(GetLogPath(), message + StringTable.GetString413(), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Every run uses the same file name in the temp folder, so each document run replaces the
        /// log from the previous one.
        /// </summary>
        private static string GetLogPath()
        {
            return Path.Combine(Path.GetTempPath(), StringTable.GetString359());
        }
    }
}
