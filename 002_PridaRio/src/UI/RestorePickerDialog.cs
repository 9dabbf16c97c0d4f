/*
 * Shows a fixed-size picker with one label per catalog entry, in the order the list was passed, so
 * a row index is also an index into `_entries`. It closes in one of three ways: OK with
 * `SelectedFolder` set, OK with `BrowseRequested` set and no folder, or Cancel. Because both
 * Restore and Browse return OK, the caller must check `BrowseRequested` before using
 * `SelectedFolder`.
 */
using System.Drawing;
using System.Windows.Forms;
using PridaRio.Engine;

namespace PridaRio.UI;

/// <summary>Lets the user pick a registry backup (or browse for one) to restore.</summary>
internal sealed class RestorePickerDialog : Form
{
    private readonly ListBox _list = new();
    /// <summary>
    /// Parallel to `_list.Items`: row i describes `_entries[i]`, so neither may be reordered or
    /// filtered without the other.
    /// </summary>
    private readonly List<BackupCatalogEntry> _entries;
    private readonly Button _restore = new();
    private readonly Button _browse = new();
    private readonly Button _cancel = new();

    /// <summary>The chosen backup folder when the dialog closes with OK; otherwise null (use BrowseRequested).</summary>
    public string? SelectedFolder { get; private set; }

    /// <summary>True when the user asked to pick the folder manually.</summary>
    public bool BrowseRequested { get; private set; }

    public RestorePickerDialog(List<BackupCatalogEntry> entries)
    {
        _entries = entries;
        BuildLayout();
        ApplyTheme();
        foreach (var e in _entries) _list.Items.Add(Messages.BackupLabel(e));
        // The first entry passed in is preselected. With an empty list nothing is selected and
        // Restore stays disabled.
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
        UpdateRestoreButton();
    }

    private void BuildLayout()
    {
        Text = "Ripristina da un backup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(560, 320);
        AutoScaleMode = AutoScaleMode.Dpi;

        var title = new Label
        {
            Text = "Seleziona un backup da ripristinare (le voci [annulla] annullano un ripristino):",
            Location = new Point(12, 10),
            Size = new Size(536, 20),
            TextAlign = ContentAlignment.MiddleLeft
        };

        _list.Location = new Point(12, 34);
        _list.Size = new Size(536, 232);
        _list.BorderStyle = BorderStyle.FixedSingle;
        // Keeps the exact 232-pixel height instead of shrinking the box to a whole number of rows.
        _list.IntegralHeight = false;
        _list.Font = new Font("Consolas", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
        _list.SelectedIndexChanged += (_, _) => UpdateRestoreButton();
        // Double-click goes through the same guarded `Accept` path as the button.
        _list.DoubleClick += (_, _) => Accept();

        _restore.Text = "&Ripristina";
        _restore.Location = new Point(12, 278);
        _restore.Size = new Size(140, 30);
        _restore.Click += (_, _) => Accept();

        _browse.Text = "&Sfoglia…";
        _browse.Location = new Point(300, 278);
        _browse.Size = new Size(120, 30);
        // Closes with OK but leaves `SelectedFolder` null, signalling that the caller should ask
        // for a folder itself.
        _browse.Click += (_, _) => { BrowseRequested = true; DialogResult = DialogResult.OK; Close(); };

        _cancel.Text = "&Annulla";
        _cancel.Location = new Point(428, 278);
        _cancel.Size = new Size(120, 30);
        _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        // Enter runs `Accept` and Esc cancels.
        AcceptButton = _restore;
        CancelButton = _cancel;
        title.ForeColor = DesignColors.OnSurfaceVariant;
        title.BackColor = DesignColors.Surface;
        Controls.AddRange(new Control[] { title, _list, _restore, _browse, _cancel });
    }

    private void ApplyTheme()
    {
        BackColor = DesignColors.Surface;
        _list.BackColor = DesignColors.SurfaceContainerLow;
        _list.ForeColor = DesignColors.OnSurfaceVariant;
        DesignStyle.StyleActiveButton(_restore);
        DesignStyle.StyleDarkButton(_browse);
        DesignStyle.StyleDarkButton(_cancel);
    }

    /// <summary>
    /// Restore is enabled only while a row is selected.
    /// </summary>
    private void UpdateRestoreButton() => _restore.Enabled = _list.SelectedIndex >= 0;

    private void Accept()
    {
        var i = _list.SelectedIndex;
        // Returns without closing when nothing is selected (-1) or the row has no matching entry.
        if (i < 0 || i >= _entries.Count) return;
        SelectedFolder = _entries[i].Folder;
        DialogResult = DialogResult.OK;
        Close();
    }
}
