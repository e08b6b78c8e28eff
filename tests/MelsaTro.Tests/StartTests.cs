using MelsaTro.Properties;

namespace MelsaTro.Tests
{
	public class StartTests : Desktop
	{
		[Theory]
		[InlineData("")]
		[InlineData("refused-token")]
		public void Start_WithNoOrRefusedToken_ShowsLoginWindow(string token)
		{
			Start(token);
			var login = Shown<MainWindow>();
			Assert.Equal("Autentificare", Find(login, "BtnLogin").Text);
			Assert.Empty(Application.OpenForms.OfType<AuthenticatedUI>());
		}

		[Fact]
		public void Start_WithAcceptedToken_ShowsAccountWindowWithAccount()
		{
			Start(SignIn());
			var window = Connected();
			Assert.Empty(Application.OpenForms.OfType<MainWindow>());
			Assert.Equal("Clinica Demo SRL", Find(window, "LblName").Text);
			Assert.Equal("Str. Exemplului 10\nCluj-Napoca, Cluj\nRomania", Find(window, "LblDetails").Text);
		}

		[Fact]
		public void Logout_ClearsToken_AndNextStartShowsLoginWindow()
		{
			Start(SignIn());
			var window = Connected();
			On(window, ((Button)Find(window, "BtnExit")).PerformClick);
			// Exit must end Program.Main; Ended waits up to ten seconds for that before the saved
			// token is read back.
			Ended();
			Settings.Default.Reload();
			Assert.Equal("", Settings.Default.Token);

			Start();
			Shown<MainWindow>();
		}
	}
}
