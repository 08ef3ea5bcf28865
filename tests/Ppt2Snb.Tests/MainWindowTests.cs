/*
 * Drives MainWindow through its private controls and methods, reached by reflection in Ui. It
 * answers the window's modal dialogs and message boxes from timers that fire while the click that
 * opened them is still blocked, so each answer must be queued before that click. Tests add files
 * through the file dialog or the private AddFiles method, set the output box and click Start.
 * Convert then pumps messages until the BackgroundWorker stops and Start is enabled again, and the
 * outputs are checked through BambookSdk and SnbFile.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using FenroVik.Bambook.Snb;
using Xunit;

namespace FenroVik.Bambook.Ppt2Snb.Tests {
    public class MainWindowTests {
        [Fact]
        public void StartShowsTheTitleWithTheProgressHidden() {
            // Both flags start at true, the failing value, so a timer that never finds the window
            // leaves the asserts failing instead of passing.
            string caption = null;
            bool progressShown = true, labelShown = true;
            // A Windows Forms timer ticks on the message loop that Main starts, so it polls from
            // inside that loop.
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => {
                var window = Application.OpenForms.OfType<MainWindow>().FirstOrDefault();
                if(window == null)
                    return;
                // Disposed first so that no later tick runs; closing the window is what lets the
                // blocking Invoke below return.
                timer.Dispose();
                caption = window.Text;
                progressShown = Ui.Get<ToolStripProgressBar>(window, "prgProgress").Visible;
                labelShown = Ui.Get<ToolStripStatusLabel>(window, "lblProgress").Visible;
                window.Close();
            };
            timer.Start();
            // Main is private, static and parameterless; the call blocks until the timer closes
            // the window.
            typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.False(string.IsNullOrEmpty(Program.Title));
            Assert.Equal(Program.Title, caption);
            Assert.False(progressShown);
            Assert.False(labelShown);
        }

        [Fact]
        public void AddListsEachChosenFileWithItsFolder() {
            using(var folder = new TempFolder())
            using(var window = Ui.Open()) {
                File.WriteAllText(folder.File("a.pptx"), "");
                File.WriteAllText(folder.File("b.pptx"), "");
                // Points the dialog at the folder, so the bare names typed below resolve there.
                Ui.Get<OpenFileDialog>(window, "dlgOpenPpt").InitialDirectory = folder.Path;
                // Queued before the click, since PerformClick stays inside the dialog until it
                // closes.
                Ui.WhenDialogOpens(dialog => {
                    // The editable combo box is the dialog's file name box; two quoted names
                    // choose both files at once.
                    dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = "\"a.pptx\" \"b.pptx\"";
                    Ui.Click(dialog, "Open");
                });
                Ui.Get<ToolStripButton>(window, "btnAddInputFile").PerformClick();

                var rows = Ui.Get<ListView>(window, "lstInputFiles").Items.Cast<ListViewItem>();
                // The second column holds the folder; sorting makes the check independent of row
                // order.
                Assert.Equal(new[] { "a.pptx|" + folder.Path, "b.pptx|" + folder.Path }, rows.Select(r => r.Text + "|" + r.SubItems[1].Text).OrderBy(r => r));
            }
        }

        [Fact]
        public void RemoveTakesTheSelectedRowsAndIsEnabledOnlyWithASelection() {
            using(var window = Ui.Open()) {
                // The array is cast to object so it reaches AddFiles as one argument; otherwise
                // the params object[] of Call would take the string[] as its whole argument list.
                Ui.Call(window, "AddFiles", (object)new[] { "/x/a.pptx", "/x/b.pptx", "/x/c.pptx" });
                var list = Ui.Get<ListView>(window, "lstInputFiles");
                var remove = Ui.Get<ToolStripButton>(window, "btnRemoveInputFile");
                // Selecting and then clearing a row shows that Remove follows each selection
                // change, not just the first.
                list.Items[1].Selected = true;
                list.Items[1].Selected = false;
                Assert.False(remove.Enabled);

                list.Items[0].Selected = true;
                list.Items[2].Selected = true;
                Assert.True(remove.Enabled);
                remove.PerformClick();

                Assert.Equal(new[] { "b.pptx" }, list.Items.Cast<ListViewItem>().Select(r => r.Text));
                Assert.False(remove.Enabled);
            }
        }

        [Fact]
        public void BrowsePutsTheChosenFolderIntoTheOutputBox() {
            using(var folder = new TempFolder())
            using(var window = Ui.Open()) {
                Ui.Get<FolderBrowserDialog>(window, "dlgOpenOutputDir").SelectedPath = folder.Path;
                Ui.WhenDialogOpens(dialog => Ui.Click(dialog, "OK"));
                Ui.Get<Button>(window, "btnBrowseOutputDir").PerformClick();

                Assert.Equal(folder.Path, Ui.Get<TextBox>(window, "txtOutputDir").Text);
            }
        }

        [Fact]
        public void StartRefusesWithoutFilesOrOutputFolder() {
            using(var folder = new TempFolder())
            using(var window = Ui.Open()) {
                var start = Ui.Get<Button>(window, "btnStart");
                // The returned list is filled only when the box is answered, so it is checked
                // after the click.
                var said = Ui.AnswerMessageBox(DialogResult.OK);
                start.PerformClick();
                Assert.Equal(new[] { "未添加任何文件。" }, said);

                Ui.Call(window, "AddFiles", (object)new[] { folder.File("a.pptx") });
                // Whitespace alone counts as no output folder, giving the box that says none was
                // given.
                Ui.Get<TextBox>(window, "txtOutputDir").Text = "  ";
                said = Ui.AnswerMessageBox(DialogResult.OK);
                start.PerformClick();
                Assert.Equal(new[] { "未提供输出目录。" }, said);

                // Declining to create a missing output folder starts nothing either.
                Ui.Get<TextBox>(window, "txtOutputDir").Text = folder.File("out");
                // The folder does not exist, so Start asks whether to create it; answering No must
                // leave it uncreated.
                said = Ui.AnswerMessageBox(DialogResult.No);
                start.PerformClick();
                Assert.Equal(new[] { folder.File("out") + " 目录不存在，是否创建？" }, said);
                Assert.False(Directory.Exists(folder.File("out")));

                Assert.False(Ui.Get<System.ComponentModel.BackgroundWorker>(window, "backgroundWorker").IsBusy);
                Assert.Equal("开始(&S)", start.Text);
            }
        }

        /// <summary>
        /// Clicks Start with the given files and output folder, and waits for the run to end.
        /// </summary>
        private static string Convert(MainWindow window, string outputDir, params string[] files) {
            Ui.Call(window, "AddFiles", (object)files);
            Ui.Get<TextBox>(window, "txtOutputDir").Text = outputDir;
            var worker = Ui.Get<System.ComponentModel.BackgroundWorker>(window, "backgroundWorker");
            Ui.Get<Button>(window, "btnStart").PerformClick();
            // Waits on both the worker and the button, so the window's end-of-run handling is done
            // before the log is read.
            Ui.PumpUntil(() => !worker.IsBusy && Ui.Get<Button>(window, "btnStart").Enabled);
            // Clears the list so that a later call in the same test converts only the files passed
            // to it.
            Ui.Get<ListView>(window, "lstInputFiles").Items.Clear();
            return Ui.Get<RichTextBox>(window, "txtProgress").Text;
        }

        [Fact]
        public void StartConvertsEachFileIntoABookOfItsSlidesAndNotes() {
            using(var folder = new TempFolder())
            using(var window = Ui.Open()) {
                // Three slides: One with notes a and b, Two with no notes, and Three with notes c.
                var deck = folder.Pptx("deck.pptx", new[] { "One", "a", "b" }, new[] { "Two" }, new[] { "Three", "c" });
                var other = folder.Pptx("other.pptx", new[] { "Only", "n" });

                var said = Ui.AnswerMessageBox(DialogResult.Yes);
                var log = Convert(window, folder.File("out"), deck, other);

                Assert.Equal(new[] { folder.File("out") + " 目录不存在，是否创建？" }, said);
                Assert.Contains("正在处理：" + deck, log);
                Assert.Contains("正在处理：" + other, log);
                Assert.Contains("2 成功。", log);
                var snb = folder.File("out/deck.pptx.snb");
                Assert.Equal(BambookSdk.Result.Success, BambookSdk.VerifySnbFile(snb));
                Assert.True(File.Exists(folder.File("out/other.pptx.snb")));
                // Every member is unpacked to the same path, so only each result counts; one
                // picture per slide gives images 1 to 3.
                foreach(var member in new[] { "snbf/book.snbf", "snbf/toc.snbf", "snbc/images/1.png", "snbc/images/2.png", "snbc/images/3.png" })
                    Assert.Equal(BambookSdk.Result.Success, BambookSdk.UnpackFileFromSnb(snb, member, folder.File("member")));
                Assert.Equal(BambookSdk.Result.Success, BambookSdk.UnpackFileFromSnb(snb, "snbc/c1.snbc", folder.File("c1.snbc")));
                var chapter = XDocument.Load(folder.File("c1.snbc")).Root;
                Assert.Equal("deck.pptx", chapter.Element("head").Element("title").Value);
                // Each slide gives its picture, then a text paragraph only if it has notes, with
                // its notes paragraphs joined by a newline; Two therefore gives only img:2.png.
                Assert.Equal(new[] { "img:1.png", "text:a\nb", "img:2.png", "img:3.png", "text:c" },
                    chapter.Element("body").Elements().Select(p => p.Name + ":" + p.Value));

                var book = new SnbFile();
                book.Load(snb);
                var pictures = book.Chapters[0].Paragraphs.OfType<SnbImageParagraph>().Select(p => p.Image.Size);
                Assert.Equal(Enumerable.Repeat(new System.Drawing.Size(700, 540), 3), pictures);
            }
        }

        [Fact]
        public void AnExistingOutputIsAnErrorUnlessOverwriteIsChecked() {
            using(var folder = new TempFolder())
            using(var window = Ui.Open()) {
                var deck = folder.Pptx("deck.pptx", new[] { "One", "a" });
                var other = folder.Pptx("other.pptx", new[] { "Only" });
                Directory.CreateDirectory(folder.File("out"));
                File.WriteAllText(folder.File("out/deck.pptx.snb"), "old");

                var log = Convert(window, folder.File("out"), deck, other);
                Assert.Contains("错误：文件已存在。", log);
                Assert.Contains("1 成功。", log);
                Assert.Contains("1 错误。", log);
                Assert.Equal("old", File.ReadAllText(folder.File("out/deck.pptx.snb")));
                Assert.True(File.Exists(folder.File("out/other.pptx.snb")));

                // With overwrite checked, both files convert again even though both outputs now
                // exist, and deck's output now verifies as a book.
                Ui.Get<CheckBox>(window, "chkOverride").Checked = true;
                log = Convert(window, folder.File("out"), deck, other);
                Assert.Contains("2 成功。", log);
                Assert.Equal(BambookSdk.Result.Success, BambookSdk.VerifySnbFile(folder.File("out/deck.pptx.snb")));
            }
        }

        [Fact]
        public void CancelStopsTheRunAndCountsWhatIsLeft() {
            using(var folder = new TempFolder())
            using(var window = Ui.Open()) {
                // Four decks of eight slides, each with notes, give enough work that the run is
                // still going when Cancel is clicked.
                var slides = Enumerable.Range(1, 8).Select(i => new[] { "Slide " + i, "notes " + i }).ToArray();
                var files = Enumerable.Range(1, 4).Select(i => folder.Pptx("deck" + i + ".pptx", slides)).ToArray();
                Ui.Call(window, "AddFiles", (object)files);
                Ui.Get<TextBox>(window, "txtOutputDir").Text = folder.Path;
                var start = Ui.Get<Button>(window, "btnStart");
                start.PerformClick();
                Assert.Equal("取消(&C)", start.Text);

                var said = Ui.AnswerMessageBox(DialogResult.Yes);
                start.PerformClick();
                var worker = Ui.Get<System.ComponentModel.BackgroundWorker>(window, "backgroundWorker");
                Ui.PumpUntil(() => !worker.IsBusy && start.Enabled);

                var log = Ui.Get<RichTextBox>(window, "txtProgress").Text;
                Assert.Equal(new[] { "是否要停止转换？" }, said);
                Assert.Contains("操作已取消。", log);
                // How many files are still unprocessed depends on how far the worker got, so any
                // count from 1 to 4 is accepted.
                Assert.Matches(@"[1-4] 未处理。", log);
                Assert.Equal("开始(&S)", start.Text);

                // A run that ends while the question is open leaves Start usable after a Yes.
                start.PerformClick();
                // The answer waits inside the open question until the worker has finished, and
                // only then says Yes.
                Ui.WhenDialogOpens(box => {
                    Ui.PumpUntil(() => !worker.IsBusy);
                    box.DialogResult = DialogResult.Yes;
                });
                start.PerformClick();
                // After a Yes to a run that had already ended, Start is left enabled.
                Assert.True(start.Enabled);
            }
        }
    }
}
