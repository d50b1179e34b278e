/*
 * Turns a zalnobex-rdp URL into a connect request and rejects bad input with
 * RequestValidationException. Checks run in order: not blank, length, absolute URI, scheme, then
 * the connect command. The query is then parsed by ConnectionParameterValidator and screened for
 * password-like keys. A token parameter yields a TokenConnectRequest together with the hub value
 * read by GetRequiredHttpsUri. Otherwise host, port, username and label build a
 * DirectConnectRequest.
 */
using System;
using System.Collections.Generic;

namespace MitaTia;

public sealed class ProtocolRequestParser
{
    private const string Scheme = "zalnobex-rdp";
    private const string Command = "connect";
    /// <summary>
    /// The set ignores case, so keys such as PASSWORD or Pass are rejected as well.
    /// </summary>
    private static readonly HashSet<string> ForbiddenParameters = new(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "pass",
        "secret"
    };

    public ConnectRequest Parse(string rawUri)
    {
        if (string.IsNullOrWhiteSpace(rawUri))
        {
            throw new RequestValidationException("The URL is empty.");
        }

        // The length limit applies to the trimmed text, so surrounding whitespace does not count
        // against it.
        var trimmedUri = rawUri.Trim();
        if (trimmedUri.Length > ConnectionParameterValidator.MaxUriLength)
        {
            throw new RequestValidationException("The URL is too long.");
        }

        if (!Uri.TryCreate(trimmedUri, UriKind.Absolute, out var uri))
        {
            throw new RequestValidationException("The URL is malformed.");
        }

        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            throw new RequestValidationException("The URL must use the zalnobex-rdp scheme.");
        }

        if (!string.Equals(GetCommand(uri), Command, StringComparison.OrdinalIgnoreCase))
        {
            throw new RequestValidationException("Only the connect command is supported.");
        }

        var query = ConnectionParameterValidator.ParseQuery(uri.Query);
        // This check runs before any value is read, so a URL carrying a password key is refused
        // even when everything else is valid.
        RejectForbiddenParameters(query.Keys);

        var fullscreen = GetOptionalBoolean(query, "fullscreen");
        var multimon = GetOptionalBoolean(query, "multimon");

        var hasHost = query.ContainsKey("host");
        var hasToken = query.ContainsKey("token");
        // Host and token exclude each other. With neither present, the host branch below reports
        // the missing host.
        if (hasHost && hasToken)
        {
            throw new RequestValidationException("Specify either host-based parameters or token-based parameters, not both.");
        }

        // The fullscreen and multimon flags are read before this branch, so both request kinds
        // receive them.
        if (hasToken)
        {
            var token = ConnectionParameterValidator.GetRequiredString(
                query, "token", ConnectionParameterValidator.MaxTokenLength);
            var hubUri = ConnectionParameterValidator.GetRequiredHttpsUri(query, "hub");
            return new TokenConnectRequest(token, hubUri, fullscreen, multimon);
        }

        // A missing host passes null to ValidateHost, along with the message to report for it.
        var host = ConnectionParameterValidator.ValidateHost(
            query.TryGetValue("host", out var rawHost) ? rawHost : null,
            "The host query parameter is required.");
        var port = ConnectionParameterValidator.ParsePort(query);
        var username = ConnectionParameterValidator.GetOptionalString(
            query, "username", ConnectionParameterValidator.MaxUsernameLength);
        var label = ConnectionParameterValidator.GetOptionalString(
            query, "label", ConnectionParameterValidator.MaxLabelLength);

        return new DirectConnectRequest(host, port, username, label, fullscreen, multimon);
    }

    private static string GetCommand(Uri uri)
    {
        if (!string.IsNullOrWhiteSpace(uri.Host))
        {
            return uri.Host;
        }

        return uri.AbsolutePath.Trim('/');
    }

    private static void RejectForbiddenParameters(IEnumerable<string> keys)
    {
        foreach (var key in keys)
        {
            if (ForbiddenParameters.Contains(key))
            {
                throw new RequestValidationException($"Query parameter '{key}' is not supported.");
            }
        }
    }

    private static bool GetOptionalBoolean(IReadOnlyDictionary<string, string> query, string key)
    {
        return ConnectionParameterValidator.GetOptionalBoolean(query, key);
    }
}
