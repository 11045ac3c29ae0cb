/*
 * Forwards path lookups and upgrade attempts to Upgrader. CreateInfo packs a format entry into a
 * ProgressState and copies the returned PageExportInfo into a FormatInfo.
 */
using System;

namespace App.Patching
{
    internal static class FormatResolver
    {
        public static int ResolveId(string path)
        {
            return Upgrader.ReadPackageVersion(path);
        }

        public static FormatInfo CreateInfo(string sourcePath, string targetPath, FormatEntry modelInfo)
        {
            if (modelInfo == null)
            {
                throw new ArgumentNullException("modelInfo");
            }
            // The entry's Version, Name and Description travel to Upgrader as Progress, Title and
            // Caption.
            ProgressState state = new ProgressState();
            state.Progress = modelInfo.Version;
            state.Title = modelInfo.Name;
            state.Caption = modelInfo.Description;
            PageExportInfo export = Upgrader.UpgradeFile(sourcePath, targetPath, state);
            // The result's fields cross over: PageIndex becomes Code, PageCount becomes Level,
            // Title becomes Label and Label becomes Note.
            FormatInfo info = new FormatInfo();
            info.Code = export.PageIndex;
            info.Level = export.PageCount;
            info.Label = export.Title;
            info.Note = export.Label;
            return info;
        }

        /// <summary>
        /// The version number is passed through unchecked, with no catalogue or range lookup here.
        /// </summary>
        public static bool TryResolve(string sourcePath, string targetPath, int version, out string message, out string error)
        {
            return Upgrader.TryUpgradeToVersion(sourcePath, targetPath, version, out message, out error);
        }
    }

    internal sealed class FormatInfo
    {
        public int Code { get; set; }
        public int Level { get; set; }
        public string Label { get; set; }
        public string Note { get; set; }
    }
}
