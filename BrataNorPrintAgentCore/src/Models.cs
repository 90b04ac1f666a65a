using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrataNor.PrintAgent.Core;

/// <summary>A label type → local printer mapping exactly as the operator stored it.</summary>
public sealed class PrinterMapping
{
    public required string PrinterName { get; set; }
    public string? PaperSize { get; set; }   // "4x6" or empty
    public string? Orientation { get; set; }  // "Portrait" or "Landscape"
}

/// <summary>One row of the server's label-type catalogue, as cached locally.</summary>
public sealed class LabelTypeRow
{
    public required string Key { get; set; }
    public required string DisplayName { get; set; }
    public string? PaperHint { get; set; }
    public string? Carrier { get; set; }
    public required string Group { get; set; }
}

public sealed class AgentConfig
{
    public const int DefaultPort = 38271;

    public int Version { get; set; } = 1;
    public int ServerPort { get; set; } = DefaultPort;
    public string ServerHost { get; set; } = "127.0.0.1";
    public Dictionary<string, PrinterMapping> Mappings { get; set; } = [];

    /// <summary>The label types BrataNor made available last, kept for offline runs.</summary>
    public List<LabelTypeRow> LabelTypeCache { get; set; } = [];

    /// <summary>When the label-type cache was last refreshed from BrataNor; null until the first successful fetch.</summary>
    public DateTimeOffset? LastLabelTypeFetchAt { get; set; }

    public bool UseZpl { get; set; }

    /// <summary>
    /// Overrides the BrataNor server the agent talks to. The effective value is resolved as:
    ///   env BRATANOR_SERVER_URL &gt; config.ServerUrlOverride &gt; DefaultServerUrl.
    /// </summary>
    public string? ServerUrlOverride { get; set; }

    /// <summary>The effective BrataNor base URL. See <see cref="ServerUrlOverride"/>.</summary>
    public string EffectiveServerUrl()
    {
        // Whitespace-only values count as unset at each level, and the value used is trimmed.
        string? env = Environment.GetEnvironmentVariable("BRATANOR_SERVER_URL");
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim();
        if (!string.IsNullOrWhiteSpace(ServerUrlOverride)) return ServerUrlOverride.Trim();
        return DefaultServerUrl;

    }

    /// <summary>The BrataNor base URL used when nothing overrides it.</summary>
    public const string DefaultServerUrl = "https://labels.example";
}

// ---- Local HTTP API request/response shapes ----

/// <summary>JSON body of a print request to the local HTTP API.</summary>
public sealed class LocalPrintRequest
{
    public required string LabelType { get; set; }
    public required string JobId { get; set; }
    public required string FileType { get; set; }   // "pdf" or "png"
    public int? Copies { get; set; }
    public string? Base64Content { get; set; }      // standard base64, no data URL prefix
    public string? FileUrl { get; set; }
    public PrintMetadata? Metadata { get; set; }
}

public sealed class PrintMetadata
{
    public string? OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public string? ShipmentId { get; set; }
    public string? Carrier { get; set; }
    public string? Service { get; set; }
}

public sealed class LocalPrintResult
{
    public bool Success { get; set; }
    public required string JobId { get; set; }
    public string? Printer { get; set; }
    public string? Error { get; set; }
    public string? Message { get; set; }
}

/// <summary>A row in the local print log.</summary>
public sealed class PrintLogEntry
{
    /// <summary>
    /// These defaults are set on construction; when an entry is read back from JSON, stored values
    /// overwrite them.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public required string JobId { get; set; }
    public required string LabelType { get; set; }
    public string? PrinterName { get; set; }
    public string? OrderNumber { get; set; }
    public string? Carrier { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public sealed class PrinterInfo
{
    public required string Name { get; set; }
    public bool IsDefault { get; set; }
    public string Status { get; set; } = "available";
}

public sealed class StatusResponse
{
    /// <summary>
    /// The value every StatusResponse reports in BrowserConnect unless set otherwise.
    /// </summary>
    public const int BrowserConnectRevision = 1;

    public required string AppName { get; set; }
    public required string Version { get; set; }

    /// <summary>The port the local agent listens on.</summary>
    public int Port { get; set; }

    public required List<PrinterInfo> Printers { get; set; }
    public required List<string> ConfiguredLabelTypes { get; set; }
    /// <summary>This computer's pairing; null while none is known.</summary>
    public PairingInfo? Pairing { get; set; }
    public bool UseZpl { get; set; }

    /// <summary>
    /// Defaults to true, so a response built without setting it reports the agent as running.
    /// </summary>
    public bool Running { get; set; } = true;

    /// <summary>The revision of the browser connection interface this build implements.</summary>
    public int BrowserConnect { get; set; } = BrowserConnectRevision;
}

/// <summary>What a browser needs to know about this computer's pairing.</summary>
public sealed class PairingInfo
{
    /// <summary>Which key this copy holds. Not a secret.</summary>
    public required string KeyId { get; set; }

    /// <summary>True once the key is known to be rejected by BrataNor.</summary>
    public bool? Rejected { get; set; }
}

public static class AgentJson
{
    /// <summary>
    /// Reads and writes camelCase, drops null properties when writing, and matches names
    /// case-sensitively when reading, so "LabelTypes" would not bind to LabelTypes.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>Indented variant for human-readable files.</summary>
    public static readonly JsonSerializerOptions Pretty = new(Options) { WriteIndented = true };
}

public sealed class PrintException : Exception
{
    public PrintException(string message) : base(message) { }
}
