using System.Text;
using System.Text.Json;

namespace BrataNor.PrintAgent.Core;

public static class HttpLimits
{
    /// <summary>How long one connection may take to send its request and receive the answer.</summary>
    public static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(30);
}

/// <summary>
/// One HTTP/1.1 response; the connection closes after it. CORS headers are added only for an
/// allowed origin.
/// </summary>
public sealed class HttpResponse
{
    readonly int _status;
    readonly byte[] _body;
    readonly List<(string Name, string Value)> _headers = [];

    internal HttpResponse(int status, byte[] body, Cors cors, string? origin)
    {
        _status = status;
        _body = body;
        if (origin is not null && cors.IsAllowed(origin))
        {
            _headers.Add(("Access-Control-Allow-Origin", origin));
            _headers.Add(("Vary", "Origin"));
        }
    }

    internal HttpResponse With(string name, string value)
    {
        _headers.Add((name, value));
        return this;
    }

    /// <summary>A JSON body of the form {"error": message}.</summary>
    public static HttpResponse Error(int status, string message, Cors cors, string? origin = null) =>
        Json(new { error = message }, cors, origin, status);

    public static HttpResponse Json<T>(T body, Cors cors, string? origin, int status = 200) =>
        new HttpResponse(status, JsonSerializer.SerializeToUtf8Bytes(body, AgentJson.Options), cors, origin)
            .With("Content-Type", "application/json; charset=utf-8");

    public byte[] Serialize()
    {
        var head = new StringBuilder($"HTTP/1.1 {_status} {Reason(_status)}\r\n");
        foreach (var (name, value) in _headers) head.Append($"{name}: {value}\r\n");
        // A 204 carries no body, and so no length.
        if (_status != 204) head.Append($"Content-Length: {_body.Length}\r\n");
        head.Append("Connection: close\r\n\r\n");
        return [.. Encoding.Latin1.GetBytes(head.ToString()), .. _body];
    }

    static string Reason(int status) => status switch
    {
        200 => "OK",
        204 => "No Content",
        400 => "Bad Request",
        401 => "Unauthorized",
        403 => "Forbidden",
        404 => "Not Found",
        409 => "Conflict",
        413 => "Content Too Large",
        500 => "Internal Server Error",
        _ => "Status",
    };
}
