namespace RTSPTools;

/// <summary>MPEG-4 Part 2 elementary stream rules, the same ones the recorder applies.</summary>
internal static class Mpeg4Es
{
    /// <summary>Whether the frame's first VOP is an I-VOP (vop_coding_type '00').</summary>
    public static bool IsKeyFrame(byte[] frame)
    {
        var vop = FindStartCode(frame, code => code == 0xB6);
        return vop >= 0 && vop + 4 < frame.Length && frame[vop + 4] >> 6 == 0;
    }

    /// <summary>The configuration headers ahead of the first VOP, from the first start code on,
    /// when they hold a VOL; otherwise null.</summary>
    public static byte[] ConfigBefore(byte[] frame)
    {
        var vop = FindStartCode(frame, code => code == 0xB6);
        if (vop <= 0 || FindStartCode(frame.AsSpan(0, vop).ToArray(), code => (code & 0xF0) == 0x20) < 0)
            return null;
        var from = FindStartCode(frame, _ => true);
        return VideoParameterSets.FixMpeg4ObjectType(frame.AsSpan(from, vop - from).ToArray());
    }

    private static int FindStartCode(byte[] data, Func<byte, bool> code) => VideoRecorder.FindStartCode(data, 0, code);
}
