/*
 * Produces a fragmented MP4 file. The constructor builds ftyp and moov in memory, records where
 * their duration fields sit, and writes them out. Each WriteFragment call then appends one moof
 * followed by one mdat holding the video samples and, when audio is configured, the audio samples.
 * Fragment building and finalization share the running sequence number, the video and audio decode
 * times and the file position. FinalizeFile, also run by Dispose, appends an mfra random-access
 * index and, on seekable streams, seeks back to patch durations into the init segment. The helpers
 * at the bottom write every integer big-endian.
 */
namespace RTSPTools;

/// <summary>Writes a fragmented MP4 file with one video track plus optional audio.</summary>
public sealed class FragmentedMp4Writer : IDisposable
{
    public const uint VideoTimescale = 90000;
    private const uint MovieTimescale = 1000;
    private const uint TrackId = 1;
    private const uint AudioTrackId = 2;
    /// <summary>
    /// The key-frame value sets only the depends-on field and leaves the non-sync bit clear, so
    /// readers treat the sample as a sync point; the delta value also sets the non-sync bit.
    /// </summary>
    private const uint SampleFlagsKeyFrame = 0x02000000;
    private const uint SampleFlagsDelta = 0x01010000;

    private readonly Stream _stream;
    private readonly bool _ownsStream;
    private readonly VideoStreamInfo _video;
    private readonly Mp4AudioConfig? _audio;
    /// <summary>
    /// Counts fragments written. It is incremented before each moof is built, so the first mfhd
    /// carries 1.
    /// </summary>
    private uint _sequenceNumber;
    /// <summary>
    /// Sum of all video sample durations written so far, in 90 kHz ticks. It becomes the next
    /// fragment's tfdt and the time in that fragment's index entry.
    /// </summary>
    private ulong _baseMediaDecodeTime;
    /// <summary>
    /// Next audio decode time, counted in the audio track's own timescale, which is its sample
    /// rate.
    /// </summary>
    private ulong _audioDecodeTime;
    /// <summary>
    /// Set by StartAudioAt or by the first fragment that carries audio; once set, StartAudioAt has
    /// no effect.
    /// </summary>
    private bool _audioStarted;
    private bool _disposed;
    private bool _finalized;
    /// <summary>
    /// Bytes emitted since the first init byte. It serves as the moof offset in the index, so those
    /// offsets match file offsets only when the writer began at stream position 0.
    /// </summary>
    private long _filePosition;
    /// <summary>
    /// Absolute positions of the duration fields, measured in the built init segment. A value of -1
    /// makes the patch helpers skip the field.
    /// </summary>
    private long _mvhdDurationOffset = -1;
    private long _tkhdDurationOffset = -1;
    private long _mdhdDurationOffset = -1;
    private long _mehdDurationOffset = -1;
    /// <summary>
    /// One entry per fragment: the video decode time at its start and the offset of its moof, later
    /// written into tfra.
    /// </summary>
    private readonly List<(ulong Time, ulong Offset)> _fragmentIndex = [];

    public FragmentedMp4Writer(Stream stream, VideoStreamInfo video, bool ownsStream = true)
        : this(stream, video, null, ownsStream) { }

    /// <summary>Writes the init segment and prepares for fragments.</summary>
    public FragmentedMp4Writer(Stream stream, VideoStreamInfo video, Mp4AudioConfig? audio, bool ownsStream = true)
    {
        _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _video = video ?? throw new ArgumentNullException(nameof(video));
        _audio = audio;
        _ownsStream = ownsStream;
        // Writing the init segment here fixes the duration field offsets before any fragment is
        // appended.
        WriteInitSegment();
    }

    // ------------------------------ audio ----------------------------------

    /// <summary>Audio duration written so far, in ticks of the audio track's timescale.</summary>
    public ulong AudioDurationTicks => _audioDecodeTime;

    public Mp4AudioConfig? Audio => _audio;

    /// <summary>Sets where the audio decode timeline starts.</summary>
    /// <remarks>Only effective once, before the first audio fragment.</remarks>
    public void StartAudioAt(ulong ticks)
    {
        // Ignored once audio has started, whether by an earlier call or by a fragment with audio,
        // because a tfdt has already committed the timeline.
        if (_audioStarted) return;
        _audioDecodeTime = ticks;
        _audioStarted = true;
    }

    /// <summary>Video duration written so far, in 90 kHz ticks.</summary>
    public ulong DurationTicks => _baseMediaDecodeTime;

    /// <summary>
    /// Example: 900000 ticks divided by 90000 gives 10 seconds.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds(_baseMediaDecodeTime / (double)VideoTimescale);

    public long BytesWritten { get; private set; }

    /// <summary>
    /// Equals the sequence number, which rises by one for each fragment actually written.
    /// </summary>
    public int FragmentCount => (int)_sequenceNumber;

    public void WriteFragment(IReadOnlyList<Mp4Sample> samples) => WriteFragment(samples, null);

    /// <summary>Writes one movie fragment: the video samples, then any audio samples, in a single mdat.</summary>
    public void WriteFragment(IReadOnlyList<Mp4Sample> samples, IReadOnlyList<Mp4Sample>? audio)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A null or empty video list writes nothing, not even the audio, and leaves the sequence
        // number unchanged.
        if (samples is null || samples.Count == 0) return;

        // Audio is dropped when the writer has no audio track, since moov then declares no trak or
        // trex for it. An empty list is treated like none.
        if ((_audio is null) || audio is { Count: 0 }) audio = null;
        // Locks the audio start time so a later StartAudioAt cannot move it.
        if (audio is not null) _audioStarted = true;

        // Incremented before BuildMoof because mfhd embeds the current value.
        _sequenceNumber++;
        byte[] moof = BuildMoof(samples, audio, out int dataOffsetPatchPosition, out int audioOffsetPatchPosition);

        int mediaSize = 0;
        foreach (Mp4Sample sample in samples) mediaSize += sample.Data.Length;
        int audioSize = 0;
        if (audio is not null) foreach (Mp4Sample sample in audio) audioSize += sample.Data.Length;
        // The mdat header takes 8 bytes. Sizes are summed in int, so one fragment's payload must
        // stay under 2 GiB.
        int mdatSize = 8 + mediaSize + audioSize;

        // With default-base-is-moof, the offset counts from the first byte of the moof. The first
        // video byte therefore sits at the moof length plus the 8-byte mdat header; for a 200-byte
        // moof that is 208.
        WriteInt32BigEndian(moof, dataOffsetPatchPosition, moof.Length + 8);
        // Audio follows all video bytes in the same mdat. With a 200-byte moof and 1000 video
        // bytes, the audio offset is 1208.
        if (audio is not null)
            WriteInt32BigEndian(moof, audioOffsetPatchPosition, moof.Length + 8 + mediaSize);

        // Recorded before writing, so the offset is where this moof begins and the time is the
        // decode time of its first video sample.
        _fragmentIndex.Add((_baseMediaDecodeTime, (ulong)_filePosition));
        _stream.Write(moof, 0, moof.Length);
        WriteBoxHeader(_stream, mdatSize, "mdat");
        // One uninterrupted mdat so the samples occupy the offsets the track runs refer to.
        foreach (Mp4Sample sample in samples)
            _stream.Write(sample.Data, 0, sample.Data.Length);
        if (audio is not null)
            foreach (Mp4Sample sample in audio) _stream.Write(sample.Data, 0, sample.Data.Length);

        _filePosition += moof.Length + mdatSize;
        BytesWritten = _filePosition;
        // Decode times advance only after writing, so the tfdt just written carried the time at
        // the start of this fragment.
        foreach (Mp4Sample sample in samples) _baseMediaDecodeTime += sample.Duration;
        if (audio is not null)
            foreach (Mp4Sample sample in audio) _audioDecodeTime += sample.Duration;
    }

    // --------------------------- finalization ------------------------------

    /// <summary>Appends the random-access index and patches the total durations.</summary>
    public void FinalizeFile()
    {
        // Runs at most once. _finalized is set before any I/O, so a failure part way through is
        // not retried by Dispose.
        if (_finalized || _disposed) return;
        _finalized = true;

        try
        {
            // The index is appended at the current end before patching seeks back, which keeps the
            // mfra at the tail of the file.
            WriteMfra();
            // On a non-seekable stream the durations stay zero and only the mfra is added.
            if (!_stream.CanSeek) return;

            // Durations that exceed the 32-bit fields saturate rather than wrap;
            // mehd carries the full 64-bit value.
            ulong mediaTicks = _baseMediaDecodeTime;
            // Converts 90 kHz ticks to the movie timescale of 1000 per second: 900000 ticks become
            // 10000, which is ten seconds.
            ulong movieTicks = mediaTicks * MovieTimescale / VideoTimescale;
            // mvhd and tkhd take movie-timescale values, while mdhd below takes the 90 kHz media
            // value.
            PatchUInt32(_mvhdDurationOffset, (uint)Math.Min(movieTicks, uint.MaxValue));
            PatchUInt32(_tkhdDurationOffset, (uint)Math.Min(movieTicks, uint.MaxValue));
            PatchUInt32(_mdhdDurationOffset, (uint)Math.Min(mediaTicks, uint.MaxValue));
            // mehd was written as version 1, so its 8-byte field takes the movie value without
            // saturating.
            PatchUInt64(_mehdDurationOffset, movieTicks);
            // Returns the position to the end so any later write appends after the mfra instead of
            // overwriting the header.
            _stream.Seek(0, SeekOrigin.End);
            _stream.Flush();
        }
        catch (IOException)
        {
            // The disk failed; the fragments already on disk remain independently
            // decodable via tfdt, just without the global index and exact durations.
        }
    }

    /// <summary>Builds the <c>mfra</c> index pointing at every fragment's <c>moof</c>.</summary>
    private void WriteMfra()
    {
        // With no fragments there is no index, and no mfra box is written at all.
        if (_fragmentIndex.Count == 0) return;
        using var payload = new MemoryStream();
        // tfra version 1, so each entry's time and offset take 64 bits.
        WriteFullBoxHeader(payload, 1, 0);
        WriteUInt32(payload, TrackId);
        // Zero in the size fields makes each of the three per-entry numbers one byte wide,
        // matching the single bytes written below.
        WriteUInt32(payload, 0);                  // traf_number/trun_number/sample_number sizes
        // Entry count; only the video track ID is indexed.
        WriteUInt32(payload, (uint)_fragmentIndex.Count);
        foreach (var entry in _fragmentIndex)
        {
            WriteUInt64(payload, entry.Time);     // version 1: 64-bit time
            WriteUInt64(payload, entry.Offset);
            payload.WriteByte(1);                 // traf_number
            payload.WriteByte(1);                 // trun_number
            // Each fragment has one video traf and one trun, and the entry points at its first
            // sample.
            payload.WriteByte(1);                 // sample_number
        }

        using var mfra = new MemoryStream();
        WriteBox(mfra, "tfra", payload.ToArray());
        // mfro's size field holds the whole mfra: the tfra bytes, the 8-byte mfra header and the
        // 16-byte mfro (header, version/flags, size). A 43-byte tfra, as for a single fragment,
        // gives 67.
        int mfraSize = (int)mfra.Length + 8 + 16;     // plus the mfro box itself
        using (var mfro = new MemoryStream(16))
        {
            WriteFullBoxHeader(mfro, 0, 0);
            WriteUInt32(mfro, (uint)mfraSize);
            // mfro is appended to the same buffer after tfra, so it is the last box and its size
            // field forms the file's final four bytes.
            WriteBox(mfra, "mfro", mfro.ToArray());
        }

        byte[] body = mfra.ToArray();
        WriteBoxHeader(_stream, body.Length + 8, "mfra");
        _stream.Write(body, 0, body.Length);
        // Advances the file position so BytesWritten includes the index.
        _filePosition += body.Length + 8;
        BytesWritten = _filePosition;
    }

    private void PatchUInt32(long offset, uint value)
    {
        // A negative offset marks a field that was never located, and the write is skipped.
        if (offset < 0) return;
        _stream.Seek(offset, SeekOrigin.Begin);
        WriteUInt32(_stream, value);
    }

    private void PatchUInt64(long offset, ulong value)
    {
        // Same rule as PatchUInt32, for the 64-bit mehd field.
        if (offset < 0) return;
        _stream.Seek(offset, SeekOrigin.Begin);
        WriteUInt64(_stream, value);
    }

    /// <summary>Forces the muxer's buffered bytes to the destination stream.</summary>
    public void Flush() => _stream.Flush();

    // -------------------------------- lifetime -----------------------------

    public void Dispose()
    {
        if (_disposed) return;
        // Finalization runs before _disposed is set because FinalizeFile returns early on a
        // disposed writer.
        FinalizeFile();
        _disposed = true;

        // A flush failure is swallowed so an owned stream is still disposed.
        try { _stream.Flush(); }
        catch (IOException) { /* failing destination; see FinalizeFile */ }

        if (_ownsStream)
            _stream.Dispose();
    }

    // ------------------------------ init segment ---------------------------

    private void WriteInitSegment()
    {
        // Build into a buffer so the field offsets patched at finalization can be
        // measured structurally instead of hard-coded.
        using var init = new MemoryStream(512);
        // ftyp then moov, both into the buffer, so FindBox can walk the real bytes.
        WriteFtyp(init);
        WriteMoov(init);
        byte[] bytes = init.ToArray();

        // Each offset adds the bytes before the duration field. mvhd has the 8-byte header, 4
        // version/flags, 4 creation, 4 modification and 4 timescale, giving 24. tkhd has a track
        // ID and 4 reserved bytes in place of the timescale, giving 28. mehd puts its field right
        // after version/flags, at 12.
        _mvhdDurationOffset = FindBox(bytes, "moov", "mvhd") + 24;
        // FindBox takes the first match, and WriteMoov writes the video trak first, so this lands
        // on the video track.
        _tkhdDurationOffset = FindBox(bytes, "moov", "trak", "tkhd") + 28;
        _mdhdDurationOffset = FindBox(bytes, "moov", "trak", "mdia", "mdhd") + 24;
        _mehdDurationOffset = FindBox(bytes, "moov", "mvex", "mehd") + 12;

        _stream.Write(bytes, 0, bytes.Length);
        // Offsets into the buffer equal stream offsets only because the init segment is the first
        // thing written.
        _filePosition = bytes.Length;
        BytesWritten = _filePosition;
    }

    /// <summary>Locates the box reached by following every given box type in turn.</summary>
    private static long FindBox(byte[] buffer, params string[] path)
    {
        // Search window in the buffer. Each path step narrows it to the children of the box found
        // at the previous step.
        long start = 0;
        long end = buffer.Length;
        long found = -1;
        foreach (string type in path)
        {
            long cursor = start;
            found = -1;
            int foundSize = 0;
            while (cursor + 8 <= end)
            {
                // Reads the 32-bit big-endian box size.
                int size = buffer[cursor] << 24 | buffer[cursor + 1] << 16 | buffer[cursor + 2] << 8 | buffer[cursor + 3];
                // A size under 8, or one reaching past the window, ends the scan, and the lookup
                // then throws below.
                if (size < 8 || cursor + size > end) break;
                if (buffer[cursor + 4] == type[0] && buffer[cursor + 5] == type[1] &&
                    buffer[cursor + 6] == type[2] && buffer[cursor + 7] == type[3])
                {
                    found = cursor;
                    foundSize = size;
                    break;
                }
                // Steps to the next sibling by the box's total size.
                cursor += size;
            }
            if (found < 0)
                throw new InvalidOperationException($"Malformed MP4 header: no '{type}' box.");
            // Descends past the found box's 8-byte header. This is correct only for plain
            // container steps such as moov, trak, mdia and mvex, not for full boxes that carry
            // version and flags before their children.
            start = found + 8;
            end = found + foundSize;
        }
        // Returns the start of the last box in the path, so callers add the field's offset within
        // that box.
        return found;
    }

    private void WriteFtyp(Stream target)
    {
        using var payload = new MemoryStream(40);
        WriteFourCc(payload, "iso5");              // major brand
        WriteUInt32(payload, 512);                 // minor version
        WriteFourCc(payload, "iso5");
        WriteFourCc(payload, "iso6");
        WriteFourCc(payload, "mp41");
        // The sample entry type, for example hvc1, is also listed as a compatible brand, except
        // for mp4v.
        if (_video.SampleEntryType != "mp4v") WriteFourCc(payload, _video.SampleEntryType);
        WriteBox(target, "ftyp", payload.ToArray());
    }

    private void WriteMoov(Stream target)
    {
        using var payload = new MemoryStream();
        // The order is mvhd, video trak, optional audio trak, then mvex, and WriteInitSegment's
        // lookups rely on the video trak coming first.
        WriteBox(payload, "mvhd", BuildMvhd());
        WriteBox(payload, "trak", BuildTrak());
        if (_audio is not null)
            WriteBox(payload, "trak", BuildAudioTrak(_audio));
        WriteBox(payload, "mvex", BuildMvex());
        WriteBox(target, "moov", payload.ToArray());
    }

    private byte[] BuildMvhd()
    {
        using var payload = new MemoryStream();
        WriteFullBoxHeader(payload, 0, 0);
        WriteUInt32(payload, 0);                           // creation_time
        WriteUInt32(payload, 0);                           // modification_time
        WriteUInt32(payload, MovieTimescale);
        WriteUInt32(payload, 0);                           // duration (not known up front)
        WriteUInt32(payload, 0x00010000);                  // rate = 1.0
        WriteUInt16(payload, 0x0100);                      // volume = 1.0
        WriteUInt16(payload, 0);                           // reserved
        WriteUInt32(payload, 0);
        WriteUInt32(payload, 0);
        WriteUnityMatrix(payload);
        for (int i = 0; i < 6; i++) WriteUInt32(payload, 0); // pre_defined
        // The next free track ID is one past the highest assigned: 3 when the audio track (ID 2)
        // exists, otherwise 2.
        WriteUInt32(payload, _audio is not null ? 3u : 2u);  // next_track_ID

        return payload.ToArray();
    }

    /// <summary>
    /// Builds the audio trak with track ID 2. It follows the video track's tkhd/mdia/minf layout,
    /// but with a sound handler, an smhd and the sample rate as the media timescale.
    /// </summary>
    private static byte[] BuildAudioTrak(Mp4AudioConfig audio)
    {
        using var payload = new MemoryStream();
        using (var tkhd = new MemoryStream(80))
        {
            WriteFullBoxHeader(tkhd, 0, 0x7);     // enabled | in_movie | in_preview
            WriteUInt32(tkhd, 0);                 // creation_time
            WriteUInt32(tkhd, 0);                 // modification_time
            WriteUInt32(tkhd, AudioTrackId);
            WriteUInt32(tkhd, 0);                 // reserved
            WriteUInt32(tkhd, 0);                 // duration
            WriteUInt32(tkhd, 0);                 // reserved
            WriteUInt32(tkhd, 0);                 // reserved
            WriteUInt16(tkhd, 0);                 // layer
            WriteUInt16(tkhd, 1);                 // alternate_group
            WriteUInt16(tkhd, 0x0100);            // volume (audio only)
            WriteUInt16(tkhd, 0);
            WriteUnityMatrix(tkhd);
            WriteUInt32(tkhd, 0);                 // width (ignored for audio)
            WriteUInt32(tkhd, 0);                 // height
            WriteBox(payload, "tkhd", tkhd.ToArray());
        }

        using var mdia = new MemoryStream();
        using (var mdhd = new MemoryStream(32))
        {
            WriteFullBoxHeader(mdhd, 0, 0);
            WriteUInt32(mdhd, 0);                                   // creation_time
            WriteUInt32(mdhd, 0);                                   // modification_time
            // The media timescale equals the sample rate, so audio durations and tfdt values are
            // ticks of that rate. A zero or negative rate is raised to 1.
            WriteUInt32(mdhd, (uint)Math.Max(1, audio.SampleRate)); // timescale = sample rate
            WriteUInt32(mdhd, 0);                                   // duration
            WriteUInt16(mdhd, 0x55C4);                              // language = "und"
            WriteUInt16(mdhd, 0);                                   // pre_defined
            WriteBox(mdia, "mdhd", mdhd.ToArray());
        }
        using (var hdlr = new MemoryStream(32))
        {
            WriteFullBoxHeader(hdlr, 0, 0);
            WriteUInt32(hdlr, 0);                                   // pre_defined
            WriteFourCc(hdlr, "soun");
            WriteUInt32(hdlr, 0); WriteUInt32(hdlr, 0); WriteUInt32(hdlr, 0); // reserved
            WriteNullTerminatedAscii(hdlr, "SoundHandler");
            WriteBox(mdia, "hdlr", hdlr.ToArray());
        }
        using (var minf = new MemoryStream())
        {
            using (var smhd = new MemoryStream(16))
            {
                WriteFullBoxHeader(smhd, 0, 0);
                WriteUInt16(smhd, 0);             // balance
                WriteUInt16(smhd, 0);             // reserved
                WriteBox(minf, "smhd", smhd.ToArray());
            }
            using (var dinf = new MemoryStream())
            using (var dref = new MemoryStream(16))
            {
                WriteFullBoxHeader(dref, 0, 0);
                WriteUInt32(dref, 1);             // entry_count
                using (var url = new MemoryStream(4))
                {
                    // Flag 1 means the media is in this same file, so no URL string follows.
                    WriteFullBoxHeader(url, 0, 1); // flags = self-contained
                    WriteBox(dref, "url ", url.ToArray());
                }
                WriteBox(dinf, "dref", dref.ToArray());
                WriteBox(minf, "dinf", dinf.ToArray());
            }
            using (var stbl = new MemoryStream())
            {
                // The sample data lives in the fragments, so every sample table an
                // empty track must still carry is empty, exactly as BuildStbl does.
                using (var stsd = new MemoryStream(64))
                {
                    WriteFullBoxHeader(stsd, 0, 0);
                    WriteUInt32(stsd, 1);         // entry_count
                    // The box type comes from the audio config, so it must be exactly four
                    // characters or WriteFourCc throws.
                    WriteBox(stsd, audio.SampleEntry, BuildAudioSampleEntry(audio));
                    WriteBox(stbl, "stsd", stsd.ToArray());
                }
                foreach (string emptyTable in new[] { "stts", "stsc", "stco" })
                {
                    using var empty = new MemoryStream(12);
                    WriteFullBoxHeader(empty, 0, 0);
                    WriteUInt32(empty, 0);
                    WriteBox(stbl, emptyTable, empty.ToArray());
                }
                using (var stsz = new MemoryStream(20))
                {
                    WriteFullBoxHeader(stsz, 0, 0);
                    WriteUInt32(stsz, 0);         // sample_size
                    WriteUInt32(stsz, 0);         // sample_count
                    WriteBox(stbl, "stsz", stsz.ToArray());
                }
                WriteBox(minf, "stbl", stbl.ToArray());
            }
            WriteBox(mdia, "minf", minf.ToArray());
        }
        WriteBox(payload, "mdia", mdia.ToArray());
        return payload.ToArray();
    }

    private static byte[] BuildAudioSampleEntry(Mp4AudioConfig audio)
    {
        using var entry = new MemoryStream();
        for (int i = 0; i < 6; i++) entry.WriteByte(0);    // reserved
        WriteUInt16(entry, 1);                             // data_reference_index
        WriteUInt32(entry, 0); WriteUInt32(entry, 0);      // reserved
        // The channel count is at least 1.
        WriteUInt16(entry, (ushort)Math.Max(1, audio.Channels));
        WriteUInt16(entry, 16);                            // samplesize
        WriteUInt16(entry, 0); WriteUInt16(entry, 0);      // pre_defined / reserved
        // Sample rate in 16.16 fixed point, clipped to 65535 to fit the integer part. 48000
        // becomes 0xBB800000, while 96000 would be stored as 65535.
        WriteUInt32(entry, (uint)(Math.Min(audio.SampleRate, 0xFFFF) << 16)); // 16.16 fixed

        // Only mp4a gets an esds, and only when config bytes are present. Other entry types keep
        // the bare sample entry.
        if (audio.SampleEntry == "mp4a")
        {
            byte[]? config = audio.AacConfig;
            if (config is { Length: > 0 })
                WriteBox(entry, "esds", BuildEsds(config, 0x40, 0x05));
        }
        return entry.ToArray();
    }

    private byte[] BuildTrak()
    {
        using var payload = new MemoryStream();
        WriteBox(payload, "tkhd", BuildTkhd());
        WriteBox(payload, "mdia", BuildMdia());
        return payload.ToArray();
    }

    private byte[] BuildTkhd()
    {
        using var payload = new MemoryStream();
        WriteFullBoxHeader(payload, 0, 0x7);          // enabled | in_movie | in_preview
        WriteUInt32(payload, 0);                      // creation_time
        WriteUInt32(payload, 0);                      // modification_time
        WriteUInt32(payload, TrackId);
        WriteUInt32(payload, 0);                      // reserved
        WriteUInt32(payload, 0);                      // duration, patched at finalization
        WriteUInt32(payload, 0);                      // reserved
        WriteUInt32(payload, 0);                      // reserved
        WriteUInt16(payload, 0);                      // layer
        WriteUInt16(payload, 0);                      // alternate_group
        WriteUInt16(payload, 0);                      // volume (video)
        WriteUInt16(payload, 0);                      // reserved
        WriteUnityMatrix(payload);
        // Width and height in 16.16 fixed point: a width of 1920 becomes 0x07800000.
        WriteUInt32(payload, (uint)(_video.Width << 16));   // width  16.16 fixed
        WriteUInt32(payload, (uint)(_video.Height << 16));  // height 16.16 fixed

        return payload.ToArray();
    }

    private byte[] BuildMdia()
    {
        using var payload = new MemoryStream();

        using (var mdhd = new MemoryStream(32))
        {
            WriteFullBoxHeader(mdhd, 0, 0);
            WriteUInt32(mdhd, 0);                     // creation_time
            WriteUInt32(mdhd, 0);                     // modification_time
            // Video media timescale of 90 kHz, the unit of all video sample durations and tfdt
            // values.
            WriteUInt32(mdhd, VideoTimescale);
            WriteUInt32(mdhd, 0);                     // duration (unknown while fragmented)
            WriteUInt16(mdhd, 0x55C4);                // language = "und"
            WriteUInt16(mdhd, 0);                     // pre_defined
            WriteBox(payload, "mdhd", mdhd.ToArray());
        }

        using (var hdlr = new MemoryStream(32))
        {
            WriteFullBoxHeader(hdlr, 0, 0);
            WriteUInt32(hdlr, 0);                     // pre_defined
            WriteFourCc(hdlr, "vide");
            WriteUInt32(hdlr, 0);                     // reserved
            WriteUInt32(hdlr, 0);
            WriteUInt32(hdlr, 0);
            WriteNullTerminatedAscii(hdlr, "VideoHandler");
            WriteBox(payload, "hdlr", hdlr.ToArray());
        }

        WriteBox(payload, "minf", BuildMinf());
        return payload.ToArray();
    }

    private byte[] BuildMinf()
    {
        using var payload = new MemoryStream();

        using (var vmhd = new MemoryStream(16))
        {
            WriteFullBoxHeader(vmhd, 0, 1);
            WriteUInt16(vmhd, 0);                     // graphicsmode
            for (int i = 0; i < 3; i++) WriteUInt16(vmhd, 0);
            WriteBox(payload, "vmhd", vmhd.ToArray());
        }

        using (var dinf = new MemoryStream())
        using (var dref = new MemoryStream(16))
        {
            WriteFullBoxHeader(dref, 0, 0);
            WriteUInt32(dref, 1);                     // entry_count
            using (var url = new MemoryStream(4))
            {
                WriteFullBoxHeader(url, 0, 1);        // flags = self-contained
                WriteBox(dref, "url ", url.ToArray());
            }
            WriteBox(dinf, "dref", dref.ToArray());
            WriteBox(payload, "dinf", dinf.ToArray());
        }

        WriteBox(payload, "stbl", BuildStbl());
        return payload.ToArray();
    }

    private byte[] BuildStbl()
    {
        using var payload = new MemoryStream();

        using (var stsd = new MemoryStream(256))
        {
            WriteFullBoxHeader(stsd, 0, 0);
            WriteUInt32(stsd, 1);                     // entry_count
            // The configured sample entry type names the box that wraps BuildVisualSampleEntry's
            // output.
            WriteBox(stsd, _video.SampleEntryType, BuildVisualSampleEntry());
            WriteBox(payload, "stsd", stsd.ToArray());
        }

        // Sample tables are empty because the sample data lives in fragments.
        foreach (string emptyTable in new[] { "stts", "stsc", "stco" })
        {
            using var contents = new MemoryStream(12);
            WriteFullBoxHeader(contents, 0, 0);
            WriteUInt32(contents, 0);
            WriteBox(payload, emptyTable, contents.ToArray());
        }

        using (var stsz = new MemoryStream(20))
        {
            WriteFullBoxHeader(stsz, 0, 0);
            WriteUInt32(stsz, 0);                     // sample_size
            WriteUInt32(stsz, 0);                     // sample_count
            WriteBox(payload, "stsz", stsz.ToArray());
        }

        return payload.ToArray();
    }

    private byte[] BuildVisualSampleEntry()
    {
        using var payload = new MemoryStream();
        for (int i = 0; i < 6; i++) payload.WriteByte(0);   // reserved
        WriteUInt16(payload, 1);                     // data_reference_index
        WriteUInt16(payload, 0);                     // pre_defined
        WriteUInt16(payload, 0);                     // reserved
        for (int i = 0; i < 3; i++) WriteUInt32(payload, 0); // pre_defined
        // These are plain 16-bit integers, unlike the 16.16 values in tkhd.
        WriteUInt16(payload, (ushort)_video.Width);
        WriteUInt16(payload, (ushort)_video.Height);
        WriteUInt32(payload, 0x00480000);            // horiz resolution 72 dpi
        WriteUInt32(payload, 0x00480000);            // vert resolution 72 dpi
        WriteUInt32(payload, 0);                     // reserved
        WriteUInt16(payload, 1);                     // frame_count
        for (int i = 0; i < 32; i++) payload.WriteByte(0);  // compressorname
        WriteUInt16(payload, 0x0018);                // depth = 24
        WriteUInt16(payload, 0xFFFF);                // pre_defined

        // For MP4V the configuration record holds a plain decoder-specific info
        // blob, which ISO/IEC 14496-14 wraps in an esds box.
        if (_video.SampleEntryType == "mp4v")
            WriteBox(payload, "esds", BuildEsds(_video.ConfigurationRecord, 0x20, 0x04));
        else
            WriteBox(payload, _video.SampleEntryType == "hvc1" ? "hvcC" : "avcC", _video.ConfigurationRecord);

        return payload.ToArray();
    }

    /// <summary>
    /// Builds the <c>esds</c> full box for an MPEG-4 elementary stream, wrapping the
    /// decoder-specific info in ISO/IEC 14496-1 descriptors as required by
    /// ISO/IEC 14496-14.
    /// </summary>
    private static byte[] BuildEsds(byte[] decoderSpecificInfo,
        byte objectType = 0x20, byte streamType = 0x04)
    {
        // Writes one descriptor: a tag byte, then the size in four 7-bit groups with the high bit
        // set on the first three, then the body. A 2-byte body gets size bytes 80 80 80 02. Always
        // using four bytes fits sizes up to 2^28 - 1.
        static void Descriptor(Stream stream, byte tag, byte[] body)
        {
            stream.WriteByte(tag);
            // size written with the 4 x 7 bit expandable encoding readers expect
            int size = body.Length;
            stream.WriteByte((byte)(0x80 | ((size >> 21) & 0x7F)));
            stream.WriteByte((byte)(0x80 | ((size >> 14) & 0x7F)));
            stream.WriteByte((byte)(0x80 | ((size >> 7) & 0x7F)));
            stream.WriteByte((byte)(size & 0x7F));
            stream.Write(body, 0, body.Length);
        }

        byte[] configDescriptor;
        using (var decoderSpecific = new MemoryStream())
        {
            // Innermost level: tag 0x05 wraps the raw decoder-specific bytes unchanged.
            Descriptor(decoderSpecific, 0x05, decoderSpecificInfo);
            configDescriptor = decoderSpecific.ToArray();
        }

        byte[] decoderConfig;
        using (var config = new MemoryStream())
        {
            config.WriteByte(objectType);                              // objectType
            // Stream type goes in the top six bits with the lowest bit set and the bit above it
            // clear, so 0x04 gives 0x11 and 0x05 gives 0x15.
            config.WriteByte((byte)((streamType << 2) | 0x01));       // streamType | upstream
            config.WriteByte(0); config.WriteByte(0); config.WriteByte(0); // bufferSizeDB
            WriteUInt32(config, 0);                                    // maxBitrate
            WriteUInt32(config, 0);                                    // avgBitrate
            config.Write(configDescriptor, 0, configDescriptor.Length);
            using var wrapped = new MemoryStream();
            // Tag 0x04 wraps the fields above together with the nested 0x05 descriptor, giving the
            // nesting 03 > 04 > 05 with a sibling 06.
            Descriptor(wrapped, 0x04, config.ToArray());
            decoderConfig = wrapped.ToArray();
        }

        byte[] slConfig;
        using (var sl = new MemoryStream())
        {
            Descriptor(sl, 0x06, new byte[] { 0x02 });                 // predefined: MP4
            slConfig = sl.ToArray();
        }

        using var esds = new MemoryStream();
        // ES_ID is fixed at 1 for every track.
        WriteUInt16(esds, 1);                        // ES_ID
        esds.WriteByte(0);                           // flags + streamPriority
        esds.Write(decoderConfig, 0, decoderConfig.Length);
        esds.Write(slConfig, 0, slConfig.Length);

        using var payload = new MemoryStream();
        WriteFullBoxHeader(payload, 0, 0);
        // The full box header precedes the outer 0x03 descriptor, which wraps the ES_ID, the flags
        // byte and the 0x04 and 0x06 descriptors.
        Descriptor(payload, 0x03, esds.ToArray());  // ES_Descriptor
        return payload.ToArray();
    }

    private byte[] BuildMvex()
    {
        using var payload = new MemoryStream();

        using (var mehd = new MemoryStream(20))
        {
            // Version 1 gives mehd a 64-bit duration, which FinalizeFile patches without
            // saturating.
            WriteFullBoxHeader(mehd, 1, 0);
            WriteUInt64(mehd, 0);                         // fragment_duration, patched at finalization
            WriteBox(payload, "mehd", mehd.ToArray());
        }

        using (var trex = new MemoryStream(24))
        {
            WriteFullBoxHeader(trex, 0, 0);
            WriteUInt32(trex, TrackId);                   // track_ID
            WriteUInt32(trex, 1);                         // default_sample_description_index
            // Every trun written here sets duration, size and flags per sample, so these zero
            // defaults do not supply those values.
            WriteUInt32(trex, 0);                         // default_sample_duration
            WriteUInt32(trex, 0);                         // default_sample_size
            WriteUInt32(trex, 0);                         // default_sample_flags
            WriteBox(payload, "trex", trex.ToArray());
        }

        // A second trex exists only with audio, matching the audio trak in moov.
        if (_audio is not null)
        {
            using var trex = new MemoryStream(24);
            WriteFullBoxHeader(trex, 0, 0);
            WriteUInt32(trex, AudioTrackId);              // track_ID
            WriteUInt32(trex, 1);                         // default_sample_description_index
            WriteUInt32(trex, 0);                         // default_sample_duration
            WriteUInt32(trex, 0);                         // default_sample_size
            WriteUInt32(trex, 0);                         // default_sample_flags
            WriteBox(payload, "trex", trex.ToArray());
        }

        return payload.ToArray();
    }

    // ------------------------------ media fragment -------------------------

    /// <summary>Builds the <c>moof</c> describing the given samples.</summary>
    /// <remarks><paramref name="audioOffsetPatchPosition"/> is -1 when there is no audio.</remarks>
    private byte[] BuildMoof(
        IReadOnlyList<Mp4Sample> samples, IReadOnlyList<Mp4Sample>? audio,
        out int dataOffsetPatchPosition, out int audioOffsetPatchPosition)
    {
        using var payload = new MemoryStream();

        using (var mfhd = new MemoryStream(16))
        {
            WriteFullBoxHeader(mfhd, 0, 0);
            // Sequence number already incremented by WriteFragment, so fragments are numbered from
            // 1.
            WriteUInt32(mfhd, _sequenceNumber);
            WriteBox(payload, "mfhd", mfhd.ToArray());
        }

        // Each traf knows its data_offset only once the whole moof size is fixed, so it
        // leaves the value blank and reports back where it must be written.
        byte[] videoTraf = BuildTraf(TrackId, _baseMediaDecodeTime, samples, true, out int videoPatch);
        // Position of the video traf within the moof payload, taken before its header is written.
        int videoTrafPosition = (int)payload.Position;
        WriteBox(payload, "traf", videoTraf);

        int audioTrafPosition = -1;
        int audioTrafPatch = 0;
        if (audio is not null)
        {
            // The audio traf uses the audio decode time and track ID. Passing false flags every
            // audio sample as a key frame.
            byte[] audioTraf = BuildTraf(AudioTrackId, _audioDecodeTime, audio, false, out audioTrafPatch);
            audioTrafPosition = (int)payload.Position;
            WriteBox(payload, "traf", audioTraf);
        }

        byte[] moofPayload = payload.ToArray();
        using var moof = new MemoryStream(moofPayload.Length + 8);
        WriteBoxHeader(moof, moofPayload.Length + 8, "moof");
        moof.Write(moofPayload, 0, moofPayload.Length);

        // Patch positions are relative to the start of the moof box; the data offsets
        // written there point just past this moof's mdat header.
        dataOffsetPatchPosition = 8 + videoTrafPosition + 8 + videoPatch;
        // Same sum for the audio traf, or -1 when there is none; WriteFragment patches it only
        // when audio is present.
        audioOffsetPatchPosition = audioTrafPosition < 0 ? -1 : 8 + audioTrafPosition + 8 + audioTrafPatch;
        return moof.ToArray();
    }

    /// <summary>Builds a <c>traf</c> carrying the samples of one track.</summary>
    private static byte[] BuildTraf(
        uint trackId, ulong decodeTime, IReadOnlyList<Mp4Sample> samples, bool video,
        out int trunDataOffsetWithinTraf)
    {
        using var payload = new MemoryStream();

        using (var tfhd = new MemoryStream(12))
        {
            // default-base-is-moof makes trun data offsets relative to the start of the enclosing
            // moof, which WriteFragment's patch arithmetic depends on.
            WriteFullBoxHeader(tfhd, 0, 0x020000);   // default-base-is-moof
            WriteUInt32(tfhd, trackId);
            WriteBox(payload, "tfhd", tfhd.ToArray());
        }

        using (var tfdt = new MemoryStream(12))
        {
            // Version 1 stores the decode time in 64 bits.
            WriteFullBoxHeader(tfdt, 1, 0);
            WriteUInt64(tfdt, decodeTime);            // decode time in the track timescale
            WriteBox(payload, "tfdt", tfdt.ToArray());
        }

        using (var trun = new MemoryStream())
        {
            // data-offset | duration | size | flags
            WriteFullBoxHeader(trun, 0, 0x000701);
            WriteUInt32(trun, (uint)samples.Count);

            // data_offset follows the 4-byte version/flags and the 4-byte sample count, so it is
            // at 8 within the trun payload.
            trunDataOffsetWithinTraf = (int)trun.Position;
            WriteUInt32(trun, 0);                        // data_offset, patched by the caller
            foreach (Mp4Sample sample in samples)
            {
                WriteUInt32(trun, sample.Duration);
                WriteUInt32(trun, (uint)sample.Data.Length);
                // Audio samples always get the key-frame flags; video samples follow IsKeyFrame.
                WriteUInt32(trun, !video || sample.IsKeyFrame ? SampleFlagsKeyFrame : SampleFlagsDelta);
            }

            // Converts to an offset within the traf payload by adding where trun starts plus its
            // 8-byte header. With a 16-byte tfhd and a 20-byte tfdt, trun starts at 36, so the
            // field is at 36 + 8 + 8 = 52.
            trunDataOffsetWithinTraf += (int)payload.Position + 8;
            WriteBox(payload, "trun", trun.ToArray());
        }

        return payload.ToArray();
    }

    // ------------------------------ box helpers ----------------------------

    private static void WriteBox(Stream stream, string type, byte[] body)
    {
        // The size covers the 8-byte header plus the body, and only the 32-bit size form is
        // written.
        WriteBoxHeader(stream, body.Length + 8, type);
        stream.Write(body, 0, body.Length);
    }

    private static void WriteBoxHeader(Stream stream, int totalSize, string type)
    {
        WriteUInt32(stream, (uint)totalSize);
        WriteFourCc(stream, type);
    }

    private static void WriteFullBoxHeader(Stream stream, byte version, uint flags)
    {
        // Full box prefix: one version byte, then the low 24 bits of flags, big-endian.
        stream.WriteByte(version);
        stream.WriteByte((byte)(flags >> 16));
        stream.WriteByte((byte)(flags >> 8));
        stream.WriteByte((byte)flags);
    }

    private static void WriteFourCc(Stream stream, string fourCc)
    {
        // Each character is written as one byte, so a type must be four ASCII characters.
        if (fourCc.Length != 4)
            throw new ArgumentException("A box type is exactly four characters.", nameof(fourCc));
        foreach (char c in fourCc) stream.WriteByte((byte)c);
    }

    private static void WriteUInt16(Stream stream, ushort value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteUInt32(Stream stream, uint value)
    {
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static void WriteUInt64(Stream stream, ulong value)
    {
        for (int shift = 56; shift >= 0; shift -= 8) stream.WriteByte((byte)(value >> shift));
    }

    private static void WriteInt32BigEndian(byte[] buffer, int offset, int value)
    {
        // Overwrites four bytes in place. WriteFragment uses it to fill the data_offset fields
        // left as zero in an already built moof.
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    private static void WriteNullTerminatedAscii(Stream stream, string text)
    {
        // Each char is truncated to one byte, then a zero terminator is added.
        foreach (char c in text) stream.WriteByte((byte)c);
        stream.WriteByte(0);
    }

    private static void WriteUnityMatrix(Stream stream)
    {
        // Identity matrix: 16.16 ones on the diagonal and a 2.30 one (0x40000000) in the last
        // slot.
        foreach (uint value in new uint[] { 0x00010000, 0, 0, 0, 0x00010000, 0, 0, 0, 0x40000000 })
            WriteUInt32(stream, value);
    }
}
