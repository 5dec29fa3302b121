using App.Resources;

namespace App.Stages;

/// <summary>
/// Builds a numbered output file name: the item's number, then the title with characters
/// invalid in file names replaced, then the extension as passed.
/// </summary>
public static class FileNaming
{
    public static string Build(int number, string title, string extension)
        => number + " - " + string.Join(StringTable.GetText28(), title.Split(Path.GetInvalidFileNameChars())) + extension;
}
