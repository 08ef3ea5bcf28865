/*
 * Opens decks built by TempFolder.Pptx with PPTFile and checks what EnumSimpleSlides yields. That
 * is one picture per slide at the requested size with its notes text, no leftover temp files, size
 * checks that fire only once enumeration starts, and a COMException for files that are not
 * presentations.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using FenroVik.MicrosoftOffice.PowerPoint;
using Xunit;

namespace FenroVik.Bambook.Ppt2Snb.Tests {
    public class PPTFileTests {
        [Fact]
        public void EachSlideGivesAPictureOfTheAskedSizeAndItsNotes() {
            using(var folder = new TempFolder()) {
                var ppt = new PPTFile(folder.Pptx("deck.pptx", new[] { "One", "a", "b" }, new[] { "Two" }, new[] { "Three", "c" }));
                // Counts temp files before enumerating, so an equal count afterwards shows the
                // exported pictures left none behind.
                var tempFiles = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length;

                var slides = ppt.EnumSimpleSlides(700, 540).ToList();

                Assert.Equal(3, ppt.SlidesCount);
                // Notes paragraphs are joined with Environment.NewLine; a slide without notes
                // gives an empty string.
                Assert.Equal(new[] { "a" + Environment.NewLine + "b", "", "c" }, slides.Select(s => s.Notes));
                Assert.All(slides, s => Assert.Equal(new Size(700, 540), s.Picture.Size));
                // The exported pictures are copied, and their temp files deleted.
                Assert.Equal(tempFiles, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp").Length);
            }
        }

        [Fact]
        public void NegativeSizesAreRefusedWhenEnumerationStarts() {
            using(var folder = new TempFolder()) {
                var ppt = new PPTFile(folder.Pptx("deck.pptx", new[] { "One" }));
                // The call itself does not throw; the range check runs when First starts the
                // enumeration.
                var slides = ppt.EnumSimpleSlides(700, -1);

                Assert.Throws<ArgumentOutOfRangeException>(() => slides.First());
                Assert.Throws<ArgumentOutOfRangeException>(() => ppt.EnumSimpleSlides(-1, 540).First());
            }
        }

        [Fact]
        public void AFileThatIsNoPresentationThrowsCOMException() {
            using(var folder = new TempFolder()) {
                File.WriteAllBytes(folder.File("old.ppt"), new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 });
                using(var zip = ZipFile.Open(folder.File("empty.pptx"), ZipArchiveMode.Create))
                    zip.CreateEntry("readme.txt");

                // Both files must fail to open with a COMException rather than another error.
                Assert.Throws<COMException>(() => new PPTFile(folder.File("old.ppt")));
                Assert.Throws<COMException>(() => new PPTFile(folder.File("empty.pptx")));
            }
        }
    }
}
