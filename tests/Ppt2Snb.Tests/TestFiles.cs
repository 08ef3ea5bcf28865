/*
 * TempFolder makes a uniquely named folder under the temp directory for one test, joins file names
 * onto it, and deletes it with all its contents on Dispose. Pptx writes a small PresentationML
 * package into it: a presentation part listing the slide ids, its relationships to the slide
 * parts, and one slide part per entry holding its first string. For entries with more strings it
 * adds a relationship to a notes slide whose body placeholder holds one paragraph per further
 * string.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;

namespace FenroVik.Bambook.Ppt2Snb.Tests {
    /// <summary>
    /// A fresh folder for one test's files, removed at the end.
    /// </summary>
    internal sealed class TempFolder : IDisposable {
        /// <summary>
        /// Prefix declarations shared by every presentation, slide and notes part written below.
        /// </summary>
        private const string Namespaces = "xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
        /// <summary>
        /// Format string whose {0} takes the Relationship elements of a part.
        /// </summary>
        private const string Rels = "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">{0}</Relationships>";

        public TempFolder() {
            // The prefix keeps the name from parsing as a GUID, so these folders stay out of the
            // GUID-folder check in SnbFileTests.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ppt2snb-tests-" + Guid.NewGuid());
            Directory.CreateDirectory(Path);
        }

        public string Path { get; private set; }

        public string File(string name) {
            return System.IO.Path.Combine(Path, name);
        }

        public void Dispose() {
            Directory.Delete(Path, true);
        }

        /// <summary>
        /// Writes a .pptx with one slide per entry: the slide's text, then its notes paragraphs;
        /// an entry of one string makes a slide without notes.
        /// </summary>
        public string Pptx(string name, params string[][] slides) {
            var path = File(name);
            using(var zip = ZipFile.Open(path, ZipArchiveMode.Create)) {
                // SecurityElement.Escape turns XML special characters in the text into entities.
                Func<string, string> textBody = text => "<p:txBody><a:p><a:r><a:t>" + SecurityElement.Escape(text) + "</a:t></a:r></a:p></p:txBody>";
                Action<string, string> part = (entryName, xml) => {
                    using(var writer = new StreamWriter(zip.CreateEntry(entryName).Open()))
                        writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
                };
                // Slide ids start at 256, the least PresentationML allows, and each is paired with
                // the relationship id of the same number.
                part("ppt/presentation.xml", "<p:presentation " + Namespaces + "><p:sldIdLst>"
                    + string.Concat(slides.Select((s, i) => string.Format("<p:sldId id=\"{0}\" r:id=\"rId{0}\"/>", 256 + i))) + "</p:sldIdLst></p:presentation>");
                // Relationship rId256 targets slide1.xml, rId257 targets slide2.xml and so on,
                // matching the 1-based loop below.
                part("ppt/_rels/presentation.xml.rels", string.Format(Rels, string.Concat(slides.Select((s, i) => string.Format(
                    "<Relationship Id=\"rId{0}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/slide\" Target=\"slides/slide{1}.xml\"/>", 256 + i, i + 1)))));
                for(int i = 1; i <= slides.Length; i++) {
                    var slide = slides[i - 1];
                    part("ppt/slides/slide" + i + ".xml", "<p:sld " + Namespaces + "><p:cSld><p:spTree><p:sp>" + textBody(slide[0]) + "</p:sp></p:spTree></p:cSld></p:sld>");
                    if(slide.Length == 1)
                        continue;
                    // Each slide's own relationship part links rId1 to its notes slide of the same
                    // number.
                    part("ppt/slides/_rels/slide" + i + ".xml.rels", string.Format(Rels,
                        "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/notesSlide\" Target=\"../notesSlides/notesSlide" + i + ".xml\"/>"));
                    part("ppt/notesSlides/notesSlide" + i + ".xml", "<p:notes " + Namespaces + "><p:cSld><p:spTree>"
                        + "<p:sp><p:nvSpPr><p:cNvPr id=\"2\" name=\"Slide Image\"/><p:cNvSpPr/><p:nvPr><p:ph type=\"sldImg\"/></p:nvPr></p:nvSpPr></p:sp>"
                        + "<p:sp><p:nvSpPr><p:cNvPr id=\"3\" name=\"Notes\"/><p:cNvSpPr/><p:nvPr><p:ph type=\"body\" idx=\"1\"/></p:nvPr></p:nvSpPr><p:txBody>"
                        + string.Concat(slide.Skip(1).Select(p => "<a:p><a:r><a:t>" + SecurityElement.Escape(p) + "</a:t></a:r></a:p>")) + "</p:txBody></p:sp>"
                        + "</p:spTree></p:cSld></p:notes>");
                }
            }
            return path;
        }
    }
}
