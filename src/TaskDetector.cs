using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaLin
{
    internal enum ProposalState { Pending, Launched, Ignored }

    /// <summary>A task the agent proposed from the call, saved with the meeting.</summary>
    [DataContract]
    internal sealed class TaskProposal
    {
        /// <summary>The DetectedTask it came from, saved under AgentReview's known types.</summary>
        [DataMember(Name = "review", Order = 0)] public AgentReview Review { get; set; }
        [DataMember(Name = "state", Order = 1)] public ProposalState State { get; set; }
        [DataMember(Name = "issue", Order = 2)] public string Issue { get; set; }
        [DataMember(Name = "session_url", Order = 3)] public string SessionUrl { get; set; }
        /// <summary>Only while a launch is in flight; never saved.</summary>
        public bool Launching { get; set; }
    }

    /// <summary>
    /// Sends the confirmed live text to the agent every 15 s and turns what comes back into
    /// proposals. Every event is raised on the context given at construction.
    /// </summary>
    internal sealed class TaskDetector
    {
        const int Interval = 15000;
        readonly Func<string> text;
        readonly Func<string, List<KnownTask>, Task<List<DetectedTask>>> detect;
        readonly SynchronizationContext context;
        readonly object gate = new object();
        readonly List<TaskProposal> proposals = new List<TaskProposal>();
        Timer timer;
        Task pass = Task.CompletedTask;
        string lastSent = "";

        public TaskDetector(Func<string> text, Func<string, List<KnownTask>, Task<List<DetectedTask>>> detect, SynchronizationContext context)
        {
            this.text = text; this.detect = detect; this.context = context;
        }

        public event Action<TaskProposal> NewProposal;
        public event Action<TaskProposal> UpdatedProposal;
        public event Action Changed;
        /// <summary>The last failure's message; null after a success.</summary>
        public string LastError { get; private set; }

        public void Start() => timer = new Timer(_ => Tick(), null, Interval, Interval);

        /// <summary>
        /// Starts one pass when none is in flight and the confirmed text changed and is not empty;
        /// returns the pass in flight either way.
        /// </summary>
        internal Task Tick()
        {
            lock (gate)
            {
                if (!pass.IsCompleted) return pass;
                var current = text();
                if (current.Length == 0 || current == lastSent) return pass;
                lastSent = current;
                var known = proposals.Select(p => new KnownTask { Ref = Id(p), Title = p.Review.Title, Task = p.Review.Task }).ToList();
                return pass = RunAsync(current, known);
            }
        }

        async Task RunAsync(string transcript, List<KnownTask> known)
        {
            List<DetectedTask> found;
            try { found = await detect(transcript, known).ConfigureAwait(false); }
            catch (Exception error)
            {
                LastError = error.Message;
                context.Post(_ => Changed?.Invoke(), null);
                return;
            }
            if (LastError != null)
            {
                LastError = null;
                context.Post(_ => Changed?.Invoke(), null);
            }
            foreach (var task in found)
            {
                TaskProposal proposal;
                lock (gate) proposal = proposals.FirstOrDefault(p => task.Replaces != null && Id(p) == task.Replaces);
                if (proposal == null)
                {
                    proposal = new TaskProposal { Review = task, State = ProposalState.Pending };
                    lock (gate) proposals.Add(proposal);
                    context.Post(_ => NewProposal?.Invoke(proposal), null);
                }
                // A launched or ignored proposal keeps the task the user acted on.
                else if (proposal.State == ProposalState.Pending)
                {
                    proposal.Review = task;
                    context.Post(_ => UpdatedProposal?.Invoke(proposal), null);
                }
            }
        }

        static string Id(TaskProposal proposal) => (proposal.Review as DetectedTask)?.Id;

        /// <summary>Stops the ticks, waits for the pass in flight, then makes a last pass if the text changed since.</summary>
        public async Task FinishAsync()
        {
            timer?.Dispose();
            await pass.ConfigureAwait(false);
            await Tick().ConfigureAwait(false);
            // The pass may have ended on the context's own thread with its events still queued there:
            // a marker posted behind them makes this task end only once they have run, so the
            // caller saves the last proposals too.
            var delivered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            context.Post(_ => delivered.SetResult(true), null);
            await delivered.Task.ConfigureAwait(false);
        }
    }
}
