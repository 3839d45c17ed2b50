/*
 * Each job of the main window run through Sorter the way MainWindow joins it: find or analyze,
 * apply the plan, undo from the log. Then the rules those jobs rest on.
 */
namespace FileSorter.Tests;

/// <summary>
/// Drives Sorter through each job on its own TempTree: Analyze or a Find method builds a plan of
/// items, the matching Apply carries it out, and the matching Undo puts the files back, throwing
/// InvalidOperationException when there is nothing to undo. Later tests pin down name normalizing,
/// Without, moves blocked by a file already in place, the messages of empty searches, and
/// ParseCustom.
/// </summary>
public class SorterTests
{
    /// <summary>
    /// xUnit makes a new instance of the class for each test, so this Sorter carries nothing from
    /// one test to the next.
    /// </summary>
    private readonly Sorter _sorter = new();

    /// <summary>
    /// Smart Sort options with empty folders trashed; remove lists extensions to take out and dupes
    /// turns on the duplicate check.
    /// </summary>
    private static SortOptions Sort(IReadOnlyCollection<string>? remove = null, bool dupes = false) =>
        new(0.8, 2, dupes, TrashEmptyFolders: true, remove);

    [Fact]
    public void SmartSort_AnalyzeApplyUndoLast_RoundTrips()
    {
        using var t = new TempTree();
        var a = t.File("beach (1).jpg", "1");
        var b = t.File("beach (2).jpg", "22");
        var c = t.File(Path.Combine("Old", "beach (3).jpg"), "333");
        var lone = t.File("notes.txt");

        // The three beach files share a name once the counters are dropped, so they are planned
        // into one Beach folder under SortedName; notes.txt has no partner and stays out of the
        // plan.
        var result = _sorter.Analyze(t.Root, Sort());
        var sorted = Path.Combine(t.Root, Sorter.SortedName, "Beach");
        Assert.Equal(3, result.Items.Count(i => i.Kind == ActionKind.MoveFile
                                             && Path.GetDirectoryName(i.Destination) == sorted));
        // Old holds only beach (3).jpg, so moving it out empties the folder and the plan trashes
        // it.
        Assert.Contains(result.Items, i => i.Kind == ActionKind.TrashFolder && i.Source == Path.Combine(t.Root, "Old"));
        Assert.DoesNotContain(result.Items, i => i.Source == lone);

        var (moved, errors) = _sorter.Apply(t.Root, result.Items);
        Assert.Empty(errors);
        // Four is the three file moves plus the trashed Old folder.
        Assert.Equal(4, moved);
        Assert.False(File.Exists(a));
        Assert.True(File.Exists(Path.Combine(sorted, "beach (1).jpg")));
        Assert.False(Directory.Exists(Path.Combine(t.Root, "Old")));

        var (restored, undoErrors) = _sorter.UndoLast(t.Root);
        Assert.Empty(undoErrors);
        // Undo counts the same four entries and removes the sorted folder it had made.
        Assert.Equal(4, restored);
        Assert.True(File.Exists(a) && File.Exists(b) && File.Exists(c));
        Assert.False(Directory.Exists(Path.Combine(t.Root, Sorter.SortedName)));
        // After one undo, a second call on the same tree throws.
        Assert.Throws<InvalidOperationException>(() => _sorter.UndoLast(t.Root));
    }

    [Fact]
    public void Analyze_TrashesTypesAndDuplicates_KeepingTheShortestPath()
    {
        using var t = new TempTree();
        var keep = t.File("sky.png", "same bytes");
        // Same bytes as sky.png make this a duplicate; sky.png sits at the root, so it has the
        // shorter path and is kept.
        var copy = t.File(Path.Combine("Deep", "sky copy.png"), "same bytes");
        // The upper-case extension still matches the lowercased ".tmp" that ParseCustom gives.
        var temp = t.File("scratch.TMP");

        var items = _sorter.Analyze(t.Root, Sort(FileTypes.ParseCustom("tmp"), dupes: true)).Items;

        // A removed file's destination runs through Removed and then tmp, the extension without
        // its dot.
        Assert.Contains(items, i => i.Kind == ActionKind.RemoveFile && i.Source == temp
                                 && i.Destination.Contains(Path.Combine("Removed", "tmp")));
        Assert.Contains(items, i => i.Kind == ActionKind.TrashDuplicate && i.Source == copy);
        // keep may still be moved by the sort, but is neither trashed nor removed.
        Assert.DoesNotContain(items, i => i.Source == keep && i.Kind != ActionKind.MoveFile);
    }

    [Fact]
    public void Analyze_OneFolderAndDestinationName_PutEveryFileInThatFolder()
    {
        using var t = new TempTree();
        t.File("a.jpg");
        t.File(Path.Combine("Sub", "b.jpg"));

        // With TrashEmptyFolders off, Sub is not planned for the trash, so the plan holds exactly
        // the two moves.
        var opt = Sort() with { OneFolder = true, DestinationName = "All", TrashEmptyFolders = false };
        var items = _sorter.Analyze(t.Root, opt).Items;

        Assert.Equal(2, items.Count);
        Assert.All(items, i => Assert.Equal(Path.Combine(t.Root, "All"), Path.GetDirectoryName(i.Destination)));
    }

    [Fact]
    public void Normalize_DropsCountersAndCopyMarks_AndNumbersOnlyWhenTheyDoNotMatter()
    {
        // The digits, the "(2)" counter and the extension go, and the rest is lowercased.
        Assert.Equal("img", Sorter.Normalize("IMG_0042 (2).JPG"));
        Assert.Equal("beach", Sorter.Normalize("Copy of beach_2024-07-01.jpg"));
        // With numbers kept, "101" stays part of the name.
        Assert.Equal("room 101", Sorter.Normalize("room 101.jpg"));
        // Without numbers, digits stuck to a word and a "v2" version mark are dropped too.
        Assert.Equal("beach", Sorter.Normalize("beach2 final.jpg", numbersMatter: false));
        Assert.Equal("beach", Sorter.Normalize("beach v2.jpg", numbersMatter: false));
    }

    [Fact]
    public void Analyze_KeepsShortWordsThatDifferByALetterApart()
    {
        using var t = new TempTree();
        t.File("beach 1.jpg", "1"); t.File("beach 2.jpg", "2");
        // beach and bench differ by one letter; the plan must still give them two folders.
        t.File("bench 1.jpg", "3"); t.File("bench 2.jpg", "4");

        var items = _sorter.Analyze(t.Root, Sort() with { NumbersMatter = false }).Items;

        // The name of each destination's folder, once each, in order.
        var folders = items.Select(i => Path.GetFileName(Path.GetDirectoryName(i.Destination))).Distinct().Order();
        Assert.Equal(["Beach", "Bench"], folders);
    }

    [Fact]
    public void Without_DropsTheUntickedMoveAndTheFolderItWouldHaveEmptied()
    {
        using var t = new TempTree();
        t.File("trip (1).jpg", "1");
        // This is the only file in Old, so its move is what would empty Old.
        var inside = t.File(Path.Combine("Old", "trip (2).jpg"), "2");
        var plan = _sorter.Analyze(t.Root, Sort()).Items;

        // Taking out the move also takes out the TrashFolder of Old, leaving only the move of trip
        // (1).
        var kept = Sorter.Without(plan, [plan.Single(i => i.Source == inside)]);

        Assert.Single(kept);
        Assert.Equal(ActionKind.MoveFile, kept[0].Kind);
    }

    [Fact]
    public void Apply_LeavesAnOccupiedDestinationAndUndoLeavesAnOccupiedOrigin()
    {
        using var t = new TempTree();
        var a = t.File("walk (1).jpg", "1");
        var b = t.File("walk (2).jpg", "2");
        var plan = _sorter.Analyze(t.Root, Sort()).Items;
        var blocked = plan.Single(i => i.Source == a);
        // Puts a file where a is planned to go before Apply runs, so that move is blocked.
        t.File(Path.GetRelativePath(t.Root, blocked.Destination), "in the way");

        var (moved, errors) = _sorter.Apply(t.Root, plan);
        // b's move still goes through; a's gives the one error and a stays where it was.
        Assert.Equal(1, moved);
        Assert.Single(errors);
        Assert.True(File.Exists(a));

        // A new file at b's old place blocks its undo, which is reported and leaves that file as
        // it is.
        t.File("walk (2).jpg", "new");
        var (restored, undoErrors) = _sorter.UndoLast(t.Root);
        Assert.Equal(0, restored);
        Assert.Contains(undoErrors, e => e.StartsWith("Original location is occupied"));
        Assert.Equal("new", File.ReadAllText(b));
    }

    [Fact]
    public void Gather_FindApplyUndo_RoundTrips()
    {
        using var t = new TempTree();
        var one = t.File(Path.Combine("A", "Beach2.JPG"), "1");
        var two = t.File(Path.Combine("B", "my beach.png"), "2");
        t.File(Path.Combine("B", "forest.jpg"));

        // The spaces round " beach " are dropped, the match ignores case, so Beach2.JPG and my
        // beach.png match, forest.jpg does not, and the folder is named "beach".
        var result = _sorter.FindForGather(t.Root, new GatherOptions(GatherMode.NameContains, " beach ", ""));
        var dest = Path.Combine(t.Root, Sorter.GatheredName, "beach");
        Assert.Equal(dest, result.Destination);
        // Ordered, because A sorts before B.
        Assert.Equal([one, two], result.Items.Select(i => i.Source).Order());

        var (moved, errors) = _sorter.ApplyGather(t.Root, result.Items);
        Assert.Empty(errors);
        Assert.Equal(2, moved);
        Assert.True(File.Exists(Path.Combine(dest, "Beach2.JPG")));

        var (restored, _) = _sorter.UndoGather(t.Root);
        Assert.Equal(2, restored);
        Assert.True(File.Exists(one) && File.Exists(two));
        // Undo also removes the GatheredName folder it had made.
        Assert.False(Directory.Exists(Path.Combine(t.Root, Sorter.GatheredName)));
    }

    [Fact]
    public void Gather_SameNames_FollowsTheCopyMarksChoice()
    {
        using var t = new TempTree();
        t.File(Path.Combine("A", "Report.pdf"));
        t.File(Path.Combine("B", "Report (2).pdf"));
        t.File(Path.Combine("C", "Other.pdf"));

        var ignoring = _sorter.FindForGather(t.Root, new GatherOptions(GatherMode.SameNames, "", "", true, IgnoreCopyMarks: true));
        var keeping  = _sorter.FindForGather(t.Root, new GatherOptions(GatherMode.SameNames, "", "", true, IgnoreCopyMarks: false));

        // Ignoring copy marks, "Report (2)" matches "Report"; Other.pdf has no partner, so two
        // files.
        Assert.Equal(2, ignoring.Items.Count);
        Assert.Equal(Path.Combine(t.Root, Sorter.GatheredName, "Same Names"), ignoring.Destination);
        Assert.Empty(keeping.Items);
        Assert.Equal("No matching files found.", keeping.Summary);
    }

    [Fact]
    public void Remove_FindApplyUndo_RoundTrips()
    {
        using var t = new TempTree();
        var log = t.File(Path.Combine("Logs", "run.LOG"), "12345");
        var kept = t.File(Path.Combine("Logs", "other.log"));
        t.File("photo.jpg");

        // ".log" matches run.LOG despite the case; the name part "run" leaves other.log out.
        var result = _sorter.FindForRemove(t.Root, new RemoveOptions(FileTypes.ParseCustom("*.log"), "run"));
        Assert.Equal(log, result.Items.Single().Source);
        // WriteAllText writes UTF-8 without a byte order mark, so "12345" is five bytes.
        Assert.Equal(5, result.TotalBytes);

        var (moved, errors) = _sorter.ApplyRemove(t.Root, result.Items);
        Assert.Empty(errors);
        Assert.Equal(1, moved);
        Assert.False(File.Exists(log));
        Assert.True(File.Exists(kept));

        var (restored, _) = _sorter.UndoRemove(t.Root);
        Assert.Equal(1, restored);
        Assert.True(File.Exists(log));
        // The trash folder is left with no subfolders once the file is back.
        Assert.Empty(Directory.GetDirectories(Path.Combine(t.Root, Sorter.TrashName)));
    }

    [Fact]
    public void EmptySearches_AndMissingLogs_GiveTheirMessages()
    {
        using var t = new TempTree();
        // Text of only spaces counts as no search.
        Assert.Equal("Type part of a file name to search for.", Assert.Throws<InvalidOperationException>(
            () => _sorter.FindForGather(t.Root, new GatherOptions(GatherMode.NameContains, "  ", ""))).Message);
        // " , " parses to no extensions, and nothing else is ticked.
        Assert.Equal("Tick a file type or type your own extension first.", Assert.Throws<InvalidOperationException>(
            () => _sorter.FindForRemove(t.Root, new RemoveOptions(FileTypes.ParseCustom(" , "), ""))).Message);
        // Nothing was applied in this tree, so both undos throw.
        Assert.Throws<InvalidOperationException>(() => _sorter.UndoGather(t.Root));
        Assert.Throws<InvalidOperationException>(() => _sorter.UndoRemove(t.Root));
    }

    [Fact]
    public void ParseCustom_AcceptsDotsStarsAndSeparators()
    {
        Assert.Equal([".bak", ".log"], FileTypes.ParseCustom(".bak .log"));
        Assert.Equal([".bak", ".log"], FileTypes.ParseCustom("bak, LOG"));
        Assert.Equal([".bak", ".log"], FileTypes.ParseCustom("*.bak;*.log"));
        // Null is read as empty text and gives an empty list.
        Assert.Empty(FileTypes.ParseCustom(null));
    }
}
