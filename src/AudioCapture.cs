using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaLin {
  // Both tracks are marked on one clock, so an idle microphone becomes true silence instead
  // of being shortened and drifting against the loopback.
  internal sealed class CaptureResult {
    public List<AudioTrack> Tracks { get; } = new List<AudioTrack>();
    public List<string> Warnings { get; } = new List<string>();
    public bool MicrophoneDenied { get; set; }
  }

  internal sealed class AudioCapture {
    /// <summary>
    /// Two hours at 16 kHz: 16000 × 60 × 120 = 115,200,000 frames per track.
    /// </summary>
    private const int MaxFrames = 16000 * 60 * 120;
    private static readonly WaveFormat Format = new WaveFormat(16000, 16, 1);
    /// <summary>
    /// E_ACCESSDENIED as an HResult, used to tell a privacy refusal from other microphone errors.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);
    private volatile bool stopRequested;
    private readonly TaskCompletionSource<bool> started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource<CaptureResult> finished = new TaskCompletionSource<CaptureResult>(TaskCreationOptions.RunContinuationsAsynchronously);

    public AudioCapture() {
      string call = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
      Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValsaLin", "Recordings", call);
      // WASAPI needs a COM apartment, so the whole session lives on one owned STA thread
      // instead of ambient runtime state.
      Thread thread = new Thread(Record) { IsBackground = true, Name = "ValsaLin audio" };
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
    }

    public string Folder { get; }
    // Called once per packet that reaches its track, with the packet's own capture start in
    // seconds (the offline transcript's clock). Receives the exact bytes written to that
    // track's WAV: loopback, pauses and the microphone all arrive exactly once.
    public Action<string, byte[], int, double> LiveTap { get; set; }
    public Task Started { get { return started.Task; } }
    public Task<CaptureResult> Finished { get { return finished.Task; } }
    public void Stop() { stopRequested = true; }

    // 10 MHz, the resolution of WASAPI packet timestamps.
    private static double Clock100ns() { return Stopwatch.GetTimestamp() * (10000000.0 / Stopwatch.Frequency); }

    private void Record() {
      CaptureResult result = new CaptureResult();
      TrackWriter loopback = null, microphone = null;
      try {
        using (MMDeviceEnumerator devices = new MMDeviceEnumerator())
        using (MMDevice speakers = devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) {
          Directory.CreateDirectory(Folder);
          // LiveTap is read at each packet, not copied here: the caller sets it after the
          // constructor has already started this thread.
          Action<string, byte[], int, double> tap = (track, bytes, count, start) => LiveTap?.Invoke(track, bytes, count, start);
          loopback = new TrackWriter(speakers, new AudioTrack(Path.Combine(Folder, "appel.wav"), "Audio de l’appel"), true); loopback.Tap = tap;
          microphone = OpenMicrophone(devices, result); if (microphone != null) microphone.Tap = tap;
          // Both clients run from one epoch and are driven off it, so a stalled buffer stays a
          // gap: there is no surviving buffer between a packet and its timestamp to shift back.
          double origin = Clock100ns();
          if (microphone != null) microphone.Start();
          loopback.Start();
          started.SetResult(true);
          while (!stopRequested) {
            if (microphone != null) { microphone.ReadPackets(origin); }
            loopback.ReadPackets(origin);
            // Stops on wall time as well, so a track with no packets still ends at the two-hour
            // limit.
            if (Clock100ns() - origin >= MaxFrames * 1e7 / Format.SampleRate) {
              result.Warnings.Add("Enregistrement arrêté après deux heures.");
              break;
            }
            Thread.Sleep(10);
          }
        }
      } catch (Exception error) {
        string message = "Capture audio interrompue (" + error.Message + "). Vérifie le micro et la sortie audio dans les réglages Windows.";
        // Before start the error faults Started; after it, it becomes a warning and the partial
        // tracks are still completed.
        if (!started.TrySetException(new InvalidOperationException(message, error))) result.Warnings.Add(message);
      } finally {
        // Runs even after an exception, so both WAV headers are finalised and Finished always
        // completes.
        CompleteTrack(microphone, result);
        CompleteTrack(loopback, result);
        finished.SetResult(result);
      }
    }

    private TrackWriter OpenMicrophone(MMDeviceEnumerator devices, CaptureResult result) {
      try {
        using (MMDevice input = devices.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia))
          return new TrackWriter(input, new AudioTrack(Path.Combine(Folder, "micro.wav"), Speaker.UserLabel), false);
      } catch (Exception error) {
        result.MicrophoneDenied = error.HResult == AccessDenied;
        result.Warnings.Add(result.MicrophoneDenied ? "Micro refusé par Windows : seul l’audio de l’appel est enregistré." : "Micro indisponible (" + error.Message + ") : seul l’audio de l’appel est enregistré.");
        return null;
      }
    }

    private static void CompleteTrack(TrackWriter writer, CaptureResult result) {
      if (writer == null) return;
      try {
        writer.Dispose();
        if (writer.HasAudio) result.Tracks.Add(writer.Track);
        else { File.Delete(writer.Track.Path); result.Warnings.Add(writer.Track.Label + " : aucun signal détecté."); }
      } catch (Exception error) { result.Warnings.Add(writer.Track.Label + " : fichier audio incomplet (" + error.Message + ")."); }
    }

    private sealed class TrackWriter : IDisposable {
      private readonly AudioClient client;
      private readonly AudioCaptureClient capture;
      private readonly WaveFileWriter writer;
      private byte[] samples = new byte[4096];
      private readonly byte[] silence = new byte[32768];
      private int framesWritten;
      private bool running;
      public TrackWriter(MMDevice device, AudioTrack track, bool loopback) {
        Track = track; client = device.AudioClient;
        try {
          AudioClientStreamFlags flags = AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality;
          if (loopback) flags |= AudioClientStreamFlags.Loopback;
          // Requests a 100 ms buffer (1,000,000 × 100 ns) and lets the engine convert to 16 kHz
          // 16-bit mono.
          client.Initialize(AudioClientShareMode.Shared, flags, 1000000, 0, Format, Guid.Empty);
          capture = client.AudioCaptureClient; writer = new WaveFileWriter(track.Path, Format);
        } catch { client.Dispose(); throw; }
      }
      public AudioTrack Track { get; }
      public bool HasAudio { get; private set; }
      public Action<string, byte[], int, double> Tap { get; set; }
      private string Id { get { return Track.Path.EndsWith("micro.wav", StringComparison.OrdinalIgnoreCase) ? "Micro" : "Audio de l’appel"; } }
      public void Start() { client.Start(); running = true; }

      public void ReadPackets(double origin) {
        while (framesWritten < MaxFrames && capture.GetNextPacketSize() > 0) {
          IntPtr buffer = capture.GetBuffer(out int frames, out AudioClientBufferFlags flags, out long position, out long timestamp);
          // A zero-frame packet ends this pass without releasing a buffer.
          if (frames == 0) return;
          bool silent = (flags & AudioClientBufferFlags.Silent) != 0;
          int bytes = frames * Format.BlockAlign;
          try {
            if (!silent) {
              if (samples.Length < bytes) Array.Resize(ref samples, bytes);
              Marshal.Copy(buffer, samples, 0, bytes);
            }
          } finally { capture.ReleaseBuffer(frames); }
          // Only timestamps that are flagged valid and fall between origin and now are trusted for
          // alignment.
          if ((flags & AudioClientBufferFlags.TimestampError) == 0 && timestamp >= origin && timestamp <= Clock100ns()) {
            // A live packet exactly matches the elapsed capture clock. A later timestamp means
            // the engine had to wait (startup first heard sound late, or the track recovered
            // from a stall); pad the track with silence for that wait so it stays aligned.
            int gap = (int)((timestamp - origin) * Format.SampleRate / 1e7) - framesWritten;
            // Gaps of 320 frames (20 ms) or less are ignored so timing jitter does not insert
            // clicks.
            if (gap > Format.SampleRate / 50) WriteSilence(Math.Min(gap, MaxFrames - framesWritten));
          }
          // Packets are clipped so a track never exceeds MaxFrames.
          frames = Math.Min(frames, MaxFrames - framesWritten);
          if (silent) WriteSilence(frames);
          else if (frames > 0) { Tap?.Invoke(Id, samples, frames * Format.BlockAlign, (double)framesWritten / Format.SampleRate); writer.Write(samples, 0, frames * Format.BlockAlign); framesWritten += frames; HasAudio = true; }
        }
      }

      private void WriteSilence(int frames) {
        int bytes = frames * Format.BlockAlign;
        // Silence is written in 32 KB chunks, each tapped with its own start time as it lands.
        while (bytes > 0) { int chunk = Math.Min(bytes, silence.Length); Tap?.Invoke(Id, silence, chunk, (double)framesWritten / Format.SampleRate); writer.Write(silence, 0, chunk); bytes -= chunk; framesWritten += chunk / Format.BlockAlign; }
      }

      public void Dispose() {
        // Stop, then the writer, then the client: each runs even if the earlier step throws.
        try { if (running) client.Stop(); } finally {
          try { writer.Dispose(); } finally { client.Dispose(); }
        }
      }
    }
  }
}
