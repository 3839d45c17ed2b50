/*
 * Plans and carries out three kinds of tidy-up run over a folder tree, and undoes each one from a
 * JSON log. Sorting clusters files by name similarity and can also trash exact duplicates, chosen
 * file types and emptied folders. Gathering pulls files together by name, and removing moves files
 * of chosen types into the trash. Each run is split into a find or analyze step and an apply step.
 * The find step walks the tree and returns PlanItems without touching the disk. The apply step
 * moves them, records every successful move as a From/To pair in a timestamped log under the
 * root's _Trash folder, and returns the count and the errors. The matching undo reads the newest
 * log of its own kind, moves entries back newest first, tidies emptied folders and renames the log
 * with ".undone". Every method that takes a root first passes it through NormalizeRoot, which
 * refuses the Windows drive root and the Windows and Program Files folders.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FileSorter;

/// <summary>
/// One planned move. Records compare by value, so Without can find an unticked item in a set by its
/// kind, source and destination together.
/// </summary>
public sealed record PlanItem(ActionKind Kind, string Source, string Destination);
/// <summary>
/// One completed move as written to a run log; the undo methods move To back to From, so these
/// property names are part of the JSON log format.
/// </summary>
public sealed record LogEntry(string From, string To);

public sealed record AnalysisResult(List<PlanItem> Items, string Summary);

public sealed class Sorter
{
    /// <summary>
    /// Paths and names are compared ignoring case everywhere, matching how Windows treats them.
    /// </summary>
    private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;
    private static readonly char Sep = Path.DirectorySeparatorChar;
    /// <summary>
    /// Files with these names are never planned for a move, and they don't stop a folder from
    /// counting as empty in IsDead.
    /// </summary>
    private static readonly HashSet<string> JunkNames = new(Ci) { "Thumbs.db", "desktop.ini", ".DS_Store" };

    /// <summary>
    /// Matches a number in any bracket pair, such as "(2)", "[ 3 ]" or "{4}"; the opening and
    /// closing brackets need not be of the same kind.
    /// </summary>
    private static readonly Regex NumericBrackets = new(@"[\(\[\{]\s*\d+\s*[\)\]\}]", RegexOptions.Compiled);
    /// <summary>
    /// A run of punctuation becomes one space, so "beach_-_day" splits into the words "beach" and
    /// "day".
    /// </summary>
    private static readonly Regex Separators = new(@"[_\.\-\+~\(\)\[\]\{\}]+", RegexOptions.Compiled);
    /// <summary>
    /// Applied after lowercasing and after Separators, so "Copy of beach" and "copy_of_beach" both
    /// lose the phrase.
    /// </summary>
    private static readonly Regex CopyOf = new(@"\bcopy of\b", RegexOptions.Compiled);
    /// <summary>
    /// Used only when numbers don't matter: "beach2" becomes "beach", while a word with digits in
    /// the middle, like "a1b2", is left as it is.
    /// </summary>
    private static readonly Regex TrailingDigits = new(@"^([a-z]+)\d+$", RegexOptions.Compiled);
    /// <summary>
    /// Used when numbers don't matter; unlike NoiseWord it also drops words made only of digits.
    /// </summary>
    private static readonly Regex NoiseToken = new(@"^(copy|copies|final|backup|bak|edited|v\d+|ver\d+|rev\d+|\d+)$", RegexOptions.Compiled);

    // Exposure times, dates and long camera counters are stripped before comparing.
    private static readonly Regex Exposure = new(@"(?<![a-z0-9])\d+(\.\d+)?(ms|s|sec|secs)(?![a-z0-9])", RegexOptions.Compiled);
    /// <summary>
    /// Four, two and two digits joined by dashes, underscores or dots, and not part of a longer run
    /// of digits.
    /// </summary>
    private static readonly Regex SeparatedDate = new(@"(?<!\d)\d{4}[-_.]\d{2}[-_.]\d{2}(?!\d)", RegexOptions.Compiled);
    /// <summary>
    /// Five or more digits in a row, or four or more starting with 0, so "IMG_0042" loses its
    /// counter while "room 101" keeps its number.
    /// </summary>
    private static readonly Regex LongDigits = new(@"\d{5,}|(?<!\d)0\d{3,}", RegexOptions.Compiled);
    /// <summary>
    /// Used when numbers matter: copy and version marks are dropped, but plain numbers stay.
    /// </summary>
    private static readonly Regex NoiseWord = new(@"^(copy|copies|final|backup|bak|edited|v\d+|ver\d+|rev\d+)$", RegexOptions.Compiled);

    /// <summary>
    /// Windows device names that can't be used as a file or folder name; only a whole-name match
    /// counts, and SafeName puts "_" in front of it.
    /// </summary>
    private static readonly Regex Reserved = new(@"^(con|prn|aux|nul|com\d|lpt\d)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // A bundle of a program's own files is not a pile of vacation pictures.
    private static readonly HashSet<string> ProgramExts = new(Ci)
        { ".exe", ".dll", ".sys", ".msi", ".bat", ".cmd", ".com", ".scr" };

    // Folders Windows keeps for itself.
    private static readonly HashSet<string> SpecialDirNames = new(Ci)
        { "System Volume Information", "$RECYCLE.BIN", "RECYCLER" };

    /// <summary>
    /// Folder that Analyze sorts into when the options give no destination name; UndoLast tidies
    /// only a folder with this name.
    /// </summary>
    public const string SortedName = "Sorted";
    /// <summary>
    /// Every run puts its trashed items and its log under this folder in the root, and the walks
    /// don't descend into it.
    /// </summary>
    public const string TrashName = "_Trash";
    /// <summary>
    /// In Similarity, two differing words that aren't plural forms of each other are only compared
    /// letter by letter when both are at least this long.
    /// </summary>
    private const int MinFuzzyWordLength = 6;
    /// <summary>
    /// Parent of the default gather folders; UndoGather also removes an emptied folder of this
    /// name.
    /// </summary>
    public const string GatheredName = "Gathered";

    /// <summary>
    /// Turns a file name into the lowercase key that Analyze groups on. The extension, bracketed
    /// counters, exposure times and separated dates are dropped, punctuation becomes spaces, and
    /// noise words are removed. With numbersMatter true, "IMG_0042 (2).JPG" loses "(2)", then
    /// LongDigits removes "0042", Separators removes "_", and the key is "img". With numbersMatter
    /// false, "beach2 final.jpg" loses the digits from "beach2" and the word "final", giving
    /// "beach". A name made only of noise comes back empty.
    /// </summary>
    public static string Normalize(string fileName, bool numbersMatter = true)
    {
        var s = Path.GetFileNameWithoutExtension(fileName).ToLowerInvariant();
        s = NumericBrackets.Replace(s, " ");

        // Exposure and date patterns run before Separators turns their dots, dashes and
        // underscores into spaces, after which they would no longer match as one piece.
        s = Exposure.Replace(s, " ");
        s = SeparatedDate.Replace(s, " ");

        if (numbersMatter)
        {
            // When numbers don't matter this step is skipped, and bare-number words are dropped
            // later by NoiseToken instead.
            s = LongDigits.Replace(s, " ");
        }

        s = Separators.Replace(s, " ");
        s = CopyOf.Replace(s, " ");

        // The runs of spaces left by the replacements produce empty entries, which are dropped
        // here.
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (numbersMatter)
        {
            parts = parts.Where(t => !NoiseWord.IsMatch(t)).ToArray();
        }
        else
        {
            // Version marks such as "v2" go before TrailingDigits would leave them as a bare "v".
            parts = parts
                .Where(t => !NoiseToken.IsMatch(t))
                .Select(t => TrailingDigits.Replace(t, "$1"))
                .Where(t => !NoiseToken.IsMatch(t))
                .ToArray();
        }

        // Words are rejoined with single spaces, which is what Similarity splits on.
        return string.Join(' ', parts);
    }

    /// <summary>
    /// Scores two normalized keys from 0 to 1, word by word in order. Both keys must have the same
    /// number of words. A differing pair either differs only by a trailing "s" (costing 1), or both
    /// words are at least MinFuzzyWordLength long and pass the threshold on their own (costing
    /// their edit distance). The score is 1 minus the total cost over the summed longer-word
    /// lengths. For "summer holiday" against "summer holidays" the total is 6 + 8 = 14, the cost is
    /// 1, and the score is about 0.93. A single failing word returns 0 at once.
    /// </summary>
    private static double Similarity(string a, string b, double threshold)
    {
        if (a == b) return 1.0;
        var wa = a.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var wb = b.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Different word counts never match, so "beach day" and "beach" stay apart even though one
        // contains the other.
        if (wa.Length != wb.Length || wa.Length == 0) return 0.0;

        int total = 0, changed = 0;
        for (int i = 0; i < wa.Length; i++)
        {
            var x = wa[i];
            var y = wb[i];

            // The longer word's length is both the scale for this word's own threshold check and
            // its weight in the overall total.
            int len = Math.Max(x.Length, y.Length);
            total += len;

            if (x == y) continue;

            // flowers/flower, photo/photos.
            if (Math.Min(x.Length, y.Length) >= 3 &&
                (x + "s" == y || y + "s" == x))
            {
                changed++;
                continue;
            }

            // Names made of lots of totally different words must not match
            // by sharing stray letters.
            if (Math.Min(x.Length, y.Length) < MinFuzzyWordLength) return 0.0;

            // Example: "vacation" and "vacaiton" are 2 edits apart, so this word scores 1 − 2/8 =
            // 0.75 and fails a threshold of 0.8, rejecting the whole pair.
            int dist = Levenshtein(x, y);
            if (1.0 - (double)dist / len < threshold) return 0.0;
            changed += dist;
        }
        if (total == 0) return 1.0;
        return 1.0 - (double)changed / total;
    }

    /// <summary>
    /// Edit distance with two rolling rows instead of a full table. prev holds the row for the
    /// first i−1 letters of a, cur is filled from it, and then the two are swapped. After the last
    /// swap the answer sits in prev, not cur. For "beach" and "bench" the result is 1.
    /// </summary>
    private static int Levenshtein(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // cur[j-1]+1 is an insertion, prev[j]+1 a deletion, and prev[j-1]+cost a kept or
                // substituted letter.
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
            }
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    // ---------- analysis ----------

    /// <summary>Walks the folder and works out what would be done, changing nothing.</summary>
    public AnalysisResult Analyze(string root, SortOptions opt, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // The root is checked against system folders before anything is scanned, and it comes back
        // without trailing separators, except for a drive root.
        root = NormalizeRoot(root);
        // A custom destination name is cleaned by SafeName, so it stays a single folder name
        // directly under the root.
        var sortedDir = Path.Combine(root, string.IsNullOrWhiteSpace(opt.DestinationName)
            ? SortedName : SafeName(opt.DestinationName, 80));
        var trashDir = Path.Combine(root, TrashName);
        // Items trashed by this run go into a subfolder named by the current time to the second.
        var runDir = Path.Combine(trashDir, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        // Shared by every Unique call in this plan, so two planned moves never get the same
        // destination even though no file exists there yet.
        var taken = new HashSet<string>(Ci);
        var items = new List<PlanItem>();

        progress?.Report("Scanning files...");
        var files = new List<FileInfo>();
        int protectedDirs = 0;

        // Collects candidate files depth first. A folder that can't be listed is skipped silently.
        // With ProtectProgramFolders, a subfolder that looks like a program is skipped whole and
        // counted, but the root itself is never treated as one.
        void Walk(string dir, bool isRoot)
        {
            ct.ThrowIfCancellationRequested();
            string[] found, subs;
            try { found = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
            catch { return; }

            if (opt.ProtectProgramFolders && !isRoot && LooksLikeProgramFolder(found, subs))
            {
                protectedDirs++;
                return;
            }

            foreach (var file in found)
            {
                // Junk names, program files when protection is on, and hidden, system or
                // reparse-point files never enter the list; a file whose attributes can't be read
                // is skipped as well.
                if (JunkNames.Contains(Path.GetFileName(file))) continue;
                if (opt.ProtectProgramFolders && ProgramExts.Contains(Path.GetExtension(file))) continue;
                FileAttributes attr;
                try { attr = File.GetAttributes(file); } catch { continue; }
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                files.Add(new FileInfo(file));
                if (files.Count % 500 == 0) progress?.Report($"Scanning... {files.Count:N0} files");
            }

            foreach (var sub in subs)
            {
                // Only the trash folder is skipped by path here; the sort destination is walked
                // like any other folder.
                if (Same(sub, trashDir)) continue;
                if (IsSpecialDirName(Path.GetFileName(sub))) continue;
                FileAttributes attr;
                try { attr = File.GetAttributes(sub); } catch { continue; }
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                Walk(sub, isRoot: false);
            }
        }

        // A chosen file list, e.g. from Windows Explorer, replaces the scan.
        if (opt.OnlyFiles is { Count: > 0 } only)
        {
            progress?.Report($"Checking {opt.OnlyFiles.Count:N0} chosen file(s)...");
            var seen = new HashSet<string>(Ci);
            // Chosen paths are deduplicated ignoring case and must still exist. They face the same
            // junk, program-extension and attribute filters as the walk, plus a check that they
            // aren't inside the trash, but not the program-folder check.
            foreach (var full in opt.OnlyFiles)
            {
                ct.ThrowIfCancellationRequested();
                if (!seen.Add(full)) continue;
                if (!File.Exists(full)) continue;
                if (JunkNames.Contains(Path.GetFileName(full))) continue;
                if (IsUnder(full, trashDir)) continue;
                if (opt.ProtectProgramFolders && ProgramExts.Contains(Path.GetExtension(full))) continue;
                FileAttributes attr;
                try { attr = File.GetAttributes(full); } catch { continue; }
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) == 0)
                    files.Add(new FileInfo(full));
            }
        }
        else Walk(root, isRoot: true);

        // FileInfo.Extension carries the leading dot, so only entries written as ".tmp" match; a
        // null list means nothing is removed by type.
        var removeExts = new HashSet<string>(opt.RemoveExtensions ?? [], Ci);
        var removed = new HashSet<string>(Ci);
        if (removeExts.Count > 0)
        {
            progress?.Report("Finding files to remove by type...");
            foreach (var f in files)
            {
                if (!removeExts.Contains(f.Extension)) continue;
                removed.Add(f.FullName);
                var tExt = f.Extension.TrimStart('.').ToLowerInvariant();
                // Each removed file lands under runDir\Removed\ plus its extension, lowercased and
                // without the dot; for example, a ".TMP" file goes under "Removed\tmp".
                var tDest = Unique(Path.Combine(runDir, "Removed", tExt, f.Name), taken);
                items.Add(new PlanItem(ActionKind.RemoveFile, f.FullName, tDest));
            }
            // Files removed by type leave the list, so they are neither checked for duplicates nor
            // grouped.
            files.RemoveAll(x => removed.Contains(x.FullName));
        }

        var dupes = new HashSet<string>(Ci);
        if (opt.TrashDuplicates)
        {
            progress?.Report("Checking for exact duplicates...");
            // Only sizes shared by two or more non-empty files can hold duplicates; empty files
            // are never treated as duplicates.
            var bySize = files.Where(f => f.Length > 0).GroupBy(f => f.Length)
                              .Where(g => g.Count() > 1).ToList();
            // Counts the files in those size groups, which is the denominator for the progress
            // text.
            int totalDup = bySize.Sum(g => g.Count());
            int donedup = 0;
            foreach (var group in bySize)
            {
                ct.ThrowIfCancellationRequested();
                // Quick fingerprint first, so large files are only hashed in full
                // when their fingerprints already match.
                var byQuick = new Dictionary<string, List<FileInfo>>();
                foreach (var f in group)
                {
                    ct.ThrowIfCancellationRequested();
                    int done = ++donedup;
                    if (done % 10 == 0 || done == totalDup)
                        progress?.Report($"Checking for duplicates... {done:N0} / {totalDup:N0}   {f.Name}");
                    string q;
                    // A file that can't be read drops out of the duplicate check but stays in the
                    // list for grouping.
                    try { q = QuickHash(f.FullName, f.Length); } catch { continue; }
                    if (!byQuick.TryGetValue(q, out var ql)) byQuick[q] = ql = [];
                    ql.Add(f);
                }
                foreach (var sub in byQuick.Values.Where(l => l.Count > 1))
                {
                    var byHash = new Dictionary<string, List<FileInfo>>();
                    foreach (var f in sub)
                    {
                        ct.ThrowIfCancellationRequested();
                        progress?.Report("Confirming possible duplicate: " + f.Name);
                        string h;
                        // Cancellation is rethrown so it stops the whole analysis, while any other
                        // read failure just leaves this file out.
                        try { h = HashFile(f.FullName, ct); }
                        catch (OperationCanceledException) { throw; }
                        catch { continue; }
                        if (!byHash.TryGetValue(h, out var hl)) byHash[h] = hl = [];
                        hl.Add(f);
                    }
                    foreach (var same in byHash.Values.Where(l => l.Count > 1))
                    {
                        // The copy with the shortest full path stays, with ties broken by path
                        // ignoring case; "Photos\a.jpg" beats "Photos\Old\a.jpg". The others go to
                        // runDir\Duplicates under their own names, numbered by Unique when names
                        // clash.
                        var keep = same.OrderBy(f => f.FullName.Length)
                                       .ThenBy(f => f.FullName, Ci).First();
                        foreach (var f in same)
                        {
                            if (ReferenceEquals(f, keep)) continue;
                            dupes.Add(f.FullName);
                            var dest = Unique(Path.Combine(runDir, "Duplicates", f.Name), taken);
                            items.Add(new PlanItem(ActionKind.TrashDuplicate, f.FullName, dest));
                        }
                    }
                }
            }
        }

        // Keyed by normalized name with ordinal comparison; Normalize has already lowercased, so
        // equal keys are exact. Files with an empty key are left out and never move.
        var groups = new Dictionary<string, List<FileInfo>>(StringComparer.Ordinal);
        progress?.Report("Grouping similar names...");
        foreach (var f in files)
        {
            if (dupes.Contains(f.FullName)) continue;
            var norm = Normalize(f.Name, opt.NumbersMatter);
            if (norm.Length == 0) continue;
            if (groups.TryGetValue(norm, out var list)) list.Add(f);
            else groups[norm] = [f];
        }

        // Two names count as the same batch when they are identical, or when
        // one or two words are spelled a little differently. Letters are only
        // compared between longer words: "beach.jpg" and "bench.jpg" are one
        // letter apart but must stay apart.
        var keys = groups
            .OrderByDescending(kv => kv.Value.Count)
            .ThenBy(kv => kv.Key, StringComparer.Ordinal)
            .ToList();
        // One folder, nothing sorted into batches.
        bool flat = opt.OneFolder;
        int sortedFolders = 0, movedFiles = 0;
        if (flat)
        {
            // Every remaining non-duplicate file moves straight into the destination in name
            // order. Clearing keys makes the clustering loop below do nothing.
            foreach (var f in files.Where(f => !dupes.Contains(f.FullName))
                                   .OrderBy(x => x.Name, Ci))
            {
                // Files already directly in the destination stay put and are not counted.
                if (string.Equals(f.DirectoryName, sortedDir, StringComparison.OrdinalIgnoreCase)) continue;
                var fDest = Unique(Path.Combine(sortedDir, f.Name), taken);
                items.Add(new PlanItem(ActionKind.MoveFile, f.FullName, fDest));
                movedFiles++;
            }
            if (movedFiles > 0) sortedFolders = 1;
            keys.Clear();
        }

        var pending = new List<(string Name, List<FileInfo> Files)>();
        // Keys arrive biggest group first, so the most common spellings start clusters. A later
        // key joins the cluster it scores highest against, if that score is at least
        // opt.Similarity, with the earliest cluster winning ties; otherwise it starts its own. A
        // key is compared only with each cluster's first name, never with names that joined later.
        foreach (var key in keys)
        {
            ct.ThrowIfCancellationRequested();
            int match = -1;
            double best = 0.0;
            for (int i = 0; i < pending.Count; i++)
            {
                var s = Similarity(key.Key, pending[i].Name, opt.Similarity);
                if (s >= opt.Similarity && s > best) { match = i; best = s; }
            }
            var members = key.Value;
            if (match >= 0) pending[match].Files.AddRange(members);
            else pending.Add((key.Key, members.ToList()));
        }

        var names = new HashSet<string>(Ci);
        // Clusters smaller than MinGroupSize are left where they are. The rest are handled in name
        // order, which decides which of two clashing folder names gets the " (2)".
        foreach (var p in pending.Where(cl => cl.Files.Count >= opt.MinGroupSize)
                                 .OrderBy(cl => cl.Name, StringComparer.Ordinal))
        {
            // The key "summer holiday" becomes the folder "Summer Holiday"; a later cluster whose
            // cleaned name is the same, ignoring case, becomes "Summer Holiday (2)".
            var titled = System.Globalization.CultureInfo.InvariantCulture.TextInfo.ToTitleCase(p.Name);
            var folderName = SafeName(titled, 60);
            var folder = folderName; int n = 2;
            while (!names.Add(folder)) folder = $"{folderName} ({n++})";
            var target = Path.Combine(sortedDir, folder);

            int before = movedFiles;
            foreach (var f in p.Files.OrderBy(x => x.Name, Ci))
            {
                // Files already in their target folder are not moved, and a cluster that moves
                // nothing doesn't count toward sortedFolders.
                if (!string.Equals(f.DirectoryName, target, StringComparison.OrdinalIgnoreCase))
                {
                    var fDest = Unique(Path.Combine(target, f.Name), taken);
                    items.Add(new PlanItem(ActionKind.MoveFile, f.FullName, fDest));
                    movedFiles++;
                }
            }
            if (movedFiles > before) sortedFolders++;
        }

        int folderCount = 0;
        // Do not trash folders created by this run.
        if (opt.TrashEmptyFolders)
        {
            progress?.Report("Finding empty folders...");
            // Every source planned so far counts as gone, so a folder emptied only by planned
            // moves, by type, duplicate or sort, counts as dead.
            var movedSources = new HashSet<string>(items.Select(i => i.Source), Ci);
            // Walks down from the root. A dead subfolder becomes one TrashFolder item and is not
            // entered, so its own subfolders never become separate items; a live one is searched
            // further. Unreadable, hidden, system, reparse-point and program-looking subfolders
            // are skipped with everything below them.
            void Visit(string dir, ref Dead dead)
            {
                ct.ThrowIfCancellationRequested();
                string[] subs;
                try { subs = Directory.GetDirectories(dir); } catch { return; }
                foreach (var sub in subs)
                {
                    if (Same(sub, sortedDir) || Same(sub, trashDir)) continue;
                    if (IsSpecialDirName(Path.GetFileName(sub))) continue;
                    try
                    {
                        var sa = File.GetAttributes(sub);
                        if ((sa & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                    }
                    catch { continue; }
                    if (opt.ProtectProgramFolders && LooksLikeProgramFolder(sub)) continue;
                    if (IsDead(sub, dead.moved))
                    {
                        // The trashed folder is named after its path under the root with
                        // separators turned into "-": "Photos\Old" becomes "Photos-Old". Folders
                        // with the same name in different places therefore don't clash.
                        var rel = Path.GetRelativePath(root, sub).Replace(Sep, '-');
                        var dest = Unique(Path.Combine(runDir, "Folders", SafeName(rel, 80)), taken, isDir: true);
                        items.Add(new PlanItem(ActionKind.TrashFolder, sub, dest));
                        folderCount++;
                    }
                    else Visit(sub, ref dead);
                }
            }
            var deadState = new Dead(movedSources);
            Visit(root, ref deadState);
        }

        // The "nothing to do" text is used only when the plan is empty; otherwise the counts come
        // from the sections above.
        string summary = items.Count == 0
            ? "Nothing to do: no similar names or empty folders found."
            : $"{movedFiles} file(s) into {sortedFolders} folder(s), {removed.Count} removed by type, {dupes.Count} duplicate(s) and {folderCount} folder(s) to trash.";
        if (protectedDirs > 0) summary += $" {protectedDirs} program folder(s) left untouched.";
        return new AnalysisResult(items, summary);
    }

    // ---------- applying ----------

    /// <summary>Carries out a plan. Items the user removed from it are simply absent.</summary>
    public (int Moved, List<string> Errors) Apply(string root, IReadOnlyList<PlanItem> items,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Each move is logged only after it succeeds, so the log holds exactly what happened and
        // an undo reverses only that.
        root = NormalizeRoot(root);
        var log = new List<LogEntry>();
        var errors = new List<string>();
        int done = 0;

        // Real moves first, so folders only come later, once they are empty.
        foreach (var item in items.Where(x => x.Kind != ActionKind.TrashFolder))
        {
            if (ct.IsCancellationRequested) break;
            // Progress counts against all items, folder items included, and is reported every 25
            // moves.
            if (++done % 25 == 0) progress?.Report($"Moving files... {done}/{items.Count}");
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                // File.Move without overwrite throws if something has appeared at the destination
                // since analysis; that item becomes an error and the rest continue.
                File.Move(item.Source, item.Destination);
                log.Add(new LogEntry(item.Source, item.Destination));
            }
            catch (Exception ex) { errors.Add($"{item.Source}: {ex.Message}"); }
        }

        // A folder is trashed only if every file in it has really been moved and
        // every subfolder is dead too.
        var movedSources = new HashSet<string>(Ci);
        // The set above stays empty, so at this point a folder passes IsDead only when nothing but
        // junk-named files and equally bare subfolders are left in it.
        foreach (var item in items.Where(x => x.Kind == ActionKind.TrashFolder))
        {
            try
            {
                if (ct.IsCancellationRequested) break;
                if (!Directory.Exists(item.Source)) continue;
                if (!IsDead(item.Source, movedSources))
                {
                    errors.Add($"{item.Source}: not empty any more, left in place.");
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                Directory.Move(item.Source, item.Destination);
                log.Add(new LogEntry(item.Source, item.Destination));
            }
            catch (Exception ex) { errors.Add($"{item.Source}: {ex.Message}"); }
        }

        // The log is written only if something moved. Its name carries the time to the
        // millisecond, so logs sort by time when ordered as text.
        if (log.Count > 0)
        {
            var td = Path.Combine(root, TrashName);
            Directory.CreateDirectory(td);
            var logFile = Path.Combine(td, $"log-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
            File.WriteAllText(logFile, JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true }));
        }
        return (log.Count, errors);
    }

    /// <summary>Restores the newest log in the main folder's _Trash.</summary>
    public (int Restored, List<string> Errors) UndoLast(string root, CancellationToken ct = default)
    {
        root = NormalizeRoot(root);
        var td = Path.Combine(root, TrashName);
        // Ordinal order of the timestamped names is time order, so the last one is the newest.
        // Gather and remove logs don't start with "log-", so they are not picked here.
        var logFile = Directory.Exists(td)
            ? Directory.GetFiles(td, "log-*.json").OrderBy(p => p, StringComparer.Ordinal).LastOrDefault()
            : null;
        if (logFile is null) throw new InvalidOperationException("No previous run found in this folder.");

        // A log that deserializes to null is treated as empty.
        var log = JsonSerializer.Deserialize<List<LogEntry>>(File.ReadAllText(logFile)) ?? new();
        var errors = new List<string>();
        int restored = 0;
        // Entries are replayed newest first. Trashed folders were moved after the files that left
        // them, so a folder comes back before any file returns into it, and the file's parent then
        // already exists.
        for (int i = log.Count - 1; i >= 0; i--)
        {
            if (ct.IsCancellationRequested) break;
            var e = log[i];
            try
            {
                // An entry may be a file or a folder; which one is decided by what exists at To
                // now.
                var isFile = File.Exists(e.To);
                var isDir = !isFile && Directory.Exists(e.To);
                if (!isFile && !isDir)
                {
                    // If To is gone but From exists, the item is taken as already back and skipped
                    // without an error.
                    if (!File.Exists(e.From) && !Directory.Exists(e.From))
                        errors.Add("Missing, can't restore: " + e.To);
                    continue;
                }
                // Nothing is ever overwritten: when the original path is occupied, the item stays
                // in the trash and is reported.
                if (File.Exists(e.From) || Directory.Exists(e.From))
                {
                    errors.Add("Original location is occupied: " + e.From);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(e.From)!);
                if (isFile) File.Move(e.To, e.From); else Directory.Move(e.To, e.From);
                restored++;
            }
            catch (Exception ex) { errors.Add(e.To + ": " + ex.Message); }
        }

        // Cleanup and the log rename happen only if the undo ran to the end, so a cancelled undo
        // can be run again from the same log.
        if (!ct.IsCancellationRequested)
        {
            // Remove the folders this run created, if they are still empty.
            DeleteEmptyDirs(Path.Combine(root, SortedName), includeSelf: true);
            // Emptied run folders inside _Trash are removed, but _Trash itself stays because it
            // holds the other logs.
            DeleteEmptyDirs(td, includeSelf: false);
            // The renamed log no longer matches the "log-*.json" pattern, so a second undo reaches
            // the run before it.
            File.Move(logFile, logFile + ".undone", overwrite: true);
        }
        return (restored, errors);
    }

    /// <summary>A copy of <paramref name="plan"/> without the items the user unticked.</summary>
    public static List<PlanItem> Without(IReadOnlyList<PlanItem> plan, IReadOnlyCollection<PlanItem> excluded)
    {
        // The set matches excluded items by value, and stays holds the source paths the user
        // unticked.
        var gone = new HashSet<PlanItem>(excluded);
        var stays = excluded.Select(x => x.Source).ToList();
        // A TrashFolder item is also dropped when an unticked item's source is that folder or lies
        // inside it, because the folder would not be emptied. Unticking the move of "Old\a.jpg"
        // therefore also keeps the folder "Old".
        return plan.Where(p => !gone.Contains(p)
            && (p.Kind != ActionKind.TrashFolder || !stays.Any(s => Same(s, p.Source) || IsUnder(s, p.Source.TrimEnd(Sep))))).ToList();
    }

    /// <summary>
    /// Expands the path and refuses the Windows drive root and anything at or under the Windows and
    /// Program Files folders, throwing InvalidOperationException with a message for the user.
    /// Otherwise it returns the full path without trailing separators.
    /// </summary>
    private static string NormalizeRoot(string root)
    {
        var full = Path.GetFullPath(root);
        var drive = Path.GetPathRoot(full) ?? "";
        // A drive root on another drive is returned with its separator, as in "E:\"; trimming it
        // would leave "E:", which Windows reads as that drive's current folder.
        if (string.Equals(full, drive, StringComparison.OrdinalIgnoreCase))
        {
            var sys = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            if (!string.IsNullOrEmpty(sys) && string.Equals(sys, drive, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("That is your Windows drive. Pick a folder on it, or choose a removable / external drive.");
            return drive;
        }

        // Moving folders inside Windows or Program Files breaks programs.
        foreach (var sys in new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
        })
        {
            // A special folder the system doesn't report comes back empty and is skipped.
            if (string.IsNullOrEmpty(sys)) continue;
            // A folder is refused when it equals a system folder or lies beneath it; the separator
            // that IsUnder adds keeps "Program Files Backup" apart from "Program Files".
            if (string.Equals(full.TrimEnd(Path.DirectorySeparatorChar), sys, StringComparison.OrdinalIgnoreCase) ||
                IsUnder(full, sys))
                throw new InvalidOperationException("Windows and Program Files folders can't be sorted.");
        }

        return full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    /// <summary>System Volume Information and $RECYCLE.BIN are off limits too.</summary>
    private static bool IsSpecialDirName(string name) => SpecialDirNames.Contains(name);

    /// <summary>A folder of a program's own files is never a pile of vacation pictures.</summary>
    private static bool LooksLikeProgramFolder(string[] files, string[] dirs)
    {
        // One program file directly in the folder, or a ".git" subfolder, is enough; only the
        // folder's own top level is looked at.
        if (files.Any(f => ProgramExts.Contains(Path.GetExtension(f)))) return true;
        return dirs.Any(d => string.Equals(Path.GetFileName(d), ".git", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// For callers that hold only a path. A folder that can't be listed counts as not a program
    /// folder.
    /// </summary>
    private static bool LooksLikeProgramFolder(string dir)
    {
        try { return LooksLikeProgramFolder(Directory.GetFiles(dir), Directory.GetDirectories(dir)); }
        catch { return false; }
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Adding the separator stops "Photos2" from counting as inside "Photos". A path equal to dir
    /// itself is not under it.
    /// </summary>
    private static bool IsUnder(string path, string dir) => path.StartsWith(dir + Sep, StringComparison.OrdinalIgnoreCase);

    /// <summary>A folder can be thrown away only when every path in it was moved away by this run.</summary>
    private static bool IsDead(string dir, HashSet<string> moved)
    {
        // Recurses through the whole subtree, and a folder with nothing in it is dead. Any read
        // error makes the folder count as alive, so it stays.
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(dir))
            {
                // A reparse point (junction, symlink or online-only file) keeps
                // the folder where it is.
                var attr = File.GetAttributes(entry);
                if (attr.HasFlag(FileAttributes.ReparsePoint)) return false;
                if (attr.HasFlag(FileAttributes.Directory))
                {
                    if (IsDead(entry, moved)) continue;
                    return false;
                }
                // Each file must be a planned source or a junk name such as Thumbs.db; one other
                // file keeps the folder.
                if (!moved.Contains(entry) && !JunkNames.Contains(Path.GetFileName(entry))) return false;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Inserts " (2)", " (3)" and so on before the extension until the path is neither in taken nor
    /// on disk, then reserves it; "a.jpg" becomes "a (2).jpg". With isDir the whole last segment is
    /// the stem, so a folder "My.Photos" becomes "My.Photos (2)".
    /// </summary>
    private static string Unique(string path, HashSet<string> taken, bool isDir = false)
    {
        var dir = Path.GetDirectoryName(path)!;
        var stem = isDir ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path);
        var ext = isDir ? "" : Path.GetExtension(path);
        var candidate = path;
        int n = 2;
        while (taken.Contains(candidate) || File.Exists(candidate) || Directory.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            n++;
        }
        taken.Add(candidate);
        return candidate;
    }

    /// <summary>
    /// Makes one usable name. Invalid file-name characters become spaces, whitespace collapses,
    /// trailing dots go and the result is cut to maxLen. An empty result becomes "Unnamed", and a
    /// device name like "con" becomes "_con".
    /// </summary>
    private static string SafeName(string s, int maxLen)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, ' ');
        s = Regex.Replace(s, @"\s+", " ").Trim().TrimEnd('.');
        if (s.Length > maxLen) s = s[..maxLen].TrimEnd();
        if (s.Length == 0) return "Unnamed";
        return Reserved.IsMatch(s) ? "_" + s : s;
    }

    /// <summary>
    /// Reads the whole file in 1 MiB chunks into SHA-256 and returns uppercase hex. Cancellation is
    /// checked between chunks, so a large file can be abandoned part way through.
    /// </summary>
    private static string HashFile(string path, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[1 << 20];
        int read;
        while ((read = fs.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            h.AppendData(buf, 0, read);
        }
        return Convert.ToHexString(h.GetHashAndReset());
    }

    /// <summary>
    /// Cheap pre-check for duplicate candidates: the first, middle and last 64 KiB.
    /// A match is still confirmed with a full hash.
    /// </summary>
    private static string QuickHash(string path, long length)
    {
        // A 100 KiB file is sampled at 0 and again at 50 − 32 = 18 KiB, with the two samples
        // overlapping; the end sample needs more than 128 KiB. A file of at most 64 KiB is read
        // whole by the first sample. Analyze groups by equal length first, so the samples fall at
        // the same offsets in every file compared.
        const int window = 1 << 16;
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.RandomAccess);
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buf = new byte[window];

        void Sample(long offset)
        {
            // n is capped by what lies after offset. ReadExactly throws if the file is now shorter
            // than length, and Analyze then drops the file from the duplicate check.
            int n = (int)Math.Min(window, length - offset);
            if (n <= 0) return;
            fs.Seek(offset, SeekOrigin.Begin);
            fs.ReadExactly(buf, 0, n);
            h.AppendData(buf, 0, n);
        }

        Sample(0);
        if (length > window) Sample(Math.Max(0, length / 2 - window / 2));
        if (length > 2 * window) Sample(length - window);
        return Convert.ToHexString(h.GetHashAndReset());
    }


    /// <summary>Deletes empty folders bottom-up.</summary>
    private static void DeleteEmptyDirs(string dir, bool includeSelf)
    {
        // A missing folder is ignored. Each subfolder is handled, itself included, before the
        // parent is checked, so a chain of empty folders goes in one call. Failed deletes are
        // ignored.
        if (!Directory.Exists(dir)) return;
        foreach (var sub in Directory.GetDirectories(dir)) DeleteEmptyDirs(sub, includeSelf: true);
        if (!includeSelf) return;
        // Only delete if truly empty, to protect folders the user added.
        if (!Directory.EnumerateFileSystemEntries(dir).Any())
        {
            try { Directory.Delete(dir); } catch { }
        }
    }

    // Copies normally carry a trailing counter, like "(2)" or "[3]".
    private static readonly Regex TrailingCounter = new(@"\s*[\(\[]\s*\d+\s*[\)\]]\s*$", RegexOptions.Compiled);

    /// <summary>
    /// The part of a name that is compared when matching copies. When copy marks are
    /// ignored, a trailing counter such as "(2)" is left out.
    /// </summary>
    private static string SameNameKey(string fileName, bool ignoreCopyMarks)
    {
        // With copy marks ignored, "Report (2).pdf" and "Report.pdf" both give "report.pdf". Only
        // a counter at the very end of the name part counts, so "(2) Report.pdf" keeps its number.
        if (!ignoreCopyMarks) return fileName.ToLowerInvariant();
        var stem = Path.GetFileNameWithoutExtension(fileName);
        stem = TrailingCounter.Replace(stem, "").Trim();
        return (stem + Path.GetExtension(fileName)).ToLowerInvariant();
    }

    /// <summary>Finds files by part of their name, or files that share the same name.</summary>
    public GatherResult FindForGather(string root, GatherOptions opt, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Walks the tree with the same filters as Analyze, skipping the trash and the destination,
        // then picks files by name text or by shared name and plans their moves into one folder. A
        // custom destination also goes through NormalizeRoot, so it can't be a system folder.
        root = NormalizeRoot(root);
        var trashDir = Path.Combine(root, TrashName);
        var term = (opt.Term ?? "").Trim();
        if (opt.Mode == GatherMode.NameContains && term.Length == 0)
            throw new InvalidOperationException("Type part of a file name to search for.");

        // The default destination is root\Gathered\Same Names, or root\Gathered\ plus the search
        // text cleaned by SafeName.
        var dest = string.IsNullOrWhiteSpace(opt.Destination)
            ? Path.Combine(root, GatheredName, opt.Mode == GatherMode.SameNames ? "Same Names" : SafeName(term, 60))
            : NormalizeRoot(opt.Destination.Trim().Trim('"'));

        progress?.Report("Scanning files...");
        var files = new List<FileInfo>();

        void GatherWalk(string dir, bool isRoot)
        {
            ct.ThrowIfCancellationRequested();
            string[] found, subs;
            try { found = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
            catch { return; }

            if (opt.ProtectProgramFolders && !isRoot && LooksLikeProgramFolder(found, subs)) return;

            foreach (var file in found)
            {
                if (JunkNames.Contains(Path.GetFileName(file))) continue;
                if (opt.ProtectProgramFolders && ProgramExts.Contains(Path.GetExtension(file))) continue;
                FileAttributes attr;
                try { attr = File.GetAttributes(file); } catch { continue; }
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                files.Add(new FileInfo(file));
                if (files.Count % 500 == 0) progress?.Report($"Scanning... {files.Count:N0} files");
            }

            foreach (var sub in subs)
            {
                if (Same(sub, trashDir) || Same(sub, dest)) continue;
                if (IsSpecialDirName(Path.GetFileName(sub))) continue;
                FileAttributes attr;
                try { attr = File.GetAttributes(sub); } catch { continue; }
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                GatherWalk(sub, isRoot: false);
            }
        }

        GatherWalk(root, isRoot: true);

        progress?.Report("Matching names...");
        IEnumerable<FileInfo> picked;
        if (opt.Mode == GatherMode.NameContains)
        {
            // Matches anywhere in the full name, extension included, ignoring case, so "beach"
            // matches "Beach2.JPG".
            picked = files.Where(f => f.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
        }
        else
        {
            // Only keys held by two or more files are kept, and every file in such a group is
            // gathered, the first one included.
            picked = files
                .GroupBy(f => SameNameKey(f.Name, opt.IgnoreCopyMarks))
                .Where(g => g.Count() > 1)
                .SelectMany(g => g);
        }

        // Files that are already where they are going are left alone.
        picked = picked.Where(f => !Same(f.DirectoryName ?? "", dest));

        var taken = new HashSet<string>(Ci);
        var items = new List<PlanItem>();
        // Name order, then full path, decides which same-named file keeps its name and which
        // becomes "name (2)" in the destination.
        foreach (var f in picked.OrderBy(f => f.Name, Ci).ThenBy(f => f.FullName, Ci))
        {
            var target = Unique(Path.Combine(dest, f.Name), taken);
            items.Add(new PlanItem(ActionKind.MoveFile, f.FullName, target));
        }

        // Counts the distinct source folders for the summary.
        int folders = items.Select(i => Path.GetDirectoryName(i.Source)!).Distinct(Ci).Count();
        var summary = items.Count == 0
            ? "No matching files found."
            : $"{items.Count:N0} file(s) from {folders:N0} folder(s) will be gathered into: {dest}";
        return new GatherResult(items, summary, dest);
    }

    /// <summary>Moves the gathered files, logged exactly like a sort so Undo works.</summary>
    public (int Moved, List<string> Errors) ApplyGather(string root, IReadOnlyList<PlanItem> items,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The source must still exist and the destination must be free; otherwise the item is
        // reported and skipped. The "gather-log-" prefix keeps these logs apart from those of sort
        // and remove runs.
        root = NormalizeRoot(root);
        var log = new List<LogEntry>();
        var errors = new List<string>();
        int done = 0;
        foreach (var item in items)
        {
            if (ct.IsCancellationRequested) break;
            if (++done % 25 == 0) progress?.Report($"Gathering... {done}/{items.Count}");
            try
            {
                if (!File.Exists(item.Source)) { errors.Add(item.Source + ": no longer exists."); continue; }
                if (File.Exists(item.Destination)) { errors.Add(item.Destination + ": already exists, skipped."); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                File.Move(item.Source, item.Destination);
                log.Add(new LogEntry(item.Source, item.Destination));
            }
            catch (Exception ex) { errors.Add($"{item.Source}: {ex.Message}"); }
        }

        if (log.Count > 0)
        {
            var td = Path.Combine(root, TrashName);
            Directory.CreateDirectory(td);
            var logFile = Path.Combine(td, $"gather-log-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
            File.WriteAllText(logFile, JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true }));
        }
        return (log.Count, errors);
    }

    /// <summary>Puts the files from the newest gather back where they came from.</summary>
    public (int Restored, List<string> Errors) UndoGather(string root, CancellationToken ct = default)
    {
        // Only files are restored, newest entry first; touched collects the folders they left so
        // those can be removed once empty.
        root = NormalizeRoot(root);
        var td = Path.Combine(root, TrashName);
        var logFile = Directory.Exists(td)
            ? Directory.GetFiles(td, "gather-log-*.json").OrderBy(p => p, StringComparer.Ordinal).LastOrDefault()
            : null;
        if (logFile is null) throw new InvalidOperationException("No previous gather found in this folder.");

        var log = JsonSerializer.Deserialize<List<LogEntry>>(File.ReadAllText(logFile)) ?? new();
        var errors = new List<string>();
        var touched = new HashSet<string>(Ci);
        int restored = 0;
        for (int i = log.Count - 1; i >= 0; i--)
        {
            if (ct.IsCancellationRequested) break;
            var e = log[i];
            try
            {
                if (!File.Exists(e.To))
                {
                    if (!File.Exists(e.From) && !Directory.Exists(e.From))
                        errors.Add("Missing, can't restore: " + e.To);
                    continue;
                }
                if (File.Exists(e.From) || Directory.Exists(e.From))
                {
                    errors.Add("Original location is occupied: " + e.From);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(e.From)!);
                File.Move(e.To, e.From);
                restored++;
                var d = Path.GetDirectoryName(e.To);
                if (!string.IsNullOrEmpty(d)) touched.Add(d);
            }
            catch (Exception ex) { errors.Add(e.To + ": " + ex.Message); }
        }
        if (!ct.IsCancellationRequested)
        {
            // Tidy away what the gather created, only if it is now empty.
            foreach (var d in touched)
            {
                // Each folder the files came back out of is deleted if it is empty, then its
                // parent too when that parent is named Gathered. The default layout
                // root\Gathered\name therefore disappears entirely, while a custom destination
                // keeps its parent.
                TryDeleteIfEmpty(d);
                var parent = Path.GetDirectoryName(d);
                if (!string.IsNullOrEmpty(parent) &&
                    string.Equals(Path.GetFileName(parent), GatheredName, StringComparison.OrdinalIgnoreCase))
                    TryDeleteIfEmpty(parent);
            }
            File.Move(logFile, logFile + ".undone", overwrite: true);
        }
        return (restored, errors);
    }

    /// <summary>
    /// Deletes only a folder with no entries at all; any failure is ignored.
    /// </summary>
    private static void TryDeleteIfEmpty(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch { }
    }

    // ---------- remove by type ----------

    private static string HumanSize(long bytes)
    {
        // Divides by 1024 until the value is below 1024 or the unit is TB, keeping at most one
        // decimal: 1536 bytes gives "1.5 KB" and 500 gives "500 B".
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double v = bytes;
        int i = 0;
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return $"{v:0.#} {units[i]}";
    }

    /// <summary>
    /// Finds the files with the chosen extensions, anywhere in the folder, for
    /// moving into _Trash in one go. Nothing else is changed.
    /// </summary>
    public RemoveResult FindForRemove(string root, RemoveOptions opt, IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Uses the same walk and filters as Analyze, but plans only files whose extension is in
        // the set and, if a filter is given, whose name contains it. Each file goes to
        // runDir\Removed\ plus its extension, and the byte total feeds the summary.
        root = NormalizeRoot(root);
        // Path.GetExtension returns the leading dot, so entries must include it; duplicates and
        // case differences collapse in the set.
        var exts = new HashSet<string>(opt.Extensions, Ci);
        if (exts.Count == 0)
            throw new InvalidOperationException("Tick a file type or type your own extension first.");
        var filter = (opt.NameContains ?? "").Trim();

        var trashDir = Path.Combine(root, TrashName);
        var runDir = Path.Combine(trashDir, DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        var taken = new HashSet<string>(Ci);
        var items = new List<PlanItem>();
        long bytes = 0;
        int scanned = 0;

        void Walk(string dir, bool isRoot)
        {
            ct.ThrowIfCancellationRequested();
            string[] found, subs;
            try { found = Directory.GetFiles(dir); subs = Directory.GetDirectories(dir); }
            catch { return; }

            if (opt.ProtectProgramFolders && !isRoot && LooksLikeProgramFolder(found, subs)) return;

            foreach (var f in found)
            {
                // Cancellation and progress are checked every 500 files examined, matched or not,
                // as well as at each folder.
                if (++scanned % 500 == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    progress?.Report($"Searching... {scanned:N0} files checked, {items.Count:N0} found");
                }
                var ext = Path.GetExtension(f);
                if (!exts.Contains(ext)) continue;
                var name = Path.GetFileName(f);
                if (filter.Length > 0 && !name.Contains(filter, StringComparison.OrdinalIgnoreCase)) continue;
                if (JunkNames.Contains(name)) continue;
                if (opt.ProtectProgramFolders && ProgramExts.Contains(ext)) continue;
                FileAttributes attr;
                try { attr = File.GetAttributes(f); } catch { continue; }
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                long size = 0;
                // An unreadable size counts as 0 in the total, but the file is still planned.
                try { size = new FileInfo(f).Length; } catch { }
                var tExt = ext.TrimStart('.').ToLowerInvariant();
                var tDest = Unique(Path.Combine(runDir, "Removed", tExt, name), taken);
                items.Add(new PlanItem(ActionKind.RemoveFile, f, tDest));
                bytes += size;
            }

            foreach (var sub in subs)
            {
                if (Same(sub, trashDir)) continue;
                if (IsSpecialDirName(Path.GetFileName(sub))) continue;
                FileAttributes attr;
                try { attr = File.GetAttributes(sub); } catch { continue; }
                if ((attr & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0) continue;
                Walk(sub, isRoot: false);
            }
        }

        progress?.Report("Searching...");
        Walk(root, isRoot: true);

        var summary = items.Count == 0
            ? "No matching files found."
            : $"{items.Count:N0} file(s), {HumanSize(bytes)}, will be moved to _Trash.";
        return new RemoveResult(items, bytes, summary);
    }

    /// <summary>Puts the chosen files into _Trash and logs them so Undo works.</summary>
    public (int Moved, List<string> Errors) ApplyRemove(string root, IReadOnlyList<PlanItem> items,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Same checks as ApplyGather. The "remove-log-" prefix is what UndoRemove searches for,
        // and UndoLast doesn't.
        root = NormalizeRoot(root);
        var log = new List<LogEntry>();
        var errors = new List<string>();
        int done = 0;
        foreach (var item in items)
        {
            if (ct.IsCancellationRequested) break;
            if (++done % 25 == 0) progress?.Report($"Moving to _Trash... {done}/{items.Count}");
            try
            {
                if (!File.Exists(item.Source)) { errors.Add(item.Source + ": no longer exists."); continue; }
                if (File.Exists(item.Destination)) { errors.Add(item.Destination + ": already exists, skipped."); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                File.Move(item.Source, item.Destination);
                log.Add(new LogEntry(item.Source, item.Destination));
            }
            catch (Exception ex) { errors.Add($"{item.Source}: {ex.Message}"); }
        }

        if (log.Count > 0)
        {
            var td = Path.Combine(root, TrashName);
            Directory.CreateDirectory(td);
            var logFile = Path.Combine(td, $"remove-log-{DateTime.Now:yyyyMMdd-HHmmss-fff}.json");
            File.WriteAllText(logFile, JsonSerializer.Serialize(log, new JsonSerializerOptions { WriteIndented = true }));
        }
        return (log.Count, errors);
    }

    /// <summary>Puts the files from the newest remove run back where they came from.</summary>
    public (int Restored, List<string> Errors) UndoRemove(string root, CancellationToken ct = default)
    {
        // Only files are restored, newest entry first. Afterwards the emptied run folders inside
        // _Trash are removed and the log is renamed.
        root = NormalizeRoot(root);
        var td = Path.Combine(root, TrashName);
        var logFile = Directory.Exists(td)
            ? Directory.GetFiles(td, "remove-log-*.json").OrderBy(p => p, StringComparer.Ordinal).LastOrDefault()
            : null;
        if (logFile is null) throw new InvalidOperationException("No previous removal found in this folder.");

        var log = JsonSerializer.Deserialize<List<LogEntry>>(File.ReadAllText(logFile)) ?? new();
        var errors = new List<string>();
        int restored = 0;
        for (int i = log.Count - 1; i >= 0; i--)
        {
            if (ct.IsCancellationRequested) break;
            var e = log[i];
            try
            {
                if (!File.Exists(e.To))
                {
                    if (!File.Exists(e.From) && !Directory.Exists(e.From))
                        errors.Add("Missing, can't restore: " + e.To);
                    continue;
                }
                if (File.Exists(e.From) || Directory.Exists(e.From))
                {
                    errors.Add("Original location is occupied: " + e.From);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(e.From)!);
                File.Move(e.To, e.From);
                restored++;
            }
            catch (Exception ex) { errors.Add(e.To + ": " + ex.Message); }
        }
        if (!ct.IsCancellationRequested)
        {
            DeleteEmptyDirs(td, includeSelf: false);
            File.Move(logFile, logFile + ".undone", overwrite: true);
        }
        return (restored, errors);
    }

    /// <summary>
    /// Carries the set of planned sources through Visit. It is passed by ref, but the set it holds
    /// never changes, and only IsDead reads it.
    /// </summary>
    private struct Dead
    {
        public HashSet<string> moved;

        public Dead(HashSet<string> moved)
        {
            this.moved = moved;
        }
    }
}
