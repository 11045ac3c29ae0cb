/*
 * Groups four fixed integer values as compile-time constants in one static class.
 */
namespace App.Patching
{
    internal static class Dimensions
    {
        public const int FixedValue14 = 14;
        public const int FixedValue22 = 22;
        public const int FixedValue15 = 15;
        public const int FixedValue30 = 30;
    }
}
