/*
 * Runs the built qryperf executable as a child process and checks its exit codes, its standard
 * output and error text, and the files it writes. Each test instance gets a fresh home and working
 * directory from the field initializers, and Dispose deletes them, so settings and history do not
 * carry over between tests. Start redirects all three streams and points HOME and ODBCINI into the
 * test home. Run is Start with empty input. Tests write a scripts file, run commands, then read
 * IniPath and the history CSV.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace qryperf.Tests
{
	// Runs the bundled qryperf as a user would, with a HOME and a working directory of the test's own.
	public class QryperfTests : IDisposable
	{
		/// <summary>
		/// Climbs four levels from the test output folder to the src project's Debug net48 build
		/// output; Process.Start needs that file to be there.
		/// </summary>
		static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/qryperf"));

		/// <summary>
		/// Verbatim, not interpolated, so ${{ten}} stays literal and makes ten2 expand to ten's
		/// query. The mem.dsn value spans two lines. The recursive query yields i = 1..10 with i*i,
		/// so 10 rows and 2 columns.
		/// </summary>
		const string Scripts = @"@info = General info
@defaultDsn = mem
@mem.dsn =
Driver=SQLite3
Database=:memory:
@ten = WITH RECURSIVE t(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM t WHERE i < 10) SELECT i, i * i AS sq FROM t
@ten.info = Ten rows
@ten2 = ${{ten}}
";

		/// <summary>
		/// xUnit builds a new instance per test, so these initializers give every test its own pair
		/// of directories.
		/// </summary>
		readonly string _home = Directory.CreateTempSubdirectory("qryperf-home").FullName;
		readonly string _dir = Directory.CreateTempSubdirectory("qryperf-work").FullName;

		public QryperfTests()
		{
			// IniPath lies in this folder, which exists before any run.
			Directory.CreateDirectory(Path.Combine(_home, ".config"));
		}

		public void Dispose()
		{
			Directory.Delete(_home, true);
			Directory.Delete(_dir, true);
		}

		string IniPath => Path.Combine(_home, ".config", "qryperf.ini");

		string PathOf(string name) => Path.Combine(_dir, name);

		void Write(string name, string text) => File.WriteAllText(PathOf(name), text);

		/// <summary>
		/// For scripts file "p.sql", history goes to "p-history.csv" in the working directory: a
		/// header line, then one line per run.
		/// </summary>
		string[] History(string scripts) => File.ReadAllLines(PathOf(scripts + "-history.csv"));

		(int Code, string Out, string Err) Start(string file, string input, params string[] args)
		{
			var psi = new ProcessStartInfo(file)
			{
				WorkingDirectory = _dir,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			// ArgumentList passes each argument unsplit, so values with spaces such as the
			// script(1) command stay whole.
			foreach (var arg in args)
				psi.ArgumentList.Add(arg);
			// Setting HOME and dropping XDG_CONFIG_HOME keeps the settings file at IniPath.
			// ODBCINI makes the ODBC driver manager read a file in the test home.
			psi.Environment["HOME"] = _home;
			psi.Environment.Remove("XDG_CONFIG_HOME");
			psi.Environment["ODBCINI"] = Path.Combine(_home, ".odbc.ini");
			using (var p = Process.Start(psi))
			{
				// Closing stdin after writing gives the child end of input, which the masked
				// prompt in SetCreds needs.
				p.StandardInput.Write(input);
				p.StandardInput.Close();
				// Stdout is drained asynchronously while stderr is read. Reading them one after
				// another could block if the child fills the unread pipe.
				var stdout = p.StandardOutput.ReadToEndAsync();
				var stderr = p.StandardError.ReadToEnd();
				p.WaitForExit();
				return (p.ExitCode, stdout.Result, stderr);
			}
		}

		(int Code, string Out, string Err) Run(params string[] args) => Start(Exe, "", args);

		[Fact]
		public void FirstStartWritesSettingsAndDefaultScriptsThatRun()
		{
			var first = Run("list");
			// The first start fails with 11 yet leaves the INI and a default qryperf.sql. The next
			// bare "run" uses that file and returns one row.
			Assert.Equal(11, first.Code);
			Assert.Contains("'qryperf.sql' was not found", first.Err);
			Assert.True(File.Exists(IniPath));
			Assert.True(File.Exists(PathOf("qryperf.sql")));

			var run = Run("run");
			Assert.Equal(0, run.Code);
			Assert.Contains("rows 1\n", run.Err);
		}

		[Fact]
		public void HelpShowsGeneralAndCommandHelp()
		{
			Assert.Contains("Settings: " + IniPath, Run("help").Err);
			Assert.Contains("Usage: qryperf run [FILE.]NAME", Run("help", "run").Err);
			// An unknown help topic still exits with 0.
			var unknown = Run("help", "nope");
			Assert.Equal(0, unknown.Code);
			Assert.Contains("No help for 'nope'", unknown.Err);
		}

		[Fact]
		public void InfoShowsGeneralAndScriptInfo()
		{
			Write("p.sql", Scripts);
			// "p." with nothing after the dot asks for the file's general info.
			Assert.Contains("General info", Run("info", "p.").Err);
			Assert.Contains("Ten rows", Run("info", "p.ten").Err);
			Assert.Contains("No additional information provided for 'other'", Run("info", "p.other").Err);
		}

		[Fact]
		public void ListShowsScriptsTextsAndDsns()
		{
			Write("p.sql", Scripts + "@notes.info = A text\nits second line\n");
			var list = Run("list", "p.").Out;
			var texts = list.IndexOf("Available Texts");
			var dsns = list.IndexOf("Available DSNs");
			// Each entry must fall inside its heading's span: scripts before "Available Texts",
			// notes with only its first info line between the headings, mem after "Available
			// DSNs".
			Assert.InRange(list.IndexOf("ten\tTen rows"), 0, texts);
			Assert.InRange(list.LastIndexOf("notes\tA text\n"), texts, dsns);
			Assert.InRange(list.IndexOf("mem\tDriver=SQLite3\n"), dsns, list.Length);
		}

		[Fact]
		public void ScriptExpandsPlaceholdersWithOverrides()
		{
			Write("p.sql", "@table = t\n@q = SELECT * FROM ${{table}} WHERE x = '${{nosuch}}'\n@empty =\n");
			// The unset ${{nosuch}} expands to nothing. A name with empty text counts as no
			// script.
			Assert.Contains("SELECT * FROM t WHERE x = ''\n", Run("script", "p.q").Out);
			Assert.Contains("No script with the name provided 'empty'", Run("script", "p.empty").Out);

			// The extra arguments are an output file and a name=value override; the written file
			// has no trailing newline.
			Assert.Equal(0, Run("script", "p.q", "out.sql", "table=u").Code);
			Assert.Equal("SELECT * FROM u WHERE x = ''", File.ReadAllText(PathOf("out.sql")));
		}

		[Fact]
		public void RunPrintsStatisticsAndAppendsHistory()
		{
			Write("p.sql", Scripts + "@ten.hashRate = 3\n");
			var run = Run("run", "p.ten");
			Assert.Equal(0, run.Code);
			Assert.Contains("script ten\nrows 10\ncolumns 2\nsecs ", run.Err);
			Assert.Contains("rows/sec ", run.Err);

			var hash = Run("run", "p.ten", "mode=hash");
			// With hashRate 3 and ten rows, hash mode writes exactly three '#' to stderr.
			Assert.Equal(3, hash.Err.Count(c => c == '#'));

			var history = History("p");
			// The header plus one line each for the plain run and the hash run.
			Assert.Equal(3, history.Length);
			Assert.Equal("dsn\tqueryName\tnRows\tnFlds\tqrytime\tthroughput\tparams", history[0]);
			Assert.StartsWith("mem\tten\t10\t2\t", history[1]);
			Assert.EndsWith("\tp.ten,mode=hash", history[2]);
		}

		[Fact]
		public void RunInCsvModeWritesHeaderAndEveryRow()
		{
			// 20,000 rows pass the memory buffer; the mode is the file's last variable.
			Write("p.sql", Scripts.Replace("i < 10", "i < 20000") + "@mode = csv\n\n");
			// SkipWhile drops the stats before the "i,sq" header. That leaves 1 header, 20000 rows
			// and the empty piece after the final newline: 20002. Row 20000 is 20000 squared,
			// 400000000.
			var lines = Run("run", "p.ten").Out.Split('\n').SkipWhile(l => l != "i,sq").ToArray();
			Assert.Equal(20002, lines.Length);
			Assert.Equal("1,1", lines[1]);
			Assert.Equal("20000,400000000", lines[20000]);
		}

		[Fact]
		public void MaxRowsOfTheScriptWinsOverTheGlobalOne()
		{
			Write("p.sql", Scripts + "@maxRows = 5\n@ten.maxRows = 3\n");
			// ten's own 3 beats the global 5. ten2 runs ten's query but has no maxRows, so 5
			// applies. The ten2.maxRows=4 argument beats both.
			Assert.Contains("rows 3\n", Run("run", "p.ten").Err);
			Assert.Contains("rows 5\n", Run("run", "p.ten2").Err);
			Assert.Contains("rows 4\n", Run("run", "p.ten2", "ten2.maxRows=4").Err);
		}

		[Fact]
		public void MultiRunRunsEachScriptOnItsOwnConnection()
		{
			Write("p.sql", Scripts);
			var run = Run("multirun", "mode=hash", "p.ten", "p.ten2", "maxRows=4");
			Assert.Equal(0, run.Code);
			// Splitting on the phrase and subtracting one counts it: two connections for two
			// scripts. The trailing maxRows=4 still reaches ten2.
			Assert.Equal(2, run.Out.Split("Creating new connection").Length - 1);
			Assert.Contains("script ten2\nrows 4\n", run.Err);
			Assert.Equal(3, History("p").Length);
		}

		[Fact]
		public void MultiRunReuseConnectionKeepsItsDsn()
		{
			// Connect gets the name without the file: p.ten.dsn would fall back to the broken defaultDsn.
			Write("p.sql", Scripts + "@ten.dsn = mem\n@defaultDsn = nosuch\n");
			var run = Run("multirun", "reuseconnection", "p.ten", "p.ten2");
			Assert.Equal(0, run.Code);
			// With reuseconnection one connection serves both scripts, and every history row keeps
			// dsn mem.
			Assert.Equal(1, run.Out.Split("Creating new connection").Length - 1);
			Assert.Contains("existing connection", run.Out);
			Assert.All(History("p").Skip(1), row => Assert.StartsWith("mem\tp.ten", row));
		}

		[Fact]
		public void SetCredsStoresEncryptedCredentialsThatRunUses()
		{
			// The masked prompt reads keys from a terminal: script(1) gives it one.
			var set = Start("script", "UID=me;PWD=secret\r", "-qec", Exe + " setcreds mem", "/dev/null");
			Assert.Equal(0, set.Code);
			var ini = File.ReadAllText(IniPath);
			// Stored as a [mem.dsn] section whose creds are 32 or more hex digits, with no plain
			// password.
			Assert.Matches(@"\[mem\.dsn\]\ncreds=[0-9A-F]{32,}\n", ini);
			Assert.DoesNotContain("secret", ini);

			Write("p.sql", Scripts);
			var run = Run("run", "p.ten");
			Assert.Equal(0, run.Code);
			Assert.DoesNotContain("Note: no credentials", run.Out);
		}

		[Fact]
		public void SetScriptsMakesTheFileTheDefault()
		{
			Write("p.sql", Scripts);
			Assert.Equal(0, Run("setscripts", "p.sql").Code);
			Assert.Contains("scriptsFile=" + PathOf("p.sql"), File.ReadAllText(IniPath));

			var list = Run("list");
			Assert.Contains("Using scripts file: " + PathOf("p.sql"), list.Err);
			Assert.Contains("ten\tTen rows", list.Out);
		}

		[Fact]
		public void ConnectFindsEmbeddedDsnThenDsnFileThenOdbcDsn()
		{
			Write("p.sql", Scripts + "@q = SELECT 1\n@q.dsn = filedsn\n@r = SELECT 2\n@r.dsn = sysdsn\n@ten.dsn = mem\n");
			Write("q.dsn", "[filedsn]\nDriver=SQLite3\nDatabase=f.db\n");
			Write("ten.dsn", "[mem]\nDriver=SQLite3\nDatabase=f.db\n");
			File.WriteAllText(Path.Combine(_home, ".odbc.ini"), "[sysdsn]\nDriver=SQLite3\nDatabase=s.db\n");

			// ten's embedded mem DSN wins over ten.dsn, whose Database differs. q's filedsn comes
			// from q.dsn, and r's sysdsn is printed as DSN=sysdsn.
			Assert.Contains("Driver={SQLite3};Database=:memory:\n", Run("run", "p.ten").Err);
			var file = Run("run", "p.q");
			Assert.Equal(0, file.Code);
			Assert.Contains("Driver={SQLite3};Database=f.db\n", file.Err);
			var odbc = Run("run", "p.r");
			Assert.Equal(0, odbc.Code);
			Assert.Contains("DSN=sysdsn\n", odbc.Err);
			// The global dsn wins over the script's.
			Assert.Contains("Database=:memory:\n", Run("run", "p.r", "dsn=mem").Err);
		}

		[Fact]
		public void ErrorsExitWithTheirCodes()
		{
			Write("p.sql", Scripts + "@q = SELECT 1\n@q.dsn = other\n@bad = SELECT * FROM no_such_table\n");
			Write("q.dsn", "[filedsn]\nDriver=SQLite3\n");
			// 5: unknown script. 9: q.dsn lacks the section "other". 10: unknown DSN. 13: failing
			// SQL. 14 and 16: missing argument. 17: missing scripts file.
			Assert.Equal(5, Run("run", "p.nosuch").Code);
			Assert.Equal(9, Run("run", "p.q").Code);
			Assert.Equal(10, Run("run", "p.ten", "dsn=nosuch").Code);
			Assert.Equal(13, Run("run", "p.bad").Code);
			Assert.Equal(14, Run("setcreds").Code);
			Assert.Equal(16, Run("setscripts").Code);
			Assert.Equal(17, Run("setscripts", "nosuch.sql").Code);
			Assert.Contains("Unknown command 'frobnicate'", Run("frobnicate").Out);

			// A creds value not in the form setcreds writes makes run exit with 2.
			File.WriteAllText(IniPath, "[mem.dsn]\ncreds=00112233\n");
			Assert.Equal(2, Run("run", "p.ten").Code);
		}
	}
}
