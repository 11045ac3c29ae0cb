/*
 * Names three save scopes: whole document, current page, or selection only.
 */
namespace CyvaVio.Loader
{
    public enum X4SaveScope
    {
        Document = 0,
        CurrentPage = 1,
        Selection = 2
    }
}
