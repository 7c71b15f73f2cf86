namespace ValsaLin
{
    internal static class Speaker
    {
        /// <summary>The label of the user's own microphone track, in transcripts and track lists.</summary>
        public const string UserLabel = "Moi";
    }
}
