namespace SolraZo.Core.Rdp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using SolraZo.Core.Connections;

/// <summary>The fingerprints of the servers this machine has agreed to trust.
///
/// A stored fingerprint beats one from a certificate authority: the next session does not
/// need its CA chain checked, only that the certificate is the one already agreed to.</summary>
public sealed class RdpCertificateStore
{
    /// <summary>
    /// Static, so every store in this process shares one lock and two instances on the same file
    /// cannot interleave read, change and write. It does nothing across processes.
    /// </summary>
    private static readonly object Gate = new();
    private readonly string _path;

    /// <summary>path Where the store lives.</summary>
    public RdpCertificateStore(string path)
    {
        _path = path;
    }

    /// <summary>key For a host and port.</summary>
    public static string Key(string host, int port)
    {
        // Trimmed and lower-cased so differently typed forms of one host share an entry. The port
        // is part of the key, so one host on two ports is trusted separately.
        return RdpAddress.Format(host.Trim().ToLowerInvariant(), port);
    }

    /// <summary>Whether this certificate is already known.</summary>
    public RdpCertificateState Check(string host, int port, string fingerprint)
    {
        lock (Gate)
        {
            // A missing or non-object entry is Unknown. An entry without a readable fingerprint
            // gives "", which Same never matches, so it reads as Changed.
            if (Read()[Key(host, port)] is not JsonObject entry)
            {
                return RdpCertificateState.Unknown;
            }
            var known = entry["fingerprint"] is JsonValue value && value.TryGetValue(out string? text) ? text : "";
            return Same(known, fingerprint) ? RdpCertificateState.Trusted : RdpCertificateState.Changed;
        }
    }

    /// <summary>trust A certificate's fingerprint, with the name it answered to.</summary>
    public void Trust(string host, int port, string fingerprint, string name = "")
    {
        lock (Gate)
        {
            var all = Read();
            // Replaces any earlier entry for this key, name included.
            all[Key(host, port)] = new JsonObject
            {
                ["fingerprint"] = fingerprint.Trim(),
                ["name"] = name,
            };
            Write(all);
        }
    }

    /// <summary>forget A server that is no longer trusted.</summary>
    public void Forget(string host, int port)
    {
        lock (Gate)
        {
            var all = Read();
            // The file is rewritten only when an entry was actually removed.
            if (all.Remove(Key(host, port)))
            {
                Write(all);
            }
        }
    }

    /// <summary>servers The trusted servers, sorted.</summary>
    public IReadOnlyList<string> Servers()
    {
        lock (Gate)
        {
            return Read().Select(static pair => pair.Key).Order(StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>Whether a certificate's name covers a host.
    ///
    /// Wildcards are checked even though a trustworthy fingerprint outweighs a name
    /// mismatch, so the result can be shown honestly rather than hidden.</summary>
    public static bool NameMatches(string certificateName, string host)
    {
        // A trailing dot is dropped so an absolute name such as "host.example." equals
        // "host.example".
        var name = certificateName.Trim().TrimEnd('.');
        var who = host.Trim().TrimEnd('.');

        if (string.Equals(name, who, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        if (!name.StartsWith("*.", StringComparison.Ordinal))
        {
            return false;
        }
        var dot = who.IndexOf('.');
        // A wildcard covers exactly one label: "*.example.com" matches "a.example.com" but neither
        // "example.com" nor "a.b.example.com". dot > 0 rejects a host that starts with a dot.
        return dot > 0 && string.Equals(who[dot..], name[1..], StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether two fingerprints are the same certificate.
    ///
    /// Only the digits are compared, so a fingerprint read off the glass matches one that
    /// was typed with spaces or colons between the pairs.</summary>
    internal static bool Same(string a, string b)
    {
        static string Digits(string text)
        {
            return new string(text.Where(char.IsAsciiHexDigit).Select(char.ToLowerInvariant).ToArray());
        }

        var left = Digits(a);
        var right = Digits(b);
        // "AB:cd" and "ab cd" both reduce to "abcd". An empty result never matches, so two blank
        // fingerprints are not the same certificate.
        return left.Length > 0 && left == right;
    }

    private JsonObject Read()
    {
        try
        {
            // A missing file, unparsable JSON or a top-level value that is not an object all read
            // as an empty store, and the next Trust writes over it.
            if (File.Exists(_path) && JsonNode.Parse(File.ReadAllBytes(_path)) is JsonObject obj)
            {
                return obj;
            }
        }
        catch (JsonException)
        {
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return [];
    }

    private void Write(JsonObject all)
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Entries are sorted for stable output. Values are deep-cloned because a JsonNode can
            // belong to only one parent.
            var ordered = new JsonObject(all.OrderBy(static p => p.Key, StringComparer.Ordinal).Select(static p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
            // Write failures are swallowed, so Trust and Forget return normally even when nothing
            // was saved.
            AtomicFile.Write(_path, JsonSerializer.SerializeToUtf8Bytes(ordered, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
