namespace Drametia.Services.Implementation
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
    [JsonSerializable(typeof(global::Drametia.Services.Implementation.LoginRequest))]
    [JsonSerializable(typeof(global::Drametia.Services.Implementation.ChangePasswordRequest))]
    [JsonSerializable(typeof(global::Drametia.Services.Implementation.LoginResponse))]
    [JsonSerializable(typeof(global::Drametia.Services.Implementation.AuthTokenData))]
    public partial class AuthJsonContext : JsonSerializerContext
    {
    }
}
