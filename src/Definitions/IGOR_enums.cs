/*
 * Declares uint-backed enums for the Definitions namespace: on/off and available/unavailable
 * switches, a five-stage step sequence, ordered levels and ranks, a Flags set of capabilities that
 * can be combined with bitwise OR, and a set of fixed status code values.
 */
namespace Definitions
{
	enum OnOff : uint
	{
		Off,
		On
	}

	enum Step : uint
	{
		Idle,
		Starting,
		Running,
		Stopping,
		Done
	}

	enum Availability : uint
	{
		Unavailable,
		Available
	}

	/// <summary>
	/// Values start at 1, so a zero-initialized Level matches no named member; Rank below does the
	/// same.
	/// </summary>
	enum Level : uint
	{
		Low = 1,
		Medium,
		High,
		Critical
	}

	enum Rank : uint
	{
		Lowest = 1,
		Low,
		Medium,
		High,
		Highest
	}

	[System.Flags]
	enum Features : uint
	{
		Capability1 = 1 << 0,
		Capability2 = 1 << 1,
		Capability3 = 1 << 2,
		Capability4 = 1 << 4,
		Capability5 = 1 << 5,
		Capability6 = 1 << 6,
		Capability7 = 1 << 7,
		Capability8 = 1 << 8,
		Capability9 = 1 << 9,
		Capability10 = 1 << 10,
		Capability11 = 1 << 11,
		Capability12 = 1 << 12,
		Capability13 = 1 << 13
	}
	
	enum StatusCode : uint
	{
		None = 0,
		Error1 = 2148204545,
		Error2 = 2148204546,
		Error3 = 2148204547,
		Error4 = 2148204548,
		Error5 = 2148204800,
		Error6 = 2148204817,
		Error7 = 2148098064,
		Error8 = 2148204801, 
		Error9 = 134262800
	}
}
