/*
 * Runs a background task in a small status window and reports its text and progress. Showing the
 * dialog starts a BackgroundWorker and pumps UI messages until the worker returns. For the
 * "usage_upload" task the worker starts an asynchronous WebClient file upload and then calls
 * EnterpriseHelper.Lock. The upload's progress and completion handlers reach the dialog through
 * EnterpriseHelper.StatusDialog, append the server reply, fill the bar, mark it finished and call
 * Unlock. Task, Store, Date and File must be set before the dialog is shown, and every control
 * access from another thread is marshalled with Invoke.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Text;
using System.Web;

namespace LanleVik.Optimum.Enterprise.Helper
{
    internal class StatusDialog : Form
    {
        internal StatusDialog()
        {
            InitializeComponent();
            // Starting these as empty strings keeps the worker's Task.ToLower() from meeting null;
            // with an empty Task no upload is started.
            Task = "";
            Date = "";
            File = "";
            
            // Let the background worker do the lengthy tasks
            worker.DoWork += WorkerDoWork;

            // Signal completion once the worker is done
            worker.RunWorkerCompleted += WorkerCompleted;
        }

        /// <summary>
        /// Both accessors marshal to the UI thread, so "Message += text" from a worker does one
        /// marshalled read, then one marshalled write.
        /// </summary>
        internal string Message
        {
            get { return GetMessage(); }
            set { SetMessage(value); }
        }

        internal string Task { get; set; }

        internal Store Store { get; set; }

        internal string Date { get; set; }

        internal string File { get; set; }

        #region "Thread-safe routines"
        /// <summary>
        /// When called off the UI thread, this re-invokes itself through Invoke and assigns the
        /// text on the second, UI-thread pass.
        /// </summary>
        private void SetMessage(string message)
        {
            if (status.InvokeRequired)
                Invoke(new Action<string>(SetMessage), message);
            else
                status.Text = message;
        }

        private string GetMessage()
        {
            if (status.InvokeRequired)
                return (string)Invoke(new GetStringCallback(GetMessage));
            else
                return status.Text;
        }

        public void SetProgress(int complete)
        {
            if (progress.InvokeRequired)
                Invoke(new Action<int>(SetProgress), complete);
            else
                progress.Value = complete;
        }

        public void Reset()
        {
            // A single Invoke covers both controls when either one needs marshalling.
            if (status.InvokeRequired || progress.InvokeRequired)
                Invoke(new VoidCallback(Reset));
            else
            {
                status.Text = "";
                progress.Value = 0;

                IsFinished = false;
            }
        }

        public bool IsFinished
        {
            // Reads the field directly without marshalling; only the setter goes through Invoke.
            get { return isFinished; }
            set
            {
                if (InvokeRequired)
                    Invoke(new Action<bool>(SetFinished), value);
                else
                    isFinished = value;
            }
        }

        private void SetFinished(bool isFinished)
        {
            this.isFinished = isFinished;
        }

        #endregion "Thread-safe routines"

        private bool isFinished;

        private System.ComponentModel.IContainer components;
        private ProgressBar progress;
        private Label label1;
        private Button close;
        private RichTextBox status;
        private System.ComponentModel.BackgroundWorker worker;

        private void CloseClicked(object sender, EventArgs ea)
        {
            Close();
        }

        private void StatusDialogClosing(object sender, FormClosingEventArgs fcea)
        {
            // Closing asks for confirmation only while the work is unfinished; Button2 makes "No"
            // the default, and "No" cancels the close.
            if (!IsFinished && MessageBox.Show(this,
                "By closing this window you will be unable to monitor the progress of the current procedure.\n" +
                "Do you want to close this window?",
                "", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.No)
            {
                // Cancel close event
                fcea.Cancel = true;
            }
        }

        private void StatusDialogShown(object sender, EventArgs ea)
        {
            worker.RunWorkerAsync();
            // The Shown handler does not return until DoWork ends, but DoEvents keeps the dialog
            // painting and responsive meanwhile.
            while (worker.IsBusy)
                Application.DoEvents();
        }

        private void WorkerDoWork(object sender, System.ComponentModel.DoWorkEventArgs dwea)
        {
            // The match ignores case, so "Usage_Upload" also starts an upload; Store must be set
            // for this path because its SID goes into the query.
            if (Task.ToLower().Equals("usage_upload"))
            {
                WebClient client = new WebClient();
                client.UploadFileCompleted += UploadComplete;
                client.UploadProgressChanged += UploadProgressUpdated;
                Message += "\r\nFile upload started.\r\nThis may take a few minutes...\r\n";
                SetProgress(0);
                // Only Date is URL-encoded; the relative path is resolved against
                // EnterpriseHelper.URL by the Uri(Uri, string) constructor.
                string url = string.Format("usage_upload.php?auth={0}&store={1}&date={2}",
                                           EnterpriseHelper.AuthCode, Store.SID, HttpUtility.UrlEncode(Date));
                
                // This returns at once; the upload's outcome arrives later through UploadComplete
                // and UploadProgressUpdated.
                client.UploadFileAsync(new Uri(EnterpriseHelper.URL, url), "POST", File);
            }

            EnterpriseHelper.Lock();
        }

        /// <summary>
        /// Runs when DoWork returns, which for an upload is once UploadFileAsync has been started;
        /// UploadComplete sets IsFinished again later.
        /// </summary>
        private void WorkerCompleted(object sender, 
            System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            IsFinished = true;
        }

        private void UploadComplete(object sender,
            UploadFileCompletedEventArgs ufcea)
        {
            // The reply is decoded as UTF-8, and its "\n" and "<br />" breaks become "\r\n" for
            // the RichTextBox. A failed or cancelled upload shows its cause in the reply's place.
            byte[] reply;
            try
            {
                // Reading Result rethrows the upload's error, so the catch takes the wrapped inner
                // exception's message when one exists.
                reply = ufcea.Result;
            }
            catch (Exception x)
            {
                reply = Encoding.UTF8.GetBytes((x.InnerException ?? x).Message);
            }

            // Obtain current dialog
            StatusDialog sd = EnterpriseHelper.StatusDialog;

            // Check if current dialog is still there
            if (sd != null)
            {
                // Append reply
                sd.Message += Encoding.UTF8.GetString(reply).Replace("\n", "\r\n").Replace("<br />", "\r\n");
                // Set progress bar to max
                sd.SetProgress(100);
                // Signal completion
                sd.IsFinished = true;
            }

            // Unlock runs even when no dialog is registered any more.
            EnterpriseHelper.Unlock();
        }

        private void UploadProgressUpdated(object sender, UploadProgressChangedEventArgs upcea)
        {
            // Update progress bar every time progress has been changed
            StatusDialog sd = EnterpriseHelper.StatusDialog;
            // ProgressPercentage runs 0 to 100, matching the bar's default Maximum, which
            // InitializeComponent leaves unchanged.
            if (sd != null)
                sd.SetProgress(upcea.ProgressPercentage);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Because close is the CancelButton, pressing Esc clicks it, and every close then passes
        /// through StatusDialogClosing.
        /// </summary>
        private void InitializeComponent()
        {
            progress = new ProgressBar();
            label1 = new Label();
            close = new Button();
            status = new RichTextBox();
            worker = new System.ComponentModel.BackgroundWorker();
            SuspendLayout();

            // progress
            progress.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            progress.Location = new Point(12, 192);
            progress.Name = "progress";
            progress.Size = new Size(416, 23);
            progress.Step = 1;
            progress.Style = ProgressBarStyle.Continuous;
            progress.TabIndex = 0;

            // label1
            label1.AutoSize = true;
            label1.Font = new Font("Arial", 9.75F, FontStyle.Bold, GraphicsUnit.Point, 0);
            label1.Location = new Point(9, 9);
            label1.Name = "label1";
            label1.Size = new Size(51, 16);
            label1.TabIndex = 1;
            label1.Text = "Status:";

            // close
            close.DialogResult = DialogResult.Cancel;
            close.Location = new Point(360, 221);
            close.Name = "close";
            close.Size = new Size(68, 26);
            close.TabIndex = 3;
            close.Text = "Close";
            close.UseVisualStyleBackColor = true;
            close.Click += CloseClicked;

            // status
            status.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            status.Location = new Point(12, 28);
            status.Name = "status";
            status.Size = new Size(416, 158);
            status.TabIndex = 5;
            status.Text = "";

            // StatusDialog
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            CancelButton = close;
            ClientSize = new Size(440, 259);
            Controls.Add(status);
            Controls.Add(close);
            Controls.Add(label1);
            Controls.Add(progress);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "StatusDialog";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Enterprise Helper";
            Shown += StatusDialogShown;
            FormClosing += StatusDialogClosing;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
