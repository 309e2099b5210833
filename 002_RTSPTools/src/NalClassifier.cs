namespace RTSPTools;

/// <summary>
/// NAL 本体がキーフレーム (デコードの起点) かを判定するクラス。
/// </summary>
public static class NalClassifier
{
    /// <summary>キーフレームの判定。</summary>
    /// <param name="codec">流れているコーデック。</param>
    /// <param name="nalType">NAL ユニットタイプ。</param>
    /// <param name="body">スタートコードを外した NAL 本体。</param>
    public static bool IsKeyFrame(RecordingCodec codec, int nalType, ReadOnlySpan<byte> body)
    {
        if (codec == RecordingCodec.H265)
        {
            // H.265 types 16 to 21 are IRAP pictures, which can start decoding.
            return nalType is >= 16 and <= 21; // BLA / IDR / CRA
        }

        if (nalType == 5) // IDR スライス
            return true;

        // An H.264 SEI with a recovery point marks a random access point even without an IDR
        // slice.
        if (nalType == 6) // SEI
            return HasRecoveryPoint(body);

        return false;
    }

    /// <summary>
    /// SEI (本体) に recovery point SEI メッセージが含まれるかを調べる。
    /// emulation_prevention_three_byte を外しながらメッセージ単位でスキャンする。
    /// </summary>
    public static bool HasRecoveryPoint(ReadOnlySpan<byte> body)
    {
        // Index 0 is the one-byte H.264 NAL header. The loop stops one byte early so that a
        // trailing rbsp stop byte is not read as a message.
        var i = 1; // NAL ヘッダの次から
        var zeros = 0; // 直前に見た 0x00 の連続数 (emulation prevention 外し用)

        while (i < body.Length - 1)
        {
            // payloadType: 0xFF の間は 255 ずつ足す
            var payloadType = 0;
            int b;
            // payloadType and payloadSize are coded as runs of 0xFF plus a final byte. Example: FF
            // FF 05 = 515.
            while ((b = NextByte(body, ref i, ref zeros)) == 0xFF)
                payloadType += 0xFF;

            if (b < 0)
                return false;

            payloadType += b;

            // payloadSize: 同じ形式
            var payloadSize = 0;
            while ((b = NextByte(body, ref i, ref zeros)) == 0xFF)
                payloadSize += 0xFF;

            if (b < 0)
                return false;

            payloadSize += b;

            if (payloadType == 6) // recovery point
                return true;

            // このメッセージを読み飛ばす。
            for (var j = 0; j < payloadSize; j++)
            {
                if (NextByte(body, ref i, ref zeros) < 0)
                    return false;
            }
        }

        return false;
    }

    /// <summary>
    /// エミュレーション防止バイト (0x03) を外しながら 1 バイトずつ読む。終端では -1 を返す。
    /// </summary>
    private static int NextByte(ReadOnlySpan<byte> d, ref int i, ref int zeros)
    {
        if (i >= d.Length)
            return -1;

        var b = d[i++];

        // 0x00 が 2 バイト以上続いた後の 0x03 は防止バイトなので読み飛ばす。
        if (zeros >= 2 && b == 0x03)
        {
            zeros = 0;
            if (i >= d.Length)
                return -1;

            b = d[i++];
        }

        zeros = b == 0x00 ? zeros + 1 : 0;
        return b;
    }
}
