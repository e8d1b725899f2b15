using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SolraZo.Core.Connections;

/// <summary>
/// Writes JSON the way the connection files are laid out on every platform: two-space indents,
/// " : " between a key and its value, "\n" line ends, keys in their order and no newline at the end.
/// </summary>
public static class AppleJson
{
    static readonly JsonSerializerOptions s_strings = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static string Write(JsonNode? node)
    {
        var text = new StringBuilder();
        Write(text, node, 0);
        return text.ToString();
    }

    static void Write(StringBuilder text, JsonNode? node, int depth)
    {
        var indent = new string(' ', 2 * (depth + 1));
        switch (node)
        {
            case JsonObject o when o.Count > 0:
                text.Append("{\n");
                var first = true;
                foreach (var (key, value) in o)
                {
                    if (!first) text.Append(",\n");
                    first = false;
                    text.Append(indent).Append(JsonSerializer.Serialize(key, s_strings)).Append(" : ");
                    Write(text, value, depth + 1);
                }
                text.Append('\n').Append(' ', 2 * depth).Append('}');
                break;
            case JsonArray a when a.Count > 0:
                text.Append("[\n");
                for (var i = 0; i < a.Count; i++)
                {
                    if (i > 0) text.Append(",\n");
                    text.Append(indent);
                    Write(text, a[i], depth + 1);
                }
                text.Append('\n').Append(' ', 2 * depth).Append(']');
                break;
            case null:
                text.Append("null");
                break;
            default:
                text.Append(node.ToJsonString(s_strings));
                break;
        }
    }
}
