namespace Teltalor
{
    /// <summary>
    /// Tidies away the leftovers from a v2.0.x install, where the drive was a Windows "Cloud
    /// Files" sync root. Asks Windows to unregister that sync root (CfUnregisterSyncRoot), so the
    /// folder is no longer owned by Cloud Files.
    /// </summary>
    public static class CfClean
    {
        /// <summary>Undoes Windows "Cloud Files" ownership of a folder, so it becomes a plain
        /// ordinary folder. Returns the result of CfUnregisterSyncRoot.</summary>
        public static int Unregister(string root)
        {
            // The return value is passed back unchanged, so callers decide what a nonzero result
            // means.
            return Cf.CfUnregisterSyncRoot(root);
        }
    }
}
