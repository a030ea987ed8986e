/*
 * Builds a filled-in PDF by appending an incremental update to an IRS template's bytes and leaving
 * the template's own bytes unchanged. PdfReaderLite scans the template's plain-text objects with
 * regular expressions and locates the catalog, the trailer facts and the page list. Build then
 * numbers new objects above the template's highest object. It adds two Helvetica fonts and, for
 * each requested page, a page object, a form XObject holding the overlay content and a Stamp
 * annotation that shows that form. A new Pages node lists those pages, and a rewritten catalog
 * points to it. AppendIncremental writes these objects, an xref section and a trailer whose /Prev
 * links back to the template's last xref. The static dictionary helpers edit PDF dictionaries as
 * text, finding a key by its exact name and its value by scanning that value's syntax.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;

namespace Lanreria.Firpta
{
    internal static class OfficialPdfOverlay
    {
        /// <summary>
        /// Describes one output page. A negative SourcePageIndex gives a blank letter-size page;
        /// any other value selects a template page by zero-based position. Overlay is raw
        /// content-stream text that can use the fonts /F1 and /F2.
        /// </summary>
        internal sealed class PageSpec
        {
            public int SourcePageIndex;
            public string Overlay;
            public bool BlankPage;

            public PageSpec(int sourcePageIndex, string overlay)
            {
                SourcePageIndex = sourcePageIndex;
                // A null overlay becomes empty, so the stream built from it gets /Length 0 rather
                // than failing.
                Overlay = overlay ?? "";
                BlankPage = sourcePageIndex < 0;
            }
        }

        private sealed class PdfRef
        {
            public int Obj;
            public int Gen;

            public PdfRef(int obj, int gen)
            {
                Obj = obj;
                Gen = gen;
            }

            public override string ToString()
            {
                return Obj.ToString(CultureInfo.InvariantCulture) + " " + Gen.ToString(CultureInfo.InvariantCulture) + " R";
            }
        }

        /// <summary>
        /// Offset, ContentStart and ContentEnd are string indices into the Latin-1 text, which
        /// match byte offsets in the file. Body is the trimmed text between the "obj" header and
        /// "endobj".
        /// </summary>
        private sealed class PdfObjectInfo
        {
            public int Obj;
            public int Gen;
            public int Offset;
            public int ContentStart;
            public int ContentEnd;
            public string Body;
        }

        /// <summary>
        /// Body holds only the object's content; AppendIncremental adds the "N G obj" header and
        /// the "endobj" line around it.
        /// </summary>
        private sealed class UpdateObject
        {
            public int Obj;
            public int Gen;
            public byte[] Body;

            public UpdateObject(int obj, int gen, string body)
            {
                Obj = obj;
                Gen = gen;
                Body = Ascii(body);
            }

            public UpdateObject(int obj, int gen, byte[] body)
            {
                Obj = obj;
                Gen = gen;
                Body = body;
            }
        }

        /// <summary>
        /// Reads only objects written as plain text. Objects inside compressed object streams are
        /// never indexed, and GetObject reports an error when a required one is absent.
        /// </summary>
        private sealed class PdfReaderLite
        {
            private readonly byte[] data;
            private readonly string latin;
            private readonly Dictionary<int, PdfObjectInfo> objects = new Dictionary<int, PdfObjectInfo>();
            private readonly List<int> objectOrder = new List<int>();

            public PdfRef RootRef { get; private set; }
            public long StartXref { get; private set; }
            public int DeclaredSize { get; private set; }
            public int MaxObjectNumber { get; private set; }

            public PdfReaderLite(byte[] bytes)
            {
                if (bytes == null || bytes.Length < 8) throw new InvalidDataException("IRS PDF template is empty.");
                data = bytes;
                // Code page 28591 is ISO-8859-1, which maps each byte to exactly one char, so
                // regex match indices in this string are byte offsets in the file.
                latin = Encoding.GetEncoding(28591).GetString(bytes);
                if (!latin.StartsWith("%PDF-", StringComparison.Ordinal)) throw new InvalidDataException("IRS template is not a PDF file.");
                // The order matters: ParseTrailerFacts uses MaxObjectNumber, which ScanObjects
                // sets, and the catalog fallback needs the object table.
                ScanObjects();
                ParseTrailerFacts();
                if (RootRef == null) FindCatalogFallback();
                if (RootRef == null) throw new InvalidDataException("Could not locate the PDF catalog in the official IRS template.");
            }

            private void ScanObjects()
            {
                // The (?m) option anchors each header at the start of a line, so only headers that
                // begin a line (after optional spaces or tabs) are recognised.
                var rx = new Regex(@"(?m)^[ \t]*(\d+)[ \t]+(\d+)[ \t]+obj\b");
                foreach (Match m in rx.Matches(latin))
                {
                    int obj, gen;
                    if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out obj)) continue;
                    if (!int.TryParse(m.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out gen)) continue;
                    int contentStart = m.Index + m.Length;
                    int contentEnd = latin.IndexOf("endobj", contentStart, StringComparison.Ordinal);
                    if (contentEnd < 0) continue;
                    string body = latin.Substring(contentStart, contentEnd - contentStart).Trim();
                    var info = new PdfObjectInfo();
                    info.Obj = obj;
                    info.Gen = gen;
                    info.Offset = m.Index;
                    info.ContentStart = contentStart;
                    info.ContentEnd = contentEnd;
                    info.Body = body;
                    // When an object number appears more than once, the later occurrence in the
                    // file replaces the earlier one, and an incremental update also appends its
                    // replacements later in the file.
                    objects[obj] = info;
                    objectOrder.Add(obj);
                    if (obj > MaxObjectNumber) MaxObjectNumber = obj;
                }
            }

            private void ParseTrailerFacts()
            {
                // The first choice is a startxref that sits directly before a final %%EOF at the
                // end of the file. Otherwise the last startxref anywhere is used, and if neither
                // exists the value is 0, which makes AppendIncremental omit /Prev.
                Match m = Regex.Match(latin, @"startxref\s+(\d+)\s+%%EOF\s*$", RegexOptions.Singleline);
                if (!m.Success)
                {
                    var matches = Regex.Matches(latin, @"startxref\s+(\d+)");
                    if (matches.Count > 0) m = matches[matches.Count - 1];
                }
                long startx;
                if (m.Success && long.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out startx)) StartXref = startx;
                else StartXref = 0;

                var rootMatches = Regex.Matches(latin, @"/Root\s+(\d+)\s+(\d+)\s+R");
                if (rootMatches.Count > 0)
                {
                    // The last /Root in the file wins, because trailers from later updates come
                    // after earlier ones.
                    Match rm = rootMatches[rootMatches.Count - 1];
                    RootRef = new PdfRef(int.Parse(rm.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(rm.Groups[2].Value, CultureInfo.InvariantCulture));
                }
                var sizeMatches = Regex.Matches(latin, @"/Size\s+(\d+)");
                if (sizeMatches.Count > 0) DeclaredSize = int.Parse(sizeMatches[sizeMatches.Count - 1].Groups[1].Value, CultureInfo.InvariantCulture);
                // The declared size is raised to at least MaxObjectNumber + 1; for example, if
                // /Size says 50 but object 60 was scanned, DeclaredSize becomes 61, so new numbers
                // never reuse a scanned object.
                if (DeclaredSize <= MaxObjectNumber) DeclaredSize = MaxObjectNumber + 1;
            }

            /// <summary>
            /// Used only when no trailer /Root was found. It takes the first scanned object whose
            /// dictionary declares /Type /Catalog.
            /// </summary>
            private void FindCatalogFallback()
            {
                foreach (PdfObjectInfo info in objects.Values)
                {
                    string dict = ExtractDictionary(info.Body);
                    if (dict != null && Regex.IsMatch(dict, @"/Type\s*/Catalog\b")) { RootRef = new PdfRef(info.Obj, info.Gen); return; }
                }
            }

            public PdfObjectInfo GetObject(int obj)
            {
                PdfObjectInfo info;
                if (!objects.TryGetValue(obj, out info)) throw new InvalidDataException("The official IRS PDF stores a required page object in a compressed object stream that this built-in overlay engine cannot read. Please update the software template engine.");
                return info;
            }

            public string GetDictionary(int obj)
            {
                PdfObjectInfo info = GetObject(obj);
                string d = ExtractDictionary(info.Body);
                if (string.IsNullOrWhiteSpace(d)) throw new InvalidDataException("Could not read PDF dictionary object " + obj + ".");
                return d;
            }

            /// <summary>
            /// Returns leaf page references in page-tree order by walking the catalog's /Pages
            /// tree. If that yields nothing, it uses every /Type /Page object sorted by position in
            /// the file.
            /// </summary>
            public List<PdfRef> GetPageRefs()
            {
                string catalog = GetDictionary(RootRef.Obj);
                PdfRef pagesRef = GetRef(catalog, "Pages");
                var result = new List<PdfRef>();
                if (pagesRef != null) WalkPages(pagesRef, result, new HashSet<int>());
                if (result.Count == 0)
                {
                    // Fallback: page objects in document order by object offset.
                    var fallback = new List<PdfObjectInfo>();
                    foreach (PdfObjectInfo info in objects.Values)
                    {
                        string d = ExtractDictionary(info.Body);
                        if (d != null && Regex.IsMatch(d, @"/Type\s*/Page\b") && !Regex.IsMatch(d, @"/Type\s*/Pages\b")) fallback.Add(info);
                    }
                    fallback.Sort(delegate(PdfObjectInfo a, PdfObjectInfo b) { return a.Offset.CompareTo(b.Offset); });
                    foreach (PdfObjectInfo info in fallback) result.Add(new PdfRef(info.Obj, info.Gen));
                }
                if (result.Count == 0) throw new InvalidDataException("Could not locate pages in the official IRS PDF template.");
                return result;
            }

            /// <summary>
            /// Walks the tree depth first. The seen set stops revisits, so a cyclic /Kids chain
            /// cannot recurse forever. A node typed /Page is a leaf; any other node contributes its
            /// /Kids in order.
            /// </summary>
            private void WalkPages(PdfRef node, List<PdfRef> result, HashSet<int> seen)
            {
                if (node == null || seen.Contains(node.Obj)) return;
                seen.Add(node.Obj);
                string dict = GetDictionary(node.Obj);
                if (Regex.IsMatch(dict, @"/Type\s*/Page\b") && !Regex.IsMatch(dict, @"/Type\s*/Pages\b"))
                {
                    result.Add(node);
                    return;
                }
                string kidsRaw = GetRawValue(dict, "Kids");
                if (string.IsNullOrWhiteSpace(kidsRaw)) return;
                foreach (PdfRef kid in ParseRefs(kidsRaw)) WalkPages(kid, result, seen);
            }

            /// <summary>
            /// Follows /Parent links upward and returns the first non-blank value found for the
            /// key, so an attribute set on the page overrides one set on an ancestor. It returns
            /// null when no node in the chain has the key.
            /// </summary>
            public string GetInheritedPageValue(PdfRef page, string key)
            {
                PdfRef cur = page;
                HashSet<int> seen = new HashSet<int>();
                while (cur != null && !seen.Contains(cur.Obj))
                {
                    seen.Add(cur.Obj);
                    string d = GetDictionary(cur.Obj);
                    string raw = GetRawValue(d, key);
                    if (!string.IsNullOrWhiteSpace(raw)) return raw;
                    cur = GetRef(d, "Parent");
                }
                return null;
            }
        }

        private static byte[] Ascii(string s)
        {
            // Encoding.ASCII turns any character above 127 into '?', so every character yields
            // exactly one byte and stream lengths computed from these bytes stay exact.
            return Encoding.ASCII.GetBytes(s ?? "");
        }

        private static void WriteAscii(Stream s, string text)
        {
            byte[] b = Ascii(text);
            s.Write(b, 0, b.Length);
        }

        public static byte[] LoadEmbeddedTemplate(string resourceName)
        {
            // Reads the whole manifest resource into memory; a missing resource name makes
            // GetManifestResourceStream return null, which is turned into a descriptive error.
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream s = asm.GetManifestResourceStream(resourceName))
            {
                if (s == null) throw new InvalidOperationException("The official IRS PDF template resource '" + resourceName + "' is missing. Re-run BUILD-ALL.bat so the current IRS forms are embedded.");
                using (MemoryStream ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }

        public static byte[] Build(byte[] templateBytes, IList<PageSpec> requestedPages)
        {
            if (requestedPages == null || requestedPages.Count == 0) throw new ArgumentException("At least one output page is required.");
            PdfReaderLite reader = new PdfReaderLite(templateBytes);
            List<PdfRef> templatePages = reader.GetPageRefs();
            // New numbers start at the larger of the declared size and the highest scanned number
            // plus one. For example, with DeclaredSize 100 the fonts become 100 and 101, the Pages
            // node 102, the first page's objects 103–105 and the second page's objects 106–108.
            int nextObj = Math.Max(reader.DeclaredSize, reader.MaxObjectNumber + 1);
            int fontObj = nextObj++;
            int fontBoldObj = nextObj++;
            int newPagesObj = nextObj++;

            List<UpdateObject> updates = new List<UpdateObject>();
            updates.Add(new UpdateObject(fontObj, 0, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            updates.Add(new UpdateObject(fontBoldObj, 0, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));

            List<PdfRef> newPageRefs = new List<PdfRef>();
            for (int pageIndex = 0; pageIndex < requestedPages.Count; pageIndex++)
            {
                PageSpec spec = requestedPages[pageIndex];
                PdfRef sourcePageRef = null;
                // Letter size in points is the default. A template box is used only when it is a
                // literal four-number array, so an indirect reference or odd value falls back to
                // the default.
                string media = "[0 0 612 792]";
                if (!spec.BlankPage)
                {
                    if (spec.SourcePageIndex < 0 || spec.SourcePageIndex >= templatePages.Count) throw new InvalidDataException("The current IRS template does not contain expected page " + (spec.SourcePageIndex + 1) + ".");
                    sourcePageRef = templatePages[spec.SourcePageIndex];
                    string raw = reader.GetInheritedPageValue(sourcePageRef, "MediaBox");
                    if (IsSimplePageBox(raw)) media = raw;
                }

                // Each requested page gets three fresh numbers, so one template page can appear
                // several times in the output without any object being shared.
                int pageObj = nextObj++;
                int formObj = nextObj++;
                int annotObj = nextObj++;
                newPageRefs.Add(new PdfRef(pageObj, 0));

                byte[] overlayBytes = Ascii(spec.Overlay ?? "");
                // The form's BBox equals the page box, so overlay coordinates are page
                // coordinates. Its resources map /F1 to the regular font and /F2 to the bold font,
                // and /Length counts the overlay bytes written between "stream" and "endstream".
                string formDict = "<< /Type /XObject /Subtype /Form /FormType 1 /BBox " + media + " /Resources << /Font << /F1 " + fontObj + " 0 R /F2 " + fontBoldObj + " 0 R >> >> /Length " + overlayBytes.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n";
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] hdr = Ascii(formDict);
                    ms.Write(hdr, 0, hdr.Length);
                    ms.Write(overlayBytes, 0, overlayBytes.Length);
                    byte[] tail = Ascii("\nendstream");
                    ms.Write(tail, 0, tail.Length);
                    updates.Add(new UpdateObject(formObj, 0, ms.ToArray()));
                }

                // The Stamp annotation covers the whole page box and draws the form as its normal
                // appearance. /F 4 sets the Print flag so the overlay also prints. /NM gives each
                // annotation a distinct name built from the page index.
                string annot = "<< /Type /Annot /Subtype /Stamp /Rect " + media + " /F 4 /Border [0 0 0] /AP << /N " + formObj + " 0 R >> /P " + pageObj + " 0 R /NM (FIRPTAOverlay" + pageIndex.ToString(CultureInfo.InvariantCulture) + ") >>";
                updates.Add(new UpdateObject(annotObj, 0, annot));

                string pageDict;
                if (spec.BlankPage)
                {
                    // Blank pages carry only their box, the parent link and the overlay
                    // annotation, and have no resources of their own.
                    pageDict = "<< /Type /Page /Parent " + newPagesObj + " 0 R /MediaBox [0 0 612 792] /Annots [" + annotObj + " 0 R] >>";
                }
                else
                {
                    string oldDict = reader.GetDictionary(sourcePageRef.Obj);
                    // The copied dictionary drops its old parent and annotations; the old
                    // annotations, including any form-field widgets, are not carried to the new
                    // page.
                    pageDict = RemoveKey(oldDict, "Parent");
                    pageDict = RemoveKey(pageDict, "Annots");
                    // The new Pages node does not carry the template's inherited attributes, so
                    // each missing box, resource or rotation value is copied from the template's
                    // ancestors onto the page itself.
                    string[] inherited = { "MediaBox", "CropBox", "Resources", "Rotate" };
                    for (int i = 0; i < inherited.Length; i++)
                    {
                        if (String.IsNullOrWhiteSpace(GetRawValue(pageDict, inherited[i])))
                        {
                            string val = reader.GetInheritedPageValue(sourcePageRef, inherited[i]);
                            if (!String.IsNullOrWhiteSpace(val)) pageDict = InsertKeyValue(pageDict, inherited[i], val);
                        }
                    }
                    if (String.IsNullOrWhiteSpace(GetRawValue(pageDict, "MediaBox"))) pageDict = InsertKeyValue(pageDict, "MediaBox", "[0 0 612 792]");
                    // Parent and Annots are added last, after the inherited values, so they point
                    // at the new tree and the overlay annotation only.
                    pageDict = InsertKeyValue(pageDict, "Parent", newPagesObj + " 0 R");
                    pageDict = InsertKeyValue(pageDict, "Annots", "[" + annotObj + " 0 R]");
                }
                updates.Add(new UpdateObject(pageObj, 0, pageDict));
            }

            StringBuilder kids = new StringBuilder("[");
            for (int i = 0; i < newPageRefs.Count; i++)
            {
                if (i > 0) kids.Append(' ');
                kids.Append(newPageRefs[i].ToString());
            }
            kids.Append(']');
            // A single flat Pages node holds all new pages in the requested order, and /Count
            // equals the number of requested pages.
            string newPages = "<< /Type /Pages /Count " + newPageRefs.Count.ToString(CultureInfo.InvariantCulture) + " /Kids " + kids.ToString() + " /MediaBox [0 0 612 792] >>";
            updates.Add(new UpdateObject(newPagesObj, 0, newPages));

            string catalog = reader.GetDictionary(reader.RootRef.Obj);
            // The catalog keeps its own object number and generation, so the new xref entry for it
            // replaces the template's catalog. /AcroForm and /PageLabels are dropped because the
            // old fields and page labels no longer match the new page list.
            catalog = RemoveKey(catalog, "Pages");
            catalog = RemoveKey(catalog, "AcroForm");
            catalog = RemoveKey(catalog, "PageLabels");
            catalog = InsertKeyValue(catalog, "Pages", newPagesObj + " 0 R");
            PdfObjectInfo rootInfo = reader.GetObject(reader.RootRef.Obj);
            updates.Add(new UpdateObject(reader.RootRef.Obj, rootInfo.Gen, catalog));

            // nextObj has already moved past every allocated number, so /Size covers all new
            // objects.
            int newSize = Math.Max(nextObj, reader.DeclaredSize);
            return AppendIncremental(templateBytes, updates, newSize, reader.RootRef, reader.StartXref);
        }

        private static bool IsSimplePageBox(string raw)
        {
            if (String.IsNullOrWhiteSpace(raw)) return false;
            Match m = Regex.Match(raw.Trim(), @"^\[\s*-?\d+(?:\.\d+)?\s+-?\d+(?:\.\d+)?\s+-?\d+(?:\.\d+)?\s+-?\d+(?:\.\d+)?\s*\]$");
            return m.Success;
        }

        /// <summary>
        /// Writes the original bytes followed by each update object, then an xref section listing
        /// only the updated objects and a trailer. A reader follows /Prev to the template's xref
        /// for every other object.
        /// </summary>
        private static byte[] AppendIncremental(byte[] original, List<UpdateObject> updates, int size, PdfRef root, long prevXref)
        {
            // Sorting by object number makes the objects appear in ascending order and gives the
            // xref loop below sorted input.
            updates.Sort(delegate(UpdateObject a, UpdateObject b) { return a.Obj.CompareTo(b.Obj); });
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(original, 0, original.Length);
                // A newline is added when the original does not end with one, so the first new
                // "obj" header starts on its own line.
                if (original.Length == 0 || (original[original.Length - 1] != (byte)'\n' && original[original.Length - 1] != (byte)'\r')) WriteAscii(ms, "\n");
                Dictionary<int, long> offsets = new Dictionary<int, long>();
                Dictionary<int, int> gens = new Dictionary<int, int>();
                foreach (UpdateObject u in updates)
                {
                    // The offset is taken before the header is written, because an xref entry must
                    // point at the "N G obj" line.
                    offsets[u.Obj] = ms.Position;
                    gens[u.Obj] = u.Gen;
                    WriteAscii(ms, u.Obj.ToString(CultureInfo.InvariantCulture) + " " + u.Gen.ToString(CultureInfo.InvariantCulture) + " obj\n");
                    ms.Write(u.Body, 0, u.Body.Length);
                    WriteAscii(ms, "\nendobj\n");
                }
                long xrefPos = ms.Position;
                WriteAscii(ms, "xref\n");
                List<int> numbers = new List<int>(offsets.Keys);
                numbers.Sort();
                int i = 0;
                // Consecutive numbers share one subsection. For example, objects 1, 100, 101 and
                // 102 produce "1 1" followed by one entry, then "100 3" followed by three entries.
                while (i < numbers.Count)
                {
                    int start = numbers[i];
                    int end = i + 1;
                    while (end < numbers.Count && numbers[end] == numbers[end - 1] + 1) end++;
                    WriteAscii(ms, start.ToString(CultureInfo.InvariantCulture) + " " + (end - i).ToString(CultureInfo.InvariantCulture) + "\n");
                    for (int k = i; k < end; k++)
                    {
                        int obj = numbers[k];
                        string off = offsets[obj].ToString("0000000000", CultureInfo.InvariantCulture);
                        string gen = gens[obj].ToString("00000", CultureInfo.InvariantCulture);
                        // Each entry is exactly 20 bytes: a 10-digit offset, a space, a 5-digit
                        // generation, a space, "n", a space and a line feed.
                        WriteAscii(ms, off + " " + gen + " n \n");
                    }
                    i = end;
                }
                WriteAscii(ms, "trailer\n<< /Size " + size.ToString(CultureInfo.InvariantCulture) + " /Root " + root.ToString());
                if (prevXref > 0) WriteAscii(ms, " /Prev " + prevXref.ToString(CultureInfo.InvariantCulture));
                WriteAscii(ms, " >>\nstartxref\n" + xrefPos.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Returns the text from the first "&lt;&lt;" through its matching "&gt;&gt;", or null when
        /// there is none or it never closes. Characters inside literal strings, including escaped
        /// ones, are skipped so brackets within strings do not count; a single "&lt;" or "&gt;" of
        /// a hex string is ignored.
        /// </summary>
        internal static string ExtractDictionary(string body)
        {
            if (String.IsNullOrWhiteSpace(body)) return null;
            int start = body.IndexOf("<<", StringComparison.Ordinal);
            if (start < 0) return null;
            int depth = 0;
            bool inString = false;
            bool escape = false;
            // The loop stops one character early so that body[i + 1] is always in range.
            for (int i = start; i < body.Length - 1; i++)
            {
                char c = body[i];
                if (inString)
                {
                    if (escape) { escape = false; continue; }
                    if (c == '\\') { escape = true; continue; }
                    if (c == ')') { inString = false; continue; }
                    continue;
                }
                if (c == '(') { inString = true; continue; }
                if (body[i] == '<' && body[i + 1] == '<') { depth++; i++; continue; }
                if (body[i] == '>' && body[i + 1] == '>')
                {
                    depth--;
                    i++;
                    if (depth == 0) return body.Substring(start, i - start + 1);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first "/Key N G R" match anywhere in the text, or null when the key is
        /// missing or its value is not an indirect reference.
        /// </summary>
        private static PdfRef GetRef(string dict, string key)
        {
            if (String.IsNullOrWhiteSpace(dict)) return null;
            Match m = Regex.Match(dict, @"/" + Regex.Escape(key) + @"\s+(\d+)\s+(\d+)\s+R\b");
            if (!m.Success) return null;
            return new PdfRef(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        private static List<PdfRef> ParseRefs(string text)
        {
            List<PdfRef> result = new List<PdfRef>();
            if (String.IsNullOrWhiteSpace(text)) return result;
            // Collects every "N G R" triple in order; for example, "[4 0 R 9 0 R]" gives
            // references 4 and 9.
            MatchCollection mc = Regex.Matches(text, @"(\d+)\s+(\d+)\s+R\b");
            foreach (Match m in mc) result.Add(new PdfRef(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)));
            return result;
        }

        /// <summary>
        /// Returns the trimmed text of the first value stored under the exact key, or null. The
        /// search covers the whole text, nested dictionaries included, so the first occurrence
        /// wins.
        /// </summary>
        internal static string GetRawValue(string dict, string key)
        {
            if (String.IsNullOrWhiteSpace(dict)) return null;
            int pos = FindNameToken(dict, key);
            if (pos < 0) return null;
            // Skips the key itself and its leading slash.
            int p = pos + key.Length + 1;
            while (p < dict.Length && char.IsWhiteSpace(dict[p])) p++;
            if (p >= dict.Length) return null;
            int end = ParseValueEnd(dict, p);
            if (end <= p) return null;
            return dict.Substring(p, end - p).Trim();
        }

        /// <summary>
        /// Deletes the text from the key's slash to the end of its value and leaves any following
        /// whitespace. It returns the input unchanged when the key is missing or has no value.
        /// </summary>
        internal static string RemoveKey(string dict, string key)
        {
            if (String.IsNullOrWhiteSpace(dict)) return dict;
            int pos = FindNameToken(dict, key);
            if (pos < 0) return dict;
            int p = pos + key.Length + 1;
            while (p < dict.Length && char.IsWhiteSpace(dict[p])) p++;
            int end = ParseValueEnd(dict, p);
            if (end <= p) return dict;
            return dict.Remove(pos, end - pos);
        }

        /// <summary>
        /// Replaces any existing value for the key and inserts the new pair before the last
        /// "&gt;&gt;", which closes the outermost dictionary returned by ExtractDictionary. Text
        /// without "&gt;&gt;" is returned unchanged.
        /// </summary>
        internal static string InsertKeyValue(string dict, string key, string value)
        {
            string cleaned = RemoveKey(dict, key);
            int idx = cleaned.LastIndexOf(">>", StringComparison.Ordinal);
            if (idx < 0) return cleaned;
            return cleaned.Insert(idx, " /" + key + " " + value + " ");
        }

        /// <summary>
        /// Finds "/Key" only where the next character is a delimiter or the end of the text. For
        /// example, searching for Page skips "/Pages" and matches "/Page ".
        /// </summary>
        private static int FindNameToken(string dict, string key)
        {
            string token = "/" + key;
            int start = 0;
            while (true)
            {
                int idx = dict.IndexOf(token, start, StringComparison.Ordinal);
                if (idx < 0) return -1;
                int after = idx + token.Length;
                if (after >= dict.Length || IsDelimiter(dict[after])) return idx;
                start = after;
            }
        }

        private static bool IsDelimiter(char c)
        {
            return char.IsWhiteSpace(c) || c == '/' || c == '<' || c == '>' || c == '[' || c == ']' || c == '(' || c == ')' || c == '%';
        }

        /// <summary>
        /// Returns the index just past the value starting at p. It recognises, in this order, a
        /// dictionary, an array, a literal string, a hex string, an indirect reference, a name, and
        /// otherwise a bare token such as a number or keyword.
        /// </summary>
        private static int ParseValueEnd(string s, int p)
        {
            while (p < s.Length && char.IsWhiteSpace(s[p])) p++;
            if (p >= s.Length) return p;
            if (p + 1 < s.Length && s[p] == '<' && s[p + 1] == '<') return BalancedEnd(s, p, "<<", ">>");
            if (s[p] == '[') return BalancedBracketEnd(s, p, '[', ']');
            if (s[p] == '(') return LiteralStringEnd(s, p);
            if (s[p] == '<')
            {
                int end = s.IndexOf('>', p + 1);
                return end < 0 ? s.Length : end + 1;
            }
            // Because '/' is a delimiter, a name value stops this loop at once, leaving an empty
            // token. The name branch below then scans from the character after the slash.
            int q = p;
            while (q < s.Length && !IsDelimiter(s[q])) q++;
            string first = s.Substring(p, q - p);
            int n;
            // An integer is treated as an indirect reference only when a second integer and "R"
            // follow. For example, "3 0 R /Type" ends just after R, while "90 /Type" ends after
            // "90".
            if (int.TryParse(first, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                int z = q;
                while (z < s.Length && char.IsWhiteSpace(s[z])) z++;
                int genStart = z;
                while (z < s.Length && !IsDelimiter(s[z])) z++;
                int g;
                if (z > genStart && int.TryParse(s.Substring(genStart, z - genStart), NumberStyles.Integer, CultureInfo.InvariantCulture, out g))
                {
                    int rPos = z;
                    while (rPos < s.Length && char.IsWhiteSpace(s[rPos])) rPos++;
                    if (rPos < s.Length && s[rPos] == 'R') return rPos + 1;
                }
            }
            if (s[p] == '/')
            {
                int r = p + 1;
                while (r < s.Length && !IsDelimiter(s[r])) r++;
                return r;
            }
            return q;
        }

        /// <summary>
        /// Counts two-character open and close markers outside literal strings and returns the
        /// index past the closing marker that brings the depth back to zero, or the text length
        /// when they never balance.
        /// </summary>
        private static int BalancedEnd(string s, int start, string open, string close)
        {
            int depth = 0;
            bool inString = false;
            bool escape = false;
            for (int i = start; i < s.Length - 1; i++)
            {
                char c = s[i];
                if (inString)
                {
                    if (escape) { escape = false; continue; }
                    if (c == '\\') { escape = true; continue; }
                    if (c == ')') inString = false;
                    continue;
                }
                if (c == '(') { inString = true; continue; }
                // Substring(i, 2) stays in range because the loop ends one character before the
                // end of the text.
                if (s.Substring(i, 2) == open) { depth++; i++; continue; }
                if (s.Substring(i, 2) == close) { depth--; i++; if (depth == 0) return i + 1; }
            }
            return s.Length;
        }

        /// <summary>
        /// Works like BalancedEnd for single-character brackets, so nested arrays such as "[1 [2 3]
        /// 4]" end after the final ']'.
        /// </summary>
        private static int BalancedBracketEnd(string s, int start, char open, char close)
        {
            int depth = 0;
            bool inString = false;
            bool escape = false;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (inString)
                {
                    if (escape) { escape = false; continue; }
                    if (c == '\\') { escape = true; continue; }
                    if (c == ')') inString = false;
                    continue;
                }
                if (c == '(') { inString = true; continue; }
                if (c == open) depth++;
                else if (c == close) { depth--; if (depth == 0) return i + 1; }
            }
            return s.Length;
        }

        /// <summary>
        /// Counts nested parentheses and skips escaped characters. For example, "(a(b)c)" ends
        /// after its last ')', while the escaped bracket in "(a\)b)" does not close the string.
        /// </summary>
        private static int LiteralStringEnd(string s, int start)
        {
            int depth = 0;
            bool escape = false;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (escape) { escape = false; continue; }
                if (c == '\\') { escape = true; continue; }
                if (c == '(') depth++;
                else if (c == ')') { depth--; if (depth == 0) return i + 1; }
            }
            return s.Length;
        }
    }
}
