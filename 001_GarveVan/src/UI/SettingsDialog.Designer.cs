namespace GarveVan.UI
{
    partial class SettingsDialog
    {
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.grpChannelPref = new System.Windows.Forms.GroupBox();
            this.rbStabilePref = new System.Windows.Forms.RadioButton();
            this.rbBetaPref = new System.Windows.Forms.RadioButton();
            this.lblHaspTitle = new System.Windows.Forms.Label();
            this.lstKeys = new System.Windows.Forms.ListBox();
            this.lblHaspFeatures = new System.Windows.Forms.Label();
            this.lblLicTitle = new System.Windows.Forms.Label();
            this.lvLicenses = new System.Windows.Forms.ListView();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.btnApplyV2C = new System.Windows.Forms.Button();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // ── Form ─────────────────────────────────────────────────────────
            this.ClientSize = new System.Drawing.Size(600, 532);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = GarveVan.Resources.Strings.SettingsDlg_Title;
            this.BackColor = DesignColors.Surface;

            // ── Gestione canali ───────────────────────────────────────────────
            this.grpChannelPref.Location = new System.Drawing.Point(16, 12);
            this.grpChannelPref.Size = new System.Drawing.Size(228, 54);
            this.grpChannelPref.Text = GarveVan.Resources.Strings.SettingsDlg_Grp_Channel;
            DesignStyle.StyleGroupBox(this.grpChannelPref);

            this.rbStabilePref.Text = GarveVan.Resources.Strings.SettingsDlg_Rb_Stable;
            this.rbStabilePref.Location = new System.Drawing.Point(10, 22);
            this.rbStabilePref.Size = new System.Drawing.Size(80, 20);
            this.rbStabilePref.Checked = true;
            DesignStyle.StyleRadioButton(this.rbStabilePref);

            this.rbBetaPref.Text = GarveVan.Resources.Strings.SettingsDlg_Rb_Beta;
            this.rbBetaPref.Location = new System.Drawing.Point(100, 22);
            this.rbBetaPref.Size = new System.Drawing.Size(70, 20);
            DesignStyle.StyleRadioButton(this.rbBetaPref);

            this.grpChannelPref.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.rbStabilePref, this.rbBetaPref
            });

            // ── Section: Chiavi installate ────────────────────────────────────
            this.lblHaspTitle.Location = new System.Drawing.Point(16, 80);
            this.lblHaspTitle.Size = new System.Drawing.Size(568, 18);
            this.lblHaspTitle.Text = GarveVan.Resources.Strings.SettingsDlg_Grp_Keys;
            DesignStyle.StyleSectionHeader(this.lblHaspTitle);

            this.lstKeys.Location = new System.Drawing.Point(16, 102);
            this.lstKeys.Size = new System.Drawing.Size(568, 56);
            this.lstKeys.IntegralHeight = false;
            this.lstKeys.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstKeys.BackColor = DesignColors.SurfaceContainerLow;
            this.lstKeys.ForeColor = DesignColors.OnSurface;
            this.lstKeys.Font = new System.Drawing.Font("Consolas", 9F);
            this.lstKeys.SelectionMode = System.Windows.Forms.SelectionMode.One;
            this.lstKeys.SelectedIndexChanged += new System.EventHandler(this.lstKeys_SelectedIndexChanged);

            // Riga caratteristiche della chiave selezionata (ven · firmware · IP · host · lock).
            this.lblHaspFeatures.Location = new System.Drawing.Point(16, 162);
            this.lblHaspFeatures.Size = new System.Drawing.Size(568, 14);
            this.lblHaspFeatures.Text = string.Empty;
            DesignStyle.StyleBodyLabel(this.lblHaspFeatures);
            this.lblHaspFeatures.BackColor = DesignColors.Surface;
            this.lblHaspFeatures.Font = new System.Drawing.Font("Segoe UI", 8F);

            // ── Section: Licenze della chiave ─────────────────────────────────
            this.lblLicTitle.Location = new System.Drawing.Point(16, 186);
            this.lblLicTitle.Size = new System.Drawing.Size(468, 18);
            this.lblLicTitle.Text = GarveVan.Resources.Strings.SettingsDlg_Lic_Title;
            DesignStyle.StyleSectionHeader(this.lblLicTitle);

            this.btnRefresh.Location = new System.Drawing.Point(498, 182);
            this.btnRefresh.Size = new System.Drawing.Size(86, 24);
            this.btnRefresh.Text = GarveVan.Resources.Strings.SettingsDlg_Btn_Refresh;
            DesignStyle.StyleDarkButton(this.btnRefresh);
            this.btnRefresh.Click += new System.EventHandler(this.btnRefresh_Click);

            this.lvLicenses.Location = new System.Drawing.Point(16, 208);
            this.lvLicenses.Size = new System.Drawing.Size(568, 268);
            this.lvLicenses.View = System.Windows.Forms.View.Details;
            this.lvLicenses.FullRowSelect = true;
            this.lvLicenses.GridLines = false;
            this.lvLicenses.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lvLicenses.MultiSelect = false;
            this.lvLicenses.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lvLicenses.BackColor = DesignColors.SurfaceContainerLow;
            this.lvLicenses.ForeColor = DesignColors.OnSurface;
            this.lvLicenses.Font = new System.Drawing.Font("Consolas", 9F);
            this.lvLicenses.Columns.Add(GarveVan.Resources.Strings.SettingsDlg_Lic_ColFeature, 160);
            this.lvLicenses.Columns.Add(GarveVan.Resources.Strings.SettingsDlg_Lic_ColState, 110);
            this.lvLicenses.Columns.Add(GarveVan.Resources.Strings.SettingsDlg_Lic_ColExpiry, 250);

            // ── Footer ───────────────────────────────────────────────────────
            this.btnApplyV2C.Location = new System.Drawing.Point(16, 492);
            this.btnApplyV2C.Size = new System.Drawing.Size(220, 28);
            this.btnApplyV2C.Text = GarveVan.Resources.Strings.SettingsDlg_Btn_ManualUpdate;
            DesignStyle.StyleDarkButton(this.btnApplyV2C);
            this.btnApplyV2C.Click += new System.EventHandler(this.btnApplyV2C_Click);

            this.btnOk.Location = new System.Drawing.Point(402, 492);
            this.btnOk.Size = new System.Drawing.Size(86, 28);
            this.btnOk.Text = GarveVan.Resources.Strings.SettingsDlg_Btn_OK;
            DesignStyle.StyleActiveButton(this.btnOk);
            this.btnOk.Click += new System.EventHandler(this.btnOk_Click);

            this.btnCancel.Location = new System.Drawing.Point(498, 492);
            this.btnCancel.Size = new System.Drawing.Size(86, 28);
            this.btnCancel.Text = GarveVan.Resources.Strings.SettingsDlg_Btn_Cancel;
            DesignStyle.StyleDarkButton(this.btnCancel);
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);

            // ── Add controls ──────────────────────────────────────────────────
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.grpChannelPref,
                this.lblHaspTitle,
                this.lstKeys,
                this.lblHaspFeatures,
                this.lblLicTitle,
                this.btnRefresh,
                this.lvLicenses,
                this.btnApplyV2C,
                this.btnOk,
                this.btnCancel,
            });

            this.ResumeLayout(false);
        }
    }
}
