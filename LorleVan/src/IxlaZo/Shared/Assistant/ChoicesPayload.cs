using Newtonsoft.Json;

namespace IxlaZo.Shared.Assistant;

/// <summary>
/// Only label is always written; the other keys are dropped from the JSON when null.
/// </summary>
public sealed class ChoiceOption
{
    [JsonProperty("label")]
    public string Label { get; set; }

    /// <summary>
    /// Null omits the key entirely, so the backend sees no sublabel rather than an empty one.
    /// </summary>
    [JsonProperty("sublabel", NullValueHandling = NullValueHandling.Ignore)]
    public string Sublabel { get; set; }

    /// <summary>
    /// Optional value for the option; omitted from the JSON when not set.
    /// </summary>
    [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
    public string Value { get; set; }

    /// <summary>
    /// Optional clash set id that scopes the option; omitted from the JSON when not set.
    /// </summary>
    [JsonProperty("scopeClashSetId", NullValueHandling = NullValueHandling.Ignore)]
    public string ScopeClashSetId { get; set; }
}

/// <summary>
/// Question plus the options offered to the user for picking.
/// </summary>
public sealed class ChoicesPayload
{
    [JsonProperty("prompt")]
    public string Prompt { get; set; }

    [JsonProperty("options")]
    public List<ChoiceOption> Options { get; set; }
}
