/*
 * Shared wire JSON settings: web defaults, numbers only as JSON numbers, required constructor
 * parameters enforced, enums as camelCase strings with integers rejected.
 */
using System.Text.Json;

namespace LifeLog.Windows.Core;

public static class Wire
{
    public static JsonSerializerOptions Json { get; } = Create();
    static JsonSerializerOptions Create() => new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        RespectRequiredConstructorParameters = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
    };
}
