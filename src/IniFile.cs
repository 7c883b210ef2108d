using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace qryperf
{
	/// <summary>
	/// Plain INI text: "[section]" lines, each followed by its "key=value" lines.
	/// </summary>
	class IniFile
	{
		private readonly IEqualityComparer<string> _comparer;
		private readonly Dictionary<string, IniSection> _sections;

		// Sections with no keys are left out of the saved text unless this is set.
		public bool SaveEmptySections { get; set; }

		public IniFile() : this(StringComparer.Ordinal)
		{
		}

		public IniFile(IEqualityComparer<string> comparer)
		{
			_comparer = comparer;
			_sections = new Dictionary<string, IniSection>(comparer);
		}

		// A section that is not there yet is added on lookup, empty, so that a key can be set in it.
		public IniSection this[string section]
		{
			get
			{
				IniSection s;
				if (!_sections.TryGetValue(section, out s))
				{
					s = new IniSection(_comparer);
					_sections[section] = s;
				}
				return s;
			}
		}

		public void Load(string path)
		{
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				Load(stream);
			}
		}

		public void Load(Stream stream)
		{
			IniSection section = null;
			var reader = new StreamReader(stream, Encoding.UTF8);
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.StartsWith("[") && line.EndsWith("]"))
				{
					section = this[line.Substring(1, line.Length - 2).Trim()];
					continue;
				}
				// Lines without '=', comments and keys before the first section are skipped.
				var eq = line.IndexOf('=');
				if (section != null && eq > 0 && !line.StartsWith(";") && !line.StartsWith("#"))
				{
					section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
				}
			}
		}

		public void Save(string path, FileMode mode)
		{
			using (var writer = new StreamWriter(new FileStream(path, mode, FileAccess.Write)))
			{
				foreach (var s in _sections)
				{
					if (s.Value.Count == 0 && !SaveEmptySections)
						continue;
					writer.Write("[" + s.Key + "]\n");
					foreach (var key in s.Value.Keys)
					{
						writer.Write(key + "=" + s.Value[key].Value + "\n");
					}
					writer.Write("\n");
				}
			}
		}
	}

	class IniSection
	{
		private readonly Dictionary<string, IniValue> _values;

		public IniSection(IEqualityComparer<string> comparer)
		{
			_values = new Dictionary<string, IniValue>(comparer);
		}

		public IEnumerable<string> Keys
		{
			get { return _values.Keys; }
		}

		public int Count
		{
			get { return _values.Count; }
		}

		// A missing key gives a value whose Value and ToString() are null; it is not added.
		public IniValue this[string key]
		{
			get
			{
				IniValue v;
				return _values.TryGetValue(key, out v) ? v : new IniValue();
			}
			set
			{
				_values[key] = value;
			}
		}
	}

	struct IniValue
	{
		public string Value;

		public override string ToString()
		{
			return Value;
		}

		public static implicit operator IniValue(string value)
		{
			return new IniValue { Value = value };
		}
	}
}
