/*
 * Saves and loads SnbFile books and inspects the archives through BambookSdk. The helpers build a
 * chapter from paragraphs, unpack the first chapter's body, and list GUID-named folders in the
 * temp directory, whose lists before and after failed saves must match. Tests cover the progress
 * stages Save reports, reuse of a shared image, how image paths are numbered, failures, a full
 * round trip through Load, and a file that is no archive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using FenroVik.Bambook.Snb;
using Xunit;

namespace FenroVik.Bambook.Ppt2Snb.Tests {
    public class SnbFileTests {
        private static SnbChapter Chapter(string title, params SnbParagraph[] paragraphs) {
            var chapter = new SnbChapter(title);
            chapter.Paragraphs.AddRange(paragraphs);
            return chapter;
        }

        private static XElement UnpackChapterBody(TempFolder folder, string snb) {
            // The first chapter is stored as snbc/c1.snbc; only its body element is returned.
            Assert.Equal(BambookSdk.Result.Success, BambookSdk.UnpackFileFromSnb(snb, "snbc/c1.snbc", folder.File("c1.snbc")));
            return XDocument.Load(folder.File("c1.snbc")).Root.Element("body");
        }

        private static string[] GuidFoldersInTemp() {
            Guid guid;
            // Only names that parse as a GUID count, so TempFolder's prefixed folders are left
            // out.
            return Directory.GetDirectories(Path.GetTempPath()).Where(d => Guid.TryParse(Path.GetFileName(d), out guid)).ToArray();
        }

        [Fact]
        public void SaveReportsItsStagesAndWritesAnImageUsedTwiceOnce() {
            using(var folder = new TempFolder()) {
                var image = new Bitmap(4, 3);
                var book = new SnbFile();
                book.Chapters.Add(Chapter("One", new SnbImageParagraph(image), new SnbTextParagraph("t"), new SnbImageParagraph(image)));
                var stages = new List<string>();

                book.Save(folder.File("book.snb"), (p, chapter, n, total) => stages.Add(p + " " + chapter + " " + n + "/" + total));

                // The same bitmap in both image paragraphs is saved once, so the images stage
                // reports 1 of 1, and only the chapters stage names chapter 1.
                Assert.Equal(new[] { "Initializing 0 0/0", "SavingChapters 1 0/0", "SavingImages 0 1/1", "SavingTocSnbf 0 0/0",
                    "SavingBookSnbf 0 0/0", "Packing 0 0/0", "Verifying 0 0/0" }, stages);
                Assert.Equal(new[] { "img:1.png", "text:t", "img:1.png" },
                    UnpackChapterBody(folder, folder.File("book.snb")).Elements().Select(p => p.Name + ":" + p.Value));
                Assert.Equal(BambookSdk.Result.Success, BambookSdk.UnpackFileFromSnb(folder.File("book.snb"), "snbc/images/1.png", folder.File("1.png")));
            }
        }

        /// <summary>
        /// With 12 images the names are two digits, so the seventh is 07.png; with 120 they are
        /// three digits and the leading one becomes a folder, giving 0\07.png.
        /// </summary>
        [Theory]
        [InlineData(12, "07.png")]
        [InlineData(120, "0\\07.png")]
        public void ImagePathsArePaddedAndGroupedByTwoDigits(int count, string seventh) {
            using(var folder = new TempFolder()) {
                var book = new SnbFile();
                book.Chapters.Add(Chapter("One", Enumerable.Range(0, count).Select(i => new SnbImageParagraph(new Bitmap(1, 1))).ToArray()));

                book.Save(folder.File("book.snb"), null);

                // ElementAt(6) is the seventh img element, read from the chapter and then unpacked
                // by that path.
                Assert.Equal(seventh, UnpackChapterBody(folder, folder.File("book.snb")).Elements("img").ElementAt(6).Value);
                Assert.Equal(BambookSdk.Result.Success, BambookSdk.UnpackFileFromSnb(folder.File("book.snb"), "snbc/images/" + seventh, folder.File("7.png")));
            }
        }

        /// <summary>
        /// A paragraph type Save does not handle, which must make it throw NotSupportedException.
        /// </summary>
        private class OtherParagraph : SnbParagraph { }

        [Fact]
        public void SaveFailuresThrowAndLeaveNoTempFolder() {
            using(var folder = new TempFolder()) {
                var before = GuidFoldersInTemp();
                var book = new SnbFile();
                book.Chapters.Add(Chapter("One", new SnbTextParagraph("t")));

                // The packer cannot write a file where a folder stands.
                var ex = Assert.Throws<BambookSdkResultException>(() => book.Save(folder.Path, null));
                Assert.Equal(BambookSdk.Result.IOError, ex.Result);
                book.Chapters[0].Paragraphs.Add(new OtherParagraph());
                Assert.Throws<NotSupportedException>(() => book.Save(folder.File("book.snb"), null));

                // Neither failure may leave a GUID-named working folder in the temp directory.
                Assert.Equal(before, GuidFoldersInTemp());
            }
        }

        [Fact]
        public void LoadReadsBackWhatSaveWrote() {
            using(var folder = new TempFolder()) {
                var shared = new Bitmap(3, 2);
                shared.SetPixel(1, 1, Color.Red);
                // Explicit 30 by 20 sizes survive the round trip; a zero Width makes both values
                // read back as 0.
                var sized = new SnbImageParagraph(shared) { Width = 30, Height = 20 };
                var unsized = new SnbImageParagraph(new Bitmap(5, 5)) { Width = 0 };
                var saved = new SnbFile { Name = "Book", Author = "Someone", Publisher = "P", Abstract = "About" };
                saved.Chapters.Add(Chapter("First", new SnbTextParagraph("Hello"), sized, unsized));
                saved.Chapters.Add(Chapter("Second", new SnbImageParagraph(shared), new SnbTextParagraph("Bye")));
                saved.Save(folder.File("book.snb"), null);

                var loaded = new SnbFile();
                loaded.Load(folder.File("book.snb"));

                Assert.Equal(new[] { "Book", "Someone", "", "P", "", "About", saved.CreatedTime.ToString("yyyy-MM-dd HH:mm") },
                    new[] { loaded.Name, loaded.Author, loaded.Copyright, loaded.Publisher, loaded.Generator, loaded.Abstract, loaded.CreatedTime.ToString("yyyy-MM-dd HH:mm") });
                Assert.Equal(new[] { "First:text Hello|img 30x20|img 0x0", "Second:img 3x2|text Bye" }, loaded.Chapters.Select(c => c.Title + ":" + string.Join("|", c.Paragraphs.Select(p =>
                    p is SnbTextParagraph ? "text " + ((SnbTextParagraph)p).Text : "img " + ((SnbImageParagraph)p).Width + "x" + ((SnbImageParagraph)p).Height))));
                var first = (SnbImageParagraph)loaded.Chapters[0].Paragraphs[1];
                // The shared bitmap is stored once, so loading gives both paragraphs the same
                // Image object.
                Assert.Same(first.Image, ((SnbImageParagraph)loaded.Chapters[1].Paragraphs[0]).Image);
                Assert.Equal(Color.Red.ToArgb(), ((Bitmap)first.Image).GetPixel(1, 1).ToArgb());
                // A paragraph read back as 0x0 still holds its 5 by 5 picture.
                Assert.Equal(new Size(5, 5), ((SnbImageParagraph)loaded.Chapters[0].Paragraphs[2]).Image.Size);
            }
        }

        [Fact]
        public void LoadRefusesAFileThatIsNoArchive() {
            using(var folder = new TempFolder()) {
                File.WriteAllText(folder.File("book.snb"), "not an archive");

                var ex = Assert.Throws<BambookSdkResultException>(() => new SnbFile().Load(folder.File("book.snb")));

                // Plain text in place of an archive is refused with InvalidFile.
                Assert.Equal(BambookSdk.Result.InvalidFile, ex.Result);
            }
        }
    }
}
