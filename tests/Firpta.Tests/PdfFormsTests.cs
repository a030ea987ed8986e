/*
 * Generates each PDF into a temporary file and inspects the raw bytes for page counts, drawn text,
 * the incremental-update cross-reference and an embedded JPEG. The sample matter is a 650000
 * residence-use sale by two foreign sellers at 60% and 40%, with one buyer who is the withholding
 * agent.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Lanreria.Firpta.Tests
{
    public class PdfFormsTests
    {
        static readonly FirmProfile Firm = new FirmProfile { FirmName = "Lanreria Law", PreparerName = "Pat Preparer", Ptin = "P01234567" };

        static Matter Sample()
        {
            var m = new Matter { MatterName = "Sample", PropertyAddress = "789 Ocean Drive, Miami, FL 33139", TransferDate = new DateTime(2026, 3, 1), AmountRealized = 650000m, BuyerWillUseAsResidence = true };
            m.Buyers.Add(new Party { Name = "Robert Taylor", Tin = "999-99-9999", CityStateZip = "Miami, FL 33131", IsForeignPerson = false, IsWithholdingAgent = true });
            m.Sellers.Add(CalculatorTests.Seller("Garcia International, Ltd.", 60, true));
            m.Sellers.Add(CalculatorTests.Seller("Elena Garcia", 40, true));
            return m;
        }

        /// <summary>
        /// Code page 28591 maps each byte to exactly one char, so string offsets equal byte offsets
        /// in the file. The xref check relies on this.
        /// </summary>
        static string Generate(Action<string> gen)
        {
            string path = Path.GetTempFileName();
            gen(path);
            return Encoding.GetEncoding(28591).GetString(File.ReadAllBytes(path));
        }

        static int PageCount(string pdf)
        {
            // Uses the last /Count in the file as the page total, which in an appended update is
            // the one written after the template's.
            MatchCollection counts = Regex.Matches(pdf, @"/Count (\d+)");
            return int.Parse(counts[counts.Count - 1].Groups[1].Value);
        }

        static int Occurrences(string pdf, string text)
        {
            // The text is escaped because the search strings contain parentheses, which are regex
            // operators.
            return Regex.Matches(pdf, Regex.Escape(text)).Count;
        }

        static string Template(string resource)
        {
            // Reads the embedded template in the same one-byte-per-char form, so the output can be
            // compared with it by prefix.
            using (Stream s = typeof(PdfForms).Assembly.GetManifestResourceStream(resource))
            using (var ms = new MemoryStream()) { s.CopyTo(ms); return Encoding.GetEncoding(28591).GetString(ms.ToArray()); }
        }

        [Fact]
        public void Form8288OverlaysAgentAndWithholdingOnBothTemplatePages()
        {
            Matter m = Sample();
            string pdf = Generate(path => PdfForms.GenerateForm8288(m, Firm, path));
            Assert.Equal(2, PageCount(pdf));
            Assert.Contains("(Robert Taylor) Tj", pdf);
            Assert.Contains("(999-99-9999) Tj", pdf);
            // Residence use with an amount between the thresholds gives 10%: 0.10 × 650000 =
            // 65000.
            Assert.Contains("(65,000.00) Tj", pdf);
            Assert.Contains("(Pat Preparer) Tj", pdf);
            // The 1.05 line-width operator appears only once Form8288Amended is set.
            Assert.DoesNotContain("1.05 w", pdf);
            m.Form8288Amended = true;
            Assert.Contains("1.05 w", Generate(path => PdfForms.GenerateForm8288(m, Firm, path)));
        }

        [Fact]
        public void Form8288AppendsAnIncrementalUpdateWhoseXrefPointsAtEachObject()
        {
            string pdf = Generate(path => PdfForms.GenerateForm8288(Sample(), Firm, path));
            // The output begins with the template's bytes unchanged, so the new objects are
            // appended after it.
            Assert.StartsWith(Template("IRS_F8288"), pdf);
            MatchCollection starts = Regex.Matches(pdf, @"startxref\s+(\d+)");
            int pos = int.Parse(starts[starts.Count - 1].Groups[1].Value);
            Assert.StartsWith("xref\n", pdf.Substring(pos));
            int checkedEntries = 0;
            // Skips the five bytes of "xref\n" to reach the first subsection header.
            pos += 5;
            Match section = Regex.Match(pdf.Substring(pos), @"^(\d+) (\d+)\n");
            while (section.Success)
            {
                int first = int.Parse(section.Groups[1].Value), count = int.Parse(section.Groups[2].Value);
                pos += section.Length;
                // Each entry is exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n" and
                // a line end. Each offset must land on the matching "N G obj" header.
                for (int i = 0; i < count; i++, pos += 20)
                {
                    string entry = pdf.Substring(pos, 20);
                    Assert.Matches(@"^\d{10} \d{5} n \n$", entry);
                    int offset = int.Parse(entry.Substring(0, 10)), gen = int.Parse(entry.Substring(11, 5));
                    Assert.StartsWith((first + i) + " " + gen + " obj", pdf.Substring(offset));
                    checkedEntries++;
                }
                section = Regex.Match(pdf.Substring(pos), @"^(\d+) (\d+)\n");
            }
            Assert.Equal(4 + 2 * 3, checkedEntries);
            // The test expects ten entries in all, followed directly by the trailer.
            Assert.StartsWith("trailer", pdf.Substring(pos));
        }

        [Fact]
        public void Forms8288AGiveThreePagesPerForeignSellerWithTheirShares()
        {
            Matter m = Sample();
            // A domestic owner at 0% leaves the percentage total at 100 and must get no form.
            m.Sellers.Add(CalculatorTests.Seller("Domestic Owner", 0, false));
            string pdf = Generate(path => PdfForms.GenerateForm8288A(m, path));
            // Three pages for each of the two foreign sellers. The 60% share is 390000 with 39000
            // withheld at 10%, and the 40% share is 260000 with 26000. Each figure appears once
            // per page.
            Assert.Equal(6, PageCount(pdf));
            Assert.Equal(3, Occurrences(pdf, "(390,000.00) Tj"));
            Assert.Equal(3, Occurrences(pdf, "(39,000.00) Tj"));
            Assert.Equal(3, Occurrences(pdf, "(260,000.00) Tj"));
            Assert.Equal(3, Occurrences(pdf, "(26,000.00) Tj"));
            Assert.DoesNotContain("Domestic Owner", pdf);
        }

        [Fact]
        public void Forms8288AWithoutForeignSellersGiveOneNoticePage()
        {
            Matter m = Sample();
            foreach (Party p in m.Sellers) p.IsForeignPerson = false;
            // With no foreign sellers, the output is a single notice page rather than an empty
            // file.
            string pdf = Generate(path => PdfForms.GenerateForm8288A(m, path));
            Assert.Equal(1, PageCount(pdf));
            Assert.Contains("No foreign sellers are currently entered", pdf);
        }

        [Fact]
        public void Form8288BAddsAContinuationSheetOnlyForSeveralParties()
        {
            Matter m = Sample();
            m.Sellers.RemoveAt(1);
            // One buyer and one seller fit on one page. A second buyer adds a continuation sheet
            // that lists the parties numbered.
            Assert.Equal(1, PageCount(Generate(path => PdfForms.GenerateForm8288B(m, Firm, path))));
            m.Buyers.Add(new Party { Name = "Second Buyer", IsForeignPerson = false });
            string pdf = Generate(path => PdfForms.GenerateForm8288B(m, Firm, path));
            Assert.Equal(2, PageCount(pdf));
            Assert.Contains("(1. Garcia International, Ltd.) Tj", pdf);
            Assert.Contains("(1. Robert Taylor) Tj", pdf);
            Assert.Contains("(2. Second Buyer) Tj", pdf);
        }

        [Fact]
        public void SummaryIsOnePageHoldingAJpegImage()
        {
            string pdf = Generate(path => PdfForms.GenerateSummary(Sample(), path));
            // The summary is a standalone PDF 1.4 file, not built on a template. Its image stream
            // starts with FF D8, the JPEG start-of-image marker.
            Assert.StartsWith("%PDF-1.4", pdf);
            Assert.Equal(1, PageCount(pdf));
            Assert.Contains("/Filter /DCTDecode", pdf);
            Assert.Contains("stream\n\xFF\xD8", pdf);
        }
    }
}
