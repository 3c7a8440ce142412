/*
 * Downloads a store's recipe set files. It asks the service which sets exist, parses the XML reply
 * into RecipeSet entries, and saves each file into the store's import directory. GetRecipeFiles
 * starts the request asynchronously and then blocks in EnterpriseHelper.Lock. ProcessResponse does
 * all the work on a thread-pool thread and ends with Unlock on every path. If no response arrives
 * within two minutes, a registered wait aborts the request; EndGetResponse then throws, and that
 * Unlock is still reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;

namespace LanleVik.Optimum.Enterprise.Helper {
	/// <summary>
	/// Summary description for RecipeDownloader.
	/// </summary>
	internal class RecipeDownloader {
		private const int DefaultTimeout = 120000; // 2 minutes
		internal RecipeDownloader() {
		}

		/// <summary>
		/// Runs when the wait ends; timedOut is false when the response came first, and then
		/// nothing is done.
		/// </summary>
		private void TimeoutCallback(object state, bool timedOut) {
			if(timedOut) {
				HttpWebRequest request = state as HttpWebRequest;
				if(request != null) {
					EnterpriseHelper.WriteDebugMessage("Timeout Callback triggered.  Aborting request.");
					request.Abort();
				}
			}
		}

		internal void GetRecipeFiles() {
			string uri = string.Format("recipe_check.php?auth={0}&store={1}",
				EnterpriseHelper.AuthCode, EnterpriseHelper.Store.SID);
			HttpWebRequest request = WebRequest.Create(new Uri(EnterpriseHelper.URL, uri)) as HttpWebRequest;
			RequestState requestState = new RequestState(request);
			EnterpriseHelper.WriteDebugMessage("Beginning server request.");
			// executeOnlyOnce is true, so the timeout callback runs at most once per request.
			ThreadPool.RegisterWaitForSingleObject(request.BeginGetResponse(new AsyncCallback(ProcessResponse), requestState)
				.AsyncWaitHandle, TimeoutCallback, request, DefaultTimeout, true);
			EnterpriseHelper.WriteDebugMessage("Locking UI Thread.");
			EnterpriseHelper.Lock();

			// Response stays null when EndGetResponse failed; ProcessResponse has logged that, and
			// only this store is skipped.
			if(requestState.Response != null) {
				requestState.Response.Close();
			}
		}

		private void ProcessResponse(IAsyncResult asyncResult) {
			try {
				RequestState requestState = (RequestState)asyncResult.AsyncState;
				HttpWebRequest request = requestState.Request;
				requestState.Response = request.EndGetResponse(asyncResult) as HttpWebResponse;

				// A store with no import directory makes EndsWith throw; the outer catch logs it,
				// and no file is saved for that store.
				string importDir = EnterpriseHelper.Store.ImportDir;
				if(!importDir.EndsWith("\\")) {
					importDir += "\\";
				}
				EnterpriseHelper.WriteDebugMessage("Setting Import Directory " + importDir);

				Stream stream = requestState.Response.GetResponseStream();
				List<RecipeSet> recipeSets = ReadRecipeSets(XmlReader.Create(stream));

				WebClient client = new WebClient();
				EnterpriseHelper.WriteDebugMessage("Processing recipesets retrieved.");
				foreach(RecipeSet rs in recipeSets) {
					try {
						EnterpriseHelper.WriteDebugMessage("Downloading file \r\n\t{0}",
								rs.Location != null ? rs.Location.GetLeftPart(UriPartial.Path) : null);
						string targetPath = GetImportPath(importDir, rs.FileName);
						if(targetPath == null) {
							EnterpriseHelper.WriteDebugMessage("Skipping file outside import directory: {0}", rs.FileName);
							continue;
						}
						client.DownloadFile(rs.Location, targetPath);
					} catch(WebException x) {
						EnterpriseHelper.WriteDebugMessage("WebException raised.  Status: {0}", x.Status);
						EnterpriseHelper.WriteDebugMessage(x.Message);
					} catch(ArgumentNullException x) {
						// A set without a location is skipped, and the remaining sets are still
						// downloaded.
						EnterpriseHelper.WriteDebugMessage(x.Message);
					}
				}
			} catch(Exception x) {
				EnterpriseHelper.WriteDebugMessage("Exception raised: {0}", x.Message);
			}
			EnterpriseHelper.Unlock();
		}

		/// <summary>
		/// Resolves both paths and accepts the target only if it lies strictly inside the import
		/// directory. With C:\imp\, a.rcp gives C:\imp\a.rcp, while ..\a.rcp resolves to C:\a.rcp
		/// and gives null. A name that resolves to the directory itself also gives null.
		/// </summary>
		private static string GetImportPath(string importDir, string fileName) {
			string baseDir = Path.GetFullPath(importDir);
			string target = Path.GetFullPath(importDir + fileName);
			if(target.Length <= baseDir.Length
					|| !target.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) {
				return null;
			}
			return target;
		}

		/// <summary>
		/// Collects every RecipeSet element below the root; missing attributes keep their defaults.
		/// A parse error, such as a bad activeDate, ends reading, and the sets found so far are
		/// returned.
		/// </summary>
		private List<RecipeSet> ReadRecipeSets(XmlReader reader) {
			List<RecipeSet> recipeSets = new List<RecipeSet>();
			try {
				reader.MoveToContent();
				while(reader.Read()) {
					if(reader.NodeType == XmlNodeType.Element &&
							"RecipeSet".Equals(reader.Name)) {
						RecipeSet rs = new RecipeSet();
						while(reader.MoveToNextAttribute()) {
							switch(reader.Name) {
								case "name":
									rs.FileName = reader.Value;
									break;
								case "activeDate":
									rs.ActiveDate = DateTime.Parse(reader.Value);
									break;
								case "location":
									// The auth code and store SID are appended after an '&' to the
									// location given by the server.
									rs.Location = new Uri(string.Format("{0}&auth={1}&store={2}",
											reader.Value, EnterpriseHelper.AuthCode,
											EnterpriseHelper.Store.SID));
									break;
							}
						}
						recipeSets.Add(rs);
					}
				}
			} catch(Exception x) {
				EnterpriseHelper.WriteDebugMessage(x.ToString());
				// Processing failed.
			} finally {
				reader.Close();
			}
			EnterpriseHelper.WriteDebugMessage("Found " + recipeSets.Count + " Recipe Sets.");
			return recipeSets;
		}
	}
}
