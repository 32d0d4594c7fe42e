using System.Text.Json.Serialization;

namespace Drametia.Protocol;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(LanMessage))]
public partial class LanMessagesJsonContext : JsonSerializerContext;
