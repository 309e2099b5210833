namespace RTSPTools.Onvif;

/// <summary>
/// One NotificationMessage out of a camera's own words.
/// </summary>
/// <param name="Topic">The event the camera named, path form ("RuleEngine/LineDetector/Crossed").</param>
/// <param name="UtcTime">The time the camera gives for the event.</param>
/// <param name="Operation">"Initialized", "Changed" or "Deleted", where the message says.</param>
/// <param name="Source">The emitting reference SimpleItems (Name, Value pairs in order).</param>
/// <param name="Data">The data the camera attached, most events carrying none.</param>
public sealed record OnvifEvent(string Topic, DateTime UtcTime, string? Operation,
    IReadOnlyDictionary<string, string> Source, IReadOnlyDictionary<string, string> Data)
{
    /// <summary>
    /// A missing Operation shows as "-"; source and data pairs print in the dictionaries' own
    /// order.
    /// </summary>
    public override string ToString() =>
        $"{Topic} [{Operation ?? "-"}] source {{{string.Join(", ", Source.Select(kv => kv.Key + "=" + kv.Value))}}} "
        + $"data {{{string.Join(", ", Data.Select(kv => kv.Key + "=" + kv.Value))}}}";
}
