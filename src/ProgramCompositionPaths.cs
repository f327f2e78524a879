/*
 * Returns the current runtime state root by delegating to RuntimeStatePaths.GetCurrentRoot.
 */
namespace UsbReadOnlyGuard
{
    internal static class ProgramCompositionPaths
    {
        internal static string GetStateDirectory(string commonApplicationData)
        {
            return RuntimeStatePaths.GetCurrentRoot(commonApplicationData);
        }
    }
}
