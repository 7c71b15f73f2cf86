using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ValsaLin
{
    /// <summary>Tells when a Zoom meeting begins, from the titles of the open windows.</summary>
    internal sealed class ZoomMeetingDetector
    {
        // Zoom's meeting and webinar windows, in English and French.
        static readonly string[] MeetingTitles = { "Zoom Meeting", "Réunion Zoom", "Zoom Webinar", "Webinaire Zoom" };

        /// <summary>Whether the last titles observed showed a meeting.</summary>
        public bool InMeeting { get; private set; }

        /// <summary>True only on the poll where a meeting window appears while none was there before.</summary>
        public bool Observe(IEnumerable<string> titles)
        {
            bool wasInMeeting = InMeeting;
            InMeeting = titles.Any(title => MeetingTitles.Any(name => title.StartsWith(name, StringComparison.OrdinalIgnoreCase)));
            return InMeeting && !wasInMeeting;
        }

        delegate bool EnumWindowsProc(IntPtr window, IntPtr parameter);
        [DllImport("user32.dll")]
        static extern bool EnumWindows(EnumWindowsProc callback, IntPtr parameter);
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr window);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern int GetWindowText(IntPtr window, StringBuilder text, int capacity);

        /// <summary>The titles of the visible top-level windows.</summary>
        public static List<string> WindowTitles()
        {
            var titles = new List<string>();
            EnumWindows((window, _) =>
            {
                if (!IsWindowVisible(window)) return true;
                var text = new StringBuilder(512);
                if (GetWindowText(window, text, text.Capacity) > 0) titles.Add(text.ToString());
                return true;
            }, IntPtr.Zero);
            return titles;
        }
    }
}
