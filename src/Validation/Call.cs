using System;
using System.Collections.Generic;
using System.Reflection;

namespace Quest.Licensing.Validation
{
	/// <summary>
	/// Wrapper over the license engine DLL written out by QuestKey
	/// </summary>
	internal class Call
	{
		/// <summary>
		/// Codes returned by the license engine
		/// </summary>
		public enum ReturnCode
		{
			LicenseOk = 0,
			LicenseNoEnt = 1048576,
			LicenseFail,
			LicenseBadEnv,
			LicenseNoSuchOption,
			LicenseMissing,
			LicenseIncompatibleKey,
			LicenseBadKey,
			LicenseBadNumCpus,
			LicenseBadMachine,
			LicenseBadCriticalMachine,
			LicenseBadProductNumber,
			LicenseBadDate
		}

		/// <summary>
		/// Load the license engine and resolve its entry points
		/// </summary>
		/// <param name="dllName">License engine file</param>
		public Call(string dllName)
		{
			// Load the engine
			Assembly engine = Assembly.LoadFrom(dllName);

			// Resolve the engine's entry points by name
			entryPoints = new Dictionary<string, MethodInfo>();
			foreach (Type type in engine.GetExportedTypes())
			{
				foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
				{
					entryPoints[method.Name] = method;
				}
			}
		}

		/// <summary>
		/// Check a product key against a site message and product id
		/// </summary>
		/// <returns>Engine return code</returns>
		public int CheckLicense(string productKey, string siteMessage, int productId)
		{
			return (int)invoke("CheckLicense", productKey, siteMessage, productId);
		}

		/// <summary>
		/// Retrieve an option value of a product key
		/// </summary>
		/// <returns>Option value</returns>
		public int GetOption(string productKey, int optionNumber)
		{
			// The engine returns its code and hands the value back in the last argument
			object[] arguments = new object[] { productKey, optionNumber, 0 };
			if ((int)invoke("GetOption", arguments) != (int)ReturnCode.LicenseOk)
			{
				// Report the failed request
				throw new LicenseException(LicenseStatus.lsNoSuchOption);
			}

			return (int)arguments[2];
		}

		/// <summary>
		/// Last day of the key's license period, 0 for none
		/// </summary>
		public int GetLicensePeriod(string productKey)
		{
			return (int)invoke("GetLicensePeriod", productKey);
		}

		/// <summary>
		/// Engine's current day
		/// </summary>
		public int GetCurrentDay()
		{
			return (int)invoke("GetCurrentDay");
		}

		/// <summary>
		/// Hash of the text folded to the given number of bits
		/// </summary>
		public int CalculateHash(string text, int bits)
		{
			return (int)invoke("CalculateHash", text, bits);
		}

		/// <summary>
		/// Store a value under a name
		/// </summary>
		public void SaveData(string name, string value)
		{
			invoke("SaveData", name, value);
		}

		/// <summary>
		/// Value stored under a name, "" when nothing is stored
		/// </summary>
		public string LoadData(string name)
		{
			return (string)invoke("LoadData", name);
		}

		/// <summary>
		/// Call an engine entry point
		/// </summary>
		private object invoke(string name, params object[] arguments)
		{
			return entryPoints[name].Invoke(null, arguments);
		}

		// Engine entry points by name
		private Dictionary<string, MethodInfo> entryPoints;
	}
}
