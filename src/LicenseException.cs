/*
 * Maps each LicenseStatus to a fixed message and carries the status as an int ErrorCode, so a
 * failure thrown deep in the code (for example LicenseFile reporting lsCorruptLicenseFile, or
 * Call.GetOption reporting lsNoSuchOption) keeps both text and code. The tests compare status
 * messages against GetErrorMessage, so changing a text here changes what callers see and what
 * those tests expect.
 */
using System;

namespace Quest.Licensing
{
	/// <summary>
	/// License failure carrying its LicenseStatus as the error code
	/// </summary>
	public class LicenseException : Exception
	{
		/// <summary>
		/// Failure with a license status and its message
		/// </summary>
		public LicenseException(LicenseStatus status) : base(GetErrorMessage(status))
		{
			// The enum is stored as its int value, so ErrorCode equals (int)status; an unreadable
			// license file yields (int)LicenseStatus.lsCorruptLicenseFile and the message "License
			// file is corrupt".
			errorCode = (int)status;
		}

		/// <summary>
		/// Invalid license with a message of its own
		/// </summary>
		public LicenseException(string message) : base(message)
		{
			// Every message-only failure reports lsInvalidLicense, so ErrorCode cannot tell these
			// apart; only Message carries the detail.
			errorCode = (int)LicenseStatus.lsInvalidLicense;
		}

		/// <summary>
		/// License status as an int
		/// </summary>
		public int ErrorCode
		{
			get
			{
				return errorCode;
			}
		}

		/// <summary>
		/// Message of a license status
		/// </summary>
		public static string GetErrorMessage(LicenseStatus status)
		{
			// Static, because the status constructor calls it in its base(...) initializer, where
			// no instance members can be used.
			switch (status)
			{
				case LicenseStatus.lsValid: return "License is valid";
				case LicenseStatus.lsNoEntry: return "No license found";
				case LicenseStatus.lsMissingLicenseKey: return "License key missing";
				case LicenseStatus.lsFail: return "License check failed";
				case LicenseStatus.lsBadEnv: return "Bad license environment";
				case LicenseStatus.lsNoSuchOption: return "No such license option";
				case LicenseStatus.lsIncompatibleKey: return "Incompatible license key";
				case LicenseStatus.lsBadKey: return "Invalid license key";
				case LicenseStatus.lsBadNumCpus: return "License does not allow this number of CPUs";
				case LicenseStatus.lsBadMachine: return "License is not for this machine";
				case LicenseStatus.lsBadCriticalMachine: return "License is not for this critical machine";
				case LicenseStatus.lsProductNumber: return "License is for another product";
				case LicenseStatus.lsLicenseExpired: return "License has expired";
				case LicenseStatus.lsLicenseMarkedExpired: return "License was marked expired";
				case LicenseStatus.lsTooManyTrialKeys: return "Too many trial keys installed";
				case LicenseStatus.lsInvalidInput: return "Invalid product name, version or id";
				case LicenseStatus.lsInvalidSysDateKey: return "Invalid system date trial key";
				case LicenseStatus.lsInvalidLicense: return "Invalid license";
				case LicenseStatus.lsNameOverflow: return "Name too long";
				case LicenseStatus.lsValueOverflow: return "Value too long";
				case LicenseStatus.lsBufferTooSmall: return "Buffer too small";
				case LicenseStatus.lsTrialOnlyKey: return "Only a trial key can be installed";
				case LicenseStatus.lsCorruptLicenseFile: return "License file is corrupt";
				case LicenseStatus.lsLicenseFileSaveError: return "License file could not be saved";
				// Catches any status without a case of its own, including an int cast to
				// LicenseStatus that matches no named value.
				default: return "Unknown license status";
			}
		}

		// License status as an int
		private int errorCode;
	}
}
