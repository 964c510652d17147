// STAND-IN for the licence engine, the maker's binary that can't be had here. It is a licence
// authority that holds no key, so it refuses every key: CheckLicense always answers LicenseFail,
// GetOption always fails and GetLicensePeriod is always 0. It does real work only where no licence
// is decided: the key check hash, the current day and the stored name/value pairs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace LicenseEngine
{
	/// <summary>
	/// Entry points that Quest.Licensing.Validation.Call resolves by name
	/// </summary>
	public static class Engine
	{
		// The engine's LicenseOk and LicenseFail codes (Call.ReturnCode)
		private const int licenseOk = 0;
		private const int licenseFail = 1048577;

		/// <summary>
		/// Check a product key for a site and product; this stand-in refuses every key
		/// </summary>
		public static int CheckLicense(string productKey, string siteMessage, int productId)
		{
			return licenseFail;
		}

		/// <summary>
		/// Read an option of a product key; no key is held, so every request fails
		/// </summary>
		public static int GetOption(string productKey, int optionNumber, out int optionValue)
		{
			optionValue = 0;
			return licenseFail;
		}

		/// <summary>
		/// Last day of a key's licence period, 0 for none; no key is held
		/// </summary>
		public static int GetLicensePeriod(string productKey)
		{
			return 0;
		}

		/// <summary>
		/// Whole days from the engine's first day to today
		/// </summary>
		public static int GetCurrentDay()
		{
			return (int)(DateTime.Today - firstDay).TotalDays;
		}

		/// <summary>
		/// Hash of the text's characters, folded to the given number of bits
		/// </summary>
		public static int CalculateHash(string text, int bits)
		{
			// FNV-1a over the characters
			uint hash = 2166136261;
			foreach (char ch in text)
			{
				hash = (hash ^ ch) * 16777619;
			}

			// Fold the 32 bits down to the requested width
			uint mask = (bits >= 32) ? uint.MaxValue : ((1u << bits) - 1);
			uint folded = 0;
			while (hash != 0)
			{
				folded ^= hash & mask;
				hash = (bits >= 32) ? 0 : (hash >> bits);
			}

			return (int)folded;
		}

		/// <summary>
		/// Store a value under a name
		/// </summary>
		public static void SaveData(string name, string value)
		{
			// Replace the name's value and write the store back
			Dictionary<string, string> data = readData();
			data[name] = value;
			Directory.CreateDirectory(Path.GetDirectoryName(dataFile));
			StringBuilder text = new StringBuilder();
			foreach (KeyValuePair<string, string> pair in data)
			{
				text.Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value)).Append('\n');
			}
			File.WriteAllText(dataFile, text.ToString());
		}

		/// <summary>
		/// The value stored under a name, "" for a name never saved
		/// </summary>
		public static string LoadData(string name)
		{
			string value;
			return readData().TryGetValue(name, out value) ? value : "";
		}

		/// <summary>
		/// Read the name/value store, one escaped "name=value" a line
		/// </summary>
		private static Dictionary<string, string> readData()
		{
			Dictionary<string, string> data = new Dictionary<string, string>();
			if (File.Exists(dataFile))
			{
				foreach (string line in File.ReadAllLines(dataFile))
				{
					int equals = line.IndexOf('=');
					if (equals > 0)
					{
						data[Uri.UnescapeDataString(line.Substring(0, equals))] = Uri.UnescapeDataString(line.Substring(equals + 1));
					}
				}
			}
			return data;
		}

		// The engine's first day and its data store
		private static readonly DateTime firstDay = new DateTime(1970, 1, 1);
		private static readonly string dataFile = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LicenseEngine", "data.txt");
	}
}
