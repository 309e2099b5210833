/*
 * Event data for a switch from one recording file to the next: both paths, the UTC time, and the
 * sequence and RTP timestamp of the frame where the switch happened.
 */
namespace RTSPTools;

/// <summary>
/// 録画ファイルが切り替わったことを通知するイベント引数。
/// </summary>
public sealed class RecordingRotatedEventArgs : EventArgs
{
    /// <summary>
    /// PreviousDuration is not a constructor argument; it is set through an object initializer or
    /// stays zero.
    /// </summary>
    public RecordingRotatedEventArgs(string previousPath, string newPath, DateTime atUtc, long sequence, uint rtpTimestamp)
    {
        PreviousPath = previousPath;
        NewPath = newPath;
        AtUtc = atUtc;
        Sequence = sequence;
        RtpTimestamp = rtpTimestamp;
    }

    /// <summary>閉じたファイルのパス。</summary>
    public string PreviousPath { get; }

    /// <summary>新しく開いたファイルのパス。</summary>
    public string NewPath { get; }

    /// <summary>切り替えた時刻。</summary>
    public DateTime AtUtc { get; }

    /// <summary>切り替え時のフレームのシーケンス。</summary>
    public long Sequence { get; }

    /// <summary>切り替え時のフレームの RTP タイムスタンプ。</summary>
    public uint RtpTimestamp { get; }

    /// <summary>閉じたファイルの長さ。</summary>
    public TimeSpan PreviousDuration { get; init; }
}
