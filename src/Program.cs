/*
 * Times SQL queries run over ODBC from the command line. Main loads a per-user INI settings file
 * and then hands the first argument to a command handler. Handlers read a scripts file of "@name =
 * value" variables into a shared case-insensitive dictionary, with command-line "name=value"
 * overrides. Running a script then resolves a DSN and stored encrypted credentials into a
 * connection string, streams the rows as CSV, hash marks or a plain count, and appends the timing
 * to a tab-separated history file. ReadVars must run before any variable lookup, and LoadIniFile
 * before any credential or settings access. Errors end the process through ExitError with distinct
 * exit codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace qryperf
{
	class Program
	{

		// Supply your own piece of data to make unique password hashes
		// (works at the user level)
		static byte[] EXTRA_ENTROPY = Encoding.UTF8.GetBytes("qryperf");
		private const string DEFAULT_HELP_TEXT = "$ qryperf <query-to-run>";
		/// <summary>
		/// Row cap per query when neither "&lt;script&gt;.maxRows" nor "maxRows" is set.
		/// </summary>
		private const int DEFAULT_MAX_ROWS = 100000;
		/// <summary>
		/// Rows per '#' mark written to stderr in hash mode.
		/// </summary>
		private const int DEFAULT_HASH_RATE = 1000;
		private const string DEFAULT_MODE = "count";
		/// <summary>
		/// Seconds between throughput lines on stderr; a value of 0 or less turns the reports off.
		/// </summary>
		private const int DEFAULT_THROUGHPUT_REPORT_PERIOD = 60;
		/// <summary>
		/// StringBuilder length, in characters, at which buffered CSV rows are flushed to stdout.
		/// </summary>
		private const int MEMORY_BUFFER_SIZE = 131072;

		static Dictionary<string, string> _vars = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Holds "name=value" arguments from the command line. GetStringVar and GetIntVar check it
		/// before _vars; GetBoolVar does not.
		/// </summary>
		static Dictionary<string, string> _varOverrides = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Persisted user settings: [settings] scriptsFile, and a [&lt;dsn&gt;.dsn] section per DSN
		/// holding the hex-encoded encrypted "creds".
		/// </summary>
		static IniFile _iniFile = new IniFile(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// On first run it writes an empty INI file so later saves have a file to replace;
		/// otherwise it loads the existing one into _iniFile.
		/// </summary>
		static void LoadIniFile()
		{
			var iniFile = IniFilePath();

			if (!File.Exists(iniFile))
			{
				_iniFile.SaveEmptySections = true;
				_iniFile.Save(iniFile, FileMode.Create);
			}
			else
			{
				_iniFile.Load(iniFile);
			}
		}


		/// <summary>
		/// Used for both failures and normal text output, as help and info exit with code 0.
		/// Environment.Exit does not return, so a "throw;" placed after a call is never reached.
		/// </summary>
		public static void ExitError(int code, string error)
		{
			Console.Error.WriteLine(error);
			Environment.Exit(code);
		}

		/// <summary>
		/// Returns the executable's file name with ".exe" removed, ignoring case; e.g.
		/// "qryperf.exe" gives "qryperf". That name is the base of the default INI and scripts file
		/// names.
		/// </summary>
		public static string ProgramName()
		{
			var s = Path.GetFileName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
			if (s.EndsWith(".exe", true, System.Globalization.CultureInfo.InvariantCulture))
				s = s.Substring(0, s.Length - ".exe".Length);
			return s;
		}

		public static string ProgramDir()
		{
			return Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
		}


		/// <summary>
		/// Gives "&lt;ApplicationData&gt;\&lt;program&gt;.ini", so each Windows user has separate
		/// settings and credentials.
		/// </summary>
		public static string IniFilePath()
		{
			var s = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			return Path.Combine(s, ProgramName() + ".ini");
		}

		/// <summary>
		/// Encrypts with DPAPI in CurrentUser scope, using EXTRA_ENTROPY. Only the same user, with
		/// the same entropy bytes, can decrypt the result. Failure exits with code 1.
		/// </summary>
		public static byte[] Encrypt(string cred)
		{
			try
			{
				byte[] bytes = Encoding.UTF8.GetBytes(cred);

				return ProtectedData.Protect(bytes, EXTRA_ENTROPY, DataProtectionScope.CurrentUser);
			}
			catch (CryptographicException ex)
			{
				ExitError(1, "Failed to encrypt credentials. " + ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Reverses Encrypt. Data saved by another user, or with different entropy, fails here and
		/// exits with code 2.
		/// </summary>
		public static string Decrypt(byte[] cred)
		{
			try
			{
				byte[] bytes = ProtectedData.Unprotect(cred, EXTRA_ENTROPY, DataProtectionScope.CurrentUser);
				return Encoding.UTF8.GetString(bytes);
			}
			catch (CryptographicException ex)
			{
				ExitError(2, "Failed to decrypt credentials. " + ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Reads the raw _vars value with no override and no ${{}} expansion. bool.TryParse accepts
		/// only "true"/"false" in any case; anything else exits with code 3.
		/// </summary>
		static bool GetBoolVar(string varname, bool defval)
		{
			if (!_vars.ContainsKey(varname))
			{
				return defval;
			}

			var s = _vars[varname];
			bool value;

			if (!bool.TryParse(s, out value))
			{
				ExitError(3, "Failed to parse boolean variable '" + varname + "'");
			}

			return value;
		}

		static string GetStringVar(string varname, string defval)
		{
			if (_varOverrides.ContainsKey(varname))
			{
				return _varOverrides[varname];
			}

			if (!_vars.ContainsKey(varname) || string.IsNullOrWhiteSpace(_vars[varname]))
			{
				return defval;
			}

			var varval = _vars[varname];
			if (varval == null)
				return null;

			var sb = new StringBuilder(varval.Length * 2);
			int next = 0;

			for (; ; )
			{
				var start = varval.IndexOf("${{", next);
				if (start < 0)
				{
					sb.Append(varval.Substring(next));
					break;
				}

				// The search for "}}" starts after the "${{" so the closing braces must follow the
				// name.
				var end = varval.IndexOf("}}", start + 3);
				if (end < 0)
				{
					sb.Append(varval.Substring(next));
					break;
				}

				sb.Append(varval.Substring(next, start - next)); // part before variable
				var vn = varval.Substring(start + 3, end - start - 3); // var name
				sb.Append(GetStringVar(vn, ""));
				// Resumes scanning just after the "}}", so the expanded text is not scanned again.
				next = end + 2;
			}

			return sb.ToString();
		}

		/// <summary>
		/// Returns defval only when neither dictionary has the name. A present but blank value
		/// expands to null, fails int.TryParse and exits with code 4.
		/// </summary>
		static int GetIntVar(string varname, int defval)
		{
			if (!_vars.ContainsKey(varname) && !_varOverrides.ContainsKey(varname))
			{
				return defval;
			}

			var s = GetStringVar(varname, null);
			int value;

			if (!int.TryParse(s, out value))
			{
				ExitError(4, "Failed to parse integer variable '" + varname + "'");
			}

			return value;
		}

		/// <summary>
		/// Returns the given name, or the "defaultScript" variable when the name is null or empty.
		/// </summary>
		static string GetScriptName(string scriptName)
		{
			if (!string.IsNullOrEmpty(scriptName))
			{
				return scriptName;
			}

			return GetStringVar("defaultScript", null);
		}


		/// <summary>
		/// Returns the seconds from just before ExecuteReader to just after the last row read.
		/// scriptName is passed by ref because it may be replaced by "defaultScript", and callers
		/// then report the name actually run. Each setting is looked up as
		/// "&lt;script&gt;.&lt;key&gt;", then the global key, then the constant.
		/// </summary>
		static double MeasureQuery(OdbcConnection con, ref string scriptName, out long nRows, out long nFlds)
		{
			scriptName = string.IsNullOrEmpty(scriptName) ? GetStringVar("defaultScript", null) : scriptName;
			var cmdText = GetStringVar(scriptName, null);
			if (string.IsNullOrWhiteSpace(cmdText))
			{
				ExitError(5, "Query '" + scriptName + "' is empty or not defined");
			}

			// Example: for script "big", "big.maxRows" wins, then "maxRows", then 100000.
			var maxRows = GetIntVar(scriptName + ".maxRows", GetIntVar("maxRows", DEFAULT_MAX_ROWS));
			var hashRate = GetIntVar(scriptName + ".hashRate", GetIntVar("hashRate", DEFAULT_HASH_RATE));
			var throughputReportPeriod = GetIntVar(scriptName + ".throughputReportPeriod", GetIntVar("throughputReportPeriod", DEFAULT_THROUGHPUT_REPORT_PERIOD));
			var defaultMode = GetStringVar(scriptName + ".mode", DEFAULT_MODE);
			// A global "mode" (e.g. "mode=csv" on the command line) beats the script's own mode.
			// Modes are compared case-sensitively, and any value other than "csv" or "hash" only
			// counts rows.
			var mode = GetStringVar("mode", defaultMode);
			var modeIsCsv = mode.Equals("csv");
			var modeIsHash = mode.Equals("hash");

			// Converts seconds to ticks; 60 gives 600,000,000 ticks.
			var throughputReportTimeSpan = throughputReportPeriod * TimeSpan.TicksPerSecond;
			var lastReportTime = DateTime.Now.Ticks;
			var throughputReportRowsCount = 0;
			DateTime endTime;

			using (var cmd = new OdbcCommand(cmdText, con))
			{
				var startTime = DateTime.Now;
				nFlds = 0;
				nRows = 0;

				var hashCount = 0;

				using (var reader = cmd.ExecuteReader())
				{
					if (modeIsCsv)
					{
						// header
						var nFields = 0;
						// The header row is written straight to stdout, ahead of any buffered
						// rows, as comma-joined column names.
						while (nFields < reader.FieldCount)
						{
							Console.Write((nFields > 0 ? "," : "") + reader.GetName(nFields));
							nFields++;
						}
						Console.WriteLine();
					}

					// The buffer holds formatted CSV rows; it is written to stdout once it passes
					// MEMORY_BUFFER_SIZE and after the last row.
					var sb = new StringBuilder(MEMORY_BUFFER_SIZE + 1024);

					// Stops at maxRows even if more rows remain, so the timing covers only the
					// rows read.
					while (nRows < maxRows && reader.Read())
					{
						// FieldCount is taken from the first row, so a result with no rows reports
						// 0 columns.
						if (nFlds == 0) nFlds = reader.FieldCount;
						nRows++;
						hashCount++;
						throughputReportRowsCount++;

						if (throughputReportTimeSpan > 0)
						{
							var curTime = DateTime.Now.Ticks;
							if (curTime - lastReportTime > throughputReportTimeSpan)
							{
								// Integer division over the nominal period. For example, 1500 rows
								// over 60 seconds gives 25. The period actually elapsed can be
								// longer, because the check runs only when a row arrives.
								var rate = throughputReportRowsCount / throughputReportPeriod;
								var timenow = DateTime.Now.ToLocalTime();
								Console.Error.WriteLine(string.Format("Time: {0} ; rows/sec: {1}", timenow, rate));
								lastReportTime = curTime;
								throughputReportRowsCount = 0;
							}
						}

						if (modeIsCsv)
						{
							for (int i = 0; i < reader.FieldCount; i++)
							{
								// A database NULL becomes an empty field.
								var s = "";
								if (!reader.IsDBNull(i))
								{
									var fieldType = reader.GetFieldType(i);
									if (fieldType == typeof(decimal))
									{
										// Decimals use the current culture's ToString. Byte arrays
										// become hyphenated hex pairs, and DateTime uses the
										// sortable "s" format (yyyy-MM-ddTHH:mm:ss).
										s = reader.GetDecimal(i).ToString();
									}
									else if (fieldType == typeof(byte[]))
									{
										s = BitConverter.ToString((byte[])reader.GetValue(i));
									}
									else if (fieldType == typeof(DateTime))
									{
										s = reader.GetDateTime(i).ToString("s");
									}
									else
									{
										s = reader.GetValue(i).ToString();
									}
								}

								if (i > 0)
									sb.Append(",");
								sb.Append(s);
							}
							sb.Append("\n");
						}
						else if (modeIsHash)
						{
							// With hashRate 1000, reading 5,500 rows prints 5 marks.
							if (hashCount >= hashRate)
							{
								Console.Error.Write("#");
								hashCount = 0;
							}
						}

						// The check runs in every mode, but only csv mode adds to the buffer.
						if (sb.Length > MEMORY_BUFFER_SIZE)
						{
							Console.Write(sb);
							sb.Clear();
						}
					}
					// Flushes the last partial buffer, which may be empty.
					Console.Write(sb);

					// endTime is taken before reader.Close, so closing time is not counted.
					endTime = DateTime.Now;
					reader.Close();
				}

				if (modeIsHash)
				{
					// Ends the line of '#' marks on stderr.
					Console.Error.WriteLine();
				}
				var qryDuration = (endTime - startTime);
				return qryDuration.TotalSeconds;
			}
		}

		/// <summary>
		/// Reads the hex string saved by DoSetCreds from [&lt;dsn&gt;.dsn] creds. Each pair of hex
		/// digits becomes one byte before Decrypt; e.g. "0AFF" gives {0x0A, 0xFF}. A decryption
		/// failure exits with code 2 from Decrypt.
		/// </summary>
		static string GetConnectionCreds(string dsn)
		{
			var hexCreds = _iniFile[dsn + ".dsn"]["creds"].ToString();
			if (hexCreds == null)
				return null;
			var encryptedCreds =
				Enumerable.Range(0, hexCreds.Length)
				.Where(x => x % 2 == 0)
				.Select(x => Convert.ToByte(hexCreds.Substring(x, 2), 16))
				.ToArray();
			try
			{
				return Decrypt(encryptedCreds);
			}
			catch (Exception ex)
			{
				ExitError(6, "Failed to read/descrypt creds for DSN " + dsn + "; " + ex.Message);
				throw;
			}
		}

		/// <summary>
		/// The DSN name comes from the "dsn" variable, then "&lt;script&gt;.dsn", then
		/// "defaultDsn". The connection string comes from the first of these that applies: an
		/// embedded "@&lt;dsn&gt;.dsn" variable, a "&lt;script&gt;.dsn" file with a [&lt;dsn&gt;]
		/// section, or plain "DSN=&lt;dsn&gt;". Decrypted credentials are appended after a ';'.
		/// </summary>
		static OdbcConnection Connect(string script, out string dsn)
		{
			var defaultDsn = GetStringVar("defaultDsn", "");
			var scriptDsn = GetStringVar(script + ".dsn", defaultDsn);
			dsn = GetStringVar("dsn", scriptDsn); // global var can override settings

			var dsnCredsToAppend = GetConnectionCreds(dsn);
			if (string.IsNullOrWhiteSpace(dsnCredsToAppend))
			{
				Console.WriteLine("Note: no credentials were specified for DSN '" + dsn + "'");
			}

			var connStr = "";

			// embedded DSN?
			if (_vars.ContainsKey(dsn + ".dsn"))
			{
				// The variable holds bare "key=value" lines, so a section header is prepended to
				// let IniFile parse them as one section.
				var dsnSection = "[DSN]\n" + GetStringVar(dsn + ".dsn", null);
				using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(dsnSection)))
				{
					var ini = new IniFile();
					ini.Load(ms);
					var section = ini["DSN"];
					var sb = new OdbcConnectionStringBuilder();
					foreach (var key in section.Keys)
					{
						sb.Add(key, section[key].Value);
					}
					connStr = sb.ToString();
				}
			}

			// external dsn file
			if (string.IsNullOrWhiteSpace(connStr))
			{
				var progDir = ProgramDir();
				// The file is named after the script, not the DSN. It is looked for in the current
				// directory first, then in the program's directory.
				var dsnFullPath = script + ".dsn";
				if (!File.Exists(dsnFullPath))
				{
					dsnFullPath = Path.Combine(progDir, script + ".dsn");
					if (!File.Exists(dsnFullPath))
						dsnFullPath = "";
				}
				if (string.IsNullOrWhiteSpace(dsnFullPath))
				{
					connStr = "DSN=" + dsn;
				}
				else
				{
					var ini = new IniFile();
					try
					{
						ini.Load(dsnFullPath);
					}
					catch (Exception ex)
					{
						ExitError(8, "Failed to open DSN file " + dsnFullPath + "; " + ex.Message);
					}
					var section = ini[dsn];
					if (section == null || section.Count == 0)
					{
						ExitError(9, "DSN file " + dsnFullPath + " has no [" + dsn + "] section.");
					}
					var sb = new OdbcConnectionStringBuilder();
					foreach (var key in section.Keys)
					{
						sb.Add(key, section[key].Value);
					}
					connStr = sb.ToString();
				}
			}
			// The string is printed before the credentials are appended, so they do not appear in
			// this output.
			Console.Error.WriteLine("Connecting with connection string:\n\t" + connStr + "\n");

			var con = new OdbcConnection(connStr + ";" + dsnCredsToAppend);

			try
			{
				// An open failure exits with code 10, so callers only ever receive an opened
				// connection.
				con.Open();
			}
			catch (Exception ex)
			{
				ExitError(10, "Failed to connect to DSN " + dsn + "; " + ex.Message);
			}


			return con;

		}

		/// <summary>
		/// Splits at the first dot only. "reports.daily" gives file "reports" and topic "daily",
		/// and "a.b.c" gives "a" and "b.c". "daily" gives a null file with topic "daily", and null
		/// or empty input gives a null file with the input as topic.
		/// </summary>
		static void GetFileTopic(string fileDotTopic, out string file, out string topic)
		{
			string[] parts = string.IsNullOrEmpty(fileDotTopic) ? new string[] { "" } : fileDotTopic.Split(new char[] { '.' }, 2);

			if (parts.Length < 2) // naked topic given; file is none
			{
				file = null;
				topic = fileDotTopic;
			}
			else // maybe topic is file.topic ... as in, some.sql script
			{
				file = parts[0];
				topic = parts[1];
			}
		}

		static StreamReader GetScriptsFile(string file)
		{
			string scriptsFile = null;
			if (!string.IsNullOrEmpty(file)) // .sql is added automatically
			{
				scriptsFile = file + ".sql";
			}

			// scripts file provided by user, try first if it's NOT default

			if (string.IsNullOrEmpty(scriptsFile) && _iniFile["settings"] != null) // development use path...override
			{
				scriptsFile = _iniFile["settings"]["scriptsFile"].ToString();
			}

			// scripts file not provided by user, use default scripts name
			if (string.IsNullOrEmpty(scriptsFile))
			{
				scriptsFile = ProgramName() + ".sql";
			}

			if (!File.Exists(scriptsFile))
			{
				File.WriteAllText(scriptsFile, Encoding.UTF8.GetString(Properties.Resources.qryperfSql));
				ExitError(11, "The specified scripts file '" + scriptsFile + "' was not found. Creating a default one by that name");
			}

			// Sets the history path that WriteResults reads. For example, "Reports.sql" gives
			// "reports-history.csv", because the name is lowercased and every ".sql" is removed.
			_vars["_history"] = scriptsFile.ToLower().Replace(".sql", "") + "-history.csv";

			Console.WriteLine();
			Console.Error.WriteLine("Using scripts file: " + scriptsFile);
			StreamReader scriptsReader = null;
			try
			{
				scriptsReader = new StreamReader(scriptsFile);
			}
			catch (Exception ex)
			{
				ExitError(12, "Failed to open scripts file " + scriptsFile + "; " + ex.Message);
			}
			return scriptsReader;
		}

		static StreamReader GetHelpFile()
		{
			// The help text is an embedded resource and uses the same "@name = value" format as
			// scripts files.
			return new StreamReader(new MemoryStream(Properties.Resources.qryperfHelp));
		}

		static void AddPredefinedVars()
		{
			// These let scripts refer to ${{_program}} and ${{_ini}}.
			_vars["_program"] = ProgramName();
			_vars["_ini"] = IniFilePath();
		}

		/// <summary>
		/// Reads the @vars from the scripts file. Defines the "internal" scripts.
		/// </summary>
		static void ReadVars(StreamReader scriptsReader, string[] args = null)
		{
			AddPredefinedVars();

			// added defines inherited by the command process itself
			if (args != null)
			{
				foreach (var arg in args)
				{
					// The split happens at the first '=', so values may themselves contain '='.
					// Arguments without '=', such as the command and script names, are ignored.
					var parts = arg.Split(new char[] { '=' }, 2);
					if (parts.Length == 2)
						_varOverrides[parts[0]] = parts[1];
				}
			}

			// read variables etc.
			var firstVarRx = new System.Text.RegularExpressions.Regex(@"^@(?<varname>[a-zA-Z0-9._-]+)\s*=\s*(?<varval>.*)$");
			// A line matching "@name =" starts a new variable, and the lines after it are joined
			// with "\n" until the next such line. Text before the first variable is discarded.
			var prevVarName = "";
			var sb = new StringBuilder();
			while (!scriptsReader.EndOfStream)
			{

				var line = scriptsReader.ReadLine();
				var m = firstVarRx.Match(line);

				if (m.Success)
				{
					if (!string.IsNullOrEmpty(prevVarName))
					{
						// The trimmed text is stored and then expanded at once, so ${{}}
						// references resolve only against overrides and variables defined earlier
						// in the file.
						_vars[prevVarName] = sb.ToString().TrimEnd();
						_vars[prevVarName] = GetStringVar(prevVarName, "");
					}
					prevVarName = m.Groups["varname"].Value;
					sb.Clear();
					sb.Append(m.Groups["varval"].Value);
					continue;
				}
				if (sb.Length > 0)
				{
					sb.Append("\n");
				}
				sb.Append(line);
			}

			if (!string.IsNullOrEmpty(prevVarName))
			{
				// Stores the last variable, which no later "@" line would close.
				_vars[prevVarName] = sb.ToString().TrimEnd();
				_vars[prevVarName] = GetStringVar(prevVarName, "");
			}
		}

		static void WriteResults(string dsn, string queryName, long nRows, long nFlds, double qrytime, string[] args)
		{
			// "_history" exists only after GetScriptsFile has run.
			var historyFile = _vars["_history"];
			StreamReader reader = null;
			bool isNew = false;
			// A file that cannot be opened for reading is treated as new, and gets a header line.
			try
			{
				reader = new StreamReader(historyFile);
				reader.ReadLine();
				reader.Close();
			}
			catch (Exception)
			{
				isNew = true;
			}

			using (var writer = new StreamWriter(historyFile, true))
			{
				if (isNew)
				{
					writer.WriteLine("dsn\tqueryName\tnRows\tnFlds\tqrytime\tthroughput\tparams");
				}
				// Uses the ceiling: 1000 rows in 0.3 s records 3334, while the console shows 3333.
				var throughput = (int)Math.Ceiling(nRows / qrytime);
				// Records every argument after the command, including "name=value" overrides,
				// joined with commas.
				var paramsDump = args.Length > 1 ? string.Join(",", args, 1, args.Length - 1) : "";
				writer.WriteLine($"{dsn}\t{queryName}\t{nRows}\t{nFlds}\t{qrytime.ToString("N2")}\t{throughput}\t{paramsDump}");
			}
		}

		/// <summary>
		/// argNo is a 1-based position counted among the arguments after the command, skipping
		/// those containing '='. With {"run","mode=csv","q1","out.txt"}, argNo 1 gives "q1" and 2
		/// gives "out.txt"; a missing position returns defaultArgVal.
		/// </summary>
		static string GetArg(string[] args, int argNo, string defaultArgVal)
		{
			int curArg = 1; // skip the command
			while (curArg < args.Length)
			{
				if (args[curArg].Contains("="))
				{
					curArg++; // skip var
					continue;
				}
				argNo--;
				if (argNo == 0)
					return args[curArg];

				// advance
				curArg++;
			}


			return defaultArgVal;
		}

		/// <summary>
		/// Topic "x" is looked up as variable "help.x"; the text goes to stderr and the process
		/// exits with code 0.
		/// </summary>
		static void DoHelp(string[] args)
		{
			var helpTopic = GetArg(args, 1, null);
			ReadVars(GetHelpFile()); // help doesn't need command line parameters
			string helpText;
			if (string.IsNullOrEmpty(helpTopic))
			{
				helpText = GetStringVar("help", DEFAULT_HELP_TEXT);
			}
			else
			{
				helpText = GetStringVar("help." + helpTopic, "No help for '" + helpTopic + "'");
			}
			ExitError(0, helpText);
		}

		/// <summary>
		/// With no topic it shows the "info" variable; otherwise "&lt;script&gt;.info" from the
		/// chosen scripts file.
		/// </summary>
		static void DoInfo(string[] args)
		{
			var fileDotTopic = GetArg(args, 1, null);
			string file;
			string scriptName;
			GetFileTopic(fileDotTopic, out file, out scriptName);
			ReadVars(GetScriptsFile(file));
			string info;
			if (string.IsNullOrEmpty(scriptName))
			{
				info = GetStringVar("info", "No general information.");
			}
			else
			{
				info = GetStringVar(scriptName + ".info", "No additional information provided for '" + scriptName + "'.");
			}
			ExitError(0, "\n" + info);

		}

		static void DoList(string[] args)
		{
			var fileDotTopic = GetArg(args, 1, null);
			string file;
			string scriptName;
			GetFileTopic(fileDotTopic, out file, out scriptName);

			ReadVars(GetScriptsFile(file));
			Console.WriteLine("\nAvailable Scripts\n=================");
			// Lists every "<name>.info" entry with its full text.
			foreach (var kv in _vars)
			{
				if (kv.Key.EndsWith(".info"))
				{
					var name = kv.Key.Substring(0, kv.Key.Length - ".info".Length);
					Console.WriteLine(name + "\t" + GetStringVar(kv.Key, ""));
				}
			}
			Console.WriteLine("\nAvailable Texts\n===============");
			foreach (var kv in _vars)
			{
				if (kv.Key.EndsWith(".info"))
				{
					var name = kv.Key.Substring(0, kv.Key.Length - ".info".Length);
					// Here only ".info" entries whose base name is not itself a defined variable
					// are listed, showing the first line only.
					if (string.IsNullOrEmpty(GetStringVar(name, null))) // skip script
					{
						var infoParts = GetStringVar(kv.Key, "").Split(new char[] { '\n' }, 2);
						Console.WriteLine(name + "\t" + infoParts[0]);
					}
				}
			}
			Console.WriteLine("\nAvailable DSNs\n===============");
			foreach (var kv in _vars)
			{
				if (kv.Key.EndsWith(".dsn"))
				{
					var name = kv.Key.Substring(0, kv.Key.Length - ".dsn".Length);
					// Lists ".dsn" entries whose base name is not a defined variable, e.g.
					// embedded DSN definitions.
					if (string.IsNullOrEmpty(GetStringVar(name, null))) // skip vars
					{
						var infoParts = GetStringVar(kv.Key, "").Split(new char[] { '\n' }, 2);
						Console.WriteLine(name + "\t" + infoParts[0]);
					}
				}
			}
			Environment.Exit(0);
		}

		/// <summary>
		/// Prints the expanded script text, or writes it as UTF-8 to the file named by the second
		/// positional argument.
		/// </summary>
		static void DoScript(string[] args)
		{
			var fileDotTopic = GetArg(args, 1, null);
			string file;
			string scriptName;
			GetFileTopic(fileDotTopic, out file, out scriptName);
			var fileOut = GetArg(args, 2, null);

			ReadVars(GetScriptsFile(file), args);
			var scriptText = GetStringVar(scriptName, null);
			if (string.IsNullOrEmpty(scriptText))
			{
				Console.WriteLine("No script with the name provided '" + scriptName + "'.");
			}
			else
			{
				if (string.IsNullOrEmpty(fileOut))
				{
					Console.WriteLine(scriptText);
				}
				else
				{
					File.WriteAllText(fileOut, scriptText, Encoding.UTF8);
				}
			}

			Environment.Exit(0);
		}

		/// <summary>
		/// Expects "run [file.]script" plus optional "name=value" overrides. Any exception while
		/// measuring or recording exits with code 13.
		/// </summary>
		static void DoRun(string[] args)
		{
			var fileDotTopic = GetArg(args, 1, null);
			string file;
			string scriptName;
			GetFileTopic(fileDotTopic, out file, out scriptName);


			ReadVars(GetScriptsFile(file), args);
			var con = Connect(scriptName, out var dsn);

			try
			{
				// Let's start
				double secs;
				long nRows, nFlds;
				secs = MeasureQuery(con, ref scriptName, out nRows, out nFlds);

				Console.Error.WriteLine("\nscript " + scriptName);
				Console.Error.WriteLine($"rows {nRows}");
				Console.Error.WriteLine($"columns {nFlds}");
				Console.Error.WriteLine("secs " + secs.ToString("N2"));
				// Truncates, unlike the ceiling used in the history file.
				Console.Error.WriteLine($"rows/sec {(int)(nRows / secs)}");
				WriteResults(dsn, scriptName, nRows, nFlds, secs, args);
			}
			catch (Exception ex)
			{
				ExitError(13, "Failed to execute query; " + ex.Message);
			}

		}

		/// <summary>
		/// Treats each argument without '=' as a "[file.]script". Each one re-reads its scripts
		/// file into _vars without clearing it and opens its own connection, closed after the run.
		/// The first failure exits with code 13 and skips the remaining scripts.
		/// </summary>
		static void DoMultiRun(string[] args)
		{
			var count = args.Count();
			for (var i = 1; i < count; ++i)
			{
				if (!args[i].Contains("="))
				{
					string dsn;
					string scriptName = args[i];
					try
					{
						string file;
						GetFileTopic(args[i], out file, out scriptName);
						ReadVars(GetScriptsFile(file), args);

						Console.WriteLine("Creating new connection...");
						var con = Connect(scriptName, out dsn);

						// Let's start
						double secs;
						long nRows, nFlds;
						secs = MeasureQuery(con, ref scriptName, out nRows, out nFlds);

						Console.Error.WriteLine("\nscript " + scriptName);
						Console.Error.WriteLine($"rows {nRows}");
						Console.Error.WriteLine($"columns {nFlds}");
						Console.Error.WriteLine("secs " + secs.ToString("N2"));
						Console.Error.WriteLine($"rows/sec {(int)(nRows / secs)}");
						WriteResults(dsn, scriptName, nRows, nFlds, secs, args);
						con.Close();
					}
					catch (Exception ex)
					{
						ExitError(13, "Failed to execute query for " + scriptName + " - " + ex.Message);
					}

				}
			}
		}
		/// <summary>
		/// Only the first script's settings pick the DSN, and its connection and DSN name are
		/// reused for every later script. History records each argument as given, e.g.
		/// "reports.daily", rather than the topic alone.
		/// </summary>
		static void DoMultiRunReuseConnection(string[] args)
		{
			string curDsn = null;
			string topic = null;
			var count = args.Count();
			// Starts unopened so the first iteration connects.
			var con = new OdbcConnection();
			for (var i = 1; i < count; ++i)
			{
				// Uses a substring test, so any argument containing "reuseconnection" is skipped.
				if (!args[i].Contains("=") && !args[i].Contains("reuseconnection"))
				{
					var scriptName = args[i];
					try
					{
						string file;
						GetFileTopic(args[i], out file, out topic);

						ReadVars(GetScriptsFile(file), args);

						// The first run opens the connection; later runs reuse it and record its DSN.
						if (con.State != ConnectionState.Open)
						{
							Console.WriteLine("Creating new connection...");
							con = Connect(topic, out curDsn);
						}
						else
						{
							Console.WriteLine("resuing existing connection...");
						}


						// Let's start
						double secs;
						long nRows, nFlds;
						secs = MeasureQuery(con, ref topic, out nRows, out nFlds);

						Console.Error.WriteLine("\nscript " + scriptName);
						Console.Error.WriteLine($"rows {nRows}");
						Console.Error.WriteLine($"columns {nFlds}");
						Console.Error.WriteLine("secs " + secs.ToString("N2"));
						Console.Error.WriteLine($"rows/sec {(int)(nRows / secs)}");
						WriteResults(curDsn, scriptName, nRows, nFlds, secs, args);
					}
					catch (Exception ex)
					{
						ExitError(13, "Failed to execute query for " + scriptName + " - " + ex.Message);
					}

				}
			}
		}

		/// <summary>
		/// Reads keys without echo until Enter and appends each key's character. The DPAPI
		/// ciphertext is then saved as hex under [&lt;dsn&gt;.dsn] creds in the user's INI file.
		/// </summary>
		static void DoSetCreds(string[] args)
		{
			var inputDsn = GetArg(args, 1, null);
			if (string.IsNullOrEmpty(inputDsn))
			{
				ExitError(14, "Usage: qryperf setcreds {dsn-name}");
			}

			Console.Write("Enter connection string credentials for DSN '" + inputDsn + "': ");
			var creds = "";
			// Continue to read the key until an enter is pressed
			for (var key = Console.ReadKey(true); key.Key != ConsoleKey.Enter; key = Console.ReadKey(true))
			{
				creds += key.KeyChar;
				// Print the asterisks
				Console.Write('*');
			}
			try
			{
				var cypher = Encrypt(creds);
				// BitConverter gives "0A-FF" form; removing hyphens gives "0AFF", which
				// GetConnectionCreds parses back.
				_iniFile[inputDsn + ".dsn"]["creds"] = BitConverter.ToString(cypher).Replace("-", "");
				_iniFile.Save(IniFilePath(), FileMode.Create);

				Console.WriteLine("\nCredentials for DSN '" + inputDsn + "' were saved in " + IniFilePath());
			}
			catch (Exception ex)
			{
				ExitError(15, "Failed to write encrypted credentials for DSN " + inputDsn + " in " + IniFilePath() + "; " + ex.Message);
			}
		}

		/// <summary>
		/// Stores the absolute path, so GetScriptsFile finds the file from any directory whenever
		/// no "file." prefix is given.
		/// </summary>
		static void DoSetScripts(string[] args)
		{
			var inputScriptsFile = GetArg(args, 1, null);
			if (string.IsNullOrEmpty(inputScriptsFile))
			{
				ExitError(16, "Usage: qryperf setscripts {scripts-file-name}");
			}

			if (!File.Exists(inputScriptsFile))
			{
				ExitError(17, "Scripts file '" + inputScriptsFile + "' does not exist or is not accessible");
			}
			try
			{
				_iniFile["settings"]["scriptsFile"] = Path.GetFullPath(inputScriptsFile);
				_iniFile.Save(IniFilePath(), FileMode.Create);
			}
			catch (Exception ex)
			{
				ExitError(18, "Failed to save settings to " + IniFilePath() + "; " + ex.Message);
			}
		}

		static void Main(string[] args)
		{
			args = args ?? new string[0];

			// A missing command shows help.
			var cmd = (args.Length != 0 ? args[0] : null) ?? "help";

			// The INI must be loaded before dispatch because the credential, settings and
			// scripts-file lookups read it.
			LoadIniFile();

			switch (cmd.ToLowerInvariant())
			{
				case "help":
					DoHelp(args);
					break;
				case "info":
					DoInfo(args);
					break;
				case "list":
					DoList(args);
					break;
				case "script": // export script to file
					DoScript(args);
					break;
				case "run":
					DoRun(args);
					break;
				case "multirun":
					// Needs an argument exactly equal to "reuseconnection", case-sensitive, to
					// choose the reuse variant.
					if (args.Contains("reuseconnection"))
					{
						DoMultiRunReuseConnection(args);
					}
					else
					{
						DoMultiRun(args);
					}
					break;
				case "setcreds":
					DoSetCreds(args);
					break;
				case "setscripts":
					DoSetScripts(args);
					break;
				default:
					Console.WriteLine("Unknown command '" + cmd + "'");
					break;
			}

		}
	} // end class Program
}
