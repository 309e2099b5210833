namespace RTSP;

/// <summary>The AudioSpecificConfig of an AAC stream (fmtp config=), field by field.</summary>
public sealed class AacStreamConfigurationData : IStreamConfigurationData
{
    private static readonly int[] Frequencies = { 96000, 88200, 64000, 48000, 44100, 32000, 24000, 22050, 16000, 12000, 11025, 8000, 7350 };

    public int ObjectType { get; init; }
    /// <summary>Index into the standard rates; 15 means the rate is given explicitly.</summary>
    public int FrequencyIndex { get; init; }
    public int SamplingFrequency { get; init; }
    public int ChannelConfiguration { get; init; }

    /// <summary>Reads the config's hex form; null when it is too short to hold one.</summary>
    internal static AacStreamConfigurationData FromHex(string hex)
    {
        byte[] bytes;
        try { bytes = Convert.FromHexString(hex); }
        catch (FormatException) { return null; }
        if (bytes.Length < 2) return null;
        ulong bits = 0;
        for (var i = 0; i < 8; i++) bits = (bits << 8) | (i < bytes.Length ? bytes[i] : 0u);
        int Take(int count) { var v = (int)(bits >> (64 - count)); bits <<= count; return v; }
        var objectType = Take(5);
        var index = Take(4);
        // Index 15 is followed by the rate itself in 24 bits.
        var frequency = index == 15 ? Take(24) : index < Frequencies.Length ? Frequencies[index] : 0;
        return new AacStreamConfigurationData
        {
            ObjectType = objectType, FrequencyIndex = index, SamplingFrequency = frequency, ChannelConfiguration = Take(4)
        };
    }
}
