/*
 * Uploads a usage file for the current store with an asynchronous POST and shows progress and the
 * server's reply in the status dialog. UploadFile starts the upload and then blocks in
 * EnterpriseHelper.Lock. UploadComplete releases it with Unlock whether the upload succeeded or
 * failed.
 */
using System;
using System.Net;
using System.Text;
using System.Web;

namespace LanleVik.Optimum.Enterprise.Helper {
	/// <summary>
	/// Summary description for UsageUploader.
	/// </summary>
	internal class UsageUploader {
		#region Properties
		internal string File { get; set; }
		internal string Date { get; set; }
		#endregion

		internal UsageUploader() {
			File = "";
			Date = "";
		}

		internal void UploadFile() {
			string uploadUrl = string.Format("usage_upload.php?auth={0}&store={1}&date={2}",
					EnterpriseHelper.AuthCode, EnterpriseHelper.Store.SID, HttpUtility.UrlEncode(Date));
			WebClient client = new WebClient();
			client.UploadFileCompleted += new UploadFileCompletedEventHandler(UploadComplete);
			client.UploadProgressChanged += new UploadProgressChangedEventHandler(UploadProgressUpdated);
			StatusDialog statusDialog = EnterpriseHelper.StatusDialog;
			statusDialog.Message += "\r\nFile upload started.\r\nThis may take a few minutes...\r\n";
			statusDialog.SetProgress(0);
			client.UploadFileAsync(new Uri(EnterpriseHelper.URL, uploadUrl), "POST", File);
			EnterpriseHelper.Lock();
		}

		private void UploadComplete(object sender, UploadFileCompletedEventArgs ufcea) {
			// Result throws if the upload failed or was cancelled; its cause is then shown in the
			// reply's place, so Unlock below is still reached.
			byte[] result;
			try {
				result = ufcea.Result;
			} catch(Exception x) {
				result = Encoding.UTF8.GetBytes((x.InnerException ?? x).Message);
			}
			StatusDialog statusDialog = EnterpriseHelper.StatusDialog;
			if(statusDialog != null) {
				// Newlines and <br /> tags in the reply become Windows line breaks in the dialog.
				statusDialog.Message += Encoding.UTF8.GetString(result).Replace("\n", "\r\n").Replace("<br />", "\r\n");
				statusDialog.SetProgress(100);
				statusDialog.IsFinished = true;
			}
			EnterpriseHelper.Unlock();
		}

		private void UploadProgressUpdated(object sender, UploadProgressChangedEventArgs upcea) {
			StatusDialog statusDialog = EnterpriseHelper.StatusDialog;
			if(statusDialog != null) {
				statusDialog.SetProgress(upcea.ProgressPercentage);
			}
		}
	}
}
