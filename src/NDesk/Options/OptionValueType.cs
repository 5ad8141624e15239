/*
 * Enumerates whether an option takes no value, an optional one or a required one.
 */
using System.Security.Permissions;

namespace NDesk.Options
{
	public enum OptionValueType
	{
		None,
		Optional,
		Required,
	}
}
