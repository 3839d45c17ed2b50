/*
 * The trial and the key check, with the install value held in memory instead of the registry.
 */
using System.Globalization;

namespace FileSorter.Tests;

/// <summary>
/// Runs License against an install value held in the _install field: Load gets a reader and a
/// writer over that field, so each test picks the trial state by setting the field before Load.
/// License keeps everything in static members, so every test calls Load first, and the result of
/// one test's Load stays in force until the next one's.
/// </summary>
public class LicenseTests : IDisposable
{
    private readonly TempTree _data = new();
    private string? _install;

    public void Dispose()
    {
        // AskForKey is static and outlives this instance; clearing it keeps one test's handler
        // from answering in another.
        License.AskForKey = null;
        _data.Dispose();
    }

    /// <summary>
    /// The writer stores into _install, so on a first start Load's read-back finds the value it
    /// just wrote.
    /// </summary>
    private void Load() => License.Load(_data.Root, () => _install, v => _install = v);

    /// <summary>
    /// Writes the round-trip "o" form in UTC, which Load parses back; a negative count gives a time
    /// in the future.
    /// </summary>
    private static string DaysAgo(double days) =>
        DateTime.UtcNow.AddDays(-days).ToString("o", CultureInfo.InvariantCulture);

    [Fact]
    public void FirstStart_WritesTheInstallValue_AndAllowsWithoutAsking()
    {
        Load();

        Assert.NotNull(_install);
        Assert.False(License.TrialOver);
        Assert.Equal(License.TrialDays, License.DaysLeft);
        // A handler that throws shows that Allow answers from CanMove without asking.
        License.AskForKey = (_, _) => throw new Xunit.Sdk.XunitException("asked during the trial");
        Assert.True(License.Allow(new object(), "Gather"));
    }

    [Fact]
    public void EndedTrial_AsksForAKey_AndRefusesWhenTheDialogSaysNo()
    {
        // Half a day past the trial: elapsed.TotalDays is 5.5, cut to 5, so DaysLeft is Max(0, 5 -
        // 5) = 0.
        _install = DaysAgo(License.TrialDays + 0.5);
        Load();
        string? asked = null;
        License.AskForKey = (_, what) => { asked = what; return false; };

        Assert.True(License.TrialOver);
        Assert.False(License.CanMove);
        Assert.False(License.Allow(new object(), "Remove"));
        Assert.Equal("Remove", asked);
        Assert.Equal("Trial ended", License.Summary);
    }

    [Theory]
    [InlineData("not a date")]
    [InlineData("future")]
    public void UnreadableOrFutureInstallValue_GivesNoTrial(string value)
    {
        // Thirty days ahead makes the elapsed time negative, which DaysLeft turns into 0 rather
        // than a longer trial.
        _install = value == "future" ? DaysAgo(-30) : value;
        Load();

        Assert.True(License.TrialOver);
        Assert.False(License.Allow(new object(), "Apply changes"));
    }

    [Fact]
    public void InstallValueThatCannotBeStored_GivesNoTrial()
    {
        // The reader always gives null, so the write is lost, the read-back is null too and
        // _installed stays null.
        License.Load(_data.Root, () => null, _ => { });

        Assert.True(License.TrialOver);
    }

    [Theory]
    [InlineData("")]
    [InlineData("not a key")]
    [InlineData("QWxpY2U=.AAAA")]
    [InlineData("QWxpY2U=.MEUCIQDJ2e0eGxP+9d3kVbG2ZkqR3c3b8Q1f8e1xk9m8sJ9vPQIgVw2b6f9r3pV5j1gCw0m2Yx8l4s0c7q3pZ0t9YkqJ3mU=")]
    public void MadeUpKey_IsRefusedAndNotSaved(string key)
    {
        _install = DaysAgo(License.TrialDays + 1);
        Load();

        Assert.False(License.Enter(key));
        Assert.Null(License.Licensed);
        // Enter writes the file only after Verify gives a name, so a refused key leaves the data
        // folder empty.
        Assert.Empty(Directory.GetFiles(_data.Root));
        Assert.False(License.CanMove);
    }
}
