/*
 * Loads two bundled font files from the Fonts folder beside the executable and exposes their
 * families for building interface fonts. Each file that exists is registered with GDI for this
 * process only and added to a private collection, and families are then found by exact name,
 * ignoring case. Missing files are skipped, and any failure leaves all families null. Create then
 * falls back to the named system font, as it also does when a style is unavailable or construction
 * fails.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValsaLin {
  // The font files bundled with the app, loaded so the interface renders these faces
  // rather than a substitute.
  internal static class BrandFonts {
    private static readonly PrivateFontCollection Collection = new PrivateFontCollection();
    public static readonly FontFamily Serif;
    public static readonly FontFamily Sans;
    public static readonly FontFamily SansMedium;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int AddFontResourceEx(string name, uint flags, IntPtr reserved);
    private const uint FrPrivate = 0x10;

    static BrandFonts() {
      try {
        string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Fonts");
        foreach (string file in new[] { "EBGaramond.ttf", "Figtree.ttf" }) {
          string path = Path.Combine(folder, file);
          if (!File.Exists(path)) continue;
          AddFontResourceEx(path, FrPrivate, IntPtr.Zero);
          Collection.AddFontFile(path);
        }
        Serif = Find("EB Garamond"); Sans = Find("Figtree");
        // Medium falls back to SemiBold, then to the regular sans family.
        SansMedium = Find("Figtree Medium") ?? Find("Figtree SemiBold") ?? Sans;
      } catch { Serif = Sans = SansMedium = null; }
    }
    // The process-local families.
    public static string[] Families { get { return Collection.Families.Select(f => f.Name).ToArray(); } }

    /// <summary>
    /// Enlarges serif text by 12% only when the bundled serif family loaded.
    /// </summary>
    public static float SerifScale { get { return Serif != null ? 1.12f : 1f; } }

    public static Font Create(FontFamily family, string fallback, float size, FontStyle style) {
      if (family != null && family.IsStyleAvailable(style)) {
        try { return new Font(family, size, style, GraphicsUnit.Point); } catch { }
      }
      return new Font(fallback, size, style, GraphicsUnit.Point);
    }

    private static FontFamily Find(string name) {
      return Collection.Families.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
    }
  }
}
