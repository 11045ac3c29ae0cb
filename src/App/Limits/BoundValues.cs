/*
 * Defines two integer constants, 14 and 27, that are inlined wherever they are referenced.
 */
using System.Web.Script.Serialization;
using System.Windows.Automation;
using System.Windows.Forms;

namespace App.Limits
{
    internal static class BoundValues
    {
        /// <summary>
        /// FirstBound stays below SecondBound.
        /// </summary>
        public const int FirstBound = 14;
        public const int SecondBound = 27;
    }
}
