/*
 * Reports a store's unprocessed recipe imports to the service's status page and marks the rows the
 * server accepted. UpdateStatus reads the store's ent_import rows with processed='N' and posts
 * each one. It sets WasProcessed only when the reply is the exact success text.
 * UpdateProcessedFlag then sets processed='Y' for those rows alone. Rows left unmarked are read
 * and posted again on the next run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data.Common;
using System.Net;
using System.Text;

namespace LanleVik.Optimum.Enterprise.Helper {
	/// <summary>
	/// Summary description for StatusUpdater.
	/// </summary>
	public class StatusUpdater {
		internal StatusUpdater() {
		}

		internal void UpdateStatus() {
			WebClient client = new WebClient();
			Uri uri = new Uri(EnterpriseHelper.URL, "status_update.php");
			List<ImportFile> files = GetFileList();
			
			StatusDialog statusDialog = null;
			byte[] result = null;
			string message = "";
			NameValueCollection data = new NameValueCollection();
			data.Add("authCode", EnterpriseHelper.AuthCode);
			data.Add("store", EnterpriseHelper.Store.SID);
			// With no unprocessed rows, nothing is posted and the dialog is left unchanged.
			if(files.Count > 0) {
				statusDialog = EnterpriseHelper.StatusDialog;
				if(statusDialog != null) {
					statusDialog.SetProgress(0);
				}
				int count = 0;
				foreach(ImportFile file in files) {
					count++;
					// Set replaces the previous file's values, while authCode and store stay the
					// same for every post.
					data.Set("error", file.Error);
					data.Set("success", file.Success);
					data.Set("md5", file.Hash);
					data.Set("importDate", file.ImportDate.ToString("yyyy-MM-dd HH:mm:ss"));
					try {
						statusDialog.Message += string.Format("    Processing Recipe Set {0}\r\n", count);
						result = client.UploadValues( uri, "POST", data );  
						message = Encoding.UTF8.GetString(result).Replace("\n", "\r\n").Replace("<br />", "\r\n");
						// Any other reply, including an error page, leaves the row unprocessed.
						file.WasProcessed = message.Equals("Status Updated Successfully");
					} catch(Exception x) {
						message = x.Message;
					}
					if(statusDialog != null) {
						// Integer percentage: with 3 files the bar shows 33, 66 and then 100.
						statusDialog.SetProgress(count * 100 / files.Count);
						statusDialog.Message += string.Format("        {0}\r\n", message);
					}
				}
				UpdateProcessedFlag(files);
				if(statusDialog != null) {
					statusDialog.IsFinished = true;
				}
			}
		}

		private List<ImportFile> GetFileList() {
			List<ImportFile> files = new List<ImportFile>();
		
			DbConnection connection = null;
			DbCommand command = null;
			DbDataReader reader = null;
			try {
				connection = EnterpriseHelper.CreateDbConnection();

				command = connection.CreateCommand();
				command.Connection = connection;
				command.CommandType = System.Data.CommandType.Text;
				// Oldest imports come first, so rows are posted in import order.
				command.CommandText = "SELECT importDate, md5, success, error FROM ent_import "
					+ "WHERE store_num=" + EnterpriseHelper.Store.ID
					+ "\tAND processed='N' ORDER BY importDate";
				reader = command.ExecuteReader();
				while(reader.Read()) {
					try {
						ImportFile importFile = new ImportFile(EnterpriseHelper.Store.ID);
						importFile.ImportDate = reader.GetDateTime(0);
						importFile.Hash = reader.GetString(1);
						// A NULL in md5, success or error makes GetString throw, and that row is
						// skipped.
						importFile.Success = reader.GetString(2);
						importFile.Error = reader.GetString(3);
						files.Add(importFile);
					} catch(Exception) {
						// Don't stop because something didn't process
					}
				}
			} finally {
				// Cleanup
				if(reader != null) {
					reader.Close();
					reader.Dispose();
				}
				if(command != null) {
					command.Dispose();
				}
				if(connection != null) {
					connection.Close();
					connection.Dispose();
				}
			}
			EnterpriseHelper.WriteDebugMessage("Retrieved import status for {0} recipe set(s).", files.Count);
			return files;
		}

		private void UpdateProcessedFlag(IList<ImportFile> files) {
			DbConnection connection = null;
			DbCommand command = null;
			try {
				connection = EnterpriseHelper.CreateDbConnection();

				command = connection.CreateCommand();
				command.Connection = connection;
				command.CommandType = System.Data.CommandType.Text;
				foreach(ImportFile file in files) {
					if(file.WasProcessed) {
						try {
							// The import time is compared as 19-character text in yyyy-MM-dd
							// HH:mm:ss form on both sides, so fractions of a second are ignored.
							// ODBC binds the ? markers by position, so the AddParameter calls
							// below must keep this order.
							command.CommandText = "UPDATE ent_import SET processed='Y' WHERE store_num=?"
								+ "\tAND CONVERT(CHAR(19), importDate, 120)=?"
								+ "\tAND md5=?";
							command.Parameters.Clear();
							AddParameter(command, file.StoreNum);
							AddParameter(command, file.ImportDate.ToString("yyyy-MM-dd HH:mm:ss"));
							AddParameter(command, file.Hash);
							// When no row is updated, the failure is only logged and the row stays
							// unprocessed.
							if(command.ExecuteNonQuery() > 0) {
								EnterpriseHelper.WriteDebugMessage("Set processed complete\tHash:\t{0}", file.Hash);
							} else {
								EnterpriseHelper.WriteDebugMessage("Set processed failed\tHash:\t{0}\r\n\t\t{1}", file.Hash, command.CommandText);
							}
						} catch {
							EnterpriseHelper.WriteDebugMessage("Set processed failed for file with hash:\t{0}", file.Hash);
						}
					}
				}
			} catch {
				// Just don't mark as processed so it will be reprocessed next time.
			} finally {
				// Cleanup
				if(command != null) {
					command.Dispose();
				}
				if(connection != null) {
					connection.Close();
					connection.Dispose();
				}
			}
		}

		private static void AddParameter(DbCommand command, object value) {
			DbParameter parameter = command.CreateParameter();
			// A null value is sent as DBNull.
			parameter.Value = value ?? DBNull.Value;
			command.Parameters.Add(parameter);
		}
	}
}
