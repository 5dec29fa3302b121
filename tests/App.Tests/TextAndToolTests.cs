/*
 * Tests TextTranslator's term replacement and the case where it leaves mostly Thai text alone. The
 * second class tests MediaTools and YtDlpUpdater when their tool or release cannot be reached.
 */
using App.Resources;
using App.Stages;
using Xunit;

namespace App.Tests;

public class TextTranslatorTests
{
    // A known term and its replacement, opaque values from the string table.
    static readonly string Term = StringTable.GetText263() + StringTable.GetText264() + StringTable.GetText263();
    static readonly string Replacement = StringTable.GetText265();

    [Fact]
    public void KnownTermBetweenBoundariesIsReplaced()
    {
        var result = TextTranslator.Translate("abc " + Term);

        Assert.Contains(Replacement, result);
        Assert.DoesNotContain(StringTable.GetText264(), result);
    }

    [Fact]
    public void MostlyThaiTextComesBackUnchangedButFortyPercentIsTranslated()
    {
        // Before the term, the first string has 5 Thai letters to 5 Latin, and the second has 4 to
        // 6, which is 40 percent Thai and is still translated.
        var mostlyThai = "กขคจฉ abcde " + Term;
        var fortyPercent = "กขคจ abcdef " + Term;

        Assert.Equal(mostlyThai, TextTranslator.Translate(mostlyThai));
        Assert.Contains(Replacement, TextTranslator.Translate(fortyPercent));
    }

    [Fact]
    public void NullOrBlankComesBackAsIs()
    {
        // Null and whitespace are returned exactly as given.
        Assert.Null(TextTranslator.Translate(null!));
        Assert.Equal("  ", TextTranslator.Translate("  "));
    }
}

public class ToolErrorTests
{
    [Fact]
    public async Task ProbeDurationIsNullWhenTheToolCannotRun()
    {
        var file = Path.GetTempFileName();
        try
        {
            // When the probe tool cannot run, the call yields null instead of throwing.
            Assert.Null(await MediaTools.ProbeDurationAsync(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task UpdateFailsWithAStatusWhenNoReleaseCanBeRead()
    {
        // A failed update leaves the matching status text, clears the updating flag and leaves no
        // binary at the install path.
        Assert.False(await YtDlpUpdater.UpdateBinaryAsync());

        Assert.Equal(StringTable.GetText426(), YtDlpUpdater.GetStatusMessage());
        Assert.False(YtDlpUpdater.GetIsUpdating());
        Assert.False(File.Exists(YtDlpUpdater.GetBinaryPath()));
    }
}
