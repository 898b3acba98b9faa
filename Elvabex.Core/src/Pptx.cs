/*
 * Writes a minimal PowerPoint package by hand as a zip of XML parts, with one slide per entry in
 * the list it is given. Write lays down the shared parts first: content types, the root
 * relationships, the presentation, one master, one blank layout and the theme. It then writes, for
 * each slide, its PNG, its relationships and its XML. Slide places the title, picture and footer
 * shapes, using PngSize to keep the picture's aspect and Text, Xfrm and Esc to build the markup.
 * Slide number i is tied to the same i in the content types, the presentation's id list, its
 * relationships and the media name, so those four must stay in step. Footer builds footer lines of
 * the kind Slide reads from PptSlide.Footer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Elvabex.Core {
    /// <summary>A PowerPoint file written by hand: one widescreen slide per sheet, its title on top,
    /// the picture as large as fits, the footer lines at the bottom. Only the parts PowerPoint
    /// needs: the package's content types and relationships, the presentation, one master with
    /// one blank layout and a theme, and the slides with their pictures.</summary>
    public static class Pptx {
        const long SlideW = 12192000, SlideH = 6858000;   // 13.33 x 7.5 in, in EMU
        /// <summary>
        /// English Metric Units per inch; every position and size in the slide XML is in EMU, e.g.
        /// a margin of Inch * 3 / 10 is 274320.
        /// </summary>
        const long Inch = 914400;
        /// <summary>
        /// These namespace URIs are declared as the p, a and r prefixes on the root element of each
        /// part that uses them.
        /// </summary>
        const string P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        const string A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        const string R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        const string Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
        /// <summary>
        /// Content types are this prefix plus a suffix, e.g. "slide+xml" or "slideMaster+xml".
        /// </summary>
        const string Ct = "application/vnd.openxmlformats-officedocument.presentationml.";

        /// <summary>The footer lines of every slide: the project and the date, then the sources
        /// the drawing credits, one after another.</summary>
        public static string[] Footer(string project, DateTime when, IEnumerable<string> sources) {
            // Invariant culture keeps the digits and separators the same whatever the machine's
            // locale is.
            var date = when.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            // A blank or null project leaves only the date on the first line; otherwise the
            // trimmed project and the date are joined by a middle dot.
            var lines = new List<string> { string.IsNullOrWhiteSpace(project) ? date : project.Trim() + " · " + date };
            // Null sources count as none. Each source may hold several credits separated by
            // newlines; these are trimmed, blanks are dropped and repeats are kept once.
            var credits = (sources ?? Enumerable.Empty<string>())
                .SelectMany(s => (s ?? "").Split('\n'))
                .Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
            // All credits go on one line after a Hebrew label; with no credits the footer is just
            // the project/date line.
            if (credits.Count > 0) lines.Add("מקורות: " + string.Join(" · ", credits));
            return lines.ToArray();
        }

        /// <summary>Width and height from a PNG's header; null when the bytes are not a PNG.</summary>
        public static int[] PngSize(byte[] png) {
            // The fixed 8-byte PNG signature.
            byte[] sig = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // 24 bytes is the minimum that reaches the height: 8 of signature, 4 of chunk length,
            // 4 of chunk type, then 4 each of width and height.
            if (png == null || png.Length < 24 || !png.Take(8).SequenceEqual(sig)) return null;
            // The first chunk must be IHDR; its type sits at offset 12, after the 4-byte length.
            if (Encoding.ASCII.GetString(png, 12, 4) != "IHDR") return null;
            // Reads a big-endian 32-bit value. A value with its top bit set comes out negative,
            // which Slide treats as an unknown size.
            int Be(int at) => (png[at] << 24) | (png[at + 1] << 16) | (png[at + 2] << 8) | png[at + 3];
            return new[] { Be(16), Be(20) };
        }

        /// <summary>
        /// Overwrites any file at path. An empty list still yields a valid package with an empty
        /// slide list.
        /// </summary>
        public static void Write(string path, List<PptSlide> slides) {
            using var file = File.Create(path);
            // The zip is disposed before the file stream because declarations are disposed in
            // reverse order, so the archive's directory is written before the file closes.
            using var zip = new ZipArchive(file, ZipArchiveMode.Create);
            // Each entry's writer is disposed before the next entry is created; a ZipArchive in
            // Create mode allows only one entry stream open at a time. The encoding is UTF-8
            // without a BOM, to match the declaration.
            void Put(string name, string xml) {
                using var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                w.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\n" + xml);
            }
            // Every relationship type is formed under the officeDocument relationships namespace.
            // Targets are relative to the folder of the part the rels file belongs to.
            string Rels(params (string Id, string Type, string Target)[] rs) =>
                "<Relationships xmlns=\"" + Rel + "\">" +
                string.Concat(rs.Select(r => "<Relationship Id=\"" + r.Id + "\" Type=\"" + R + "/" + r.Type + "\" Target=\"" + r.Target + "\"/>")) +
                "</Relationships>";

            // Slide i becomes slide{i}.xml with image{i}.png, rId{i+2} in the presentation's rels
            // and slide id 255+i.
            int n = slides.Count;
            // Defaults type the rels, xml and png parts by extension; every other part needs its
            // own Override, including one per slide.
            Put("[Content_Types].xml",
                "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
                "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                "<Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                "<Default Extension=\"png\" ContentType=\"image/png\"/>" +
                "<Override PartName=\"/ppt/presentation.xml\" ContentType=\"" + Ct + "presentation.main+xml\"/>" +
                "<Override PartName=\"/ppt/slideMasters/slideMaster1.xml\" ContentType=\"" + Ct + "slideMaster+xml\"/>" +
                "<Override PartName=\"/ppt/slideLayouts/slideLayout1.xml\" ContentType=\"" + Ct + "slideLayout+xml\"/>" +
                "<Override PartName=\"/ppt/theme/theme1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.theme+xml\"/>" +
                string.Concat(Enumerable.Range(1, n).Select(i =>
                    "<Override PartName=\"/ppt/slides/slide" + i + ".xml\" ContentType=\"" + Ct + "slide+xml\"/>")) +
                "</Types>");
            Put("_rels/.rels", Rels(("rId1", "officeDocument", "ppt/presentation.xml")));

            // Master and layout ids start at 2147483648 and slide ids at 256, the lower bounds
            // PresentationML sets, so the first slide is 256. The notes size is 7.5 x 10 in
            // portrait.
            Put("ppt/presentation.xml",
                "<p:presentation xmlns:a=\"" + A + "\" xmlns:r=\"" + R + "\" xmlns:p=\"" + P + "\">" +
                "<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>" +
                "<p:sldIdLst>" + string.Concat(Enumerable.Range(1, n).Select(i =>
                    "<p:sldId id=\"" + (255 + i) + "\" r:id=\"rId" + (i + 2) + "\"/>")) + "</p:sldIdLst>" +
                "<p:sldSz cx=\"" + SlideW + "\" cy=\"" + SlideH + "\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/>" +
                "</p:presentation>");
            // rId1 and rId2 are taken by the master and the theme, which is why slides start at
            // rId3, matching the r:id values in sldIdLst.
            Put("ppt/_rels/presentation.xml.rels", Rels(
                new[] { ("rId1", "slideMaster", "slideMasters/slideMaster1.xml"), ("rId2", "theme", "theme/theme1.xml") }
                .Concat(Enumerable.Range(1, n).Select(i => ("rId" + (i + 2), "slide", "slides/slide" + i + ".xml"))).ToArray()));

            // The background comes from the theme through bgRef 1001, i.e. the first background
            // fill style, coloured bg1. The clrMap turns bg1 into lt1 (white). The single layout's
            // rId1 is resolved by the master's rels below.
            Put("ppt/slideMasters/slideMaster1.xml",
                "<p:sldMaster xmlns:a=\"" + A + "\" xmlns:r=\"" + R + "\" xmlns:p=\"" + P + "\">" +
                "<p:cSld><p:bg><p:bgRef idx=\"1001\"><a:schemeClr val=\"bg1\"/></p:bgRef></p:bg><p:spTree>" + Group + "</p:spTree></p:cSld>" +
                "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" " +
                "accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>" +
                "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst>" +
                "</p:sldMaster>");
            Put("ppt/slideMasters/_rels/slideMaster1.xml.rels", Rels(
                ("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"), ("rId2", "theme", "../theme/theme1.xml")));
            // A blank layout with an empty shape tree; masterClrMapping makes it reuse the
            // master's colour map.
            Put("ppt/slideLayouts/slideLayout1.xml",
                "<p:sldLayout xmlns:a=\"" + A + "\" xmlns:r=\"" + R + "\" xmlns:p=\"" + P + "\" type=\"blank\" preserve=\"1\">" +
                "<p:cSld name=\"Blank\"><p:spTree>" + Group + "</p:spTree></p:cSld>" +
                "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>");
            Put("ppt/slideLayouts/_rels/slideLayout1.xml.rels", Rels(("rId1", "slideMaster", "../slideMasters/slideMaster1.xml")));
            Put("ppt/theme/theme1.xml", Theme);

            for (int i = 1; i <= n; i++) {
                var s = slides[i - 1];
                // Stored uncompressed because PNG data is already compressed. A null Png gives an
                // empty entry, and Slide then stretches the picture over the whole box.
                using (var img = zip.CreateEntry("ppt/media/image" + i + ".png", CompressionLevel.NoCompression).Open())
                    img.Write(s.Png ?? Array.Empty<byte>());
                // The image must be rId2 here because Slide's blip embeds r:embed="rId2".
                Put("ppt/slides/_rels/slide" + i + ".xml.rels", Rels(
                    ("rId1", "slideLayout", "../slideLayouts/slideLayout1.xml"), ("rId2", "image", "../media/image" + i + ".png")));
                Put("ppt/slides/slide" + i + ".xml", Slide(s));
            }
        }

        /// <summary>The title band on top, the footer band at the bottom and the picture centred
        /// between them, keeping its proportions.</summary>
        static string Slide(PptSlide s) {
            // Worked numbers: margin 274320, title top 228600, title height 640080.
            long margin = Inch * 3 / 10, titleTop = Inch / 4, titleH = Inch * 7 / 10;
            // Each footer line becomes one paragraph, and embedded newlines split a line further;
            // Esc would otherwise drop the newline characters.
            var footer = (s.Footer ?? new string[0]).SelectMany(l => (l ?? "").Split('\n')).ToArray();
            // Room for at least one line is kept even with no footer: a quarter inch per line plus
            // a tenth, e.g. 2 lines give 548640.
            long footH = Math.Max(1, footer.Length) * Inch / 4 + Inch / 10;
            long boxX = margin, boxY = titleTop + titleH + Inch / 10;
            // With a 2-line footer the box is 11643360 wide and 6858000 - 548640 - 137160 - 91440
            // - 960120 = 5120640 tall.
            long boxW = SlideW - 2 * margin, boxH = SlideH - footH - margin / 2 - Inch / 10 - boxY;

            long w = boxW, h = boxH;
            var size = PngSize(s.Png);
            // The scale is the smaller of the two ratios, so the picture fits both ways. For a
            // 2000x1000 PNG, k = min(5821.68, 5120.64) = 5120.64, giving 10241280 x 5120640; x =
            // 274320 + 701040 = 975360.
            if (size != null && size[0] > 0 && size[1] > 0) {
                double k = Math.Min((double)boxW / size[0], (double)boxH / size[1]);
                w = (long)(size[0] * k);
                h = (long)(size[1] * k);
            }
            long x = boxX + (boxW - w) / 2, y = boxY + (boxH - h) / 2;

            // Shape ids within the slide are 1 for the group, 2 for the title, 3 for the picture
            // and 4 for the footer. Text sizes are in hundredths of a point, so 2400 is 24 pt and
            // 1000 is 10 pt.
            return "<p:sld xmlns:a=\"" + A + "\" xmlns:r=\"" + R + "\" xmlns:p=\"" + P + "\"><p:cSld><p:spTree>" + Group +
                Text(2, "Title", margin, titleTop, SlideW - 2 * margin, titleH, new[] { s.Title ?? "" }, 2400, true) +
                "<p:pic><p:nvPicPr><p:cNvPr id=\"3\" name=\"Picture\"/><p:cNvPicPr><a:picLocks noChangeAspect=\"1\"/></p:cNvPicPr><p:nvPr/></p:nvPicPr>" +
                "<p:blipFill><a:blip r:embed=\"rId2\"/><a:stretch><a:fillRect/></a:stretch></p:blipFill>" +
                "<p:spPr>" + Xfrm(x, y, w, h) + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr></p:pic>" +
                Text(4, "Footer", margin, SlideH - footH - margin / 2, SlideW - 2 * margin, footH, footer, 1000, false) +
                "</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>";
        }

        /// <summary>A text box of right-to-left lines, one paragraph each.</summary>
        static string Text(int id, string name, long x, long y, long w, long h, string[] lines, int size, bool bold) {
            // With no lines a single empty paragraph is written, since a text body needs at least
            // one. Each line is right-aligned right-to-left Hebrew, using Arial for both Latin and
            // complex script.
            var paras = lines.Length == 0 ? "<a:p/>" : string.Concat(lines.Select(l =>
                "<a:p><a:pPr algn=\"r\" rtl=\"1\"/><a:r><a:rPr lang=\"he-IL\" sz=\"" + size + "\"" + (bold ? " b=\"1\"" : "") + ">" +
                "<a:latin typeface=\"Arial\"/><a:cs typeface=\"Arial\"/></a:rPr><a:t>" + Esc(l) + "</a:t></a:r></a:p>"));
            // The box has no fill and wraps its text; anchor ctr centres the text vertically in
            // the band.
            return "<p:sp><p:nvSpPr><p:cNvPr id=\"" + id + "\" name=\"" + name + "\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr>" +
                "<p:spPr>" + Xfrm(x, y, w, h) + "<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom><a:noFill/></p:spPr>" +
                "<p:txBody><a:bodyPr wrap=\"square\" rtlCol=\"1\" anchor=\"ctr\"/><a:lstStyle/>" + paras + "</p:txBody></p:sp>";
        }

        /// <summary>
        /// Offset and extent, both in EMU.
        /// </summary>
        static string Xfrm(long x, long y, long w, long h) =>
            "<a:xfrm><a:off x=\"" + x + "\" y=\"" + y + "\"/><a:ext cx=\"" + w + "\" cy=\"" + h + "\"/></a:xfrm>";

        /// <summary>XML text: markup characters escaped, characters XML cannot hold dropped.</summary>
        static string Esc(string s) {
            var sb = new StringBuilder();
            // Control characters below 32 other than tab are dropped, which includes CR and LF.
            // The quote is escaped as well, so the result is also usable inside attribute values.
            foreach (var c in s.Where(c => c >= 32 || c == '\t'))
                sb.Append(c == '&' ? "&amp;" : c == '<' ? "&lt;" : c == '>' ? "&gt;" : c == '"' ? "&quot;" : c.ToString());
            return sb.ToString();
        }

        /// <summary>The shape tree's own group properties, which every tree starts with.</summary>
        const string Group =
            "<p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr>" +
            "<p:grpSpPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"0\" cy=\"0\"/><a:chOff x=\"0\" y=\"0\"/><a:chExt cx=\"0\" cy=\"0\"/></a:xfrm></p:grpSpPr>";

        /// <summary>A plain theme: the colours, Arial for every script, and the three fill, line,
        /// effect and background styles a theme must list.</summary>
        const string Theme =
            "<a:theme xmlns:a=\"" + A + "\" name=\"ELVABEX\"><a:themeElements>" +
            "<a:clrScheme name=\"ELVABEX\">" +
            "<a:dk1><a:srgbClr val=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1>" +
            "<a:dk2><a:srgbClr val=\"1F2937\"/></a:dk2><a:lt2><a:srgbClr val=\"F3F4F6\"/></a:lt2>" +
            "<a:accent1><a:srgbClr val=\"2563EB\"/></a:accent1><a:accent2><a:srgbClr val=\"DC2626\"/></a:accent2>" +
            "<a:accent3><a:srgbClr val=\"16A34A\"/></a:accent3><a:accent4><a:srgbClr val=\"CA8A04\"/></a:accent4>" +
            "<a:accent5><a:srgbClr val=\"7C3AED\"/></a:accent5><a:accent6><a:srgbClr val=\"0891B2\"/></a:accent6>" +
            "<a:hlink><a:srgbClr val=\"2563EB\"/></a:hlink><a:folHlink><a:srgbClr val=\"7C3AED\"/></a:folHlink>" +
            "</a:clrScheme>" +
            "<a:fontScheme name=\"ELVABEX\">" +
            "<a:majorFont><a:latin typeface=\"Arial\"/><a:ea typeface=\"\"/><a:cs typeface=\"Arial\"/></a:majorFont>" +
            "<a:minorFont><a:latin typeface=\"Arial\"/><a:ea typeface=\"\"/><a:cs typeface=\"Arial\"/></a:minorFont>" +
            "</a:fontScheme>" +
            "<a:fmtScheme name=\"ELVABEX\">" +
            "<a:fillStyleLst>" + Fill + Fill + Fill + "</a:fillStyleLst>" +
            "<a:lnStyleLst>" + Line + Line + Line + "</a:lnStyleLst>" +
            "<a:effectStyleLst>" + Effect + Effect + Effect + "</a:effectStyleLst>" +
            "<a:bgFillStyleLst>" + Fill + Fill + Fill + "</a:bgFillStyleLst>" +
            "</a:fmtScheme></a:themeElements><a:objectDefaults/><a:extraClrSchemeLst/></a:theme>";

        /// <summary>
        /// phClr is a placeholder replaced by the colour of whatever refers to the style; each
        /// style list repeats the same entry three times.
        /// </summary>
        const string Fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
        /// <summary>
        /// 6350 EMU is half a point (12700 EMU per point).
        /// </summary>
        const string Line = "<a:ln w=\"6350\"><a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill></a:ln>";
        /// <summary>
        /// An effect style with no effects.
        /// </summary>
        const string Effect = "<a:effectStyle><a:effectLst/></a:effectStyle>";
    }
}
