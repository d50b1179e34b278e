/*
 * Joins arguments into a single space-separated command line. Each argument is quoted only when it
 * is empty or contains whitespace or a double quote, using the backslash rules of the Windows
 * argument parser.
 */
using System.Linq;
using System.Text;

namespace MitaTia;

internal static class CommandLineArgumentBuilder
{
    public static string Build(params string[] arguments)
    {
        return string.Join(" ", arguments.Select(Quote));
    }

    private static string Quote(string argument)
    {
        if (argument.Length == 0)
        {
            return "\"\"";
        }

        // Arguments without whitespace or quotes pass through unchanged, backslashes included.
        if (!argument.Any(ch => char.IsWhiteSpace(ch) || ch == '"'))
        {
            return argument;
        }

        var builder = new StringBuilder();
        builder.Append('"');

        var slashCount = 0;
        foreach (var ch in argument)
        {
            if (ch == '\\')
            {
                slashCount++;
                continue;
            }

            if (ch == '"')
            {
                // Backslashes before a quote are doubled and one more is added to escape the
                // quote, so a\"b becomes a\\\"b inside the quotes.
                builder.Append('\\', (slashCount * 2) + 1);
                builder.Append(ch);
                slashCount = 0;
                continue;
            }

            if (slashCount > 0)
            {
                builder.Append('\\', slashCount);
                slashCount = 0;
            }

            builder.Append(ch);
        }

        if (slashCount > 0)
        {
            // Trailing backslashes are doubled so the closing quote stays a delimiter, so C:\a b\
            // becomes "C:\a b\\".
            builder.Append('\\', slashCount * 2);
        }

        builder.Append('"');
        return builder.ToString();
    }
}
