/*
 * Declares the option and result records for gathering files into one destination or removing them
 * by extension or name, plus enums for gather modes and planned action kinds.
 */
using System.Collections.Generic;

namespace FileSorter;

public enum GatherMode
{
    NameContains,
    SameNames,
}

/// <summary>
/// Both protection flags default to true when a caller omits them.
/// </summary>
public sealed record GatherOptions(
    GatherMode Mode,
    string Term,
    string Destination,
    bool ProtectProgramFolders = true,
    bool IgnoreCopyMarks = true
);

public sealed record GatherResult(
    List<PlanItem> Items,
    string Summary,
    string Destination
);

public sealed record RemoveOptions(
    IReadOnlyCollection<string> Extensions,
    string NameContains,
    bool ProtectProgramFolders = true
);

/// <summary>
/// TotalBytes is a long, so totals above about 2 GB still fit.
/// </summary>
public sealed record RemoveResult(
    List<PlanItem> Items,
    long TotalBytes,
    string Summary
);

public enum ActionKind
{
    MoveFile,
    TrashDuplicate,
    TrashFolder,
    RemoveFile,
}
