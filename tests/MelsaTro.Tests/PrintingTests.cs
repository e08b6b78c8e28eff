using MelsaTro.Properties;

namespace MelsaTro.Tests
{
	public class PrintingTests : Desktop
	{
		/// <summary>
		/// The script writes its arguments to this path and the PDF it received to this path plus
		/// ".pdf".
		/// </summary>
		static readonly string Printed = Path.Combine(Path.GetTempPath(), "melsatro-tests", "printed");

		/// <summary>
		/// The body is the PDF prefix followed by the mode, so "single" sends "%PDF-1.4 single",
		/// and a leftover file from an earlier mode would not match.
		/// </summary>
		static string[] PrintThrough(string mode, string pdf = "%PDF-1.4 ")
		{
			// Removes the previous result so that Until waits for this command's call, not an old
			// one.
			File.Delete(Printed);
			// The portal answers with the number of open sockets it reached, so "1" means the one
			// account window got the command.
			Assert.Equal("1", Post("/print?mode=" + mode, pdf + mode));
			// The sixth argument, call[5], is the PDF file that the program wrote, and it must lie
			// under the temp folder; the first five are the print options returned to the caller.
			var call = Until(() => File.Exists(Printed) ? File.ReadAllText(Printed).Trim().Split(' ') : null);
			Assert.StartsWith(Path.GetTempPath(), call[5]);
			Assert.Equal(pdf + mode, File.ReadAllText(Printed + ".pdf"));
			return call.Take(5).ToArray();
		}

		/// <summary>
		/// Placing the script beside Application.ExecutablePath is how the program finds its
		/// printer tool; both printers are saved before Start, so the window opens with them
		/// preselected.
		/// </summary>
		void StartSignedIn()
		{
			// SumatraPDF, beside the program's executable: it notes what it is asked to print.
			Script(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "sumatrapdf.exe"), $"cp \"$6\" {Printed}.pdf; echo \"$@\" > {Printed}");
			Settings.Default.A4Printer = "A4";
			Settings.Default.LabelPrinter = "Etichete";
			Start(SignIn());
		}

		[Fact]
		public void PrinterChoice_ListsInstalledPrinters_PreselectsAndSavesChoice()
		{
			StartSignedIn();
			var window = Connected();
			var a4 = (ComboBox)Find(window, "cbA4");
			var labels = (ComboBox)Find(window, "cbLabels");
			Assert.Equal(new[] { "A4", "Etichete" }, On(window, () => a4.Items.Cast<string>().ToArray()));
			Assert.Equal(new[] { "A4", "Etichete" }, On(window, () => labels.Items.Cast<string>().ToArray()));
			Assert.Equal("A4", On(window, () => a4.SelectedItem));
			Assert.Equal("Etichete", On(window, () => labels.SelectedItem));

			// SelectedIndex -1 leaves the label box empty, which Save stores as an empty string.
			On(window, () =>
			{
				a4.SelectedItem = "Etichete";
				labels.SelectedIndex = -1;
				((Button)Find(window, "btnSave")).PerformClick();
			});
			// Reload reads the saved file back, so the asserts check what Save wrote and not
			// values held in memory.
			Settings.Default.Reload();
			Assert.Equal("Etichete", Settings.Default.A4Printer);
			Assert.Equal("", Settings.Default.LabelPrinter);
		}

		[Fact]
		public void PrintCommand_PrintsSingleOnLabelPrinter_AndOtherModesOnA4()
		{
			StartSignedIn();
			var window = Connected();
			// "single" goes to the label printer on 62 mm paper; any other mode goes to the A4
			// printer.
			Assert.Equal(new[] { "-print-to", "Etichete", "-print-settings", "paper=62mm", "-silent" }, PrintThrough("single"));
			Assert.Equal(new[] { "-print-to", "A4", "-print-settings", "paper=A4", "-silent" }, PrintThrough("multiple"));
			// A PDF of 2 MB: its command comes in more frames than one, and more bytes than the buffer holds.
			Assert.Equal("paper=A4", PrintThrough("multiple", "%PDF-1.4 " + new string('0', 2 << 20))[3]);
		}

		[Fact]
		public void PrintCommand_InvalidMessageShowsError_LoopGoesOn_AndEndTurnsStatusRed()
		{
			StartSignedIn();
			var window = Connected();
			// A body that is not a print command must bring up an error box rather than end the
			// receive loop.
			Post("/send", "not a print command");
			// The message box is found by its type name, since its class is not reachable from
			// here.
			var error = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.GetType().Name == "MessageBoxForm"));
			On(error, error.Close);
			// A print after the error shows that the loop still reads commands.
			Assert.Equal("paper=62mm", PrintThrough("single")[3]);

			// "1" means one socket was closed from the server side; the status then turns red.
			Assert.Equal("1", Post("/close", ""));
			Until(() => Status(window) == Color.Red);
		}

		[Fact]
		public void Reconnect_AbortsConnection_AndConnectsAgain_LostConnectionTurnsStatusRed()
		{
			StartSignedIn();
			var window = Connected();
			// Held so that the change of _client can be checked by reference.
			var first = Field(window, "_client");
			On(window, ((Button)Find(window, "btnReconnect")).PerformClick);
			Until(() => Field(window, "_client") != first);
			Connected();
			// The old client is aborted, not closed, once Reconnect has made a new one; the new
			// one must then receive prints.
			Assert.Equal(System.Net.WebSockets.WebSocketState.Aborted, ((System.Net.WebSockets.ClientWebSocket)first).State);
			Assert.Equal("paper=A4", PrintThrough("multiple")[3]);

			((System.Net.WebSockets.ClientWebSocket)Field(window, "_client")).Abort();
			Until(() => Status(window) == Color.Red);
		}

		[Fact]
		public void Tray_MinimizeHidesWindowInTray_DoubleClickBringsItBack()
		{
			StartSignedIn();
			var window = Connected();
			var tray = (NotifyIcon)Field(window, "niSytalio");
			On(window, () => window.WindowState = FormWindowState.Minimized);
			Until(() => !On(window, () => window.Visible));
			Assert.True(tray.Visible);
			Thread.Sleep(500); // the window manager's last word on the minimizing

			// The tray handler is private, so it is called through reflection with a left button
			// and a click count of 2.
			var doubleClick = typeof(AuthenticatedUI).GetMethod("niSytalio_MouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
			On(window, () => doubleClick.Invoke(window, new object[] { tray, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0) }));
			// Under Mono, Visible and the Resize of the restore lag behind the window manager: the window is back when it is Normal.
			Until(() => On(window, () => window.WindowState) == FormWindowState.Normal);
		}
	}
}
