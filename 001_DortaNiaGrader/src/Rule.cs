using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DortaNia.Grader;

/// <summary>
/// Một rule chấm phẳng: "type" và mọi thuộc tính còn lại là tham số, giữ nguyên dạng JSON trong Args.
/// </summary>
[JsonConverter(typeof(RuleJsonConverter))]
public sealed class Rule
{
    public string Type { get; set; } = "";
    public Dictionary<string, JsonElement> Args { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // Each reader takes the argument whatever its JSON kind, since packages write "expect": 10
    // and "expect": "10" alike; a missing or null argument reads as null.
    public string? Str(string name) => Get(name) is { } v ? Text(v) : null;

    public int? Int(string name) => Get(name) is { } v && (v.ValueKind == JsonValueKind.Number ? v.TryGetDouble(out var d) : double.TryParse(Text(v), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
        ? (int)d : null;

    public double? Num(string name) => Get(name) is { } v && (v.ValueKind == JsonValueKind.Number ? v.TryGetDouble(out var d) : double.TryParse(Text(v), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
        ? d : null;

    public bool? Bool(string name) => Get(name) switch
    {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        { } v when bool.TryParse(Text(v), out var b) => b,
        _ => null,
    };

    /// <summary>Một mảng, hoặc một chuỗi đơn thành danh sách một phần tử; thiếu thì danh sách rỗng.</summary>
    public List<string> StrList(string name) => Get(name) switch
    {
        { ValueKind: JsonValueKind.Array } a => a.EnumerateArray().Select(Text).Where(s => s != null).Select(s => s!).ToList(),
        { } v => [Text(v)!],
        null => [],
    };

    private JsonElement? Get(string name)
        => Args.TryGetValue(name, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? v : null;

    private static string? Text(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => v.GetRawText(),
    };
}

/// <summary>Đọc/ghi rule dạng phẳng: {"type": "...", "sheet": "...", ...}.</summary>
public sealed class RuleJsonConverter : JsonConverter<Rule>
{
    public override Rule Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var doc = JsonDocument.ParseValue(ref reader);
        var rule = new Rule();
        foreach (var p in doc.RootElement.EnumerateObject())
        {
            if (p.NameEquals("type")) rule.Type = p.Value.GetString() ?? "";
            else rule.Args[p.Name] = p.Value.Clone();
        }
        return rule;
    }

    public override void Write(Utf8JsonWriter writer, Rule value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("type", value.Type);
        foreach (var a in value.Args)
        {
            writer.WritePropertyName(a.Key);
            a.Value.WriteTo(writer);
        }
        writer.WriteEndObject();
    }
}
