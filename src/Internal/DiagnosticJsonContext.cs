using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixvidor.Diagnostics.Internal;

/// <summary>Supplies source-generated JSON serialization support for diagnostic reports and related models.</summary>
[JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(DiagnosticReport))]
internal partial class DiagnosticJsonContext : JsonSerializerContext
{
}
