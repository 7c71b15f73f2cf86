/*
 * Drives AudioCapture end to end with two tone files named through environment variables, then
 * checks the WAV tracks it writes and the bytes its live tap delivered. Record runs the shared
 * sequence: wait for the devices to open, attach the tap, let time pass, stop, then wait for the
 * finished result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using Xunit;

namespace ValsaLin.Tests
{
    public class RecordingTests
    {
        /// <summary>
        /// Square wave of the given period: with period 40, frames 0 to 19 are 8000 and 20 to 39
        /// are -8000, so every sample is nonzero and any inserted silence shows up.
        /// </summary>
        static short[] Tone(int frames, int period) => Enumerable.Range(0, frames).Select(i => (short)(i % period < period / 2 ? 8000 : -8000)).ToArray();

        static short[] Samples(string path)
        {
            using var reader = new WaveFileReader(path);
            var bytes = new byte[reader.Length];
            reader.Read(bytes, 0, bytes.Length);
            var samples = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, samples, 0, bytes.Length);
            return samples;
        }

        static CaptureResult Record(int milliseconds, Action<string, byte[], int, double> tap = null)
        {
            var capture = new AudioCapture();
            // The result of this wait is not checked, so a slow start does not fail here; the
            // Finished wait below is what fails a capture that never ends.
            capture.Started.Wait(TimeSpan.FromSeconds(5));
            // Set once the devices are open, the latest a caller can: the packets from then on still reach it.
            capture.LiveTap = tap;
            Thread.Sleep(milliseconds);
            capture.Stop();
            Assert.True(capture.Finished.Wait(TimeSpan.FromSeconds(10)));
            return capture.Finished.Result;
        }

        [Fact]
        public void BothTracksHoldTheirSoundFromTheStart()
        {
            var call = Tone(8000, 40);
            var voice = Tone(4000, 100);
            Environment.SetEnvironmentVariable("VALSALIN_LOOPBACK_WAV", Setup.Wave("appel-source.wav", call));
            Environment.SetEnvironmentVariable("VALSALIN_MICROPHONE_WAV", Setup.Wave("micro-source.wav", voice));
            var heard = new Dictionary<string, (double Start, List<byte> Bytes)>();
            var result = Record(900, (track, bytes, count, start) =>
            {
                // Only the first packet of a track sets its start; later packets append just their
                // first count bytes, because the buffer can be longer than the data it carries.
                if (!heard.ContainsKey(track)) heard[track] = (start, new List<byte>());
                heard[track].Bytes.AddRange(bytes.Take(count));
            });

            Assert.Empty(result.Warnings);
            Assert.Equal(new[] { "micro.wav", "appel.wav" }, result.Tracks.Select(t => Path.GetFileName(t.Path)));
            var micro = Samples(result.Tracks[0].Path);
            var appel = Samples(result.Tracks[1].Path);
            Assert.Equal(voice, micro.Take(voice.Length));
            Assert.Equal(call, appel.Take(call.Length));
            // After the file ends the endpoint keeps the time running in silence.
            Assert.True(appel.Length >= 14000);
            Assert.All(appel.Skip(call.Length), sample => Assert.Equal(0, sample));
            // The live tap gets what each file holds from the packet it first saw.
            foreach (var (track, samples) in new[] { ("Micro", micro), ("Audio de l’appel", appel) })
            {
                var bytes = heard[track].Bytes.ToArray();
                // Start seconds times 16000 gives the sample offset: a first packet at 0.25 s
                // skips 4000 samples, and the tap bytes must then match the file through to its
                // end.
                Assert.Equal(samples.Skip((int)Math.Round(heard[track].Start * 16000)), Enumerable.Range(0, bytes.Length / 2).Select(i => BitConverter.ToInt16(bytes, i * 2)));
            }
        }

        [Fact]
        public void AMissingMicrophoneLeavesAWarningAndOneTrack()
        {
            Environment.SetEnvironmentVariable("VALSALIN_LOOPBACK_WAV", Setup.Wave("appel-source.wav", Tone(3200, 40)));
            Environment.SetEnvironmentVariable("VALSALIN_MICROPHONE_WAV", null);
            var result = Record(300);

            Assert.Equal("appel.wav", Path.GetFileName(Assert.Single(result.Tracks).Path));
            Assert.StartsWith("Micro indisponible", Assert.Single(result.Warnings));
            // A microphone that is absent is not reported as a refused permission.
            Assert.False(result.MicrophoneDenied);
        }
    }
}
