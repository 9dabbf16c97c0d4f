using System.Drawing;

using PridaRio.UI;

using WinForms = System.Windows.Forms;

namespace PridaRio;

partial class frmCleaner
{
	/// <summary>
	/// Required designer variable.
	/// </summary>
	private System.ComponentModel.IContainer components = null;

	private WinForms.Label lblHeader;
	private WinForms.Label lblDesc;
	private WinForms.Label lblVersionHdr;
	private WinForms.ComboBox cmbRhinoVersion;
	private WinForms.Button btnScan;
	private WinForms.Button btnElevate;
	private WinForms.Label lblAdmin;
	private WinForms.ToolTip tipMain;
	private WinForms.TabControl tabMain;
	private WinForms.TabPage tabCleaner;
	private WinForms.TabPage tabPlugins;
	private PluginManagerPanel pluginPanel;
	private WinForms.Label lblTargetsHdr;
	private WinForms.ListView lstTargets;
	private WinForms.ProgressBar pbMain;
	private WinForms.Label lblStatus;
	private WinForms.Button btnStart;
	private WinForms.Button btnRestore;
	private WinForms.Button btnClose;
	private WinForms.LinkLabel linkBackup;
	private WinForms.LinkLabel linkLog;

	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose(bool disposing)
	{
		if (disposing && (components != null))
		{
			components.Dispose();
		}

		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.lblHeader = new WinForms.Label();
		this.lblDesc = new WinForms.Label();
		this.lblVersionHdr = new WinForms.Label();
		this.cmbRhinoVersion = new WinForms.ComboBox();
		this.btnScan = new WinForms.Button();
		this.btnElevate = new WinForms.Button();
		this.lblAdmin = new WinForms.Label();
		this.tipMain = new WinForms.ToolTip();
		this.tabMain = new WinForms.TabControl();
		this.tabCleaner = new WinForms.TabPage();
		this.tabPlugins = new WinForms.TabPage();
		this.pluginPanel = new PluginManagerPanel();
		this.lstTargets = new WinForms.ListView();
		this.lblTargetsHdr = new WinForms.Label();
		this.pbMain = new WinForms.ProgressBar();
		this.lblStatus = new WinForms.Label();
		this.btnStart = new WinForms.Button();
		this.btnRestore = new WinForms.Button();
		this.btnClose = new WinForms.Button();
		this.linkBackup = new WinForms.LinkLabel();
		this.linkLog = new WinForms.LinkLabel();
		this.SuspendLayout();
		//
		// lblHeader
		//
		this.lblHeader.Text = Title;
		this.lblHeader.Location = new Point(0, 0);
		this.lblHeader.Size = new Size(680, 40);
		this.lblHeader.TextAlign = ContentAlignment.MiddleCenter;
		this.lblHeader.Font = new Font("Segoe UI", 13F, FontStyle.Bold, GraphicsUnit.Point);
		//
		// lblVersionHdr
		//
		this.lblVersionHdr.Text = "Versione Rhino:";
		this.lblVersionHdr.Location = new Point(16, 52);
		this.lblVersionHdr.Size = new Size(100, 24);
		this.lblVersionHdr.TextAlign = ContentAlignment.MiddleLeft;
		//
		// cmbRhinoVersion
		//
		this.cmbRhinoVersion.Location = new Point(120, 52);
		this.cmbRhinoVersion.Size = new Size(240, 24);
		this.cmbRhinoVersion.DropDownStyle = WinForms.ComboBoxStyle.DropDownList;
		this.cmbRhinoVersion.TabIndex = 0;
		this.cmbRhinoVersion.SelectedIndexChanged += new System.EventHandler(this.cmbRhinoVersion_SelectedIndexChanged);
		//
		// btnScan
		//
		this.btnScan.Text = "&Scansiona";
		this.btnScan.Location = new Point(372, 50);
		this.btnScan.Size = new Size(132, 28);
		this.btnScan.TabIndex = 1;
		this.btnScan.Click += new System.EventHandler(this.btnScan_Click);
		//
		// btnElevate
		//
		this.btnElevate.Name = "btnElevate";
		this.btnElevate.Text = "Riavvia come &admin";
		this.btnElevate.Location = new Point(516, 50);
		this.btnElevate.Size = new Size(156, 28);
		this.btnElevate.TabIndex = 2;
		this.btnElevate.TextImageRelation = WinForms.TextImageRelation.ImageBeforeText;
		this.btnElevate.Click += new System.EventHandler(this.btnElevate_Click);
		//
		// lblAdmin
		//
		this.lblAdmin.Name = "lblAdmin";
		this.lblAdmin.Location = new Point(516, 50);
		this.lblAdmin.Size = new Size(156, 28);
		this.lblAdmin.TextAlign = ContentAlignment.MiddleRight;
		this.lblAdmin.Visible = false;
		//
		// tabMain
		//
		this.tabMain.Location = new Point(8, 88);
		this.tabMain.Size = new Size(664, 428);
		this.tabMain.SelectedIndexChanged += new System.EventHandler(this.tabMain_SelectedIndexChanged);
		this.tabMain.TabPages.AddRange(new WinForms.TabPage[]
		{
			this.tabCleaner,
			this.tabPlugins
		});
		//
		// tabCleaner
		//
		this.tabCleaner.Text = "Pulizia Norviren";
		//
		// tabPlugins
		//
		this.tabPlugins.Text = "Gestione plugin";
		//
		// lblDesc
		//
		this.lblDesc.Text = "Rimuove tutti i plugin Norviren.net dalla versione Rhino selezionata,\ni file fisici residui e le chiavi di registro HKCU (HKLM per Rhino 9, come amministratore).";
		this.lblDesc.Location = new Point(8, 8);
		this.lblDesc.Size = new Size(640, 36);
		this.lblDesc.TextAlign = ContentAlignment.TopLeft;
		//
		// lblTargetsHdr
		//
		this.lblTargetsHdr.Text = "ELEMENTI DA RIMUOVERE";
		this.lblTargetsHdr.Location = new Point(8, 48);
		this.lblTargetsHdr.Size = new Size(640, 20);
		//
		// lstTargets
		//
		this.lstTargets.Name = "lstTargets";
		this.lstTargets.Location = new Point(8, 70);
		this.lstTargets.Size = new Size(640, 232);
		this.lstTargets.BorderStyle = WinForms.BorderStyle.None;
		this.lstTargets.CheckBoxes = true;
		this.lstTargets.ShowItemToolTips = true;
		this.lstTargets.View = WinForms.View.Details;
		this.lstTargets.HeaderStyle = WinForms.ColumnHeaderStyle.None;
		this.lstTargets.FullRowSelect = true;
		this.lstTargets.Columns.Add(new WinForms.ColumnHeader { Name = "colTarget", Width = 620 });
		this.lstTargets.ClientSizeChanged += new System.EventHandler(this.lstTargets_ClientSizeChanged);
		this.lstTargets.Font = new Font("Consolas", 8.25F, FontStyle.Regular, GraphicsUnit.Point);
		this.lstTargets.TabIndex = 0;
		this.lstTargets.ItemCheck += new WinForms.ItemCheckEventHandler(this.lstTargets_ItemCheck);
		//
		// pbMain
		//
		this.pbMain.Location = new Point(8, 314);
		this.pbMain.Size = new Size(640, 8);
		this.pbMain.Style = WinForms.ProgressBarStyle.Continuous;
		this.pbMain.Value = 0;
		//
		// lblStatus
		//
		this.lblStatus.Name = "lblStatus";
		this.lblStatus.Text = "Pronto.";
		this.lblStatus.Location = new Point(8, 328);
		this.lblStatus.Size = new Size(640, 36);
		this.lblStatus.TextAlign = ContentAlignment.TopLeft;
		//
		// btnStart / btnRestore
		//
		this.btnStart.Name = "btnStart";
		this.btnStart.Text = "&Rimuovi tutto";
		this.btnStart.Location = new Point(8, 368);
		this.btnStart.Size = new Size(200, 30);
		this.btnStart.TabIndex = 1;
		this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
		this.btnRestore.Text = "Ri&pristina…";
		this.btnRestore.Location = new Point(220, 368);
		this.btnRestore.Size = new Size(200, 30);
		this.btnRestore.TabIndex = 2;
		this.btnRestore.Click += new System.EventHandler(this.btnRestore_Click);
		//
		// linkBackup / linkLog
		//
		this.linkBackup.Text = "Apri cartella backup";
		this.linkBackup.Location = new Point(432, 370);
		this.linkBackup.Size = new Size(216, 16);
		this.linkBackup.TextAlign = ContentAlignment.MiddleLeft;
		this.linkBackup.Visible = false;
		this.linkBackup.TabIndex = 3;
		this.linkBackup.LinkClicked += new WinForms.LinkLabelLinkClickedEventHandler(this.linkBackup_LinkClicked);
		this.linkLog.Text = "Apri log";
		this.linkLog.Location = new Point(432, 386);
		this.linkLog.Size = new Size(216, 16);
		this.linkLog.TextAlign = ContentAlignment.MiddleLeft;
		this.linkLog.Visible = false;
		this.linkLog.TabIndex = 4;
		this.linkLog.LinkClicked += new WinForms.LinkLabelLinkClickedEventHandler(this.linkLog_LinkClicked);
		//
		// tabCleaner contents
		//
		this.tabCleaner.Controls.AddRange(new WinForms.Control[]
		{
			this.lblDesc,
			this.lblTargetsHdr,
			this.lstTargets,
			this.pbMain,
			this.lblStatus,
			this.btnStart,
			this.btnRestore,
			this.linkBackup,
			this.linkLog
		});
		//
		// pluginPanel (tabPlugins)
		//
		this.pluginPanel.Dock = WinForms.DockStyle.Fill;
		this.pluginPanel.RestoreRequested += new System.EventHandler(this.pluginPanel_RestoreRequested);
		this.tabPlugins.Controls.Add(this.pluginPanel);
		//
		// btnClose
		//
		this.btnClose.Text = "&Chiudi";
		this.btnClose.Location = new Point(472, 524);
		this.btnClose.Size = new Size(200, 30);
		this.btnClose.TabIndex = 4;
		this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
		this.tabMain.TabIndex = 3;
		//
		// frmCleaner
		//
		this.ClientSize = new Size(680, 564);
		this.AutoScaleMode = WinForms.AutoScaleMode.Dpi;
		this.FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
		this.MaximizeBox = false;
		this.MinimizeBox = false;
		this.StartPosition = WinForms.FormStartPosition.CenterScreen;
		this.Name = "frmCleaner";
		this.Text = Title;
		this.CancelButton = this.btnClose;
		this.Load += new System.EventHandler(this.frmCleaner_Load);
		this.Controls.AddRange(new WinForms.Control[]
		{
			this.lblHeader,
			this.lblVersionHdr,
			this.cmbRhinoVersion,
			this.btnScan,
			this.btnElevate,
			this.lblAdmin,
			this.tabMain,
			this.btnClose
		});
		this.ResumeLayout(false);
	}
}
