/*
 * Holds an audio file path and its optional display label.
 */
namespace ValsaLin {
  internal sealed class AudioTrack {
    public AudioTrack(string path, string label = null) { Path = path; Label = label; }
    public string Path { get; }
    public string Label { get; }
  }
}
