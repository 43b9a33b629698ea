namespace AllaTor.Forms
{
	partial class MainForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.Windows.Forms.ToolStripMenuItem _menuOpen;
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			_mnuExit = new System.Windows.Forms.ToolStripMenuItem();
			_tray = new System.Windows.Forms.NotifyIcon(components);
			_trayMenu = new System.Windows.Forms.ContextMenuStrip(components);
			toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
			mnuVersionInfo = new System.Windows.Forms.ToolStripMenuItem();
			mnuLisenceShow = new System.Windows.Forms.ToolStripMenuItem();
			_webView = new Microsoft.Web.WebView2.WinForms.WebView2();
			_errorLabel = new System.Windows.Forms.Label();
			_menuOpen = new System.Windows.Forms.ToolStripMenuItem();
			System.Windows.Forms.ToolStripSeparator toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
			_trayMenu.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)_webView).BeginInit();
			SuspendLayout();
			// 
			// _menuOpen
			// 
			_menuOpen.Name = "_menuOpen";
			resources.ApplyResources(_menuOpen, "_menuOpen");
			_menuOpen.Click += _menuOpen_Click;
			// 
			// toolStripMenuItem1
			// 
			toolStripMenuItem1.Name = "toolStripMenuItem1";
			resources.ApplyResources(toolStripMenuItem1, "toolStripMenuItem1");
			// 
			// _mnuExit
			// 
			_mnuExit.Name = "_mnuExit";
			resources.ApplyResources(_mnuExit, "_mnuExit");
			_mnuExit.Click += _mnuExit_Click;
			// 
			// _tray
			// 
			_tray.ContextMenuStrip = _trayMenu;
			resources.ApplyResources(_tray, "_tray");
			_tray.DoubleClick += _tray_DoubleClick;
			// 
			// _trayMenu
			// 
			_trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { _menuOpen, toolStripSeparator1, mnuVersionInfo, mnuLisenceShow, toolStripMenuItem1, _mnuExit });
			_trayMenu.Name = "contextMenuStrip1";
			resources.ApplyResources(_trayMenu, "_trayMenu");
			// 
			// toolStripSeparator1
			// 
			toolStripSeparator1.Name = "toolStripSeparator1";
			resources.ApplyResources(toolStripSeparator1, "toolStripSeparator1");
			// 
			// mnuVersionInfo
			// 
			mnuVersionInfo.Name = "mnuVersionInfo";
			resources.ApplyResources(mnuVersionInfo, "mnuVersionInfo");
			mnuVersionInfo.Click += mnuVersionInfo_Click;
			// 
			// mnuLisenceShow
			// 
			mnuLisenceShow.Name = "mnuLisenceShow";
			resources.ApplyResources(mnuLisenceShow, "mnuLisenceShow");
			mnuLisenceShow.Click += mnuLisenceShow_Click;
			// 
			// _webView
			// 
			_webView.AllowExternalDrop = true;
			_webView.CreationProperties = null;
			_webView.DefaultBackgroundColor = System.Drawing.Color.White;
			resources.ApplyResources(_webView, "_webView");
			_webView.Name = "_webView";
			_webView.ZoomFactor = 1D;
			// 
			// _errorLabel
			// 
			resources.ApplyResources(_errorLabel, "_errorLabel");
			_errorLabel.Name = "_errorLabel";
			_errorLabel.UseWaitCursor = true;
			// 
			// MainForm
			// 
			resources.ApplyResources(this, "$this");
			AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			Controls.Add(_errorLabel);
			Controls.Add(_webView);
			MaximizeBox = false;
			Name = "MainForm";
			TransparencyKey = System.Drawing.Color.White;
			LocationChanged += MainForm_LocationChanged;
			SizeChanged += MainForm_SizeChanged;
			_trayMenu.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)_webView).EndInit();
			ResumeLayout(false);
		}

		#endregion

		private System.Windows.Forms.NotifyIcon _tray;
		private System.Windows.Forms.ContextMenuStrip _trayMenu;
		private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem mnuVersionInfo;
		private System.Windows.Forms.Label _errorLabel;
		private System.Windows.Forms.ToolStripMenuItem _mnuExit;
		private System.Windows.Forms.ToolStripMenuItem mnuLisenceShow;
	}
}
