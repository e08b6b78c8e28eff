using MelsaTro.Properties;

namespace MelsaTro
{
	internal static class Program
	{
		/// <summary>
		///  The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// To customize application configuration such as set high DPI settings or default font,
			// see https://aka.ms/applicationconfiguration.
			ApplicationConfiguration.Initialize();

			if (!CheckToken())
			{
				Application.Run(new MainWindow());
				if (Settings.Default.Token != "")
					Application.Run(new AuthenticatedUI());
			}
		}

		static bool CheckToken()
		{
			if (SytalioSetup.IsTokenValid() && Settings.Default.Token != "")
			{
				Application.Run(new AuthenticatedUI());
				return true;
			}
			return false;
		}
	}
}
