/*
 * Holds one compile-time constant, a utility tool count of 38.
 */
namespace VideoWorkbench;

internal static class ReleaseFeatures { internal const int UtilityToolCount = 38; }
