namespace PridaRio.Engine;

/// <summary>Classification of a registered plug-in for the report view.</summary>
internal enum PluginCategory
{
    McNeel,
    Norviren,
    ThirdParty,
}

/// <summary>Registry hive a plug-in was found under.</summary>
internal enum PluginHive
{
    CurrentUser,
    LocalMachine,
}

/// <summary>Where a plug-in's file lives on disk.</summary>
internal enum PluginSource
{
    RhinoFolder,
    Yak,
    MachineYak,
    AppDataPlugIns,
    CommonFiles,
    Other,
    NoFile,
}

/// <summary>What the detection classified a plug-in as.</summary>
internal enum PluginStatus
{
    Ok,
    FileMissing,
    Orphan,
    Migrated,
    Incompatible,
}

/// <summary>Why a plug-in was classified as Migrated.</summary>
internal enum MigrationReason
{
    FileNamePointsToOlderVersion,
    GuidMatchesOlderVersion,
    GuidMatchesOlderVersionFileMissing,
    IncompatibleFramework,
}

/// <summary>The framework an .rhp file was built for.</summary>
internal enum RhpFramework
{
    /// <summary>
    /// Unknown is the default value, so an unset RhpFramework reads as Unknown.
    /// </summary>
    Unknown,
    Native,
    NetFramework,
    NetCore,
    NetStandard,
}

/// <summary>
/// Result of <see cref="SilentCleaner.Run"/>, so a caller can pass it on through its
/// exit code.
/// </summary>
internal enum SilentCleanOutcome
{
    /// <summary>Everything detection considers dirty has been removed (or was never there).</summary>
    Ok,

    /// <summary>At least one removal failed.</summary>
    Partial,

    /// <summary>Removal is still required, but the rights to carry it out are missing.</summary>
    RightsMissing,

    /// <summary>Removal has to wait until Rhino is closed.</summary>
    RhinoRunning,
}
