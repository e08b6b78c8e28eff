/*
 * Runs the signed-in window: the constructor fills the account labels, lists installed printers in
 * both combo boxes with the saved choices selected, and starts Runner without awaiting it. Runner
 * opens a WebSocket and reassembles each message. It writes the base64 PDF the message carries to
 * a temporary file, prints it through an external executable for label-print messages, then
 * deletes the file. The status label is yellow while connecting, green once connected, and red
 * when the loop ends.
 */
using System.Drawing.Printing;
using System.Net.WebSockets;
using System.Text;
using System.Web;

using MelsaTro.Properties;

using Newtonsoft.Json;

namespace MelsaTro
{
	public class AuthenticatedUI : Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.PictureBox pbSpark;
		private System.Windows.Forms.Label LblVersion;
		private System.Windows.Forms.PictureBox pbLogo;
		private System.Windows.Forms.Label LblName;
		private System.Windows.Forms.Label LblDetails;
		private System.Windows.Forms.ComboBox cbA4;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ComboBox cbLabels;
		private System.Windows.Forms.Button btnSave;
		private System.Windows.Forms.NotifyIcon niSytalio;
		private System.Windows.Forms.Button BtnExit;
		private Button btnReconnect;
		private Label lblStatus;
		protected Dictionary<string, string> _data;
		protected ClientWebSocket _client;

		public AuthenticatedUI()
		{
#pragma warning disable CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed. Consider applying the 'await' operator to the result of the call.
			InitializeComponent();
			// An empty dictionary, returned on an empty token or a failed request, makes the
			// lookups below throw.
			_data = SytalioSetup.GetAccountInformation();

			LblName.Text = _data["name"];
			LblDetails.Text = $"{_data["address"]}\n{_data["city"]}, {_data["county"]}\n{_data["country"]}";

			foreach (string printerName in PrinterSettings.InstalledPrinters) {
				cbA4.Items.Add(printerName);
				cbLabels.Items.Add(printerName);
			}
			cbA4.SelectedItem = Settings.Default.A4Printer;
			cbLabels.SelectedItem = Settings.Default.LabelPrinter;

			Runner();
#pragma warning restore CS4014 // Because this call is not awaited, execution of the current method continues before the call is completed. Consider applying the 'await' operator to the result of the call.
		}

		protected async Task Runner()
		{
			lblStatus.BackColor = Color.Yellow;
			_client = await SytalioSetup.ConnectWebSocket();
			// The 2 MiB buffer is reused for each fragment, and fragments accumulate in the stream
			// until EndOfMessage, so a message may be larger than the buffer.
			byte[] buf = new byte[2097152];
			lblStatus.BackColor = Color.Green;
			while (_client != null && _client.State == WebSocketState.Open) {
				using var message = new MemoryStream();
				WebSocketReceiveResult res;
				try {
					do {
						res = await _client.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
						message.Write(buf, 0, res.Count);
					} while (!res.EndOfMessage);
				} catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) {
					// A receive error ends the loop, including the one caused when the reconnect
					// button aborts the socket.
					break;
				}
				if (res.MessageType == WebSocketMessageType.Close) {
					await _client.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
				} else {
					try {
						WSMessage msg = JsonConvert.DeserializeObject<WSMessage>(Encoding.ASCII.GetString(message.ToArray()));
						var bytes = Convert.FromBase64String(msg.args["file"]);
						string outputTemp = Path.GetTempPath();
						// CreateNew throws instead of overwriting if a file with this file-time
						// name already exists.
						string outputFilePath = Path.Join(outputTemp, DateTime.Now.ToFileTime() + ".pdf");
						using BinaryWriter bWrite = new BinaryWriter(new FileStream(outputFilePath, FileMode.CreateNew));
						bWrite.Write(bytes, 0, bytes.Length);
						bWrite.Close();

						if (msg.message == "print:label") {
							// Awaited so the file is deleted only after the print process exits;
							// mode single picks the label printer, and any other mode picks the A4
							// one.
							await Task.Run(() => PrintPDFFile(outputFilePath, msg.args["mode"] == "single"));
						}
						File.Delete(outputFilePath);
					} catch (Exception ex) {
						// A failure is shown and the loop continues with the next message.
						MessageBox.Show(ex.Message);
					}
				}
			}
			lblStatus.BackColor = Color.Red;
		}

		~AuthenticatedUI(){
			_client?.CloseAsync(WebSocketCloseStatus.NormalClosure, "random closing", CancellationToken.None);
		}

		protected void PrintPDFFile(string file, bool isLabel)
		{
			using System.Diagnostics.Process pProcess = new();
			string printerName = isLabel ? Settings.Default.LabelPrinter : Settings.Default.A4Printer;
			string printingSettings = isLabel ? "62mm" : "A4";

			pProcess.StartInfo.FileName = Path.Join(Path.GetDirectoryName(Application.ExecutablePath), "sumatrapdf.exe");
			// Prints the file silently to the chosen printer, with 62mm paper for labels or A4
			// otherwise.
			pProcess.StartInfo.Arguments = $"-print-to \"{printerName}\" -print-settings \"paper={printingSettings}\" -silent \"{file}\"";
			pProcess.StartInfo.UseShellExecute = false;
			pProcess.StartInfo.RedirectStandardOutput = true;
			pProcess.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
			pProcess.StartInfo.CreateNoWindow = true;

			pProcess.Start();
			// Draining standard output before WaitForExit keeps a full output pipe from stalling
			// the child process.
			pProcess.StandardOutput.ReadToEnd();
			pProcess.WaitForExit();
		}

		private void btnSave_Click(object sender, EventArgs e)
		{
			// No selection is stored as an empty string.
			Settings.Default.A4Printer = cbA4.SelectedItem?.ToString() ?? "";
			Settings.Default.LabelPrinter = cbLabels.SelectedItem?.ToString() ?? "";
			Settings.Default.Save();
		}
		private void niSytalio_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			Show();
			WindowState = FormWindowState.Normal;
		}

		private void AuthenticatedUI_Resize(object sender, EventArgs e)
		{
			// Minimizing hides the window behind the tray icon, and double-clicking the icon
			// restores it.
			if (FormWindowState.Minimized == WindowState) {
				niSytalio.Visible = true;
				Hide();
			} else if (WindowState == FormWindowState.Normal) {
				niSytalio.Visible = false;
			}
		}

		private void BtnExit_Click(object sender, EventArgs e)
		{
			// An empty token makes the next start show the login window instead.
			Settings.Default.Token = "";
			Settings.Default.Save();
			Dispose();
		}

		private void btnReconnect_Click(object sender, EventArgs e){
			if (_client != null && _client.State == WebSocketState.Open){
				// Aborting makes the old Runner's pending receive throw so its loop ends, and a
				// new Runner then connects afresh.
				_client.Abort();
			}
			_ = Runner();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AuthenticatedUI));
			pbSpark = new PictureBox();
			LblVersion = new Label();
			pbLogo = new PictureBox();
			LblName = new Label();
			LblDetails = new Label();
			cbA4 = new ComboBox();
			label1 = new Label();
			label2 = new Label();
			cbLabels = new ComboBox();
			btnSave = new Button();
			niSytalio = new NotifyIcon(components);
			BtnExit = new Button();
			btnReconnect = new Button();
			lblStatus = new Label();
			((System.ComponentModel.ISupportInitialize)pbSpark).BeginInit();
			((System.ComponentModel.ISupportInitialize)pbLogo).BeginInit();
			SuspendLayout();
			// 
			// pbSpark
			// 
			pbSpark.Image = Resources.spark;
			pbSpark.Location = new Point(12, 176);
			pbSpark.Name = "pbSpark";
			pbSpark.Size = new Size(37, 38);
			pbSpark.SizeMode = PictureBoxSizeMode.StretchImage;
			pbSpark.TabIndex = 8;
			pbSpark.TabStop = false;
			// 
			// LblVersion
			// 
			LblVersion.AutoSize = true;
			LblVersion.Location = new Point(12, 158);
			LblVersion.Name = "LblVersion";
			LblVersion.Size = new Size(37, 15);
			LblVersion.TabIndex = 7;
			LblVersion.Text = "v1.0.0";
			// 
			// pbLogo
			// 
			pbLogo.Image = Resources.logo;
			pbLogo.Location = new Point(12, 12);
			pbLogo.Name = "pbLogo";
			pbLogo.Size = new Size(225, 64);
			pbLogo.SizeMode = PictureBoxSizeMode.StretchImage;
			pbLogo.TabIndex = 6;
			pbLogo.TabStop = false;
			// 
			// LblName
			// 
			LblName.Font = new Font("Segoe UI", 10F, FontStyle.Bold, GraphicsUnit.Point);
			LblName.Location = new Point(288, 12);
			LblName.Name = "LblName";
			LblName.RightToLeft = RightToLeft.Yes;
			LblName.Size = new Size(197, 20);
			LblName.TabIndex = 9;
			LblName.Text = "Nume";
			// 
			// LblDetails
			// 
			LblDetails.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
			LblDetails.Location = new Point(288, 32);
			LblDetails.Name = "LblDetails";
			LblDetails.RightToLeft = RightToLeft.Yes;
			LblDetails.Size = new Size(197, 44);
			LblDetails.TabIndex = 10;
			LblDetails.Text = "Nume";
			// 
			// cbA4
			// 
			cbA4.FormattingEnabled = true;
			cbA4.Location = new Point(169, 100);
			cbA4.Name = "cbA4";
			cbA4.Size = new Size(316, 23);
			cbA4.Sorted = true;
			cbA4.TabIndex = 11;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new Point(12, 103);
			label1.Name = "label1";
			label1.Size = new Size(151, 15);
			label1.TabIndex = 12;
			label1.Text = "Imprimanta Documente A4";
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new Point(12, 132);
			label2.Name = "label2";
			label2.Size = new Size(114, 15);
			label2.TabIndex = 14;
			label2.Text = "Imprimanta Etichete";
			// 
			// cbLabels
			// 
			cbLabels.FormattingEnabled = true;
			cbLabels.Location = new Point(169, 129);
			cbLabels.Name = "cbLabels";
			cbLabels.Size = new Size(316, 23);
			cbLabels.Sorted = true;
			cbLabels.TabIndex = 13;
			// 
			// btnSave
			// 
			btnSave.Location = new Point(283, 176);
			btnSave.Name = "btnSave";
			btnSave.Size = new Size(202, 38);
			btnSave.TabIndex = 15;
			btnSave.Text = "Salveaza";
			btnSave.UseVisualStyleBackColor = true;
			btnSave.Click += new EventHandler(btnSave_Click);
			// 
			// niSytalio
			// 
			niSytalio.Icon = (Icon)resources.GetObject("niSytalio.Icon");
			niSytalio.Text = "Sytalio :: Extensie Listare";
			niSytalio.Visible = true;
			niSytalio.MouseDoubleClick += new MouseEventHandler(niSytalio_MouseDoubleClick);
			// 
			// BtnExit
			// 
			BtnExit.Location = new Point(55, 176);
			BtnExit.Name = "BtnExit";
			BtnExit.Size = new Size(108, 38);
			BtnExit.TabIndex = 16;
			BtnExit.Text = "Logout";
			BtnExit.UseVisualStyleBackColor = true;
			BtnExit.Click += new EventHandler(BtnExit_Click);
			// 
			// btnReconnect
			// 
			btnReconnect.Location = new Point(169, 176);
			btnReconnect.Name = "btnReconnect";
			btnReconnect.Size = new Size(108, 38);
			btnReconnect.TabIndex = 17;
			btnReconnect.Text = "Reconectare";
			btnReconnect.UseVisualStyleBackColor = true;
			btnReconnect.Click += new EventHandler(btnReconnect_Click);
			// 
			// lblStatus
			// 
			lblStatus.BackColor = Color.FromArgb(192, 0, 0);
			lblStatus.Location = new Point(486, 214);
			lblStatus.Name = "lblStatus";
			lblStatus.Size = new Size(10, 10);
			lblStatus.TabIndex = 18;
			// 
			// AuthenticatedUI
			// 
			AutoScaleDimensions = new SizeF(7F, 15F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(499, 226);
			Controls.Add(lblStatus);
			Controls.Add(btnReconnect);
			Controls.Add(BtnExit);
			Controls.Add(btnSave);
			Controls.Add(label2);
			Controls.Add(cbLabels);
			Controls.Add(label1);
			Controls.Add(cbA4);
			Controls.Add(LblDetails);
			Controls.Add(LblName);
			Controls.Add(pbSpark);
			Controls.Add(LblVersion);
			Controls.Add(pbLogo);
			Icon = (Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MaximumSize = new Size(515, 265);
			MinimumSize = new Size(515, 265);
			Name = "AuthenticatedUI";
			Text = "Sytalio :: Extensie Listare";
			Resize += new EventHandler(AuthenticatedUI_Resize);
			((System.ComponentModel.ISupportInitialize)pbSpark).EndInit();
			((System.ComponentModel.ISupportInitialize)pbLogo).EndInit();
			ResumeLayout(false);
			PerformLayout();

		}
	}
}
