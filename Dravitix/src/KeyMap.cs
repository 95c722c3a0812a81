/*
 * Reads and writes a key map, made of a package name and its screen-point bindings, as camel-case
 * JSON. Parse and ToJson share the same options, so saved property names load back unchanged. Null
 * key slots are left out when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dravitix;

/// <summary>화면 위 한 점(X, Y)에 묶는 키 설정.</summary>
public sealed class KeyBinding
{
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>키 이름은 <see cref="KeyCodes.Evdev"/>가 받는 이름이다.</summary>
    public string Key { get; set; }

    public string Up { get; set; }
    public string Down { get; set; }
    public string Left { get; set; }
    public string Right { get; set; }

    /// <summary>이 이름의 키를 어느 자리에든 쓰는지.</summary>
    public bool Uses(string name)
        => Key == name || Up == name || Down == name || Left == name || Right == name;

    /// <summary>"tap" | "joystick" | "look".</summary>
    public string Type { get; set; } = "tap";

    public double Radius { get; set; } = 0.12;
}

public sealed class KeyMap
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public string Package { get; set; } = "";

    public List<KeyBinding> Bindings { get; set; } = new();

    /// <summary>
    /// A JSON literal null deserializes to null and is turned into a JsonException here, so callers
    /// get either a map or an exception.
    /// </summary>
    public static KeyMap Parse(string json)
        => JsonSerializer.Deserialize<KeyMap>(json, Json) ?? throw new JsonException(L.T("키 설정이 비어 있습니다."));

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// JsonIgnore keeps this computed flag out of the saved JSON. It is true when any binding's
    /// Type is exactly "look".
    /// </summary>
    [JsonIgnore]
    public bool HasLook => Bindings.Any(b => b.Type == "look");
}
