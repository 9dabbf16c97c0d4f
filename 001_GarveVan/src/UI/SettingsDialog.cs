/*
 * Lets the user choose which release channel to install and inspect or update the license keys the
 * machine can see. The constructor stores the settings object and the two channel-availability
 * flags, builds the controls, then LoadState sets up the channel radio buttons and starts a
 * background key scan. Filling the key list selects the first key, which fills the feature line
 * and starts an async license read for that key; a read that finishes after the selection has
 * moved is dropped. A manual V2C apply picks a file, hands it to the orchestrator, reports the
 * outcome and rescans keys on success. OK writes the chosen channel back and saves the settings.
 */
using GarveVan.Hasp;
using GarveVan.Logging;
using GarveVan.Resources;
using GarveVan.Settings;
using GarveVan.V2C;
using System.Drawing;

namespace GarveVan.UI;

/// <summary>
/// Finestra di configurazione dell'installer: preferenza di INSTALLAZIONE del canale (quale
/// versione scaricare / aggiornare — forzata se ce n'è una sola attiva) e gestione licenze/HASP
/// (chiavi SafeNet Sentinel visibili alla macchina, locali o di rete, e applicazione manuale di
/// un aggiornamento V2C).
/// </summary>
internal partial class SettingsDialog : Form
{
    /// <summary>
    /// Shared settings object; it is changed and saved only by btnOk_Click, so Cancel leaves it
    /// untouched.
    /// </summary>
    private readonly UserSettings _settings;
    /// <summary>
    /// Together with _betaActive, decides whether the channel group is shown and whether the choice
    /// is locked.
    /// </summary>
    private readonly bool _stableActive;
    private readonly bool _betaActive;

    // Designer-bound controls (declared here so the designer partial file can access them)
    private GroupBox grpChannelPref;
    private RadioButton rbStabilePref;
    private RadioButton rbBetaPref;
    private Label lblHaspTitle;
    private ListBox lstKeys;
    private Label lblHaspFeatures;
    private Label lblLicTitle;
    private ListView lvLicenses;
    private Button btnRefresh;
    private Button btnApplyV2C;
    private Button btnOk;
    private Button btnCancel;

    /// <summary>
    /// Runs parallel to lstKeys: item i is _keys[i]. When no key is found, the list holds a single
    /// placeholder item while this list is empty, so index checks against _keys.Count reject the
    /// placeholder.
    /// </summary>
    private List<HaspKey> _keys = new();

    public SettingsDialog(UserSettings settings, bool stableActive, bool betaActive)
    {
        _settings = settings;
        _stableActive = stableActive;
        _betaActive = betaActive;
        // Must run before LoadState, which reads and sets the controls this creates.
        InitializeComponent();
        LoadState();
    }

    private void LoadState()
    {
        // Preferenza di canale solo se ce n'è almeno una attiva; se l'altra non lo è,
        // si forza su quella e si blocca la scelta.
        grpChannelPref.Visible = _stableActive || _betaActive;
        // Example: stable active and beta inactive gives stable checked with both buttons
        // disabled; with neither active, the group stays hidden and btnOk_Click leaves Channel
        // unchanged.
        if (grpChannelPref.Visible)
        {
            if (_stableActive && !_betaActive)
            {
                rbStabilePref.Checked = true;
                rbStabilePref.Enabled = false;
                rbBetaPref.Enabled = false;
            }
            else if (!_stableActive && _betaActive)
            {
                rbBetaPref.Checked = true;
                rbStabilePref.Enabled = false;
                rbBetaPref.Enabled = false;
            }
            else
            {
                // Entrambe attive: scelta libera, default sul canale attualmente salvato.
                rbStabilePref.Enabled = true;
                // Any saved channel other than exactly "beta", null included, selects stable.
                rbBetaPref.Enabled = true;
                (_settings.Channel == "beta" ? rbBetaPref : rbStabilePref).Checked = true;
            }
        }

        // Fire and forget: il caricamento HASP gira in background e aggiorna la UI quando termina.
        _ = RefreshKeysAsync();
    }

    private async Task RefreshKeysAsync()
    {
        var keys = await SentinelHelper.GetKeysAsync();
        // The scan may finish after the dialog has closed; returning here avoids touching disposed
        // controls.
        if (IsDisposed) return;
        PopulateKeys(keys);
    }

    private void PopulateKeys(List<HaspKey> keys)
    {
        _keys = keys;
        lstKeys.Items.Clear();
        if (keys.Count == 0)
        {
            lstKeys.Items.Add(GarveVan.Resources.Strings.SettingsDlg_Status_NoKey);
            lstKeys.Enabled = false;
            lblHaspFeatures.Text = string.Empty;
            lvLicenses.Items.Clear();
        }
        else
        {
            lstKeys.Enabled = true;
            foreach (var key in keys)
            {
                // Le chiavi di rete mostrano l'hostname che le serve; le chiavi locali restano "Local".
                string where = key.IsLocal ? "Local" : key.Hostname;
                lstKeys.Items.Add($"{key.HaspId}  [{key.Type}]  {where}");
            }
            // Clearing the items reset the selection to -1, so this raises SelectedIndexChanged
            // and loads the licenses of the first key.
            lstKeys.SelectedIndex = 0;
        }
    }

    private void lstKeys_SelectedIndexChanged(object? sender, EventArgs e)
    {
        int i = lstKeys.SelectedIndex;
        // Rejects both "no selection" and the placeholder row shown when no key exists.
        if (i < 0 || i >= _keys.Count) return;
        var key = _keys[i];

        // Caratteristiche della chiave: ven · firmware · IP · host · lock.
        var bits = new List<string>();
        if (!string.IsNullOrEmpty(key.Ven)) bits.Add(key.Ven);
        if (!string.IsNullOrEmpty(key.FwVersion)) bits.Add("FW " + key.FwVersion);
        // An Ip value of "Local" is left out of the line. With Ven and FwVersion set, Ip "Local",
        // no Hostname and Locked true, the result is "<ven>  ·  FW <fw>  ·  Locked".
        if (!string.IsNullOrEmpty(key.Ip) && key.Ip != "Local") bits.Add("IP " + key.Ip);
        if (!string.IsNullOrEmpty(key.Hostname)) bits.Add(key.Hostname);
        if (key.Locked) bits.Add("Locked");
        lblHaspFeatures.Text = string.Join("  ·  ", bits);

        // Fire and forget; RefreshLicensesAsync checks the selection again when the read
        // completes.
        _ = RefreshLicensesAsync(key.HaspId);
    }

    /// Legge le feature (licenze) sulla chiave selezionata. La refresh è asincrona; il guard
    /// sull'HaspId corrente evita di sovrascrivere la lista se nel frattempo è stata
    /// selezionata un'altra chiave.
    private async Task RefreshLicensesAsync(string haspId)
    {
        var features = await HaspFeatureReader.GetFeaturesAsync(haspId);
        if (IsDisposed) return;
        int cur = lstKeys.SelectedIndex;
        // If the user picked a different key while this read was running, its result is discarded
        // so it cannot overwrite that key's licenses.
        if (cur < 0 || cur >= _keys.Count || _keys[cur].HaspId != haspId) return;

        // BeginUpdate and EndUpdate batch the clear and refill into a single redraw.
        lvLicenses.BeginUpdate();
        lvLicenses.Items.Clear();
        if (features.Count == 0)
        {
            lvLicenses.Items.Add(new ListViewItem(new[] { GarveVan.Resources.Strings.SettingsDlg_Lic_None, string.Empty, string.Empty }));
        }
        else
        {
            // Rows are sorted by Fid ascending. A Fid with a known name shows as "<fid>
            // (<name>)"; otherwise only the number is shown.
            foreach (var f in features.OrderBy(x => x.Fid))
            {
                string? known = FeatureView.KnownName(f.Fid);
                var item = new ListViewItem(new[]
                {
                    known == null ? f.Fid.ToString() : $"{f.Fid}  ({known})",
                    f.IsExpired ? GarveVan.Resources.Strings.SettingsDlg_Lic_Expired : GarveVan.Resources.Strings.SettingsDlg_Lic_Active,
                    FeatureView.ExpiryText(f, GarveVan.Resources.Strings.SettingsDlg_Lic_Perpetual)
                });
                // Expired features are also drawn in red, besides showing the expired state text.
                if (f.IsExpired) item.ForeColor = Color.Firebrick;
                lvLicenses.Items.Add(item);
            }
        }
        lvLicenses.EndUpdate();
    }

    /// <summary>
    /// As an async void handler, this catches and logs failures so they do not escape the handler;
    /// the button stays disabled during the scan to block overlapping refreshes.
    /// </summary>
    private async void btnRefresh_Click(object? sender, EventArgs e)
    {
        btnRefresh.Enabled = false;
        try { await RefreshKeysAsync(); }
        catch (Exception ex) { Logger.Warning("SettingsDialog: refresh fallito — " + ex.Message); }
        finally { if (!IsDisposed) btnRefresh.Enabled = true; }
    }

    private async void btnApplyV2C_Click(object? sender, EventArgs e)
    {
        // Both buttons stay disabled for the whole apply, so neither a second apply nor a key
        // rescan can start meanwhile; the finally block re-enables them even when the file dialog
        // is cancelled or the apply throws.
        SetV2CControlsEnabled(false);
        try
        {
            await ApplyV2CManualAsync();
        }
        finally
        {
            SetV2CControlsEnabled(true);
        }
    }

    private async Task ApplyV2CManualAsync()
    {
        string fileName;
        using (var dlg = new OpenFileDialog
        {
            Title = Strings.SettingsDlg_FileDialog_Title,
            Filter = Strings.SettingsDlg_FileDialog_Filter,
            Multiselect = false,
        })
        {
            // Cancelling the file picker ends here without calling the orchestrator.
            if (dlg.ShowDialog() != DialogResult.OK)
                return;
            fileName = dlg.FileName;
        }

        var result = await V2CApplyOrchestrator.ApplyAsync(fileName);

        ShowV2CResult(result);

        // Keys are rescanned only after a successful apply, so the license list shows the updated
        // state.
        if (result.Success)
            _ = RefreshKeysAsync();
    }

    private void ShowV2CResult(V2CApplyResult result)
    {
        if (result.Success)
        {
            // AlreadyApplied takes priority over any SuccessMessage; a null SuccessMessage falls
            // back to the generic success text.
            string message = result.AlreadyApplied
                ? Strings.SettingsDlg_Msg_AlreadyApplied
                : result.SuccessMessage ?? Strings.SettingsDlg_Msg_Success;
            Logger.Info("SettingsDialog: V2C applicato — " + message);
            // V2C applicato con successo: l'errore di "applicazione fallita" è risolto.
            V2CErrorReporter.Instance.Clear();
            MessageBox.Show(
                message,
                Strings.SettingsDlg_Cap_License,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
        else if (result.IsUnreachable)
        {
            Logger.Warning("SettingsDialog: HASP LM non raggiungibile — " + result.ErrorMessage);
            // LM spento/irraggiungibile: segnalalo subito per poterlo correggere.
            V2CErrorReporter.Instance.RecordError("HaspLmUnreachable", result.ErrorMessage);
            MessageBox.Show(
                string.Format(Strings.SettingsDlg_Msg_HaspUnreachable, result.ErrorMessage),
                Strings.SettingsDlg_Cap_LicenseError,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        else
        {
            Logger.Error("SettingsDialog: V2C fallito — " + result.ErrorMessage);
            V2CErrorReporter.Instance.RecordError("ApplyFailed", result.ErrorMessage);
            MessageBox.Show(
                string.Format(Strings.SettingsDlg_Msg_ApplyFailed, result.ErrorMessage),
                Strings.SettingsDlg_Cap_LicenseError,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    private void btnOk_Click(object? sender, EventArgs e)
    {
        // With neither channel active the radio buttons were hidden, so Channel is kept as is, but
        // Save still runs.
        if (_stableActive || _betaActive)
            _settings.Channel = rbBetaPref.Checked ? "beta" : "stable";

        _settings.Save();
        DialogResult = DialogResult.OK;
        Close();
    }

    private void btnCancel_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void SetV2CControlsEnabled(bool enabled)
    {
        btnApplyV2C.Enabled = enabled;
        btnRefresh.Enabled = enabled;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }
}
