/*
 * Splits an Annex B byte sequence into NAL units by scanning for 3-byte (00 00 01) and 4-byte (00
 * 00 00 01) start codes. Each added slice keeps its own start code and is a slice of the input
 * memory, not a copy.
 */
namespace RTSPTools;

/// <summary>
/// Annex B バイト列を扱う補助。
/// </summary>
public static class AnnexB
{
    /// <summary>
    /// Annex B バイト列をスタートコード付きの NAL ごとに分割して <paramref name="into"/> に追加する。
    /// スタートコードが見つからなければ全体を 1 つとして追加する。
    /// </summary>
    public static void Split(ReadOnlyMemory<byte> annexB, List<ReadOnlyMemory<byte>> into)
    {
        if (annexB.IsEmpty)
            return;

        var span = annexB.Span;
        var next = FindStartCode(span, 0, out var codeLength);

        if (next < 0)
        {
            // スタートコードが見つからない場合はそのまま渡す。
            into.Add(annexB);
            return;
        }

        while (next >= 0)
        {
            var bodyStart = next + codeLength;
            var nextNext = FindStartCode(span, bodyStart, out var nextCodeLength);
            // Each unit runs from its start code to the next one, or to the end of input; e.g. 00
            // 00 00 01 67 AA 00 00 01 68 BB yields 00 00 00 01 67 AA and 00 00 01 68 BB.
            var end = nextNext < 0 ? span.Length : nextNext;

            // 次のスタートコードの前に付いた末尾のゼロは NAL に含めない。
            while (end > bodyStart && span[end - 1] == 0)
                end--;

            // A start code followed by nothing, or only by zeros, adds no entry.
            if (end > bodyStart)
                into.Add(annexB[next..end]);

            codeLength = nextCodeLength;
            next = nextNext;
        }
    }

    private static int FindStartCode(ReadOnlySpan<byte> span, int from, out int codeLength)
    {
        for (var i = Math.Max(0, from); i + 2 < span.Length; i++)
        {
            if (span[i] != 0x00 || span[i + 1] != 0x00)
                continue;

            if (span[i + 2] == 0x01)
            {
                codeLength = 3;
                return i;
            }

            if (span[i + 2] == 0x00 && i + 3 < span.Length && span[i + 3] == 0x01)
            {
                codeLength = 4;
                return i;
            }
        }

        codeLength = 0;
        return -1;
    }
}
