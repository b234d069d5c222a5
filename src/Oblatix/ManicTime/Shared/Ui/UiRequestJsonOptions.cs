using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Oblatix.ManicTime.Shared.Ui;

/// <summary>
/// JSON options of UI request output: camel-cased property names.
/// </summary>
public static class UiRequestJsonOptions
{
    /// <summary>
    /// Shared instances: System.Text.Json makes options read-only once used, and changing them then
    /// throws.
    /// </summary>
    public static readonly JsonSerializerOptions Default = Create(true);

    public static readonly JsonSerializerOptions DefaultNotIndented = Create(false);

    private static JsonSerializerOptions Create(bool indented) =>
        new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = indented, TypeInfoResolver = new DefaultJsonTypeInfoResolver() };
}
