/*
 * Runs EnterpriseHelper.exe under mono against a PostgreSQL database reached through ODBC, and
 * against PHP's built-in server serving stubs/web on a fixed port. Each test gets a fresh
 * temporary folder. The constructor starts the server, clears the tables and seeds two stores and
 * the web preferences, and Dispose kills the server and deletes the folder. A test adds rows with
 * Import and files with Recipe, then runs the program through Run or Start. It then checks the
 * files written, the processed column, or what the stub wrote under the folder's web directory.
 */
using System;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace LanleVik.Optimum.Enterprise.Helper.Tests {
	/// <summary>
	/// Runs EnterpriseHelper.exe as its users do, against the database that test.sh names in
	/// EH_DB and a web stand-in of the tests' own, with data that each test puts there.
	/// </summary>
	public class JobTests : IDisposable {
		const string AUTH = "test-auth";
		const int PORT = 8643;
		/// <summary>
		/// Four levels up from the test binary's folder, which is where the stubs and src folders
		/// used below are expected.
		/// </summary>
		static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
		/// <summary>
		/// A separate folder per test instance keeps each test's import folders, odbc.ini and web
		/// stub data apart.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "eh-test-" + Guid.NewGuid().ToString("N"));
		readonly Process web;

		public JobTests() {
			Directory.CreateDirectory(Path.Combine(dir, "web"));
			// EH_AUTH_CODE gives the stub the code it accepts, which matches the authCode
			// preference seeded below; EH_WEB_DATA is where the stub writes what it receives.
			ProcessStartInfo info = new ProcessStartInfo("php", string.Format("-S 127.0.0.1:{0} -t \"{1}\"", PORT, Path.Combine(Root, "stubs/web")));
			info.UseShellExecute = false;
			info.RedirectStandardError = info.RedirectStandardOutput = true;
			info.EnvironmentVariables["EH_AUTH_CODE"] = AUTH;
			info.EnvironmentVariables["EH_WEB_DATA"] = Path.Combine(dir, "web");
			web = Process.Start(info);
			// A fixed pause so the server is listening before the program's first request.
			Thread.Sleep(500);
			// Clears data left by earlier tests so that each test starts with exactly stores 1 and
			// 2.
			Sql("DELETE FROM ent_import; DELETE FROM preference; DELETE FROM store");
			AddStore(1, "S001", Path.Combine(dir, "S001"));
			AddStore(2, "S002", Path.Combine(dir, "S002"));
			// The web settings are stored under store -1, and the tests change them later with
			// UPDATE by name.
			Sql("INSERT INTO preference VALUES ('enterprise.web.url', -1, ?), ('enterprise.web.authCode', -1, ?)",
				"http://127.0.0.1:" + PORT, AUTH);
		}

		public void Dispose() {
			web.Kill();
			Directory.Delete(dir, true);
		}

		#region Jobs
		[Fact]
		public void DownloadRecipesPutsEachStoresFilesIntoItsFolderThenReportsStatus() {
			Recipe("S001", "burgers.rcp", "menu one");
			Recipe("S002", "salads.rcp", "menu two");
			Import(2, "2026-12-01 09:05:12", "b2");
			Run("-downloadrecipes");
			Assert.Equal("menu one\n", File.ReadAllText(Path.Combine(dir, "S001/burgers.rcp")));
			Assert.Equal("menu two\n", File.ReadAllText(Path.Combine(dir, "S002/salads.rcp")));
			Assert.Equal("Y", Processed("b2"));
		}

		[Fact]
		public void UpdateStatusMarksConfirmedRowsAndTheServerRecordsThem() {
			Import(1, "2026-12-01 08:15:00", "a1");
			// The stored fractions of a second are not sent, and the row is still found.
			Import(1, "2026-12-02 08:20:31.25", "a2");
			Run("-updatestatus");
			Assert.Equal("Y", Processed("a1"));
			Assert.Equal("Y", Processed("a2"));
			string log = File.ReadAllText(Path.Combine(dir, "web/status.log"));
			Assert.Contains("S001\ta1\t2026-12-01 08:15:00\tY\t", log);
			Assert.Contains("S001\ta2\t2026-12-02 08:20:31\tY\t", log);
		}

		[Fact]
		public void UploadUsageSendsTheFileAndClosesWhenTheUserClosesTheDialog() {
			File.WriteAllText(Path.Combine(dir, "usage.csv"), "item;qty\n1042;7\n");
			Process process = Start("-uploadusage", "S001", "usage.csv", "2026-12-12");
			string received = Path.Combine(dir, "web/usage/S001/2026-12-12/usage.csv");
			// Polls at most 100 times at 200 ms each (20 s) for the stub to save the upload, then
			// waits 2 s more so the reply is on screen before Close is clicked.
			for(int i = 0; i < 100 && !File.Exists(received); i++) {
				Thread.Sleep(200);
			}
			Thread.Sleep(2000);
			CloseDialog(process);
			Assert.Equal("item;qty\n1042;7\n", File.ReadAllText(received));
		}

		[Fact]
		public void DebugPrintsTheTrace() {
			string output = Run("-updatestatus", "-debug");
			// The program ends lines with \r\n, and the 2 stores are those seeded by the
			// constructor.
			Assert.Contains("DEBUG: Connecting to DSN ocdata\r\n", output);
			Assert.Contains("DEBUG: Retrieved 2 Stores\r\n", output);
		}

		[Fact]
		public void TheDsnComesFromOcontrolIniInTheWorkingFolder() {
			// The ini in the working folder names DSN shop7, and RunWithDsn gives odbc.ini a
			// section of only that name, so the run succeeds only if the DSN is read from this
			// file.
			File.WriteAllText(Path.Combine(dir, "ocontrol.ini"),
				"[DBMS_PROFILES]\r\nCURRENT=Live\r\n[Profile Live]\r\nDbParm=ConnectString='DSN=shop7'\r\n");
			Import(1, "2026-12-01 08:15:00", "a1");
			Assert.Contains("DEBUG: Connecting to DSN shop7", RunWithDsn("shop7", "-updatestatus", "-debug"));
			Assert.Equal("Y", Processed("a1"));
		}
		#endregion

		#region Rules
		[Fact]
		public void DownloadSkipsNamesOutsideTheImportFolderAndStoresWithoutOne() {
			// Removing store 1's import folder preference and its folder leaves S001 with no
			// import folder, and the test expects none to be created.
			Sql("DELETE FROM preference WHERE store = 1");
			Directory.Delete(Path.Combine(dir, "S001"));
			Recipe("S001", "burgers.rcp", "menu one");
			// Read as a path, this name would land at dir/outside.txt, one level above S002's
			// folder.
			Recipe("S002", "..\\outside.txt", "outside");
			Recipe("S002", "salads.rcp", "menu two");
			// An existing file is expected to be replaced by the downloaded copy.
			File.WriteAllText(Path.Combine(dir, "S002/salads.rcp"), "older copy");
			Import(2, "2026-12-01 09:05:12", "b2");
			Run("-downloadrecipes");
			Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
			Assert.False(Directory.Exists(Path.Combine(dir, "S001")));
			Assert.Equal("menu two\n", File.ReadAllText(Path.Combine(dir, "S002/salads.rcp")));
			// The status report after the downloads still runs.
			Assert.Equal("Y", Processed("b2"));
		}

		[Fact]
		public void DownloadGoesOnToTheNextStoreAndTheStatusReportWhenTheServerCannotBeReached() {
			// Nothing listens on PORT + 1, so every request fails.
			Sql("UPDATE preference SET value = ? WHERE name = 'enterprise.web.url'", "http://127.0.0.1:" + (PORT + 1));
			string output = Run("-downloadrecipes", "-debug");
			Assert.Contains("DEBUG: Starting download of files for store S002\r\n", output);
			Assert.Contains("DEBUG: Updating recipe import status for store S002\r\n", output);
		}

		[Fact]
		public void AFailedUploadStaysOnScreenUntilTheUserClosesIt() {
			Sql("UPDATE preference SET value = ? WHERE name = 'enterprise.web.url'", "http://127.0.0.1:" + (PORT + 1));
			File.WriteAllText(Path.Combine(dir, "usage.csv"), "item;qty\n");
			Process process = Start("-uploadusage", "S001", "usage.csv", "2026-12-12");
			// The connection fails well before 5 s, so a process still running means the error
			// dialog is waiting for the user.
			Thread.Sleep(5000);
			Assert.False(process.HasExited, "the program ended before its dialog was closed");
			// The upload is over, so Close ends the program without asking.
			CloseDialog(process);
			Assert.Equal(0, process.ExitCode);
		}

		[Fact]
		public void RowsStayUnprocessedWhenTheServerRefusesTheAuthCode() {
			// The stub refuses the request and so writes no status.log.
			Sql("UPDATE preference SET value = 'wrong' WHERE name = 'enterprise.web.authCode'");
			Import(1, "2026-12-01 08:15:00", "a1");
			Run("-updatestatus");
			Assert.Equal("N", Processed("a1"));
			Assert.False(File.Exists(Path.Combine(dir, "web/status.log")));
		}

		[Fact]
		public void AUrlInCapitalsWithoutSchemeOrFinalSlashStillReachesTheServer() {
			// The URL has no scheme, no trailing slash and is in capitals.
			Sql("UPDATE preference SET value = ? WHERE name = 'enterprise.web.url'", "LOCALHOST:" + PORT);
			Import(1, "2026-12-01 08:15:00", "a1");
			Run("-updatestatus");
			Assert.Equal("Y", Processed("a1"));
		}
		#endregion

		#region Helpers
		string Run(params string[] args) {
			return RunWithDsn("ocdata", args);
		}

		string RunWithDsn(string dsn, params string[] args) {
			Process process = Start(dsn, args);
			process.StandardInput.WriteLine();
			End(process, 60000);
			// Returns everything the program wrote, which the debug tests search.
			return process.StandardOutput.ReadToEnd();
		}

		static void End(Process process, int milliseconds) {
			// On timeout the program is killed so it does not outlive the test, and then the test
			// fails.
			bool ended = process.WaitForExit(milliseconds);
			if(!ended) {
				process.Kill();
			}
			Assert.True(ended, "the program did not end");
		}

		/// <summary>
		/// Clicks Close, as a user does once the reply is shown, and waits for the program to end.
		/// </summary>
		static void CloseDialog(Process process) {
			// Finds the window titled exactly "Enterprise Helper" and clicks at that point in it,
			// where the Close button is expected.
			Process.Start("xdotool", "search --name \"^Enterprise Helper$\" mousemove --window %1 459 251 click 1").WaitForExit();
			End(process, 10000);
		}

		Process Start(params string[] args) {
			return Start("ocdata", args);
		}

		/// <summary>
		/// The program reaches the tests' database through a DSN of that name in an odbc.ini of
		/// the test's own.
		/// </summary>
		Process Start(string dsn, string[] args) {
			string odbcIni = Path.Combine(dir, "odbc.ini");
			// Copies the stub odbc.ini, renaming the ocdata section to the requested DSN and
			// pointing it at the test database.
			File.WriteAllText(odbcIni, File.ReadAllText(Path.Combine(Root, "stubs/db/odbc.ini"))
				.Replace("[ocdata]", "[" + dsn + "]").Replace("Database = ocdata", "Database = " + Database));
			ProcessStartInfo info = new ProcessStartInfo("mono",
				"\"" + Path.Combine(Root, "src/bin/Debug/net48/EnterpriseHelper.exe") + "\" " + string.Join(" ", args));
			info.UseShellExecute = false;
			// Relative names such as usage.csv and ocontrol.ini are looked up in the test's
			// folder.
			info.WorkingDirectory = dir;
			info.RedirectStandardInput = info.RedirectStandardOutput = true;
			info.EnvironmentVariables["ODBCINI"] = odbcIni;
			// Makes mono map Windows-style backslashes and letter case in paths.
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			return Process.Start(info);
		}

		static string Database {
			// Falls back to "ehtest" when EH_DB is unset.
			get { return Environment.GetEnvironmentVariable("EH_DB") ?? "ehtest"; }
		}

		/// <summary>
		/// Opens a new connection per call and fills ? placeholders in order, returning the first
		/// column of the first row, or null.
		/// </summary>
		static object Sql(string sql, params object[] values) {
			using(OdbcConnection connection = new OdbcConnection("Driver={PostgreSQL Unicode};Server=127.0.0.1;Port=5432;"
					+ "Database=" + Database + ";Uid=enterprise;Pwd=enterprise;SSLMode=disable")) {
				connection.Open();
				OdbcCommand command = new OdbcCommand(sql, connection);
				foreach(object value in values) {
					command.Parameters.AddWithValue("", value);
				}
				return command.ExecuteScalar();
			}
		}

		static void AddStore(int num, string sid, string importDir) {
			Sql("INSERT INTO store VALUES (?, ?)", num, sid);
			Sql("INSERT INTO preference VALUES ('enterprise.import.dir', ?, ?)", num, importDir);
			Directory.CreateDirectory(importDir);
		}

		static void Import(int store, string importDate, string md5) {
			// processed is left to the table default, which RowsStayUnprocessed expects to read as
			// N.
			Sql("INSERT INTO ent_import (store_num, importDate, md5, success, error) VALUES (?, CAST(? AS timestamp), ?, 'Y', '')",
				store, importDate, md5);
		}

		static string Processed(string md5) {
			// Yields null when no row matches the md5.
			return Sql("SELECT processed FROM ent_import WHERE md5 = ?", md5) as string;
		}

		void Recipe(string sid, string name, string text) {
			Directory.CreateDirectory(Path.Combine(dir, "web/recipes/" + sid));
			// The stub serves recipes from this folder, and a newline is appended, hence "menu
			// one\n" in the checks.
			File.WriteAllText(Path.Combine(dir, "web/recipes/" + sid + "/" + name), text + "\n");
		}
		#endregion
	}
}
