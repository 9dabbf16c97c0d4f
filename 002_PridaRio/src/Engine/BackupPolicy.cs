namespace PridaRio.Engine;

/// <summary>Whether an item to back up is a folder or a single file.</summary>
internal enum BackupFileKind
{
    Folder,
    File,
}

/// <summary>Why an item was backed up.</summary>
internal enum BackupFileReason
{
    YakPackage,
    PluginFolder,
    Rhp,
}

/// <summary>Outcome of restoring one backed-up item.</summary>
internal enum FileRestoreOutcome
{
    Restored,
    Skipped,
    Failed,
}

/// <summary>
/// Master switch for the backup made before each removal.
/// </summary>
internal static class BackupPolicy
{
    /// <summary>Whether removals are backed up first.</summary>
    internal const bool Enabled = false;

    /// <summary>Label used where a backup would otherwise be shown.</summary>
    internal const string NoBackupMarker = "(backup disattivato)";
}
