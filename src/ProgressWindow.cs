/*
 * A fixed window without a control box that shows a label and a progress bar. The caller drives it
 * by setting Maximum and then calling Update or Increment. Each call repaints at once with
 * Refresh, so the new text and value show straight away rather than at the next paint.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SyraVia
{
    /// <summary>
    /// A small window with a line of text and a progress bar, shown while diagnostics are
    /// collected.
    /// </summary>
    public class ProgressWindow : Form
    {
        private Label label = new Label();
        private ProgressBar progressBar = new ProgressBar();

        public ProgressWindow(string theTitle)
        {
            Text = theTitle;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Without a control box the window has no close button.
            ControlBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 70);
            label.SetBounds(10, 10, 380, 20);
            label.AutoEllipsis = true;
            progressBar.SetBounds(10, 38, 380, 20);
            Controls.Add(label);
            Controls.Add(progressBar);
        }

        public int Maximum
        {
            get { return progressBar.Maximum; }
            set { progressBar.Maximum = value; }
        }

        public void Update(int theValue, string theText)
        {
            // Clamped so that a value past Maximum fills the bar instead of throwing. For example,
            // 12 with a Maximum of 10 sets 10.
            progressBar.Value = Math.Min(theValue, progressBar.Maximum);
            Update(theText);
        }

        public void Update(string theText)
        {
            label.Text = theText;
            Refresh();
        }

        public void Increment()
        {
            progressBar.Increment(1);
            progressBar.Refresh();
        }
    }
}
