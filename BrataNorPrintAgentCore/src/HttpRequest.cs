using System.Text;
using System.Text.Json;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// One HTTP/1.1 request as the local server reads it: request line, headers and a
/// Content-Length body. Chunked bodies are not accepted.
/// </summary>
public sealed class HttpRequest
{
    public enum ParseStatus { NeedMore, Done, Invalid }

    public readonly record struct ParseResult(ParseStatus Status, HttpRequest? Request = null, string? Error = null);

    readonly Dictionary<string, string> _headers;
    readonly byte[] _body;

    HttpRequest(string method, string path, Dictionary<string, string> headers, byte[] body)
    {
        Method = method;
        Path = path;
        _headers = headers;
        _body = body;
    }

    public string Method { get; }

    /// <summary>The request target without its query string.</summary>
    public string Path { get; }

    /// <summary>A header's value by its lower-case name; null when absent.</summary>
    public string? Header(string name) => _headers.GetValueOrDefault(name);

    /// <summary>The token of an "Authorization: Bearer …" header; null for any other scheme.</summary>
    public string? BearerToken() =>
        Header("authorization") is { } value && value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? value[7..].Trim()
            : null;

    /// <summary>The body read as JSON; null when there is none or it doesn't fit T.</summary>
    public T? BodyJson<T>() where T : class
    {
        if (_body.Length == 0) return null;
        try { return JsonSerializer.Deserialize<T>(_body, AgentJson.Options); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Reads what has arrived so far: NeedMore until the headers and the whole body are in.
    /// </summary>
    public static ParseResult TryParse(ReadOnlySpan<byte> data)
    {
        var headerEnd = data.IndexOf("\r\n\r\n"u8);
        if (headerEnd < 0) return new(ParseStatus.NeedMore);

        var lines = Encoding.Latin1.GetString(data[..headerEnd]).Split("\r\n");
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || requestLine[0].Length == 0 || !requestLine[1].StartsWith('/')
            || !requestLine[2].StartsWith("HTTP/1.", StringComparison.Ordinal))
            return Invalid("Malformed request line");

        var headers = new Dictionary<string, string>();
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) return Invalid("Malformed header");
            headers[line[..colon].Trim().ToLowerInvariant()] = line[(colon + 1)..].Trim();
        }
        if (headers.ContainsKey("transfer-encoding")) return Invalid("Only Content-Length bodies are supported");

        var length = 0;
        if (headers.TryGetValue("content-length", out var declared) && (!int.TryParse(declared, out length) || length < 0))
            return Invalid("Invalid Content-Length");

        var bodyStart = headerEnd + 4;
        if (data.Length - bodyStart < length) return new(ParseStatus.NeedMore);

        var path = requestLine[1].Split('?', 2)[0];
        return new(ParseStatus.Done, new HttpRequest(requestLine[0], path, headers, data.Slice(bodyStart, length).ToArray()));
    }

    static ParseResult Invalid(string error) => new(ParseStatus.Invalid, null, error);
}
