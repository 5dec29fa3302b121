/*
 * Tests PageStore, a shared singleton that records downloaded files by URL and format. Each test
 * gets its own temp folder of one-byte files and uses fresh GUID keys. This keeps entries left in
 * the shared store by other tests from matching.
 */
using System.Security.Cryptography;
using System.Text;
using App.Stages;
using Xunit;

namespace App.Tests;

public class PageStoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    static PageStore Store => PageStore.Instance;

    public void Dispose() => Directory.Delete(_dir, true);

    static string NewKey() => Guid.NewGuid().ToString("N");

    string NewFile()
    {
        var path = Path.Combine(_dir, NewKey());
        File.WriteAllText(path, "x");
        return path;
    }

    [Fact]
    public void SavedEntryIsFoundOnlyWhileItsFileExists()
    {
        var url = NewKey();
        var file = NewFile();
        Store.SaveEntry(url, "name", file, "thumb", "fmt");

        // An entry matches with its own format or with no format given, but not with another
        // format. A blank URL never matches.
        Assert.True(Store.FileExists(url, "fmt"));
        Assert.True(Store.FileExists(url));
        Assert.False(Store.FileExists(url, "other"));
        Assert.False(Store.FileExists(" "));

        // Lookup also checks the file on disk, so removing the file makes a saved entry unfound.
        File.Delete(file);
        Assert.False(Store.FileExists(url, "fmt"));
    }

    [Fact]
    public void GetRecentReturnsNewestFirstAndAtMostTheCount()
    {
        var urls = new[] { NewKey(), NewKey(), NewKey() };
        foreach (var url in urls)
        {
            Store.SaveEntry(url, "name", NewFile(), "thumb", "fmt");
            // The short sleep makes each save later than the one before, so the newest-first order
            // is unambiguous.
            Thread.Sleep(5);
        }

        var recent = Store.GetRecent(2);

        Assert.Equal(new[] { urls[2], urls[1] }, recent.Select(r => r.Url));
    }

    [Fact]
    public void DeleteEntryRemovesTheRowsOfThatFileAndFormat()
    {
        var file = NewFile();
        var (a, b, c) = (NewKey(), NewKey(), NewKey());
        Store.SaveEntry(a, "name", file, "thumb", "fmt");
        Store.SaveEntry(b, "name", file, "thumb", "fmt");
        Store.SaveEntry(c, "name", file, "thumb", "other");

        // Deletion goes by file path plus format. Entries a and b share both and are removed; c
        // shares only the path and stays.
        Store.DeleteEntry(file, "fmt");

        Assert.False(Store.FileExists(a));
        Assert.False(Store.FileExists(b));
        Assert.True(Store.FileExists(c));
    }

    [Fact]
    public void SaveAllSkipsRowsWithoutPathAndKeysRowsWithoutUrlByPathAndFormat()
    {
        var url = NewKey();
        var file = NewFile();
        var unkeyed = NewFile();
        var rows = new[]
        {
            new TrackMetadata { Url = NewKey(), FilePath = " " },
            new TrackMetadata { Url = url, FilePath = file, Format = "fmt" },
            new TrackMetadata { FilePath = unkeyed, Format = "fmt" },
        };

        // The blank-path row is dropped, so 2 of 3 rows are saved. The row without a URL is keyed
        // by the first 16 hex characters of SHA-256 over its path followed by "_fmt", recomputed
        // below.
        Assert.Equal(2, Store.SaveAll(rows));

        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(unkeyed + "_fmt")))[..16];
        Assert.True(Store.FileExists(url, "fmt"));
        Assert.True(Store.FileExists(key, "fmt"));
        Assert.DoesNotContain(Store.GetAll(), r => r.Url == rows[0].Url);
    }
}
