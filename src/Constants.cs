/*
 * Holds one shared constant, a placeholder string whose value is "0".
 */
namespace Galnenor
{
    internal static class Constants
    {
        public const string NULL_PLACEHOLDER = "0";
    }
}
