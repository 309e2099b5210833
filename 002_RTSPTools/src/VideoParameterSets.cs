/*
 * Turns codec parameter sets from an SDP into a VideoStreamInfo holding display width and height,
 * a sample entry type and a configuration record. Each public TryParse method walks its header
 * with one of two MSB-first bit readers: PlainBitReader for MPEG-4 Part 2, or RbspBitReader for
 * H.264 and H.265 once emulation-prevention bytes are removed. Both readers throw when a read
 * passes the end of the data, and the parsers catch that, so truncated or malformed input yields
 * null instead of an exception. The H.264 and H.265 paths assemble avcC or hvcC records byte by
 * byte, while the MPEG-4 path keeps the supplied bytes as its record.
 */
using System.IO;

namespace RTSPTools;

/// <summary>
/// Minimal MSB-first bit reader for MPEG-4 Part 2 headers, which pack fields to
/// bit granularity and carry no byte alignment.
/// </summary>
internal sealed class PlainBitReader
{
    private readonly byte[] _data;
    /// <summary>
    /// Absolute bit offset into _data: the byte index is _bitPosition &gt;&gt; 3, and bits within a
    /// byte count from the most significant end.
    /// </summary>
    private int _bitPosition;

    public PlainBitReader(byte[] data)
    {
        _data = data;
    }

    /// <summary>
    /// Builds the result one bit at a time, most significant first, so Read(4) over bits 1,0,1,1
    /// returns 11. Throws IndexOutOfRangeException as soon as a bit lies past the array, and
    /// TryReadVolSize catches it.
    /// </summary>
    public uint Read(int count)
    {
        uint value = 0;
        for (int i = 0; i < count; i++)
        {
            int byteIndex = _bitPosition >> 3;
            if (byteIndex >= _data.Length)
                throw new IndexOutOfRangeException("Ran off the end of the header.");

            value = (value << 1) | (uint)((_data[byteIndex] >> (7 - (_bitPosition & 7))) & 1);
            _bitPosition++;
        }

        return value;
    }

    /// <summary>
    /// The check looks at the last bit skipped over, so skipping exactly to the end of the data
    /// succeeds and only going beyond it throws.
    /// </summary>
    public void Skip(int count)
    {
        _bitPosition += count;
        if ((_bitPosition - 1) >> 3 >= _data.Length)
            throw new IndexOutOfRangeException("Ran off the end of the header.");
    }
}

/// <summary>
/// Reads exponential-Golomb coded fields from an H.264/H.265 RBSP, after stripping
/// the emulation-prevention bytes inserted by the encoder.
/// </summary>
internal sealed class RbspBitReader
{
    private readonly byte[] _data;
    private int _bitPosition;

    /// <summary>
    /// Unescapes once, up front, by dropping each 0x03 that follows two or more zero bytes, so all
    /// later bit offsets index the RBSP. The zero counter restarts after a dropped byte, so 00 00
    /// 03 00 00 03 01 becomes 00 00 00 00 01.
    /// </summary>
    public RbspBitReader(ReadOnlySpan<byte> nalPayload)
    {
        var rbsp = new List<byte>(nalPayload.Length);
        int zeros = 0;
        foreach (byte b in nalPayload)
        {
            if (zeros >= 2 && b == 0x03)
            {
                zeros = 0;
                continue;
            }

            rbsp.Add(b);
            zeros = b == 0 ? zeros + 1 : 0;
        }

        _data = rbsp.ToArray();
    }

    public bool HasMore => (_bitPosition >> 3) < _data.Length;

    /// <summary>
    /// Same accumulation as PlainBitReader.Read, but it throws InvalidDataException, which the
    /// TryParse methods catch along with every other exception.
    /// </summary>
    public uint ReadBits(int count)
    {
        uint value = 0;
        for (int i = 0; i < count; i++)
        {
            int byteIndex = _bitPosition >> 3;
            if (byteIndex >= _data.Length)
                throw new InvalidDataException("Ran off the end of the RBSP.");

            int shift = 7 - (_bitPosition & 7);
            value = (value << 1) | (uint)((_data[byteIndex] >> shift) & 1);
            _bitPosition++;
        }

        return value;
    }

    public bool ReadFlag() => ReadBits(1) == 1;

    /// <summary>
    /// Unlike ReadBits this does no bounds check; a skip past the end only surfaces at the next
    /// read, which then throws.
    /// </summary>
    public void SkipBits(int count) => _bitPosition += count;

    /// <summary>
    /// Counts zero bits up to the terminating 1, then reads that many bits as a suffix. For bits 0
    /// 0 1 1 1 there are two leading zeros and the suffix is 3, giving (4 - 1) + 3 = 6. A lone 1
    /// bit gives 0.
    /// </summary>
    public uint ReadUe()
    {
        int leadingZeros = 0;
        while (!ReadFlag())
        {
            if (++leadingZeros > 32)
                throw new InvalidDataException("Malformed Exp-Golomb code.");
        }

        return leadingZeros == 0 ? 0 : ((1u << leadingZeros) - 1) + ReadBits(leadingZeros);
    }

    /// <summary>
    /// Maps the unsigned code to alternating signs: 0 stays 0, 1 gives 1, 2 gives -1, 3 gives 2, 4
    /// gives -2.
    /// </summary>
    public int ReadSe()
    {
        uint code = ReadUe();
        return (code & 1) == 0 ? -(int)(code >> 1) : (int)((code + 1) >> 1);
    }
}

/// <summary>
/// Derives codec configuration boxes and display geometry from SDP-supplied
/// parameter sets. This lets the recorder start decoding on the first keyframe
/// rather than waiting for a mid-stream parameter set that long-GOP encoders
/// rarely re-send.
/// </summary>
public static class VideoParameterSets
{
    /// <summary>
    /// MPEG-4 Part 2 (<c>mp4v</c>): dimensions from the video object layer,
    /// configuration record the VOS/VO/VOL headers verbatim (the same bytes ffmpeg
    /// writes to <c>esds</c>).
    /// </summary>
    public static VideoStreamInfo TryParseMpeg4(byte[]? config)
    {
        if (config is null)
            return null;

        // Looks for the start code 00 00 01 followed by a byte whose high nibble is 2, the video
        // object layer start code range of MPEG-4 Part 2. The loop bound leaves at least one byte
        // after the code. The first match decides the result even when its size can't be read, and
        // the whole config array becomes the record.
        for (int i = 0; i + 4 < config.Length; i++)
        {
            if (config[i] != 0 || config[i + 1] != 0 || config[i + 2] != 1 || (config[i + 3] & 0xF0) != 0x20)
                continue;

            if (!TryReadVolSize(config.AsSpan(i + 4), out int width, out int height))
                return null;

            return new VideoStreamInfo { Width = width, Height = height, SampleEntryType = "mp4v", ConfigurationRecord = config };
        }

        return null;
    }

    /// <summary>
    /// Sets the video object type indication in the first video object layer header
    /// to 1 where it is 0 ("no object type specified"), leaving any other value as
    /// supplied. The array is modified in place and returned.
    /// </summary>
    public static byte[] FixMpeg4ObjectType(byte[] config)
    {
        // Uses the same start-code scan but needs two bytes after the code, because the 8-bit
        // object type follows a 1-bit flag and so straddles bytes i+4 and i+5.
        for (int i = 0; i + 5 < config.Length; i++)
        {
            if (config[i] != 0 || config[i + 1] != 0 || config[i + 2] != 1 || (config[i + 3] & 0xF0) != 0x20)
                continue;

            // Takes the low seven bits of byte i+4 and the top bit of byte i+5. For example, bytes
            // 0x00 0x08 give 0, and setting the top bit turns them into 0x00 0x88, which reads as
            // type 1.
            int objectType = ((config[i + 4] & 0x7F) << 1) | (config[i + 5] >> 7);
            if (objectType == 0)
                config[i + 5] |= 0x80; // 1 is the Simple object type

            // Only the first layer header found is examined, whether or not it needed the change.
            break;
        }

        return config;
    }

    private static bool TryReadVolSize(ReadOnlySpan<byte> vol, out int width, out int height)
    {
        width = height = 0;
        // The copy starts right after the start code, so the first bit read is the layer's first
        // field.
        var reader = new PlainBitReader(vol.ToArray());

        try
        {
            // These are the 1-bit flag and the 8-bit object type that FixMpeg4ObjectType edits.
            reader.Skip(1);
            reader.Skip(8);

            // The 4-bit value read under the flag below defaults to 1 when the flag is clear, and
            // it later decides whether four extra bits follow a shape value of 3.
            int aspectRatioIndex = 1;
            if (reader.Read(1) == 1)
            {
                aspectRatioIndex = (int)reader.Read(4);
                reader.Skip(3);
            }

            // A 4-bit value of 15 is followed by 16 more bits, which are skipped.
            if (reader.Read(4) == 15)
                reader.Skip(16);

            // When set, this flag is followed by three bits and then another flag; that flag, when
            // set, adds a 79-bit block. None of these bits affect the size.
            if (reader.Read(1) == 1)
            {
                reader.Skip(2);
                reader.Skip(1);
                if (reader.Read(1) == 1)
                    reader.Skip(79);
            }

            uint shape = reader.Read(2);
            if (shape == 3 && aspectRatioIndex != 1)
                reader.Skip(4);

            reader.Skip(1);
            // The 16-bit resolution sits between two marker bits and sets the width of the
            // optional fixed increment field that follows.
            uint vopTimeIncrementResolution = reader.Read(16);
            reader.Skip(1);

            if (reader.Read(1) == 1)
            {
                // Uses the smallest bit count, at least 1, whose power of two reaches the
                // resolution: 30000 needs 15 bits (32768), and 25 needs 5 (32).
                int bits = 1;
                while ((1 << bits) < vopTimeIncrementResolution)
                    bits++;
                reader.Skip(bits);
            }

            // Width and height are only present for shape 0, so any other shape reports no size.
            if (shape != 0)
                return false;

            // Each 13-bit dimension follows a one-bit marker that is skipped unchecked. A zero
            // size counts as failure.
            reader.Skip(1);
            width = (int)reader.Read(13);
            reader.Skip(1);
            height = (int)reader.Read(13);

            return width > 0 && height > 0;
        }
        catch (IndexOutOfRangeException)
        {
            return false;
        }
    }

    public static VideoStreamInfo TryParseH265(byte[]? vps, byte[]? sps, byte[]? pps)
    {
        // The VPS may be null or empty; BuildHvcC then leaves out its array.
        if (sps is null || sps.Length < 16 || pps is null)
            return null;

        try
        {
            // Starts after the two-byte H.265 NAL header. The first byte read holds the 4-bit VPS
            // id, the 3-bit sub-layer count minus one and the nesting flag.
            var reader = new RbspBitReader(sps.AsSpan(2));
            reader.SkipBits(4); // sps_video_parameter_set_id
            int maxSubLayersMinus1 = (int)reader.ReadBits(3);
            reader.SkipBits(1); // sps_temporal_id_nesting_flag

            // A separate reader copies the profile block, while this reader skips the same bits so
            // it can continue with the fields after them.
            byte[] profileTierLevel = ExtractGeneralProfileTierLevel(sps);
            SkipProfileTierLevel(reader, maxSubLayersMinus1);

            reader.ReadUe(); // sps_seq_parameter_set_id
            uint chromaFormatIdc = reader.ReadUe();
            if (chromaFormatIdc == 3)
                reader.SkipBits(1);

            int codedWidth = (int)reader.ReadUe();
            int codedHeight = (int)reader.ReadUe();

            // The conformance window crops in chroma units. For 4:2:0 (format 1) both units are 2,
            // so a coded 1920x1088 with bottom offset 4 becomes 1920x1080. Monochrome and 4:4:4
            // use units of 1.
            if (reader.ReadFlag())
            {
                int subWidthC = chromaFormatIdc is 1 or 2 ? 2 : 1;
                int subHeightC = chromaFormatIdc == 1 ? 2 : 1;
                int left = (int)reader.ReadUe();
                int right = (int)reader.ReadUe();
                int top = (int)reader.ReadUe();
                int bottom = (int)reader.ReadUe();
                codedWidth -= subWidthC * (left + right);
                codedHeight -= subHeightC * (top + bottom);
            }

            // The bit depths are the last fields parsed; they feed the hvcC, and nothing after
            // them is read.
            uint bitDepthLumaMinus8 = reader.ReadUe();
            uint bitDepthChromaMinus8 = reader.ReadUe();

            if (codedWidth <= 0 || codedHeight <= 0)
                return null;

            // The SPS's maximum sub-layer count becomes the record's temporal layer count.
            var configRecord = BuildHvcC(
                profileTierLevel, chromaFormatIdc, bitDepthLumaMinus8, bitDepthChromaMinus8,
                maxSubLayersMinus1 + 1, vps, sps, pps);

            return new VideoStreamInfo
            {
                Width = codedWidth,
                Height = codedHeight,
                SampleEntryType = "hvc1",
                ConfigurationRecord = configRecord
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Extracts the fixed-size (first 12 byte) block of the general profile_tier_level
    /// from an SPS NAL unit.
    /// </summary>
    private static byte[] ExtractGeneralProfileTierLevel(byte[] sps)
    {
        // Because this reads the RBSP, the 12 bytes are free of emulation-prevention bytes.
        // Skipping 8 bits passes the VPS id, the sub-layer count and the nesting flag.
        var reader = new RbspBitReader(sps.AsSpan(2));
        reader.SkipBits(8); // First byte after the NAL header
        var bytes = new byte[12];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)reader.ReadBits(8);
        return bytes;
    }

    /// <summary>
    /// Must leave the reader exactly at the SPS id, because TryParseH265 continues from there. For
    /// N = maxSubLayersMinus1 &gt; 0 it reads N pairs of presence flags, then 2-bit padding for
    /// indices N to 7, then 88 profile bits and 8 level bits per sub-layer as flagged. The 3-bit
    /// field keeps N at 7 or below, which fits the 8-element buffers.
    /// </summary>
    private static void SkipProfileTierLevel(RbspBitReader reader, int maxSubLayersMinus1)
    {
        reader.SkipBits(96); // Fixed: 88 general bits + general_level_idc

        if (maxSubLayersMinus1 == 0)
            return;

        Span<bool> subLayerProfilePresent = stackalloc bool[8];
        Span<bool> subLayerLevelPresent = stackalloc bool[8];
        for (int i = 0; i < maxSubLayersMinus1; i++)
        {
            subLayerProfilePresent[i] = reader.ReadFlag();
            subLayerLevelPresent[i] = reader.ReadFlag();
        }

        for (int i = maxSubLayersMinus1; i < 8; i++)
            reader.SkipBits(2);

        for (int i = 0; i < maxSubLayersMinus1; i++)
        {
            if (subLayerProfilePresent[i])
                reader.SkipBits(88);
            if (subLayerLevelPresent[i])
                reader.SkipBits(8);
        }
    }

    private static byte[] BuildHvcC(byte[] profileTierLevel, uint chromaFormatIdc, uint bitDepthLumaMinus8, uint bitDepthChromaMinus8, int numTemporalLayers, byte[] vps, byte[] sps, byte[] pps)
    {
        // Writes a fixed 23-byte hvcC header, then one array per parameter set. The version byte
        // and the 12 profile bytes come first; the reserved bits that follow are ones, and the
        // segmentation, parallelism and frame-rate fields are zero.
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        writer.Write((byte)0x01);
        writer.Write(profileTierLevel);

        // min_spatial_segmentation_idc and parallelismType
        writer.Write((byte)0xF0);
        writer.Write((byte)0x00);
        writer.Write((byte)0xFC);

        // Each byte fills its reserved high bits with ones and masks the value into the low bits:
        // chroma format 1 gives 0xFD, and a luma depth of 10 bits (value 2) gives 0xFA.
        writer.Write((byte)(0xFC | (chromaFormatIdc & 0x03)));
        writer.Write((byte)(0xF8 | (bitDepthLumaMinus8 & 0x07)));
        writer.Write((byte)(0xF8 | (bitDepthChromaMinus8 & 0x07)));

        writer.Write((byte)0x00); // avgFrameRate MSB
        writer.Write((byte)0x00); // avgFrameRate LSB
        // Two temporal layers give (2 << 3) | 3 = 0x13. The low two bits declare four-byte NAL
        // length fields, and samples must use that size.
        writer.Write((byte)(((numTemporalLayers & 0x07) << 3) | 0x03)); // LengthSizeMinusOne = 3

        // In H.265, NAL unit types 32, 33 and 34 (0x20 to 0x22) are VPS, SPS and PPS, so the array
        // count is 2 or 3.
        var parameterSets = new List<(byte Type, byte[] Data)>();
        if (vps is { Length: > 0 })
            parameterSets.Add((0x20, vps));
        parameterSets.Add((0x21, sps));
        parameterSets.Add((0x22, pps));

        writer.Write((byte)parameterSets.Count);

        foreach (var set in parameterSets)
        {
            // The top bit marks the array complete. Each array holds exactly one NAL unit, stored
            // behind a big-endian 16-bit length.
            writer.Write((byte)(0x80 | set.Type));
            WriteUInt16(writer, 0x0001); // Num NALUs
            WriteUInt16(writer, (ushort)set.Data.Length);
            writer.Write(set.Data);
        }

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>Parses an H.264 SPS to recover display dimensions and build an <c>avcC</c> record.</summary>
    public static VideoStreamInfo TryParseH264(byte[]? sps, byte[]? pps)
    {
        // An SPS shorter than 4 bytes can't supply the profile, constraint and level bytes that
        // BuildAvcC copies. Reading starts after the one-byte NAL header.
        if (sps is null || sps.Length < 4 || pps is null)
            return null;

        try
        {
            var reader = new RbspBitReader(sps.AsSpan(1));
            uint profileIdc = reader.ReadBits(8);
            reader.SkipBits(8); // constraint flags + reserved bits
            reader.SkipBits(8); // level_idc
            reader.ReadUe();    // seq_parameter_set_id

            uint chromaFormatIdc = 1;
            // Only these profiles carry chroma format, bit depths, a bypass flag and an optional
            // scaling matrix. For any other profile the chroma format stays 1 (4:2:0).
            switch (profileIdc)
            {
                case 44: case 83: case 86: case 100: case 110:
                case 118: case 122: case 128: case 134:
                case 135: case 138: case 139: case 244:
                    chromaFormatIdc = reader.ReadUe();
                    if (chromaFormatIdc == 3)
                        reader.SkipBits(1);
                    reader.ReadUe();
                    reader.ReadUe();
                    reader.SkipBits(1);
                    if (reader.ReadFlag())
                        SkipScalingMatrix(reader, chromaFormatIdc);
                    break;
            }

            reader.ReadUe(); // log2_max_frame_num_minus4

            // What follows depends on the picture order count type: type 0 has one ue field, type
            // 1 has a flag, two signed offsets and a counted list of signed offsets, and type 2
            // has nothing.
            uint pocType = reader.ReadUe();
            if (pocType == 0)
            {
                reader.ReadUe();
            }
            else if (pocType == 1)
            {
                reader.SkipBits(1);
                reader.ReadSe();
                reader.ReadSe();
                uint cycleLength = reader.ReadUe();
                for (uint i = 0; i < cycleLength; i++)
                    reader.ReadSe();
            }

            reader.ReadUe(); // max_num_ref_frames
            reader.SkipBits(1); // gaps_in_frame_num_value_allowed_flag

            uint mbWidthMinus1 = reader.ReadUe();
            int frameHeightInMbsMinus1 = (int)reader.ReadUe();
            // Without frame-only coding, a further flag follows and each map unit spans two
            // macroblock rows, which doubles the height below.
            bool frameMbsOnly = reader.ReadFlag();
            if (!frameMbsOnly)
                reader.SkipBits(1);

            reader.SkipBits(1); // direct_8x8_inference_flag

            // Sizes are in 16-pixel macroblocks: a width minus one of 119 gives 1920, and a height
            // minus one of 67 with frame-only coding gives 1088.
            int codedWidth = (int)(mbWidthMinus1 + 1) * 16;
            int codedHeight = (frameMbsOnly ? 1 : 2) * (frameHeightInMbsMinus1 + 1) * 16;

            if (reader.ReadFlag())
            {
                int subWidthC = chromaFormatIdc is 1 or 2 ? 2 : 1;
                int subHeightC = chromaFormatIdc == 1 ? 2 : 1;

                // Monochrome crops in single pixels, other formats by their chroma subsampling,
                // and field coding doubles the vertical unit. With 4:2:0 frame-only coding, a
                // bottom offset of 4 removes 8 rows, so 1088 becomes 1080.
                int cropUnitX = chromaFormatIdc == 0 ? 1 : subWidthC;
                int cropUnitY = (chromaFormatIdc == 0 ? 1 : subHeightC) * (frameMbsOnly ? 1 : 2);

                int left = (int)reader.ReadUe();
                int right = (int)reader.ReadUe();
                int top = (int)reader.ReadUe();
                int bottom = (int)reader.ReadUe();

                codedWidth -= cropUnitX * (left + right);
                codedHeight -= cropUnitY * (top + bottom);
            }

            if (codedWidth <= 0 || codedHeight <= 0)
                return null;

            var configRecord = BuildAvcC(sps, pps);
            return new VideoStreamInfo
            {
                Width = codedWidth,
                Height = codedHeight,
                SampleEntryType = "avc1",
                ConfigurationRecord = configRecord
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Only consumes the scaling lists so the reader reaches the fields after them. The first six
    /// lists hold 16 entries and the rest 64, with 12 lists for 4:4:4 and 8 otherwise. Once the
    /// next scale becomes 0, the remaining entries read nothing.
    /// </summary>
    private static void SkipScalingMatrix(RbspBitReader reader, uint chromaFormatIdc)
    {
        int lists = chromaFormatIdc == 3 ? 12 : 8;
        for (int i = 0; i < lists; i++)
        {
            if (!reader.ReadFlag())
                continue;

            int size = i < 6 ? 16 : 64;
            int lastScale = 8;
            int nextScale = 8;
            for (int j = 0; j < size; j++)
            {
                if (nextScale != 0)
                    nextScale = (lastScale + reader.ReadSe() + 256) % 256;
                lastScale = nextScale == 0 ? lastScale : nextScale;
            }
        }
    }

    /// <summary>
    /// Copies the profile, compatibility and level bytes that follow the SPS's one-byte NAL header.
    /// 0xFF sets the reserved bits and a four-byte NAL length size; 0xE1 sets the reserved bits and
    /// a count of one SPS.
    /// </summary>
    private static byte[] BuildAvcC(byte[] sps, byte[] pps)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);

        writer.Write((byte)0x01);
        writer.Write(sps[1]);
        writer.Write(sps[2]);
        writer.Write(sps[3]);
        writer.Write((byte)0xFF); // 4-byte NAL length fields
        writer.Write((byte)0xE1); // 1 SPS
        WriteUInt16(writer, (ushort)sps.Length);
        writer.Write(sps);
        writer.Write((byte)0x01); // 1 PPS
        WriteUInt16(writer, (ushort)pps.Length);
        writer.Write(pps);

        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Writes big-endian, high byte first, which the configuration records require.
    /// </summary>
    private static void WriteUInt16(BinaryWriter writer, ushort value)
    {
        writer.Write((byte)(value >> 8));
        writer.Write((byte)(value & 0xFF));
    }
}
