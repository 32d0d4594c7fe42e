using System.Text.Json.Serialization;
using Drametia.Models;
#nullable disable
namespace Drametia.Services.Implementation;
/// <summary>
/// Source-generated JSON context for <see cref="PersistedTransferState"/> — avoids the
/// trimmer-unsafe reflection-based serializer path.
/// </summary>
[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true)]
[JsonSerializable(typeof(PersistedTransferState))]
public partial class ResumeStateJsonContext : JsonSerializerContext
{
}
