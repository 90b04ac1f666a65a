// Stand-in for the BrataNor server: answers the two calls the print agent makes to it,
// GET /api/print-agent/pairing and GET /api/print-agent/label-types, and nothing else.
// A pairing is a line of tokens.txt beside this file; label-types.json beside it is the
// catalogue. Start: dotnet run --project stubs/BrataNorServer --urls http://127.0.0.1:5080
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var folder = app.Environment.ContentRootPath;

// The tokens file is read on each request, so deleting a line revokes that pairing at once.
bool Paired(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return false;
    var token = header[7..].Trim();
    return token.Length > 0
        && File.ReadLines(Path.Combine(folder, "tokens.txt")).Any(line => line.Trim() == token);
}

app.MapGet("/api/print-agent/pairing", (HttpRequest request) =>
    Paired(request) ? Results.Ok(new { paired = true }) : Results.Unauthorized());

app.MapGet("/api/print-agent/label-types", (HttpRequest request) =>
    Paired(request)
        ? Results.Json(new { labelTypes = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "label-types.json"))) })
        : Results.Unauthorized());

app.Run();
