// Stand-in for PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint and the
// MsoTriState of Microsoft.Office.Core). PowerPoint is a host program driven by COM, which cannot
// run here. This stand-in holds only the members that SlideFile.cs calls, and reads .pptx files
// (zips of Office Open XML) itself. Export draws the slide's own text on a white picture in place
// of PowerPoint's renderer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace Microsoft.Office.Core {
    public enum MsoTriState {
        msoTrue = -1,
        msoFalse = 0,
    }
}

namespace Microsoft.Office.Interop.PowerPoint {
    using Microsoft.Office.Core;

    public class ApplicationClass {
        public ApplicationClass() {
            Presentations = new Presentations();
        }

        public Presentations Presentations { get; private set; }
    }

    public class Presentations {
        private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
        private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
        private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

        /// <summary>
        /// Reads the whole file at once; the presentation keeps no handle on it.
        /// </summary>
        public Presentation Open(string FileName, MsoTriState ReadOnly, MsoTriState Untitled, MsoTriState WithWindow) {
            // The ReadOnly, Untitled and WithWindow arguments are ignored in this stub, while
            // PowerPoint honours them, for example opening the file read-only or without a window.
            try {
                using(var zip = ZipFile.OpenRead(FileName)) {
                    var slides = new List<Slide>();
                    var presentation = Part(zip, "ppt/presentation.xml");
                    var presentationRels = Relationships(zip, "ppt/presentation.xml");
                    foreach(var sldId in presentation.Root.Element(P + "sldIdLst").Elements(P + "sldId")) {
                        string slidePath = presentationRels[(string)sldId.Attribute(R + "id")].Item2;
                        var slideRels = Relationships(zip, slidePath);
                        var notes = slideRels.Values.FirstOrDefault(rel => rel.Item1.EndsWith("/notesSlide"));
                        var placeholders = notes == null
                            // A slide without notes still has PowerPoint's notes page: the slide image, then an empty body.
                            ? new List<Shape> { new Shape(""), new Shape("") }
                            : Part(zip, notes.Item2).Descendants(P + "sp")
                                .Where(sp => sp.Elements(P + "nvSpPr").Elements(P + "nvPr").Elements(P + "ph").Any())
                                .Select(sp => new Shape(Text(sp))).ToList();
                        slides.Add(new Slide(Text(Part(zip, slidePath).Root), placeholders));
                    }
                    return new Presentation(new Slides(slides));
                }
            }
            catch(UnauthorizedAccessException) {
                throw;
            }
            catch(Exception ex) {
                throw new COMException(string.Format("PowerPoint could not open {0}: {1}", FileName, ex.Message), ex);
            }
        }

        private static XDocument Part(ZipArchive zip, string path) {
            var entry = zip.GetEntry(path);
            if(entry == null)
                throw new InvalidDataException("The part " + path + " is missing.");
            using(var stream = entry.Open())
                return XDocument.Load(stream);
        }

        /// <summary>
        /// Maps each relationship id of a part to its type and the full path of its target.
        /// </summary>
        private static Dictionary<string, Tuple<string, string>> Relationships(ZipArchive zip, string partPath) {
            var folder = partPath.Substring(0, partPath.LastIndexOf('/') + 1);
            var relsPath = folder + "_rels/" + partPath.Substring(folder.Length) + ".rels";
            var map = new Dictionary<string, Tuple<string, string>>();
            if(zip.GetEntry(relsPath) == null)
                return map;
            foreach(var rel in Part(zip, relsPath).Root.Elements(Rel + "Relationship")) {
                var target = (string)rel.Attribute("Target");
                var segments = new List<string>((target.StartsWith("/") ? target.Substring(1) : folder + target).Split('/'));
                for(int i = 0; i < segments.Count; i++) {
                    if(segments[i] == "..") {
                        segments.RemoveRange(i - 1, 2);
                        i -= 2;
                    }
                }
                map[(string)rel.Attribute("Id")] = Tuple.Create((string)rel.Attribute("Type"), string.Join("/", segments));
            }
            return map;
        }

        /// <summary>
        /// The paragraphs' text with a lone carriage return between paragraphs, as PowerPoint gives it.
        /// </summary>
        private static string Text(XContainer container) {
            return string.Join("\r", container.Descendants(A + "p").Select(p => string.Concat(p.Descendants(A + "t").Select(t => t.Value))));
        }
    }

    public class Presentation {
        internal Presentation(Slides slides) {
            Slides = slides;
        }

        public Slides Slides { get; private set; }
    }

    public class Slides : IEnumerable {
        private readonly List<Slide> _slides;

        internal Slides(List<Slide> slides) {
            _slides = slides;
        }

        public int Count {
            get { return _slides.Count; }
        }

        public IEnumerator GetEnumerator() {
            return _slides.GetEnumerator();
        }
    }

    public class Slide {
        private readonly string _text;

        internal Slide(string text, List<Shape> notesPlaceholders) {
            _text = text;
            NotesPage = new SlideRange(new Shapes(new Placeholders(notesPlaceholders)));
        }

        public SlideRange NotesPage { get; private set; }

        /// <summary>
        /// Writes a white PNG of exactly width by height with the slide's text drawn on it.
        /// </summary>
        public void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight) {
            // FilterName is ignored, and the picture is always saved as PNG, while PowerPoint
            // chooses the graphics format from the filter name.
            using(var bitmap = new Bitmap(ScaleWidth, ScaleHeight)) {
                using(var graphics = Graphics.FromImage(bitmap)) {
                    graphics.Clear(Color.White);
                    using(var font = new Font(FontFamily.GenericSansSerif, 24))
                        graphics.DrawString(_text, font, Brushes.Black, new RectangleF(0, 0, ScaleWidth, ScaleHeight));
                }
                bitmap.Save(FileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }

    public class SlideRange {
        internal SlideRange(Shapes shapes) {
            Shapes = shapes;
        }

        public Shapes Shapes { get; private set; }
    }

    public class Shapes {
        internal Shapes(Placeholders placeholders) {
            Placeholders = placeholders;
        }

        public Placeholders Placeholders { get; private set; }
    }

    public class Placeholders {
        private readonly List<Shape> _shapes;

        internal Placeholders(List<Shape> shapes) {
            _shapes = shapes;
        }

        /// <summary>
        /// One-based, as in PowerPoint.
        /// </summary>
        public Shape this[int index] {
            get { return _shapes[index - 1]; }
        }
    }

    public class Shape {
        internal Shape(string text) {
            TextFrame = new TextFrame(new TextRange(text));
        }

        public TextFrame TextFrame { get; private set; }
    }

    public class TextFrame {
        internal TextFrame(TextRange textRange) {
            TextRange = textRange;
        }

        public TextRange TextRange { get; private set; }
    }

    public class TextRange {
        internal TextRange(string text) {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
