using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace Nvr;

/// <summary>
/// A recording in fragmented MP4, read box by box: the video track's codec and parameter sets, the first sound track, and the samples of each moof.
/// </summary>
public sealed class RecordedFile : IDisposable
{
	private static readonly byte[] StartCode = { 0, 0, 0, 1 };
	private readonly FileStream _file;
	public string Codec { get; private set; } = "H264";
	public uint Timescale { get; private set; } = 90000;
	public byte[] ParameterSets { get; private set; } = [];
	private uint _audioTimescale = 8000;
	/// <summary>MPEG-4 decoder config to be inserted before each keyframe, since the stream's payload does not have it when passed on.</summary>
	private byte[] _mpeg4Config = [];

	private RecordedFile(FileStream file)
	{
		_file = file;
	}

	public int Width { get; private set; }
	public int Height { get; private set; }
	public RecordedAudioTrack? Audio { get; private set; }

	/// <summary>
	/// Every sample of video and audio, merged across moofs in order of time, video before audio at equal times.
	/// </summary>
	public IEnumerable<RecordedMedia> Media()
	{
		List<RecordedMedia> pending = [];
		foreach (List<RecordedMedia> fragment in MediaFragments())
		{
			if (fragment.Count == 0)
			{
				continue;
			}
			// From this point on nothing earlier can turn up, so whatever is before it is handed over.
			ulong start = fragment.Min(m => m.Time90k);
			// Sorted by time, with video before audio when times are equal, so the prefix handed
			// over below matches the documented order.
			pending.Sort(static (a, b) => a.Time90k == b.Time90k ? a.IsAudio.CompareTo(b.IsAudio) : a.Time90k.CompareTo(b.Time90k));
			// Anything in pending with a time before the new moof's earliest sample can no longer
			// be overtaken by a later moof's sample; that prefix is yielded and dropped.
			int ready = pending.FindIndex(m => m.Time90k >= start);
			if (ready < 0)
			{
				ready = pending.Count;
			}
			for (int i = 0; i < ready; i++)
			{
				yield return pending[i];
			}
			pending.RemoveRange(0, ready);
			// The rest waits, because the next moof may still hold samples that belong between
			// these.
			pending.AddRange(fragment);
		}
		// After the last moof nothing else can arrive, so all that is left goes out in order.
		pending.Sort(static (a, b) => a.Time90k == b.Time90k ? a.IsAudio.CompareTo(b.IsAudio) : a.Time90k.CompareTo(b.Time90k));
		foreach (RecordedMedia m in pending)
		{
			yield return m;
		}
	}

	/// <summary>One list per moof, holding the samples of all its trafs in order of time.</summary>
	private IEnumerable<List<RecordedMedia>> MediaFragments()
	{
		// From the top, so a scan or an enumeration before this one does not leave it at the end.
		_file.Position = 0;
		while (TryReadBoxHeader(out string type, out long size, out long payloadStart))
		{
			if (type != "moof")
			{
				if (!Skip(payloadStart, size))
				{
					yield break;
				}
				continue;
			}
			if (ReadPayload(payloadStart, size) is not byte[] moof)
			{
				yield break;
			}
			long moofStart = payloadStart - 8;
			List<RecordedMedia> fragment = [];
			List<(ulong Time, bool Audio, bool Keyframe, long Offset, uint SampleSize, uint SampleDuration)> raw = [];
			foreach (byte[] traf in FindChildren(moof, "traf"))
			{
				if (!ParseTraf(traf, out uint trackId, out ulong trafTime, out List<(uint Duration, uint Size, bool Keyframe)> trafSamples, out uint dataOffset))
				{
					continue;
				}
				bool audio = Audio != null && trackId == Audio.TrackId;
				// With a sound track known, only track ids 0 and 1 count as video; any other track
				// is skipped. Without a sound track every traf is taken as video.
				if (!audio && Audio != null && trackId != 1 && trackId != 0)
				{
					continue;
				}
				// A traf's data-offset counts from the moof box's first byte, and the header is 8
				// bytes before payloadStart.
				long offset = moofStart + dataOffset;
				ulong time = trafTime;
				foreach ((uint duration, uint sampleSize, bool keyframe) in trafSamples)
				{
					// Each track's times are rescaled to 90 kHz, e.g. audio at 8000 per second:
					// time 16000 gives 16000 * 90000 / 8000 = 180000, two seconds.
					ulong time90k = audio ? time * 90000 / _audioTimescale : time * 90000 / Timescale;
					raw.Add((time90k, audio, keyframe, offset, sampleSize, duration));
					offset += sampleSize;
					time += duration;
				}
			}
			// Samples from all trafs are merged into one time order before their payloads are
			// read, so each list holds its moof in time order.
			raw.Sort(static (a, b) => a.Time == b.Time ? a.Audio.CompareTo(b.Audio) : a.Time.CompareTo(b.Time));
			bool aborted = false;
			foreach ((ulong time90k, bool audio, bool keyframe, long offset, uint sampleSize, uint sampleDuration) in raw)
			{
				// A sample too large for an array, or one running past the end of the file, stops
				// everything after it in the moof.
				if (sampleSize > Array.MaxLength || offset + sampleSize > _file.Length)
				{
					aborted = true;
					break;
				}
				byte[] payload = new byte[(int)sampleSize];
				_file.Position = offset;
				if (!ReadExactly(payload))
				{
					aborted = true;
					break;
				}
				if (audio)
				{
					fragment.Add(new RecordedMedia(time90k, true, true, payload, sampleDuration));
					continue;
				}
				byte[] frame = Codec == "MPEG4"
					? (keyframe && _mpeg4Config.Length > 0 ? [.. _mpeg4Config, .. payload] : payload)
					: ToAnnexB(payload);
				fragment.Add(new RecordedMedia(time90k, false, keyframe, frame, 0));
			}
			// The samples read before an abort are still handed over, then reading stops.
			yield return fragment;
			if (aborted)
			{
				yield break;
			}
			// Seeks past the moof, because reading the samples left the position inside the mdat.
			_file.Position = payloadStart + size;
		}
	}

	public static RecordedFile Open(string path)
	{
		// Sharing read, write and delete lets the file be opened while it is still being written
		// or being removed.
		FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 << 10);
		RecordedFile result = new(file);
		try
		{
			result.ReadHeader();
			return result;
		}
		catch
		{
			// The stream is closed here because on failure no caller receives the object that owns
			// it.
			file.Dispose();
			throw;
		}
	}

	/// <summary>The video track's frames: timestamp at 90 kHz, keyframe flag, and the frame in Annex B ready to be put before a decoder.</summary>
	public IEnumerable<RecordedFrame> Frames()
	{
		// From the top, so a scan or an enumeration before this one does not leave it at the end.
		_file.Position = 0;
		while (TryReadBoxHeader(out string type, out long size, out long payloadStart))
		{
			if (type != "moof")
			{
				if (Skip(payloadStart, size))
				{
					continue;
				}
				yield break;
			}
			if (ReadPayload(payloadStart, size) is not byte[] moof || !ParseMoof(moof, out ulong baseTime, out List<(uint Duration, uint Size, bool Keyframe)> samples, out uint fragmentOffset))
			{
				yield break;
			}
			// data-offset is relative to the start of the moof box.
			long offset = payloadStart - 8 + fragmentOffset;
			ulong time = baseTime;
			foreach ((uint duration, uint sampleSize, bool keyframe) in samples)
			{
				// A sample too large for an array, or one past the end of the file, ends the
				// enumeration.
				if (sampleSize > Array.MaxLength || offset + sampleSize > _file.Length)
				{
					yield break;
				}
				byte[] payload = new byte[(int)sampleSize];
				_file.Position = offset;
				if (!ReadExactly(payload))
				{
					yield break;
				}
				offset += sampleSize;
				byte[] frame;
				if (Codec == "MPEG4")
				{
					// The stream has no parameter sets, so the decoder config is put before each keyframe.
					frame = keyframe && _mpeg4Config.Length > 0 ? [.. _mpeg4Config, .. payload] : payload;
				}
				else
				{
					frame = ToAnnexB(payload);
				}
				yield return new RecordedFrame(time * 90000 / Timescale, keyframe, frame);
				time += duration;
			}
			// Seeks past the moof again, because reading samples moved the position into the mdat.
			_file.Position = payloadStart + size;
		}
	}

	/// <summary>How long the file plays for.</summary>
	public TimeSpan ScanDuration()
	{
		// ulong.MaxValue marks that no moof has been read yet; a file with none plays for zero.
		ulong first = ulong.MaxValue, end = 0;
		// From the top, so an enumeration before this one does not leave it at the end.
		_file.Position = 0;
		while (TryReadBoxHeader(out string type, out long size, out long payloadStart))
		{
			if (type == "moof")
			{
				if (ReadPayload(payloadStart, size) is not byte[] moof || !ParseMoof(moof, out ulong baseTime, out List<(uint Duration, uint Size, bool Keyframe)> samples, out _))
				{
					break;
				}
				// The start is the base time of the first moof, and the end is the latest sample
				// end seen in any moof.
				if (first == ulong.MaxValue)
				{
					first = baseTime;
				}
				ulong time = baseTime;
				foreach ((uint duration, _, _) in samples)
				{
					time += duration;
				}
				end = Math.Max(end, time);
			}
			if (!Skip(payloadStart, size))
			{
				break;
			}
		}
		// Uses the video timescale, e.g. end - first = 900000 at 90000 per second gives ten
		// seconds.
		return first == ulong.MaxValue ? TimeSpan.Zero : TimeSpan.FromSeconds((double)(end - first) / Timescale);
	}

	private void ReadHeader()
	{
		_file.Position = 0;
		while (TryReadBoxHeader(out string type, out long size, out long payloadStart))
		{
			if (type == "moov")
			{
				byte[] moov = ReadPayload(payloadStart, size) ?? throw new InvalidDataException("The file's header is cut off.");
				ParseMoov(moov);
				return;
			}
			if (!Skip(payloadStart, size))
			{
				break;
			}
		}
		throw new InvalidDataException("No moov box: not a recording.");
	}

	private void ParseMoov(byte[] moov)
	{
		// The sound track is found first and separately, because the lookups below take the first
		// trak, not a trak chosen by handler.
		ParseAudioTrack(moov);
		if (Find(moov, "trak", "mdia", "mdhd") is byte[] mdhd)
		{
			// A version 1 mdhd has 64-bit times, which puts the timescale further in.
			Timescale = BinaryPrimitives.ReadUInt32BigEndian(mdhd.AsSpan(mdhd[0] == 1 ? 20 : 12));
		}
		byte[] stsd = Find(moov, "trak", "mdia", "minf", "stbl", "stsd") ?? throw new InvalidDataException("No sample description.");
		ReadOnlySpan<byte> entry = stsd.AsSpan(8); // The visual sample entry, after the fullbox header and entry_count.
		string codec = Encoding.ASCII.GetString(entry.Slice(4, 4));
		// Any sample entry type besides these is taken as H264.
		Codec = codec switch { "hvc1" or "hev1" => "H265", "mp4v" => "MPEG4", _ => "H264" };
		// Width and height sit 32 and 34 bytes into the sample entry, counting from its size
		// field.
		Width = BinaryPrimitives.ReadUInt16BigEndian(entry[32..]);
		Height = BinaryPrimitives.ReadUInt16BigEndian(entry[34..]);
		// The child boxes start after the 8-byte box header and the 78-byte body, so at 86; their
		// length is the entry size minus both.
		byte[] children = entry.Slice(86, (int)BinaryPrimitives.ReadUInt32BigEndian(entry) - 8 - 78).ToArray(); // The visual sample entry's body is 78 bytes.
		if (Codec == "MPEG4")
		{
			if (FindChild(children, "esds") is byte[] esds)
			{
				// The decoder config comes out of the esds the same way as the audio's.
				_mpeg4Config = DecoderSpecificInfo(esds) ?? [];
			}
			return;
		}
		if (FindChild(children, Codec == "H265" ? "hvcC" : "avcC") is byte[] config)
		{
			ParameterSets = Codec == "H265" ? FromHvcC(config) : FromAvcC(config);
		}
	}

	/// <summary>The first sound track in the file, if any.</summary>
	private void ParseAudioTrack(byte[] moov)
	{
		foreach (byte[] trak in FindChildren(moov, "trak"))
		{
			byte[]? handler = Find(trak, "mdia", "hdlr");
			if (handler is null || handler.Length < 12 || Encoding.ASCII.GetString(handler, 8, 4) != "soun")
			{
				continue;
			}
			byte[]? tkhd = FindChild(trak, "tkhd"), mdhd = Find(trak, "mdia", "mdhd"), stsd = Find(trak, "mdia", "minf", "stbl", "stsd");
			if (tkhd is null || mdhd is null || stsd is null || stsd.Length < 44)
			{
				continue;
			}
			// The track id sits after the creation and modification times, at 12 or 20 depending
			// on the version.
			uint trackId = BinaryPrimitives.ReadUInt32BigEndian(tkhd.AsSpan(tkhd[0] == 1 ? 20 : 12));
			uint timescale = BinaryPrimitives.ReadUInt32BigEndian(mdhd.AsSpan(mdhd[0] == 1 ? 20 : 12));
			ReadOnlySpan<byte> entry = stsd.AsSpan(8);
			string type = Encoding.ASCII.GetString(entry.Slice(4, 4));
			int channels = BinaryPrimitives.ReadUInt16BigEndian(entry[24..]);
			// The sample rate is a 16.16 fixed-point number, so the top 16 bits are the whole
			// rate.
			int rate = (int)(BinaryPrimitives.ReadUInt32BigEndian(entry[32..]) >> 16);
			string? codec = type switch { "alaw" => "PCMA", "ulaw" => "PCMU", "mp4a" => "AAC", _ => null };
			if (codec is null || timescale == 0)
			{
				continue;
			}
			byte[]? config = null;
			if (codec == "AAC")
			{
				// An audio sample entry has a 28-byte body after its 8-byte header, so its child
				// boxes start at 36. The size is capped at what is present and floored at zero.
				if (FindChild(entry.Slice(36, Math.Max(0, Math.Min((int)BinaryPrimitives.ReadUInt32BigEndian(entry), entry.Length) - 8 - 28)).ToArray(), "esds") is byte[] esds)
				{
					// The decoder config is the esds's DecoderSpecificInfo descriptor, found by walking the descriptors in order.
					config = DecoderSpecificInfo(esds);
				}
			}
			// A rate of zero falls back to the media timescale, and at least one channel is always
			// reported.
			Audio = new RecordedAudioTrack(codec, rate > 0 ? rate : (int)timescale, Math.Max(1, channels), config, trackId);
			_audioTimescale = timescale;
			return;
		}
	}

	/// <summary>The decoder config in an esds box, got by walking the descriptors in order.</summary>
	private static byte[]? DecoderSpecificInfo(byte[] esds)
	{
		int p = 4; // Fullbox version + flags.
		if (!Descriptor(esds, ref p, 3, out _))
		{
			return null;
		}
		p += 2; // ES id.
		byte flags = esds[p++];
		if ((flags & 0x80) != 0) p += 2; // dependsOn
		if ((flags & 0x40) != 0) p += 1 + esds[p]; // URL
		// OCR stream flag: a 2-byte OCR ES id follows.
		if ((flags & 0x20) != 0) p += 2;
		if (!Descriptor(esds, ref p, 4, out _))
		{
			return null;
		}
		// Skips the fixed 13 bytes of the DecoderConfigDescriptor before its DecoderSpecificInfo:
		// object type, stream type and flags, buffer size, max and average bitrate.
		p += 13;
		return Descriptor(esds, ref p, 5, out int n) && p + n <= esds.Length ? esds.AsSpan(p, n).ToArray() : null;

		static bool Descriptor(byte[] d, ref int p, byte tag, out int length)
		{
			length = 0;
			if (p >= d.Length || d[p++] != tag)
			{
				return false;
			}
			// The descriptor length takes at most 4 bytes, 7 bits each, with the top bit meaning
			// another byte follows; e.g. 0x81 0x05 gives 133.
			for (int i = 0; i < 4 && p < d.Length; i++)
			{
				byte b = d[p++];
				length = (length << 7) | (b & 0x7F);
				if ((b & 0x80) == 0)
				{
					break;
				}
			}
			return true;
		}
	}

	private static byte[] FromAvcC(byte[] c)
	{
		MemoryStream result = new();
		// The SPS count's low 5 bits are at byte 5, after version, profile, compatibility, level
		// and length size.
		int p = 5;
		int sps = c[p++] & 0x1F;
		for (int i = 0; i < sps && p + 2 <= c.Length; i++, p = CopyNal(c, p, result)) { }
		if (p < c.Length)
		{
			int pps = c[p++];
			for (int i = 0; i < pps && p + 2 <= c.Length; i++, p = CopyNal(c, p, result)) { }
		}
		return result.ToArray();
	}

	private static byte[] FromHvcC(byte[] c)
	{
		MemoryStream result = new();
		// The number of arrays is at byte 22, after the fixed fields of the hvcC.
		int p = 22;
		int arrays = c[p++];
		for (int i = 0; i < arrays && p + 3 <= c.Length; i++)
		{
			// Skips each array's NAL type byte.
			p++;
			int count = BinaryPrimitives.ReadUInt16BigEndian(c.AsSpan(p));
			p += 2;
			for (int j = 0; j < count && p + 2 <= c.Length; j++, p = CopyNal(c, p, result)) { }
		}
		return result.ToArray();
	}

	/// <summary>A NAL unit out of an avcC/hvcC array, which has a 16-bit length prefix, written out after an Annex B start code instead.</summary>
	private static int CopyNal(byte[] c, int p, MemoryStream o)
	{
		int length = BinaryPrimitives.ReadUInt16BigEndian(c.AsSpan(p));
		p += 2;
		if (p + length > c.Length)
		{
			// A length that runs past the end: the rest is dropped.
			return c.Length;
		}
		o.Write(StartCode);
		o.Write(c, p, length);
		return p + length;
	}

	/// <summary>The samples of the first traf in a moof.</summary>
	private static bool ParseMoof(byte[] moof, out ulong baseTime, out List<(uint Duration, uint Size, bool Keyframe)> samples, out uint dataOffset)
	{
		baseTime = 0;
		dataOffset = 0;
		samples = [];
		if (FindChild(moof, "traf") is not byte[] traf)
		{
			return false;
		}
		return ParseTraf(traf, out _, out baseTime, out samples, out dataOffset);
	}

	/// <param name="dataOffset">Where in the file relative to the moof's start this traf's samples are.</param>
	private static bool ParseTraf(byte[] traf, out uint trackId, out ulong baseTime, out List<(uint Duration, uint Size, bool Keyframe)> samples, out uint dataOffset)
	{
		trackId = 0;
		baseTime = 0;
		dataOffset = 0;
		samples = [];
		uint defDuration = 0, defSize = 0, defFlags = 0;
		if (FindChild(traf, "tfhd") is byte[] tfhd)
		{
			if (tfhd.Length >= 8)
			{
				trackId = BinaryPrimitives.ReadUInt32BigEndian(tfhd.AsSpan(4));
			}
			uint flags = BinaryPrimitives.ReadUInt32BigEndian(tfhd) & 0xFFFFFF;
			int p = 8; // Past the flags and the track id.
			if ((flags & 0x000001) != 0)
			{
				p += 8;
			}
			if ((flags & 0x000002) != 0)
			{
				p += 4;
			}
			if ((flags & 0x000008) != 0) { defDuration = BinaryPrimitives.ReadUInt32BigEndian(tfhd.AsSpan(p)); p += 4; }
			if ((flags & 0x000010) != 0) { defSize = BinaryPrimitives.ReadUInt32BigEndian(tfhd.AsSpan(p)); p += 4; }
			if ((flags & 0x000020) != 0) { defFlags = BinaryPrimitives.ReadUInt32BigEndian(tfhd.AsSpan(p)); }
		}
		if (FindChild(traf, "tfdt") is byte[] tfdt)
		{
			baseTime = tfdt[0] == 1 ? BinaryPrimitives.ReadUInt64BigEndian(tfdt.AsSpan(4)) : BinaryPrimitives.ReadUInt32BigEndian(tfdt.AsSpan(4));
		}
		if (FindChild(traf, "trun") is not byte[] trun)
		{
			return false;
		}
		uint trunFlags = BinaryPrimitives.ReadUInt32BigEndian(trun) & 0xFFFFFF;
		int count = (int)BinaryPrimitives.ReadUInt32BigEndian(trun.AsSpan(4));
		int o = 8;
		if ((trunFlags & 0x000001) != 0) { dataOffset = BinaryPrimitives.ReadUInt32BigEndian(trun.AsSpan(o)); o += 4; }
		uint firstFlags = defFlags;
		bool hasFirst = (trunFlags & 0x000004) != 0;
		if (hasFirst)
		{
			firstFlags = BinaryPrimitives.ReadUInt32BigEndian(trun.AsSpan(o));
			o += 4;
		}
		int perSample = 0;
		if ((trunFlags & 0x000100) != 0) perSample += 4;
		if ((trunFlags & 0x000200) != 0) perSample += 4;
		if ((trunFlags & 0x000400) != 0) perSample += 4;
		if ((trunFlags & 0x000800) != 0) perSample += 4;
		if (count < 0 || o > trun.Length || (perSample > 0 && count > (trun.Length - o) / perSample))
		{
			return false;
		}
		for (int i = 0; i < count; i++)
		{
			// The first sample may carry its own flags; the others take the tfhd defaults unless
			// the trun gives per-sample flags.
			uint duration = defDuration, size = defSize, sampleFlags = i == 0 && hasFirst ? firstFlags : defFlags;
			if ((trunFlags & 0x000100) != 0) { duration = BinaryPrimitives.ReadUInt32BigEndian(trun.AsSpan(o)); o += 4; }
			if ((trunFlags & 0x000200) != 0) { size = BinaryPrimitives.ReadUInt32BigEndian(trun.AsSpan(o)); o += 4; }
			if ((trunFlags & 0x000400) != 0) { sampleFlags = BinaryPrimitives.ReadUInt32BigEndian(trun.AsSpan(o)); o += 4; }
			// The composition time offset is passed over; times here are decode times.
			if ((trunFlags & 0x000800) != 0) { o += 4; }
			// sample_is_non_sync_sample, the bit after the dependency ones.
			bool keyframe = (sampleFlags & 0x00010000) == 0;
			samples.Add((duration, size, keyframe));
		}
		return true;
	}

	private static byte[] ToAnnexB(byte[] sample)
	{
		MemoryStream output = new(sample.Length + 16);
		int p = 0;
		while (p + 4 <= sample.Length)
		{
			int length = (int)BinaryPrimitives.ReadUInt32BigEndian(sample.AsSpan(p));
			p += 4;
			// A zero or overrunning length ends the conversion; NAL units already copied are kept.
			if (length <= 0 || p + length > sample.Length)
			{
				break;
			}
			output.Write(StartCode);
			output.Write(sample, p, length);
			p += length;
		}
		return output.ToArray();
	}

	/// <summary>
	/// Reads the header of the box at the current position; size is the length of what follows the header.
	/// </summary>
	private bool TryReadBoxHeader(out string type, out long size, out long payloadStart)
	{
		type = "";
		size = 0;
		payloadStart = 0;
		Span<byte> header = stackalloc byte[8];
		long start = _file.Position;
		if (!ReadExactly(header))
		{
			return false;
		}
		size = BinaryPrimitives.ReadUInt32BigEndian(header);
		type = Encoding.ASCII.GetString(header.Slice(4, 4));
		payloadStart = start + 8;
		if (size == 1)
		{
			Span<byte> extended = stackalloc byte[8];
			if (!ReadExactly(extended))
			{
				return false;
			}
			size = (long)BinaryPrimitives.ReadUInt64BigEndian(extended);
			payloadStart += 8;
			// With a 64-bit size the header is 16 bytes, both taken off so that size is what
			// follows.
			size -= 16;
			return size >= 0;
		}
		if (size == 0)
		{
			// Runs to the end of the file.
			size = _file.Length - start;
		}
		size -= 8;
		return size >= 0;
	}

	private bool Skip(long payloadStart, long size)
	{
		long next = payloadStart + size;
		if (next > _file.Length)
		{
			return false;
		}
		_file.Position = next;
		return true;
	}

	private byte[]? ReadPayload(long payloadStart, long size)
	{
		// Boxes over 64 MiB, or running past the end of the file, are not read.
		if (size > 64 << 20 || payloadStart + size > _file.Length)
		{
			return null;
		}
		_file.Position = payloadStart;
		byte[] result = new byte[size];
		return ReadExactly(result) ? result : null;
	}

	private bool ReadExactly(Span<byte> buffer)
	{
		int got = 0;
		while (got < buffer.Length)
		{
			int read = _file.Read(buffer[got..]);
			if (read == 0)
			{
				return false;
			}
			got += read;
		}
		return true;
	}

	private static byte[]? Find(byte[] data, params string[] path)
	{
		byte[]? current = data;
		foreach (string type in path)
		{
			if (current is null)
			{
				return null;
			}
			current = FindChild(current, type);
		}
		return current;
	}

	private static List<byte[]> FindChildren(byte[] data, string type)
	{
		List<byte[]> result = [];
		int p = 0;
		while (p + 8 <= data.Length)
		{
			long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p));
			string t = Encoding.ASCII.GetString(data, p + 4, 4);
			int headerSize = 8;
			// A 64-bit size is used only if its 8 bytes are within the data; otherwise the size of
			// 1 stops the walk below.
			if (size == 1 && p + 16 <= data.Length)
			{
				size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(p + 8));
				headerSize = 16;
			}
			else if (size == 0)
			{
				size = data.Length - p;
			}
			// A size smaller than its header, or one running past the data, ends the walk, so a
			// broken box hides those after it.
			if (size < headerSize || p + size > data.Length)
			{
				break;
			}
			if (t == type)
			{
				result.Add(data.AsSpan(p + headerSize, (int)size - headerSize).ToArray());
			}
			p += (int)size;
		}
		return result;
	}

	private static byte[]? FindChild(byte[] data, string type)
	{
		int p = 0;
		while (p + 8 <= data.Length)
		{
			long size = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(p));
			string t = Encoding.ASCII.GetString(data, p + 4, 4);
			int headerSize = 8;
			if (size == 1 && p + 16 <= data.Length)
			{
				size = (long)BinaryPrimitives.ReadUInt64BigEndian(data.AsSpan(p + 8));
				headerSize = 16;
			}
			else if (size == 0)
			{
				size = data.Length - p;
			}
			if (size < headerSize || p + size > data.Length)
			{
				return null;
			}
			if (t == type)
			{
				return data.AsSpan(p + headerSize, (int)size - headerSize).ToArray();
			}
			p += (int)size;
		}
		return null;
	}

	public void Dispose()
	{
		_file.Dispose();
	}
}
