namespace VideoWorkbench;

/// <summary>
/// The gate a working copy passes before it is prepared (ExtensionProduction.PrepareAsync). No
/// other part of the program states a condition that stops the preparation, so every request is
/// allowed.
/// </summary>
internal static class ProjectHistoryAware
{
    internal static void EnsureWorkingAssetPreparationAllowed()
    {
    }
}
