/*
 * xUnit tests that drive QuestKey against the LicenseEngine Engine. That engine answers
 * LicenseFail to every CheckLicense call and fails every GetOption call, so the tests expect
 * refusals such as lsNoEntry, lsFail and lsBadKey. xUnit builds a new instance per test, so each
 * test gets its own temporary license directory, created in the constructor and removed in
 * Dispose. Dialog tests start a WinForms timer before the call that opens the license dialog; a
 * tick finds the dialog, lets the test read it, then cancels it so the call can return.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using LicenseEngine;
using Xunit;

// The tests share the process-wide trace listeners and open forms
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Quest.Licensing.Tests
{
	/// <summary>
	/// The jobs of QuestKey, each QuestKey with its own license directory
	/// </summary>
	public class QuestKeyTests : IDisposable
	{
		public QuestKeyTests()
		{
			// A random name keeps one test's license file from being seen by another.
			directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(directory);
		}

		public void Dispose()
		{
			// Only tests that call cancelDialog create a timer, so it is null otherwise.
			if (timer != null)
			{
				timer.Dispose();
			}
			// Recursive, because some tests leave a license file in the folder.
			Directory.Delete(directory, true);
		}

		/// <summary>
		/// Each row breaks one input: a whitespace-only name, an empty version, id 0 and id 256;
		/// newQuestKey's id 7 passes.
		/// </summary>
		[Theory]
		[InlineData(" ", "1.0", 7)]
		[InlineData("Product", "", 7)]
		[InlineData("Product", "1.0", 0)]
		[InlineData("Product", "1.0", 256)]
		public void StatusRejectsInvalidProduct(string name, string version, int id)
		{
			using (QuestKey questKey = newQuestKey())
			{
				questKey.ProductName = name;
				questKey.ProductVersion = version;
				questKey.ProductId = id;
				Assert.Equal(LicenseStatus.lsInvalidInput, questKey.Status);
			}
		}

		[Fact]
		public void StatusChecksStoredLicenseAgainOnlyWhenForced()
		{
			using (QuestKey questKey = newQuestKey())
			{
				// No license on file
				Assert.Equal(LicenseStatus.lsNoEntry, questKey.Status);
				Assert.Equal(LicenseException.GetErrorMessage(LicenseStatus.lsNoEntry), questKey.StatusMessage);
				Assert.Equal(Path.Combine(directory, questKey.LicenseFilename), questKey.FullLicenseFilename);

				// This product's well-formed key beside another product's malformed one
				File.WriteAllText(questKey.FullLicenseFilename, "<Licenses>" +
					"<License ProductName='Other' ProductVersion='1.0' LicenseKey='BAD' SiteMessage='Site' />" +
					"<License ProductName='Product' ProductVersion='1.0' LicenseKey='" + wellFormedKey() + "' SiteMessage='Site' /></Licenses>");
				// Still lsNoEntry, because the first result is kept and the new file is not read
				// until a check is forced.
				Assert.Equal(LicenseStatus.lsNoEntry, questKey.Status);

				// The engine refuses this product's key
				questKey.ForceLicenseCheck = true;
				// Matches Engine.CheckLicense answering LicenseFail. The other product's malformed
				// key does not turn the file into lsCorruptLicenseFile.
				Assert.Equal(LicenseStatus.lsFail, questKey.Status);
			}
		}

		[Fact]
		public void StatusReportsCorruptLicenseFile()
		{
			using (QuestKey questKey = newQuestKey())
			{
				File.WriteAllText(Path.Combine(directory, questKey.LicenseFilename), "not a license file");
				Assert.Equal(LicenseStatus.lsCorruptLicenseFile, questKey.Status);
			}
		}

		[Fact]
		public void InstallKeyRefusesEveryKeyAndStoresNothing()
		{
			string key = wellFormedKey();
			string check = key.Substring(key.LastIndexOf('-') + 1);
			// Too few parts, a wrong check part, and the right check part with its letters
			// lower-cased.
			string[] badKeys = { "ABC-0001", "ABC-0001-ZZ", key.Substring(0, key.Length - check.Length) + check.ToLower() };
			using (QuestKey questKey = newQuestKey())
			{
				// Malformed keys never reach the engine
				foreach (string badKey in badKeys)
				{
					Assert.Equal(LicenseStatus.lsBadKey, questKey.InstallKey(badKey, "Site"));
					Assert.Equal("", questKey.LicenseKey);
				}

				// The engine refuses a well-formed key
				Assert.Equal(LicenseStatus.lsFail, questKey.InstallKey(key, "Site"));
				Assert.Equal("", questKey.LicenseKey);
				// A refused key leaves no license file on disk.
				Assert.False(File.Exists(Path.Combine(directory, questKey.LicenseFilename)));
			}
		}

		[Fact]
		public void InstallKeyDialogCancelKeepsStatus()
		{
			using (QuestKey questKey = newQuestKey())
			{
				questKey.LicenseDialogCaption = "Caption";
				LicenseStatus before = questKey.Status;
				DialogResult result = DialogResult.None;
				string key = null, site = null;
				bool okWithSite = true, okWithoutSite = true;
				// Runs on a timer tick while InstallKey shows the dialog, so it sees the prefilled
				// fields before the cancel.
				cancelDialog(delegate(Form form)
				{
					key = form.Controls["textBoxRegistrationKey"].Text;
					site = form.Controls["textBoxSiteMessage"].Text;
					okWithSite = form.Controls["buttonOk"].Enabled;
					form.Controls["textBoxSiteMessage"].Text = "";
					okWithoutSite = form.Controls["buttonOk"].Enabled;
				});

				Assert.Equal(before, questKey.InstallKey(wellFormedKey(), "Site", true, ref result));
				Assert.Equal(DialogResult.Cancel, result);
				Assert.Equal(before, questKey.Status);
				Assert.Equal("Caption", dialog.Text);
				Assert.Equal(wellFormedKey(), key);
				Assert.Equal("Site", site);
				// OK stays disabled both with the site message filled and after it is cleared.
				Assert.False(okWithSite);
				Assert.False(okWithoutSite);
			}
		}

		[Fact]
		public void StatusOffersTrialOnlyDialog()
		{
			using (QuestKey questKey = newQuestKey())
			{
				questKey.ShowLicenseDialog = true;
				questKey.TrialOnly = true;
				cancelDialog(null);

				Assert.Equal(LicenseStatus.lsNoEntry, questKey.Status);
				TextBox siteMessage = (TextBox)dialog.Controls["textBoxSiteMessage"];
				Assert.Equal("Trial Version", siteMessage.Text);
				Assert.True(siteMessage.ReadOnly);
			}
		}

		[Fact]
		public void BaseFreewareKeepsFailureWithoutDialog()
		{
			using (QuestKey questKey = newQuestKey())
			{
				questKey.EnableBaseFreeware = true;
				questKey.ShowLicenseDialog = true;
				cancelDialog(null);

				Assert.Equal(LicenseStatus.lsNoEntry, questKey.Status);
				Assert.Equal(KeyType.ktBaseFreeware, questKey.LicenseKeyType);
				Assert.Equal(LicenseException.GetErrorMessage(LicenseStatus.lsNoEntry) + " - " + questKey.BaseFreewareMessage,
					questKey.StatusMessage);
				// cancelDialog sets dialog only when it finds a visible LicenseDialog, so null
				// means none was shown.
				Assert.Null(dialog);
			}
		}

		[Fact]
		public void GetOptionWithoutKeyIsZero()
		{
			using (QuestKey questKey = newQuestKey())
			{
				Assert.Equal(0, questKey.GetOption(1));
			}
		}

		[Fact]
		public void LoggingWritesTraceLogAndClosesIt()
		{
			using (QuestKey questKey = newQuestKey())
			{
				questKey.EnableLogging = true;
				Assert.Equal(LicenseStatus.lsNoEntry, questKey.Status);
				questKey.EnableLogging = false;
				// Turning logging off removes every trace listener; Trace.log is written to the
				// current directory.
				Assert.Empty(Trace.Listeners);
				Assert.Contains("Get License Status", File.ReadAllText("Trace.log"));
				File.Delete("Trace.log");
			}
		}

		/// <summary>
		/// QuestKey for a valid product, with this test's license directory
		/// </summary>
		private QuestKey newQuestKey()
		{
			QuestKey questKey = new QuestKey();
			questKey.ProductName = "Product";
			questKey.ProductVersion = "1.0";
			questKey.ProductId = 7;
			questKey.LicenseDirectory = directory;
			return questKey;
		}

		/// <summary>
		/// Key whose check part is the engine's hash of the rest
		/// </summary>
		private static string wellFormedKey()
		{
			// With 8 bits the hash is folded into 0–255, and "X02" writes it as two upper-case hex
			// digits, so 10 becomes "0A".
			return "ABC-0001-" + Engine.CalculateHash("ABC-0001", 8).ToString("X02");
		}

		/// <summary>
		/// Once the license dialog opens, keep it in dialog, let inspect look at it and cancel it
		/// </summary>
		private void cancelDialog(Action<Form> inspect)
		{
			// This is a System.Windows.Forms timer, so ticks arrive through the message loop of
			// the thread that runs the dialog.
			timer = new Timer();
			timer.Interval = 100;
			timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms)
				{
					if (form.Name == "LicenseDialog" && form.Visible)
					{
						// The timer is stopped before the cancel so the dialog is handled only
						// once.
						timer.Stop();
						dialog = form;
						if (inspect != null)
						{
							inspect(form);
						}
						((Button)form.Controls["buttonCancel"]).PerformClick();
						// The search ends after the first matching dialog is cancelled.
						break;
					}
				}
			};
			timer.Start();
		}

		// This test's license directory, and the dialog that cancelDialog saw
		private string directory;
		private Form dialog;
		private Timer timer;
	}
}
