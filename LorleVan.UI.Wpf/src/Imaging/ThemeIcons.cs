using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorleVan.UI.Wpf.Imaging;

/// <summary>
/// Picks and fits the discipline icons to the running theme.
/// <para>
/// The icon set is single-colour and drawn for the light surface: HVAC at 48 px is pure-black
/// pixels that dissolve into the dark workspace (its silhouette holes are cut holes by design, not
/// fill - so no amount of lightening recovers them without repainting the icon; that is a designer
/// job, not this one). The 16 px blackon variants survive unchanged because they are a different
/// composition carrying real alpha - not because they were tuned for contrast. Hence the file
/// choice: the icon's own white-fill variant, with the dark pixels lifted in one mechanical pass.
/// </para>
/// </summary>
public static class ThemeIcons
{
    /// <summary>How grey a pixel must be before it is read as icon ink (max-min channel spread).</summary>
    public const int GreyTolerance = 48;

    /// <summary>
    /// Re-tints every dark near-grey pixel of a BGRA32 buffer towards white, keeping its alpha (in place).
    /// An inverse map, so the icon's grey levels stay distinct from each other and only the dark end
    /// is lifted. Colour pixels pass through untouched; premultiplied alpha is kept consistent.
    /// </summary>
    public static void ToDarkTheme(byte[] bgra)
    {
        if (bgra is null) throw new ArgumentNullException(nameof(bgra));
        if (bgra.Length % 4 != 0) throw new ArgumentException("BGRA32 data must be a multiple of 4 bytes.", nameof(bgra));

        for (var i = 0; i < bgra.Length; i += 4)
        {
            var b = bgra[i];
            var g = bgra[i + 1];
            var r = bgra[i + 2];
            var a = bgra[i + 3];
            // Fully transparent pixels carry no visible colour and are left as they are.
            if (a == 0) continue;

            var max = Math.Max(r, Math.Max(g, b));
            var min = Math.Min(r, Math.Min(g, b));
            // Example: B,G,R = 20,30,60 spreads 40, under 48, so it counts as grey ink; 20,30,80
            // spreads 60 and is kept as colour.
            if (max - min >= GreyTolerance) continue;

            // The grey level of the pixel as it sits on the (light) page - premultiplied values are
            // compared at that alpha so a half-transparent anti-aliased edge is not over-lifted.
            var value = a == 255 ? (r + g + b) / 3 : Math.Min(255, ((r + g + b) / 3) * 255 / a);
            // Levels of 128 and up are already light enough on the dark surface and keep their
            // shades.
            if (value >= 128) continue;

            // Example: a level of 40 becomes 215, so darker ink turns lighter and the order of
            // grey levels is reversed, not flattened.
            var lifted = 255 - value;
            // Example: a lifted 215 at a = 128 stores 215 * 128 / 255 = 107, keeping the
            // premultiplied colour no higher than alpha.
            var l = a == 255 ? lifted : lifted * a / 255;   // premultiplied: keep colour <= alpha
            bgra[i] = bgra[i + 1] = bgra[i + 2] = (byte)l;
        }
    }

    /// <summary>
    /// Decodes an icon to the nearest-size frame, re-tinted when <paramref name="dark"/> is set.
    /// The result is frozen.
    /// </summary>
    public static ImageSource Load(Stream stream, int size, bool dark)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));

        // OnLoad reads the whole stream now, so the caller may close it once this returns.
        var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
            .Frames
            .OrderBy(f => Math.Abs(f.PixelWidth - size))
            // On a tie in size, the deepest frame - the discipline icons also carry 16 bpp frames
            .ThenByDescending(f => f.Format.BitsPerPixel)
            .First();
        BitmapSource source = frame;
        if (dark)
        {
            // Converted to Pbgra32 so the 4-byte layout ToDarkTheme expects holds whatever the
            // file's own format is.
            var converted = new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0);
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);
            ToDarkTheme(pixels);
            source = BitmapSource.Create(
                converted.PixelWidth, converted.PixelHeight,
                frame.DpiX > 0 ? frame.DpiX : 96, frame.DpiY > 0 ? frame.DpiY : 96,
                PixelFormats.Pbgra32, null, pixels, stride);
        }

        // Frozen so the image can be shared across threads and reused without change tracking.
        if (source.CanFreeze) source.Freeze();
        return source;
    }
}
