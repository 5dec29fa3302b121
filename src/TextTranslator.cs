/*
 * Rewrites known terms in a string by running case-insensitive regex replacements from two static
 * tables. Every entry of the first table is applied before any entry of the second, so a
 * second-table key can match text that a first-table replacement produced. Before any replacement,
 * a letter count returns text that is mostly in the Thai block unchanged. Both tables and the
 * pattern wrapper come from the string table, and several keys share one replacement, so different
 * spellings end up as the same term.
 */
using System.Text.RegularExpressions;
using App.Resources;

namespace App.Stages;

/// <summary>
/// Replaces known terms through two lookup tables. Text whose letters are
/// mostly Thai is returned unchanged.
/// </summary>
public static class TextTranslator
{
    public static string Translate(string s)
    {
        // Null, empty and whitespace-only input is returned as given, so a null argument yields
        // null rather than an exception.
        if (string.IsNullOrWhiteSpace(s)) return s;

        int thaiLetters = 0;
        int letters = 0;
        foreach (var c in s)
        {
            // Only characters that char.IsLetter accepts count toward either total, so digits,
            // spaces and punctuation do not dilute the ratio.
            if (!char.IsLetter(c)) continue;
            letters++;
            if (c >= '\u0E01' && c <= '\u0E5B') thaiLetters++;
        }
        // The ratio must exceed 0.4. With 5 letters, 2 Thai gives exactly 0.4 and the text is
        // still translated, while 3 Thai gives 0.6 and it is returned unchanged. A string with no
        // letters fails the letters > 0 test and goes on to translation.
        if (letters > 0 && (double)thaiLetters / letters > 0.4) return s;

        var result = s;
        // The value is passed as a Regex replacement pattern, so a '$' in it would be read as a
        // substitution rather than copied literally.
        foreach (var (key, value) in PrimaryTerms)
            result = Regex.Replace(result, BoundedPattern(key), value, RegexOptions.IgnoreCase);
        foreach (var (key, value) in SecondaryTerms)
            result = Regex.Replace(result, BoundedPattern(key), value, RegexOptions.IgnoreCase);
        return result;
    }

    /// <summary>
    /// Escaping the key makes any regex metacharacters in it match literally; the same string-table
    /// text is placed on both sides of it.
    /// </summary>
    static string BoundedPattern(string key)
        => StringTable.GetText263() + Regex.Escape(key) + StringTable.GetText263();

    /// <summary>
    /// The collection initializer calls Add, so two keys equal under OrdinalIgnoreCase would throw
    /// during type initialization, and every later call to Translate would then fail.
    /// </summary>
    static readonly Dictionary<string, string> PrimaryTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        { StringTable.GetText264(), StringTable.GetText265() },
        { StringTable.GetText266(), StringTable.GetText267() },
        { StringTable.GetText268(), StringTable.GetText269() },
        { StringTable.GetText270(), StringTable.GetText271() },
        { StringTable.GetText272(), StringTable.GetText273() },
        { StringTable.GetText274(), StringTable.GetText275() },
        { StringTable.GetText276(), StringTable.GetText275() },
        { StringTable.GetText277(), StringTable.GetText278() },
        { StringTable.GetText279(), StringTable.GetText280() },
        { StringTable.GetText281(), StringTable.GetText282() },
        { StringTable.GetText283(), StringTable.GetText284() },
        { StringTable.GetText285(), StringTable.GetText286() },
        { StringTable.GetText287(), StringTable.GetText288() },
        { StringTable.GetText289(), StringTable.GetText290() },
        { StringTable.GetText291(), StringTable.GetText292() },
        { StringTable.GetText293(), StringTable.GetText294() },
        { StringTable.GetText295(), StringTable.GetText296() },
        { StringTable.GetText297(), StringTable.GetText296() },
    };

    /// <summary>
    /// Applied only after all of PrimaryTerms, so its keys are matched against text that may
    /// already have been rewritten.
    /// </summary>
    static readonly Dictionary<string, string> SecondaryTerms = new(StringComparer.OrdinalIgnoreCase)
    {
        { StringTable.GetText298(), StringTable.GetText299() },
        { StringTable.GetText300(), StringTable.GetText301() },
        { StringTable.GetText302(), StringTable.GetText301() },
        { StringTable.GetText303(), StringTable.GetText301() },
        { StringTable.GetText304(), StringTable.GetText305() },
        { StringTable.GetText306(), StringTable.GetText307() },
        { StringTable.GetText308(), StringTable.GetText309() },
        { StringTable.GetText310(), StringTable.GetText311() },
        { StringTable.GetText312(), StringTable.GetText311() },
        { StringTable.GetText313(), StringTable.GetText314() },
        { StringTable.GetText315(), StringTable.GetText316() },
        { StringTable.GetText317(), StringTable.GetText316() },
        { StringTable.GetText318(), StringTable.GetText319() },
        { StringTable.GetText320(), StringTable.GetText321() },
        { StringTable.GetText322(), StringTable.GetText323() },
        { StringTable.GetText324(), StringTable.GetText323() },
        { StringTable.GetText325(), StringTable.GetText326() },
        { StringTable.GetText327(), StringTable.GetText328() },
        { StringTable.GetText329(), StringTable.GetText330() },
        { StringTable.GetText331(), StringTable.GetText332() },
        { StringTable.GetText333(), StringTable.GetText334() },
        { StringTable.GetText335(), StringTable.GetText336() },
        { StringTable.GetText337(), StringTable.GetText336() },
        { StringTable.GetText338(), StringTable.GetText339() },
        { StringTable.GetText340(), StringTable.GetText341() },
        { StringTable.GetText342(), StringTable.GetText343() },
        { StringTable.GetText344(), StringTable.GetText345() },
        { StringTable.GetText346(), StringTable.GetText347() },
        { StringTable.GetText348(), StringTable.GetText349() },
        { StringTable.GetText350(), StringTable.GetText351() },
        { StringTable.GetText352(), StringTable.GetText353() },
        { StringTable.GetText354(), StringTable.GetText355() },
        { StringTable.GetText356(), StringTable.GetText357() },
        { StringTable.GetText358(), StringTable.GetText359() },
        { StringTable.GetText360(), StringTable.GetText361() },
        { StringTable.GetText362(), StringTable.GetText363() },
        { StringTable.GetText364(), StringTable.GetText363() },
        { StringTable.GetText365(), StringTable.GetText366() },
        { StringTable.GetText367(), StringTable.GetText366() },
        { StringTable.GetText368(), StringTable.GetText369() },
        { StringTable.GetText370(), StringTable.GetText371() },
        { StringTable.GetText372(), StringTable.GetText373() },
        { StringTable.GetText374(), StringTable.GetText375() },
        { StringTable.GetText376(), StringTable.GetText377() },
        { StringTable.GetText378(), StringTable.GetText377() },
    };
}
