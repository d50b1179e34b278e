/*
 * Produces the text of an .rdp file, plus a file name for it, from a LaunchRequest. BuildContent
 * lists fixed settings together with ones driven by the request. CreateTempFileName combines a
 * sanitised label or host with a random GUID.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MitaTia;

public sealed class RdpFileBuilder
{
    public string BuildContent(LaunchRequest request)
    {
        var lines = new List<string>
        {
            $"full address:s:{request.GetFullAddress()}",
            $"screen mode id:i:{(request.Fullscreen ? 2 : 1)}",
            $"prompt for credentials on client:i:{(request.SeedsCredentials ? 0 : 1)}",
            "authentication level:i:2",
            "enablecredsspsupport:i:1",
            "redirectclipboard:i:1",
            "redirectprinters:i:0",
            "redirectcomports:i:0",
            "redirectsmartcards:i:0",
            "audiocapturemode:i:0",
            "videoplaybackmode:i:1",
            "compression:i:1"
        };

        if (!string.IsNullOrWhiteSpace(request.Username))
        {
            // Inserting at index 1 places the username line directly after full address.
            lines.Insert(1, $"username:s:{request.Username}");
        }

        if (request.Multimon)
        {
            lines.Add("use multimon:i:1");
        }

        // Lines are joined with the platform newline, and a final newline ends the last line.
        return string.Join(Environment.NewLine, lines) + Environment.NewLine;
    }

    public string CreateTempFileName(LaunchRequest request)
    {
        var safeLabel = SanitizeFileNamePart(request.Label ?? request.Host);
        // The N format gives 32 hex digits without hyphens, so names stay unique even when two
        // labels sanitise to the same text.
        return $"{safeLabel}-{Guid.NewGuid():N}.rdp";
    }

    /// <summary>
    /// Letters, digits, - and _ are kept, whitespace and . ( ) [ ] : become -, and every other
    /// character is dropped. For example, "Web (Prod) 01" becomes Web--Prod--01. Leading and
    /// trailing dashes are trimmed, an empty result becomes rdp-session, and the result is cut to
    /// 40 characters.
    /// </summary>
    private static string SanitizeFileNamePart(string value)
    {
        var builder = new StringBuilder(value.Length);
        foreach (var character in value)
        {
            if (char.IsLetterOrDigit(character))
            {
                builder.Append(character);
            }
            else if (character is '-' or '_')
            {
                builder.Append(character);
            }
            else if (char.IsWhiteSpace(character) ||
                     character is '.' or '(' or ')' or '[' or ']' or ':')
            {
                builder.Append('-');
            }
        }

        var safe = builder.ToString().Trim('-');
        if (safe.Length == 0)
        {
            safe = "rdp-session";
        }

        return safe.Length <= 40 ? safe : safe.Substring(0, 40);
    }
}
