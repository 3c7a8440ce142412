/*
 * Runs one command-line task against the enterprise web service for every configured store. Main
 * finds the ODBC data source name in ocontrol.ini, loads the service URL, authorization code and
 * store list from the database, and then picks the task from the first argument. Per-store work
 * goes through ProcessForAllStores, which sets the static Store that the worker classes read
 * instead of taking parameters. Asynchronous callbacks report to the shared status dialog and wake
 * the caller blocked in Lock by calling Unlock, so each Lock is paired with one Unlock.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace LanleVik.Optimum.Enterprise.Helper {
	public class EnterpriseHelper {
		#region Constants
		const string DEFAULT_DSN = "ocdata";
		#endregion

		#region External Methods
		[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		static extern IntPtr GetStdHandle(
			int nStdHandle);

		[DllImport("kernel32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		static extern int AllocConsole();

		[DllImport("kernel32.dll", CharSet=CharSet.Unicode)]
		private static extern uint GetPrivateProfileString(string lpAppName,
				string lpKeyName, string lpDefault, 
				StringBuilder lpReturnedString, uint nSize,
				string lpFileName);
		#endregion

		#region Properties
		/// <summary>
		/// Set by a "-debug" argument; gates WriteDebugMessage and the final key wait.
		/// </summary>
		private static bool DEBUG { get; set; }
		/// <summary>
		/// ReadIniSettings replaces this unless it returns early; every connection from
		/// CreateDbConnection uses it.
		/// </summary>
		private static string dsn = DEFAULT_DSN;

		/// <summary>
		/// Store of the current ProcessForAllStores pass; the worker classes read it for the store
		/// being processed.
		/// </summary>
		internal static Store Store { get; private set; }
		#endregion

		internal static void Main(string[] args) {
			try {
				// Make sure the UI Thread is loaded. The dialog must not install its
				// synchronization context on this thread: Lock() blocks it while web request
				// callbacks would otherwise be posted to it.
				WindowsFormsSynchronizationContext.AutoInstall = false;
				StatusDialog statusDialog = StatusDialog;
			
				// "-debug" is matched at any position and case-sensitively, unlike the task
				// switch, which lowercases args[0].
				DEBUG = Array.IndexOf(args, "-debug") > -1;
				if(DEBUG) {
					// If debugging, grab the DOS console so needed debug info can
					// be output for console viewers
					AllocConsole();
					// -11 is the Win32 standard output handle of the new console; wrapping it in a
					// stream lets Console output reach that console.
					FileStream fileStream = new FileStream(new SafeFileHandle(GetStdHandle(-11), true), FileAccess.Write);
					Encoding encoding = Encoding.GetEncoding(437);
					StreamWriter standardOutput = new StreamWriter(fileStream, encoding);
					standardOutput.AutoFlush = true;
					Console.SetOut(standardOutput);
				}

				// Order matters: the DSN must be read before LoadSettings opens its first
				// connection.
				ReadIniSettings();
				LoadSettings();

				if(args != null && args.Length > 0) {
					// Lowercasing makes the switch case-insensitive, so "-DownloadRecipes" also
					// matches.
					switch(args[0].ToLower()) {
						case "-downloadrecipes":
							StatusMessage = "Downloading Recipes\r\n\r\n";
							DownloadRecipes();
							break;
						case "-uploadusage":
							StatusMessage = "Uploading Usage Data\r\n";
							// Expects the store SID, file path and date after the switch; with
							// fewer arguments this throws into the general catch below, which
							// appends the error to the status message.
							UploadUsageData(args[1], args[2], args[3]);
							break;
						case "-updatestatus":
							StatusMessage = "Updating Recipe Set Installation Status\r\n\r\n";
							UpdateRecipeStatus();
							break;
						default:
							Application.Exit();
							break;
					}
				}
			} catch(WebException webx) {
				StatusMessage += string.Format("\r\nMain Exception raised!\r\nMessage: {0}\r\nStatus: {1}",
					webx.Message, webx.Status);
			} catch(Exception x) {
				StatusMessage += string.Format("\r\nMain Exception raised!\r\nSource: {0}\r\nMessage: {1}",
					x.Source, x.Message);
			}

			if(DEBUG) {
			    // Keeps the debug console open until a key is pressed.
			    Console.ReadKey();
			}
		}

		internal static string AuthCode { get; private set; }

		#region Status Variables
		private static StatusDialog status = null;
		private static bool dialogCreated = false;

		/// <summary>
		/// Reads and writes go to the dialog; before the dialog exists, reads return "" and writes
		/// are dropped.
		/// </summary>
		internal static string StatusMessage {
			get {
				return status != null ? status.Message : "";
			}
			set {
				if(status != null) {
					status.Message = value;
				}
			}
		}
		#endregion

		internal static void WriteDebugMessage(string message, params object[] values) {
			if(!DEBUG) {
				return;
			}
			// The message goes through String.Format, so literal braces in it must be doubled.
			Console.Write("DEBUG: " + String.Format(message, values) + "\r\n");
		}

		#region Shared Methods
		/// <summary>
		/// Opens a new ODBC connection on every call and sets the connection authentication option
		/// before returning it; the caller owns the connection and closes it.
		/// </summary>
		internal static DbConnection CreateDbConnection() {
			WriteDebugMessage("Connecting to DSN {0}", dsn);
			DbConnection connection = new OdbcConnection(string.Format("DSN={0}", dsn));
			connection.Open();
			DbCommand command = connection.CreateCommand();
			command.CommandText = "SET TEMPORARY OPTION CONNECTION_AUTHENTICATION='"
				+ "Company=Sample Vendor Ltd.;Application=Optimum Control;"
				+ "Signature=YOUR_CONNECTION_SIGNATURE'";
			command.ExecuteNonQuery();
			return connection;
		}

		private static void ReadIniSettings() {
			// Read DSN from ocontrol.ini
			StringBuilder curProfile = new StringBuilder(50);
			StringBuilder profile = new StringBuilder(100);
			string path = Path.Combine(Environment.CurrentDirectory, "ocontrol.ini");
			// The buffers cap the profile name at 50 characters and DbParm at 100. The early
			// return keeps the default DSN when the current profile yields no DbParm text.
			if(GetPrivateProfileString("DBMS_PROFILES", "CURRENT", DEFAULT_DSN, curProfile, 50, path) > 0
					&& GetPrivateProfileString("Profile " + curProfile, "DbParm", DEFAULT_DSN, profile, 100, path) < 1) {
				return;
			}
			// Keeps the text inside the first pair of single quotes, then whatever follows its
			// first '='; each step is skipped when its character is absent.
			// ConnectString='DSN=shop' becomes DSN=shop and then shop.
			string dbParm = profile.ToString();
			int tmpPos = dbParm.IndexOf('\'');
			if(tmpPos >= 0) {
				dbParm = dbParm.Remove(0, tmpPos + 1).Trim();
			}
			tmpPos = dbParm.IndexOf('\'');
			if(tmpPos >= 0) {
				dbParm = dbParm.Remove(tmpPos).Trim();
			}
			tmpPos = dbParm.IndexOf('=');
			if(tmpPos >= 0) {
				dbParm = dbParm.Remove(0, tmpPos + 1).Trim();
			}
			dsn = dbParm;
		}

		internal static Uri URL { get; private set; }

		private static void LoadSettings() {
			DbConnection connection = null;
			DbCommand command = null;
			DbDataReader reader = null;
			try {
				connection = CreateDbConnection();

				command = connection.CreateCommand();
				command.Connection = connection;
				command.CommandType = System.Data.CommandType.Text;
				command.CommandText = "SELECT value FROM preference WHERE name='enterprise.web.url' AND store=-1";
				// Null when no matching row exists, and SetUri is then skipped.
				string url = command.ExecuteScalar() as string;
				if(url != null) {
					SetUri(url);
				}
				// If no URL row was found, URL is still null here, so this call throws into the
				// catch below.
				WriteDebugMessage("Retrieved URL \"{0}\"", URL.ToString());

				command.CommandText = "SELECT value FROM preference WHERE name='enterprise.web.authCode' AND store=-1";
				AuthCode = command.ExecuteScalar() as string;
				WriteDebugMessage("Retrieved Authorization Code");

				// The outer join returns every store; value is NULL for a store without an import
				// directory preference.
				command.CommandText = "SELECT store_num, store_id, value FROM store "
						+ "\t\tLEFT OUTER JOIN preference ON store.store_num = preference.store "
						+ "\t\t\tAND preference.name = 'enterprise.import.dir'";
				reader = command.ExecuteReader();
				if(reader.HasRows) {
					while(reader.Read()) {
						// A row whose number or ID cannot be read is left out, and the other
						// stores still load.
						try {
							Store store = new Store();
							store.ID = reader.GetInt32(0);
							store.SID = reader.GetString(1);
							if(!reader.IsDBNull(2)) {
								store.ImportDir = reader.GetString(2);
							}
							Stores.Add(store);
						} catch(Exception) {
							// Don't stop processing because a field could not be retrieved
						}
					}
				}
				WriteDebugMessage("Retrieved {0} Stores", Stores.Count);
			} catch(Exception x) {
				// Shows the full error, then rethrows so that Main's catch records it and no task
				// runs.
				MessageBox.Show(x.ToString());
				throw x;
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
		}

		private static void SetUri(string value) {
			if(value == null) {
				return;
			}
			value = value.ToLower();
			if(!value.StartsWith("http://") && !value.StartsWith("https://")) {
				value = "http://" + value;
			}
			if(!value.EndsWith("/")) {
				value += "/";
			}
			URL = new Uri(value);
		}
		#endregion

		#region Multi-Store Methods
		/// <summary>
		/// Filled once by LoadSettings, in the order the query returns stores.
		/// </summary>
		private static List<Store> Stores = new List<Store>();

		/// <summary>
		/// Runs the callback once per store, one after another on the calling thread; Store is set
		/// before each call because the callbacks read it.
		/// </summary>
		private static void ProcessForAllStores(string message, VoidCallback method) {
			foreach(Store store in Stores) {
				Store = store;
				WriteDebugMessage(message, store.SID);
				method();
			}
		}
		#endregion

		#region Recipe Download
		private static void DownloadRecipes() {
			RecipeDownloader downloader = new RecipeDownloader();
			ProcessForAllStores("Starting download of files for store {0}", downloader.GetRecipeFiles);
			// The status update runs for all stores only after every store's download has
			// finished.
			UpdateRecipeStatus();
		}
		#endregion

		#region Recipe Status Update
		private static void UpdateRecipeStatus() {
			StatusUpdater updater = new StatusUpdater();
			ProcessForAllStores("Updating recipe import status for store {0}", updater.UpdateStatus);
		}
		#endregion

		#region Usage Upload
		private static void UploadUsageData(string storeID, string file, string date) {
			// The dialog carries out the upload from these values, and ShowDialog blocks until it
			// closes. An unknown SID leaves Store null.
			StatusDialog dialog = EnterpriseHelper.StatusDialog;
			dialog.Task = "usage_upload";
			dialog.Store = FindStoreBySID(storeID);
			dialog.File = file;
			dialog.Date = date;
			dialog.ShowDialog();
		}

		private static Store FindStoreBySID(string SID) {
			foreach(Store store in Stores) {
				// Ordinal, case-sensitive match; returns the first store with that SID.
				if(SID.Equals(store.SID)) {
					return store;
				}
			}
			return null;
		}
		#endregion

		#region Thread UI Handling
			#region Invoke Methods
		/// <summary>
		/// Creates the dialog on first use; later calls return the same instance.
		/// </summary>
		internal static StatusDialog StatusDialog {
			get {
				if(!dialogCreated) {
					dialogCreated = true;
					status = new StatusDialog();
				}
				return status;
			}
		}
		#endregion

		/// <summary>
		/// Starts unset; each Lock waits for its own Unlock, which the wait then resets.
		/// </summary>
		private static AutoResetEvent threadLock = new AutoResetEvent(false);

		/// <summary>
		/// Blocks the calling thread until another thread calls Unlock. An Unlock made before Lock
		/// stays signaled, so the wait then returns at once, whichever call comes first.
		/// </summary>
		internal static void Lock() {
			threadLock.WaitOne();
		}

		internal static void Unlock() {
			threadLock.Set();
		}
		#endregion
	}

	#region Delegates
	internal delegate string GetStringCallback();
	internal delegate void VoidCallback();
	#endregion
}
