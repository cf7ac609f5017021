/*
 * Lists the removable devices when the form loads, then starts one ImageWriter per Write click for
 * the chosen image and ticked drives. While a write runs, SetRunning disables every input except
 * Cancel, which forwards to the writer. The writer's progress, completion and error events are
 * queued onto the UI thread with BeginInvoke. Completion and error both end in EndRun, which shows
 * a status and turns the inputs back on.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using SyveBex.UsbDuplicator.Utilities;

namespace SyveBex.UsbDuplicator.ImageWriter
{
    internal partial class MainForm : Form
    {
        /// <summary>
        /// Writer of the latest run. The cancel button reaches it only while enabled, and it is
        /// enabled only after writeButton_Click has set this field.
        /// </summary>
        private ImageWriter imageWriter;

        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            foreach (RemovableMediaDevice device in DriveHelper.GetRemovableMediaDevices())
                this.devicesCheckedListBox.Items.Add(device);
        }

        private void browseButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    this.imagePathTextBox.Text = dialog.FileName;
            }
        }

        private void writeButton_Click(object sender, EventArgs e)
        {
            // The cast holds because MainForm_Load adds only RemovableMediaDevice items to the
            // list.
            RemovableMediaDevice[] devices = this.devicesCheckedListBox.CheckedItems.Cast<RemovableMediaDevice>().ToArray();

            // ImageWriter requires an image path and at least one drive.
            if (this.imagePathTextBox.Text.IsNullOrWhiteSpace() || devices.Length == 0)
            {
                MessageBox.Show(this, "Choose an image file and tick at least one drive.", this.Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            this.imageWriter = new ImageWriter(this.imagePathTextBox.Text);
            this.imageWriter.ProgressChanged += this.imageWriter_ProgressChanged;
            this.imageWriter.Completed += this.imageWriter_Completed;
            this.imageWriter.ErrorOccurred += this.imageWriter_ErrorOccurred;
            // The inputs are disabled before the write starts, so a second click cannot start a
            // second writer on the same drives.
            this.SetRunning(true);
            this.imageWriter.WriteImageAsync(devices);
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            this.imageWriter.Cancel();
        }

        // The writer's events come on its own thread, so each is moved to the form's.
        private void imageWriter_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.BeginInvoke((Action)(() =>
            {
                // Multiplying before dividing keeps integer precision: 655,360 of 2,621,440 bytes
                // gives 65,536,000 / 2,621,440 = 25.
                this.progressBar.Value = (int)(e.BytesTransferred * 100 / e.BytesTotal);
                this.statusLabel.Text = string.Format("{0:N0} of {1:N0} bytes written.", e.BytesTransferred, e.BytesTotal);
            }));
        }

        private void imageWriter_Completed(object sender, EventArgs e)
        {
            this.BeginInvoke((Action)(() => this.EndRun("The image is written.")));
        }

        private void imageWriter_ErrorOccurred(object sender, ErrorEventArgs e)
        {
            Exception exception = e.GetException();
            this.BeginInvoke((Action)(() => this.EndRun(exception.Message + " " + exception.InnerException.Message)));
        }

        private void EndRun(string status)
        {
            this.statusLabel.Text = status;
            this.SetRunning(false);
        }

        private void SetRunning(bool running)
        {
            // The chained assignment gives all four controls the same value.
            this.imagePathTextBox.Enabled = this.browseButton.Enabled = this.devicesCheckedListBox.Enabled =
                this.writeButton.Enabled = !running;
            this.cancelButton.Enabled = running;
        }
    }
}
