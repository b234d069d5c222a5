using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Settings.Work;

/// <summary>
/// A user's own work time; its values other than the user are kept as they are stored.
/// </summary>
public class CustomWorkTime
{
    public int UserId { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}
