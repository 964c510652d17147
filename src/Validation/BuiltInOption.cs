namespace Quest.Licensing.Validation
{
	/// <summary>
	/// Options that the license engine keeps for every key
	/// </summary>
	internal enum BuiltInOption
	{
		OPT_PROD_KEY_TYPE = 0
	}
}
