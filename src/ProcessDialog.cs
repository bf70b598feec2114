/*
 * A modal dialog that lists processes by name and id, with a Check again and a Cancel button. The
 * constructor lays out the controls once. ShowProcessDialog refills the list from the dictionary
 * it is given and then shows the dialog with Global.MainWindow as its owner. The button the user
 * presses comes back as the dialog result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace SyraVia
{
    /// <summary>
    /// Lists the processes that hold a package's files, so that the user can close them and check
    /// again, or give up.
    /// </summary>
    public class ProcessDialog : Form
    {
        /// <summary>
        /// Filled anew on each call to ShowProcessDialog, so one dialog can be shown again and
        /// again.
        /// </summary>
        private ListView processList = new ListView();

        public ProcessDialog()
        {
            Text = "Files in use";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 260);

            Label label = new Label();
            label.Text = "Close these programs, then check again:";
            label.SetBounds(10, 10, 380, 20);

            processList.SetBounds(10, 32, 380, 180);
            processList.View = View.Details;
            processList.FullRowSelect = true;
            processList.Columns.Add("Process", 280);
            processList.Columns.Add("Id", 80);

            Button check = new Button();
            check.Text = "Check again";
            // Setting DialogResult on each button closes the modal dialog with that result when it
            // is pressed, so no click handler is needed.
            check.DialogResult = DialogResult.OK;
            check.SetBounds(210, 224, 85, 25);

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.DialogResult = DialogResult.Cancel;
            cancel.SetBounds(305, 224, 85, 25);

            Controls.AddRange(new Control[] { label, processList, check, cancel });
            // Enter presses Check again and Escape presses Cancel.
            AcceptButton = check;
            CancelButton = cancel;
        }

        /// <summary>
        /// Shows the processes modally. OK means check again, Cancel means give up.
        /// </summary>
        public DialogResult ShowProcessDialog(Dictionary<int, Process> theProcesses)
        {
            // Cleared first so that no items from an earlier showing remain. Each entry's key
            // fills the Id column, and its value supplies only the process name.
            processList.Items.Clear();
            foreach (KeyValuePair<int, Process> pair in theProcesses)
            {
                processList.Items.Add(new ListViewItem(new string[] { pair.Value.ProcessName, pair.Key.ToString() }));
            }
            return ShowDialog(Global.MainWindow);
        }
    }
}
