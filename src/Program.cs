/*
 * Command-line tool that finds XML report definitions under a directory and rewrites the database
 * path inside their DataSource/ConnectionString elements. Main parses the options, optionally
 * prefixes the new path with the user's documents folder, and then passes each matching file to
 * UpdateDataSourceLocations. That method edits the connection strings in memory, prints them
 * instead when testing, and writes the file back only when something changed, after an optional
 * backup copy.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using System.IO;

namespace FixRD
{
	class Program
	{
		static void Main(string[] args)
		{
			// defaults
			string rootDir = ".";
			string mask = "*.xml";
			bool recurseSubdirs = true;
			string dbfile = null;
			string newpath = null;
			bool useMyDocuments = false;
			bool createBackups = false;
			bool test = false;
			bool verbose = false;

			// process command-line agruments:
			try
			{
				// Options that take a value read it with args[++i], so an option given last
				// without its value runs past the array, and the catch below reports "missing
				// arguments" and exits with code 1.
				for (int i = 0; i < args.Length; ++i)
				{
					// Lowercasing makes the options case-insensitive, so "-DIR" and "-dir" are the
					// same.
					switch (args[i].ToLower())
					{
						// help
						case "-?":
							PrintHelpString();
							Environment.Exit(0);
							break;
						// root directory
						case "-dir":
							rootDir = args[++i];
							break;
						// file mask
						case "-mask":
							mask = args[++i];
							break;
						// recurse subdirs: use "-r-" option to disable recursing subdirectories
						case "-r-":
							recurseSubdirs = false;
							break;
						// database file name (with path)
						case "-dbfile":
							dbfile = args[++i];
							break;
						// use My Documents folder for new path to the database file
						case "-mydoc":
							useMyDocuments = true;
							break;
						// new path to the database file
						case "-newpath":
							newpath = args[++i];
							break;
						// create bacups
						case "-bak":
							createBackups = true;
							break;
						// test mode (do not write changes into files)
						case "-test":
							test = true;
							break;
						// verbose
						case "-v":
						case "-verbose":
							verbose = true;
							break;
						// unknown argument
						default:
							Console.Error.WriteLine(String.Format("Error: Unknown argument '{0}'", args[i]));
							Environment.Exit(1);
							break;
					}
				}
			}
			catch
			{
				Console.Error.WriteLine("Error: missing arguments!");
				Environment.Exit(1);
			}

			// calculate new database file path if needed
			if( useMyDocuments )
			{
				 string MyDocsDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
				 // If -mydoc is given without -newpath, the new path becomes the documents folder
				 // itself.
				 newpath = Path.Combine(MyDocsDir, newpath ?? "");
			}

			// print current argulment values (in verbose mode)
			if (verbose == true)
			{
				Console.Out.WriteLine("Running with parameters:");
				Console.Out.WriteLine(String.Format("\tRoot directory:      {0}", rootDir));
				Console.Out.WriteLine(String.Format("\tFile mask:           {0}", mask));
				Console.Out.WriteLine(String.Format("\tRecurse subdirs:     {0}", recurseSubdirs));
				Console.Out.WriteLine(String.Format("\tDB file name:        {0}", dbfile));
				Console.Out.WriteLine(String.Format("\tNew path to DB file: {0}", newpath));
				Console.Out.WriteLine(String.Format("\tCreate backups:      {0}", createBackups));
				if( test == true ) Console.Out.WriteLine("This is a test run; no files will be written.");
			}

			// main body
			try
			{
				// All matching paths are collected before any file is rewritten.
				string[] files = Directory.GetFiles(
					rootDir, mask, recurseSubdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);

				string srcFileName, dstFileName;
				foreach (string file in files)
				{
					srcFileName = file;
					// The backup takes the source name with its extension swapped, e.g.
					// "sub\report.xml" becomes "sub\report.bak".
					dstFileName = createBackups ? Path.ChangeExtension(file, ".bak") : null;

					// fix ConnectionString
					if (UpdateDataSourceLocations(srcFileName, dbfile, newpath, test, dstFileName))
						if (verbose == true) Console.Out.WriteLine(String.Format("Updated file {0}", file));
				}

				// Reaching this exit means every file was processed, because an exception from any
				// file skips the remaining files and ends with code 1 below.
				Environment.Exit(0);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine(String.Format("Error: {0}", ex.Message));
				Environment.Exit(1);
			}
		}

		// rewrites paths to Database files
		private static bool UpdateDataSourceLocations(string fileName, string dbfile, string newPath, bool test, string bakFileName)
		{
			// normailze DB file names
			if (dbfile.IndexOf('\'') >= 0 || dbfile.IndexOf('"') >= 0)
				throw new Exception(String.Format("Invalid chars in db file name: '{0}'", dbfile));

			// The pattern matches "Data Source", an "=", at least one non-semicolon character
			// ending in the escaped dbfile, then a required ";". A value that ends without ";" or
			// has nothing before the file name is left alone. For example, "Data
			// Source=C:\old\nwind.mdb;" with dbfile "nwind.mdb" and newPath "D:\db" becomes "Data
			// Source=D:\db\nwind.mdb;". dbfile must be non-null, and quotes are rejected above
			// because it is placed inside a quoted XPath literal.
			Regex dsRegex = new Regex(
				String.Format("Data Source\\s*=\\s*[^;]+{0};", Regex.Escape(dbfile)),
				RegexOptions.Compiled | RegexOptions.IgnoreCase);
			string dsReplace = String.Format("Data Source={0}\\{1};", newPath, dbfile);
			bool modified = false;

			// apply regex and update <ConnectionString> tags
			XmlDocument doc = new XmlDocument();
			// With no resolver, external resources referenced by the document are not fetched
			// during Load.
			doc.XmlResolver = null;
			doc.Load(fileName);
			// XPath contains() is case-sensitive, unlike the IgnoreCase regex, so only connection
			// strings containing dbfile with the same casing are selected.
			string query = String.Format("//Report/DataSource[contains(ConnectionString,'{0}')]", dbfile);

			XmlNodeList dataSourceNodeList = doc.SelectNodes(query);
			foreach (XmlNode dataSourceNode in dataSourceNodeList)
			{
				if (dataSourceNode.NodeType != XmlNodeType.Element) continue;

				// The indexer returns the first child element named ConnectionString.
				string cs = dataSourceNode["ConnectionString"].InnerText;
				string newcs = dsRegex.Replace(cs, dsReplace);
				bool changed = (newcs != cs);
				if (changed)
				{
					// In test mode the change is only printed, yet it still counts toward
					// modified, so the caller reports the file as updated.
					if( test == true )
						Console.Out.WriteLine(String.Format("Replaced:\r\n{0}\r\nwith:\r\n{1}", cs, newcs));
					else
						dataSourceNode["ConnectionString"].InnerText = newcs;
				}

				modified = modified || changed;
			}

			// save back into xml file
			if (modified && !test)
			{
				// The copy is taken from the unchanged file on disk before Save overwrites it, and
				// an existing backup is replaced.
				if (!String.IsNullOrEmpty(bakFileName)) File.Copy(fileName,bakFileName,true);
				doc.Save(fileName);
			}

			// True if any connection string would change, whether or not it was written.
			return modified;
		}

		// print some help text
		static private void PrintHelpString()
		{
			string help = @"Updates pathes to database files specified in DataSource / ConnectionString
element of report definitions.

-?
   Prints help (this text);

Command line arguments:

-dir <root directory>
   Specifies the root directory where to search for files (default is work directory);

-mask <file selection mask>
   Specifies which files to update (default is ""*.xml"");

-r-
   Do NOT recurse subdirectories (by default, subdirectories are recursed);

-dbfile <database file name>
    Database file path to which needs to be updated (e.g. ""-dbfile nwind.mdb"");

-newpath <new path to DB file>
   New path to the file specified by ""-dbfile"" argument;

-mydoc
   If specified, current user's MyDocuments folder is prepended to ""newpath"".

-bak
   If present, backup files will be created (with .bak extension).

-test
   If present, only prints the list of files that would be updated; no files are changed.

-v
   Verbose output.

Example:

To update path to pelrenor.mdb in all xml files in the current directory and subdirectories
to point to <current user's MyDocuments>\ComponentOne Samples\Common\pelrenor.mdb, run FixRD
as follows:

FixRD -dbfile pelrenor.mdb -newpath ""VelteNor Samples\Common"" -mydoc -bak
";
			// Printed only for "-?", after which Main exits with code 0.
			Console.Out.WriteLine(help);
		}
	}
}
