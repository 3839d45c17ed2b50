/*
 * Declares the option and result records for gathering files into one destination or removing them
 * by extension or name, the options of a Smart Sort run, plus enums for gather modes and planned
 * action kinds.
 */
using System.Collections.Generic;

namespace FileSorter;

/// <summary>
/// Options of one Smart Sort run. Similarity is the least score, from 0 to 1, for two names to
/// share a folder; clusters with fewer than MinGroupSize files stay where they are. RemoveExtensions
/// are written with the leading dot. OnlyFiles, when it holds paths, replaces the scan of the
/// folder; DestinationName replaces the "Sorted" folder, and OneFolder puts every file straight
/// into it instead of into batches.
/// </summary>
public sealed record SortOptions(
    double Similarity,
    int MinGroupSize,
    bool TrashDuplicates,
    bool TrashEmptyFolders,
    IReadOnlyCollection<string>? RemoveExtensions,
    bool NumbersMatter = true,
    bool ProtectProgramFolders = true,
    IReadOnlyList<string>? OnlyFiles = null,
    string? DestinationName = null,
    bool OneFolder = false
);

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

/// <summary>
/// Destination is the folder every planned move in this result goes into.
/// </summary>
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
/// TotalBytes is a long, so totals above about 2 GB still fit. It sums the sizes of the planned
/// files; a file whose size can't be read counts as zero.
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
