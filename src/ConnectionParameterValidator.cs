/*
 * Checks and normalizes values taken from a link's query string. ParseQuery turns the raw query
 * into a case-insensitive read-only dictionary, and the Get and Normalize helpers read entries
 * from it. Each helper returns a trimmed value, returns a default, or throws
 * RequestValidationException with a message naming the key. A host is accepted as an IP literal,
 * with or without brackets for IPv6, or as dot-separated DNS labels.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace MitaTia;

internal static class ConnectionParameterValidator
{
    public const int DefaultPort = 3389;
    public const int MaxUriLength = 2048;
    public const int MaxHostLength = 255;
    public const int MaxUsernameLength = 256;
    public const int MaxPasswordLength = 512;
    public const int MaxLabelLength = 80;
    public const int MaxTokenLength = 1024;

    /// <summary>
    /// These characters would move part of the host into a path, query or fragment.
    /// </summary>
    private static readonly char[] InvalidHostCharacters = new[] { '/', '\\', '?', '#' };
    /// <summary>
    /// Matches one label of 1 to 63 letters, digits or hyphens, with no hyphen at either end: one
    /// end character plus up to 61 middle characters plus one end character.
    /// </summary>
    private static readonly Regex DnsLabelPattern = new(
        "^[A-Za-z0-9](?:[A-Za-z0-9-]{0,61}[A-Za-z0-9])?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static int ParsePort(IReadOnlyDictionary<string, string> query)
    {
        // A missing or blank port falls back to 3389.
        if (!query.TryGetValue("port", out var rawPort) || string.IsNullOrWhiteSpace(rawPort))
        {
            return DefaultPort;
        }

        // NumberStyles.None rejects signs, spaces and separators such as "+80" or "1,000". Values
        // too large for an int also fail here and get the same range message.
        if (!int.TryParse(rawPort, NumberStyles.None, CultureInfo.InvariantCulture, out var port))
        {
            throw new RequestValidationException("The port must be between 1 and 65535.");
        }

        return ValidatePort(port);
    }

    public static int ValidatePort(int port)
    {
        if (port is < 1 or > 65535)
        {
            throw new RequestValidationException("The port must be between 1 and 65535.");
        }

        return port;
    }

    public static string ValidateHost(string? rawHost, string missingMessage)
    {
        // A null host becomes empty, so a null host and a blank one both get the caller's
        // missingMessage.
        var host = rawHost?.Trim() ?? string.Empty;
        if (host.Length == 0)
        {
            throw new RequestValidationException(missingMessage);
        }

        if (host.Length > MaxHostLength)
        {
            throw new RequestValidationException("The host is too long.");
        }

        if (ContainsControlOrWhitespace(host) || host.IndexOfAny(InvalidHostCharacters) >= 0)
        {
            throw new RequestValidationException("The host is invalid.");
        }

        // "[::1]" is parsed without its brackets but returned with them, because the trimmed
        // original is what gets returned.
        var parsedHost = TrimIpv6Brackets(host);
        if (IPAddress.TryParse(parsedHost, out _))
        {
            return host;
        }

        // Empty labels are dropped before checking, so "example.com." and "a..b" pass.
        if (!IsValidDnsHost(parsedHost))
        {
            throw new RequestValidationException("The host is invalid.");
        }

        return host;
    }

    public static string? GetOptionalString(
        IReadOnlyDictionary<string, string> query,
        string key,
        int maxLength)
    {
        // A key that is present but blank yields null, the same as an absent key.
        return query.TryGetValue(key, out var rawValue)
            ? NormalizeOptionalString(rawValue, key, maxLength)
            : null;
    }

    public static string? NormalizeOptionalString(string? rawValue, string key, int maxLength)
    {
        if (rawValue is null)
        {
            return null;
        }

        // Trimming comes before the length check, so surrounding whitespace does not count toward
        // maxLength.
        var trimmed = rawValue.Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        if (trimmed.Length > maxLength)
        {
            throw new RequestValidationException($"The {key} value is too long.");
        }

        if (ContainsControlCharacters(trimmed))
        {
            throw new RequestValidationException($"The {key} value is invalid.");
        }

        return trimmed;
    }

    public static string GetRequiredString(
        IReadOnlyDictionary<string, string> query,
        string key,
        int maxLength)
    {
        if (!query.TryGetValue(key, out var rawValue))
        {
            throw new RequestValidationException($"The {key} query parameter is required.");
        }

        return NormalizeRequiredString(rawValue, key, maxLength);
    }

    public static string NormalizeRequiredString(string? rawValue, string key, int maxLength)
    {
        var value = NormalizeOptionalString(rawValue, key, maxLength);
        // A blank value gets the "is required" message, while GetRequiredString reports a missing
        // key with its own message.
        return value ?? throw new RequestValidationException($"The {key} value is required.");
    }

    public static Uri GetRequiredHttpsUri(IReadOnlyDictionary<string, string> query, string key)
    {
        if (!query.TryGetValue(key, out var rawValue))
        {
            throw new RequestValidationException($"The {key} query parameter is required.");
        }

        // The value is capped at 2048 characters and must parse as absolute with the https scheme.
        if (!Uri.TryCreate(
                NormalizeRequiredString(rawValue, key, MaxUriLength),
                UriKind.Absolute,
                out var uri)
            || !uri.IsAbsoluteUri
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new RequestValidationException($"The {key} value must be an absolute HTTPS URL.");
        }

        // Rejects URLs that carry user info such as user@ or a #fragment.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new RequestValidationException($"The {key} value must be an absolute HTTPS URL.");
        }

        return uri;
    }

    public static bool GetOptionalBoolean(IReadOnlyDictionary<string, string> query, string key)
    {
        if (!query.TryGetValue(key, out var rawValue) || string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        // Only the exact strings "0" and "1" are accepted, so "true" or " 1" throws.
        return rawValue switch
        {
            "0" => false,
            "1" => true,
            _ => throw new RequestValidationException($"The {key} value must be 0 or 1.")
        };
    }

    public static IReadOnlyDictionary<string, string> ParseQuery(string? query)
    {
        // Keys compare case-insensitively, so "Port" and "port" are the same key and together
        // count as a duplicate.
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
        {
            return new ReadOnlyDictionary<string, string>(values);
        }

        // Removes all leading '?' characters, and empty segments from "&&" are skipped.
        var pairs = query.TrimStart('?')
            .Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var pair in pairs)
        {
            var separatorIndex = pair.IndexOf('=');
            // Splits at the first '=' only: "a=b=c" gives key "a" with value "b=c", and "a" alone
            // gives an empty value.
            var rawKey = separatorIndex < 0 ? pair : pair.Substring(0, separatorIndex);
            var rawValue = separatorIndex < 0 ? string.Empty : pair.Substring(separatorIndex + 1);

            // Keys are decoded before the duplicate check, so "p%6Frt" collides with "port".
            var key = DecodeQueryComponent(rawKey);
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new RequestValidationException("The URL contains an empty query parameter name.");
            }

            if (values.ContainsKey(key))
            {
                throw new RequestValidationException($"Duplicate query parameter '{key}' is not supported.");
            }

            values.Add(key, DecodeQueryComponent(rawValue));
        }

        return new ReadOnlyDictionary<string, string>(values);
    }

    private static string DecodeQueryComponent(string value)
    {
        // '+' becomes a space before unescaping, so an encoded "%2B" still decodes to a literal
        // '+'.
        return Uri.UnescapeDataString(value.Replace('+', ' '));
    }

    private static bool ContainsControlOrWhitespace(string value)
    {
        return value.Any(ch => char.IsControl(ch) || char.IsWhiteSpace(ch));
    }

    private static bool ContainsControlCharacters(string value)
    {
        return value.Any(char.IsControl);
    }

    private static string TrimIpv6Brackets(string value)
    {
        // Brackets are removed only when both are present.
        return value.Length >= 2 && value[0] == '[' && value[value.Length - 1] == ']'
            ? value.Substring(1, value.Length - 2)
            : value;
    }

    private static bool IsValidDnsHost(string host)
    {
        if (host.Length == 0 || host.Length > MaxHostLength)
        {
            return false;
        }

        var labels = host.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
        if (labels.Length == 0)
        {
            return false;
        }

        return labels.All(label =>
        {
            return label.Length is > 0 and <= 63 && DnsLabelPattern.IsMatch(label);
        });
    }
}
