using System.Text.Json.Serialization;
using Drametia.Models;

namespace Drametia.Services.Implementation;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true, WriteIndented = true)]
[JsonSerializable(typeof(List<DownloadHistoryEntry>))]
public partial class HistoryJsonContext : JsonSerializerContext;
