using System.Collections.Generic;

namespace Igor
{
	/// <summary>
	/// The dictionary type of build variables, macros, devices and options; a missing key throws.
	/// </summary>
	public class YYDictionary<TKey, TValue> : Dictionary<TKey, TValue>
	{
	}
}
