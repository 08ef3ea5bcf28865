using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenroVik.Bambook.Ppt2Snb.Tests {
    /// <summary>
    /// Drives the window as a user would: its controls by name, its modal dialogs answered from a timer.
    /// </summary>
    internal static class Ui {
        public static T Get<T>(object window, string name) {
            return (T)window.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
        }

        public static void Call(object window, string name, params object[] args) {
            window.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, args);
        }

        /// <summary>
        /// Answers the next dialog that opens over the main window, once.
        /// </summary>
        public static void WhenDialogOpens(Action<Form> answer) {
            var timer = new System.Windows.Forms.Timer { Interval = 20 };
            timer.Tick += (s, e) => {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainWindow) && f.Visible);
                if(dialog == null)
                    return;
                timer.Dispose();
                answer(dialog);
            };
            timer.Start();
        }

        /// <summary>
        /// Answers the next message box; the list gets its text once it is answered.
        /// </summary>
        public static List<string> AnswerMessageBox(DialogResult answer) {
            var texts = new List<string>();
            WhenDialogOpens(box => {
                texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.DialogResult = answer;
            });
            return texts;
        }

        public static void Click(Form dialog, string buttonText) {
            dialog.Controls.OfType<Button>().First(b => b.Text == buttonText).PerformClick();
        }

        public static void PumpUntil(Func<bool> done) {
            var watch = Stopwatch.StartNew();
            while(!done()) {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(60), "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        public static MainWindow Open() {
            // The window's own message loop would install this; the worker reports through it.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            var window = new MainWindow();
            window.Show();
            return window;
        }
    }
}
