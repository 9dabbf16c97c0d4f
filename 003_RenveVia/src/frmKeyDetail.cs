/*
 * Shows a HASP key id with an error message and lets the user apply a .v2c license file to that
 * key. Browse fills the read-only path box, and Apply runs V2CApplyOrchestrator.ApplyAsync, then
 * confirms the success or reports the failure to LicenseServerClient. SetBusy locks the buttons
 * and blocks user closing while the apply runs. Once an apply succeeds, UpdateApplied stays true
 * and keeps Apply disabled, and callers can read it after the dialog closes.
 */
using RenveVia.Engine;
using RenveVia.UI;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RenveVia
{
    public class frmKeyDetail : Form
    {
        private readonly string _haspId;
        /// <summary>
        /// Written only by SetBusy and read by OnFormClosing, so the window cannot be closed by the
        /// user mid-apply.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Never reset to false; both the Browse handler and SetBusy check it, so Apply cannot be
        /// re-enabled after a success.
        /// </summary>
        public bool UpdateApplied { get; private set; }

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.Label lblHaspId;
        private System.Windows.Forms.Label lblError;
        private System.Windows.Forms.TextBox txtFilePath;
        private System.Windows.Forms.Button btnBrowse;
        private System.Windows.Forms.Button btnApply;
        private System.Windows.Forms.Label lblResult;

        public frmKeyDetail(string haspId, string errorMessage)
        {
            _haspId = haspId;
            InitializeComponent();
            lblHaspId.Text = "Chiave HASP: " + haspId;
            lblError.Text = "Errore: " + errorMessage;
        }

        private void btnBrowse_Click(object? sender, EventArgs e)
        {
            using var dlg = new OpenFileDialog
            {
                Title            = "Seleziona file licenza .v2c",
                Filter           = "File licenza V2C|*.v2c|Tutti i file|*.*",
                Multiselect      = false,
            };
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                txtFilePath.Text = dlg.FileName;
                // A new file after a success leaves Apply disabled; the result label is cleared so
                // an old message does not describe the new file.
                btnApply.Enabled = !UpdateApplied;
                SetResult(string.Empty, DesignColors.OnSurface);
            }
        }

        private async void btnApply_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtFilePath.Text)) return;

            SetBusy(true);
            Logging.Logger.Info("frmKeyDetail: applicazione manuale .v2c per chiave " + _haspId + ": " + txtFilePath.Text);

            try
            {
                var result = await V2CApplyOrchestrator.ApplyAsync(txtFilePath.Text);

                // Checked before Success; this branch returns without reporting to the server, and
                // the finally block still calls SetBusy(false).
                if (result.IsUnreachable)
                {
                    SetResult(
                        "Sentinel License Manager non raggiungibile su localhost:1947." +
                        " Verificare che il servizio sia avviato e riprovare." + "\n" + result.ErrorMessage,
                        Color.FromArgb(255, 80, 80));
                    Logging.Logger.Error("frmKeyDetail: HASP LM non raggiungibile per " + _haspId + ": " + result.ErrorMessage, null);
                    return;
                }

                if (result.Success)
                {
                    // msg is shown in the dialog and note is sent to the server; they differ only
                    // in the already-applied wording.
                    var msg    = result.AlreadyApplied ? "Licenza già applicata (confermata al server)." : (result.SuccessMessage ?? "Licenza applicata con successo.");
                    var note   = result.AlreadyApplied ? "Licenza già applicata alla chiave." : (result.SuccessMessage ?? "Licenza applicata con successo.");
                    // Awaited before UpdateApplied is set: if the confirmation throws, the catch
                    // shows an unexpected error, UpdateApplied stays false and Apply is enabled
                    // again.
                    await LicenseServerClient.ConfirmLicenseAsync(_haspId, Path.GetFileName(txtFilePath.Text), note);
                    SetResult(msg, result.AlreadyApplied ? DesignColors.OnSurfaceVariant : DesignColors.PrimaryFixed);
                    Logging.Logger.Info("frmKeyDetail: aggiornamento applicato per " + _haspId + ".");
                    UpdateApplied    = true;
                    btnApply.Enabled = false;
                }
                else
                {
                    SetResult(
                        "Errore: " + result.ErrorMessage,
                        Color.FromArgb(255, 80, 80));
                    Logging.Logger.Error("frmKeyDetail: errore applicazione per " + _haspId + ": " + result.ErrorMessage, null);
                    await LicenseServerClient.ReportErrorAsync(_haspId, result.ErrorMessage, Path.GetFileName(txtFilePath.Text));
                }
            }
            catch (Exception ex)
            {
                SetResult("Errore inatteso: " + ex.Message, Color.FromArgb(255, 80, 80));
                Logging.Logger.Error("frmKeyDetail: errore inatteso per " + _haspId + ".", ex);
                await LicenseServerClient.ReportErrorAsync(_haspId, ex.Message, Path.GetFileName(txtFilePath.Text));
            }
            finally
            {
                SetBusy(false);
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are cancelled; closes for other reasons, such as the
            // application exiting, still go through.
            if (_busy && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }

        private void SetBusy(bool busy)
        {
            _busy              = busy;
            btnBrowse.Enabled  = !busy;
            // Example: idle, a path chosen and UpdateApplied false gives true; any one of busy,
            // empty path or already applied gives false.
            btnApply.Enabled   = !busy && !string.IsNullOrWhiteSpace(txtFilePath.Text) && !UpdateApplied;
        }

        private void SetResult(string text, Color color)
        {
            lblResult.Text    = text;
            lblResult.ForeColor = color;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a fixed-size 480 by 270 dialog; Apply starts disabled until Browse selects a
        /// file.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblTitle   = new System.Windows.Forms.Label();
            this.lblHaspId  = new System.Windows.Forms.Label();
            this.lblError   = new System.Windows.Forms.Label();
            this.txtFilePath = new System.Windows.Forms.TextBox();
            this.btnBrowse  = new System.Windows.Forms.Button();
            this.btnApply   = new System.Windows.Forms.Button();
            this.lblResult  = new System.Windows.Forms.Label();
            this.SuspendLayout();

            this.ClientSize        = new System.Drawing.Size(480, 270);
            this.FormBorderStyle   = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox       = false;
            this.MinimizeBox       = false;
            this.StartPosition     = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text              = "Norviren.net — Dettaglio chiave";
            this.BackColor         = DesignColors.Surface;

            this.lblTitle.AutoSize   = false;
            this.lblTitle.Location   = new System.Drawing.Point(20, 18);
            this.lblTitle.Size       = new System.Drawing.Size(440, 22);
            this.lblTitle.Text       = "Dettaglio chiave";
            this.lblTitle.Font       = new System.Drawing.Font("Inter", 11F, System.Drawing.FontStyle.Bold);
            this.lblTitle.ForeColor  = DesignColors.OnSurface;
            this.lblTitle.BackColor  = DesignColors.Surface;

            this.lblHaspId.AutoSize  = false;
            this.lblHaspId.Location  = new System.Drawing.Point(20, 50);
            this.lblHaspId.Size      = new System.Drawing.Size(440, 18);
            this.lblHaspId.Text      = "Chiave HASP: —";
            DesignStyle.StyleBodyLabel(lblHaspId);
            this.lblHaspId.BackColor = DesignColors.Surface;
            this.lblHaspId.Font      = new System.Drawing.Font("Consolas", 9F);

            this.lblError.AutoSize   = false;
            this.lblError.Location   = new System.Drawing.Point(20, 74);
            this.lblError.Size       = new System.Drawing.Size(440, 42);
            this.lblError.Text       = "Errore: —";
            this.lblError.Font       = new System.Drawing.Font("Inter", 9F);
            this.lblError.ForeColor  = Color.FromArgb(255, 110, 110);
            this.lblError.BackColor  = DesignColors.Surface;

            this.txtFilePath.Location    = new System.Drawing.Point(20, 128);
            this.txtFilePath.Size        = new System.Drawing.Size(330, 23);
            this.txtFilePath.ReadOnly    = true;
            this.txtFilePath.BackColor   = DesignColors.SurfaceContainerLow;
            this.txtFilePath.ForeColor   = DesignColors.OnSurface;
            this.txtFilePath.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtFilePath.Font        = new System.Drawing.Font("Consolas", 9F);

            this.btnBrowse.Location = new System.Drawing.Point(362, 126);
            this.btnBrowse.Size     = new System.Drawing.Size(98, 26);
            this.btnBrowse.Text     = "Sfoglia...";
            DesignStyle.StyleDarkButton(btnBrowse);
            this.btnBrowse.Click   += new System.EventHandler(this.btnBrowse_Click);

            this.btnApply.Location = new System.Drawing.Point(20, 164);
            this.btnApply.Size     = new System.Drawing.Size(440, 30);
            this.btnApply.Text     = "Applica file .v2c";
            DesignStyle.StyleActiveButton(btnApply);
            this.btnApply.Enabled  = false;
            this.btnApply.Click   += new System.EventHandler(this.btnApply_Click);

            this.lblResult.AutoSize  = false;
            this.lblResult.Location  = new System.Drawing.Point(20, 206);
            this.lblResult.Size      = new System.Drawing.Size(440, 48);
            this.lblResult.Text      = string.Empty;
            this.lblResult.Font      = new System.Drawing.Font("Inter", 9F);
            this.lblResult.ForeColor = DesignColors.OnSurface;
            this.lblResult.BackColor = DesignColors.Surface;

            this.Controls.AddRange(new System.Windows.Forms.Control[]
            {
                lblTitle, lblHaspId, lblError,
                txtFilePath, btnBrowse, btnApply,
                lblResult
            });

            this.ResumeLayout(false);
        }
    }
}
