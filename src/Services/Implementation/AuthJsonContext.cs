using System.Text.Json.Serialization;

namespace Drametia.Services.Implementation;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(LoginRequest))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(LoginResponse))]
[JsonSerializable(typeof(AuthTokenData))]
public partial class AuthJsonContext : JsonSerializerContext;
