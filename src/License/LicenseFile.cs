using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Quest.Licensing.License
{
	/// <summary>
	/// XML file holding the license of each product
	/// </summary>
	internal sealed class LicenseFile : IDisposable
	{
		/// <summary>
		/// Open the license file, loading it when it exists
		/// </summary>
		/// <param name="directory">Folder of the file, "" for the program's folder</param>
		/// <param name="filename">File name</param>
		/// <param name="readOnly">Never write the file</param>
		public LicenseFile(string directory, string filename, bool readOnly)
		{
			// An empty directory means the running program's folder
			if (directory.Trim().Length == 0)
			{
				directory = AppDomain.CurrentDomain.BaseDirectory;
			}

			fullFilename = Path.GetFullPath(Path.Combine(directory, filename));
			this.readOnly = readOnly;
			licenses = new List<License>();

			// Load the stored licenses
			if (File.Exists(fullFilename))
			{
				try
				{
					XmlDocument document = new XmlDocument();
					document.Load(fullFilename);
					if (document.DocumentElement.Name != rootName)
					{
						throw new XmlException("Not a license file");
					}

					foreach (XmlElement entry in document.DocumentElement.GetElementsByTagName(entryName))
					{
						licenses.Add(new License(entry.GetAttribute("ProductName"),
							entry.GetAttribute("ProductVersion"),
							entry.GetAttribute("LicenseKey"),
							entry.GetAttribute("SiteMessage")));
					}
				}
				catch (Exception)
				{
					// The file can't be read as a license file
					throw new LicenseException(LicenseStatus.lsCorruptLicenseFile);
				}
			} // if (File.Exists(fullFilename))
		}

		/// <summary>
		/// Release the license file
		/// </summary>
		public void Dispose()
		{
			licenses.Clear();
		}

		/// <summary>
		/// Find the license of a product
		/// </summary>
		/// <returns>The product's license, or null</returns>
		public License FindLicense(string productName, string productVersion)
		{
			return licenses.Find(delegate(License entry)
			{
				return entry.ProductName == productName && entry.ProductVersion == productVersion;
			});
		}

		/// <summary>
		/// Replace the license of a product, or add one
		/// </summary>
		public void Add(string productName, string productVersion, string licenseKey, string siteMessage)
		{
			License entry = new License(productName, productVersion, licenseKey, siteMessage);
			int index = licenses.IndexOf(FindLicense(productName, productVersion));
			if (index >= 0)
			{
				licenses[index] = entry;
			}
			else
			{
				licenses.Add(entry);
			}
		}

		/// <summary>
		/// Write the license file, unless it is read-only
		/// </summary>
		/// <returns>Full license file name</returns>
		public string SaveLicenseFile()
		{
			if (!readOnly)
			{
				try
				{
					// Write each license as an element of its own
					XmlDocument document = new XmlDocument();
					document.AppendChild(document.CreateElement(rootName));
					foreach (License license in licenses)
					{
						XmlElement entry = document.CreateElement(entryName);
						entry.SetAttribute("ProductName", license.ProductName);
						entry.SetAttribute("ProductVersion", license.ProductVersion);
						entry.SetAttribute("LicenseKey", license.LicenseKey);
						entry.SetAttribute("SiteMessage", license.SiteMessage);
						document.DocumentElement.AppendChild(entry);
					}
					document.Save(fullFilename);
				}
				catch (Exception)
				{
					throw new LicenseException(LicenseStatus.lsLicenseFileSaveError);
				}
			} // if (!readOnly)

			return fullFilename;
		}

		// XML names of the file
		private const string rootName = "Licenses";
		private const string entryName = "License";

		// License file state
		private string fullFilename;
		private bool readOnly;
		private List<License> licenses;
	}
}
