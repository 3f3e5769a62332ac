/*
 * Tests the FixRD command-line tool end to end. Each test writes report XML into a private temp
 * folder and runs the built FixRD.dll through dotnet, with that folder as the working directory.
 * It then checks the exit code, the console output and the files left behind. Run captures both
 * output streams and can point HOME at a fake home for -mydoc. Rewritten builds the connection
 * string expected after a rewrite. Dispose removes the folder once each test's instance is done.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FixRD.Tests
{
	// Main ends in Environment.Exit, so each test runs the built program as a child process
	// on report files in its own temp folder.
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Only the first data source names nwind.mdb, so a rewrite must change just that one, keep
		/// its Provider and Mode parts, and leave other.mdb as it is.
		/// </summary>
		const string Report = "<Reports>\n"
			+ "<Report><DataSource><ConnectionString>Provider=Jet;Data Source=C:\\Old\\nwind.mdb;Mode=Read</ConnectionString></DataSource></Report>\n"
			+ "<Report><DataSource><ConnectionString>Provider=Jet;Data Source=C:\\Old\\other.mdb;</ConnectionString></DataSource></Report>\n"
			+ "</Reports>";
		/// <summary>
		/// Has no nwind.mdb source, so a run must leave this file unchanged, unlisted and without a
		/// backup.
		/// </summary>
		const string OtherReport = "<Report><DataSource><ConnectionString>Data Source=C:\\Old\\other.mdb;</ConnectionString></DataSource></Report>";

		/// <summary>
		/// A fresh folder per test instance; since it is also the child's working directory, runs
		/// without -dir still act on it.
		/// </summary>
		readonly string dir = Directory.CreateTempSubdirectory("fixrd").FullName;

		public void Dispose()
		{
			// Recursive, so sub folders and any .bak files go too.
			Directory.Delete(dir, true);
		}

		// writes a file under the temp folder and returns its full path
		string Write(string name, string text)
		{
			string path = Path.Combine(dir, name);
			// Creates parents such as "sub" for nested names; does nothing when the folder already
			// exists.
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text);
			return path;
		}

		(int Code, string Out, string Err) Run(string home, params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "FixRD.dll"));
			foreach (string arg in args) psi.ArgumentList.Add(arg);
			if (home != null)
			{
				psi.Environment["HOME"] = home;
				// Removed so only the HOME set here decides where the child looks for the
				// Documents folder.
				psi.Environment.Remove("XDG_CONFIG_HOME");
			}
			using Process process = Process.Start(psi);
			// One stream is read asynchronously while the other is drained, so neither pipe can
			// fill up and stall the child.
			var stdout = process.StandardOutput.ReadToEndAsync();
			string stderr = process.StandardError.ReadToEnd();
			// ExitCode is only readable once the process has exited.
			process.WaitForExit();
			return (process.ExitCode, stdout.Result, stderr);
		}

		static string Rewritten(string path)
		{
			// For example, Rewritten("X") gives Provider=Jet;Data Source=X\nwind.mdb;Mode=Read.
			return String.Format("Provider=Jet;Data Source={0}\\nwind.mdb;Mode=Read", path);
		}

		[Fact]
		public void HelpPrintsOptions()
		{
			var result = Run(null, "-?");
			Assert.Equal(0, result.Code);
			Assert.Contains("Command line arguments:", result.Out);
			Assert.Contains("-newpath <new path to DB file>", result.Out);
		}

		[Fact]
		public void RewritesMatchingSourcesUnderMaskAndRecursion()
		{
			string top = Write("a.rdl", Report);
			string nested = Write(Path.Combine("sub", "b.rdl"), Report);
			// not XML: reading it would fail the run, so the mask must keep it out
			Write("skip.xml", "not xml");

			// -r- turns recursion off, so sub/b.rdl must stay untouched; the second run without it
			// shows recursion is on by default.
			var result = Run(null, "-dir", dir, "-mask", "*.rdl", "-r-", "-dbfile", "nwind.mdb", "-newpath", "X");
			Assert.Equal(0, result.Code);
			Assert.Equal(Report, File.ReadAllText(nested));
			string text = File.ReadAllText(top);
			Assert.Contains(Rewritten("X"), text);
			Assert.Contains("Data Source=C:\\Old\\other.mdb;", text);

			Assert.Equal(0, Run(null, "-dir", dir, "-mask", "*.rdl", "-dbfile", "nwind.mdb", "-newpath", "X").Code);
			Assert.Contains(Rewritten("X"), File.ReadAllText(nested));
		}

		[Fact]
		public void MyDocPutsNewPathUnderDocuments()
		{
			string docs = Directory.CreateDirectory(Path.Combine(dir, "home", "Documents")).FullName;
			string file = Write("a.xml", Report);

			// With -mydoc, the -newpath value is placed under Documents; without -newpath,
			// Documents itself becomes the path.
			Assert.Equal(0, Run(Path.Combine(dir, "home"), "-dbfile", "nwind.mdb", "-newpath", "Samples", "-mydoc").Code);
			Assert.Contains(Rewritten(Path.Combine(docs, "Samples")), File.ReadAllText(file));

			Assert.Equal(0, Run(Path.Combine(dir, "home"), "-dbfile", "nwind.mdb", "-mydoc").Code);
			Assert.Contains(Rewritten(docs), File.ReadAllText(file));
		}

		[Fact]
		public void BackupKeepsOriginalOfChangedFilesOnly()
		{
			string file = Write("a.xml", Report);
			string nested = Write(Path.Combine("sub", "b.xml"), Report);
			Write("c.xml", OtherReport);

			Assert.Equal(0, Run(null, "-dbfile", "nwind.mdb", "-newpath", "X", "-bak").Code);
			Assert.Equal(Report, File.ReadAllText(Path.ChangeExtension(file, ".bak")));
			Assert.Equal(Report, File.ReadAllText(Path.ChangeExtension(nested, ".bak")));
			// c.xml had no match, so it gets no backup.
			Assert.False(File.Exists(Path.Combine(dir, "c.bak")));

			// the files already hold the new path, so nothing is changed or backed up again
			var second = Run(null, "-dbfile", "nwind.mdb", "-newpath", "X", "-bak", "-v");
			Assert.Equal(0, second.Code);
			Assert.DoesNotContain("Updated file", second.Out);
			Assert.Equal(Report, File.ReadAllText(Path.ChangeExtension(file, ".bak")));
		}

		[Fact]
		public void TestModeShowsReplacementAndWritesNothing()
		{
			string file = Write("a.xml", Report);
			var result = Run(null, "-dbfile", "nwind.mdb", "-newpath", "X", "-test", "-bak", "-verbose");
			Assert.Equal(0, result.Code);
			Assert.Contains("This is a test run; no files will be written.", result.Out);
			// The expected text uses \r\n line breaks whatever the platform.
			Assert.Contains(String.Format("Replaced:\r\n{0}\r\nwith:\r\n{1}", "Provider=Jet;Data Source=C:\\Old\\nwind.mdb;Mode=Read", Rewritten("X")), result.Out);
			Assert.Equal(Report, File.ReadAllText(file));
			Assert.False(File.Exists(Path.ChangeExtension(file, ".bak")));
		}

		[Fact]
		public void VerboseListsParametersAndUpdatedFiles()
		{
			string file = Write("a.xml", Report);
			string other = Write("c.xml", OtherReport);
			var result = Run(null, "-dir", dir, "-dbfile", "nwind.mdb", "-newpath", "X", "-v");
			Assert.Equal(0, result.Code);
			Assert.Contains("Running with parameters:", result.Out);
			Assert.Contains("\tDB file name:        nwind.mdb", result.Out);
			Assert.Contains(String.Format("Updated file {0}", file), result.Out);
			Assert.DoesNotContain(other, result.Out);
		}

		/// <summary>
		/// Covers an unknown option, -dir with no value, a quote in the db file name, and a mask
		/// that selects non-XML. Each must exit with 1 and start stderr with its message.
		/// </summary>
		[Theory]
		[InlineData("Error: Unknown argument '-foo'", "-foo")]
		[InlineData("Error: missing arguments!", "-dbfile", "nwind.mdb", "-dir")]
		[InlineData("Error: Invalid chars in db file name: 'n\"wind.mdb'", "-dbfile", "n\"wind.mdb")]
		[InlineData("Error: Data at the root level is invalid.", "-mask", "*.txt", "-dbfile", "nwind.mdb")]
		public void ErrorsPrintMessageAndExitOne(string message, params string[] args)
		{
			Write("a.xml", Report);
			// Gives the *.txt case a file whose parse fails.
			Write("bad.txt", "not xml");
			var result = Run(null, args);
			Assert.Equal(1, result.Code);
			Assert.StartsWith(message, result.Err);
		}
	}
}
