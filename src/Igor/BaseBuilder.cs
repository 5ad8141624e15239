/*
 * Root builder whose machine type name defaults to "Base".
 */
namespace Igor
{
	class BaseBuilder
	{
	public virtual string MachineTypeName ()
	{
		return "Base";
	}
	}
}
