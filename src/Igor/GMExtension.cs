namespace Igor
{
	/// <summary>
	/// An extension of the game project: its name and the folder that holds &lt;Name&gt;.yy.
	/// </summary>
	class GMExtension
	{
		public string Name;
		public string ExtensionDir;
	}
}
