/*
 * Checks Updater.Notes and Updater.VersionNumber on a changelog with a byte order mark, prefixed
 * and suffixed version names, and entries that lack a version, a title or notes.
 */
using System.Linq;
using Xunit;

public class NotesTests
{
    private const string Changelog = "\uFEFF{\"releases\":["
        + "{\"version\":\"v1.1\",\"title\":\"Docks\",\"notes\":[\"New docks\",\" \"]},"
        + "{\"version\":\"2.0 beta\",\"title\":\"Ares\",\"notes\":[\"A new map\"]},"
        + "{\"version\":\"1.3\",\"notes\":[\"Faster\"]},"
        + "{\"version\":\"1.0\"},{\"title\":\"no version\"},"
        + "{\"version\":\"1.2\",\"notes\":[\"Fixes\"]}]}";

    private static string Versions(string after, string upTo)
    {
        return string.Join(" ", Updater.Notes(Changelog, after, upTo).Select(r => r.Version));
    }

    [Fact]
    public void TheReleasesAfterOneUpToAnotherComeNewestFirst()
    {
        // Versions are matched by their numbers, so "v1.1" and "2.0 beta" count as 1.1 and 2.0 and
        // come back as those numbers. The "after" version is left out, the "up to" version is
        // kept, and the entry with no version never appears.
        Assert.Equal("1.3 1.2 1.1", Versions("1.0", "1.3"));
        var newest = Updater.Notes(Changelog, "1.0", "2.0");
        Assert.Equal(new[] { "2.0", "1.3", "1.2" }, newest.Select(r => r.Version));
        Assert.Equal("Ares", newest[0].Title);
        Assert.Equal(new[] { "A new map" }, newest[0].Notes);
        Assert.Equal("", Versions("1.3", "1.3"));
    }

    [Fact]
    public void AnUnknownAfterGivesOnlyTheVersionItself()
    {
        // With an empty "after", only the entry equal to the "up to" version is returned, and the
        // blank " " note of 1.1 is dropped.
        Assert.Equal("1.2", Versions("", "1.2"));
        Assert.Equal(new[] { "New docks" }, Updater.Notes(Changelog, "", "1.1")[0].Notes);
    }

    [Fact]
    public void TheNumberIsTakenOutOfAVersionsName()
    {
        Assert.Equal("1.2.3", Updater.VersionNumber("v1.2.3 beta"));
        Assert.Equal("12", Updater.VersionNumber("build 12 v1.3"));
        Assert.Equal("", Updater.VersionNumber(null));
    }
}
