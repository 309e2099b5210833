/*
 * Holds the data shapes for requests and alarm data: immutable records for requests and event
 * summaries, plus a mutable rule class, with nullable annotations enabled so "?" marks the
 * optional members.
 */
#nullable enable
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

//
// Commands
//
namespace Nvr
{
    /// <summary>
    /// TestOnly is false unless a caller passes it.
    /// </summary>
    public sealed record SaveVolumeRequest(string Type, string Path, long LimitBytes, string NetworkUser, string NetworkPassword, bool TestOnly=false);
    public sealed record RemoveVolumeRequest(string Type, string Path);
    /// <summary>
    /// Both day limits are nullable and default to null when omitted.
    /// </summary>
    public sealed record SetStorageOptionsRequest(string Type, string WhenFull, int? DeleteScheduledAfterDays=null, int? DeleteAllAfterDays=null);

    /// <summary>
    /// A new rule starts enabled, with Record on, Email off and empty strings.
    /// </summary>
    public sealed class AlarmRule
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Topic { get; set; } = "";
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// MatchItem and MatchValue start null.
        /// </summary>
        public string? MatchItem { get; set; }
        public string? MatchValue { get; set; }
        public bool Record { get; set; } = true;
        public bool Email { get; set; }
    }

    public sealed record AlarmTopicInfo(string Topic, System.Collections.Generic.List<string> SourceItems, System.Collections.Generic.List<string> DataItems);
    /// <summary>
    /// LastOn can be null as well as true or false.
    /// </summary>
    public sealed record SeenEventInfo(string Topic, System.Collections.Generic.Dictionary<string, string> Items, string StateItem, int Count, System.DateTime LastUtc, bool? LastOn);
    public sealed record GetAlarmTopicsRequest(string Type, string Camera);
}
