/*
 * Tests the ActivationKeyTool program end to end: each run starts the built DLL through dotnet in
 * a temporary directory and checks its exit code, standard output and standard error. Tests that
 * need a config build an SQLite database from the config.sql beside the test binaries and set the
 * Server table's ActivationKey. Import tests then read that column back.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;
using Xunit;

namespace ActivationKeyTool.Tests
{
	public class ActivationKeyCliTests
	{
		private const string Usage = "-c config.sdf [-i infile|-e outfile] [-h]";
		/// <summary>
		/// The 130-character key split as the export should print it, in lines of 60, 60 and 10.
		/// </summary>
		private static readonly string[] KeyLines = { new string('A', 60), new string('B', 60), new string('C', 10) };
		private static readonly string Key = string.Concat(KeyLines);
		/// <summary>
		/// xUnit makes a new instance for each test, so each test gets its own directory.
		/// </summary>
		private readonly string dir = Directory.CreateTempSubdirectory().FullName;

		// Starts the built tool as its own process, as a user does.
		private (int exit, string stdout, string stderr) Run(params string[] args) {
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") {
				RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = dir
			};
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ActivationKeyTool.dll"));
			foreach(string a in args)
				psi.ArgumentList.Add(a);
			using(Process p = Process.Start(psi)) {
				string stderr = p.StandardError.ReadToEndAsync().Result;
				string stdout = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				// Carriage returns are stripped from stdout so the "\n" expectations hold on
				// Windows; stderr is only checked with StartsWith or Trim.
				return (p.ExitCode, stdout.Replace("\r", ""), stderr);
			}
		}

		// Makes a config database from the shipped schema, with the given key (null leaves it NULL).
		private string Config(string key) {
			string path = Path.Combine(dir, "config.sdf");
			// With pooling off, disposing closes the file, so the tool process can open it
			// afterwards.
			using(SqliteConnection c = new SqliteConnection("Data Source=" + path + ";Pooling=False")) {
				c.Open();
				SqliteCommand cmd = c.CreateCommand();
				cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.sql"));
				cmd.ExecuteNonQuery();
				cmd.CommandText = "UPDATE Server SET ActivationKey = $key";
				// A null key is stored as SQL NULL, giving the tool an empty key.
				cmd.Parameters.AddWithValue("$key", (object) key ?? DBNull.Value);
				cmd.ExecuteNonQuery();
			}
			return path;
		}

		private static string StoredKey(string path) {
			using(SqliteConnection c = new SqliteConnection("Data Source=" + path + ";Pooling=False")) {
				c.Open();
				SqliteCommand cmd = c.CreateCommand();
				cmd.CommandText = "SELECT ActivationKey FROM Server";
				// A NULL column comes back as DBNull, which "as string" turns into null.
				return cmd.ExecuteScalar() as string;
			}
		}

		[Fact]
		public void HelpPrintsUsage() {
			var r = Run("-h");
			Assert.Equal(0, r.exit);
			Assert.StartsWith(Usage + "\n", r.stdout);
			Assert.Contains("-h              :  show this help", r.stdout);
		}

		[Fact]
		public void UnknownOptionOrMissingArgumentPrintsUsage() {
			foreach(string[] args in new[] { new[] { "-x" }, new[] { "-c" } }) {
				var r = Run(args);
				// Usage errors still exit with 0.
				Assert.Equal(0, r.exit);
				Assert.StartsWith(Usage, r.stdout);
				Assert.StartsWith("LicenseUtil: ", r.stderr);
			}
		}

		[Fact]
		public void ExportsToConsoleInLinesOf60() {
			var r = Run("-c", Config(Key));
			Assert.Equal(0, r.exit);
			Assert.Equal(string.Join("\n", KeyLines) + "\n", r.stdout);
		}

		[Fact]
		public void ExportsToFileWithAttachedConfigArgument() {
			// Passes the path joined to "-c", which GetOpt takes from the rest of the same
			// argument.
			var r = Run("-c" + Config(Key), "-e", "key.txt");
			Assert.Equal(0, r.exit);
			Assert.Equal("Activation key successfully exported\n", r.stdout);
			Assert.Equal(KeyLines, File.ReadAllLines(Path.Combine(dir, "key.txt")));
		}

		[Fact]
		public void ImportsTrimmedLinesJoined() {
			string config = Config(null);
			// Lines of 50, 70 and 10 characters with extra spaces and CRLF breaks; trimmed and
			// joined they give back the 130-character Key.
			File.WriteAllText(Path.Combine(dir, "key.txt"), "  " + Key.Substring(0, 50) + " \r\n" + Key.Substring(50, 70) + "\r\n " + Key.Substring(120));
			var r = Run("-c", config, "-i", "key.txt");
			Assert.Equal(0, r.exit);
			Assert.Equal("Activation key successfully imported\n", r.stdout);
			Assert.Equal(Key, StoredKey(config));
		}

		[Fact]
		public void ErrorPaths() {
			var r = Run();
			Assert.Equal(1, r.exit);
			Assert.StartsWith("Config file not specified!\n" + Usage, r.stdout);

			r = Run("-c", "missing.sdf");
			Assert.Equal("Config file missing.sdf does not exist", r.stderr.Trim());

			string config = Config(null);
			// Exporting a NULL key fails.
			r = Run("-c", config);
			Assert.Equal(1, r.exit);
			Assert.StartsWith("Error: ", r.stderr);

			r = Run("-c", config, "-i", "missing.txt");
			Assert.Equal(1, r.exit);
			Assert.StartsWith("Error: ", r.stderr);
			// A failed import leaves the stored key NULL.
			Assert.Null(StoredKey(config));
		}
	}
}
