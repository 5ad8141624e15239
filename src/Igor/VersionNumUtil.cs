using System;

namespace Igor
{
	/// <summary>
	/// Splits a version option such as "1.2.3.4" into its parts.
	/// </summary>
	static class VersionNumUtil
	{
		/// <summary>
		/// major, minor, build and revision of a dotted version; a part that is missing (or a null
		/// version) is "0".
		/// </summary>
		public static YYDictionary<string, object> GetVersionDictionary(string _version)
		{
			string[] parts = (_version ?? "").Split('.');
			string[] keys = { "major", "minor", "build", "revision" };
			YYDictionary<string, object> result = new YYDictionary<string, object>();
			for (int i = 0; i < keys.Length; i++)
			{
				result[keys[i]] = (i < parts.Length && parts[i].Trim() != "") ? parts[i].Trim() : "0";
			}
			return result;
		}
	}
}
