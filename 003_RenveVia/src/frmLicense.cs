/*
 * Shows one row per HASP key with the outcome of the automatic update, and lets the user fix
 * failing keys either through a detail dialog or by applying a local .v2c file to the selected
 * key. A key counts as resolved once it no longer has errors or has been manually fixed; while
 * unresolved keys remain, the window stays open. When everything is resolved and no operation is
 * running, a ten-second countdown closes the form, and any mouse or key interaction cancels it. A
 * busy flag disables the controls and blocks user closing while a manual apply is in progress.
 */
using RenveVia.UI;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using RenveVia.Engine;
using RenveVia.Logging;
using System.Threading.Tasks;

namespace RenveVia;

/// <summary>
/// frmLicense — Stato chiavi HASP e aggiornamento manuale
/// </summary>
public class frmLicense : Form
{
    // Auto-close timer
    private const int AutoCloseSeconds = 10;

    /// <summary>
    /// Results from the automatic update; the list is shared with the caller and never modified
    /// here, and manual fixes are tracked separately in _manuallyFixed.
    /// </summary>
    private readonly List<KeyUpdateResult> _results;

    private System.Windows.Forms.Timer? _closeTimer;
    /// <summary>
    /// Seconds left before auto-close; reset to AutoCloseSeconds each time the countdown starts.
    /// </summary>
    private int _countdown = AutoCloseSeconds;
    /// <summary>
    /// True only while btnApply_Click is awaiting the apply and server calls.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Ids of failing keys repaired by hand; case-insensitive to match the comparisons in
    /// FindResult and MarkFixed.
    /// </summary>
    private readonly HashSet<string> _manuallyFixed = new(StringComparer.OrdinalIgnoreCase);

    // ===========================
    // Constructor
    // ===========================
    public frmLicense()
    {
        // With an empty list AllResolved is true, so the form shows all licenses applied and
        // starts the countdown on load.
        _results = new List<KeyUpdateResult>();
        InitializeComponent();
    }

    internal frmLicense(List<KeyUpdateResult> results)
    {
        _results = results;
        InitializeComponent();
    }

    private KeyUpdateResult? FindResult(string haspId)
    {
        // Returns the first result whose id matches ignoring case, or null when none does.
        return _results.Find(r => r.HaspId.Equals(haspId, StringComparison.OrdinalIgnoreCase));
    }

    private bool AllResolved
    {
        // True when every result with errors has been manually fixed; also true when no result has
        // errors.
        get { return !_results.Any(r => r.HasErrors && !_manuallyFixed.Contains(r.HaspId)); }
    }

    // ===========================
    // Form Load
    // ===========================
    private void frmLicense_Load(object? sender, EventArgs e)
    {
        // Populate key status
        foreach (KeyUpdateResult result in _results)
        {
            // Column 0 is the key id and the added sub-item is column 1, which MarkFixed later
            // overwrites via SubItems[1].
            ListViewItem item = new ListViewItem(result.HaspId);

            if (result.HasErrors)
            {
                item.SubItems.Add(string.Join("; ", result.Errors));
                item.ForeColor = ErrorColor;
            }
            else if (result.HasSucceeded)
            {
                item.SubItems.Add($"Applicato ({result.AppliedCount} aggiornamento/i)");
                item.ForeColor = DesignColors.PrimaryFixed;
            }
            else if (result.AlreadyCount > 0)
            {
                item.SubItems.Add("Già aggiornata (nessuna modifica)");
                item.ForeColor = DesignColors.OnSurface;
            }
            else
            {
                item.SubItems.Add("Nessun aggiornamento disponibile");
                item.ForeColor = DesignColors.OnSurface;
            }

            listKeys.Items.Add(item);
        }

        // A single row is selected automatically so the file can be applied without an extra
        // click.
        if (listKeys.Items.Count == 1)
        {
            // With multiple keys, leave the selection empty to avoid applying a file to the wrong key
            listKeys.Items[0].Selected = true;
        }

        int failedCount = _results.Count(r => r.HasErrors);
        // The overall message depends only on the initial errors; later fixes update it through
        // SetFixedResult.
        SetResult(failedCount > 0
            ? "Attenzione: una o più chiavi non applicabili. Selezionare una chiave per il dettaglio."
            : "Tutte le licenze applicate.",
            failedCount > 0 ? WarningColor : DesignColors.PrimaryFixed);
        Logger.Info($"frmLicense aperta: {_results.Count} chiave/i totali, {failedCount} in errore.");
        // Hooks every control present now, so a mouse press anywhere cancels the countdown;
        // KeyPreview lets the form see key presses from focused children too.
        HookInteraction(this);
        KeyDown += (_, _) => CancelAutoClose();
        // Starts the countdown only when no key needs attention; otherwise the label stays empty.
        UpdateAutoClose();
    }

    private void listKeys_SelectedIndexChanged(object? sender, EventArgs e)
    {
        RefreshButtonState();
    }

    private void RefreshButtonState()
    {
        // Apply depends only on a chosen path; the selected key is checked on click so the user
        // gets a prompt instead of a disabled button.
        btnApply.Enabled = !_busy && !string.IsNullOrWhiteSpace(txtFilePath.Text);
        if (_busy || listKeys.SelectedItems.Count == 0)
        {
            btnDetail.Enabled = false;
            return;
        }

        string haspId = listKeys.SelectedItems[0].Text;
        KeyUpdateResult? result = FindResult(haspId);
        // Detail is offered only for a key that still has errors and has not been fixed manually.
        btnDetail.Enabled = result != null && result.HasErrors && !_manuallyFixed.Contains(haspId);
    }

    private void btnDetail_Click(object? sender, EventArgs e)
    {
        if (listKeys.SelectedItems.Count == 0)
            return;

        string haspId = listKeys.SelectedItems[0].Text;
        KeyUpdateResult? result = FindResult(haspId);
        if (result == null || !result.HasErrors)
            return;

        // The countdown is stopped so the form cannot close behind the modal dialog;
        // UpdateAutoClose restarts it afterwards if everything is now resolved.
        CancelAutoClose();
        using (frmKeyDetail detail = new frmKeyDetail(haspId, string.Join("\n", result.Errors)))
        {
            detail.ShowDialog(this);
            // When the dialog reports an applied update, the key is marked fixed, which also
            // disables the detail button for it.
            if (detail.UpdateApplied)
            {
                MarkFixed(haspId, "Aggiornato manualmente");
                SetFixedResult("Chiave " + haspId + " aggiornata manualmente.");
            }
            UpdateAutoClose();
        }
    }

    private void btnBrowse_Click(object? sender, EventArgs e)
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Seleziona file licenza .v2c",
            Filter = "File licenza V2C|*.v2c|Tutti i file|*.*",
            Multiselect = false
        };

        using (dialog)
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            txtFilePath.Text = dialog.FileName;
            // Without a selection the user is told to pick a key; with one, the previous message
            // is cleared.
            SetResult(listKeys.SelectedItems.Count == 0
                ? "Selezionare nella lista la chiave a cui applicare il file."
                : string.Empty, DesignColors.OnSurfaceVariant);
            RefreshButtonState();
        }
    }

    private async void btnApply_Click(object? sender, EventArgs e)
    {
        // The path is read once here, so later edits to the text box do not affect this run.
        string filePath = txtFilePath.Text;
        if (string.IsNullOrWhiteSpace(filePath))
            return;

        CancelAutoClose();

        // With several keys nothing is preselected, so this guard prevents applying the file
        // without an explicit choice.
        if (listKeys.SelectedItems.Count == 0)
        {
            SetResult("Selezionare nella lista la chiave a cui applicare il file .v2c.", WarningColor);
            listKeys.Focus();
            return;
        }

        string haspId = listKeys.SelectedItems[0].Text;
        string filename = System.IO.Path.GetFileName(filePath);

        // From here on, the finally block always clears the busy state and re-evaluates the
        // countdown, including on the early return below.
        SetBusy(true);
        SetResult("Applicazione in corso sulla chiave " + haspId + "...", DesignColors.OnSurfaceVariant);
        Logger.Info("Applicazione manuale file .v2c per chiave " + haspId + ": " + filePath);

        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates after each
            // await require.
            V2CApplyResult result = await V2CApplyOrchestrator.ApplyAsync(filePath).ConfigureAwait(true);

            // The unreachable case is only reported locally; it is neither marked fixed nor sent
            // to the server.
            if (result.IsUnreachable)
            {
                SetResult(
                    "Sentinel License Manager non raggiungibile su localhost:1947. " +
                    "Verificare che il servizio sia avviato e riprovare." + "\n" + result.ErrorMessage,
                    ErrorColor);
                Logger.Error("HASP LM non raggiungibile: " + result.ErrorMessage);
                return;
            }

            if (result.Success)
            {
                string note = result.AlreadyApplied
                    ? "Licenza già applicata alla chiave."
                    : (result.SuccessMessage ?? "Licenza applicata con successo.");
                // The server confirmation comes before MarkFixed, so if it throws, the catch shows
                // the error and the key stays unresolved.
                await LicenseServerClient.ConfirmLicenseAsync(haspId, filename, note).ConfigureAwait(true);
                Logger.Info("Aggiornamento V2C manuale completato per " + haspId + ".");
                MarkFixed(haspId, result.AlreadyApplied ? "Già applicato (manuale)" : "Aggiornato manualmente");
                SetFixedResult(result.AlreadyApplied
                    ? "Licenza già applicata alla chiave " + haspId + " (confermata al server)."
                    : "Licenza applicata alla chiave " + haspId + " (confermata al server).");
            }
            else
            {
                SetResult("Errore: " + result.ErrorMessage, ErrorColor);
                Logger.Error("Aggiornamento V2C fallito per " + haspId + ": " + result.ErrorMessage);
                // The error is shown before reporting; if the report itself throws, the catch
                // replaces the message with the unexpected error.
                await LicenseServerClient.ReportErrorAsync(haspId, result.ErrorMessage, filename).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            SetResult("Errore inatteso: " + ex.Message, ErrorColor);
            Logger.Error("Errore inatteso durante l'applicazione manuale per " + haspId + ".", ex);
        }
        finally
        {
            SetBusy(false);
            UpdateAutoClose();
        }
    }

    // ===========================
    // Auto-close timer
    // ===========================
    private void UpdateAutoClose()
    {
        // The countdown runs only when every key is resolved and no apply is in progress; any
        // other state clears it.
        if (AllResolved && !_busy)
            StartAutoClose();
        else
            CancelAutoClose();
    }

    private void StartAutoClose()
    {
        _countdown = AutoCloseSeconds;
        // Disposes any running timer first, so at most one timer ticks at a time.
        StopTimer();

        // One tick per second: with AutoCloseSeconds 10 the label shows 10 at once, counts down to
        // 0 on the tenth tick, and then the form closes.
        _closeTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _closeTimer.Tick += CloseTimer_Tick;
        UpdateCountdownLabel();
        _closeTimer.Start();
    }

    private void CancelAutoClose()
    {
        StopTimer();
        lblCountdown.Text = string.Empty;
    }

    private void StopTimer()
    {
        // Safe to call repeatedly; after the first call the field is null and later calls return
        // here.
        if (_closeTimer == null)
            return;

        _closeTimer.Stop();
        _closeTimer.Tick -= CloseTimer_Tick;
        _closeTimer.Dispose();
        _closeTimer = null;
    }

    private void CloseTimer_Tick(object? sender, EventArgs e)
    {
        _countdown--;
        UpdateCountdownLabel();
        if (_countdown <= 0)
        {
            StopTimer();
            Close();
        }
    }

    private void UpdateCountdownLabel()
    {
        lblCountdown.Text = "Chiusura automatica tra " + _countdown +
            (_countdown == 1 ? " secondo" : " secondi") + "...";
    }

    private void HookInteraction(Control parent)
    {
        // Only controls present at the time of the call are hooked; the recursion covers nested
        // containers.
        parent.MouseDown += (_, _) => CancelAutoClose();
        foreach (Control child in parent.Controls)
            HookInteraction(child);
    }

    private void MarkFixed(string haspId, string status)
    {
        KeyUpdateResult? result = FindResult(haspId);
        // Only keys that actually had errors enter the set, so marking a key without errors
        // changes its row but not AllResolved.
        if (result != null && result.HasErrors)
            _manuallyFixed.Add(haspId);

        foreach (ListViewItem item in listKeys.Items)
        {
            if (item.Text.Equals(haspId, StringComparison.OrdinalIgnoreCase))
            {
                // Updates the first matching row only, using the status column created in
                // frmLicense_Load.
                item.SubItems[1].Text = status;
                item.ForeColor = DesignColors.PrimaryFixed;
                break;
            }
        }

        Logger.Info("Aggiornamento manuale confermato per chiave " + haspId + ".");
        RefreshButtonState();
    }

    private void SetFixedResult(string message)
    {
        // The message is followed by the overall state recomputed from AllResolved after the
        // latest fix.
        if (AllResolved)
            SetResult(message + "\nTutte le licenze applicate.", DesignColors.PrimaryFixed);
        else
            SetResult(message + "\nAttenzione: alcune chiavi hanno ancora errori.", WarningColor);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // While an apply is running, closes with reason UserClosing are cancelled; closes for any
        // other reason go through.
        if (_busy && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            return;
        }
        base.OnFormClosing(e);
    }

    private void SetBusy(bool busy)
    {
        // Disables list and browse here; RefreshButtonState then disables apply and detail from
        // the same flag.
        _busy = busy;
        listKeys.Enabled = !busy;
        btnBrowse.Enabled = !busy;
        RefreshButtonState();
    }

    private void SetResult(string text, Color color)
    {
        lblResult.Text = text;
        lblResult.ForeColor = color;
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// ErrorColor marks failing rows and error messages; WarningColor is used for messages that
    /// still need user action.
    /// </summary>
    private static readonly Color ErrorColor = Color.FromArgb(255, 0x50, 0x50);

    private static readonly Color WarningColor = Color.FromArgb(255, 0xC8, 0x50);

    private System.ComponentModel.IContainer? components = null;

    private Label lblTitle;
    private Label lblDesc;
    private ListView listKeys;
    private TextBox txtFilePath;
    private Button btnBrowse;
    private Button btnDetail;
    private Button btnApply;
    private Label lblResult;
    private Label lblCountdown;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the fixed-size layout with SuspendLayout and ResumeLayout around it; the list columns
    /// must stay in the order id then status, and both the detail and apply buttons start disabled
    /// until RefreshButtonState enables them.
    /// </summary>
    private void InitializeComponent()
    {
        this.lblTitle = new System.Windows.Forms.Label();
        this.lblDesc = new System.Windows.Forms.Label();
        this.listKeys = new System.Windows.Forms.ListView();
        this.txtFilePath = new TextBox();
        this.btnBrowse = new Button();
        this.btnDetail = new Button();
        this.btnApply = new Button();
        this.lblResult = new System.Windows.Forms.Label();
        this.lblCountdown = new System.Windows.Forms.Label();
        this.SuspendLayout();

        this.ClientSize = new System.Drawing.Size(480, 418);
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.StartPosition = FormStartPosition.CenterScreen;
        this.Text = "Norviren.net — Licenza HASP";
        this.BackColor = DesignColors.Surface;
        this.KeyPreview = true;
        this.Load += new System.EventHandler(this.frmLicense_Load);

        // lblTitle
        this.lblTitle.AutoSize = false;
        this.lblTitle.Location = new System.Drawing.Point(20, 18);
        this.lblTitle.Size = new System.Drawing.Size(440, 22);
        this.lblTitle.Text = "Licenza HASP";
        this.lblTitle.Font = new System.Drawing.Font("Inter", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
        this.lblTitle.ForeColor = DesignColors.OnSurface;
        this.lblTitle.BackColor = DesignColors.Surface;

        // lblDesc
        this.lblDesc.AutoSize = false;
        this.lblDesc.Location = new System.Drawing.Point(20, 46);
        this.lblDesc.Size = new System.Drawing.Size(440, 20);
        this.lblDesc.Text = "Chiavi HASP disponibili e stato licenza.";
        DesignStyle.StyleBodyLabel(lblDesc);
        this.lblDesc.BackColor = DesignColors.Surface;

        // listKeys
        this.listKeys.Location = new System.Drawing.Point(20, 74);
        this.listKeys.Size = new System.Drawing.Size(440, 110);
        this.listKeys.View = View.Details;
        this.listKeys.FullRowSelect = true;
        this.listKeys.MultiSelect = false;
        this.listKeys.GridLines = true;
        this.listKeys.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        this.listKeys.BackColor = DesignColors.SurfaceContainerLow;
        this.listKeys.ForeColor = DesignColors.OnSurface;
        this.listKeys.BorderStyle = BorderStyle.FixedSingle;
        this.listKeys.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.listKeys.Columns.Add("HaspId", 120);
        this.listKeys.Columns.Add("Stato", 316);
        this.listKeys.SelectedIndexChanged += new System.EventHandler(this.listKeys_SelectedIndexChanged);

        // btnDetail
        this.btnDetail.Location = new System.Drawing.Point(20, 196);
        this.btnDetail.Size = new System.Drawing.Size(440, 30);
        this.btnDetail.Text = "Dettaglio chiave selezionata...";
        DesignStyle.StyleDarkButton(this.btnDetail);
        this.btnDetail.Enabled = false;
        this.btnDetail.Click += new System.EventHandler(this.btnDetail_Click);

        // txtFilePath
        this.txtFilePath.Location = new System.Drawing.Point(20, 240);
        this.txtFilePath.Size = new System.Drawing.Size(330, 23);
        this.txtFilePath.ReadOnly = true;
        this.txtFilePath.BackColor = DesignColors.SurfaceContainerLow;
        this.txtFilePath.ForeColor = DesignColors.OnSurface;
        this.txtFilePath.BorderStyle = BorderStyle.FixedSingle;
        this.txtFilePath.Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);

        // btnBrowse
        this.btnBrowse.Location = new System.Drawing.Point(362, 238);
        this.btnBrowse.Size = new System.Drawing.Size(98, 26);
        this.btnBrowse.Text = "Sfoglia...";
        DesignStyle.StyleDarkButton(this.btnBrowse);
        this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);

        // btnApply
        this.btnApply.Location = new System.Drawing.Point(20, 276);
        this.btnApply.Size = new System.Drawing.Size(440, 28);
        this.btnApply.Text = "Applica file .v2c locale";
        DesignStyle.StyleDarkButton(this.btnApply);
        this.btnApply.Enabled = false;
        this.btnApply.Click += new System.EventHandler(this.btnApply_Click);

        // lblResult
        this.lblResult.AutoSize = false;
        this.lblResult.Location = new System.Drawing.Point(20, 316);
        this.lblResult.Size = new System.Drawing.Size(440, 52);
        this.lblResult.Text = "";
        this.lblResult.Font = new System.Drawing.Font("Inter", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblResult.ForeColor = DesignColors.OnSurface;
        this.lblResult.BackColor = DesignColors.Surface;

        // lblCountdown
        this.lblCountdown.AutoSize = false;
        this.lblCountdown.Location = new System.Drawing.Point(20, 382);
        this.lblCountdown.Size = new System.Drawing.Size(440, 18);
        this.lblCountdown.Text = "";
        this.lblCountdown.Font = new System.Drawing.Font("Inter", 8.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        this.lblCountdown.ForeColor = DesignColors.OnSurfaceVariant;
        this.lblCountdown.BackColor = DesignColors.Surface;
        this.lblCountdown.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

        this.Controls.AddRange(new System.Windows.Forms.Control[] {
            this.lblTitle, this.lblDesc, this.listKeys, this.btnDetail,
            this.txtFilePath, this.btnBrowse, this.btnApply,
            this.lblResult, this.lblCountdown
        });

        this.ResumeLayout(false);
    }

    #endregion
}
