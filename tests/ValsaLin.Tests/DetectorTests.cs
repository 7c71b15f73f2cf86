/*
 * Exercises TaskDetector through a transcript held in the text field and a scripted detect
 * function, logging every call and every new or updated proposal. The detect function replies with
 * whatever answer holds at the moment it is called. Tests change text and answer between ticks to
 * act out a meeting, then check which calls were made, which proposals were added or replaced, and
 * how LastError and Changed behave. Two tests cover FinishAsync, one of them with a context that
 * holds posted callbacks until the test runs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ValsaLin.Tests
{
    public class DetectorTests
    {
        /// <summary>
        /// The detector reads this through its getter on every tick, so tests append lines here to
        /// make the next tick see a longer transcript.
        /// </summary>
        string text = "";
        /// <summary>
        /// Each invocation of the detect function, with the transcript and known tasks it received,
        /// so tests can count calls and inspect what was sent.
        /// </summary>
        readonly List<(string Text, List<KnownTask> Known)> calls = new List<(string, List<KnownTask>)>();
        readonly List<TaskProposal> added = new List<TaskProposal>(), updated = new List<TaskProposal>();
        /// <summary>
        /// Read when the detector calls, not when Detector() builds it, so assigning it between
        /// ticks scripts the next reply only.
        /// </summary>
        Func<Task<List<DetectedTask>>> answer;

        TaskDetector Detector()
        {
            // All lambdas capture this test's fields. A second detector built in the same test
            // therefore adds to the same calls and added lists.
            var detector = new TaskDetector(() => text, (transcript, known) => { calls.Add((transcript, known)); return answer(); }, new InlineContext());
            detector.NewProposal += added.Add;
            detector.UpdatedProposal += updated.Add;
            return detector;
        }

        static Func<Task<List<DetectedTask>>> Returns(params DetectedTask[] tasks) => () => Task.FromResult(tasks.ToList());
        /// <summary>
        /// Task is Title plus " maintenant", so a test can tell which of the two the detector
        /// passes back. For example, "Appeler Paul" gives the task "Appeler Paul maintenant".
        /// </summary>
        static DetectedTask Detected(string id, string title, string replaces = null) => new DetectedTask { Id = id, Title = title, Task = title + " maintenant", Replaces = replaces };

        [Fact]
        public async Task AReturnedTaskReplacesItsProposalOnlyWhilePending()
        {
            var detector = Detector();
            text = "[00:01] Moi · envoie le devis";
            answer = Returns(Detected("t1", "Envoyer le devis"), Detected("t2", "Appeler Paul"));
            await detector.Tick();
            Assert.Equal(new[] { "Envoyer le devis", "Appeler Paul" }, added.Select(p => p.Review.Title));
            text += "\n[00:09] Moi · plutôt le devis signé";
            // t3 names t1 in Replaces, so it is expected to rewrite the first proposal in place
            // instead of adding a third one.
            answer = Returns(Detected("t3", "Envoyer le devis signé", replaces: "t1"));
            await detector.Tick();

            // The very same proposal object is expected in updated, so a handler holding it sees
            // the new title.
            Assert.Same(added[0], Assert.Single(updated));
            Assert.Equal("Envoyer le devis signé", added[0].Review.Title);
            // calls[1] is the second tick's request, sent before t3 arrived, so it lists the ids
            // t1 and t2 from the first reply, each with its Task.
            Assert.Equal(new[] { "t1", "t2" }, calls[1].Known.Select(k => k.Ref));
            Assert.Equal("Appeler Paul maintenant", calls[1].Known[1].Task);

            // An ignored proposal is no longer pending, so the replacement below is expected to
            // leave it untouched, raise no update and add nothing.
            added[1].State = ProposalState.Ignored;
            text += "\n[00:20] Moi · et rappeler Paul";
            answer = Returns(Detected("t4", "Rappeler Paul", replaces: "t2"));
            await detector.Tick();
            Assert.Equal("Appeler Paul", added[1].Review.Title);
            Assert.Single(updated);
            Assert.Equal(2, added.Count);
        }

        [Fact]
        public async Task NoSecondCallWhileOneIsInFlightNorForTheSameText()
        {
            var detector = Detector();
            var pending = new TaskCompletionSource<List<DetectedTask>>();
            answer = () => pending.Task;
            // With the transcript still empty this tick is expected to make no call: the single
            // call counted below is the next tick's.
            await detector.Tick();
            text = "[00:01] Moi · prépare la démo";
            var first = detector.Tick();
            text += "\n[00:05] Moi · et corrige le bug";
            // While the first reply is pending, a tick is expected to return that same Task rather
            // than start a second call, even though the text has grown meanwhile.
            Assert.Same(first, detector.Tick());
            Assert.Single(calls);

            pending.SetResult(new List<DetectedTask>());
            await first;
            answer = Returns();
            // Two ticks on unchanged text. Only the first is expected to call, and with the full
            // text, including the line added while the earlier call was in flight.
            await detector.Tick();
            await detector.Tick();
            Assert.Equal(2, calls.Count);
            Assert.Equal(text, calls[1].Text);
        }

        [Fact]
        public async Task AFailureIsReportedAndClearedByTheNextSuccess()
        {
            var detector = Detector();
            int changes = 0;
            detector.Changed += () => changes++;
            text = "[00:01] Moi · vérifie la facture";
            // The lambda throws synchronously when invoked, not through a faulted task. The
            // detector is expected to catch it, keep its message in LastError and raise Changed
            // once.
            answer = () => throw new AgentFailure("Agent injoignable : connexion refusée");
            await detector.Tick();
            Assert.Equal("Agent injoignable : connexion refusée", detector.LastError);
            Assert.Equal(1, changes);

            // The text must grow, since an unchanged transcript gets no new call and the error
            // would never be cleared.
            text += "\n[00:04] Moi · merci";
            answer = Returns(Detected("t1", "Vérifier la facture"));
            await detector.Tick();
            Assert.Null(detector.LastError);
            // Clearing the error is expected to raise Changed a second time.
            Assert.Equal(2, changes);
            Assert.Single(added);
        }

        [Fact]
        public async Task FinishingMakesOneLastPassOnlyForNewText()
        {
            var detector = Detector();
            answer = Returns();
            text = "[00:01] Moi · crée la fiche";
            detector.Start();
            await detector.Tick();
            // Finishing right after a tick on the same text is expected to make no extra call.
            await detector.FinishAsync();
            Assert.Single(calls);

            detector = Detector();
            text += "\n[00:30] Moi · et ajoute une étiquette";
            answer = Returns(Detected("t9", "Ajouter une étiquette"));
            // This detector never ticked, so FinishAsync alone is expected to send the text and
            // deliver the proposal. The count is 2 because both detectors share the calls list.
            await detector.FinishAsync();
            Assert.Equal(2, calls.Count);
            Assert.Equal("Ajouter une étiquette", Assert.Single(added).Review.Title);
        }

        /// <summary>Keeps posted callbacks until Run, as a window's message queue does.</summary>
        sealed class QueuedContext : System.Threading.SynchronizationContext
        {
            public readonly Queue<Action> Queue = new Queue<Action>();
            /// <summary>
            /// Post only enqueues. Nothing runs until the test dequeues, which lets it see whether
            /// FinishAsync waits for posted work.
            /// </summary>
            public override void Post(System.Threading.SendOrPostCallback callback, object state) => Queue.Enqueue(() => callback(state));
        }

        [Fact]
        public async Task FinishingEndsOnlyAfterTheLastProposalsReachedTheirHandlers()
        {
            var context = new QueuedContext();
            // The detect function ignores its arguments and always answers with one task.
            var detector = new TaskDetector(() => "[00:01] Moi · envoie le compte rendu", (_, _) => Returns(Detected("t1", "Envoyer le compte rendu"))(), context);
            detector.NewProposal += added.Add;
            var finishing = detector.FinishAsync();
            // FinishAsync must not complete while the proposal's delivery is still sitting in the
            // queue.
            Assert.False(finishing.IsCompleted);
            while (context.Queue.Count > 0) context.Queue.Dequeue()();
            await finishing;
            Assert.Single(added);
        }
    }
}
