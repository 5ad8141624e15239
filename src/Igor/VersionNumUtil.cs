namespace Igor
{
	/// <summary>
	/// Reads the version numbers of a platform's version option.
	/// </summary>
	static class VersionNumUtil
	{
		/// <summary>
		/// Splits "major.minor.build.revision" into those four keys, each a string of digits; a part
		/// that is missing or empty is "0".
		/// </summary>
		public static YYDictionary<string, object> GetVersionDictionary(string _version)
		{
			string[] parts = (_version ?? "").Split('.');
			string[] names = { "major", "minor", "build", "revision" };
			YYDictionary<string, object> result = new YYDictionary<string, object>();
			for (int i = 0; i < names.Length; i++)
			{
				result[names[i]] = i < parts.Length && parts[i] != "" ? parts[i] : "0";
			}
			return result;
		}
	}
}
