using System.Text.Json;
using System.Text.Json.Nodes;
using SolraZo.Core.Connections;

namespace SolraZo.Core.Reviews;

/// <summary>installation.json: this installation's number and whether its review went through.</summary>
public sealed class InstallationStore(string path)
{
    readonly Lock _gate = new();

    public bool ReviewSent
    {
        get
        {
            lock (_gate) return Read()["reviewSent"] is JsonValue sent && sent.TryGetValue<bool>(out var value) && value;
        }
    }

    /// <summary>The number made on first use and kept from then on. Throws IOException when a new
    /// number can't be written.</summary>
    public Guid InstallationNumber()
    {
        lock (_gate)
        {
            var all = Read();
            if (all["installation"] is JsonValue stored && Guid.TryParse(stored.ToString(), out var number)) return number;
            number = Guid.NewGuid();
            all["installation"] = number.ToString("D");
            Write(all);
            return number;
        }
    }

    /// <summary>Throws IOException or UnauthorizedAccessException when the file can't be written.</summary>
    public void MarkReviewSent()
    {
        lock (_gate)
        {
            var all = Read();
            all["reviewSent"] = true;
            Write(all);
        }
    }

    // A missing or broken file reads as empty, and the next write replaces it.
    JsonObject Read()
    {
        try
        {
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllBytes(path)) is JsonObject all) return all;
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException) { }
        return [];
    }

    void Write(JsonObject all)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        AtomicFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(all, new JsonSerializerOptions { WriteIndented = true }));
    }
}
