using System;
using System.Net;
using System.Net.Sockets;

namespace MitaTia;

/// <summary>
/// Shared display options for both ways of opening a session.
/// </summary>
public abstract record ConnectRequest(bool Fullscreen, bool Multimon);

public sealed record DirectConnectRequest(
    string Host,
    int Port,
    string? Username,
    string? Label,
    bool Fullscreen,
    bool Multimon) : ConnectRequest(Fullscreen, Multimon)
{
    public string GetFullAddress()
    {
        return FormatFullAddress(Host, Port);
    }

    /// <summary>
    /// An IPv6 address must be bracketed before the port is added, e.g. ::1 with 3389 gives
    /// "[::1]:3389"; other hosts keep their text, as in "server:3390".
    /// </summary>
    internal static string FormatFullAddress(string host, int port)
    {
        var trimmedHost = TrimIpv6Brackets(host);
        // The address is rewritten in its parsed form, so an IPv6 host may differ in spelling from
        // the input.
        return IPAddress.TryParse(trimmedHost, out var ipAddress) && ipAddress.AddressFamily == AddressFamily.InterNetworkV6
            ? $"[{ipAddress}]:{port}"
            : $"{host}:{port}";
    }

    private static string TrimIpv6Brackets(string value)
    {
        return value.Length >= 2 && value[0] == '[' && value[value.Length - 1] == ']'
            ? value.Substring(1, value.Length - 2)
            : value;
    }
}

/// <summary>
/// Holds a token and the https endpoint used to look up the session it stands for.
/// </summary>
public sealed record TokenConnectRequest(
    string Token,
    Uri ResolveUri,
    bool Fullscreen,
    bool Multimon) : ConnectRequest(Fullscreen, Multimon);

/// <summary>
/// One session ready to launch, from a direct link or from the hub's answer to a token.
/// </summary>
public sealed record LaunchRequest(
    string Host,
    int Port,
    string? Username,
    string? Password,
    string? Label,
    bool Fullscreen,
    bool Multimon)
{
    /// <summary>
    /// Only a username together with a password can be stored with cmdkey.
    /// </summary>
    public bool SeedsCredentials => Username is not null && Password is not null;

    public string GetFullAddress()
    {
        return DirectConnectRequest.FormatFullAddress(Host, Port);
    }
}
