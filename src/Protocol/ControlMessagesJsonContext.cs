namespace Drametia.Protocol
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::Drametia.Protocol.ControlMessage))]
    public partial class ControlMessagesJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
