using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Nvr;

/// <summary>Decodes an H.264, H.265 or MPEG-4 part 2 bitstream on the NVR and shrinks each decoded
/// picture into a greyscale one no wider than the target width. That picture is what the motion
/// detector looks at.</summary>
public sealed class MotionDecoder : IDisposable
{
    /// <summary>
    /// Owned by this instance and freed in Dispose; the context must outlive every packet and frame
    /// sent to it.
    /// </summary>
    private unsafe AVCodecContext* _ctx;
    private unsafe AVPacket* _packet;
    private unsafe AVFrame* _frame;
    private unsafe byte* _input;
    private int _inputSize;
    private readonly int _targetWidth;
    /// <summary>
    /// Guards the one-time library load below; every decoder in the process shares its outcome.
    /// </summary>
    private static readonly object InitGate = new();
    private static bool _initialised;
    private static string? _initProblem;

    /// <summary>Null when the FFmpeg libraries could be loaded; otherwise a message explaining what
    /// is missing.</summary>
    public static string? Problem
    {
        get
        {
            EnsureFFmpeg();
            return _initProblem;
        }
    }

    public static string Version { get; private set; } = "";

    /// <summary>
    /// Any codec name other than H265, HEVC or MPEG4, compared without case, is decoded as H.264.
    /// </summary>
    public unsafe MotionDecoder(string codec, int targetWidth = 160)
    {
        if (!EnsureFFmpeg())
        {
            throw new InvalidOperationException(_initProblem);
        }
        _targetWidth = targetWidth;
        var id = codec.ToUpperInvariant() switch
        {
            "H265" or "HEVC" => AVCodecID.AV_CODEC_ID_HEVC,
            "MPEG4" => AVCodecID.AV_CODEC_ID_MPEG4,
            _ => AVCodecID.AV_CODEC_ID_H264
        };
        var decoder = ffmpeg.avcodec_find_decoder(id);
        if (decoder == null)
        {
            throw new InvalidOperationException("FFmpeg has no " + codec + " decoder.");
        }
        _ctx = ffmpeg.avcodec_alloc_context3(decoder);
        // One decoding thread is enough - the frames are decoded one now and then and are discarded.
        _ctx->thread_count = 1;
        // Faster, not strictly compliant decoding is good enough for a picture only searched for motion.
        _ctx->flags2 |= ffmpeg.AV_CODEC_FLAG2_FAST;
        var open = ffmpeg.avcodec_open2(_ctx, decoder, null);
        if (open < 0)
        {
            // No caller gets the object to dispose, so the context is freed here.
            Dispose();
            throw new InvalidOperationException("Opening the decoder failed: " + Error(open));
        }
        _packet = ffmpeg.av_packet_alloc();
        _frame = ffmpeg.av_frame_alloc();
    }

    /// <summary>The picture handed to <paramref name="onPicture"/>: width * height pixels, one row after
    /// another, 0 = black. Only valid for the duration of the call.</summary>
    public unsafe void Decode(byte[] annexB, Action<byte[], int, int> onPicture)
    {
        // FFmpeg requires padding after the input so that optimised bitstream readers may read
        // past the end without faulting.
        var needed = annexB.Length + ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE;
        if (_inputSize < needed)
        {
            if (_input != null)
            {
                ffmpeg.av_free(_input);
            }
            // Growing to at least double the old size means a stream whose packets slowly get
            // larger reallocates only a few times. For example, 1000 bytes followed by 1100
            // allocates 2000.
            _inputSize = Math.Max(needed, _inputSize * 2);
            _input = (byte*)ffmpeg.av_malloc((ulong)_inputSize);
            if (_input == null)
            {
                throw new OutOfMemoryException("av_malloc failed.");
            }
        }
        Marshal.Copy(annexB, 0, (nint)_input, annexB.Length);
        // av_packet_alloc() sets data and size to null/0 and the decoder takes the packet per call,
        // so the two fields can be pointed at the one buffer instead of copying it into the packet.
        new Span<byte>(_input + annexB.Length, ffmpeg.AV_INPUT_BUFFER_PADDING_SIZE).Clear();
        // The packet borrows _input, so it is cleared straight after sending; nothing else may
        // free or reuse that buffer while the packet still points at it.
        _packet->data = _input;
        _packet->size = annexB.Length;
        var sent = ffmpeg.avcodec_send_packet(_ctx, _packet);
        _packet->data = null;
        _packet->size = 0;
        if (sent < 0)
        {
            // A packet the decoder refuses is counted and dropped; the stream carries on with the
            // next packet.
            Errors++;
            return;
        }
        // One packet may yield no frame, one frame or several, so frames are drained until the
        // decoder asks for more input.
        while (true)
        {
            var got = ffmpeg.avcodec_receive_frame(_ctx, _frame);
            if (got == ffmpeg.AVERROR(ffmpeg.EAGAIN) || got == ffmpeg.AVERROR_EOF)
            {
                break;
            }
            if (got < 0)
            {
                Errors++;
                break;
            }
            Shrink(onPicture);
            Pictures++;
            // Unreferencing the frame lets the decoder reuse its buffers; the shrunk copy has
            // already been handed over by then.
            ffmpeg.av_frame_unref(_frame);
        }
    }

    public long Pictures { get; private set; }
    public long Errors { get; private set; }
    public int SourceWidth { get; private set; }
    public int SourceHeight { get; private set; }

    /// <summary>Averages blocks of luma into a picture no wider than the target width - the cheapest way
    /// to throw away the texture a compression artefact can change. The destination buffer is reused
    /// and must not be kept: the caller has to use it before the next frame is decoded.</summary>
    private byte[] _small = Array.Empty<byte>();
    private int[] _sums = Array.Empty<int>();

    private unsafe void Shrink(Action<byte[], int, int> onPicture)
    {
        int width = _frame->width, height = _frame->height;
        if (width <= 0 || height <= 0 || _frame->data[0] == null)
        {
            return;
        }
        SourceWidth = width;
        SourceHeight = height;
        // Square blocks of whole pixels. A 1920x1080 picture with a target width of 160 gives
        // 12x12 blocks and a 160x90 result; a width below the target keeps a block size of 1.
        int block = Math.Max(1, width / _targetWidth);
        // Pixels on the right and bottom that do not fill a whole block are left out.
        int outW = width / block, outH = height / block;
        if (outW == 0 || outH == 0)
        {
            return;
        }
        // The buffers are reallocated only when the output size changes, so a steady stream
        // allocates nothing per frame.
        if (_small.Length != outW * outH || _sums.Length != outW)
        {
            _small = new byte[outW * outH];
            _sums = new int[outW];
        }
        // Only plane 0 is read. For the YUV formats these codecs produce, that plane is luma,
        // which is the greyscale picture.
        byte* frame = _frame->data[0];
        int stride = _frame->linesize[0];
        int count = block * block;
        for (int y = 0; y < outH; y++)
        {
            Array.Clear(_sums);
            for (int by = 0; by < block; by++)
            {
                // The stride can be larger than the width, so rows are addressed through linesize
                // rather than through width.
                byte* row = frame + (long)(y * block + by) * stride;
                for (int x = 0; x < outW; x++)
                {
                    int total = 0;
                    for (int bx = 0, offset = x * block; bx < block; bx++, offset++)
                    {
                        total += row[offset];
                    }
                    _sums[x] += total;
                }
            }
            int outRow = y * outW;
            for (int x = 0; x < outW; x++)
            {
                _small[outRow + x] = (byte)(_sums[x] / count);
            }
        }
        onPicture(_small, outW, outH);
    }

    /// <summary>Loads the FFmpeg libraries once - from the program's ffmpeg folder on Windows when it
    /// holds them - and remembers why that failed, if it did.</summary>
    private static bool EnsureFFmpeg()
    {
        // Locking means concurrent callers never load twice, and every caller sees the same
        // result.
        lock (InitGate)
        {
            if (_initialised)
            {
                return _initProblem == null;
            }
            // Set before the attempt so that a failure is remembered and never retried.
            _initialised = true;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Pin the FFmpeg build next to the program, not one copied to the search path.
                    var folder = Path.Combine(AppContext.BaseDirectory, "ffmpeg");
                    if (File.Exists(Path.Combine(folder, "avcodec-61.dll")))
                    {
                        ffmpeg.RootPath = folder;
                    }
                }
                // This is the first call into the native library, so a missing or mismatched
                // library fails here and lands in the catch.
                var version = ffmpeg.av_version_info();
                ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);
                _initProblem = null;
                Version = version;
            }
            catch (Exception problem) when (problem is DllNotFoundException or EntryPointNotFoundException or NotSupportedException or BadImageFormatException)
            {
                _initProblem = (OperatingSystem.IsWindows()
                    ? "Motion detection on the NVR needs FFmpeg 7.1 (avcodec-61.dll and its companions in the NVR's ffmpeg folder): "
                    : "Motion detection on the NVR needs the FFmpeg 7 libraries (libavcodec61, libavutil59 - e.g. apt install libavcodec61): ")
                    + problem.Message;
            }
            return _initProblem == null;
        }
    }

    private static unsafe string Error(int code)
    {
        // Fixed size buffer; av_strerror truncates a longer message to fit it.
        byte* buffer = stackalloc byte[256];
        ffmpeg.av_strerror(code, buffer, 256);
        return Marshal.PtrToStringAnsi((nint)buffer) ?? code.ToString();
    }

    public unsafe void Dispose()
    {
        // Copied into a local because the free functions need the address of a pointer variable,
        // and the field itself cannot supply one.
        if (_frame != null) { var frame = _frame; ffmpeg.av_frame_free(&frame); _frame = null; }
        if (_input != null) { ffmpeg.av_free(_input); _input = null; _inputSize = 0; }
        if (_packet != null) { var packet = _packet; ffmpeg.av_packet_free(&packet); _packet = null; }
        if (_ctx != null) { var ctx = _ctx; ffmpeg.avcodec_free_context(&ctx); _ctx = null; }
    }
}
