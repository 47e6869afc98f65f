/*
 * Tests drive Form1 through DropForm, which raises the form's own drag-and-drop handler with a
 * file list, so no real drag is needed. Modal message boxes would block a test, so a UI-thread
 * timer records each box's caption in a shared list and closes it, and tests assert on those
 * captions. Batch drops files, grabs the single ProgressDialog, runs a check while it is shown,
 * then pumps messages until exactly one "Done" box has appeared. Each test gets a fresh instance,
 * whose Dispose stops the timer and disposes every open form.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Two forms built on two threads crash Mono's WinForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace jxr2jpg.Tests
{
    /// <summary>
    /// Raises drag-and-drop through Form1's own OnDragDrop.
    /// </summary>
    public class DropForm : Form1
    {
        public void Drop(params string[] files)
        {
            // OnDragDrop is protected, so it can only be reached from a subclass; the DataObject
            // carries the paths under the FileDrop format, with both allowed and actual effect set
            // to Copy.
            OnDragDrop(new DragEventArgs(new DataObject(DataFormats.FileDrop, files), 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test starts with an empty caption list and its
    /// own timer.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        // Message boxes are modal: this timer ticks inside them, notes their captions and closes them.
        private readonly List<string> boxes = new List<string>();
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread's message loop, and a modal box runs its
        /// own loop, so ticks still arrive every 100 ms while a box is up.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

        public Form1Tests()
        {
            timer.Tick += (s, e) =>
            {
                // ToList snapshots OpenForms first, because closing a box removes it from the
                // collection being walked.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => !(f is Form1 || f is ProgressDialog)).ToList())
                {
                    boxes.Add(box.Text);
                    box.Close();
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Disposing every leftover form matters because Batch uses Single on the open
        /// ProgressDialogs, which throws if one from an earlier test is still open.
        /// </summary>
        public void Dispose()
        {
            timer.Stop();
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
        }

        private static T Find<T>(Control parent) where T : Control
        {
            // Direct children are checked before recursing into each child in turn; the result is
            // null when no control of type T exists anywhere below parent.
            return parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
        }

        // Drops the files and pumps the UI thread until the batch's "Done" box has come and gone;
        // returns the dialog's bar and label, which its closing takes out of its Controls.
        private (ProgressBar bar, Label label) Batch(DropForm form, Action<ProgressDialog> whenShown, params string[] files)
        {
            form.Drop(files);
            var dialog = Application.OpenForms.OfType<ProgressDialog>().Single();
            var shown = (Find<ProgressBar>(dialog), Find<Label>(dialog));
            whenShown(dialog);
            var end = DateTime.Now.AddMinutes(1);
            // The one-minute limit stops the loop from hanging; if "Done" never appears, the
            // assert below fails and shows what was recorded.
            while (!boxes.Contains("Done") && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(5);
            }
            // Requires the list to hold only "Done", so any other box fails the batch; callers
            // must clear earlier captions first.
            Assert.Equal(new[] { "Done" }, boxes);
            return shown;
        }

        [Fact]
        public void StartWithBlender()
        {
            var form = new DropForm();
            Assert.Empty(boxes);
            Assert.Equal("JXR to JPG", form.Text);
            var looks = Find<ComboBox>(form).Items.Cast<string>().ToList();
            Assert.Equal("None", looks[0]);
            Assert.True(looks.Count > 1);
            Assert.DoesNotContain(looks, l => l.Contains(" - "));
            Assert.Equal(-1.5m, Find<NumericUpDown>(form).Value);
            // The script is expected beside the test assembly, not in the current directory.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), "bin2jpg.py")));
        }

        [Fact]
        public void StartWithoutBlender()
        {
            var cwd = Environment.CurrentDirectory;
            // A fresh empty temp directory becomes the working directory; the finally block
            // restores the old one so later tests are unaffected.
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            try
            {
                var form = new DropForm();
                // From an empty directory, construction raises one Error box and leaves None as
                // the only look.
                Assert.Equal(new[] { "Error" }, boxes);
                Assert.Equal(new[] { "None" }, Find<ComboBox>(form).Items.Cast<string>());
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void ToOpenExr()
        {
            var form = new DropForm();
            var exr = Find<CheckBox>(form);
            exr.Checked = true;
            Assert.Equal("JXR to EXR", form.Text);
            Assert.False(Find<ComboBox>(form).Enabled);
            Assert.False(Find<NumericUpDown>(form).Enabled);
            exr.Checked = false;
            Assert.Equal("JXR to JPG", form.Text);
            Assert.True(Find<ComboBox>(form).Enabled);
            Assert.True(Find<NumericUpDown>(form).Enabled);
        }

        [Fact]
        public void DropKeepsJxrFilesOnly()
        {
            var form = new DropForm();
            // A drop with no .jxr file shows Error and opens no dialog; the caption is cleared so
            // Batch's exact "Done" check holds.
            form.Drop("c.txt");
            Assert.Equal(new[] { "Error" }, boxes);
            boxes.Clear();

            // Maximum 2 from three files shows "b.JXR" is kept despite its upper-case extension
            // and "c.txt" is dropped.
            Batch(form, dialog => Assert.Equal(2, Find<ProgressBar>(dialog).Maximum), "a.jxr", "b.JXR", "c.txt");
        }

        [Fact]
        public void BatchCountsAndCancels()
        {
            var form = new DropForm();
            var files = new[] { "a.jxr", "b.jxr", "c.jxr" };
            var done = Batch(form, dialog => Assert.Equal(0, Find<ProgressBar>(dialog).Value), files);
            Assert.Equal(3, done.bar.Value);
            Assert.Equal("3 / 3", done.label.Text);
            boxes.Clear();

            var cancelled = Batch(form, dialog =>
            {
                // Clicking the dialog's button requests cancellation and hides it at once; the
                // batch still ends with a "Done" box, and the label stops at "1 / 3".
                Find<Button>(dialog).PerformClick();
                Assert.True(dialog.Token.IsCancellationRequested);
                Assert.False(dialog.Visible);
            }, files);
            Assert.Equal("1 / 3", cancelled.label.Text);
        }

        [Fact]
        public void BlenderStepReadsTheBinFile()
        {
            var form = new DropForm();
            Find<ComboBox>(form).SelectedIndex = 1;
            var bin2output = typeof(Form1).GetMethod("bin2output", BindingFlags.Instance | BindingFlags.NonPublic);
            var bin = Path.GetTempFileName();
            var culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as decimal separator, so finding "-1.5" below shows
            // the exposure is written without the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var bw = new BinaryWriter(File.Create(bin)))
                {
                    // The bin holds width 2 and height 1 as ints, then 8 floats, four per pixel
                    // for 2x1, giving 40 bytes.
                    bw.Write(2);
                    bw.Write(1);
                    for (var i = 0; i < 8; i++) bw.Write(0.5f);
                }
                var output = (string)bin2output.Invoke(form, new object[] { bin, bin + ".jpg" });
                Assert.Contains("Read dimensions: 2x1", output);
                Assert.Contains("Look: " + Find<ComboBox>(form).Items[1], output);
                Assert.Contains("Exposure: -1.5", output);

                // Keeping 20 bytes leaves the 8-byte header plus 12 bytes, only three floats, so
                // the pixel data is too short.
                File.WriteAllBytes(bin, File.ReadAllBytes(bin).Take(20).ToArray());
                output = (string)bin2output.Invoke(form, new object[] { bin, bin + ".jpg" });
                Assert.Contains("Unexpected pixel data size.", output);
                Assert.Contains("Conversion process failed.", output);
                Assert.DoesNotContain("Conversion process completed successfully.", output);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
                File.Delete(bin);
            }
        }
    }
}
