/*
 * Shows the login prompt: the button starts the local HTTP server and opens the browser on the
 * login page with that server as the callback. The window registers as an observer so it closes
 * once a token arrives.
 */
using MelsaTro.Properties;

namespace MelsaTro
{
	public class MainWindow : Form, IObserver
	{
		private readonly HTTPServer _httpServer;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button BtnLogin;
		private System.Windows.Forms.PictureBox pbLogo;
		private System.Windows.Forms.Label LblVersion;
		private System.Windows.Forms.Label LblNotice;
		private System.Windows.Forms.PictureBox pbSpark;

		public MainWindow()
		{
			InitializeComponent();
			_httpServer = new();

			ObserverData.GetInstance().Attach(this);
		}

		public void ObUpdate()
		{
			// Notify runs on the listener's callback thread, so the stop and dispose are
			// marshalled to the UI thread.
			this.BtnLogin.BeginInvoke(() =>
			{
				_httpServer.Stop();
				this.Dispose();
			});
		}

		private void BtnLogin_Click(object sender, EventArgs e)
		{
			_httpServer.Start();
			// The callback carries the port picked on Start.
			OpenUrl(SytalioSetup.GetLoginPage($"http://127.0.0.1:{_httpServer.Port}"));
			BtnLogin.Enabled = true;
		}

		private static void OpenUrl(string url)
		{
			try
			{
				// Starting a URL directly can throw; the fallback opens it per OS and rethrows on
				// any other OS.
				System.Diagnostics.Process.Start(url);
			}
			catch
			{
				// hack because of this: https://github.com/dotnet/corefx/issues/10361
				if (OperatingSystem.IsWindows())
				{
					url = url.Replace("&", "^&");
					System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
				}
				else if (OperatingSystem.IsLinux())
				{
					System.Diagnostics.Process.Start("xdg-open", url);
				}
				else if (OperatingSystem.IsMacOS())
				{
					System.Diagnostics.Process.Start("open", url);
				}
				else
				{
					throw;
				}
			}
		}

		private void pbSpark_Click(object sender, EventArgs e) => OpenUrl("https://studio.example");
		private void pbLogo_Click(object sender, EventArgs e) => OpenUrl("https://clinicportal.example");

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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainWindow));
			this.BtnLogin = new System.Windows.Forms.Button();
			this.pbLogo = new System.Windows.Forms.PictureBox();
			this.LblVersion = new System.Windows.Forms.Label();
			this.LblNotice = new System.Windows.Forms.Label();
			this.pbSpark = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.pbSpark)).BeginInit();
			this.SuspendLayout();
			// 
			// BtnLogin
			// 
			this.BtnLogin.Location = new System.Drawing.Point(283, 26);
			this.BtnLogin.Name = "BtnLogin";
			this.BtnLogin.Size = new System.Drawing.Size(112, 37);
			this.BtnLogin.TabIndex = 0;
			this.BtnLogin.Text = "Autentificare";
			this.BtnLogin.UseVisualStyleBackColor = true;
			this.BtnLogin.Click += new System.EventHandler(this.BtnLogin_Click);
			// 
			// pbLogo
			// 
			this.pbLogo.Image = Resources.logo;
			this.pbLogo.Location = new System.Drawing.Point(12, 12);
			this.pbLogo.Name = "pbLogo";
			this.pbLogo.Size = new System.Drawing.Size(225, 64);
			this.pbLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbLogo.TabIndex = 2;
			this.pbLogo.TabStop = false;
			this.pbLogo.Click += new System.EventHandler(this.pbLogo_Click);
			// 
			// LblVersion
			// 
			this.LblVersion.AutoSize = true;
			this.LblVersion.Location = new System.Drawing.Point(358, 157);
			this.LblVersion.Name = "LblVersion";
			this.LblVersion.Size = new System.Drawing.Size(37, 15);
			this.LblVersion.TabIndex = 3;
			this.LblVersion.Text = "v1.0.0";
			// 
			// LblNotice
			// 
			this.LblNotice.AutoSize = true;
			this.LblNotice.Location = new System.Drawing.Point(12, 89);
			this.LblNotice.Name = "LblNotice";
			this.LblNotice.Size = new System.Drawing.Size(299, 30);
			this.LblNotice.TabIndex = 4;
			this.LblNotice.Text = "Pentru a putea folosi extensia de listare a documentelor\r\neste nevoie sa te autent" +
	"ifici.";
			// 
			// pbSpark
			// 
			this.pbSpark.Image = Resources.spark;
			this.pbSpark.Location = new System.Drawing.Point(12, 134);
			this.pbSpark.Name = "pbSpark";
			this.pbSpark.Size = new System.Drawing.Size(37, 38);
			this.pbSpark.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
			this.pbSpark.TabIndex = 5;
			this.pbSpark.TabStop = false;
			this.pbSpark.Click += new System.EventHandler(this.pbSpark_Click);
			// 
			// MainWindow
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSize = true;
			this.ClientSize = new System.Drawing.Size(404, 183);
			this.Controls.Add(this.pbSpark);
			this.Controls.Add(this.LblNotice);
			this.Controls.Add(this.LblVersion);
			this.Controls.Add(this.pbLogo);
			this.Controls.Add(this.BtnLogin);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(420, 222);
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(420, 222);
			this.Name = "MainWindow";
			this.Text = "Sytalio :: Extensie Listare";
			((System.ComponentModel.ISupportInitialize)(this.pbLogo)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.pbSpark)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
	}
}
