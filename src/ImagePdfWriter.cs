/*
 * Turns a list of page bitmaps into a minimal PDF in which each page is one JPEG image stretched
 * over a US Letter page. Save encodes every bitmap and builds numbered PDF objects in a list whose
 * index is the object number. It fills in the page tree and catalog only after all page numbers
 * are known. WritePdf writes the objects in index order and records their byte offsets, which
 * become the cross-reference table that the trailer points to.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace Lanreria.Firpta
{
    internal static class ImagePdfWriter
    {
        public static void Save(string path, List<Bitmap> pages)
        {
            List<byte[]> jpegPages = new List<byte[]>();
            foreach (Bitmap bmp in pages)
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    ImageCodecInfo jpegCodec = GetJpegCodec();
                    EncoderParameters encoderParameters = new EncoderParameters(1);
                    // Quality 96 on the encoder's 0–100 scale; lower values shrink the file but
                    // blur detail.
                    encoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 96L);
                    bmp.Save(ms, jpegCodec, encoderParameters);
                    encoderParameters.Dispose();
                    jpegPages.Add(ms.ToArray());
                }
            }

            List<byte[]> objs = new List<byte[]>();
            objs.Add(null); // object 0 unused

            // The catalog and page tree are reserved first as empty placeholders, so they get
            // numbers 1 and 2. Page objects can then point at the tree before its contents exist.
            int catalogId = AddObject(objs, "");
            int pagesId = AddObject(objs, "");
            List<int> pageIds = new List<int>();

            for (int i = 0; i < pages.Count; i++)
            {
                Bitmap bmp = pages[i];
                byte[] jpeg = jpegPages[i];
                // The dictionary declares the bitmap's own pixel size and DCTDecode, so readers
                // decode the JPEG bytes unchanged. Length must equal the number of bytes written
                // between stream and endstream.
                int imageId = AddStreamObject(objs, "<< /Type /XObject /Subtype /Image /Width " + bmp.Width + " /Height " + bmp.Height + " /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length " + jpeg.Length + " >>", jpeg);

                double w = 612.0, h = 792.0;
                // The cm matrix scales the unit square the image is drawn in to 612 by 792 points
                // (8.5 by 11 inches at 72 points per inch). Any bitmap is therefore stretched to
                // fill the page, whatever its aspect ratio.
                string content = "q\n" + w.ToString(CultureInfo.InvariantCulture) + " 0 0 " + h.ToString(CultureInfo.InvariantCulture) + " 0 0 cm\n/Im0 Do\nQ\n";
                byte[] contentBytes = Encoding.ASCII.GetBytes(content);
                int contentId = AddStreamObject(objs, "<< /Length " + contentBytes.Length + " >>", contentBytes);

                // Each page takes three objects in the order image, content, page; with two pages
                // they are 3–5 and 6–8.
                int pageId = AddObject(objs, "<< /Type /Page /Parent " + pagesId + " 0 R /MediaBox [0 0 " + w.ToString(CultureInfo.InvariantCulture) + " " + h.ToString(CultureInfo.InvariantCulture) + "] /Resources << /XObject << /Im0 " + imageId + " 0 R >> >> /Contents " + contentId + " 0 R >>");
                pageIds.Add(pageId);
            }

            StringBuilder kids = new StringBuilder();
            foreach (int pid in pageIds) kids.Append(pid + " 0 R ");
            // The placeholders are overwritten only after the loop, because Kids and Count need
            // every page number.
            SetObject(objs, pagesId, "<< /Type /Pages /Kids [" + kids.ToString() + "] /Count " + pageIds.Count + " >>");
            SetObject(objs, catalogId, "<< /Type /Catalog /Pages " + pagesId + " 0 R >>");

            WritePdf(path, objs, catalogId);
        }

        private static ImageCodecInfo GetJpegCodec()
        {
            foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.MimeType == "image/jpeg") return codec;
            }
            return null;
        }

        private static int AddObject(List<byte[]> objs, string s)
        {
            objs.Add(Encoding.ASCII.GetBytes(s));
            return objs.Count - 1;
        }

        private static void SetObject(List<byte[]> objs, int id, string s)
        {
            objs[id] = Encoding.ASCII.GetBytes(s);
        }

        private static int AddStreamObject(List<byte[]> objs, string dict, byte[] stream)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] header = Encoding.ASCII.GetBytes(dict + "\nstream\n");
                ms.Write(header, 0, header.Length);
                ms.Write(stream, 0, stream.Length);
                byte[] footer = Encoding.ASCII.GetBytes("\nendstream");
                ms.Write(footer, 0, footer.Length);
                objs.Add(ms.ToArray());
                return objs.Count - 1;
            }
        }

        private static void WritePdf(string path, List<byte[]> objs, int rootId)
        {
            using (FileStream fs = File.Create(path))
            {
                byte[] header = Encoding.ASCII.GetBytes("%PDF-1.4\n%LANRERIA\n");
                fs.Write(header, 0, header.Length);
                List<long> offsets = new List<long>();
                // Slot 0 stands for the free head entry, which keeps each offset at the index of
                // its object number.
                offsets.Add(0);
                for (int i = 1; i < objs.Count; i++)
                {
                    offsets.Add(fs.Position);
                    byte[] head = Encoding.ASCII.GetBytes(i + " 0 obj\n");
                    fs.Write(head, 0, head.Length);
                    fs.Write(objs[i], 0, objs[i].Length);
                    byte[] tail = Encoding.ASCII.GetBytes("\nendobj\n");
                    fs.Write(tail, 0, tail.Length);
                }
                long xref = fs.Position;
                // Each xref entry is exactly 20 bytes: a ten-digit offset, space, five-digit
                // generation, space, n or f, space, newline. Readers find entries by this fixed
                // width.
                byte[] xhead = Encoding.ASCII.GetBytes("xref\n0 " + objs.Count + "\n0000000000 65535 f \n");
                fs.Write(xhead, 0, xhead.Length);
                for (int i = 1; i < objs.Count; i++)
                {
                    long off = offsets[i];
                    string line = off.ToString("0000000000") + " 00000 n \n";
                    byte[] lb = Encoding.ASCII.GetBytes(line);
                    fs.Write(lb, 0, lb.Length);
                }
                // Size also counts object 0, so two pages give Size 9. startxref holds the byte
                // position where the xref keyword begins.
                string trailer = "trailer\n<< /Size " + objs.Count + " /Root " + rootId + " 0 R >>\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n";
                byte[] tb = Encoding.ASCII.GetBytes(trailer);
                fs.Write(tb, 0, tb.Length);
            }
        }
    }

}
