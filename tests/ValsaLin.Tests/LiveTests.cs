using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ValsaLin.Tests
{
    [Collection("Stand-ins")]
    public class LiveTests
    {
        static byte[] Json(string text) => Encoding.UTF8.GetBytes(text);

        /// <summary>
        /// 3200 bytes are 1600 16-bit samples, 100 ms at 16 kHz mono, and a second is 32000 bytes.
        /// The third chunk, at offset 6400, therefore starts at 0.2 s. The last chunk may be
        /// shorter, with count set to the bytes left. The buffer is overwritten by the next chunk,
        /// so Feed sees data that changes after it returns.
        /// </summary>
        static void Stream(LiveTranscription live, string track, string recording)
        {
            // As AudioCapture's tap does: 100 ms chunks in one reused buffer, each with its start.
            var pcm = File.ReadAllBytes(Setup.Testdata + recording + ".raw");
            var buffer = new byte[3200];
            for (int offset = 0; offset < pcm.Length; offset += buffer.Length)
            {
                int count = Math.Min(buffer.Length, pcm.Length - offset);
                Buffer.BlockCopy(pcm, offset, buffer, 0, count);
                live.Feed(track, buffer, count, offset / 32000.0);
            }
        }

        [Fact]
        public async Task EachTrackIsTranscribedWhileItIsRecorded()
        {
            var live = new LiveTranscription(Setup.GladiaKey);
            Stream(live, "Audio de l’appel", "goforward");
            // Both tracks are streamed from time 0, one after the other.
            Stream(live, "Micro", "something");
            await live.FinishAsync();

            Assert.Equal(LiveState.Ended, live.State);
            Assert.False(live.IsIncomplete);
            // The Micro track is expected to be labelled Moi and to come first, though it was
            // streamed second, while the call-audio track keeps its own name.
            Assert.Equal("[00:00] Moi · go somewhere and do something\n[00:00] Audio de l’appel · go forward ten meters", live.Transcript.FinalText);
        }

        [Fact]
        public void TranscriptMessagesFeedTheTranscript()
        {
            // Handle is called directly, so no connection is made and the key is never checked.
            var live = new LiveTranscription("cle");
            // A non-final utterance is expected in FinalText but not in ConfirmedText. Its start
            // of 1.5 s shows as [00:01].
            live.Handle("Micro", Json("{\"type\":\"transcript\",\"data\":{\"id\":\"u1\",\"is_final\":false,\"utterance\":{\"text\":\"bonjour à\",\"start\":1.5,\"end\":2}}}"));
            Assert.Equal("", live.Transcript.ConfirmedText);
            Assert.Equal("[00:01] Moi · bonjour à", live.Transcript.FinalText);

            // The final message carries the same id, u1, and is expected to replace the partial
            // line rather than add a second one.
            live.Handle("Micro", Json("{\"type\":\"transcript\",\"data\":{\"id\":\"u1\",\"is_final\":true,\"utterance\":{\"text\":\"bonjour à tous\",\"start\":1.5,\"end\":2.4}}}"));
            live.Handle("Micro", Json("{\"type\":\"speech_start\",\"data\":{\"time\":3}}"));
            // An event type with no text and a body that is not JSON are both expected to leave
            // the transcript as it was, without throwing.
            live.Handle("Micro", Json("pas du json"));
            Assert.Equal("[00:01] Moi · bonjour à tous", live.Transcript.ConfirmedText);
        }

        [Fact]
        public async Task ARefusedKeyStopsTheLiveTextButNotTheCall()
        {
            var live = new LiveTranscription("mauvaise-cle");
            var problem = new TaskCompletionSource<string>();
            // TrySetResult lets a later Problem pass without throwing once the first message is
            // kept.
            live.Problem += message => problem.TrySetResult(message);
            Stream(live, "Micro", "goforward");

            Assert.Contains("refusé la clé", await problem.Task);
            Assert.Equal(LiveState.Unauthorized, live.State);
            Assert.True(live.IsIncomplete);
            // Finishing is still expected to complete after the refusal, leaving an empty
            // transcript.
            await live.FinishAsync();
            Assert.Equal("", live.Transcript.FinalText);
        }

        /// <summary>A live session whose socket address answers nothing.</summary>
        sealed class DeadSocket : HttpMessageHandler
        {
            /// <summary>
            /// Every request gets 201 with a session whose socket url points at a loopback port, so
            /// creating the session succeeds and only the socket connection fails.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
                Task.FromResult(new HttpResponseMessage(HttpStatusCode.Created) { Content = new StringContent("{\"id\":\"s1\",\"url\":\"ws://127.0.0.1:9/\"}") });
        }

        [Fact]
        public async Task AStreamThatCannotBeKeptMarksTheTextIncomplete()
        {
            var live = new LiveTranscription("cle", new HttpClient(new DeadSocket()));
            var problem = new TaskCompletionSource<string>();
            live.Problem += message => problem.TrySetResult(message);
            // One 100 ms chunk of silence is enough to start the session.
            live.Feed("Micro", new byte[3200], 3200, 0);

            Assert.Contains("connexion à Gladia est perdue", await problem.Task);
            Assert.Equal(LiveState.Failed, live.State);
            Assert.True(live.IsIncomplete);
        }
    }
}
