// Stand-in for the Windows audio engine (WASAPI's audio client and capture client), compiled only
// off Windows. After Start, the endpoint's WAV file becomes available in real time, in 10 ms
// packets stamped on the Stopwatch clock as WASAPI stamps them; once the file ends, packets keep
// coming flagged Silent.
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi
{
    [Flags]
    public enum AudioClientStreamFlags
    {
        None = 0,
        Loopback = 0x20000,
        SrcDefaultQuality = 0x08000000,
        AutoConvertPcm = unchecked((int)0x80000000),
    }

    public enum AudioClientShareMode { Shared, Exclusive }

    [Flags]
    public enum AudioClientBufferFlags { None = 0, DataDiscontinuity = 1, Silent = 2, TimestampError = 4 }

    public sealed class AudioClient : IDisposable
    {
        private readonly string path;
        private AudioCaptureClient capture;

        internal AudioClient(string path) { this.path = path; }

        public AudioCaptureClient AudioCaptureClient { get { return capture; } }

        public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration, long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
        {
            using (WaveFileReader reader = new WaveFileReader(path))
            {
                WaveFormat format = reader.WaveFormat;
                // The engine would convert; this stand-in only accepts the format asked for (AUDCLNT_E_UNSUPPORTED_FORMAT).
                if (format.Encoding != waveFormat.Encoding || format.SampleRate != waveFormat.SampleRate || format.BitsPerSample != waveFormat.BitsPerSample || format.Channels != waveFormat.Channels)
                    throw new COMException("Format audio non pris en charge : " + Path.GetFileName(path) + " est en " + format + ", attendu " + waveFormat + ".", unchecked((int)0x88890008));
                byte[] samples = new byte[reader.Length];
                int read = 0;
                while (read < samples.Length) { int n = reader.Read(samples, read, samples.Length - read); if (n == 0) break; read += n; }
                capture = new AudioCaptureClient(samples, read, waveFormat);
            }
        }

        public void Start() { capture.Start(); }
        public void Stop() { capture.Stop(); }
        public void Dispose() { if (capture != null) capture.Dispose(); }
    }

    public sealed class AudioCaptureClient : IDisposable
    {
        private readonly byte[] samples;
        private readonly int length;
        private readonly int packetFrames;
        private readonly int blockAlign;
        private readonly IntPtr buffer;
        private double started = -1;
        private long packet;

        internal AudioCaptureClient(byte[] samples, int length, WaveFormat format)
        {
            this.samples = samples; this.length = length;
            blockAlign = format.BlockAlign; packetFrames = format.SampleRate / 100;
            buffer = Marshal.AllocHGlobal(packetFrames * blockAlign);
        }

        // 100 ns units of the Stopwatch clock, the clock WASAPI's QPC timestamps use.
        private static double Now() { return Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency); }

        internal void Start() { started = Now(); }
        internal void Stop() { started = -1; }

        public int GetNextPacketSize()
        {
            if (started < 0) return 0;
            // Packet k is complete once (k + 1) × 10 ms have passed since Start.
            return (long)((Now() - started) / 100000) > packet ? packetFrames : 0;
        }

        public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition)
        {
            numFramesToRead = packetFrames;
            devicePosition = packet * packetFrames;
            qpcPosition = (long)started + packet * 100000;
            int offset = (int)(devicePosition * blockAlign), bytes = packetFrames * blockAlign;
            bufferFlags = offset >= length ? AudioClientBufferFlags.Silent : AudioClientBufferFlags.None;
            if (offset < length)
            {
                // The file's last packet is padded with silence to a whole packet.
                byte[] chunk = new byte[bytes];
                Array.Copy(samples, offset, chunk, 0, Math.Min(bytes, length - offset));
                Marshal.Copy(chunk, 0, buffer, bytes);
            }
            return buffer;
        }

        public void ReleaseBuffer(int numFramesWritten) { packet++; }

        public void Dispose() { Marshal.FreeHGlobal(buffer); }
    }
}
