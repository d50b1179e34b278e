using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MitaTia;

/// <summary>
/// Asks the hub named in a token link for the session the token stands for, and checks every value
/// of the answer as strictly as a direct link's.
/// </summary>
public sealed class TokenResolver
{
    private readonly HttpClient _httpClient;

    public TokenResolver(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    public async Task<LaunchRequest> ResolveAsync(TokenConnectRequest request, CancellationToken cancellationToken = default)
    {
        var body = JsonSerializer.Serialize(new { token = request.Token });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(request.ResolveUri, content, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"The hub refused the token ({(int)response.StatusCode} {response.ReasonPhrase}).");
        }

        using var document = ParseAnswer(await response.Content.ReadAsStringAsync());
        var answer = document.RootElement;

        var host = ConnectionParameterValidator.ValidateHost(
            GetString(answer, "host"),
            "The hub answer has no host.");
        var port = GetPort(answer);
        var username = ConnectionParameterValidator.NormalizeOptionalString(
            GetString(answer, "username"), "username", ConnectionParameterValidator.MaxUsernameLength);
        var password = ConnectionParameterValidator.NormalizeOptionalString(
            GetString(answer, "password"), "password", ConnectionParameterValidator.MaxPasswordLength);
        var label = ConnectionParameterValidator.NormalizeOptionalString(
            GetString(answer, "label"), "label", ConnectionParameterValidator.MaxLabelLength);

        return new LaunchRequest(host, port, username, password, label, request.Fullscreen, request.Multimon);
    }

    private static JsonDocument ParseAnswer(string json)
    {
        try
        {
            var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                return document;
            }

            document.Dispose();
        }
        catch (JsonException)
        {
        }

        throw new InvalidOperationException("The hub answer is not a session.");
    }

    /// <summary>
    /// An absent or null port means the default 3389; a port that is not a whole number is refused.
    /// </summary>
    private static int GetPort(JsonElement answer)
    {
        if (!answer.TryGetProperty("port", out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return ConnectionParameterValidator.DefaultPort;
        }

        return value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var port)
            ? ConnectionParameterValidator.ValidatePort(port)
            : throw new RequestValidationException("The port must be between 1 and 65535.");
    }

    /// <summary>
    /// An absent or null value is null; any other value that is not a string is refused.
    /// </summary>
    private static string? GetString(JsonElement answer, string key)
    {
        if (!answer.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : throw new RequestValidationException($"The {key} value is invalid.");
    }
}
