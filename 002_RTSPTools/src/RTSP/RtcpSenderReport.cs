namespace RTSP;

/// <summary>A sender's RTCP report: which RTP timestamp stood for which moment on its clock.</summary>
public sealed record RtcpSenderReport(uint RtpTimestamp, DateTime ClockUtc);
