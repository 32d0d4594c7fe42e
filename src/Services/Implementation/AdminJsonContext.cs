using Drametia.Services;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Drametia.Services.Implementation;

[JsonSourceGenerationOptions(
    PropertyNameCaseInsensitive = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(AdminUserDto))]
[JsonSerializable(typeof(List<AdminUserDto>))]
[JsonSerializable(typeof(AdminCreateUserDto))]
[JsonSerializable(typeof(AdminUserUpdate))]
[JsonSerializable(typeof(List<AuditEntryDto>))]
[JsonSerializable(typeof(AuditEntryDto))]
[JsonSerializable(typeof(ApiErrorDto))]
public partial class AdminJsonContext : JsonSerializerContext;
