/*
 * Shows pending package updates in a grid and lets the user pick a release channel. It installs
 * nothing itself and reports the choice through its public properties. The caller builds it from
 * UpdateInfo entries, shows it, and then reads DialogResult with InstallAll, SelectedPackageId and
 * DialogChannel, or with BrowseRequested and BrowsedYakPath. Expired entries are greyed and tagged
 * "expired". When none are installable, both install buttons are disabled. Reinstall mode relabels
 * the buttons, hides the channel group and shows a file picker button.
 */
using GarveVan.Resources;
using GarveVan.Updates;

namespace GarveVan.UI;

internal class UpdateDialog : Form
{
    /// <summary>
    /// Starts as the caller's channel. It is overwritten only if the channel group is visible at
    /// click time, so a hidden group hands back the incoming value unchanged.
    /// </summary>
    public string? DialogChannel { get; private set; }
    public bool InstallAll { get; private set; }
    public string? SelectedPackageId { get; private set; }
    public bool BrowseRequested { get; private set; }
    public string? BrowsedYakPath { get; private set; }

    private System.ComponentModel.IContainer components = null!;
    private DataGridView dgvUpdates = null!;
    private DataGridViewTextBoxColumn colPlugin = null!, colCurrent = null!, colAvailable = null!, colExpiry = null!;
    private GroupBox grpChannel = null!;
    private RadioButton rbStabile = null!, rbBeta = null!;
    private Button btnUpdateAll = null!, btnUpdate = null!, btnLater = null!, btnBrowseYak = null!;

    private readonly bool _stableActive;
    private readonly bool _betaActive;
    private readonly bool _reinstallMode;

    /// <summary>
    /// Normal update flow, with reinstall mode off.
    /// </summary>
    public UpdateDialog(List<UpdateInfo> updates, string currentChannel,
        bool stableActive, bool betaActive)
        : this(updates, currentChannel, stableActive, betaActive, false)
    {
    }

    public UpdateDialog(List<UpdateInfo> updates, string currentChannel,
        bool stableActive, bool betaActive, bool reinstallMode)
    {
        DialogChannel = currentChannel;
        _stableActive = stableActive;
        _betaActive = betaActive;
        _reinstallMode = reinstallMode;
        InitializeComponent();

        // The group shows when at least one channel is active. With exactly one active, that
        // button is checked and both are locked, e.g. stable-only forces stable.
        grpChannel.Visible = _stableActive || _betaActive;
        if (grpChannel.Visible)
        {
            if (_stableActive && !_betaActive)
            {
                rbStabile.Checked = true;
                rbStabile.Enabled = false;
                rbBeta.Enabled = false;
            }
            else if (!_stableActive && _betaActive)
            {
                rbBeta.Checked = true;
                rbStabile.Enabled = false;
                rbBeta.Enabled = false;
            }
            else
            {
                rbStabile.Enabled = true;
                rbBeta.Enabled = true;
                (currentChannel == "beta" ? rbBeta : rbStabile).Checked = true;
            }
        }

        bool hasInstallable = false;
        foreach (var u in updates)
        {
            int row = dgvUpdates.Rows.Add(
                u.PackageId,
                u.CurrentVersion,
                u.IsNewInstall ? u.AvailableVersion + "  " + Strings.UpdateDlg_New : u.AvailableVersion,
                u.ExpirationDisplay.Replace("Scaduta ", string.Empty)
            );

            if (u.IsExpired)
            {
                var r = dgvUpdates.Rows[row];
                r.DefaultCellStyle.ForeColor = DesignColors.SurfaceBright;
                r.DefaultCellStyle.SelectionForeColor = DesignColors.SurfaceBright;
                r.Tag = "expired";
            }
            else
                hasInstallable = true;
        }

        // An empty list, or one with only expired entries, disables both install buttons.
        btnUpdate.Enabled = hasInstallable;
        btnUpdateAll.Enabled = hasInstallable;

        if (_reinstallMode)
        {
            this.Text = Strings.UpdateDlg_Title_Reinstall;
            // This runs after the channel setup above and hides the group again, so the install
            // handlers leave DialogChannel as passed in.
            grpChannel.Visible = false;
            btnUpdateAll.Text = Strings.UpdateDlg_Btn_ReinstallAll;
            btnUpdate.Text = Strings.UpdateDlg_Btn_ReinstallSel;
            btnLater.Text = Strings.UpdateDlg_Btn_Close;
            btnBrowseYak.Visible = true;
        }
    }

    private void btnUpdateAll_Click(object? sender, EventArgs e)
    {
        if (grpChannel.Visible)
            DialogChannel = rbBeta.Checked ? "beta" : "stable";
        InstallAll = true;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnUpdate_Click(object? sender, EventArgs e)
    {
        if (grpChannel.Visible)
            DialogChannel = rbBeta.Checked ? "beta" : "stable";
        // Cells[0] is the package id column. Expired rows can still be selected, so their id can
        // be returned. With no selection, SelectedPackageId stays null.
        if (dgvUpdates.SelectedRows.Count > 0)
            SelectedPackageId = dgvUpdates.SelectedRows[0].Cells[0].Value?.ToString();
        InstallAll = false;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnLater_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void btnBrowseYak_Click(object? sender, EventArgs e)
    {
        using var dialog = new OpenFileDialog();
        dialog.Title = Strings.YakFileDialog_Title;
        dialog.Filter = Strings.YakFileDialog_Filter;
        dialog.Multiselect = false;
        if (dialog.ShowDialog() != DialogResult.OK)
        {
            return;
        }

        // Browsing also returns OK, so callers tell it apart from an install by BrowseRequested.
        // Cancelling the file picker returns early and keeps this dialog open.
        BrowsedYakPath = dialog.FileName;
        BrowseRequested = true;
        DialogResult = DialogResult.OK;
        Close();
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
        dgvUpdates = new DataGridView();
        colPlugin = new DataGridViewTextBoxColumn();
        colCurrent = new DataGridViewTextBoxColumn();
        colAvailable = new DataGridViewTextBoxColumn();
        colExpiry = new DataGridViewTextBoxColumn();
        grpChannel = new GroupBox();
        rbStabile = new RadioButton();
        rbBeta = new RadioButton();
        btnUpdateAll = new Button();
        btnUpdate = new Button();
        btnLater = new Button();
        btnBrowseYak = new Button();

        SuspendLayout();

        // Form
        ClientSize = new Size(680, 370);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        TopMost = true;
        StartPosition = FormStartPosition.CenterScreen;
        Text = Strings.UpdateDlg_Title;

        this.BackColor = DesignColors.Surface;

        // columns
        colPlugin.HeaderText = Strings.UpdateDlg_Col_Plugin;
        colPlugin.Width = 200;
        colPlugin.ReadOnly = true;
        colCurrent.HeaderText = Strings.UpdateDlg_Col_Installed;
        colCurrent.Width = 130;
        colCurrent.ReadOnly = true;
        colAvailable.HeaderText = Strings.UpdateDlg_Col_Update;
        colAvailable.Width = 130;
        colAvailable.ReadOnly = true;

        // DataGridView
        dgvUpdates.Location = new Point(16, 16);
        dgvUpdates.Size = new Size(648, 160);
        dgvUpdates.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        dgvUpdates.ColumnHeadersHeight = 24;
        dgvUpdates.AllowUserToAddRows = false;
        dgvUpdates.AllowUserToDeleteRows = false;
        dgvUpdates.ReadOnly = true;
        dgvUpdates.RowHeadersVisible = false;
        dgvUpdates.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        dgvUpdates.MultiSelect = false;
        dgvUpdates.BackgroundColor = DesignColors.SurfaceContainer;
        dgvUpdates.GridColor = DesignColors.SurfaceContainerLow;
        dgvUpdates.BorderStyle = BorderStyle.None;
        dgvUpdates.ColumnHeadersDefaultCellStyle.BackColor = DesignColors.SurfaceContainerLow;
        dgvUpdates.ColumnHeadersDefaultCellStyle.ForeColor = DesignColors.OnSurfaceVariant;
        dgvUpdates.ColumnHeadersDefaultCellStyle.Font = new Font("Inter", 8.25f, FontStyle.Bold);
        dgvUpdates.DefaultCellStyle.BackColor = DesignColors.SurfaceContainer;
        dgvUpdates.DefaultCellStyle.ForeColor = DesignColors.OnSurface;
        dgvUpdates.DefaultCellStyle.Font = new Font("Consolas", 9);
        dgvUpdates.EnableHeadersVisualStyles = false;

        colExpiry.HeaderText = Strings.UpdateDlg_Col_Expiry;
        colExpiry.Width = 110;
        colExpiry.ReadOnly = true;

        dgvUpdates.Columns.AddRange(new DataGridViewColumn[] { colPlugin, colCurrent, colAvailable, colExpiry });

        // Channel group
        grpChannel.Location = new Point(16, 192);
        grpChannel.Size = new Size(230, 56);
        grpChannel.Text = Strings.UpdateDlg_Grp_Channel;
        grpChannel.ForeColor = DesignColors.OnSurfaceVariant;
        grpChannel.BackColor = DesignColors.SurfaceContainerLow;
        grpChannel.FlatStyle = FlatStyle.Flat;

        rbStabile.Text = Strings.UpdateDlg_Rb_Stable;
        rbStabile.Location = new Point(10, 22);
        rbStabile.Size = new Size(80, 20);
        rbStabile.Checked = true;
        DesignStyle.StyleRadioButton(rbStabile);

        rbBeta.Text = Strings.UpdateDlg_Rb_Beta;
        rbBeta.Location = new Point(100, 22);
        rbBeta.Size = new Size(70, 20);
        DesignStyle.StyleRadioButton(rbBeta);

        grpChannel.Controls.Add(rbStabile);
        grpChannel.Controls.Add(rbBeta);

        // buttons
        btnUpdateAll.Location = new Point(434, 192);
        btnUpdateAll.Size = new Size(230, 30);
        btnUpdateAll.Text = Strings.UpdateDlg_Btn_UpdateAll;
        DesignStyle.StyleActiveButton(btnUpdateAll);
        btnUpdateAll.Click += btnUpdateAll_Click;

        btnUpdate.Location = new Point(434, 230);
        btnUpdate.Size = new Size(230, 28);
        btnUpdate.Text = Strings.UpdateDlg_Btn_UpdateSel;
        DesignStyle.StyleDarkButton(btnUpdate);
        btnUpdate.Click += btnUpdate_Click;

        btnLater.Location = new Point(434, 266);
        btnLater.Size = new Size(230, 28);
        btnLater.Text = Strings.UpdateDlg_Btn_Later;
        DesignStyle.StyleDarkButton(btnLater);
        btnLater.Click += btnLater_Click;

        // browse YAK button (reinstall mode only)
        btnBrowseYak.Location = new Point(434, 304);
        btnBrowseYak.Size = new Size(230, 28);
        btnBrowseYak.Text = Strings.UpdateDlg_Btn_BrowseYak;
        btnBrowseYak.Visible = false;
        DesignStyle.StyleDarkButton(btnBrowseYak);
        btnBrowseYak.Click += btnBrowseYak_Click;

        Controls.AddRange(new Control[] { dgvUpdates, grpChannel, btnUpdateAll, btnUpdate, btnLater, btnBrowseYak });

        ResumeLayout(false);
    }
}
