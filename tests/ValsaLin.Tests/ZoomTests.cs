/*
 * ZoomMeetingDetector reads window titles and returns true only when a meeting begins; staying in
 * it, even while sharing the screen, returns false, and titles without a meeting end it so the
 * next one is announced again.
 */
using Xunit;

namespace ValsaLin.Tests
{
    public class ZoomTests
    {
        [Fact]
        public void OnlyTheStartOfEachMeetingIsAnnounced()
        {
            var detector = new ZoomMeetingDetector();
            Assert.False(detector.Observe(new[] { "Zoom Workplace", "ValsaLin" }));
            Assert.False(detector.InMeeting);
            Assert.True(detector.Observe(new[] { "Zoom Workplace", "Zoom Meeting", "ValsaLin" }));
            Assert.True(detector.InMeeting);
            Assert.False(detector.Observe(new[] { "Zoom Meeting", "Zoom Meeting - Partage d’écran" }));
            Assert.True(detector.InMeeting);
            Assert.False(detector.Observe(new[] { "Zoom Workplace" }));
            Assert.False(detector.InMeeting);
            Assert.True(detector.Observe(new[] { "Réunion Zoom" }));
        }
    }
}
