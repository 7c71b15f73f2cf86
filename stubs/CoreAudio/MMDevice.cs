// Stand-in for the Windows audio engine (WASAPI endpoints through NAudio.CoreAudioApi), compiled
// only off Windows. Each default endpoint plays a WAV file named by an environment variable:
// VALSALIN_LOOPBACK_WAV for what the speakers play, VALSALIN_MICROPHONE_WAV for the microphone.
// An unset variable means that device does not exist.
using System;
using System.Runtime.InteropServices;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Console, Multimedia, Communications }

    public sealed class MMDeviceEnumerator : IDisposable
    {
        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            string variable = dataFlow == DataFlow.Render ? "VALSALIN_LOOPBACK_WAV" : "VALSALIN_MICROPHONE_WAV";
            string path = Environment.GetEnvironmentVariable(variable);
            // Windows answers E_NOTFOUND when there is no default device of that kind.
            if (string.IsNullOrEmpty(path))
                throw new COMException("Élément introuvable (" + variable + " n’est pas défini)", unchecked((int)0x80070490));
            return new MMDevice(path);
        }

        public void Dispose() { }
    }

    public sealed class MMDevice : IDisposable
    {
        private readonly string path;

        internal MMDevice(string path) { this.path = path; }

        public AudioClient AudioClient { get { return new AudioClient(path); } }

        public void Dispose() { }
    }
}
