using System.Text.Json.Serialization;

namespace Drametia.Protocol;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(ControlMessage))]
public partial class ControlMessagesJsonContext : JsonSerializerContext;
