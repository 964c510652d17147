using System;
using Quest.Licensing;

namespace Quest.Licensing.Example
{
	/// <summary>
	/// Checks or installs the license of a product and prints what QuestKey reports
	/// </summary>
	internal static class Program
	{
		/// <summary>
		/// Example productName productVersion productId [licenseKey [siteMessage]]
		/// </summary>
		[STAThread]
		private static int Main(string[] args)
		{
			// Check the arguments
			int productId;
			if (args.Length < 3 || !Int32.TryParse(args[2], out productId))
			{
				Console.WriteLine("Usage: Example productName productVersion productId [licenseKey [siteMessage]]");
				return 1;
			}

			using (QuestKey questKey = new QuestKey())
			{
				// Describe the product
				questKey.ProductName = args[0];
				questKey.ProductVersion = args[1];
				questKey.ProductId = productId;

				if (args.Length > 3)
				{
					// Install the given key
					questKey.InstallKey(args[3], args.Length > 4 ? args[4] : "");
				}
				else
				{
					// Check the stored license, offering the key dialog without one
					questKey.ShowLicenseDialog = true;
					LicenseStatus status = questKey.Status;
				}

				// Print what QuestKey reports
				Console.WriteLine(questKey.Status);
				Console.WriteLine(questKey.StatusMessage);
				Console.WriteLine(questKey.LicenseKeyType);
				Console.WriteLine(questKey.FullLicenseFilename);
			} // using (QuestKey questKey = new QuestKey())

			return 0;
		}
	}
}
