/*
 * Holds the fixed list of numbered export formats, 14 through 27, each with a display name and a
 * description, and finds an entry by its number. DocumentSaver uses an entry's Version as the
 * CorelDRAW file version. ToString returns Name, so entries can be shown directly in lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Patching
{
    internal sealed class FormatEntry
    {
        public int Version { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }

        public override string ToString() => Name;
    }

    internal static class FormatCatalog
    {
        /// <summary>
        /// List order matters, because the first entry, version 14, is the fallback that Find
        /// returns.
        /// </summary>
        private static readonly IReadOnlyList<FormatEntry> Models = new List<FormatEntry>
        {
            Model(14, "标准矢量导出，无AI", "X14"),
            Model(15, "不可拆分AI，Standard 标准AI", "X15"),
            Model(16, "无名轮廓20260127-01-common 无AI", "X16"),
            Model(17, "无名轮廓20260128-01 无AI", "X17"),
            Model(18, "无名轮廓20260228-01-common 全分离层AI", "X18"),
            Model(19, "无名轮廓20260430-01-common 全分离层AI", "X19"),
            Model(20, "优化拉线, Model20251015l 不可拆分AI", "X20"),
            Model(21, "优化算法 Model20251117 不可拆分AI", "X21"),
            Model(22, "对流动比较支持的模型，AN7 1211b Breeze", "X22"),
            Model(23, "优化速度的版本，LF-3 0724 Breeze", "X23"),
            Model(24, "firemodel, feedback", "X24"),
            Model(25, "aicolor2,盖亚颜色模型，需要盖亚识别攻略", "X25"),
            Model(26, "专门攻略导出为x3 分层版本（带反馈逆水性）ModelNeO4-250915b-center Breeze", "X26"),
            Model(27, "先轮廓AI后颜色AI", "X27")
        };

        public static IReadOnlyList<FormatEntry> Formats => Models;

        /// <summary>
        /// Never returns null. An unknown number such as 99 falls back to version 14, which
        /// SaveToPath hands to the separate tool instead of saving through CorelDRAW.
        /// </summary>
        public static FormatEntry Find(int version)
        {
            return Formats.FirstOrDefault(m => m.Version == version) ?? Formats[0];
        }

        private static FormatEntry Model(int version, string name, string description)
        {
            return new FormatEntry { Version = version, Name = name, Description = description };
        }
    }
}
