namespace Nvr;

/// <summary>
/// A week of half-hour slots. Days holds seven strings, indexed by DayOfWeek (Sunday first), of 48
/// slots each in local time: '-' off, 'C' continuous, 'E' on events.
/// </summary>
public sealed class RecordingSchedule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Days { get; set; } = new();

    /// <summary>Records all the time.</summary>
    public static RecordingSchedule Always() => Every("always", "Always", 'C');

    /// <summary>Records on events all the time.</summary>
    public static RecordingSchedule AlwaysMotion() => Every("motion", "On motion", 'E');

    private static RecordingSchedule Every(string id, string name, char slot) => new()
    {
        Id = id,
        Name = name,
        Days = Enumerable.Repeat(new string(slot, 48), 7).ToList()
    };
}
