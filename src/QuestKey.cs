using System;
using System.Resources;
using System.IO;
using System.Windows.Forms;

namespace Quest.Licensing
{
	using Quest.Licensing.License;
	using Quest.Licensing.Validation;
	using Quest.Licensing.Utility;

	/// <summary>
	/// Quest Software License Control
	/// </summary>
	public sealed class QuestKey : IDisposable
	{
		// Quest License System
		private KeyType keyType = KeyType.ktUnknown;

		// Storage constants
		private const string keyCounterName = "LicenseKeyCounter";

		// Expired storage value suffix
		private const string expiredTag = "_EXPIRED";

		// Registry informaion for local debug
		private const string RegistryEntry = @"Software\Quest Software\LDebugging";

		/// <summary>
		/// Default constructor
		/// </summary>
		public QuestKey()
		{
			// Initialize the class
			productName = "";
			productVersion = "";
			productId = 0;
			licenseStatus = LicenseStatus.lsUnknown;
			licenseStatusMessage = "";
			licenseDialogCaption = "";
			trialOnly = false;
			baseFreeware = false;
			forceLicenseCheck = false;

			baseFreewareMessage = "Freeware Mode";

			licenseDirectory = "";
			fullLicenseFilename = "";

			// Leaves the status at lsUnknown, so the first read of Status or StatusMessage runs a
			// full check. The temp file made below by Path.GetTempFileName replaces the name read
			// from resources, is then overwritten by saveDlls, and is deleted only in Dispose.
			// Clearing Trace.Listeners affects the whole process, not just this object.
			resetLicense();

			// Initialize the license file name and DLL files
			initializeFromResource();

			// Create the temporary DLL file name
			dllName = Path.GetTempFileName();

			// Save the DLL files to their respective locations
			saveDlls();

			// Remove all trace listeners
			System.Diagnostics.Trace.Listeners.Clear();
		}

		/// <summary>
		/// Release the temporary files and stop logging
		/// </summary>
		public void Dispose()
		{
			// Release the license files
			removeDlls();

			// Disable logging, if enabled
			EnableLogging = false;
		}

		/// <summary>
		/// Start the license check process
		/// </summary>
		/// <param name="allowEntry">Allow the user to enter a new license key.</param>
		private void getLicenseStatus(bool allowEntry)
		{
			// Runs the full check and sets licenseStatus, licenseStatusMessage and keyType. It
			// does not throw: every failure ends up in one of the two catch blocks.
			System.Diagnostics.Trace.WriteLine("Get license status");

			// Product name and version must hold more than white space, and the id must be 1 to
			// 255. A null name or version fails on Trim with NullReferenceException, which the
			// general catch turns into lsUnknown.
			try
			{
				// Check the key info packets
				if ((productName.Trim().Length == 0) ||
					(productVersion.Trim().Length == 0) ||
					(productId <= 0) ||
					(productId > 255))
				{
					// Throw the invalid input eror
					throw new LicenseException(LicenseStatus.lsInvalidInput);
				}

				// Reset the license
				resetLicense();

				// Check for a license in the data store
				checkForCurrentLicense();

			} // try
			catch (LicenseException x)
			{
				System.Diagnostics.Trace.WriteLine("License exception caught");
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Code: {0}", x.ErrorCode));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Message: {0}", x.Message));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Source: {0}", x.Source));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Stack Trace: {0}", x.StackTrace));

				// The exception's error code is used directly as the status, so each code must
				// have a matching LicenseStatus value.
				licenseStatus = (LicenseStatus) x.ErrorCode;
				licenseStatusMessage = x.Message;
				keyType = KeyType.ktInvalid;

				// Check for the expired license status
				if (licenseStatus == LicenseStatus.lsLicenseExpired)
				{
					// Tags the stored install date of the current product key so that later checks
					// of that key fail with lsLicenseMarkedExpired, even if the system date is set
					// back.
					setInstallDateExpired(productKey);
				}
			} // catch (LicenseException x)

			catch (Exception x)
			{
				System.Diagnostics.Trace.WriteLine("System Exception caught");
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Message: {0}", x.Message));
				if (x.InnerException != null)
					System.Diagnostics.Trace.WriteLine(string.Format("Inner Exception Message: {0}", x.InnerException.Message));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Source: {0}", x.Source));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Stack Trace: {0}", x.StackTrace));

				// With lsUnknown, the next read of Status or StatusMessage runs the check again.
				licenseStatus = LicenseStatus.lsUnknown;
				licenseStatusMessage = x.Message;
				keyType = KeyType.ktInvalid;
			} // catch (Exception x)

			// Enable base freeware, if requested
			if (baseFreeware)
			{
				// Base freeware replaces only a failed or unchecked outcome. licenseStatus keeps
				// its failure value, and in this mode the dialog is never offered.
				if (keyType == KeyType.ktUnknown ||
					keyType == KeyType.ktInvalid)
				{
					keyType = KeyType.ktBaseFreeware;

					// For example, a message "Key missing" becomes "Key missing - Freeware Mode"
					// with the default freeware message.
					licenseStatusMessage = licenseStatusMessage +
						" - " + baseFreewareMessage;
				}
			} // if (baseFreeware)
			else
			{
				// Check to see if an invalid license status was returned --
				// if so,display the licesnse dialog
				if ((licenseStatus != LicenseStatus.lsValid) &&
					showLicenseDialog)
				{
					// Check to see if the user can enter a license key
					// at this time
					if (allowEntry)
					{
						// Create a new LicenseDialog object
						LicenseDialog license = new LicenseDialog(dllName);

						// Check for a trial only license key request
						license.TrialOnly = trialOnly;

						// Set the product id
						license.ProductId = productId;

						// Check for an updated dialog caption
						if (licenseDialogCaption.Trim().Length > 0)
						{
							// Update the dialog's caption
							license.DialogCaption = licenseDialogCaption;

						} // if (licenseDialogCaption.Trim().Length > 0)

						// Show the license dialog
						if (license.ShowDialog() == DialogResult.OK)
						{
							// Install the new key
							InstallKey(license.LicenseKey,
								license.SiteMessage);

						} // if (license.ShowDialog() == DialogResult.OK)

					} // if (allowEntry)

				} // if ((licenseStatus != LicenseStatus.lsValid) & ...

			} // else

		} // getLicenseStatus

		/// <summary>
		/// Initalize from the resource files
		/// </summary>
		private void initializeFromResource()
		{
			// Retrieve the DLL resource files
			ResourceManager resource = new ResourceManager("Quest.Licensing.embed", GetType().Assembly);

			// Retrieve the license file name
			licenseFilename = resource.GetString("lfileName");

			// Retrieve the dll file name
			dllName = resource.GetString("oranges");

			// Retrieve the dll size
			dllSize = (int)resource.GetObject("color");

			// Create the dll memory locations
			questKeyDll = new byte[dllSize];

			// Retrieve the dll objects
			questKeyDll = (byte[])resource.GetObject("apples");

			// Release the resources
			resource.ReleaseAllResources();
		}

		/// <summary>
		/// Save the Quest catalysit dlls in to their respective locations
		/// </summary>
		private void saveDlls()
		{
			// Create the dll file
			FileStream fs = File.Open(dllName, FileMode.Create,
				FileAccess.Write, FileShare.None);

			// Convert it to binary
			BinaryWriter bw = new BinaryWriter(fs);

			// Write it back
			bw.Write(questKeyDll, 0, dllSize);

			// Close the handles
			bw.Close();
			fs.Close();
		}

		/// <summary>
		/// Delete the temporary dlls that were written to the task directory
		/// </summary>
		private void removeDlls()
		{
			// Delete the dll
			File.Delete(dllName);
		}

		/// <summary>
		/// Check for the current license string and validate it
		/// </summary>
		private void checkForCurrentLicense()
		{
			// Create a new license file interface object
			LicenseFile license = new LicenseFile(licenseDirectory,
				licenseFilename, true);

			// A stored entry is checked as if it were being installed. The finally block saves the
			// license file and updates fullLicenseFilename on every path, including failures.
			try
			{
				// Find the license in the license file
				Quest.Licensing.License.License data =
					license.FindLicense(productName, productVersion);

				// Check the license information, if one was found
				if (data != null)
				{
					// Check the license key
					checkLicenseKey(data.LicenseKey, data.SiteMessage);

				} // if (data != null)

				else
				{
					// Set the license status to non-existant
					setStatus((int)Call.ReturnCode.LicenseNoEnt);

				} // else

			} // try
			catch (LicenseException x)
			{
				System.Diagnostics.Trace.WriteLine("License exception caught");
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Code: {0}", x.ErrorCode));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Message: {0}", x.Message));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Source: {0}", x.Source));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Stack Trace: {0}", x.StackTrace));

				licenseStatus = (LicenseStatus) x.ErrorCode;
				licenseStatusMessage = x.Message;
				keyType = KeyType.ktInvalid;

				// Check for the expired license status
				if (licenseStatus == LicenseStatus.lsLicenseExpired)
				{
					setInstallDateExpired(productKey);
				}
			} // catch (LicenseException x)

			catch (Exception x)
			{
				System.Diagnostics.Trace.WriteLine("System Exception caught");
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Message: {0}", x.Message));
				if (x.InnerException != null)
					System.Diagnostics.Trace.WriteLine(string.Format("Inner Exception Message: {0}", x.InnerException.Message));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Source: {0}", x.Source));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Stack Trace: {0}", x.StackTrace));

				licenseStatus = LicenseStatus.lsUnknown;
				licenseStatusMessage = x.Message;
				keyType = KeyType.ktInvalid;
			} // catch (Exception x)
			finally
			{
				// Log the full license file name
				fullLicenseFilename = license.SaveLicenseFile();

				// Release the license file
				license.Dispose();
			}

		} // checkForCurrentLicense

		/// <summary>
		/// Check the license key for validity
		/// </summary>
		/// <param name="newLicenseKey"></param>
		/// <param name="newSiteMessage"></param>
		private void checkLicenseKey(string newLicenseKey, string newSiteMessage)
		{
			// Create a new call handle
			Call QuestKey = new Call(dllName);

			// Parse the license key into its validation
			// parts and the check number part
			string newProductKey = "";
			// validateEntry throws lsBadKey for a malformed key or a wrong check value, before
			// CheckLicense is called.
			string newLicenseNumber = "";
			validateEntry(newLicenseKey, ref newProductKey, ref newLicenseNumber);

			// Check the license status
			setStatus(QuestKey.CheckLicense(newProductKey,
				newSiteMessage, productId));

			// Check for a valid license
			if (licenseStatus == LicenseStatus.lsValid)
			{
				// Store the new key information
				licenseKey = newLicenseKey;
				// The key fields are set only for a valid key. The trial-only and trial checks
				// below may still throw afterwards and leave these fields set.
				productKey = newProductKey;
				licenseNumber = newLicenseNumber;
				siteMessage = newSiteMessage;

				// Set the standard keyinformation based on the option lists
				setStandardValues();

				// Check for a trial only type license and throw the
				// appropriate error, if present
				if (trialOnly)
				{
					// Check for trial only type license requests
					if (keyType == KeyType.ktPermanent ||
						keyType == KeyType.ktTERM)
					{
						// Throw the trial only license error code
						throw new LicenseException(LicenseStatus.lsTrialOnlyKey);
					}

				} // if (trialOnly)

				// Check for a trial key
				if (keyType == KeyType.ktDatedTrial ||
					keyType == KeyType.ktSysDateTrial)
				{
					// Handle the trial keys
					handleTrialKeys();
				}

				// Check for a TERM, Freeware
				if ((keyType == KeyType.ktTERM) || (keyType == KeyType.ktFreeware))
				{
					// Handle term and freeware keys
					handleTermAndFreewareKeys();
				}

			} // if (licenseStatus == LicenseStatus.lsValid)

			// Update the expired status, if necessary
			else if (licenseStatus == LicenseStatus.lsLicenseExpired)
			{
				// Update the install date so the expired date
				// cannot be reset
				setInstallDateExpired(newProductKey);
			}
		}

		/// <summary>
		/// Handle the trial type keys
		/// </summary>
		private void handleTrialKeys()
		{
			// Retrieve the key install date, if present
			DateTime installDate = getKeyInstallDate();

			// Try to get the trail key counter
			trialCounter = getTrialCounter();

			// Check for a no entry install date
			if (installDate == DateTime.MinValue)
			{
				// Check for the max number of trial keys
				if (trialCounter >= trialLimit)
				{
					// Check for a trial key limit override
					if (!trialLimitOverride)
					{
						// Throw an exception
						throw new LicenseException(LicenseStatus.lsTooManyTrialKeys);

					} // if (!trialLimitOverride)

					else
					{
						// Save the install date
						installDate = setKeyInstallDate();

						// Update the license count
						incrementKeyCounter();

					} // else

				} // if (trialCounter >= trialLimit)

				else
				{
					// Save the install date
					installDate = setKeyInstallDate();

					// Update the license count
					incrementKeyCounter();

				} // else

			} // if (installData == DateTime.MinValue)

			// Check for the specific key type
			if (keyType == KeyType.ktSysDateTrial)
			{
				// Create a new call object
				Call QuestKey = new Call(dllName);

				// Check the system date trial key
				if (QuestKey.GetLicensePeriod(productKey) == 0)
				{
					// Throw an exception
					throw new LicenseException(LicenseStatus.lsInvalidSysDateKey);
				}

				// Check the trial & expire date
				if (sysDateTrialLength <= 0)
				{
					// Throw an exception
					throw new LicenseException(LicenseStatus.lsInvalidSysDateKey);
				}

				// Determine if the license has expired
				DateTime endDateTime = installDate.AddDays(sysDateTrialLength);

				// The license date has expired
				if (DateTime.Today > endDateTime)
				{
					// Throw an exception
					throw new LicenseException(LicenseStatus.lsLicenseExpired);
				}

				// Example: a key first installed today with a length of 30 gives 30 days left. The
				// key is still accepted on the last day, with 0 days left, and fails the day
				// after.
				daysLeft = (endDateTime - DateTime.Today).Days;

			} // if (keyType == KeyType.ktSysDateTrial)

			else if (keyType == KeyType.ktDatedTrial)
			{
				// Create a new object to check the license expire date
				Call QuestKey = new Call(dllName);
				// Dated trial expiry comes from the key and the current day. The stored install
				// date is not used here; it only guards the trial counter.
				int expireDays = QuestKey.GetLicensePeriod(productKey);

				// Check the license expire date
				if (expireDays == 0)
				{
					// Throw an exception
					throw new LicenseException(LicenseStatus.lsInvalidLicense);
				}

				// Check the current date
				int currentDay = QuestKey.GetCurrentDay();

				// Example: a period of 400 on current day 370 leaves 30 days.
				daysLeft = expireDays - currentDay;
			}
		}

		/// <summary>
		/// Handle Term and Freeware Keys
		/// </summary>
		private void handleTermAndFreewareKeys()
		{
			// Try to retrieve the key install date
			DateTime installDate = getKeyInstallDate();

			// Save the install date
			if (installDate == DateTime.MinValue)
			{
				// Set the key install date
				setKeyInstallDate();
			}

			// Create a new object to check the license expire date
			Call QuestKey = new Call(dllName);
			// The install date is recorded on first sight, but expiry depends only on the key
			// period and the current day.
			int expireDays = QuestKey.GetLicensePeriod(productKey);

			// Check the license expire date
			if (expireDays == 0)
			{
				// Throw an exception
				throw new LicenseException(LicenseStatus.lsInvalidLicense);
			}

			// Check the current date
			int currentDay = QuestKey.GetCurrentDay();

			// Example: a period of 400 on current day 370 leaves 30 days.
			daysLeft = expireDays - currentDay;

		}

		/// <summary>
		/// Increment the trial license key counter
		/// </summary>
		private void incrementKeyCounter()
		{
			// Retrieve the current counter value
			trialCounter = getTrialCounter();

			// Increment the counter
			trialCounter++;

			// Create a new call handle
			Call QuestKey = new Call(dllName);

			// Save the trial key counter value
			QuestKey.SaveData(parameterName(keyCounterName),
				trialCounter.ToString());
		}

		/// <summary>
		/// Get the trail key counter value
		/// </summary>
		/// <returns>Counter value</returns>
		private int getTrialCounter()
		{
			// Returns 0 when nothing is stored, when the stored text is not an integer, or when
			// the load throws.
			int counter = 0;

			try
			{
				// Create a new call handle
				Call QuestKey = new Call(dllName);

				// Retrieve the value
				string counterValue = QuestKey.LoadData(parameterName(keyCounterName));

				// Parse out the value
				counter = Int32.Parse(counterValue);
			}
			catch
			{
				// No counter value present
			}

			return counter;
		}

		/// <summary>
		/// Get the product key install date
		/// </summary>
		/// <returns>Installation date</returns>
		private DateTime getKeyInstallDate()
		{
			// Returns DateTime.MinValue when no data is stored for the key or the data cannot be
			// decrypted. Throws lsLicenseMarkedExpired if the key was tagged by
			// setInstallDateExpired.
			DateTime installDate = DateTime.MinValue;

			// Create a new call handle
			Call QuestKey = new Call(dllName);

			// Load the registry/permissions file entry for this key
			string data = QuestKey.LoadData(parameterName(productKey));
			if (data.Length > 0)
			{
				// Have an initial date, so set
				string theDataValue = "";

				if (Cryptography.Decrypt(data,
					parameterName(""), ref theDataValue))
				{
					// Check for an expired tag at the end
					if (theDataValue.EndsWith(expiredTag))
					{
						// Throw up the license expired errors
						throw new LicenseException(LicenseStatus.lsLicenseMarkedExpired);

					} // if (theDataValue.EndsWith(expiredTag))

					// Must parse text written by setKeyInstallDate, which uses the current
					// culture's short date format.
					installDate = DateTime.Parse(theDataValue);
        
				} // if (Cryptography.Decrypt(...

			} // if (data.Length > 0)

			return installDate;
		}

		/// <summary>
		/// Set the get key install date
		/// </summary>
		private DateTime setKeyInstallDate()
		{
			// Create a storable string value -- save today's date
			string storageKey = "";
			// Only the date part is stored. If encryption fails, nothing is saved, but today's
			// date is still returned.
			if (Cryptography.Encrypt(DateTime.Today.ToShortDateString(),
				parameterName(""), ref storageKey))
			{
				 // Save the encrypted data
				Call QuestKey = new Call(dllName);
				QuestKey.SaveData(parameterName(productKey), storageKey);

			} // if (Cryptography.Encrypt(...

			// Save the debug tracking information
			checkDebugSettings();

			// Since this is a new saved key
			return DateTime.Today;
		}

		/// <summary>
		/// Handle debug tracking
		/// </summary>
		private void checkDebugSettings()
		{
			// Opens the HKLM key with write access. Any failure, including a missing key or
			// missing rights, is ignored. The value is written only when Enabled is exactly
			// "True"; the comparison is case-sensitive.
			try
			{
				// Check for debug monitoring
				Microsoft.Win32.RegistryKey lmKey =
					Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryEntry, true);
        
				if (lmKey != null)
				{
					// Check to see if we need to save out debug information
					string enabled = (string)(lmKey.GetValue("Enabled", "False"));
					if (enabled == "True")
					{
						// Save the license information
						lmKey.SetValue(productKey, "Trial Key");
            
					} // if (enabled == "True")
					lmKey.Close();
        
				} // if (lmKey != null)
			}
			catch 
			{
				// No debug data present
			}
		}

		/// <summary>
		/// Convert a catalyst returned integer value into
		/// a cohesive license status value
		/// </summary>
		/// <param name="returnCode"></param>
		private void setStatus(int returnCode)
		{
			// Convert the raw input into a legible licences status value
			switch ((Call.ReturnCode)returnCode)
			{
				// Codes that are not listed here map to lsUnknown, which makes the next Status
				// read check again.
				case (Call.ReturnCode.LicenseOk):
					licenseStatus = LicenseStatus.lsValid;
					break;

				case (Call.ReturnCode.LicenseNoEnt):
					licenseStatus = LicenseStatus.lsNoEntry;
					break;

				case (Call.ReturnCode.LicenseFail):
					licenseStatus = LicenseStatus.lsFail;
					break;

				case (Call.ReturnCode.LicenseBadEnv):
					licenseStatus = LicenseStatus.lsBadEnv;
					break;

				case (Call.ReturnCode.LicenseNoSuchOption):
					licenseStatus = LicenseStatus.lsNoSuchOption;
					break;

				case (Call.ReturnCode.LicenseMissing):
					licenseStatus = LicenseStatus.lsMissingLicenseKey;
					break;

				case (Call.ReturnCode.LicenseIncompatibleKey):
					licenseStatus = LicenseStatus.lsIncompatibleKey;
					break;

				case (Call.ReturnCode.LicenseBadKey):
					licenseStatus = LicenseStatus.lsBadKey;
					break;

				case (Call.ReturnCode.LicenseBadNumCpus):
					licenseStatus = LicenseStatus.lsBadNumCpus;
					break;

				case (Call.ReturnCode.LicenseBadMachine):
					licenseStatus = LicenseStatus.lsBadMachine;
					break;

				case (Call.ReturnCode.LicenseBadCriticalMachine):
					licenseStatus = LicenseStatus.lsBadCriticalMachine;
					break;

				case (Call.ReturnCode.LicenseBadProductNumber):
					licenseStatus = LicenseStatus.lsProductNumber;
					break;

				case (Call.ReturnCode.LicenseBadDate):
					licenseStatus = LicenseStatus.lsLicenseExpired;
					break;

				default:
					licenseStatus = LicenseStatus.lsUnknown;
					break;
			}

			// The message is always rebuilt from the new status, so the two stay consistent.
			licenseStatusMessage =
				LicenseException.GetErrorMessage(licenseStatus);
		}

		/// <summary>
		/// Convert the catalyst values into variables that
		/// the license object uses to store and report back.
		/// </summary>
		private void setStandardValues()
		{
			// Retrieve the key option information
			int optionFlags = getOption(1);

			// Check for specific license keys
			bool trialKey = ((optionFlags & 1) > 0);
			// Layout of option 1: bit 0 dated trial, bit 1 trial limit override, bit 2 SysDate
			// trial, bit 3 TERM, bit 4 enterprise, bits 5-8 trial limit, bit 9 freeware.
			trialLimitOverride = ((optionFlags & 2) > 0);
			bool sysDateTrialKey = ((optionFlags & 4) > 0);
			bool termKey = ((optionFlags & 8) > 0);
			enterprise = ((optionFlags & 16) > 0);
			// Mask 480 covers bits 5-8, so the limit is 0 to 15. Example: flags 97 gives a dated
			// trial with limit (96 >> 5) = 3.
			trialLimit = (int) ((optionFlags & 480) >> 5);
			bool freewareKey = ((optionFlags & 512) > 0);

			// Retrieve the id against which the key was created
			int version = getOption(2);
			// Option 2 holds the version in base 12; see unpackVersionNumber.
			keyVersion = unpackVersionNumber(version);

			// System date trial until version
			int systemDateTrial = getOption(3);
			// The low 9 bits give a length of 0 to 511 days. handleTrialKeys rejects 0 for SysDate
			// trial keys.
			sysDateTrialLength = systemDateTrial & 511;

			// Perform some error checking against several conditions
			// Check to see if there are conflicting options, and throw
			// an exception if so.

			if (trialKey)
			{
				// Check against a SysDate license
				if (sysDateTrialKey)
					throw new LicenseException(
						"License key cannot be both a Dated Trial and a SysDate trial key.");

				// Check against a TERM license
				if (termKey)
					throw new LicenseException(
						"License key cannot be both a Dated Trial and a TERM key.");

				// Check against an enterprise license
				if (enterprise)
					throw new LicenseException(
						"License key cannot be both a Dated Trial and an Enterprise key.");
			} // if (trialKey)

			// The checks allow at most one of dated trial, SysDate trial, TERM and freeware. Only
			// TERM may be combined with enterprise. When no type bit is set, the key is Permanent.
			if (sysDateTrialKey)
			{
				// Check against a TERM license
				if (termKey)
					throw new LicenseException(
						"License key cannot be both a SysDate trial and a TERM key.");

				// Check against an enterprise license
				if (enterprise)
					throw new LicenseException(
						"License key cannot be both a SysDate trial and an Enterprise key.");
			} // if (sysDateTrialKey)

			// Freeware option checks
			if (freewareKey)
			{
				if (trialKey)
					throw new LicenseException(
						"License key cannot be both a Dated trial and a Freeware key.");

				if (sysDateTrialKey)
					throw new LicenseException(
						"License key cannot be both a SysDate Trial and a Freeware key.");

				if (termKey)
					throw new LicenseException(
						"License key cannot be both a TERM and a Freeware key.");

				if (enterprise)
					throw new LicenseException(
						"License key cannot be both a Freeware and a Enterprise key.");
			} // if (freewareKey)

			// Convert the key type into a user-friendly value
			if (trialKey)
				keyType = KeyType.ktDatedTrial;
			else if (sysDateTrialKey)
				keyType = KeyType.ktSysDateTrial;
			else if (termKey)
				keyType = KeyType.ktTERM;
			else if (freewareKey)
				keyType = KeyType.ktFreeware;
			else
				keyType = KeyType.ktPermanent;
		}

		/// <summary>
		/// Convert a license key version number integer into a user-friendly
		/// string version number
		/// </summary>
		/// <param name="optionValue">Units = x.0.0</param>
		/// <returns></returns>
		private static string unpackVersionNumber(int optionValue)
		{
			// Reads base-12 digits, least significant first. 0-9 become digits, 10 becomes "." and
			// 11 becomes "X". Example: 266 = 1*144 + 10*12 + 2 gives "1.2". A value of zero or
			// less gives "".
			string versionNumber = "";
			int intValue = optionValue;

			while (intValue>0)
			{
				int chValue = intValue % 12;
				if (chValue == 11)
				{
					versionNumber = "X" + versionNumber;
				}
				else
				{
					if (chValue == 10)
					{
						versionNumber = "." + versionNumber;
					}
					else
					{
						versionNumber = chValue.ToString() + versionNumber;
					}
				}

				intValue /= 12;
			}

			return versionNumber;
		}

		/// <summary>
		/// Request the Catalyst option values of a specific option type
		/// </summary>
		/// <param name="optionNumber">Option number</param>
		/// <returns>Option value</returns>
		private int getOption(int optionNumber)
		{
			// Create a new catalyst license object
			Call QuestKey = new Call(dllName);

			// Return the access option value
			return QuestKey.GetOption(productKey, optionNumber);
		}

		/// <summary>
		/// Parse the license key into its validation
		/// parts and the check number part
		/// </summary>
		/// <param name="registrationKey">Entry string</param>
		/// <param name="newKey"></param>
		/// <param name="newNumber"></param>
		private void validateEntry(string registrationKey, ref string newKey, ref string newNumber)
		{
			// Trim off extraneous white space
			string theKey = registrationKey.Trim();

			// Verify the hash value matches that which is entered
			int dash1 = theKey.IndexOf('-');
			// The key needs at least two dashes. Example: "ABC-123-4F" yields product key "ABC"
			// and number "123". The check part "4F" must match the hash of "ABC-123". With more
			// dashes, the number takes in everything between the first and last dash.
			int dash2 = theKey.LastIndexOf('-');

			// Check the key string
			if ((dash1 != -1) && (dash2 != -1) && dash1 != dash2)
			{
				string left = theKey.Substring(dash2 + 1);
				string right = theKey.Substring(0, dash2);

				// Create a new call handle
				Call QuestKey = new Call(dllName);

				// Verify the multiplier key
				int hash = QuestKey.CalculateHash(right, 8);
				// The hash is formatted as uppercase hex with at least two digits, and the
				// comparison is case-sensitive, so a lowercase check part is rejected.
				if (hash.ToString("X02") == left)
				{
					// Store the product key
					newKey = theKey.Substring(0, dash1);

					// Store the number
					newNumber = theKey.Substring(dash1 + 1, dash2 - dash1 - 1);
				}
				else
				{
					// Invalid key
					throw new LicenseException(
						LicenseStatus.lsBadKey);
				}
			} // if ((dash1 != -1) && (dash2 != -1) && dash1 != dash2)
			else
			{
				// Not a valid catalyst key
				throw new LicenseException(LicenseStatus.lsBadKey);
			}

		} // ValidateEntry

		/// <summary>
		/// Write the install date year to a negative number for future checking
		/// in the event the user rolls back the system date
		/// </summary>
		/// <param name="licenseKey"></param>
		private void setInstallDateExpired(string licenseKey)
		{
			// Create a new Call object
			Call QuestKey = new Call(dllName);

			// Load the registry/permissions file entry for this key
			string data = QuestKey.LoadData(parameterName(licenseKey));
			// When no install date is stored, nothing is recorded. The tag is appended only once,
			// so repeated calls leave the stored value unchanged.
			if (data.Length > 0)
			{
				// We have an initial date
				string theDataValue = "";

				if (Cryptography.Decrypt(data,
					parameterName(""), ref theDataValue))
				{
					// Check for the null suffix
					if (!theDataValue.EndsWith(expiredTag))
					{
						string storageKey = "";

						theDataValue = theDataValue + expiredTag;

						if (Cryptography.Encrypt(theDataValue,
							parameterName(""), ref storageKey))
						{
							 // Save the encrypted data
							QuestKey.SaveData(parameterName(licenseKey), storageKey);
						}

					} // if (!theDataValue.EndsWith(expiredTag))

				} // if (Cryptography.Decrypt(...

			} // if (data.Length > 0)

		}

		/// <summary>
		/// Create a specific product parameter name 
		/// </summary>
		/// <param name="name">Storage item being requested or saved</param>
		/// <returns>Stored parameter name</returns>
		private string parameterName(string name)
		{
			// Storage names and the encryption key depend on product name and version, so changing
			// either one starts a fresh install date and trial counter.
			return productName + productVersion + name;
		}

		/// <summary>
		/// Attempt to install a new license key
		/// </summary>
		/// <param name="newRegistrationKey">New license key</param>
		/// <param name="newSiteMessage">New site message</param>
		public LicenseStatus InstallKey(string newRegistrationKey, string newSiteMessage)
		{
			// Installs without showing the dialog.
			return InstallKey(newRegistrationKey, newSiteMessage, false);
		}

		/// <summary>
		/// Attempt to install a new license key
		/// </summary>
		/// <param name="newRegistrationKey">New license key</param>
		/// <param name="newSiteMessage">New site message</param>
		/// <param name="showDialog">Show the license dialog to accept input</param>
		public LicenseStatus InstallKey(string newRegistrationKey, string newSiteMessage,
			bool showDialog)
		{
			// Check for a dialog result
			DialogResult result = new DialogResult();
			// The dialog result is discarded; use the overload with a ref parameter to receive it.
			return InstallKey(newRegistrationKey, newSiteMessage, showDialog, ref result);
		}

		/// <summary>
		/// Attempt to install a new license key
		/// </summary>
		/// <param name="newRegistrationKey">New license key</param>
		/// <param name="newSiteMessage">New site message</param>
		/// <param name="showDialog">Show the license dialog to accept input</param>
		/// <param name="dialogResult">Dialog Result of the license dialog</param>
		public LicenseStatus InstallKey(string newRegistrationKey, string newSiteMessage,
			bool showDialog, ref DialogResult dialogResult)
		{
			// The site message is written to the trace output when logging is enabled.
			System.Diagnostics.Trace.WriteLine(string.Format("Install new key - Site Message: {0}",
				newSiteMessage));

			// Reset the dialog result value
			dialogResult = DialogResult.None;

			// Check to see if they don't want to show the dialog
			if (showDialog)
			{
				// Create a new LicenseDialog object
				LicenseDialog license = new LicenseDialog(dllName);

				// Check for a trial only license key request
				license.TrialOnly = trialOnly;

				// Set license product ID
				license.ProductId = productId;

				// Check for an updated dialog caption
				if (licenseDialogCaption.Trim().Length > 0)
				{
					// Update the dialog's caption
					license.DialogCaption = licenseDialogCaption;

				} // if (licenseDialogCaption.Trim().Length > 0)

				// Set the license key
				license.LicenseKey = newRegistrationKey;

				// Set the initial site message value
				license.SiteMessage = newSiteMessage;

				// Show the license dialog
				dialogResult = license.ShowDialog();
				// If the dialog is cancelled, the current license state stays as it was and its
				// status is returned; nothing is reset or saved.
				if (dialogResult == DialogResult.OK)
				{
					// Update the license key
					newRegistrationKey = license.LicenseKey;

					// Update the site message
					newSiteMessage = license.SiteMessage;

				} // if (dialogResult == DialogResult.OK)
				else
				{
					// Abort the license key installation process
					return licenseStatus;

				} // else

			} // if (showDialog)

			// Reset the current license key
			resetLicense();

			// The reset happens before the check, so a failed install also clears a previously
			// valid license.
			try
			{
				// Check the license key
				checkLicenseKey(newRegistrationKey,
					newSiteMessage);

				// Save the product key, if valid
				if (licenseStatus == LicenseStatus.lsValid)
				{
					// Save the license key in the license file
					LicenseFile license = new LicenseFile(licenseDirectory,
						licenseFilename, false);

					// Save the license information
					license.Add(productName, productVersion,
						newRegistrationKey, newSiteMessage);

					// Log the full license file name
					fullLicenseFilename = license.SaveLicenseFile();

					// Release the license file
					license.Dispose();

				} // if (licenseStatus == LicenseStatus.lsValid)
			} // try
			catch (LicenseException x)
			{
				System.Diagnostics.Trace.WriteLine("License exception caught");
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Code: {0}", x.ErrorCode));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Message: {0}", x.Message));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Source: {0}", x.Source));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Stack Trace: {0}", x.StackTrace));

				licenseStatus = (LicenseStatus) x.ErrorCode;
				licenseStatusMessage = x.Message;
				keyType = KeyType.ktInvalid;

				// Check for the expired license status
				if (licenseStatus == LicenseStatus.lsLicenseExpired)
				{
					setInstallDateExpired(productKey);
				}
			} // catch (LicenseException x)

			catch (Exception x)
			{
				System.Diagnostics.Trace.WriteLine("System Exception caught");
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Message: {0}", x.Message));
				if (x.InnerException != null)
					System.Diagnostics.Trace.WriteLine(string.Format("Inner Exception Message: {0}", x.InnerException.Message));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Source: {0}", x.Source));
				System.Diagnostics.Trace.WriteLine(string.Format("Exception Stack Trace: {0}", x.StackTrace));

				licenseStatus = LicenseStatus.lsUnknown;
				licenseStatusMessage = x.Message;
				keyType = KeyType.ktInvalid;
			} // catch (Exception x)

			// Enable base freeware, if requested
			if (baseFreeware)
			{
				// As in getLicenseStatus, only the key type and message change; the returned
				// status still reports the failure.
				if (keyType == KeyType.ktUnknown ||
					keyType == KeyType.ktInvalid)
				{
					keyType = KeyType.ktBaseFreeware;

					licenseStatusMessage = licenseStatusMessage +
						" - " + baseFreewareMessage;
				}
			} // if (baseFreeware)

			// Return the license status
			return licenseStatus;
		}

		/// <summary>
		/// Request a license option value based on an option number
		/// </summary>
		/// <param name="optionNumber">Option number</param>
		/// <returns>Option value or 0 if the value cannot be retrieved</returns>
		public int GetOption(int optionNumber)
		{
			// Create a new catalyst license object
			Call QuestKey = new Call(dllName);

			// Value to return
			int optionValue = 0;

			// Unlike getOption, any failure, such as having no product key, gives 0 instead of an
			// exception.
			try
			{
				// Return the access option value
				optionValue = QuestKey.GetOption(productKey, optionNumber);
			}
			catch
			{
			}

			return optionValue;
		}

		/// <summary>
		/// Reset the current license
		/// </summary>
		private void resetLicense()          
		{
			// Reset the storage values
			licenseNumber = "";
			// Clears only the per-key results. Product settings, dialog options and file names are
			// kept.
			licenseKey = "";
			productKey = "";
			siteMessage = "";
			keyVersion = "";

			// Reset the license status information
			licenseStatus = LicenseStatus.lsUnknown;
			licenseStatusMessage = "";
			daysLeft = 0;

			// Reset the license information
			keyType = KeyType.ktUnknown;

			trialLimit = 0;
			trialCounter = 0;
			sysDateTrialLength = 0;

			trialLimitOverride = false;
			enterprise = false;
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

			set
			{
				productName = value;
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

			set
			{
				productVersion = value;
			}
		}

		/// <summary>
		/// Product ID.
		/// </summary>
		public int ProductId
		{
			get
			{
				return productId;
			}

			set
			{
				productId = value;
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
		/// Validated product key
		/// </summary>
		public string ProductKey
		{
			get
			{
				return productKey;
			}
		}

		/// <summary>
		/// Product license number
		/// </summary>
		public string LicenseNumber
		{
			get
			{
				return licenseNumber;
			}
		}

		/// <summary>
		/// Current license status
		/// </summary>
		public Quest.Licensing.LicenseStatus Status
		{
			get
			{
				// Reading this property can run a full check and show the modal license dialog.
				System.Diagnostics.Trace.WriteLine("Get License Status");

				// Check to see if a validation check needs to be done
				if ((licenseStatus == LicenseStatus.lsUnknown) ||
					forceLicenseCheck)
				{
					// Check for a valid license
					getLicenseStatus(true);

				} // if ((licenseStatus == LicenseStatus.lsUnknown) ||

				return licenseStatus;
			}
		}

		/// <summary>
		/// Current license status message
		/// </summary>
		public string StatusMessage
		{
			get
			{
				// Reading this property can run a full check and show the modal license dialog.
				System.Diagnostics.Trace.WriteLine("Get License Status Message");

				// Check to see if a validation check needs to be done
				if ((licenseStatus == LicenseStatus.lsUnknown) ||
					forceLicenseCheck)
				{
					// Check for a valid license
					getLicenseStatus(true);

				} // if ((licenseStatus == LicenseStatus.lsUnknown) ||

				return licenseStatusMessage;
			}
		}

		/// <summary>
		/// License/Product key type
		/// </summary>
		public KeyType LicenseKeyType
		{
			get
			{
				return keyType;
			}
		}

		/// <summary>
		/// License/Product key type - Dated Trial
		/// </summary>
		public bool IsDatedTrialKey
		{
			get
			{
				return (keyType == KeyType.ktDatedTrial);
			}
		}

		/// <summary>
		/// License/Product key type - SysDate Trial
		/// </summary>
		public bool IsSysDateTrialKey
		{
			get
			{
				return (keyType == KeyType.ktSysDateTrial);
			}
		}

		/// <summary>
		/// License/Product key type - Term
		/// </summary>
		public bool IsTermKey
		{
			get
			{
				return (keyType == KeyType.ktTERM);
			}
		}

		/// <summary>
		/// License/Product key type - Freeware
		/// </summary>
		public bool IsFreewareKey
		{
			get
			{
				return (keyType == KeyType.ktFreeware);
			}
		}

		/// <summary>
		/// License/Product key type - BaseFreeware
		/// </summary>
		public bool IsBaseFreewareKey
		{
			get
			{
				return (keyType == KeyType.ktBaseFreeware);
			}
		}

		/// <summary>
		/// License/Product key type - Permanent
		/// </summary>
		public bool IsPermanentKey
		{
			get
			{
				return (keyType == KeyType.ktPermanent);
			}
		}

		/// <summary>
		/// License is an enterprise license
		/// </summary>
		public bool Enterprise
		{
			get
			{
				return enterprise;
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

		/// <summary>
		/// Key version
		/// </summary>
		public string KeyVersion
		{
			get
			{
				return keyVersion;
			}
		}

		/// <summary>
		/// Days left on the license - TERM and Standard Trial types only
		/// </summary>
		public int DaysLeft
		{
			get
			{
				return daysLeft;
			}
		}

		/// <summary>
		/// Expiration date of the license
		/// </summary>
		public DateTime ExpirationDate
		{
			get
			{
				// Uses the current time, not midnight. When daysLeft is 0, as it is for permanent
				// keys, this is simply now.
				return DateTime.Now.AddDays(daysLeft);
			}
		}

		/// <summary>
		/// Show the license key dialog
		/// </summary>
		public bool ShowLicenseDialog
		{
			get
			{
				return showLicenseDialog;
			}

			set
			{
				showLicenseDialog = value;
			}
		}

		/// <summary>
		/// License Dialog Caption
		/// </summary>
		public string LicenseDialogCaption
		{
			get
			{
				return licenseDialogCaption;
			}

			set
			{
				licenseDialogCaption = value;
			}
		}

		/// <summary>
		/// License Dialog - Trial key only
		/// </summary>
		public bool TrialOnly
		{
			get
			{
				return trialOnly;
			}

			set
			{
				trialOnly = value;
			}
		}

		/// <summary>
		/// Base Freeware
		/// </summary>
		public bool EnableBaseFreeware
		{
			get
			{
				return baseFreeware;
			}

			set
			{
				baseFreeware = value;
			}
		}

		/// <summary>
		/// Force a license check regardless of current state.
		/// </summary>
		public bool ForceLicenseCheck
		{
			get
			{
				return forceLicenseCheck;
			}

			set
			{
				forceLicenseCheck = value;
			}
		}

		/// <summary>
		/// Use the specified file name and/or directory instead of the internally
		/// specified file name
		/// </summary>
		public string LicenseDirectory
		{
			get
			{
				return licenseDirectory;
			}

			set
			{
				licenseDirectory = value;
			}
		}

		/// <summary>
		/// Set the license filename to bypass the default naming convention
		/// </summary>
		public string LicenseFilename
		{
			get
			{
				return licenseFilename;
			}

			set
			{
				licenseFilename = value;
			}
		}

		/// <summary>
		/// Check for the last allowed trial
		/// </summary>
		public bool LastAllowedTrial
		{
			get
			{
				// True once the counter has reached the limit. Example: limit 3 and counter 3
				// gives true; counter 2 gives false. A limit of 0 never reports true.
				return ((trialLimit > 0) &&
					(trialCounter > 0) &&
					!(trialCounter < trialLimit));
			}
		}

		/// <summary>
		/// Retrieve the full license file name
		/// </summary>
		public string FullLicenseFilename
		{
			get
			{
				return fullLicenseFilename;
			}
		}

		/// <summary>
		/// Set the base freeware message
		/// </summary>
		public string BaseFreewareMessage
		{
			get
			{
				return baseFreewareMessage;
			}

			set
			{
				baseFreewareMessage = value;
			}
		}

		/// <summary>
		/// Enable or disable the logging services
		/// </summary>
		public bool EnableLogging
		{
			set
			{
				if (value == true)
				{
					try
					{
						// Replaces all process-wide trace listeners. "Trace.log" is created in the
						// current working directory and overwrites any existing file. Any failure
						// leaves tracing partly set up and is ignored.
						Stream myFile;

						// Prepare multi-file tracing
						System.Diagnostics.Trace.Listeners.Clear();
						// Flushes after each write so the log file stays current.
						System.Diagnostics.Trace.AutoFlush = true;

						// Add in default NT tracer
						System.Diagnostics.DefaultTraceListener defaultTrace;
						defaultTrace = new System.Diagnostics.DefaultTraceListener();
						System.Diagnostics.Trace.Listeners.Add(defaultTrace);

						// Add in the file listener
						myFile = File.Create("Trace.log");
						System.Diagnostics.TextWriterTraceListener fileTrace;
						fileTrace = new System.Diagnostics.TextWriterTraceListener(myFile);
						System.Diagnostics.Trace.Listeners.Add(fileTrace);
					}
					catch 
					{
						// ignore exceptions trying to start trace logging
					}
				}
				else
				{
					// Have to explictly close each listener to release
					// the file lock
					try 
					{
						// Closes every listener in the process, including ones added outside this
						// class.
						foreach (System.Diagnostics.TraceListener ll in System.Diagnostics.Trace.Listeners)
						{
							ll.Close();
						}
						System.Diagnostics.Trace.Listeners.Clear();
					}
					catch 
					{
						// ignore close exceptions
					}
				}
			}
		}

		// Private Members
		private string dllName;
		private string productName;
		private string productVersion;
		/// <summary>
		/// The license check requires a value from 1 to 255.
		/// </summary>
		private int productId;
		private string licenseFilename;
		private string licenseDirectory;
		// DLL storage members
		private byte[] questKeyDll;
		private int dllSize;

		// Storage values
		private string licenseNumber;

		private string licenseKey;
		private string productKey;
		private string siteMessage;
		private string keyVersion;

		// License state control data
		private LicenseStatus licenseStatus;
		private string licenseStatusMessage;
		private int daysLeft;

		// License type information
		private bool enterprise;
		private bool showLicenseDialog;
		private bool forceLicenseCheck;
		private bool baseFreeware;
		private string baseFreewareMessage;
		private string licenseDialogCaption;
		private string fullLicenseFilename;

		/// <summary>
		/// Set from option 1 bits 5-8, giving 0 to 15. Without the override flag, a limit of 0
		/// rejects every new trial key, because the counter starts at 0.
		/// </summary>
		private int trialLimit;
		private int trialCounter;
		/// <summary>
		/// Days a SysDate trial lasts from its install date, from 0 to 511.
		/// </summary>
		private int sysDateTrialLength;
		private bool trialLimitOverride;
		private bool trialOnly;
	}
}
