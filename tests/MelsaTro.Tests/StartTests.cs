using MelsaTro.Properties;

using static MelsaTro.Tests.Desktop;

namespace MelsaTro.Tests
{
	public class StartTests
	{
		[Theory]
		[InlineData("")]
		[InlineData("refused-token")]
		public void Start_WithNoOrRefusedToken_ShowsLoginWindow(string token)
		{
			var main = Start(token);
			var login = Shown<MainWindow>();
			Assert.Equal("Autentificare", Find(login, "BtnLogin").Text);
			Settings.Default.Token = "";
			On(login, login.Close);
			Assert.True(main.Join(10000));
			Assert.Empty(Application.OpenForms.OfType<AuthenticatedUI>());
		}

		[Fact]
		public void Start_WithAcceptedToken_ShowsAccountWindowWithAccount()
		{
			var main = Start(SignIn());
			var window = Connected();
			Assert.Empty(Application.OpenForms.OfType<MainWindow>());
			Assert.Equal("Clinica Demo SRL", Find(window, "LblName").Text);
			Assert.Equal("Str. Exemplului 10\nCluj-Napoca, Cluj\nRomania", Find(window, "LblDetails").Text);
			Close(window, main);
		}

		[Fact]
		public void Logout_ClearsToken_AndNextStartShowsLoginWindow()
		{
			var main = Start(SignIn());
			var window = Connected();
			On(window, ((Button)Find(window, "BtnExit")).PerformClick);
			Close(window, main);
			Settings.Default.Reload();
			Assert.Equal("", Settings.Default.Token);

			main = Start();
			var login = Shown<MainWindow>();
			On(login, login.Close);
			Assert.True(main.Join(10000));
		}
	}
}
