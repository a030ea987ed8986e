/*
 * Builds filled IRS FIRPTA forms 8288, 8288-A and 8288-B as PDFs. It draws text and check marks at
 * fixed point coordinates onto overlay canvases and merges them with embedded form templates. Each
 * Generate method loads a template and collects page specs, each pairing a template page index
 * with overlay content from a Build method, then writes the merged bytes to the given path. Page
 * specs with index -1 carry self-contained content that draws its own headings. The Build methods
 * share helpers that pick the withholding agent and the foreign sellers, and they take amounts
 * from FirptaCalculator. All state is local to each call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Lanreria.Firpta
{
    internal static class OfficialIrsPdfForms
    {
        public const string MappingVersion = "OFFICIAL_IRS_VECTOR_OVERLAY_V1102_AMENDED_8288";

        /// <summary>
        /// Overlays matter data on template page 0 and preparer data from the firm profile on page
        /// 1, then writes the merged PDF to the path.
        /// </summary>
        public static void Generate8288(Matter m, FirmProfile firm, string path)
        {
            byte[] template = OfficialPdfOverlay.LoadEmbeddedTemplate("IRS_F8288");
            var pages = new List<OfficialPdfOverlay.PageSpec>();
            pages.Add(new OfficialPdfOverlay.PageSpec(0, Build8288Page1(m)));
            pages.Add(new OfficialPdfOverlay.PageSpec(1, Build8288Page2(firm)));
            File.WriteAllBytes(path, OfficialPdfOverlay.Build(template, pages));
        }

        /// <summary>
        /// Emits one group of pages per foreign seller, in seller order. The same overlay is
        /// stamped on template pages 0, 1 and 3, and page 2 gets none. With no foreign sellers, a
        /// single notice page with index -1 is written so the output file is still produced.
        /// </summary>
        public static void Generate8288A(Matter m, string path)
        {
            byte[] template = OfficialPdfOverlay.LoadEmbeddedTemplate("IRS_F8288A");
            List<Party> sellers = ForeignSellers(m);
            var pages = new List<OfficialPdfOverlay.PageSpec>();
            if (sellers.Count == 0)
            {
                var c = new PdfOverlayCanvas();
                c.Text(72, 720, 14, "Form 8288-A", true);
                c.Text(72, 690, 10, "No foreign sellers are currently entered in this matter.", false);
                pages.Add(new OfficialPdfOverlay.PageSpec(-1, c.Finish()));
            }
            else
            {
                for (int i = 0; i < sellers.Count; i++)
                {
                    string content = Build8288A(m, sellers[i]);
                    pages.Add(new OfficialPdfOverlay.PageSpec(0, content));
                    pages.Add(new OfficialPdfOverlay.PageSpec(1, content));
                    pages.Add(new OfficialPdfOverlay.PageSpec(3, content));
                }
            }
            File.WriteAllBytes(path, OfficialPdfOverlay.Build(template, pages));
        }

        /// <summary>
        /// The form page holds only one transferor and one transferee. A continuation page is added
        /// when either the buyer list or the full seller list has more than one entry.
        /// </summary>
        public static void Generate8288B(Matter m, FirmProfile firm, string path)
        {
            byte[] template = OfficialPdfOverlay.LoadEmbeddedTemplate("IRS_F8288B");
            var pages = new List<OfficialPdfOverlay.PageSpec>();
            pages.Add(new OfficialPdfOverlay.PageSpec(0, Build8288B(m, firm)));
            if (m.Buyers.Count > 1 || m.Sellers.Count > 1)
                pages.Add(new OfficialPdfOverlay.PageSpec(-1, Build8288BSupplement(m)));
            File.WriteAllBytes(path, OfficialPdfOverlay.Build(template, pages));
        }

        private static string Build8288Page1(Matter m)
        {
            var c = new PdfOverlayCanvas();
            Party ag = WithholdingAgent(m);
            var calc = FirptaCalculator.Calculate(m);
            // ParseCityStateZip always sets the country to "United States", so the country box
            // never reflects the agent's data.
            string city, state, postal, country; ParseCityStateZip(ag.CityStateZip, out city, out state, out postal, out country);
            // Required: check Amended when this is a replacement form. Otherwise leave the IRS box unchecked.
            if (m.Form8288Amended) c.CheckBoxPt(560.70, 86.0, 569.30, 94.1);
            c.TextBoxPt(64.6, 168, 403.0, 180, 8.0, 6.5, ag.Name, false);
            c.TextBoxPt(421.5, 168, 576.00, 180, 8.0, 6.5, ag.Tin, false);
            c.TextBoxPt(64.6, 192, 403.0, 204, 8.0, 6.5, ag.Address, false);
            c.TextBoxPt(64.6, 216, 165.5, 228, 8.0, 6.4, city, false);
            c.TextBoxPt(181.5, 216, 252.0, 228, 8.0, 6.4, state, false);
            c.TextBoxPt(271.3, 216, 345.5, 228, 7.2, 5.8, country, false);
            c.TextBoxPt(363.40, 216, 460.70, 228, 8.0, 6.4, postal, false);
            // A null address becomes empty and a blank description adds nothing. For example, "12
            // Oak St" plus "Lot 4" gives "12 Oak St - Lot 4". The result wraps to at most 5 lines
            // of 92 characters, starting at top 252 with a 12-point step.
            string propertyForF8288 = (m.PropertyAddress ?? "") + (String.IsNullOrWhiteSpace(m.PropertyDescription) ? "" : " - " + m.PropertyDescription);
            AddWrappedFitPt(c, propertyForF8288, 64.6, 252, 576.00, 326.0, 8.0, 6.4, 92, 12.0, 5, false);
            c.TextBoxPt(64.6, 352, 223.00, 371.0, 8.0, 6.5, m.TransferDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), false);
            // The certificate date is printed only when a certificate was issued; otherwise that
            // box stays empty.
            if (m.IrsWithholdingCertificateIssued)
                c.TextBoxPt(223.00, 352, 381.5, 371.0, 8.0, 6.5, m.WithholdingCertificateDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), false);
            // This counts foreign sellers only, matching the list used for the 8288-A copies.
            c.TextBoxPt(381.6, 352, 576.00, 371.0, 8.0, 6.5, ForeignSellers(m).Count.ToString(CultureInfo.InvariantCulture), false);
            c.TextBoxRightPt(389.0, 394.0, 467.00, 410.0, 8.0, 6.6, Amt(calc.AmountSubjectToWithholding), false);
            // Exact decimal comparisons decide the row. At 0.10 the row at top 431 is used, at
            // 0.15 the row at 443. Any other rate without a certificate fills neither row.
            if (calc.Rate == 0.10m && !m.IrsWithholdingCertificateIssued) c.TextBoxRightPt(389.0, 431.0, 467.00, 446.0, 8.0, 6.6, Amt(calc.Withholding), false);
            if (calc.Rate == 0.15m && !m.IrsWithholdingCertificateIssued) c.TextBoxRightPt(389.0, 443.0, 467.00, 458.0, 8.0, 6.6, Amt(calc.Withholding), false);
            if (m.IrsWithholdingCertificateIssued) { c.CheckBoxPt(344.8, 458.0, 352.8, 466.0); c.TextBoxRightPt(389.0, 455.0, 467.00, 470.0, 8.0, 6.6, Amt(calc.Withholding), false); }
            c.TextBoxRightPt(498.0, 472.0, 576.00, 486.0, 8.0, 6.6, Amt(calc.Withholding), false);
            return c.Finish();
        }

        /// <summary>
        /// The firm address is flattened to a single line because each box holds one line of text.
        /// </summary>
        private static string Build8288Page2(FirmProfile firm)
        {
            var c = new PdfOverlayCanvas();
            c.TextBoxPt(90.50, 395, 230.00, 407.5, 7.5, 6.2, firm.PreparerName, false);
            c.TextBoxPt(517.0, 395, 575.5, 407.5, 7.4, 6.0, firm.Ptin, false);
            c.TextBoxPt(139.0, 409, 395.5, 420.0, 7.1, 5.8, firm.FirmName, false);
            c.TextBoxPt(470.0, 409, 575.5, 420.0, 7.1, 5.8, firm.FirmEin, false);
            c.TextBoxPt(139.0, 421, 431.5, 432.0, 6.9, 5.5, firm.FullAddress().Replace("\r", " ").Replace("\n", " "), false);
            c.TextBoxPt(470.0, 421, 575.5, 432.0, 7.0, 5.7, firm.Phone, false);
            return c.Finish();
        }

        /// <summary>
        /// The amount realized is apportioned by ownership across all sellers. The withholding is
        /// apportioned by withholding credit percent across foreign sellers only, so the two shares
        /// can use different denominators.
        /// </summary>
        private static string Build8288A(Matter m, Party seller)
        {
            var c = new PdfOverlayCanvas();
            Party ag = WithholdingAgent(m);
            var calc = FirptaCalculator.Calculate(m);
            decimal sellerAmount = SellerShare(m, seller, m.AmountRealized);
            decimal sellerTax = SellerWithholdingShare(m, seller, calc.Withholding);
            c.TextBoxPt(40.0, 52, 276.0, 63.0, 7.6, 6.1, ag.Name, false);
            c.TextBoxPt(40.0, 66, 276.0, 79.0, 7.2, 5.8, ag.FullAddress().Replace("\r", " ").Replace("\n", " "), false);
            // The month, day and year go into three separate centered boxes.
            c.TextBoxCenterPt(293.0, 53.0, 309.5, 66.5, 7.5, 6.2, m.TransferDate.ToString("MM"), false);
            c.TextBoxCenterPt(314.50, 53.0, 326.5, 66.5, 7.5, 6.2, m.TransferDate.ToString("dd"), false);
            c.TextBoxCenterPt(331.0, 53.0, 359.5, 66.5, 7.5, 6.2, m.TransferDate.ToString("yyyy"), false);
            c.TextBoxPt(40.00, 112, 156.0, 125.0, 7.5, 6.0, ag.Tin, false);
            c.TextBoxPt(162.00, 112, 278.0, 125.0, 7.5, 6.0, seller.Tin, false);
            c.TextBoxRightPt(286.0, 112, 379.0, 125.0, 7.5, 6.0, Amt(sellerAmount), false);
            c.TextBoxRightPt(387.0, 112, 480.0, 125.0, 7.5, 6.0, Amt(sellerTax), false);
            c.TextBoxPt(40.00, 138, 277.0, 149.0, 7.5, 6.0, seller.Name, false);
            c.TextBoxPt(40.00, 162, 277.0, 173.0, 7.5, 6.0, seller.Address, false);
            c.TextBoxPt(40.00, 187, 277.0, 200.0, 7.5, 6.0, seller.CityStateZip, false);
            c.TextBoxPt(40.00, 217, 277.0, 239.0, 7.1, 5.5, seller.MailingAddress, false);
            // This box is checked unconditionally on every 8288-A.
            c.CheckBoxPt(336.20, 146.5, 344.20, 154.5);
            DrawEntityCheckPt(c, seller);
            c.TextBoxCenterPt(286.0, 189.0, 379.0, 202.0, 7.5, 6.0, seller.CountryCode, false);
            string propertyForF8288A = (m.PropertyAddress ?? "") + (String.IsNullOrWhiteSpace(m.PropertyDescription) ? "" : " - " + m.PropertyDescription);
            // The property text gets at most 2 lines of 42 characters in a 23-point-high area.
            AddWrappedFitPt(c, propertyForF8288A, 286.0, 216.0, 479.0, 239.0, 7.0, 5.6, 42, 10.5, 2, false);
            return c.Finish();
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, and the first match wins in the order
        /// individual, corpor, partner. Anything else, including a null or empty type, checks the
        /// fourth box. For example, "Corporation" checks the second box.
        /// </summary>
        private static void DrawEntityCheckPt(PdfOverlayCanvas c, Party seller)
        {
            string t = (seller.EntityType ?? "").ToLowerInvariant();
            if (t.IndexOf("individual") >= 0) c.CheckBoxPt(444.80, 146.5, 452.80, 154.5);
            else if (t.IndexOf("corpor") >= 0) c.CheckBoxPt(444.80, 158.5, 452.80, 166.5);
            else if (t.IndexOf("partner") >= 0) c.CheckBoxPt(444.80, 170.5, 452.80, 178.5);
            else c.CheckBoxPt(444.80, 182.5, 452.80, 190.5);
        }

        /// <summary>
        /// Only the first foreign seller is printed as transferor. With none, an empty Party is
        /// used and its fields print as whatever a new Party holds. The withholding agent fills
        /// both the transferee section and the refund section.
        /// </summary>
        private static string Build8288B(Matter m, FirmProfile firm)
        {
            var c = new PdfOverlayCanvas();
            Party transferor = ForeignSellers(m).Count > 0 ? ForeignSellers(m)[0] : new Party();
            Party transferee = WithholdingAgent(m);
            // Part 1 transferor
            c.TextBoxPt(70.00, 95, 438.00, 107.0, 7.8, 6.2, transferor.Name, false);
            c.TextBoxPt(445.00, 95, 575.00, 107.0, 7.8, 6.2, transferor.Tin, false);
            c.TextBoxPt(70.00, 119, 575.00, 131.0, 7.8, 6.2, transferor.Address, false);
            c.TextBoxPt(70.00, 143, 575.00, 155.0, 7.8, 6.2, transferor.CityStateZip, false);
            // Part 2 transferee / withholding agent
            c.TextBoxPt(70.00, 167, 438.00, 179.0, 7.8, 6.2, transferee.Name, false);
            c.TextBoxPt(445.00, 167, 575.00, 179.0, 7.8, 6.2, transferee.Tin, false);
            c.TextBoxPt(70.00, 191, 575.00, 203.0, 7.8, 6.2, transferee.Address, false);
            c.TextBoxPt(70.00, 215, 575.00, 227.0, 7.8, 6.2, transferee.CityStateZip, false);
            // The applicant type must equal "Transferor" or "Transferee", ignoring case; any other
            // value leaves both boxes unchecked.
            if (string.Equals(m.CertificateApplicantType, "Transferor", StringComparison.OrdinalIgnoreCase)) c.CheckBoxPt(144.137, 230.498, 152.137, 238.498);
            else if (string.Equals(m.CertificateApplicantType, "Transferee", StringComparison.OrdinalIgnoreCase)) c.CheckBoxPt(202.727, 230.498, 210.727, 238.498);
            // Part 3 party to receive refund.
            c.TextBoxPt(70.00, 251, 438.00, 263.0, 7.8, 6.2, transferee.Name, false);
            c.TextBoxPt(445.00, 251, 575.00, 263.0, 7.8, 6.2, transferee.Tin, false);
            string line1, line2;
            // The matter's certificate mailing address is used when present; otherwise the address
            // falls back to the firm's.
            SplitCertificateMailingAddress(m, firm, out line1, out line2);
            string phone = String.IsNullOrWhiteSpace(m.CertificatePhone) ? firm.Phone : m.CertificatePhone;
            c.TextBoxPt(70.00, 299, 438.00, 311.0, 7.5, 6.0, line1, false);
            c.TextBoxPt(70.00, 323, 575.00, 335.0, 7.5, 6.0, line2, false);
            c.TextBoxPt(445.00, 299, 575.00, 311.0, 7.5, 6.0, phone, false);
            // Part 4: transaction details
            c.TextBoxCenterPt(245.00, 348, 330.00, 360.0, 7.6, 6.2, m.TransferDate.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), false);
            c.TextBoxRightPt(425.00, 348, 510.00, 360.0, 7.6, 6.2, Amt(m.AmountRealized), false);
            // Order matters here. "Real property holding corporation" contains both "real" and
            // "holding", so it skips the first box, fails "associated", and checks the third box.
            // A value matching none of the three leaves all of them unchecked.
            string interest = (m.InterestType ?? "").ToLowerInvariant();
            if (interest.IndexOf("real") >= 0 && interest.IndexOf("holding") < 0) c.CheckBoxPt(194.4, 362.499, 202.4, 370.499);
            else if (interest.IndexOf("associated") >= 0) c.CheckBoxPt(309.6, 362.499, 317.6, 370.499);
            else if (interest.IndexOf("holding") >= 0) c.CheckBoxPt(194.4, 374.498, 202.4, 382.498);
            // Unlike the interest boxes, the final else guarantees that exactly one use box is
            // checked, with unmatched or empty values going to the third box.
            string use = (m.PropertyUse ?? "").ToLowerInvariant();
            if (use.IndexOf("rental") >= 0 || use.IndexOf("commercial") >= 0) c.CheckBoxPt(194.4, 386.5, 202.4, 394.5);
            else if (use.IndexOf("personal") >= 0 || use.IndexOf("residence") >= 0) c.CheckBoxPt(309.6, 386.5, 317.6, 394.5);
            else c.CheckBoxPt(374.4, 386.5, 382.4, 394.5);
            c.TextBoxRightPt(136.6, 396.0, 295.5, 408.0, 7.5, 6.0, Amt(m.SellerAdjustedBasis), false);
            string fullProperty = (m.PropertyAddress ?? "") + (String.IsNullOrWhiteSpace(m.PropertyDescription) ? "" : " - " + m.PropertyDescription);
            AddWrappedFitPt(c, fullProperty, 86.2, 432.0, 575.0, 456.0, 7.2, 5.6, 95, 11.0, 2, false);
            // Each yes/no pair always gets exactly one mark, with the false case in the 547.2
            // column.
            if (m.PriorTaxReturnsFiled) c.CheckBoxPt(504.0, 469.999, 512.0, 477.999); else c.CheckBoxPt(547.2, 469.999, 555.2, 477.999);
            c.TextBoxPt(295.00, 480, 575.00, 492.0, 7.0, 5.5, m.PriorTaxReturnsDetails, false);
            if (m.PriorTaxesPaid) c.CheckBoxPt(504.0, 505.999, 512.0, 513.999); else c.CheckBoxPt(547.2, 505.999, 555.2, 513.999);
            c.TextBoxPt(295.00, 516, 575.00, 528.0, 7.0, 5.5, m.PriorTaxesPaidDetails, false);
            // Part 5/6/7: certificate request.
            string reason = (m.CertificateReason ?? "").ToLowerInvariant();
            // Terms are tested in order, so a reason mentioning both "exempt" and "install" checks
            // only the first box. A reason matching no term leaves all three unchecked.
            if (reason.IndexOf("exempt") >= 0 || reason.IndexOf("nonrecogn") >= 0) c.CheckBoxPt(66.2, 566.5, 74.2, 574.5);
            else if (reason.IndexOf("maximum") >= 0 || reason.IndexOf("liability") >= 0) c.CheckBoxPt(66.2, 578.499, 74.2, 586.499);
            else if (reason.IndexOf("install") >= 0) c.CheckBoxPt(66.2, 590.498, 74.2, 598.498);
            // Default to no statement.
            if (m.HasUnsatisfiedWithholdingLiability) { c.CheckBoxPt(504.0, 602.000, 512.0, 610.000); } else { c.CheckBoxPt(547.2, 602.000, 555.2, 610.000); }
            // This box in the 547.2 column, the column used for false answers above, is checked
            // unconditionally.
            c.CheckBoxPt(547.2, 625.998, 555.2, 633.998);
            return c.Finish();
        }
        /// <summary>
        /// Lists every seller and buyer, foreign or not. Each entry uses 46 points. Starting at y
        /// 666, transferors stop once y drops below 390, which allows at most 7 (the seventh drawn
        /// at 390). Transferees then start at 312 and stop below 90, which allows at most 5 (the
        /// last drawn at 128). Any further parties are not printed.
        /// </summary>
        private static string Build8288BSupplement(Matter m)
        {
            // Generic continuation sheet; do not claim this is an official IRS continuation form.
            var c = new PdfOverlayCanvas();
            c.Text(42, 748, 15, "Form 8288-B - Additional Transferors / Transferees", true);
            c.Text(42, 726, 9, "Software-generated continuation sheet for additional parties listed in the FIRPTA matter.", false);
            double y = 690;
            c.Text(42, y, 11, "TRANSFERORS", true); y -= 24;
            for (int i = 0; i < m.Sellers.Count; i++)
            {
                Party p = m.Sellers[i];
                c.Text(50, y, 9, (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + p.Name, true);
                c.Text(365, y, 9, "TIN: " + p.Tin, false); y -= 16;
                c.Text(62, y, 8.5, p.FullAddress(), false); y -= 30;
                if (y < 390) break;
            }
            y -= 8; c.Text(42, y, 11, "TRANSFEREES", true); y -= 24;
            for (int i = 0; i < m.Buyers.Count; i++)
            {
                Party p = m.Buyers[i];
                c.Text(50, y, 9, (i + 1).ToString(CultureInfo.InvariantCulture) + ". " + p.Name, true);
                c.Text(365, y, 9, "TIN: " + p.Tin, false); y -= 16;
                c.Text(62, y, 8.5, p.FullAddress(), false); y -= 30;
                if (y < 90) break;
            }
            c.Text(42, 45, 7.5, "Attach as a continuation statement if required. Review the current Form 8288-B instructions before filing.", false);
            return c.Finish();
        }
        /// <summary>
        /// Blank text draws nothing. Line i starts at topPt + i × lineStepPt, and its bottom is
        /// capped at bottomPt. For example, on form 8288, five lines at a 12-point step from 252
        /// end at 312, inside the 326 limit.
        /// </summary>
        private static void AddWrappedFitPt(PdfOverlayCanvas c, string text, double leftPt, double topPt, double rightPt, double bottomPt, double size, double minSize, int maxChars, double lineStepPt, int maxLines, bool bold)
        {
            if (String.IsNullOrWhiteSpace(text)) return;
            List<string> lines = Wrap(text.Replace("\r", " ").Replace("\n", " "), maxChars, maxLines);
            for (int i = 0; i < lines.Count; i++)
            {
                double lineTop = topPt + i * lineStepPt;
                double lineBottom = Math.Min(bottomPt, lineTop + lineStepPt);
                c.TextBoxPt(leftPt, lineTop, rightPt, lineBottom, size, minSize, lines[i], bold);
            }
        }

        /// <summary>
        /// This does the same wrapping as AddWrappedFitPt, but places each line through TextFitPx
        /// at a y offset with a fixed width instead of a bounded box.
        /// </summary>
        private static void AddWrappedFitPx(PdfOverlayCanvas c, string text, double x, double y, double widthPx, double size, double minSize, int maxChars, double lineStepPx, int maxLines, bool bold)
        {
            if (String.IsNullOrWhiteSpace(text)) return;
            List<string> lines = Wrap(text.Replace("\r", " ").Replace("\n", " "), maxChars, maxLines);
            for (int i = 0; i < lines.Count; i++)
                c.TextFitPx(x, y + i * lineStepPx, widthPx, size, minSize, lines[i], bold);
        }
        /// <summary>
        /// Greedy word wrap on spaces. A word longer than maxChars is never split: it is placed
        /// alone on its own line. Once maxLines is reached, the remaining words are dropped. For
        /// example, "aaa bbb ccc ddd eee" with 10 characters and 2 lines gives "aaa bbb" and "ccc
        /// ddd", and "eee" is lost.
        /// </summary>
        private static List<string> Wrap(string text, int maxChars, int maxLines)
        {
            var lines = new List<string>();
            string[] words = (text ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < words.Length; i++)
            {
                string candidate = sb.Length == 0 ? words[i] : sb.ToString() + " " + words[i];
                if (candidate.Length <= maxChars || sb.Length == 0)
                {
                    sb.Clear(); sb.Append(candidate);
                }
                else
                {
                    lines.Add(sb.ToString());
                    sb.Clear(); sb.Append(words[i]);
                    if (lines.Count >= maxLines) break;
                }
            }
            if (lines.Count < maxLines && sb.Length > 0) lines.Add(sb.ToString());
            // With maxLines of zero, the loop still adds one line before breaking, and this trim
            // removes it.
            if (lines.Count > maxLines) lines.RemoveRange(maxLines, lines.Count - maxLines);
            return lines;
        }

        /// <summary>
        /// Returns the first buyer flagged as withholding agent, otherwise the first buyer,
        /// otherwise a new non-foreign Party. The result is never null.
        /// </summary>
        private static Party WithholdingAgent(Matter m)
        {
            foreach (var p in m.Buyers) if (p.IsWithholdingAgent) return p;
            return m.Buyers.Count > 0 ? m.Buyers[0] : new Party { IsForeignPerson = false };
        }

        /// <summary>
        /// Keeps the sellers' original order, which decides which seller becomes the 8288-B
        /// transferor.
        /// </summary>
        private static List<Party> ForeignSellers(Matter m)
        {
            var r = new List<Party>();
            foreach (var p in m.Sellers) if (p.IsForeignPerson) r.Add(p);
            return r;
        }

        /// <summary>
        /// Negative percents count as zero. The share is total × seller percent / sum of percents,
        /// rounded to cents away from zero. For example, 500,000 split 60/40 gives 300,000.00 and
        /// 200,000.00. When all percents are zero, the total is split evenly: 100,000 over 3
        /// sellers gives 33,333.33 each. Rounded shares need not add up exactly to the total.
        /// </summary>
        private static decimal SellerShare(Matter m, Party seller, decimal totalValue)
        {
            decimal pct = 0m;
            foreach (var p in m.Sellers) pct += Math.Max(0m, p.OwnershipPercent);
            if (pct > 0m) return Math.Round(totalValue * Math.Max(0m, seller.OwnershipPercent) / pct, 2, MidpointRounding.AwayFromZero);
            return m.Sellers.Count > 0 ? Math.Round(totalValue / m.Sellers.Count, 2, MidpointRounding.AwayFromZero) : 0m;
        }

        /// <summary>
        /// Same rule as SellerShare, but over foreign sellers' withholding credit percents. For
        /// example, 75,000 with credits 50 and 25 gives 50,000.00 and 25,000.00.
        /// </summary>
        private static decimal SellerWithholdingShare(Matter m, Party seller, decimal totalWithholding)
        {
            var sellers = ForeignSellers(m);
            decimal pct = 0m;
            foreach (var p in sellers) pct += Math.Max(0m, p.WithholdingCreditPercent);
            if (pct > 0m) return Math.Round(totalWithholding * Math.Max(0m, seller.WithholdingCreditPercent) / pct, 2, MidpointRounding.AwayFromZero);
            return sellers.Count > 0 ? Math.Round(totalWithholding / sellers.Count, 2, MidpointRounding.AwayFromZero) : 0m;
        }

        /// <summary>
        /// A stored address is split on any newline style, with empty lines dropped. The first line
        /// becomes line1 and the rest are joined with spaces. For example, "100 Main St\r\nSuite
        /// 5\nAustin, TX 78701" gives "100 Main St" and "Suite 5 Austin, TX 78701". Otherwise the
        /// firm fields build "Address1, Address2" and "City, State Zip", skipping blank parts.
        /// </summary>
        private static void SplitCertificateMailingAddress(Matter m, FirmProfile firm, out string line1, out string line2)
        {
            line1 = "";
            line2 = "";
            string stored = m.CertificateMailingAddress ?? "";
            if (!String.IsNullOrWhiteSpace(stored))
            {
                string normalized = stored.Replace("\r\n", "\n").Replace('\r', '\n');
                string[] parts = normalized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) line1 = parts[0].Trim();
                if (parts.Length > 1) line2 = String.Join(" ", parts, 1, parts.Length - 1).Trim();
            }
            else
            {
                line1 = firm.Address1 ?? "";
                if (!String.IsNullOrWhiteSpace(firm.Address2)) line1 += (line1.Length > 0 ? ", " : "") + firm.Address2.Trim();
                line2 = firm.City ?? "";
                if (!String.IsNullOrWhiteSpace(firm.State)) line2 += (line2.Length > 0 ? ", " : "") + firm.State.Trim();
                if (!String.IsNullOrWhiteSpace(firm.Zip)) line2 += (line2.Length > 0 ? " " : "") + firm.Zip.Trim();
            }
        }

        /// <summary>
        /// Invariant culture keeps comma grouping and a period decimal on any machine. For example,
        /// 1234567.5 gives "1,234,567.50".
        /// </summary>
        private static string Amt(decimal value)
        {
            return value.ToString("#,##0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The last comma separates city from the rest. The first token after it is the state, and
        /// any further tokens are joined as the postal code. For example, "Fort Worth, TX 76102"
        /// gives "Fort Worth", "TX" and "76102". Without a comma, the raw string, untrimmed, stays
        /// as the city.
        /// </summary>
        private static void ParseCityStateZip(string raw, out string city, out string state, out string postal, out string country)
        {
            city = raw ?? ""; state = ""; postal = ""; country = "United States";
            if (String.IsNullOrWhiteSpace(raw)) return;
            string text = raw.Trim();
            int comma = text.LastIndexOf(',');
            if (comma >= 0)
            {
                city = text.Substring(0, comma).Trim();
                string rest = text.Substring(comma + 1).Trim();
                string[] parts = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) state = parts[0];
                if (parts.Length > 1) postal = String.Join(" ", parts, 1, parts.Length - 1);
            }
        }
    }
}
