using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Lanreria.Firpta
{
    public static class PdfForms
    {
        /// <summary>
        /// Page resolution in dots per inch; every coordinate in the render methods is a pixel at
        /// this density, so 150 px is one inch and a 9 pt font has an em size of 9 / 72 × 150 =
        /// 18.75 px.
        /// </summary>
        private const int Dpi = 150;
        /// <summary>
        /// US letter at Dpi: 8.5 in × 150 = 1275 px wide and 11 in × 150 = 1650 px tall, so
        /// changing Dpi without these two values would change the physical page size.
        /// </summary>
        private const int LetterW = 1275;
        private const int LetterH = 1650;
        private const string MappingVersion = "OFFICIAL_IRS_VECTOR_OVERLAY_V1102_AMENDED_8288";

        /// <summary>
        /// Delegates entirely to OfficialIrsPdfForms.Generate8288 with the same arguments; no
        /// drawing happens in this class on this path.
        /// </summary>
        public static void GenerateForm8288(Matter m, FirmProfile firm, string path)
        { OfficialIrsPdfForms.Generate8288(m, firm, path); }

        /// <summary>
        /// Same delegation for Form 8288-A; unlike the other two entry points, no firm profile is
        /// passed on.
        /// </summary>
        public static void GenerateForm8288A(Matter m, string path)
        { OfficialIrsPdfForms.Generate8288A(m, path); }

        /// <summary>
        /// Delegates Form 8288-B generation, passing the firm profile along with the matter.
        /// </summary>
        public static void GenerateForm8288B(Matter m, FirmProfile firm, string path)
        { OfficialIrsPdfForms.Generate8288B(m, firm, path); }

        /// <summary>
        /// Builds a one-page PDF at path from the summary bitmap; writing the file is left to
        /// ImagePdfWriter.Save, which receives the rendered pages in order.
        /// </summary>
        public static void GenerateSummary(Matter m, string path)
        {
            var pages = new List<Bitmap> { RenderSummary(m) };
            // The bitmaps are disposed after Save has used them, also when Save throws.
            try { ImagePdfWriter.Save(path, pages); }
            finally { DisposePages(pages); }
        }

        // Pages are temporary raster workpapers that are immediately embedded in the PDF.
        private static void DisposePages(List<Bitmap> pages) { foreach (var p in pages) p.Dispose(); }

        /// <summary>
        /// Creates a blank page that the caller owns and must dispose; the resolution is set before
        /// any Graphics is created, so text sized in points scales to 150 dpi.
        /// </summary>
        private static Bitmap NewPage()
        {
            // 24-bit RGB with no alpha channel, matching an opaque paper page.
            var bmp = new Bitmap(LetterW, LetterH, PixelFormat.Format24bppRgb);
            bmp.SetResolution(Dpi, Dpi);
            // A new bitmap starts with all-zero pixels, which is black in this format, so the page
            // is painted white before it is returned.
            using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); }
            return bmp;
        }
        /// <summary>
        /// Creates a new font sized in points on each call; the caller must dispose it, as TAlign
        /// does with a using block.
        /// </summary>
        private static Font F(float size, bool bold) { return new Font("Arial", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Point); }
        /// <summary>
        /// Turns on antialiasing for lines and grid-fitted antialiased text so thin rules and small
        /// print stay legible once rasterised; each render method calls it right after
        /// Graphics.FromImage.
        /// </summary>
        private static void SetupGraphics(Graphics g)
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        }
        /// <summary>
        /// Left-aligned, top-aligned black text in the rectangle (x, y, w, h); this is the default
        /// for labels and filled-in values.
        /// </summary>
        private static void T(Graphics g, string text, float x, float y, float w, float h, float pt, bool bold)
        {
            TAlign(g, text, x, y, w, h, pt, bold, StringAlignment.Near, StringAlignment.Near, Color.Black);
        }
        /// <summary>
        /// Horizontally centred, top-aligned black text, used for titles and for the captions under
        /// signature lines.
        /// </summary>
        private static void TC(Graphics g, string text, float x, float y, float w, float h, float pt, bool bold)
        {
            TAlign(g, text, x, y, w, h, pt, bold, StringAlignment.Center, StringAlignment.Near, Color.Black);
        }
        /// <summary>
        /// Right-aligned black text, used so amounts line up on their last digit against the right
        /// edge of a cell.
        /// </summary>
        private static void TR(Graphics g, string text, float x, float y, float w, float h, float pt, bool bold)
        {
            TAlign(g, text, x, y, w, h, pt, bold, StringAlignment.Far, StringAlignment.Near, Color.Black);
        }
        /// <summary>
        /// White text centred vertically in its box, used for the part names drawn on the black
        /// tabs from DrawSectionBar.
        /// </summary>
        private static void TW(Graphics g, string text, float x, float y, float w, float h, float pt, bool bold)
        {
            TAlign(g, text, x, y, w, h, pt, bold, StringAlignment.Near, StringAlignment.Center, Color.White);
        }
        /// <summary>
        /// Shared text drawer behind T, TC, TR and TW. It allocates and disposes a font, brush and
        /// format on each call, so callers pass only plain values.
        /// </summary>
        private static void TAlign(Graphics g, string text, float x, float y, float w, float h, float pt, bool bold,
                                   StringAlignment horizontal, StringAlignment vertical, Color color)
        {
            using (var f = F(pt, bold)) using (Brush b = new SolidBrush(color)) using (var fmt = new StringFormat())
            {
                // Text that does not fit is cut at a character and ends with an ellipsis instead
                // of spilling out of its box.
                fmt.Trimming = StringTrimming.EllipsisCharacter;
                // LineLimit lays out only whole lines that fit inside the rectangle height, so a
                // box sized for one line never shows a half-clipped second line.
                fmt.FormatFlags = StringFormatFlags.LineLimit;
                fmt.Alignment = horizontal;
                fmt.LineAlignment = vertical;
                // Null field values print nothing instead of failing, which lets the renderers
                // pass Party and Matter strings straight through.
                g.DrawString(text ?? "", f, b, new RectangleF(x, y, w, h), fmt);
            }
        }
        /// <summary>
        /// Solid black rule with the given pen width in pixels, used for the form grid and
        /// separators.
        /// </summary>
        private static void Line(Graphics g, float x1, float y1, float x2, float y2, float width)
        {
            using (Pen p = new Pen(Color.Black, width)) g.DrawLine(p, x1, y1, x2, y2);
        }
        /// <summary>
        /// Dark grey dashed rule, used for write-in lines such as the description area and the
        /// underlines beneath amounts.
        /// </summary>
        private static void DashLine(Graphics g, float x1, float y1, float x2, float y2, float width)
        {
            using (Pen p = new Pen(Color.FromArgb(95, 95, 95), width))
            {
                p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                g.DrawLine(p, x1, y1, x2, y2);
            }
        }
        /// <summary>
        /// Black outlined rectangle with its top-left corner at (x, y), used for cells, digit boxes
        /// and checkbox frames.
        /// </summary>
        private static void Box(Graphics g, float x, float y, float w, float h, float width)
        {
            using (Pen p = new Pen(Color.Black, width)) g.DrawRectangle(p, x, y, w, h);
        }
        /// <summary>
        /// Solid filled rectangle with no outline; the renderers use it for the grey blocks beside
        /// amount cells and for the black section tabs.
        /// </summary>
        private static void FillBox(Graphics g, float x, float y, float w, float h, Color c)
        {
            using (Brush b = new SolidBrush(c)) g.FillRectangle(b, x, y, w, h);
        }
        /// <summary>
        /// Draws a square checkbox of side size at (x, y) and, when on is true, a two-stroke tick
        /// inside it; an unchecked box is just the frame.
        /// </summary>
        private static void Check(Graphics g, bool on, float x, float y, float size)
        {
            Box(g, x, y, size, size, 1.4f);
            if (on)
            {
                // The stroke width scales with the box but never drops below 2 px: a 17 px box
                // gives 17 / 8 = 2.125 px, and a 15 px box gives 1.875, which is raised to 2.
                using (Pen p = new Pen(Color.Black, Math.Max(2f, size / 8f)))
                {
                    p.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    p.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // The tick runs from 18% across and 53% down to a low point at 42%, 78%, then
                    // up to 84%, 20%, so it stays inside the frame at any size.
                    g.DrawLine(p, x + size * 0.18f, y + size * 0.53f, x + size * 0.42f, y + size * 0.78f);
                    g.DrawLine(p, x + size * 0.42f, y + size * 0.78f, x + size * 0.84f, y + size * 0.20f);
                }
            }
        }
        /// <summary>
        /// Formats with a thousands separator and exactly two decimals, so 1234567.5 becomes
        /// 1,234,567.50; the separators follow the current culture because no culture is passed.
        /// </summary>
        private static string Amt(decimal value) { return value.ToString("#,##0.00"); }
        /// <summary>
        /// Picks the buyer who files as withholding agent: the first buyer flagged
        /// IsWithholdingAgent, else the first buyer, else a new Party with IsForeignPerson false,
        /// so callers never receive null even when there are no buyers.
        /// </summary>
        private static Party WithholdingAgent(Matter m)
        {
            foreach (var b in m.Buyers) if (b.IsWithholdingAgent) return b;
            return m.Buyers.Count > 0 ? m.Buyers[0] : new Party { IsForeignPerson = false };
        }
        private static List<Party> ForeignSellers(Matter m)
        {
            var list = new List<Party>();
            foreach (var s in m.Sellers) if (s.IsForeignPerson) list.Add(s);
            return list;
        }
        /// <summary>
        /// Splits totalValue by the seller's ownership percent relative to the sum over all
        /// sellers, rounding each share to cents with halves away from zero. With 60 and 40 percent
        /// owners and 500,000, the shares are 300,000 and 200,000. Percentages need not add to 100,
        /// because they are normalised by their sum.
        /// </summary>
        private static decimal SellerShare(Matter m, Party seller, decimal totalValue)
        {
            decimal total = 0m;
            // Negative percentages count as zero, so they cannot shrink the denominator or produce
            // negative shares.
            foreach (var s in m.Sellers) total += Math.Max(0m, s.OwnershipPercent);
            if (total > 0m) return Math.Round(totalValue * Math.Max(0m, seller.OwnershipPercent) / total, 2, MidpointRounding.AwayFromZero);
            // When no seller has a positive percent, the value is split evenly: three sellers and
            // 100,000 give 33,333.33 each, so the rounded shares can sum to a cent less than the
            // total. With no sellers, the result is 0.
            return m.Sellers.Count > 0 ? Math.Round(totalValue / m.Sellers.Count, 2, MidpointRounding.AwayFromZero) : 0m;
        }
        /// <summary>
        /// Splits the total withholding across foreign sellers only, weighted by
        /// WithholdingCreditPercent rather than ownership; credits of 75 and 25 with 30,000
        /// withheld give 22,500 and 7,500. The seller passed in is weighted by its own percent.
        /// </summary>
        private static decimal SellerWithholdingShare(Matter m, Party seller, decimal totalWithholding)
        {
            var foreign = ForeignSellers(m);
            decimal total = 0m;
            foreach (var s in foreign) total += Math.Max(0m, s.WithholdingCreditPercent);
            if (total > 0m) return Math.Round(totalWithholding * Math.Max(0m, seller.WithholdingCreditPercent) / total, 2, MidpointRounding.AwayFromZero);
            // Without positive credit percentages, each foreign seller gets an equal rounded part;
            // with no foreign sellers, the share is 0.
            return foreign.Count > 0 ? Math.Round(totalWithholding / foreign.Count, 2, MidpointRounding.AwayFromZero) : 0m;
        }
        private static void ParseCityStateZip(string raw, out string city, out string state, out string postal, out string country)
        {
            // With no comma, the whole untrimmed input becomes the city and the state and postal
            // code stay empty; country is set to United States here and the method does not change
            // it afterwards.
            city = raw ?? ""; state = ""; postal = ""; country = "United States";
            // Blank or null input returns at once, leaving the city as given (an empty string for
            // null).
            if (string.IsNullOrWhiteSpace(raw)) return;
            var input = raw.Trim();
            // LastIndexOf keeps earlier commas with the city: "Suite 5, Springfield, IL 62701"
            // gives the city "Suite 5, Springfield".
            int comma = input.LastIndexOf(',');
            if (comma >= 0)
            {
                city = input.Substring(0, comma).Trim();
                var rest = input.Substring(comma + 1).Trim();
                // Repeated spaces collapse because empty entries are dropped, so "ON  K1A 0B1"
                // gives the state ON and the postal code "K1A 0B1".
                var parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) state = parts[0];
                if (parts.Length > 1) { var sb = new StringBuilder(); for (int i = 1; i < parts.Length; i++) { if (sb.Length > 0) sb.Append(" "); sb.Append(parts[i]); } postal = sb.ToString(); }
            }
        }

        // --------------------------------------------------------------
        // IRS FORM 8288 -- PAGE 1, REV. JANUARY 2026
        // --------------------------------------------------------------
        private static void DrawOfficialFormHeader8288(Graphics g)
        {
            // Draws the page 1 masthead in the top 150 px: the form number block at left, the
            // title and instructions line between the vertical rules at x 244 and 875, the OMB
            // number at right, and a heavy rule across at y 150 where the body begins.
            int left = 64, right = 1210;
            T(g, "Form", left, 62, 58, 22, 9.0f, false);
            T(g, "8288", left + 45, 42, 150, 52, 28.0f, true);
            T(g, "(Rev. January 2026)", left, 95, 165, 20, 8.5f, false);
            T(g, "Department of the Treasury\r\nInternal Revenue Service", left, 118, 176, 45, 7.5f, false);
            Line(g, 244, 57, 244, 150, 1.2f);
            TC(g, "U.S. Withholding Tax Return for\r\nCertain Dispositions by Foreign Persons", 250, 45, 625, 68, 18.5f, true);
            TC(g, "Go to www.irs.gov/Form8288 for instructions and the latest information.", 250, 117, 625, 26, 8.5f, true);
            Line(g, 875, 57, 875, 150, 1.2f);
            TC(g, "OMB No. 1545-0902", 883, 94, 305, 25, 8.5f, false);
            Line(g, left, 150, right, 150, 1.5f);
        }

        private static Bitmap Render8288Page1(Matter m)
        {
            var bmp = NewPage();
            using (var g = Graphics.FromImage(bmp))
            {
                SetupGraphics(g);
                int left = 64, right = 1210;
                var buyer = WithholdingAgent(m);
                var calc = FirptaCalculator.Calculate(m);
                // The agent's address is stored as one combined CityStateZip string, so it is
                // split here into the separate city, state, country and ZIP cells.
                string city, st, zip, ctry; ParseCityStateZip(buyer.CityStateZip, out city, out st, out zip, out ctry);

                DrawOfficialFormHeader8288(g);

                // Amended-return checkbox and amendment text.
                Line(g, left, 172, right, 172, 1.0f);
                T(g, "If this is an amended return, check here", 76, 154, 350, 22, 8.4f, false);
                T(g, ".   .   .   .   .   .   .   .   .   .   .   .   .   .   .   .   .   .   .   .   .   .", 430, 154, 690, 22, 8.4f, false);
                // The amended-return box mirrors m.Form8288Amended; the dotted leader text before
                // it fills the gap up to x 1172.
                Check(g, m.Form8288Amended, 1172, 154, 17);
                T(g, "Complete the withholding agent information and Part I through Part V, as applicable. Also, complete and attach Copies A and B of Form(s)", 64, 181, 1142, 22, 8.1f, false);
                T(g, "8288-A or Copy A or B, as applicable, of Form(s) 8288-C. Attach additional sheets if you need more space.", 64, 203, 1142, 22, 8.1f, false);
                T(g, "Note:", 64, 226, 45, 20, 8.5f, true);
                T(g, "Report only one disposition on each Form 8288 filed.", 108, 226, 560, 20, 8.5f, false);
                Line(g, left, 250, right, 250, 1.2f);

                // Withholding agent information table.
                T(g, "Withholding Agent Information", 64, 255, 450, 28, 11.5f, true);
                Line(g, left, 282, right, 282, 1.2f);
                int nameTinDivider = 850, row1 = 282, row1b = 334, row2 = 386, row3 = 438;
                Line(g, left, row1b, right, row1b, 0.9f);
                Line(g, left, row2, right, row2, 0.9f);
                Line(g, left, row3, right, row3, 0.9f);
                Line(g, nameTinDivider, row1, nameTinDivider, row2, 0.9f);
                // These four dividers split row2 into five cells: city, state, country, ZIP and
                // phone.
                Line(g, 348, row2, 348, row3, 0.9f);
                Line(g, 530, row2, 530, row3, 0.9f);
                Line(g, 705, row2, 705, row3, 0.9f);
                Line(g, 948, row2, 948, row3, 0.9f);

                T(g, "1a", 80, row1 + 7, 32, 18, 8.5f, true);
                T(g, "Name of buyer or other party responsible for withholding. See instructions.", 112, row1 + 7, 700, 18, 8.2f, false);
                T(g, buyer.Name, 112, row1 + 27, 700, 21, 9.4f, true);
                T(g, "b", nameTinDivider + 16, row1 + 7, 20, 18, 8.5f, true);
                T(g, "U.S. taxpayer identification number (TIN)", nameTinDivider + 42, row1 + 7, 300, 18, 8.2f, false);
                T(g, buyer.Tin, nameTinDivider + 42, row1 + 27, 300, 21, 9.4f, true);

                T(g, "c", 80, row1b + 7, 20, 18, 8.5f, true);
                T(g, "Street address. Do not use a P.O. box.", 112, row1b + 7, 690, 18, 8.2f, false);
                T(g, buyer.Address, 112, row1b + 27, 690, 21, 9.2f, true);
                T(g, "d", nameTinDivider + 16, row1b + 7, 20, 18, 8.5f, true);
                T(g, "Apt. or suite no.", nameTinDivider + 42, row1b + 7, 300, 18, 8.2f, false);

                T(g, "e", 80, row2 + 8, 20, 18, 8.5f, true);
                T(g, "City or town", 112, row2 + 8, 225, 18, 8.2f, false);
                T(g, city, 112, row2 + 28, 225, 20, 9.1f, true);
                T(g, "f", 360, row2 + 8, 20, 18, 8.5f, true);
                T(g, "State or province", 386, row2 + 8, 135, 18, 8.2f, false);
                T(g, st, 386, row2 + 28, 135, 20, 9.1f, true);
                T(g, "g", 540, row2 + 8, 20, 18, 8.5f, true);
                T(g, "Country", 566, row2 + 8, 130, 18, 8.2f, false);
                // The country comes from ParseCityStateZip, which sets it to United States; the
                // smaller 8.6 pt size keeps it inside the 130 px cell.
                T(g, ctry, 566, row2 + 28, 130, 20, 8.6f, true);
                T(g, "h", 715, row2 + 8, 20, 18, 8.5f, true);
                T(g, "ZIP or foreign postal code", 741, row2 + 8, 196, 18, 8.1f, false);
                T(g, zip, 741, row2 + 28, 196, 20, 9.1f, true);
                T(g, "i", 960, row2 + 8, 16, 18, 8.5f, true);
                T(g, "Phone number (optional)", 980, row2 + 8, 214, 18, 8.1f, false);

                Line(g, left, row3, right, row3, 1.0f);
                T(g, "2", 80, row3 + 9, 20, 18, 8.5f, true);
                T(g, "Description and location of the U.S. real property interest acquired, transferred, or distributed; or description of transferred partnership", 112, row3 + 9, 1080, 20, 8.1f, false);
                T(g, "interest. See instructions.", 112, row3 + 29, 1080, 20, 8.1f, false);
                // Joins the address and description with " - ", so "12 Main St" and "Lot 4" become
                // "12 Main St - Lot 4"; a null address becomes empty, and a blank description adds
                // nothing.
                string description = (m.PropertyAddress ?? "") + (string.IsNullOrWhiteSpace(m.PropertyDescription) ? "" : " - " + m.PropertyDescription);
                // The 38 px box with LineLimit shows only the lines that fit, and longer
                // descriptions end in an ellipsis.
                T(g, description, 112, row3 + 52, 1080, 38, 9.1f, true);
                DashLine(g, 112, 533, 1208, 533, 0.8f);
                DashLine(g, 112, 557, 1208, 557, 0.8f);
                DashLine(g, 112, 581, 1208, 581, 0.8f);
                DashLine(g, 112, 605, 1208, 605, 0.8f);

                // Lines 3 and 4 rows with bordered date/amount boxes.
                int r34y = 621, r34h = 67;
                Line(g, left, r34y, right, r34y, 1.0f);
                Line(g, left, r34y + r34h, right, r34y + r34h, 1.2f);
                Line(g, 468, r34y, 468, r34y + r34h, 0.9f);
                Line(g, 800, r34y, 800, r34y + r34h, 0.9f);
                T(g, "3", 80, r34y + 9, 20, 18, 8.5f, true);
                T(g, "Date of transfer", 112, r34y + 9, 300, 18, 8.2f, false);
                // Dates use MM/dd/yyyy with the invariant culture, so the form always reads month
                // first whatever the machine settings.
                T(g, m.TransferDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 112, r34y + 31, 300, 24, 9.2f, true);
                T(g, "4", 484, r34y + 9, 20, 18, 8.5f, true);
                T(g, "Date of withholding certificate or", 510, r34y + 9, 280, 18, 8.2f, false);
                T(g, "date of distribution (see instructions)", 510, r34y + 27, 280, 18, 8.2f, false);
                T(g, m.IrsWithholdingCertificateIssued ? m.WithholdingCertificateDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) : "", 510, r34y + 47, 250, 18, 9.0f, true);
                T(g, "5", 816, r34y + 9, 20, 18, 8.5f, true);
                T(g, "Number of Forms 8288-A or 8288-C attached", 842, r34y + 9, 350, 36, 8.2f, false);
                T(g, ForeignSellers(m).Count.ToString(), 842, r34y + 43, 80, 20, 9.2f, true);

                // Part I rows 6-8.
                DrawSectionBar(g, left, 696, 1146, "Part I", "To Be Completed by the Buyer or Other Transferee Required To Withhold Under Section 1445(a)");
                int numX = 78, labelX = 112, rightNoX = 650, rightAmtX = 690, rightAmtW = 165, punchGrayX = 855, punchW = 46, withheldX = 901, withheldW = 309;
                int yy = 742;
                T(g, "6", numX, yy, 28, 20, 8.5f, true); T(g, "Amount subject to withholding", labelX, yy, 500, 20, 8.4f, false); DotLeader(g, 330, yy + 11, 620);
                DrawAmountCell(g, rightNoX, yy - 4, rightAmtX, rightAmtW, "6", Amt(calc.AmountSubjectToWithholding));
                FillBox(g, punchGrayX, yy - 4, punchW, 28, Color.FromArgb(198,198,198)); yy += 33;
                T(g, "7", numX, yy, 28, 20, 8.5f, true); T(g, "Withholding tax liability.", labelX, yy, 190, 20, 8.4f, true); T(g, "Multiply line 6 by the applicable withholding rate on", labelX + 190, yy, 345, 20, 8.2f, false);
                T(g, "line 7a or 7b. Otherwise, check the box on line 7c.", labelX, yy + 19, 530, 20, 8.2f, false); yy += 45;
                T(g, "a", 88, yy, 18, 20, 8.5f, true); T(g, "10% (0.10)", 112, yy, 150, 20, 8.4f, false); DotLeader(g, 250, yy + 11, 620); DrawAmountCell(g, rightNoX, yy - 4, rightAmtX, rightAmtW, "7a", calc.Rate == 0.10m && !m.IrsWithholdingCertificateIssued ? Amt(calc.Withholding) : ""); FillBox(g, punchGrayX, yy - 4, punchW, 28, Color.FromArgb(198,198,198)); yy += 28;
                T(g, "b", 88, yy, 18, 20, 8.5f, true); T(g, "15% (0.15)", 112, yy, 150, 20, 8.4f, false); DotLeader(g, 250, yy + 11, 620); DrawAmountCell(g, rightNoX, yy - 4, rightAmtX, rightAmtW, "7b", calc.Rate == 0.15m && !m.IrsWithholdingCertificateIssued ? Amt(calc.Withholding) : ""); FillBox(g, punchGrayX, yy - 4, punchW, 28, Color.FromArgb(198,198,198)); yy += 28;
                // With an issued certificate, the 7c box is ticked and the amount moves here.
                // Exactly one of 7a, 7b and 7c therefore carries a value for rates of 0.10 or
                // 0.15, while any other rate without a certificate leaves all three empty.
                T(g, "c", 88, yy, 18, 20, 8.5f, true); T(g, "Withholding at an adjusted amount (see instructions)", 112, yy, 385, 20, 8.3f, false); DotLeader(g, 480, yy + 11, 602); Check(g, m.IrsWithholdingCertificateIssued, 607, yy + 1, 16); DrawAmountCell(g, rightNoX, yy - 4, rightAmtX, rightAmtW, "7c", m.IrsWithholdingCertificateIssued ? Amt(calc.Withholding) : ""); FillBox(g, punchGrayX, yy - 4, punchW, 28, Color.FromArgb(198,198,198)); yy += 34;
                T(g, "8", numX, yy, 28, 20, 8.5f, true); T(g, "Amount withheld", labelX, yy, 180, 20, 8.4f, false); DotLeader(g, 285, yy + 11, 840); T(g, "8", punchGrayX + 10, yy, 26, 20, 8.5f, true); T(g, "$", withheldX + 7, yy, 15, 20, 8.4f, false); T(g, Amt(calc.Withholding), withheldX + 25, yy, withheldW - 30, 20, 8.8f, true);
                Line(g, left, yy + 27, right, yy + 27, 1.0f);

                // Part II area and punch-hole block.
                int b2 = yy + 29;
                DrawSectionBar(g, left, b2, 1146, "Part II", "To Be Completed by an Entity Subject to the Provisions of Section 1445(e)");
                int y2 = b2 + 47;
                // The large-trust election box is always drawn unticked.
                T(g, "9", 78, y2, 30, 19, 8.4f, true); T(g, "Large trust election to withhold at distribution (see instructions)", 112, y2, 470, 19, 8.2f, false); DotLeader(g, 580, y2 + 10, 602); Check(g, false, 607, y2 + 1, 16);
                DrawBlankAmountGrid(g, 650, y2 - 4, 205, 28, "", false); FillBox(g, 855, y2 - 4, 46, 28, Color.FromArgb(198,198,198)); y2 += 35;
                DrawOfficialBlankLine(g, "10", "Amount subject to withholding", y2, "10", true); y2 += 35;
                T(g, "11", 78, y2, 30, 19, 8.4f, true); T(g, "Withholding tax liability.", 112, y2, 190, 19, 8.3f, true); T(g, "Multiply line 10 by the applicable withholding rate", 302, y2, 350, 19, 8.1f, false); T(g, "on line 11a, 11b, or 11c. Otherwise, check the box on line 11d.", 112, y2 + 19, 535, 19, 8.1f, false); y2 += 45;
                DrawRateBlank(g, "a", "10% (0.10)", "11a", y2, false); y2 += 27;
                DrawRateBlank(g, "b", "15% (0.15)", "11b", y2, false); y2 += 27;
                DrawRateBlank(g, "c", "21% (0.21) (or 35% (0.35) for distributions made before January 1, 2018)", "11c", y2, false); y2 += 27;
                T(g, "d", 88, y2, 18, 19, 8.4f, true); T(g, "Withholding at an adjusted amount (see instructions)", 112, y2, 385, 19, 8.1f, false); DotLeader(g, 480, y2 + 10, 602); Check(g, false, 607, y2 + 1, 15);
                DrawAmountCell(g, 650, y2 - 4, 690, 165, "11d", ""); FillBox(g, 855, y2 - 4, 46, 28, Color.FromArgb(198,198,198)); y2 += 34;
                T(g, "12", 78, y2, 30, 19, 8.4f, true); T(g, "Amount withheld", 112, y2, 170, 19, 8.2f, false); DotLeader(g, 280, y2 + 10, 840); T(g, "12", 865, y2, 30, 19, 8.4f, true); T(g, "$", 908, y2, 14, 19, 8.2f, false);
                Line(g, left, y2 + 27, right, y2 + 27, 1.0f);

                // Part III area.
                int b3 = y2 + 29;
                // Part III begins 2 px under Part II's closing rule and, like Part II, is left
                // blank.
                DrawSectionBar(g, left, b3, 1146, "Part III", "To Be Completed by Buyer/Transferee Required To Withhold Under Section 1446(f)(1)");
                int y3 = b3 + 47;
                DrawOfficialBlankLine(g, "13", "Amount subject to withholding", y3, "13", true); y3 += 35;
                T(g, "14", 78, y3, 30, 19, 8.4f, true); T(g, "Withholding tax liability.", 112, y3, 190, 19, 8.3f, true); T(g, "Multiply line 13 by the applicable withholding rate", 302, y3, 355, 19, 8.1f, false); T(g, "on line 14a or check the box on line 14b.", 112, y3 + 19, 520, 19, 8.1f, false); y3 += 45;
                DrawRateBlank(g, "a", "10% (0.10)", "14a", y3, false); y3 += 27;
                T(g, "b", 88, y3, 18, 19, 8.4f, true); T(g, "Withholding at an adjusted amount (see instructions)", 112, y3, 385, 19, 8.1f, false); DotLeader(g, 480, y3 + 10, 602); Check(g, false, 607, y3 + 1, 15);
                DrawAmountCell(g, 650, y3 - 4, 690, 165, "14b", ""); FillBox(g, 855, y3 - 4, 46, 28, Color.FromArgb(198,198,198)); y3 += 34;
                T(g, "15", 78, y3, 30, 19, 8.4f, true); T(g, "Amount withheld", 112, y3, 170, 19, 8.2f, false); DotLeader(g, 280, y3 + 10, 840); T(g, "15", 865, y3, 30, 19, 8.4f, true); T(g, "$", 908, y3, 14, 19, 8.2f, false);
                // Closing rule of Part III; the footer position below is derived from the same y3.
                Line(g, left, y3 + 28, right, y3 + 28, 1.0f);

                // Footer placed below the last section, but no lower than the page footer position.
                int footer = Math.Min(1588, y3 + 37);
                // With the current row heights, y3 reaches 1433 and the footer lands at 1470; the
                // 1588 cap only takes effect if the sections grow past that point.
                T(g, "For Privacy Act and Paperwork Reduction Act Notice, see separate instructions.", 64, footer, 590, 19, 7.4f, true);
                TC(g, "Cat. No. 62260A", 620, footer, 190, 19, 7.4f, false); TR(g, "Form 8288 (Rev. 1-2026) Created 8/25/25", 820, footer, 390, 19, 7.4f, false);
            }
            return bmp;
        }

        /// <summary>
        /// Draws a part heading: an 80 by 31 px black tab with the part name in white, rules along
        /// its top and bottom out to x + width, and the bold title 15 px to the right of the tab.
        /// Callers place the first row 47 px below y.
        /// </summary>
        private static void DrawSectionBar(Graphics g, int x, int y, int width, string part, string title)
        {
            FillBox(g, x, y, 80, 31, Color.Black);
            TW(g, part, x + 8, y, 68, 31, 9.5f, true);
            Line(g, x + 80, y, x + width, y, 1.1f);
            Line(g, x + 80, y + 31, x + width, y + 31, 1.1f);
            T(g, title, x + 95, y + 5, width - 105, 23, 9.2f, true);
        }
        /// <summary>
        /// Dotted guide line from x1 to x2 at height y, leading from a label to its amount cell.
        /// </summary>
        private static void DotLeader(Graphics g, int x1, int y, int x2)
        {
            using (Pen p = new Pen(Color.Black, 0.9f)) { p.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot; g.DrawLine(p, x1, y, x2, y); }
        }
        /// <summary>
        /// Draws two adjoining 28 px high boxes: a small one holding the line number and one
        /// holding a $ sign and the right-aligned amount. With numberX 650 and amountX 690, the
        /// number box is 40 px wide; an empty amount leaves a blank cell.
        /// </summary>
        private static void DrawAmountCell(Graphics g, int numberX, int y, int amountX, int amountW, string number, string amount)
        {
            Box(g, numberX, y, amountX - numberX, 28, 0.8f); Box(g, amountX, y, amountW, 28, 0.8f);
            T(g, number, numberX + 7, y + 4, amountX - numberX - 10, 20, 8.4f, true);
            T(g, "$", amountX + 7, y + 4, 14, 20, 8.2f, false);
            // The amount starts 22 px in, after the $ sign, and ends 6 px short of the right
            // border.
            TR(g, amount, amountX + 22, y + 4, amountW - 28, 20, 8.7f, true);
        }
        /// <summary>
        /// Single outlined box with an optional bold number; grayAfter adds the 46 px grey block
        /// directly to its right.
        /// </summary>
        private static void DrawBlankAmountGrid(Graphics g, int x, int y, int w, int h, string number, bool grayAfter)
        {
            Box(g, x, y, w, h, 0.8f);
            if (!string.IsNullOrWhiteSpace(number)) T(g, number, x + 6, y + 4, 35, 20, 8.3f, true);
            if (grayAfter) FillBox(g, x + w, y, 46, h, Color.FromArgb(198,198,198));
        }
        /// <summary>
        /// Part II and III style row with no value: number and label on the left, a dot leader to x
        /// 620, an empty numbered amount cell, and the grey block when gray is true.
        /// </summary>
        private static void DrawOfficialBlankLine(Graphics g, string leftNo, string label, int y, string rightNo, bool gray)
        {
            T(g, leftNo, 78, y, 30, 19, 8.4f, true); T(g, label, 112, y, 260, 19, 8.2f, false); DotLeader(g, 365, y + 10, 620);
            DrawAmountCell(g, 650, y - 4, 690, 165, rightNo, "");
            if (gray) FillBox(g, 855, y - 4, 46, 28, Color.FromArgb(198,198,198));
        }
        /// <summary>
        /// Rate sub-line with an empty amount cell; check adds an unticked box at x 607 for lines
        /// that offer one.
        /// </summary>
        private static void DrawRateBlank(Graphics g, string letter, string label, string rightNo, int y, bool check)
        {
            T(g, letter, 88, y, 18, 19, 8.4f, true); T(g, label, 112, y, 485, 19, 8.1f, false); DotLeader(g, 250, y + 10, 620);
            if (check) Check(g, false, 607, y + 1, 15);
            DrawAmountCell(g, 650, y - 4, 690, 165, rightNo, "");
            // The grey block is always drawn for rate rows, whereas DrawOfficialBlankLine makes it
            // optional.
            FillBox(g, 855, y - 4, 46, 28, Color.FromArgb(198,198,198));
        }

        // --------------------------------------------------------------
        // IRS FORM 8288 -- PAGE 2, REV. JANUARY 2026
        // --------------------------------------------------------------
        private static Bitmap Render8288Page2(Matter m, FirmProfile firm)
        {
            // Renders page 2 of Form 8288: Parts IV and V as blank frames, the signature area, and
            // the paid preparer block. Only the firm profile supplies data on this page, and the
            // returned bitmap belongs to the caller.
            var bmp = NewPage();
            using (var g = Graphics.FromImage(bmp))
            {
                SetupGraphics(g); int left = 64, right = 1210;
                T(g, "Form 8288 (Rev. 1-2026)", left, 55, 250, 18, 7.8f, false); TR(g, "Page 2", 1110, 55, 100, 18, 7.8f, false);
                Line(g, left, 81, right, 81, 1.1f);
                // Part IV starts just under the page 2 running-header rule at y 81.
                DrawSectionBar(g, left, 86, 1146, "Part IV", "To Be Completed by the Partnership Required To Withhold Under Section 1446(f)(4)");
                int yy = 132;
                T(g, "16", 78, yy, 28, 19, 8.5f, true); T(g, "Partnership distributions.", 112, yy, 205, 19, 8.4f, true); T(g, "Complete the following items.", 318, yy, 270, 19, 8.2f, false); yy += 27;
                DrawPage2Blank(g, "a", "Total number of distributions", "16a", yy, false); yy += 28;
                DrawPage2Blank(g, "b", "Total amount of distributions", "16b", yy, true); yy += 28;
                DrawPage2Blank(g, "c", "Total amount of other withholding", "16c", yy, true); yy += 36;
                T(g, "17", 78, yy, 30, 19, 8.4f, true); T(g, "Transferee's liability under section 1446(f)(1) (if known)", 112, yy, 480, 19, 8.2f, false); DotLeader(g, 590, yy + 10, 830); T(g, "17", 842, yy, 30, 19, 8.4f, true); T(g, "$", 883, yy, 14, 19, 8.2f, false); yy += 36;
                T(g, "18", 78, yy, 30, 19, 8.4f, true); T(g, "Total amounts withheld", 112, yy, 220, 19, 8.2f, false); DotLeader(g, 325, yy + 10, 830); T(g, "18", 842, yy, 30, 19, 8.4f, true); T(g, "$", 883, yy, 14, 19, 8.2f, false);
                Line(g, left, yy + 27, right, yy + 27, 1.0f);
                // Each section starts 2 px below the previous section's closing rule, as on page
                // 1.
                int b5 = yy + 29;
                DrawSectionBar(g, left, b5, 1146, "Part V", "To Be Completed by Buyer/Transferee Claiming a Refund of Withholding Under Section 1446(f)(4)");
                int y5 = b5 + 47;
                DrawOfficialBlankLine(g, "19", "Amount subject to withholding", y5, "19", true); y5 += 36;
                T(g, "20", 78, y5, 30, 19, 8.4f, true); T(g, "Amount withheld (see instructions)", 112, y5, 270, 19, 8.2f, false); DotLeader(g, 380, y5 + 10, 830); T(g, "20", 842, y5, 30, 19, 8.4f, true); T(g, "$", 883, y5, 14, 19, 8.2f, false); y5 += 36;
                T(g, "21", 78, y5, 30, 19, 8.4f, true); T(g, "Withholding tax liability.", 112, y5, 190, 19, 8.3f, true); T(g, "Multiply line 19 by the applicable withholding rate", 302, y5, 355, 19, 8.1f, false); T(g, "on line 21a or check the box on line 21b.", 112, y5 + 19, 520, 19, 8.1f, false); y5 += 45;
                DrawRateBlank(g, "a", "10% (0.10)", "21a", y5, false); y5 += 27;
                T(g, "b", 88, y5, 18, 19, 8.4f, true); T(g, "Withholding at an adjusted amount (see instructions)", 112, y5, 385, 19, 8.1f, false); DotLeader(g, 480, y5 + 10, 602); Check(g, false, 607, y5 + 1, 15); DrawAmountCell(g, 650, y5 - 4, 690, 165, "21b", ""); FillBox(g, 855, y5 - 4, 46, 28, Color.FromArgb(198,198,198)); y5 += 36;
                T(g, "22a", 70, y5, 40, 19, 8.4f, true); T(g, "Amount of refund requested", 112, y5, 245, 19, 8.2f, false); DotLeader(g, 350, y5 + 10, 830); T(g, "22a", 838, y5, 40, 19, 8.4f, true); T(g, "$", 883, y5, 14, 19, 8.2f, false); y5 += 27;
                T(g, "Complete lines 22b, 22c, and 22d.", 112, y5, 310, 19, 8.2f, false); y5 += 28;
                // Nine digit boxes, each 25 px wide, hold the routing number from x 260 to 485;
                // both account-type boxes are unticked.
                T(g, "b", 88, y5, 18, 19, 8.4f, true); T(g, "Routing number", 112, y5, 140, 19, 8.2f, false); DrawDigitBoxes(g, 260, y5 - 5, 9, 25, 26); T(g, "c", 638, y5, 18, 19, 8.4f, true); T(g, "Type:", 663, y5, 55, 19, 8.2f, false); Check(g, false, 725, y5 - 3, 17); T(g, "Checking", 748, y5, 90, 19, 8.2f, false); Check(g, false, 842, y5 - 3, 17); T(g, "Savings", 865, y5, 80, 19, 8.2f, false); y5 += 30;
                // Sixteen boxes hold the account number and end at x 660.
                T(g, "d", 88, y5, 18, 19, 8.4f, true); T(g, "Account number", 112, y5, 140, 19, 8.2f, false); DrawDigitBoxes(g, 260, y5 - 5, 16, 25, 26);
                Line(g, left, y5 + 38, right, y5 + 38, 1.1f);
                // The signature block is 120 px tall, with a vertical rule at x 170 separating the
                // Sign Here caption from the declaration.
                int signY = y5 + 40;
                Line(g, 170, signY, 170, signY + 120, 1.0f);
                T(g, "Sign\r\nHere", left, signY + 38, 92, 60, 13f, true);
                T(g, "Under penalties of perjury, I declare that I have examined this return, including accompanying schedules and statements, and to the best of my knowledge", 180, signY + 9, 1015, 18, 7.7f, false);
                T(g, "and belief, it is true, correct, and complete. Declaration of preparer (other than taxpayer) is based on all information of which preparer has any knowledge.", 180, signY + 27, 1015, 18, 7.7f, false);
                // Three signature rules for signature, title and date, each with a caption 4 px
                // underneath.
                Line(g, 190, signY + 92, 660, signY + 92, 0.9f); Line(g, 680, signY + 92, 990, signY + 92, 0.9f); Line(g, 1010, signY + 92, 1210, signY + 92, 0.9f);
                TC(g, "Signature of withholding agent, partner, fiduciary, or corporate officer", 190, signY + 96, 470, 19, 7.2f, false);
                TC(g, "Title (if applicable)", 680, signY + 96, 310, 19, 7.2f, false);
                TC(g, "Date", 1010, signY + 96, 200, 19, 7.2f, false);
                Line(g, left, signY + 120, right, signY + 120, 1.0f);
                int preparerY = signY + 122;
                Line(g, 170, preparerY, 170, preparerY + 108, 1.0f);
                // The preparer block is 108 px tall. Its top row holds name, signature, date, the
                // self-employed box and PTIN, split at x 455, 785, 910 and 1070, followed by a
                // firm name/EIN row and a firm address/phone row.
                T(g, "Paid\r\nPreparer\r\nUse Only", left, preparerY + 12, 96, 80, 12.5f, true);
                Line(g, 455, preparerY, 455, preparerY + 55, 0.9f); Line(g, 785, preparerY, 785, preparerY + 55, 0.9f); Line(g, 910, preparerY, 910, preparerY + 55, 0.9f); Line(g, 1070, preparerY, 1070, preparerY + 55, 0.9f);
                Line(g, 170, preparerY + 55, right, preparerY + 55, 0.9f);
                Line(g, 785, preparerY + 55, 785, preparerY + 108, 0.9f);
                Line(g, 170, preparerY + 82, right, preparerY + 82, 0.9f);
                Line(g, left, preparerY + 108, right, preparerY + 108, 1.1f);
                // The preparer name and PTIN come from the firm profile; the preparer's signature
                // and date cells are left blank.
                T(g, "Preparer's name", 178, preparerY + 3, 265, 16, 7.2f, false); T(g, firm.PreparerName, 178, preparerY + 21, 265, 28, 8.5f, true);
                T(g, "Preparer's signature", 463, preparerY + 3, 310, 16, 7.2f, false);
                T(g, "Date", 793, preparerY + 3, 110, 16, 7.2f, false);
                T(g, "Check", 918, preparerY + 3, 54, 16, 7.2f, false); Check(g, false, 972, preparerY + 7, 15); T(g, "if\nself-employed", 994, preparerY + 1, 70, 35, 7f, false);
                T(g, "PTIN", 1078, preparerY + 3, 120, 16, 7.2f, false); T(g, firm.Ptin, 1078, preparerY + 21, 120, 28, 8.3f, true);
                T(g, "Firm's name", 178, preparerY + 59, 110, 16, 7.2f, false); T(g, firm.FirmName, 292, preparerY + 59, 480, 20, 8.3f, true);
                T(g, "Firm's EIN", 793, preparerY + 59, 100, 16, 7.2f, false); T(g, firm.FirmEin, 900, preparerY + 59, 285, 20, 8.3f, true);
                // The 20 px cell holds one line at 7.8 pt, so a longer FullAddress result is
                // trimmed with an ellipsis.
                T(g, "Firm's address", 178, preparerY + 86, 110, 16, 7.2f, false); T(g, firm.FullAddress(), 292, preparerY + 86, 480, 20, 7.8f, true);
                T(g, "Phone no.", 793, preparerY + 86, 100, 16, 7.2f, false); T(g, firm.Phone, 900, preparerY + 86, 285, 20, 8.3f, true);
                TR(g, "Form 8288 (Rev. 1-2026)", 900, preparerY + 116, 310, 18, 7.6f, false);
            }
            return bmp;
        }

        /// <summary>
        /// Page 2 line with a 40 px number box, a 165 px value box and the grey block; money adds a
        /// $ sign at the left of the value box. No value is printed.
        /// </summary>
        private static void DrawPage2Blank(Graphics g, string letter, string label, string rightNo, int y, bool money)
        {
            T(g, letter, 88, y, 18, 19, 8.4f, true); T(g, label, 112, y, 290, 19, 8.2f, false); DotLeader(g, 400, y + 10, 630);
            Box(g, 650, y - 4, 40, 28, 0.8f); Box(g, 690, y - 4, 165, 28, 0.8f); FillBox(g, 855, y - 4, 46, 28, Color.FromArgb(198,198,198));
            T(g, rightNo, 658, y, 32, 19, 8.4f, true); if (money) T(g, "$", 697, y, 14, 19, 8.2f, false);
        }
        /// <summary>
        /// Draws count boxes of boxW by boxH side by side from x, used for bank routing and account
        /// digits.
        /// </summary>
        private static void DrawDigitBoxes(Graphics g, int x, int y, int count, int boxW, int boxH)
        { for (int i = 0; i < count; i++) Box(g, x + i * boxW, y, boxW, boxH, 0.55f); }

        // --------------------------------------------------------------
        // IRS FORM 8288-A -- REV. JANUARY 2023, COPY A/B/C
        // --------------------------------------------------------------
        private static Bitmap Render8288A(Matter m, Party seller, string copy)
        {
            // Renders one copy of Form 8288-A for one seller. The form occupies the band from y 65
            // to 625 of the letter page, with a separate copy panel to the right of x 1010; the
            // rest of the page stays white apart from a small credit line near the bottom. The
            // copy argument selects the panel text, and the caller disposes the returned bitmap.
            var bmp = NewPage();
            using (var g = Graphics.FromImage(bmp))
            {
                SetupGraphics(g);
                // The agent block repeats the buyer selection used on Form 8288, so both forms
                // name the same withholding agent.
                Party ws = WithholdingAgent(m);
                // Calculated afresh for each copy; only the withholding total is used here.
                CalculationResult calc = FirptaCalculator.Calculate(m);
                decimal sellerAmount = SellerShare(m, seller, m.AmountRealized);
                decimal sellerWithholding = SellerWithholdingShare(m, seller, calc.Withholding);

                // Outer frame of the form, from top 65 to bottom 625, across the usual 64 to 1210
                // margins.
                int left = 64, top = 65, right = 1210, bottom = 625;
                int barcodeSep = 1010, leftPartMid = 600, amountCol = 840; // left column midpoint and amount column
                Box(g, left, top, right - left, bottom - top, 1.1f);
                Line(g, barcodeSep, top, barcodeSep, bottom, 1.0f);
                Line(g, leftPartMid, top, leftPartMid, 535, 0.8f);
                Line(g, amountCol, top, amountCol, 535, 0.8f);

                // Row dividers.
                Line(g, left, 205, barcodeSep, 205, 0.8f);
                Line(g, left, 275, barcodeSep, 275, 0.8f);
                Line(g, left, 330, barcodeSep, 330, 0.8f);
                Line(g, left, 385, barcodeSep, 385, 0.8f);
                Line(g, left, 445, barcodeSep, 445, 0.8f);
                Line(g, left, 505, barcodeSep, 505, 0.8f);
                Line(g, left, 535, barcodeSep, 535, 0.8f);
                Line(g, leftPartMid, 135, barcodeSep, 135, 0.8f);
                Line(g, amountCol, 205, amountCol, 330, 0.8f);
                Line(g, amountCol, 330, amountCol, 445, 0.8f);

                // Withholding agent block and line 1.
                T(g, "WITHHOLDING AGENT'S name, street address, city or town, state or", left+8, top+7, leftPartMid-left-14, 17, 7.6f, false);
                T(g, "province, country, ZIP or foreign postal code, and phone no.", left+8, top+23, leftPartMid-left-14, 17, 7.6f, false);
                // The agent name and FullAddress fill the top-left cell; the 44 px address box
                // allows two lines before an ellipsis.
                T(g, ws.Name, left+10, top+47, leftPartMid-left-18, 21, 8.8f, true);
                T(g, ws.FullAddress(), left+10, top+70, leftPartMid-left-18, 44, 8.2f, true);
                T(g, "1", leftPartMid+7, top+6, 18, 17, 7.8f, true);
                T(g, "Date of transfer", leftPartMid+26, top+6, 190, 17, 7.6f, false);
                T(g, "(mm/dd/yyyy)", leftPartMid+26, top+23, 140, 17, 7.3f, false);
                TC(g, m.TransferDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), leftPartMid+15, top+48, amountCol-leftPartMid-28, 22, 8.6f, true);

                // Line 2
                T(g, "2", leftPartMid+7, 140, 18, 17, 7.8f, true);
                T(g, "Gain recognized by", leftPartMid+26, 140, 190, 17, 7.5f, false);
                T(g, "foreign corporation", leftPartMid+26, 156, 190, 17, 7.5f, false);
                T(g, "$", leftPartMid+7, 181, 15, 17, 7.6f, false);

                // Form title block
                TC(g, "OMB No. 1545-0902", amountCol, top+5, barcodeSep-amountCol, 18, 7.5f, false);
                T(g, "Form", amountCol+10, top+65, 48, 18, 7.5f, false);
                T(g, "8288-A", amountCol+60, top+53, 125, 34, 17.0f, true);
                TC(g, "(Rev. January 2023)", amountCol, top+91, barcodeSep-amountCol, 20, 7.4f, false);

                // TINs and line 3 amount realized
                T(g, "WITHHOLDING AGENT'S U.S. TIN", left+8, 211, leftPartMid-left-14, 17, 7.6f, false);
                T(g, ws.Tin, left+10, 234, leftPartMid-left-18, 26, 8.7f, true);
                T(g, "U.S. TIN of FOREIGN PERSON subject", leftPartMid+8, 211, amountCol-leftPartMid-14, 17, 7.4f, false);
                T(g, "to withholding (see instructions)", leftPartMid+8, 227, amountCol-leftPartMid-14, 17, 7.4f, false);
                T(g, seller.Tin, leftPartMid+10, 249, amountCol-leftPartMid-18, 22, 8.5f, true);
                T(g, "3", amountCol+7, 211, 18, 17, 7.8f, true);
                T(g, "Amount realized", amountCol+27, 211, 160, 17, 7.5f, false);
                T(g, "$", amountCol+7, 249, 14, 17, 7.5f, false);
                TR(g, Amt(sellerAmount), amountCol+26, 244, barcodeSep-amountCol-35, 24, 8.6f, true);

                // Foreign person's name and line 4
                T(g, "FOREIGN PERSON'S name subject to withholding", left+8, 281, leftPartMid-left-14, 17, 7.6f, false);
                T(g, seller.Name, left+10, 303, leftPartMid-left-18, 23, 8.8f, true);
                T(g, "4", amountCol+7, 281, 18, 17, 7.8f, true);
                T(g, "Federal income tax", amountCol+27, 281, 160, 17, 7.5f, false);
                T(g, "withheld", amountCol+27, 297, 160, 17, 7.5f, false);
                T(g, "$", amountCol+7, 312, 14, 17, 7.5f, false);
                TR(g, Amt(sellerWithholding), amountCol+26, 307, barcodeSep-amountCol-35, 22, 8.6f, true);

                // Foreign address and line 5
                T(g, "Foreign address (number, street, and apt. or suite no.)", left+8, 336, leftPartMid-left-14, 17, 7.6f, false);
                T(g, seller.Address, left+10, 358, leftPartMid-left-18, 23, 8.5f, true);
                T(g, "5", leftPartMid+7, 336, 18, 17, 7.8f, true);
                T(g, "Withholding under", leftPartMid+27, 336, 190, 17, 7.5f, false);
                T(g, "section:", leftPartMid+27, 352, 190, 17, 7.5f, false);
                T(g, "a", leftPartMid+35, 378, 17, 17, 7.5f, true);
                T(g, "1445", leftPartMid+57, 378, 65, 17, 7.5f, false);
                Check(g, true, leftPartMid+126, 376, 16);
                T(g, "b", leftPartMid+35, 403, 17, 17, 7.5f, true);
                T(g, "1446(f)(1)", leftPartMid+57, 403, 85, 17, 7.5f, false);
                Check(g, false, leftPartMid+146, 401, 16);

                // Line 6
                T(g, "6", amountCol+7, 336, 18, 17, 7.8f, true);
                T(g, "FOREIGN PERSON", amountCol+27, 336, 150, 17, 7.5f, false);
                T(g, "subject to withholding:", amountCol+27, 352, 150, 17, 7.5f, false);
                DrawEntityChecks8288A(g, seller, amountCol+28, 375);

                // City line, line 7 and mailing address
                T(g, "City or town, state or province, country (not U.S.), and ZIP or foreign postal code", left+8, 391, leftPartMid-left-14, 17, 7.4f, false);
                T(g, seller.CityStateZip, left+10, 414, leftPartMid-left-18, 25, 8.4f, true);
                T(g, "7", leftPartMid+7, 451, 18, 17, 7.8f, true);
                T(g, "Country code of FOREIGN", leftPartMid+27, 451, 200, 17, 7.4f, false);
                T(g, "PERSON subject to withholding", leftPartMid+27, 467, 200, 17, 7.4f, false);
                // The country code is printed as stored on the seller, with no lookup.
                T(g, seller.CountryCode, leftPartMid+28, 488, 100, 20, 8.7f, true);
                T(g, "Mailing address of FOREIGN PERSON subject to withholding (if different)", left+8, 451, leftPartMid-left-14, 17, 7.4f, false);
                T(g, seller.MailingAddress, left+10, 475, leftPartMid-left-18, 25, 8.3f, true);

                // Line 8
                T(g, "8", leftPartMid+7, 512, 18, 17, 7.8f, true);
                T(g, "Description of property transferred", leftPartMid+27, 512, 320, 17, 7.4f, false);
                string propertyDesc = m.PropertyAddress + (string.IsNullOrWhiteSpace(m.PropertyDescription) ? "" : " - " + m.PropertyDescription);
                T(g, propertyDesc, leftPartMid+27, 538, barcodeSep-leftPartMid-36, 54, 8.4f, true);

                // Right separated panel
                TC(g, "Statement of\r\nWithholding on\r\nCertain Dispositions\r\nby Foreign Persons", barcodeSep+8, top+13, right-barcodeSep-16, 95, 13.2f, true);
                // The copy letter decides whether the panel reads Copy A, B or C; the panel text
                // starts 130 px below the form top.
                Draw8288ACopyPanel(g, copy, barcodeSep, top, right-barcodeSep, bottom-top);

                // Lower blocks / footer
                T(g, "Form", left, 594, 35, 18, 7.4f, false); T(g, "8288-A", left+35, 590, 95, 24, 11.5f, true);
                T(g, "(Rev. 1-2023)", left+131, 594, 100, 18, 7.4f, false);
                TC(g, "Cat. No. 62261L", 250, 594, 160, 18, 7.4f, false);
                TC(g, "Attach Copies A and B to Form 8288", 410, 589, 420, 25, 11.0f, true);
                TR(g, "Department of the Treasury - Internal Revenue Service", 835, 594, 365, 18, 7.1f, false);
                // Grey credit line near the bottom of the letter page, far below the form band, in
                // 6.8 pt right-aligned text.
                TAlign(g, "Prepared by FIRPTA Withholding Software", left, 1560, right-left, 18, 6.8f, false, StringAlignment.Far, StringAlignment.Near, Color.FromArgb(140,140,140));
            }
            return bmp;
        }

        private static void DrawEntityChecks8288A(Graphics g, Party seller, int x, int y)
        {
            var t = (seller.EntityType ?? "").ToLowerInvariant();
            // The tests are independent, so a value such as "corporate partner" ticks both
            // Corporation and Partnership.
            bool individual = t.IndexOf("individual") >= 0, corporation = t.IndexOf("corpor") >= 0, partnership = t.IndexOf("partner") >= 0, other = !individual && !corporation && !partnership;
            T(g, "a", x, y, 15, 17, 7.4f, true); T(g, "Individual", x + 19, y, 80, 17, 7.4f, false); Check(g, individual, x + 104, y - 1, 15);
            T(g, "b", x, y + 24, 15, 17, 7.4f, true); T(g, "Corporation", x + 19, y + 24, 82, 17, 7.4f, false); Check(g, corporation, x + 104, y + 23, 15);
            T(g, "c", x, y + 48, 15, 17, 7.4f, true); T(g, "Partnership", x + 19, y + 48, 82, 17, 7.4f, false); Check(g, partnership, x + 104, y + 47, 15);
            T(g, "d", x, y + 72, 15, 17, 7.4f, true); T(g, "Other", x + 19, y + 72, 55, 17, 7.4f, false); Check(g, other, x + 104, y + 71, 15);
            if (other) T(g, seller.EntityType, x + 19, y + 91, 130, 16, 6.9f, false);
        }

        /// <summary>
        /// Writes the copy-specific panel text. The comparison is exact and case-sensitive: "A" and
        /// "B" get their own text, and any other value, including "a" or null, prints the Copy C
        /// text.
        /// </summary>
        private static void Draw8288ACopyPanel(Graphics g, string copy, int x, int y, int w, int h)
        {
            // Panel text begins 130 px below the panel top, leaving room for the title block drawn
            // by Render8288A.
            int top = y + 130;
            if (copy == "A")
            {
                TC(g, "Copy A", x + 5, top, w - 10, 24, 11.2f, true);
                TC(g, "For Internal\r\nRevenue\r\nService Center", x + 5, top + 30, w - 10, 72, 11.0f, true);
                TC(g, "For Privacy Act\r\nand Paperwork\r\nReduction Act Notice,\r\nsee the Instructions\r\nfor Form 8288.", x + 8, top + 145, w - 16, 108, 9.0f, false);
            }
            else if (copy == "B")
            {
                TC(g, "Copy B", x + 5, top, w - 10, 24, 11.2f, true);
                TC(g, "Send to\r\nInternal Revenue\r\nService Center", x + 5, top + 30, w - 10, 68, 10.7f, true);
                TC(g, "(For Use by Foreign\r\nPerson Subject\r\nto Withholding)", x + 8, top + 105, w - 16, 62, 9.3f, true);
                TC(g, "This information\r\nis being furnished\r\nto the Internal\r\nRevenue Service.", x + 8, top + 185, w - 16, 82, 9.0f, false);
            }
            else
            {
                TC(g, "Copy C", x + 5, top, w - 10, 24, 11.2f, true);
                TC(g, "For Withholding\r\nAgent", x + 5, top + 30, w - 10, 48, 10.7f, true);
                TC(g, "Keep for your records", x+7,top+86,w-14,24,9.2f,true);
                TC(g, "For Privacy Act\r\nand Paperwork\r\nReduction Act Notice,\r\nsee the Instructions\r\nfor Form 8288.", x+8,top+145,w-16,108,9.0f,false);
            }
        }

        // --------------------------------------------------------------
        // IRS FORM 8288-B -- PAGE 1, REV. 12-2025
        // --------------------------------------------------------------
        private static Bitmap Render8288BPage1(Matter m, FirmProfile firm)
        {
            // Renders page 1 of Form 8288-B. The transferor comes from the first foreign seller,
            // and the transferee and withholding agent from the buyer chosen by WithholdingAgent.
            // Checkbox choices for interest type, property use and certificate reason come from
            // substring tests on free text. Rows are stacked with the running yy cursor, so each
            // section's height sets where later lines start.
            var bmp = NewPage();
            using (var g = Graphics.FromImage(bmp))
            {
                SetupGraphics(g);
                var seller = ForeignSellers(m).Count > 0 ? ForeignSellers(m)[0] : new Party();
                var buyer = WithholdingAgent(m);
                int left = 64, right = 1210;
                T(g, "Form", left, 60, 52, 20, 8.5f, false);
                T(g, "8288-B", left + 40, 42, 165, 48, 25f, true);
                T(g, "(Rev. December 2025)", left, 93, 180, 19, 8.0f, false);
                T(g, "Department of the Treasury\r\nInternal Revenue Service", left, 116, 185, 42, 7.3f, false);
                Line(g, 240, 58, 240, 151, 1.1f);
                TC(g, "Application for Withholding Certificate for Dispositions\r\nby Foreign Persons of U.S. Real Property Interests", 248, 45, 650, 63, 17.5f, true);
                TC(g, "Go to www.irs.gov/Form8288B for the latest information.", 248, 112, 650, 24, 8.5f, true);
                Line(g, 900, 58, 900, 151, 1.1f);
                TC(g, "OMB No. 1545-1060", 910, 94, 290, 22, 8.3f, false);
                Line(g, left, 151, right, 151, 1.4f);

                // Each party block is 136 px tall, and the cursor advances 137, leaving a 1 px gap
                // before the next block.
                int yy = 154;
                Draw8288BPartyBlock(g, 1, "Name of transferor (attach additional sheets if more than one transferor)", seller, yy);
                yy += 137;
                Draw8288BPartyBlock(g, 2, "Name of transferee (attach additional sheets if more than one transferee)", buyer, yy);
                yy += 137;
                Line(g, 112, yy, right, yy, 0.8f);
                T(g, "3", 80, yy + 9, 25, 18, 8.4f, true); T(g, "Applicant is:", 112, yy + 9, 105, 18, 8.2f, false);
                // The applicant boxes compare CertificateApplicantType case-insensitively with
                // exactly "Transferor" or "Transferee"; any other value, or null, leaves both
                // unticked.
                T(g, "Transferor", 218, yy + 9, 85, 18, 8.2f, false); Check(g, string.Equals(m.CertificateApplicantType, "Transferor", StringComparison.OrdinalIgnoreCase), 302, yy + 7, 17);
                T(g, "Transferee", 345, yy + 9, 85, 18, 8.2f, false); Check(g, string.Equals(m.CertificateApplicantType, "Transferee", StringComparison.OrdinalIgnoreCase), 430, yy + 7, 17);
                yy += 38;
                Line(g, 112, yy, right, yy, 0.8f); Line(g, 920, yy, 920, yy + 82, 0.8f); Line(g, 112, yy + 41, right, yy + 41, 0.8f);
                T(g, "4a", 80, yy + 7, 28, 18, 8.4f, true); T(g, "Name of withholding agent (see instructions)", 112, yy + 7, 410, 18, 8.1f, false); T(g, buyer.Name, 112, yy + 24, 780, 17, 8.5f, true);
                T(g, "b", 930, yy + 7, 18, 18, 8.4f, true); T(g, "TIN", 955, yy + 7, 50, 18, 8.3f, true); T(g, buyer.Tin, 1010, yy + 24, 185, 17, 8.5f, true);
                T(g, "c", 80, yy + 48, 28, 18, 8.4f, true); T(g, "Name of estate, trust, or entity (if applicable)", 112, yy + 48, 410, 18, 8.1f, false);
                T(g, "d", 930, yy + 48, 18, 18, 8.4f, true); T(g, "TIN", 955, yy + 48, 50, 18, 8.3f, true);
                yy += 84;
                Line(g, 112, yy, right, yy, 0.8f); Line(g, 920, yy, 920, yy + 81, 0.8f); Line(g, 112, yy + 42, right, yy + 42, 0.8f);
                string mailing = string.IsNullOrWhiteSpace(m.CertificateMailingAddress) ? firm.FullAddress() : m.CertificateMailingAddress;
                string phone = string.IsNullOrWhiteSpace(m.CertificatePhone) ? firm.Phone : m.CertificatePhone;
                T(g, "5", 80, yy + 7, 25, 18, 8.4f, true); T(g, "Address where you want withholding certificate sent (street address, apt. or suite no., P.O. box, or rural route number)", 112, yy + 7, 790, 18, 7.8f, false); T(g, mailing, 112, yy + 24, 790, 17, 8.4f, true);
                T(g, "Phone number (optional)", 930, yy + 7, 260, 18, 8.0f, false); T(g, phone, 930, yy + 24, 260, 17, 8.4f, true);
                T(g, "City, state or province, and country (if not U.S.). Include ZIP or foreign postal code where appropriate.", 112, yy + 49, 780, 18, 7.8f, false);
                yy += 84;
                Line(g, 112, yy, right, yy, 0.8f);

                yy += 11;
                T(g, "6", 80, yy, 25, 20, 8.7f, true); T(g, "Description of U.S. real property transaction:", 112, yy, 520, 20, 10.1f, false);
                yy += 30;
                T(g, "a", 88, yy, 18, 20, 8.4f, true); T(g, "Date of transfer (month, day, year) (see inst.)", 112, yy, 410, 20, 8.2f, false); T(g, m.TransferDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 430, yy, 165, 20, 8.6f, true);
                // The contract price prints the matter's full amount realized, not a per-seller
                // share.
                T(g, "b", 700, yy, 18, 20, 8.4f, true); T(g, "Contract price", 728, yy, 125, 20, 8.2f, false); T(g, "$", 862, yy, 15, 20, 8.2f, false); DashLine(g, 880, yy + 16, 1110, yy + 16, 0.7f); TR(g, Amt(m.AmountRealized), 885, yy - 1, 220, 20, 8.6f, true);
                yy += 31;
                T(g, "c", 88, yy, 18, 20, 8.4f, true); T(g, "Type of interest transferred:", 112, yy, 225, 20, 8.2f, false);
                // Interest type checks: "real" without "holding" ticks Real property, "associated"
                // ticks the personal property box, and "holding" ticks the holding corporation
                // box. "Real property holding corporation" therefore ticks only the last, while
                // "real property and associated personal property" ticks the first two.
                bool realProp = (m.InterestType ?? "").ToLowerInvariant().IndexOf("real") >= 0 && (m.InterestType ?? "").ToLowerInvariant().IndexOf("holding") < 0;
                bool personal = (m.InterestType ?? "").ToLowerInvariant().IndexOf("associated") >= 0;
                bool holdingCo = (m.InterestType ?? "").ToLowerInvariant().IndexOf("holding") >= 0;
                Check(g, realProp, 350, yy - 1, 17); T(g, "Real property", 374, yy, 120, 20, 8.2f, false);
                Check(g, personal, 600, yy - 1, 17); T(g, "Associated personal property", 624, yy, 235, 20, 8.2f, false);
                yy += 25;
                Check(g, holdingCo, 350, yy - 1, 17); T(g, "Domestic U.S. real property holding corporation", 374, yy, 395, 20, 8.2f, false);
                yy += 28;
                T(g, "d", 88, yy, 18, 20, 8.4f, true); T(g, "Use of property at time of sale:", 112, yy, 240, 20, 8.2f, false);
                string use = (m.PropertyUse ?? "").ToLowerInvariant();
                // Property use: "rental" or "commercial" ticks Rental or commercial, "personal"
                // ticks Personal, and Other is ticked only when neither matched, so an empty use
                // ticks Other.
                bool rental = use.IndexOf("rental") >= 0 || use.IndexOf("commercial") >= 0; bool personalUse = use.IndexOf("personal") >= 0; bool otherUse = !rental && !personalUse;
                Check(g, rental, 365, yy - 1, 17); T(g, "Rental or commercial", 389, yy, 170, 20, 8.2f, false);
                Check(g, personalUse, 630, yy - 1, 17); T(g, "Personal", 654, yy, 80, 20, 8.2f, false); Check(g, otherUse, 790, yy - 1, 17); T(g, "Other (attach explanation)", 814, yy, 225, 20, 8.2f, false);
                yy += 30;
                // The adjusted basis is formatted like the other amounts and right-aligned over
                // the dashed line ending at x 520.
                T(g, "e", 88, yy, 18, 20, 8.4f, true); T(g, "Adjusted basis", 112, yy, 130, 20, 8.2f, false); T(g, "$", 250, yy, 15, 20, 8.2f, false); DashLine(g, 267, yy + 16, 520, yy + 16, 0.7f); TR(g, Amt(m.SellerAdjustedBasis), 275, yy - 1, 240, 20, 8.6f, true);
                yy += 29;
                T(g, "f", 88, yy, 18, 20, 8.4f, true); T(g, "Location and general description of property (for a real property interest), description (for associated personal property), or the", 112, yy, 1050, 20, 8.0f, false);
                T(g, "class or type and amount of the interest (for an interest in a U.S. real property holding corporation). See instructions.", 112, yy + 20, 1050, 20, 8.0f, false);
                T(g, m.PropertyAddress + (string.IsNullOrWhiteSpace(m.PropertyDescription) ? "" : " - " + m.PropertyDescription), 125, yy + 43, 1040, 28, 8.5f, true);
                DashLine(g, 112, yy + 77, 1208, yy + 77, 0.7f); DashLine(g, 112, yy + 99, 1208, yy + 99, 0.7f);
                yy += 111;
                T(g, "g", 88, yy, 18, 20, 8.4f, true); T(g, "For the 3 preceding tax years:", 112, yy, 290, 20, 8.2f, false);
                yy += 25;
                T(g, "(1)", 112, yy, 30, 20, 8.4f, true); T(g, "Were U.S. income tax returns filed relating to the U.S. real property interest?", 154, yy, 720, 20, 8.2f, false); DotLeader(g, 875, yy + 11, 1000);
                // The Yes and No boxes are driven by one boolean, so exactly one is ticked; the
                // details text prints on the dashed line below whatever the answer.
                Check(g, m.PriorTaxReturnsFiled, 1010, yy - 1, 17); T(g, "Yes", 1035, yy, 42, 20, 8.2f, true); Check(g, !m.PriorTaxReturnsFiled, 1090, yy - 1, 17); T(g, "No", 1115, yy, 40, 20, 8.2f, true);
                yy += 25;
                T(g, "If \"Yes,\" when and where were those returns filed?", 154, yy, 450, 20, 8.2f, false); DashLine(g, 610, yy + 16, 1208, yy + 16, 0.7f); T(g, m.PriorTaxReturnsDetails, 615, yy - 1, 585, 20, 8.2f, true);
                yy += 34;
                T(g, "(2)", 112, yy, 30, 20, 8.4f, true); T(g, "Were U.S. income taxes paid relating to the U.S. real property interest?", 154, yy, 700, 20, 8.2f, false); DotLeader(g, 855, yy + 11, 1000);
                Check(g, m.PriorTaxesPaid, 1010, yy - 1, 17); T(g, "Yes", 1035, yy, 42, 20, 8.2f, true); Check(g, !m.PriorTaxesPaid, 1090, yy - 1, 17); T(g, "No", 1115, yy, 40, 20, 8.2f, true);
                yy += 25;
                T(g, "If \"Yes,\" enter the amount of tax paid for each year", 154, yy, 430, 20, 8.2f, false); DashLine(g, 590, yy + 16, 1208, yy + 16, 0.7f); T(g, m.PriorTaxesPaidDetails, 595, yy - 1, 600, 20, 8.2f, true);
                yy += 42;
                T(g, "7", 80, yy, 25, 20, 8.7f, true); T(g, "Check the box to indicate the reason a withholding certificate should be issued. See the instructions for information that must", 112, yy, 1080, 20, 8.2f, false);
                T(g, "be attached to Form 8288-B.", 112, yy + 20, 1080, 20, 8.2f, false);
                yy += 46;
                // Reason boxes use substring matches on the lower-cased CertificateReason:
                // "exempt" or "nonrecogn" for 7a, "maximum" or "liability" for 7b, and "install"
                // for 7c. The tests are independent, so text naming several reasons ticks several
                // boxes, and text matching none ticks none.
                string reason = (m.CertificateReason ?? "").ToLowerInvariant();
                bool exempt = reason.IndexOf("exempt") >= 0 || reason.IndexOf("nonrecogn") >= 0;
                bool maxLiability = reason.IndexOf("maximum") >= 0 || reason.IndexOf("liability") >= 0;
                bool installment = reason.IndexOf("install") >= 0;
                T(g, "a", 88, yy, 18, 20, 8.4f, true); Check(g, exempt, 118, yy - 1, 17); T(g, "The transferor is exempt from U.S. tax or nonrecognition treatment applies.", 143, yy, 800, 20, 8.2f, false);
                yy += 25;
                T(g, "b", 88, yy, 18, 20, 8.4f, true); Check(g, maxLiability, 118, yy - 1, 17); T(g, "The transferor's maximum tax liability is less than the tax required to be withheld.", 143, yy, 820, 20, 8.2f, false);
                yy += 25;
                T(g, "c", 88, yy, 18, 20, 8.4f, true); Check(g, installment, 118, yy - 1, 17); T(g, "The special installment sales rules described in section 7 of Rev. Proc. 2000-35 allow reduced withholding.", 143, yy, 930, 20, 8.2f, false);
                yy += 30;
                T(g, "8", 80, yy, 25, 20, 8.7f, true); T(g, "Does the transferor have any unsatisfied withholding liability under section 1445?", 112, yy, 760, 20, 8.2f, false); DotLeader(g, 875, yy + 11, 1000);
                Check(g, m.HasUnsatisfiedWithholdingLiability, 1010, yy - 1, 17); T(g, "Yes", 1035, yy, 42, 20, 8.2f, true); Check(g, !m.HasUnsatisfiedWithholdingLiability, 1090, yy - 1, 17); T(g, "No", 1115, yy, 40, 20, 8.2f, true);
                yy += 23; T(g, "See the instructions for information required to be attached.", 112, yy, 650, 20, 8.0f, false);
                yy += 29;
                T(g, "9", 80, yy, 25, 20, 8.7f, true); T(g, "Is this application for a withholding certificate made under section 1445(e)?", 112, yy, 720, 20, 8.2f, false); DotLeader(g, 838, yy + 11, 1000);
                // Question 9 is always answered No, and the 9a and 9b boxes below are drawn
                // unticked.
                Check(g, false, 1010, yy - 1, 17); T(g, "Yes", 1035, yy, 42, 20, 8.2f, true); Check(g, true, 1090, yy - 1, 17); T(g, "No", 1115, yy, 40, 20, 8.2f, true);
                yy += 24; T(g, "If \"Yes,\" check the applicable box in a and the applicable box in b below.", 112, yy, 650, 20, 8.0f, false);
                yy += 24;
                T(g, "a", 88, yy, 18, 20, 8.4f, true); T(g, "Type of transaction:", 112, yy, 160, 20, 8.2f, false);
                // The five transaction types are laid out 155 px apart from x 280, so the last box
                // sits at x 900.
                string[] types = {"1445(e)(1)", "1445(e)(2)", "1445(e)(3)", "1445(e)(5)", "1445(e)(6)"};
                int tx = 280; for (int i = 0; i < types.Length; i++) { Check(g, false, tx, yy - 1, 17); T(g, types[i], tx + 23, yy, 95, 20, 8.0f, false); tx += 155; }
                yy += 25;
                T(g, "b", 88, yy, 18, 20, 8.4f, true); T(g, "Applicant is:", 112, yy, 105, 20, 8.2f, false); Check(g, false, 220, yy - 1, 17); T(g, "Taxpayer", 244, yy, 80, 20, 8.0f, false);
                Check(g, false, 355, yy - 1, 17); T(g, "Other person required to withhold. Specify your title (for example, trustee)", 379, yy, 590, 20, 8.0f, false); Line(g, 980, yy + 17, 1208, yy + 17, 0.8f);
                yy += 39;
                Line(g, left, yy, right, yy, 0.9f);
                yy += 8; T(g, "Under penalties of perjury, I declare that I have examined this application and accompanying attachments and, to the best of my knowledge and belief, they are true,", left, yy, 1146, 17, 7.5f, false);
                T(g, "correct, and complete.", left, yy + 17, 1146, 17, 7.5f, false);
                // The signature rules sit 72 px below the start of the declaration, and the footer
                // rule 35 px below them.
                int sigY = yy + 72;
                Line(g, left, sigY, 520, sigY, 0.8f); Line(g, 535, sigY, 1005, sigY, 0.8f); Line(g, 1020, sigY, right, sigY, 0.8f);
                TC(g, "Signature", left, sigY + 5, 456, 18, 7.4f, false); TC(g, "Title (if applicable)", 535, sigY + 5, 470, 18, 7.4f, false); TC(g, "Date", 1020, sigY + 5, 190, 18, 7.4f, false);
                int footerY = sigY + 35;
                Line(g, left, footerY, right, footerY, 1.0f);
                T(g, "For Privacy Act and Paperwork Reduction Act Notice, see the instructions.", left, footerY + 6, 600, 18, 7.5f, true);
                TC(g, "Cat. No. 10128Z", 620, footerY + 6, 170, 18, 7.4f, false);
                TR(g, "Form 8288-B (Rev. 12-2025) Created 9/3/25", 790, footerY + 6, 420, 18, 7.4f, false);
            }
            return bmp;
        }
        /// <summary>
        /// Draws one 136 px party block at y, with row rules at +47 and +91 and a TIN column to the
        /// right of x 920. Block 1 gets the long TIN caption and other numbers get the short "TIN".
        /// Values print directly from the Party, with its combined CityStateZip on the third row.
        /// </summary>
        private static void Draw8288BPartyBlock(Graphics g, int number, string label, Party p, int y)
        {
            int right = 1210;
            Line(g, 112, y, right, y, 0.8f); Line(g, 920, y, 920, y + 136, 0.8f); Line(g, 112, y + 47, right, y + 47, 0.8f); Line(g, 112, y + 91, right, y + 91, 0.8f);
            T(g, number.ToString(), 80, y + 8, 25, 18, 8.4f, true); T(g, label, 112, y + 8, 790, 18, 8.0f, false); T(g, p.Name, 112, y + 26, 790, 18, 8.6f, true);
            T(g, number == 1 ? "Taxpayer identification number (TIN)" : "TIN", 930, y + 8, 260, 18, 8.1f, true); T(g, p.Tin, 930, y + 26, 260, 18, 8.6f, true);
            T(g, "Street address, apt. or suite no., or rural route. Do not use a P.O. box.", 112, y + 53, 790, 18, 7.8f, false); T(g, p.Address, 112, y + 72, 790, 17, 8.4f, true);
            T(g, "City, state or province, and country (if not U.S.). Include ZIP or foreign postal code where appropriate.", 112, y + 97, 1000, 18, 7.8f, false); T(g, p.CityStateZip, 112, y + 116, 1000, 17, 8.4f, true);
        }
        /// <summary>
        /// Renders the continuation sheet, listing all sellers and then all buyers, each as an 80
        /// px box with number, name, TIN and full address. Every entry advances the cursor 92 px
        /// from a start at y 207, and the buyers heading follows 20 px after the last seller.
        /// </summary>
        private static Bitmap Render8288BSupplement(Matter m)
        {
            var bmp = NewPage();
            using (var g = Graphics.FromImage(bmp))
            {
                SetupGraphics(g);
                T(g, "Form 8288-B - Additional Transferors / Transferees", 75, 65, 1100, 45, 17f, true);
                T(g, "Attach this software-generated continuation sheet when more than one transferor or transferee must be listed.", 75, 110, 1100, 35, 9.5f, false);
                int yy = 165;
                T(g, "TRANSFERORS", 75, yy, 400, 30, 12f, true); yy += 42;
                for (int i = 0; i < m.Sellers.Count; i++)
                {
                    // Numbering is one-based within each list, so the first seller and the first
                    // buyer are both listed as 1.
                    var p = m.Sellers[i]; Box(g, 75, yy, 1125, 80, 0.8f); T(g, (i + 1) + ". " + p.Name, 90, yy + 8, 520, 22, 10f, true); T(g, "TIN: " + p.Tin, 650, yy + 8, 300, 22, 9.3f, false); T(g, p.FullAddress(), 90, yy + 36, 1080, 34, 9.3f, false); yy += 92;
                }
                yy += 20; T(g, "TRANSFEREES", 75, yy, 400, 30, 12f, true); yy += 42;
                for (int i = 0; i < m.Buyers.Count; i++)
                {
                    var p = m.Buyers[i]; Box(g, 75, yy, 1125, 80, 0.8f); T(g, (i + 1) + ". " + p.Name, 90, yy + 8, 520, 22, 10f, true); T(g, "TIN: " + p.Tin, 650, yy + 8, 300, 22, 9.3f, false); T(g, p.FullAddress(), 90, yy + 36, 1080, 34, 9.3f, false); yy += 92;
                }
                // The caption is drawn at a fixed y of 1510 near the page bottom, regardless of
                // how far the lists reach.
                T(g, "Continuation sheet for Form 8288-B (Rev. December 2025).", 75, 1510, 1125, 30, 8f, false);
            }
            return bmp;
        }

        /// <summary>
        /// Renders the readable summary page: matter identity, property, amounts, rate, deadline
        /// and calculation reason from FirptaCalculator, followed by a fixed checklist.
        /// GenerateSummary saves this page.
        /// </summary>
        private static Bitmap RenderSummary(Matter m)
        {
            var bmp = NewPage();
            using (var g = Graphics.FromImage(bmp))
            {
                SetupGraphics(g); CalculationResult c = FirptaCalculator.Calculate(m);
                T(g, "FIRPTA Filing Package Summary", 75, 70, 1000, 50, 22f, true);
                // The matter number is appended after " - " only when it is non-empty, as in "Main
                // Street sale - 17".
                T(g, "Matter", 75, 150, 250, 25, 9f, false); T(g, m.MatterName + (m.MatterNumber.Length > 0 ? " - " + m.MatterNumber : ""), 330, 150, 800, 30, 11f, true);
                T(g, "Property", 75, 205, 250, 25, 9f, false); T(g, m.PropertyAddress, 330, 205, 800, 45, 11f, true);
                // Unlike the forms, the summary formats dates and currency with the current
                // culture, and the date uses the long date pattern.
                T(g, "Transfer date", 75, 270, 250, 25, 9f, false); T(g, m.TransferDate.ToLongDateString(), 330, 270, 800, 30, 11f, true);
                T(g, "Amount realized", 75, 325, 250, 25, 9f, false); T(g, m.AmountRealized.ToString("C2"), 330, 325, 800, 30, 11f, true);
                T(g, "Amount subject to withholding", 75, 380, 250, 25, 9f, false); T(g, c.AmountSubjectToWithholding.ToString("C2"), 330, 380, 800, 30, 11f, true);
                // P0 shows the rate as a whole percent, so 0.15 becomes 15 with the culture's
                // percent symbol and placement.
                T(g, "Rate", 75, 435, 250, 25, 9f, false); T(g, c.Rate.ToString("P0"), 330, 435, 800, 30, 11f, true);
                T(g, "Calculated withholding", 75, 490, 250, 25, 9f, false); T(g, c.Withholding.ToString("C2"), 330, 490, 800, 30, 11f, true);
                // The deadline and reason texts come ready-made from the calculator; their taller
                // boxes leave room for wrapped lines.
                T(g, "Filing deadline", 75, 545, 250, 25, 9f, false); T(g, c.FilingDeadlineText, 330, 545, 800, 50, 11f, true);
                T(g, "Calculation basis", 75, 615, 250, 25, 9f, false); T(g, c.Reason, 330, 615, 800, 70, 10f, false);
                T(g, "Package checklist", 75, 735, 400, 35, 14f, true);
                // The checklist is fixed text and does not change with the matter's data.
                T(g, "1. Form 8288\r\n2. Form 8288-A - Copies A and B for each foreign seller; retain Copy C\r\n3. Form 8288-B if a withholding certificate is being requested\r\n4. Attach any IRS withholding certificate if reduced withholding was approved\r\n5. Review current IRS instructions and mailing/payment procedures before filing", 100, 790, 1000, 250, 11f, false);
                T(g, "This summary is a software workpaper and is not an IRS form.", 75, 1510, 1125, 30, 8f, false);
            }
            return bmp;
        }

        /// <summary>
        /// Renders a page with a large title and a message paragraph of up to 120 px, using the
        /// same NewPage and text helpers; the caller disposes the returned bitmap.
        /// </summary>
        private static Bitmap RenderMessagePage(string title, string message)
        {
            var bmp = NewPage();
            using (var g = Graphics.FromImage(bmp))
            {
                SetupGraphics(g); T(g, title, 75, 75, 900, 50, 22f, true); T(g, message, 75, 160, 1050, 120, 12f, false);
            }
            return bmp;
        }
    }
}
