namespace RTSPTools;

/// <summary>
/// MP4 に書き込む 1 サンプル (<see cref="Data"/> は AVCC 形式: 4 バイトのビッグ
/// エンディアン長さ + NAL)。
/// </summary>
public readonly struct Mp4Sample
{
    public Mp4Sample(byte[] data, uint duration, bool isKeyFrame)
    {
        Data = data;
        Duration = duration;
        IsKeyFrame = isKeyFrame;
    }

    public byte[] Data { get; }

    public uint Duration { get; }

    public bool IsKeyFrame { get; }
}

/// <summary>MP4 のオーディオトラックの設定。</summary>
public sealed record Mp4AudioConfig(string SampleEntry, int SampleRate, int Channels, byte[] AacConfig = null)
{
    public override string ToString()
    {
        return $"{SampleEntry} {SampleRate} Hz {Channels} ch";
    }
}
