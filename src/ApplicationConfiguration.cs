namespace MelsaTro
{
	/// <summary>
	///  On net48 no generator writes this; it does what the generated one does with the default settings.
	/// </summary>
	internal static class ApplicationConfiguration
	{
		public static void Initialize()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
		}
	}
}
