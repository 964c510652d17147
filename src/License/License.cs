using System;

namespace Quest.Licensing.License
{
	/// <summary>
	/// License entry of one product in the license file
	/// </summary>
	internal sealed class License
	{
		/// <summary>
		/// Create a license entry
		/// </summary>
		public License(string productName, string productVersion, string licenseKey, string siteMessage)
		{
			this.productName = productName;
			this.productVersion = productVersion;
			this.licenseKey = licenseKey;
			this.siteMessage = siteMessage;
		}

		/// <summary>
		/// Product's name
		/// </summary>
		public string ProductName
		{
			get
			{
				return productName;
			}
		}

		/// <summary>
		/// Product's version
		/// </summary>
		public string ProductVersion
		{
			get
			{
				return productVersion;
			}
		}

		/// <summary>
		/// Product license key
		/// </summary>
		public string LicenseKey
		{
			get
			{
				return licenseKey;
			}
		}

		/// <summary>
		/// Site message
		/// </summary>
		public string SiteMessage
		{
			get
			{
				return siteMessage;
			}
		}

		// License information
		private string productName;
		private string productVersion;
		private string licenseKey;
		private string siteMessage;
	}
}
