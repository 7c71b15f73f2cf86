using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// WinForms, the environment and the one data folder are shared: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace ValsaLin.Tests
{
    internal static class Setup
    {
        public const string GladiaKey = "cle-test", AgentCode = "code-test";
        public const string Testdata = "/usr/share/pocketsphinx/test/data/";
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "valsalin-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly int Port = FreePort();

        /// <summary>Before any test: a data folder of their own, and Gladia's address on the stand-in.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Initialize()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("GLADIA_API_URL", $"http://127.0.0.1:{Port}/v2/");
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
        }

        public static string Recordings => Path.Combine(Data, "ValsaLin", "Recordings");
        public static Uri Site => new Uri($"http://127.0.0.1:{Port}/");

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A 16 kHz 16-bit mono WAV file of 16-bit samples.</summary>
        public static string Wave(string name, short[] samples)
        {
            Directory.CreateDirectory(Data);
            var path = Path.Combine(Data, name);
            using (var writer = new NAudio.Wave.WaveFileWriter(path, new NAudio.Wave.WaveFormat(16000, 16, 1)))
                writer.WriteSamples(samples, 0, samples.Length);
            return path;
        }

        /// <summary>One of the short English recordings of Debian's pocketsphinx-testdata, as a WAV file.</summary>
        public static string Speech(string name)
        {
            var raw = File.ReadAllBytes(Testdata + name + ".raw");
            var samples = new short[raw.Length / 2];
            Buffer.BlockCopy(raw, 0, samples, 0, samples.Length * 2);
            return Wave(name + ".wav", samples);
        }

        public static object Call(object target, string name, params object[] arguments) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, arguments);

        public static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    /// <summary>The stand-in for Gladia and the agent server, with Trello off and tasks going to a repository,
    /// for the tests of one collection; stopped when they are done.</summary>
    public sealed class StandIns : IDisposable
    {
        readonly Process server;

        public StandIns()
        {
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            var dll = Directory.GetFiles(Path.Combine(root, "stubs", "Services", "bin"), "Services.dll", SearchOption.AllDirectories).First();
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls={Setup.Site.AbsoluteUri.TrimEnd('/')} --GladiaKey={Setup.GladiaKey} --AgentCode={Setup.AgentCode} --Trello=false --Destination=https://github.com/equipe/app")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", Setup.Port)) return; }
                catch (SocketException) { Thread.Sleep(200); }
            }
            throw new InvalidOperationException("The stand-in server did not start.");
        }

        public void Dispose() => server.Kill();
    }

    [CollectionDefinition("Stand-ins")]
    public sealed class StandInsCollection : ICollectionFixture<StandIns> { }

    /// <summary>Runs every posted callback at once, on the poster's thread.</summary>
    internal sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback callback, object state) => callback(state);
    }
}
