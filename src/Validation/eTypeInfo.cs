using System;

namespace Quest.Licensing.Validation
{
	/// <summary>
	/// Flags of the OPT_PROD_KEY_TYPE option
	/// </summary>
	[Flags]
	internal enum eTypeInfo
	{
		TI_TYPE_TRIAL_DAY = 1,
		TI_TYPE_FREE = 2
	}
}
