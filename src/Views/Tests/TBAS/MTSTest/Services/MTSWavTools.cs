/*
 * Reads 16-bit PCM WAV byte arrays to measure their length or add leading silence. Both public
 * operations rely on TryParsePcm, which walks the RIFF chunks to find the format fields and the
 * data chunk. When parsing fails, the duration is 0 and padding returns the input array unchanged.
 * PrependSilence shifts the audio data forward and rewrites the two size fields to match.
 */
namespace AFOQTTBASPrep.Views.Tests.TBAS.MTSTest.Services;

public static class MTSWavTools
{
    public static double DurationSeconds(byte[] wav)
    {
        if (!TryParsePcm(wav, out var sampleRate, out var channels, out var bitsPerSample,
            out _, out var dataSize))
            return 0;
        // Bytes per sample frame: 16-bit stereo gives 4, so 176400 data bytes at 44100 Hz last 1.0
        // s.
        var blockAlign = channels * (bitsPerSample / 8);
        return blockAlign <= 0 ? 0 : dataSize / (double)blockAlign / sampleRate;
    }

    public static byte[] PrependSilence(byte[] wav, double seconds)
    {
        if (seconds <= 0 || !TryParsePcm(wav, out var sampleRate, out var channels,
            out var bitsPerSample, out var dataOffset, out var dataSize))
            return wav;

        var blockAlign = channels * (bitsPerSample / 8);
        // Rounds to whole frames; for example, 0.3 s at 22050 Hz mono 16-bit gives 6615 frames, or
        // 13230 bytes. The new array starts zeroed, and zero samples are silence in signed 16-bit
        // PCM.
        var silenceBytes = (int)Math.Round(seconds * sampleRate) * blockAlign;
        var padded = new byte[wav.Length + silenceBytes];
        // Copies the header up to the data payload, moves the samples past the gap, then appends
        // any chunks that followed the data.
        Array.Copy(wav, 0, padded, 0, dataOffset);
        Array.Copy(wav, dataOffset, padded, dataOffset + silenceBytes, dataSize);
        Array.Copy(wav, dataOffset + dataSize, padded,
            dataOffset + silenceBytes + dataSize, wav.Length - dataOffset - dataSize);

        var paddedDataSize = dataSize + silenceBytes;
        // The data chunk's size field sits in the 4 bytes just before its payload; the RIFF size
        // at offset 4 counts everything after the first 8 bytes.
        WriteInt32(padded, dataOffset - 4, paddedDataSize);
        WriteInt32(padded, 4, padded.Length - 8);
        return padded;
    }

    /// <summary>
    /// Only the callsign "viper1", in any letter case, gets a 0.3 s lead-in.
    /// </summary>
    public static byte[] PadViperIfNeeded(byte[] wav, string callsign)
        => callsign.Equals("viper1", StringComparison.OrdinalIgnoreCase)
            ? PrependSilence(wav, 0.3)
            : wav;

    private static bool TryParsePcm(
        byte[] wav,
        out int sampleRate,
        out short channels,
        out short bitsPerSample,
        out int dataOffset,
        out int dataSize)
    {
        sampleRate = 0;
        channels = 0;
        bitsPerSample = 0;
        dataOffset = 0;
        dataSize = 0;
        // 44 bytes is the smallest canonical PCM header; offset 12 skips the RIFF tag, size and
        // form type.
        if (wav.Length < 44 ||
            wav[0] != (byte)'R' || wav[1] != (byte)'I' || wav[2] != (byte)'F' || wav[3] != (byte)'F')
            return false;

        var offset = 12;
        while (offset + 8 <= wav.Length)
        {
            var chunkId = System.Text.Encoding.ASCII.GetString(wav, offset, 4);
            var chunkSize = BitConverter.ToInt32(wav, offset + 4);
            var payload = offset + 8;
            // In the fmt payload, channels sit at byte 2, the sample rate at 4 and the bits per
            // sample at 14.
            if (chunkId == "fmt ")
            {
                channels = BitConverter.ToInt16(wav, payload + 2);
                sampleRate = BitConverter.ToInt32(wav, payload + 4);
                bitsPerSample = BitConverter.ToInt16(wav, payload + 14);
            }
            else if (chunkId == "data")
            {
                dataOffset = payload;
                dataSize = chunkSize;
                break;
            }
            // Chunks with odd sizes carry one pad byte, so the walk skips it to reach the next
            // chunk header.
            offset = payload + chunkSize + (chunkSize % 2);
        }
        // Only data with a data chunk, a positive sample rate and 16-bit samples is accepted.
        return dataOffset > 0 && sampleRate > 0 && bitsPerSample == 16;
    }

    private static void WriteInt32(byte[] buffer, int offset, int value)
    {
        // Writes low byte first, the little-endian layout WAV size fields use.
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }
}
