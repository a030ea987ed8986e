/*
 * Builds the text of a PDF content stream that overlays text and check marks on a page. Callers
 * give positions either in pixels or points measured from the top. The helpers scale and flip
 * those positions against a 792 pt page height and pass them to Text, which writes the text
 * operators. The fit and box variants shrink the font in 0.2 pt steps, using EstimateWidth's
 * per-character table, until the string fits or reaches the minimum size. The constructor opens a
 * saved graphics state and Finish closes it and returns the stream, so Finish belongs after all
 * drawing.
 */
using System;
using System.Globalization;
using System.Text;

namespace Lanreria.Firpta
{
    internal sealed class PdfOverlayCanvas
    {
        /// <summary>
        /// Scale factor from pixel input to points: 100 px becomes 48 pt.
        /// </summary>
        private const double PxToPt = 48d / 100d;
        /// <summary>
        /// Accumulates every operator appended by the drawing methods; Finish reads the whole
        /// buffer.
        /// </summary>
        private readonly StringBuilder sb = new StringBuilder();
        /// <summary>
        /// Opens with q and sets black fill and stroke, so the Q appended by Finish balances this
        /// saved state.
        /// </summary>
        public PdfOverlayCanvas() { sb.Append("q\n0 g 0 G\n"); }
        public string Finish()
        {
            // The suffix check means repeated Finish calls append Q only once.
            if (!sb.ToString().EndsWith("Q\n", StringComparison.Ordinal)) sb.Append("Q\n");
            return sb.ToString();
        }
        /// <summary>
        /// The 0.82 × size term moves from the requested top of the glyphs down to the baseline:
        /// yTopPx 100 at 10 pt gives 792 − 48 − 8.2 = 735.8.
        /// </summary>
        public void TextPx(double xPx, double yTopPx, double sizePt, string text, bool bold)
        { Text(xPx * PxToPt, 792d - yTopPx * PxToPt - sizePt * 0.82d, sizePt, text, bold); }
        public void TextTopPt(double xPt, double yTopPt, double sizePt, string text, bool bold)
        { Text(xPt, 792d - yTopPt - sizePt * 0.82d, sizePt, text, bold); }
        public void TextBoxPt(double leftPt, double topPt, double rightPt, double bottomPt, double sizePt, double minSizePt, string text, bool bold)
        {
            // Line breaks become spaces so the box draws a single line; otherwise Text would split
            // the string into several lines.
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length == 0) return;
            double width = Math.Max(4d, rightPt - leftPt);
            double size = sizePt;
            while (size > minSizePt && EstimateWidth(value, size, bold) > width) size -= 0.2d;
            size = Math.Max(minSizePt, size);
            double height = Math.Max(size, bottomPt - topPt);
            // Centers vertically using 1.04 × size as the line height: a 20 pt tall box at size 10
            // puts the top at topPt + 4.8.
            double y = topPt + Math.Max(0d, (height - size * 1.04d) / 2d);
            TextTopPt(leftPt, y, size, value, bold);
        }

        public void TextBoxRightPt(double leftPt, double topPt, double rightPt, double bottomPt, double sizePt, double minSizePt, string text, bool bold)
        {
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length == 0) return;
            double width = Math.Max(4d, rightPt - leftPt);
            double size = sizePt;
            while (size > minSizePt && EstimateWidth(value, size, bold) > width) size -= 0.2d;
            size = Math.Max(minSizePt, size);
            double drawWidth = EstimateWidth(value, size, bold);
            double height = Math.Max(size, bottomPt - topPt);
            double y = topPt + Math.Max(0d, (height - size * 1.04d) / 2d);
            // Right-aligns with the estimated width but never starts left of leftPt, so an
            // overflowing string runs past rightPt.
            TextTopPt(Math.Max(leftPt, rightPt - drawWidth), y, size, value, bold);
        }

        public void TextBoxCenterPt(double leftPt, double topPt, double rightPt, double bottomPt, double sizePt, double minSizePt, string text, bool bold)
        {
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length == 0) return;
            double width = Math.Max(4d, rightPt - leftPt);
            double size = sizePt;
            while (size > minSizePt && EstimateWidth(value, size, bold) > width) size -= 0.2d;
            size = Math.Max(minSizePt, size);
            double drawWidth = EstimateWidth(value, size, bold);
            double height = Math.Max(size, bottomPt - topPt);
            double y = topPt + Math.Max(0d, (height - size * 1.04d) / 2d);
            // Negative slack is clamped to zero, so wide text starts at leftPt instead of spilling
            // left.
            TextTopPt(leftPt + Math.Max(0d, (rightPt - leftPt - drawWidth) / 2d), y, size, value, bold);
        }

        public void CheckBoxPt(double leftPt, double topPt, double rightPt, double bottomPt)
        {
            double width = Math.Max(1d, rightPt - leftPt);
            double height = Math.Max(1d, bottomPt - topPt);
            // Draws a tick inside a square 78% of the box's shorter side, centered in the box. The
            // three stroked points are fractions of that side.
            double side = Math.Min(width, height) * 0.78d;
            double left = leftPt + (width - side) / 2d;
            double top = topPt + (height - side) / 2d;
            // PDF y grows upward, so the square's bottom edge is taken from the flipped top minus
            // its side.
            double yBase = 792d - top - side;
            sb.Append("1.05 w ")
              .Append(F(left + side * 0.15d)).Append(' ').Append(F(yBase + side * 0.48d)).Append(" m ")
              .Append(F(left + side * 0.38d)).Append(' ').Append(F(yBase + side * 0.20d)).Append(" l ")
              .Append(F(left + side * 0.86d)).Append(' ').Append(F(yBase + side * 0.84d)).Append(" l S\n");
        }
        public void TextRightPx(double rightPx, double yTopPx, double sizePt, string text, bool bold)
        {
            // Unlike the fit variants, this neither trims nor removes line breaks; the estimated
            // width is that of the whole string.
            string value = text ?? "";
            double width = EstimateWidth(value, sizePt, bold);
            Text(rightPx * PxToPt - width, 792d - yTopPx * PxToPt - sizePt * 0.82d, sizePt, value, bold);
        }

        public void TextFitPx(double xPx, double yTopPx, double widthPx, double sizePt, double minSizePt, string text, bool bold)
        {
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length == 0) return;
            // A 4 pt floor keeps a zero or negative width from forcing the font straight down to
            // the minimum.
            double maxWidth = Math.Max(4d, widthPx * PxToPt);
            double size = sizePt;
            while (size > minSizePt && EstimateWidth(value, size, bold) > maxWidth) size -= 0.2d;
            TextPx(xPx, yTopPx, Math.Max(minSizePt, size), value, bold);
        }

        public void TextRightFitPx(double rightPx, double yTopPx, double widthPx, double sizePt, double minSizePt, string text, bool bold)
        {
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length == 0) return;
            double maxWidth = Math.Max(4d, widthPx * PxToPt);
            double size = sizePt;
            while (size > minSizePt && EstimateWidth(value, size, bold) > maxWidth) size -= 0.2d;
            TextRightPx(rightPx, yTopPx, Math.Max(minSizePt, size), value, bold);
        }

        public void TextCenterFitPx(double leftPx, double widthPx, double yTopPx, double sizePt, double minSizePt, string text, bool bold)
        {
            string value = (text ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            if (value.Length == 0) return;
            double maxWidth = Math.Max(4d, widthPx * PxToPt);
            double size = sizePt;
            while (size > minSizePt && EstimateWidth(value, size, bold) > maxWidth) size -= 0.2d;
            TextCenterPx(leftPx, widthPx, yTopPx, Math.Max(minSizePt, size), value, bold);
        }

        public void TextCenterPx(double leftPx, double widthPx, double yTopPx, double sizePt, string text, bool bold)
        {
            string value = text ?? "";
            double width = EstimateWidth(value, sizePt, bold);
            // Centers by splitting the spare width equally; when text is wider than the box, x
            // falls left of leftPx.
            double x = leftPx * PxToPt + (widthPx * PxToPt - width) / 2d;
            Text(x, 792d - yTopPx * PxToPt - sizePt * 0.82d, sizePt, value, bold);
        }
        public void Text(double x, double y, double sizePt, string text, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Carriage returns are dropped, and each newline starts a separate line.
            string[] lines = text.Replace("\r", "").Split('\n');
            double lineY = y;
            // Each line gets its own BT/ET block positioned absolutely with Tm. F1 and F2 name the
            // regular and bold font resources. Each later line sits 1.12 × size lower.
            for (int i = 0; i < lines.Length; i++) { sb.Append("BT /").Append(bold ? "F2" : "F1").Append(' ').Append(F(sizePt)).Append(" Tf 1 0 0 1 ").Append(F(x)).Append(' ').Append(F(lineY)).Append(" Tm (").Append(Escape(lines[i])).Append(") Tj ET\n"); lineY -= sizePt * 1.12d; }
        }
        public void CheckPx(double xPx, double yTopPx, double sizePx)
        {
            double x = xPx * PxToPt, yTop = 792d - yTopPx * PxToPt, box = sizePx * PxToPt, yBase = yTop - box;
            sb.Append("1.1 w ").Append(F(x + box * 0.18d)).Append(' ').Append(F(yBase + box * 0.46d)).Append(" m ").Append(F(x + box * 0.40d)).Append(' ').Append(F(yBase + box * 0.20d)).Append(" l ").Append(F(x + box * 0.84d)).Append(' ').Append(F(yBase + box * 0.82d)).Append(" l S\n");
        }
        /// <summary>
        /// Coordinates here are raw PDF points from the bottom, with no pixel scaling or flip.
        /// </summary>
        public void Line(double x1, double y1, double x2, double y2, double width) { sb.Append(F(width)).Append(" w ").Append(F(x1)).Append(' ').Append(F(y1)).Append(" m ").Append(F(x2)).Append(' ').Append(F(y2)).Append(" l S\n"); }
        /// <summary>
        /// Encodes to Windows-1252, falling back to ASCII (which turns non-ASCII into '?') when
        /// that code page is unavailable. Parentheses and backslash get a backslash, and bytes
        /// outside 32–126 become three-digit octal escapes, so é (233) becomes \351.
        /// </summary>
        private static string Escape(string text) { if (text == null) return ""; byte[] bytes; try { bytes = Encoding.GetEncoding(1252).GetBytes(text); } catch { bytes = Encoding.ASCII.GetBytes(text); } StringBuilder sb = new StringBuilder(); foreach (byte b in bytes) { if (b == (byte)'(' || b == (byte)')' || b == (byte)'\\') sb.Append('\\').Append((char)b); else if (b < 32 || b > 126) sb.Append('\\').Append(Convert.ToString(b, 8).PadLeft(3, '0')); else sb.Append((char)b); } return sb.ToString(); }
        /// <summary>
        /// Invariant culture keeps a dot as the decimal mark in every locale; at most three
        /// decimals are written, so 12.3456 becomes "12.346" and 5.0 becomes "5".
        /// </summary>
        private static string F(double v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Sums approximate glyph widths in thousandths of the font size: "12.50" is 4 × 556 + 278
        /// = 2502 units, or 25.02 pt at size 10.
        /// </summary>
        private static double EstimateWidth(string text, double size, bool bold)
        {
            if (string.IsNullOrEmpty(text)) return 0d;
            double units = 0d;
            foreach (char c in text)
            {
                if (c >= '0' && c <= '9') units += 556d;
                else if (c == '.' || c == ',' || c == ':' || c == ';') units += 278d;
                else if (c == ' ') units += 278d;
                else if (c == 'I' || c == 'i' || c == 'l' || c == '1') units += 278d;
                else if (c == 'W' || c == 'M') units += 833d;
                else if (char.IsUpper(c)) units += 667d;
                else units += 500d;
            }
            // Bold text is treated as 2% wider, giving 25.52 pt in the example above.
            if (bold) units *= 1.02d;
            return units * size / 1000d;
        }
    }
}
