/*
 * A fixed-size progress window for a batch of known length, with a bar, a "done / total" label and
 * a Cancel button. Cancel signals the token exposed by Token and closes the window. The caller
 * polls that token and calls Increment once per finished item.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace jxr2jpg
{
    public class ProgressDialog : Form
    {
        private ProgressBar bar;
        private Button btCancel;
        private Label progressLabel;
        private TableLayoutPanel tlp;
        private CancellationTokenSource cts;

        private int maxCount;
        private int doneCount;

        /// <summary>
        /// Cancelling does not stop work already running; it only tells the polling caller to stop
        /// before the next item.
        /// </summary>
        public CancellationToken Token
        {
            get { return cts.Token; }
        }

        /// <summary>
        /// maxCount becomes the bar's maximum; the label stays empty until the first Increment.
        /// </summary>
        public ProgressDialog(int maxCount)
        {
            this.maxCount = maxCount;

            // --- フォーム初期設定 ---
            this.Text = "Converting...";
            this.Size = new Size(300, 150);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            this.progressLabel = new Label();

            // --- プログレスバー ---
            this.bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = maxCount,
                Value = doneCount,
                Dock = DockStyle.Fill
            };

            // --- キャンセルボタン ---
            this.btCancel = new Button
            {
                Text = "Cancel",
                Dock = DockStyle.Fill
            };
            this.btCancel.Click += (s, e) =>
            {
                cts.Cancel();
                this.Close();
            };

            this.tlp = new TableLayoutPanel();
            {
                this.tlp.ColumnCount = 3;
                this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
                this.tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));

                this.tlp.Controls.Add(this.progressLabel, 1, 1);
                this.tlp.Controls.Add(this.bar, 1, 2);
                this.tlp.Controls.Add(this.btCancel, 1, 3);

                this.tlp.Dock = DockStyle.Fill;
                // The 50% top and bottom rows centre the label, bar and button rows.
                this.tlp.RowCount = 5;
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
                this.tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            }
            this.Controls.Add(tlp);

            this.cts = new CancellationTokenSource();
        }

        public void Increment()
        {
            // A call from another thread is posted to the UI thread with BeginInvoke and returns
            // at once, so the count is changed only on the UI thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new MethodInvoker(Increment));
                return;
            }

            // With maxCount 3, the second call sets the bar to 2 and the label to "2 / 3".
            doneCount++;
            bar.Value = doneCount;

            progressLabel.Text = $"{doneCount} / {maxCount}";
        }
    }
}
