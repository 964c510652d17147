/*
 * Declares the key-type and license-status codes and a modal form that collects a registration key
 * and a site message. Every edit to either text box re-runs the same check. validateEntry confirms
 * the key's trailing hash segment. A Call built from dllName then checks the key prefix, the site
 * message and productId, and OK is enabled only when the result is lsValid. A trial or free key
 * type locks the site message to "Trial Version". ProductId should be set before the user types,
 * because each check reads it.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Quest.Licensing.Validation;

namespace Quest.Licensing
{
	public enum KeyType {ktDatedTrial, ktSysDateTrial, ktTERM, ktPermanent, ktFreeware, ktBaseFreeware, ktUnknown, ktInvalid}
	/// <summary>
	/// The ordinals are compared with the int returned by CheckLicense, so reordering members
	/// changes which status a result maps to.
	/// </summary>
	public enum LicenseStatus {lsValid, lsNoEntry, lsMissingLicenseKey, lsFail, lsBadEnv, lsNoSuchOption,
								lsIncompatibleKey, lsBadKey, lsBadNumCpus, lsBadMachine, lsBadCriticalMachine,
								lsProductNumber, lsLicenseExpired, lsLicenseMarkedExpired, lsTooManyTrialKeys,
								lsInvalidInput, lsInvalidSysDateKey, lsInvalidLicense, lsNameOverflow, 
								lsValueOverflow, lsBufferTooSmall, lsTrialOnlyKey, lsCorruptLicenseFile,
								lsLicenseFileSaveError, lsUnknown}

	internal class LicenseDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox textBoxSiteMessage;
		private System.Windows.Forms.Label labelSiteMessage;
		private System.Windows.Forms.Label labelRegistrationKey;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOk;
		private System.Windows.Forms.TextBox textBoxRegistrationKey;
		private System.ComponentModel.Container components = null;
		private string dllName;
		private int productId;

		public LicenseDialog(string dllName)
		{
			InitializeComponent();
			this.dllName = dllName;
			// OK stays disabled until a key and site message pass the license check in one of the
			// TextChanged handlers.
			buttonOk.Enabled = false;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.textBoxSiteMessage = new System.Windows.Forms.TextBox();
			this.labelSiteMessage = new System.Windows.Forms.Label();
			this.labelRegistrationKey = new System.Windows.Forms.Label();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOk = new System.Windows.Forms.Button();
			this.textBoxRegistrationKey = new System.Windows.Forms.TextBox();
			this.SuspendLayout();
			// 
			// textBoxSiteMessage
			// 
			this.textBoxSiteMessage.Location = new System.Drawing.Point(8, 84);
			this.textBoxSiteMessage.Name = "textBoxSiteMessage";
			this.textBoxSiteMessage.Size = new System.Drawing.Size(336, 20);
			this.textBoxSiteMessage.TabIndex = 11;
			this.textBoxSiteMessage.TextChanged += new System.EventHandler(this.textBoxSiteMessage_TextChanged);
			// 
			// labelSiteMessage
			// 
			this.labelSiteMessage.Location = new System.Drawing.Point(8, 60);
			this.labelSiteMessage.Name = "labelSiteMessage";
			this.labelSiteMessage.Size = new System.Drawing.Size(100, 16);
			this.labelSiteMessage.TabIndex = 10;
			this.labelSiteMessage.Text = "Site Message:";
			this.labelSiteMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelRegistrationKey
			// 
			this.labelRegistrationKey.Location = new System.Drawing.Point(8, 4);
			this.labelRegistrationKey.Name = "labelRegistrationKey";
			this.labelRegistrationKey.Size = new System.Drawing.Size(100, 16);
			this.labelRegistrationKey.TabIndex = 9;
			this.labelRegistrationKey.Text = "Registration Key:";
			this.labelRegistrationKey.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// buttonCancel
			// 
			this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.buttonCancel.Location = new System.Drawing.Point(264, 124);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 8;
			this.buttonCancel.Text = "&Cancel";
			// 
			// buttonOk
			// 
			this.buttonOk.Location = new System.Drawing.Point(176, 124);
			this.buttonOk.Name = "buttonOk";
			this.buttonOk.Size = new System.Drawing.Size(75, 23);
			this.buttonOk.TabIndex = 7;
			this.buttonOk.Text = "&OK";
			this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
			// 
			// textBoxRegistrationKey
			// 
			this.textBoxRegistrationKey.AllowDrop = true;
			this.textBoxRegistrationKey.Location = new System.Drawing.Point(8, 28);
			this.textBoxRegistrationKey.Name = "textBoxRegistrationKey";
			this.textBoxRegistrationKey.Size = new System.Drawing.Size(336, 20);
			this.textBoxRegistrationKey.TabIndex = 6;
			this.textBoxRegistrationKey.TextChanged += new System.EventHandler(this.textBoxRegistrationKey_TextChanged);
			// 
			// LicenseDialog
			// 
			this.AcceptButton = this.buttonOk;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.buttonCancel;
			this.ClientSize = new System.Drawing.Size(352, 158);
			this.ControlBox = false;
			this.Controls.Add(this.textBoxSiteMessage);
			this.Controls.Add(this.labelSiteMessage);
			this.Controls.Add(this.labelRegistrationKey);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOk);
			this.Controls.Add(this.textBoxRegistrationKey);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "LicenseDialog";
			this.ShowInTaskbar = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Enter License Key";
			this.TopMost = true;
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		private void buttonOk_Click(object sender, System.EventArgs e)
		{
			// Setting DialogResult ends ShowDialog without disposing the form, so the caller can
			// still read LicenseKey and SiteMessage afterwards.
			this.DialogResult = DialogResult.OK;
			this.Visible = false;
		}

		public string LicenseKey
		{
			get
			{
				// The key is upper-cased here as well, so the caller gets the same text that
				// validateEntry checked.
				return textBoxRegistrationKey.Text.ToUpper();
			}
			set
			{
				textBoxRegistrationKey.Text = value;
			}
		}

		public string SiteMessage
		{
			get
			{
				return textBoxSiteMessage.Text;
			}
			set
			{
				textBoxSiteMessage.Text = value;
			}
		}

		public int ProductId
		{
			set
			{
				productId = value;
			}
		}

		public string DialogCaption
		{
			set
			{
				this.Text = value;
			}
		}

		public bool TrialOnly
		{
			set
			{
				// Mirrors the locking that the key handler applies when it detects a trial or free
				// key.
				if(value)
				{
					textBoxSiteMessage.ReadOnly = true;
					textBoxSiteMessage.Text = "Trial Version";
				}
				else
				{
					textBoxSiteMessage.ReadOnly = false;
					textBoxSiteMessage.Text = "";
				}
			}
		}

		private void textBoxRegistrationKey_TextChanged(object sender, System.EventArgs e)
		{
			try
			{
				bool buttonOkEnabled = false; 
				string productKey = "";
				if(validateEntry(textBoxRegistrationKey.Text.ToUpper(), ref productKey))
				{
					Call licServer = new Call(dllName);

					// if its a trial key, we need to set the site message
					int option = licServer.GetOption(productKey, (int)BuiltInOption.OPT_PROD_KEY_TYPE);

					// The key type is a bit mask: either the trial-day bit or the free bit is
					// enough to treat the key as trial.
					if((option & (int)eTypeInfo.TI_TYPE_TRIAL_DAY) > 0 ||
						(option & (int)eTypeInfo.TI_TYPE_FREE) > 0)
					{
						textBoxSiteMessage.Text = "Trial Version";
						textBoxSiteMessage.ReadOnly = true;
					}
					else
					{
						// The message is cleared only if an earlier trial key locked it, so text
						// the user typed survives further key edits.
						if(textBoxSiteMessage.ReadOnly)
						{
							textBoxSiteMessage.Text = "";
							textBoxSiteMessage.ReadOnly = false;
						}
					}

					// Assigning Text above also raises textBoxSiteMessage_TextChanged, which
					// repeats this check.
					if(textBoxSiteMessage.Text.Length > 0 && productKey.Length > 0)
					{
						int licStatus = licServer.CheckLicense(productKey, textBoxSiteMessage.Text, productId);

						if(licStatus == (int)LicenseStatus.lsValid)
						{
							buttonOkEnabled = true;
						}
					}
				}
				else
				{
					if(textBoxSiteMessage.ReadOnly)
					{
						textBoxSiteMessage.Text = "";
						textBoxSiteMessage.ReadOnly = false;
					}
				}

				buttonOk.Enabled = buttonOkEnabled;
			}
			catch
			{
				if(textBoxSiteMessage.ReadOnly)
				{
					textBoxSiteMessage.Text = "";
					textBoxSiteMessage.ReadOnly = false;
				}
			}
		}

		/// <summary>
		/// The key needs at least two distinct hyphens. For "ABC-DEF-1F", the hash of "ABC-DEF"
		/// with argument 8, formatted as two or more upper-case hex digits, must equal "1F";
		/// productKey then becomes "ABC". The comparison is case-sensitive, which is why callers
		/// pass upper-cased text.
		/// </summary>
		private bool validateEntry(string registrationKey, ref string productKey)
		{
			bool validated = false;			
			string trimmedKey = registrationKey.Trim();
			int firstHyphen = trimmedKey.IndexOf('-');
			int lastHyphen = trimmedKey.LastIndexOf('-');

			if(firstHyphen != -1 && lastHyphen != -1 && firstHyphen != lastHyphen)
			{
				string partialHash = trimmedKey.Substring(lastHyphen + 1);
				string partialProductKey = trimmedKey.Substring(0, lastHyphen);

				Call validateServer = new Call(dllName);

				if(validateServer.CalculateHash(partialProductKey, 8).ToString("X02") == partialHash)
				{
					productKey = trimmedKey.Substring(0, firstHyphen);
					validated = true;
				}
			}

			return validated;
		}

		private void textBoxSiteMessage_TextChanged(object sender, System.EventArgs e)
		{
			try
			{
				bool buttonOkEnabled = false; 
				string productKey = "";
				if(validateEntry(textBoxRegistrationKey.Text.ToUpper(), ref productKey) && 
					textBoxSiteMessage.Text.Length > 0 && productKey.Length > 0)
				{
					Call licServer = new Call(dllName);
					int licStatus = licServer.CheckLicense(productKey, textBoxSiteMessage.Text, productId);

					if(licStatus == (int)LicenseStatus.lsValid)
					{
						buttonOkEnabled = true;
					}
				}

				buttonOk.Enabled = buttonOkEnabled;
			}
			catch
			{
				// Any failure while checking leaves OK disabled rather than keeping its previous
				// state.
				buttonOk.Enabled = false;
			}
		}
	}
}
