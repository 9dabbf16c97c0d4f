using System.Drawing;
using System.Windows.Forms;
using GarveVan.Resources;

namespace GarveVan.UI;

partial class ProgressDialog
{
    private System.ComponentModel.IContainer? components = null;
    private Label lblStatus = null!;
    private Label lblDetail = null!;
    private ProgressBar pbMain = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblStatus = new Label();
        lblDetail = new Label();
        pbMain = new ProgressBar();
        SuspendLayout();
        ClientSize = new System.Drawing.Size(440, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        TopMost = true;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = Strings.ProgressDlg_Title;
        BackColor = DesignColors.Surface;
        ControlBox = false;

        lblStatus.AutoSize = false;
        lblStatus.Location = new System.Drawing.Point(20, 22);
        lblStatus.Size = new System.Drawing.Size(400, 40);
        lblStatus.Text = Strings.ProgressDlg_Preparing;
        lblStatus.Font = new System.Drawing.Font("Inter", 9f, FontStyle.Regular);
        lblStatus.ForeColor = DesignColors.OnSurface;
        lblStatus.BackColor = DesignColors.Surface;

        lblDetail.AutoSize = false;
        lblDetail.Location = new System.Drawing.Point(20, 70);
        lblDetail.Size = new System.Drawing.Size(400, 40);
        lblDetail.Text = string.Empty;
        lblDetail.Font = new System.Drawing.Font("Inter", 8f, FontStyle.Regular);
        lblDetail.ForeColor = DesignColors.OnSurface;
        lblDetail.BackColor = DesignColors.Surface;

        pbMain.Location = new System.Drawing.Point(20, 118);
        pbMain.Size = new System.Drawing.Size(400, 22);
        pbMain.Minimum = 0;
        pbMain.Maximum = 100;
        pbMain.Value = 0;
        pbMain.Style = ProgressBarStyle.Continuous;
        pbMain.BackColor = DesignColors.SurfaceContainerLow;
        pbMain.ForeColor = DesignColors.PrimaryFixed;

        Controls.AddRange(new Control[] { lblStatus, lblDetail, pbMain });
        ResumeLayout(false);
    }
}
