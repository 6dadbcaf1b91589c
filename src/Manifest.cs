using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElmeRo;

/// <summary>update.json z serwera; .installed.json w folderze gry to ten sam tekst.</summary>
public sealed class Manifest
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    [JsonRequired] public string Version { get; set; } = "";
    /// Ścieżka instalatora redist w folderze gry.
    public string? Prereqs { get; set; }
    public string? LauncherVersion { get; set; }
    public FileEntry? Launcher { get; set; }
    /// Sha256 bloku -> adres względem manifestu; bez wpisu blok leży w blobs/.
    public Dictionary<string, string>? BlobUrls { get; set; }
    [JsonRequired] public List<FileEntry> Files { get; set; } = [];

    /// JSON, który nie jest manifestem, rzuca JsonException.
    public static Manifest Parse(string json) =>
        JsonSerializer.Deserialize<Manifest>(json, Json) ?? throw new JsonException("Pusty manifest.");

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public long TotalSize() => Files.Sum(f => f.Size);
}

public sealed class FileEntry
{
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    /// Bloki w kolejności pliku; ich rozmiary sumują się do Size.
    public List<ChunkEntry> Chunks { get; set; } = [];
}

public sealed class ChunkEntry
{
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}
