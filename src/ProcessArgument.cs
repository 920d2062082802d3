/*
 * Escapes a command-line argument: quotes get backslash-escaped, and values containing whitespace
 * are wrapped in quotes.
 */
using System.Text.RegularExpressions;

namespace AlmeVio.NET;

internal static partial class ProcessArgument
{
    [GeneratedRegex(@"(\\*)""")]
    private static partial Regex BackslashRegex();

    [GeneratedRegex(@"^(.*\s.*?)(\\*)$")]
    private static partial Regex QuotedPathWithEscapedBackslashesRegex();

    /// <param name="original">Argument string that may contain special characters.</param>
    /// <returns><paramref name="original" />, escaped.</returns>
    public static string? Escape(string? original)
    {
        if (string.IsNullOrEmpty(original))
        {
            return original;
        }

        // n backslashes before a quote become 2n+1, e.g. a"b becomes a\"b.
        string escaped = BackslashRegex().Replace(original, @"$1\$0");
        // Trailing backslashes are doubled so they cannot escape the added closing quote, e.g.
        // C:\My Dir\ becomes "C:\My Dir\\".
        escaped = QuotedPathWithEscapedBackslashesRegex().Replace(escaped, "\"$1$2$2\"");

        return escaped;
    }
}
