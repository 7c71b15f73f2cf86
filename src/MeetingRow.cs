/*
 * Draws one meeting as a 58‑pixel row docked to the top of its parent and turns mouse clicks into
 * either the Open event or the Actions menu. The hover flag is set by mouse enter and leave, and
 * it changes the background on the next paint. The row is laid out from the right edge leftwards:
 * the ⋯ glyph, then the duration, then the status chip. The title and the date line get whatever
 * width is left.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValsaLin
{
    /// <summary>Une ligne de la liste des réunions. Clic = ouvrir, menu (souris ou ⋯) = actions.</summary>
    internal sealed class MeetingRow : Control
    {
        readonly MeetingRecord record;
        readonly bool divider;
        bool hover;
        /// <summary>
        /// Width in pixels of the strip at the right edge that holds the ⋯ glyph; a left click
        /// inside it opens the menu instead of raising Open.
        /// </summary>
        const int MenuZone = 40;

        public event Action Open;
        public ContextMenuStrip Actions { get; set; }

        public MeetingRow(MeetingRecord record, bool divider)
        {
            this.record = record;
            this.divider = divider;
            // Layout depends on Width, so ResizeRedraw repaints the whole row on resize, and
            // double buffering avoids flicker on hover.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 58;
            Dock = DockStyle.Top;
            Cursor = Cursors.Hand;
            MouseEnter += delegate { hover = true; Invalidate(); };
            MouseLeave += delegate { hover = false; Invalidate(); };
            AccessibleName = record.Title;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // With Width 400, a left click at X 360 or more counts as a menu click, and a right
            // click anywhere does too. When Actions is null, such a click does nothing and Open is
            // not raised either.
            if (e.Button == MouseButtons.Right || (e.Button == MouseButtons.Left && e.X >= Width - MenuZone))
                { if (Actions != null) Actions.Show(this, e.Location); }
            else if (e.Button == MouseButtons.Left && Open != null)
                Open();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(hover ? Night.Well : Night.Surface);
            if (divider) using (var pen = new Pen(Night.Line)) g.DrawLine(pen, 0, 0, Width, 0);

            using (var titleF = Night.Sans(10.5f, true))
            using (var subF = Night.Sans(9f, false))
            using (var monoF = Night.Mono(9f))
            using (var labelF = Night.Sans(8.5f, true))
            {
                var statusText = record.Transcribed ? "Transcrite" : "À transcrire";
                int statusW = TextRenderer.MeasureText(statusText, labelF).Width + 20;
                var durText = MeetingStore.DurationText(record.Duration);
                // The duration column is at least 52 pixels wide, so short durations line up from
                // row to row.
                int durW = Math.Max(TextRenderer.MeasureText(durText, monoF).Width, 52);

                // Zone du menu ⋯
                TextRenderer.DrawText(g, "⋯", titleF, new Rectangle(Width - MenuZone, 0, 32, Height),
                    Night.Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                // Droite : durée, puis pastille d'état
                int right = Width - MenuZone - 4;
                TextRenderer.DrawText(g, durText, monoF,
                    new Rectangle(right - durW, 0, durW, Height), Night.Ink2,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                right -= durW + 16;

                // The chip is 24 pixels tall and centred vertically; a corner radius of 12 gives
                // it fully rounded ends.
                var chip = new Rectangle(right - statusW, Height / 2 - 12, statusW, 24);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (var path = Night.Rounded(chip, 12))
                using (var brush = new SolidBrush(record.Transcribed ? Night.Well : Night.AccentTint))
                    g.FillPath(brush, path);
                TextRenderer.DrawText(g, statusText, labelF, chip,
                    record.Transcribed ? Night.Ink2 : Night.Accent,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                // With Width 400, durW 52 and statusW 80, right goes 356, then 288, then 192, so
                // the title and date lines get 174 pixels starting at x 18.
                right -= statusW + 16;

                // Centre : titre + date / source
                int textW = right - 18;
                TextRenderer.DrawText(g, record.Title, titleF, new Rectangle(18, 11, textW, 20), Night.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
                string sub = MeetingStore.Day(record.Date) + " · " + MeetingStore.Time(record.Date)
                    + (record.Source == "Windows" ? "" : " · " + record.Source);
                TextRenderer.DrawText(g, sub, subF, new Rectangle(18, 32, textW, 18), Night.Ink2,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
            }
        }
    }
}
