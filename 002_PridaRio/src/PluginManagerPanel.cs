/*
 * Shows the plugin registrations and Yak packages that PluginInventory finds for one Rhino
 * installation, and lets the user check removable rows and delete them through PluginRemover.
 * LoadAsync scans on a worker thread and caches the result in _inventory. FillList then rebuilds
 * the ListView from that cache, tagging each row with its PluginItem or YakPackageItem. The check
 * rules, the selection buttons and RemoveSelectedAsync all read those tags. Removal asks for
 * confirmation, then EnsureRhinoClosed, runs PluginRemover, raises PluginsChanged and rescans.
 * SetBusy uses the progress bar's visibility as the shared busy flag that UpdateRemoveButton
 * reads.
 */
using PridaRio.Engine;
using PridaRio.UI;

namespace PridaRio;

/// <summary>
/// Scheda Plugin: elenca le registrazioni PlugIns (RHS) e i pacchetti Yak di una versione di Rhino
/// e rimuove quelli selezionati.
/// </summary>
internal sealed class PluginManagerPanel : UserControl
{
    /// <summary> Verifica che Rhino sia chiuso; ritorna false se l'utente non chiude e annulla. </summary>
    public Func<bool> EnsureRhinoClosed { get; set; } = () => true;

    /// <summary> Rhino agganciato a questa scheda; pilota rimozione e ripristino del panel. </summary>
    public RhinoInstallInfo? Rhino => _inventory?.Rhino;

    /// <summary> Inventario attuale, se caricato. </summary>
    private PluginInventory? _inventory;

    /// <summary> True mentre riempiamo la lista: ItemCheck non applica la logica di selezione. </summary>
    private bool _filling;

    /// <summary>
    /// The controls are created here and given fixed pixel positions in BuildLayout, with no
    /// docking or anchoring.
    /// </summary>
    private readonly CheckBox chkShowMcNeel = new();
    private readonly Button btnRefresh = new();
    private readonly Button btnSelectAll = new();
    private readonly Button btnNorviren = new();
    private readonly Button btnNone = new();
    private readonly ListView lstPlugins = new();
    private readonly ProgressBar pbPlugins = new();
    private readonly Label lblPlugins = new();
    private readonly Button btnRemove = new();
    private readonly Button btnRestore = new();
    private readonly ToolTip _tip = new();

    /// <summary> Apertura per scegliere cosa ripristinare e in quale versione applicare. </summary>
    public event EventHandler? RestoreRequested;

    /// <summary> Busy espone lo stato di rimozione al form. </summary>
    public event EventHandler<bool>? BusyChanged;

    /// <summary> Plugin rimossi. </summary>
    public event EventHandler? PluginsChanged;

    /// <summary> Impostato a false dopo ogni scansione completata. </summary>
    public bool Stale { get; set; }

    /// <summary>
    /// The list stays empty with a prompt in the label until the host calls LoadAsync.
    /// </summary>
    public PluginManagerPanel()
    {
        BuildLayout();
        ApplyTheme();
    }

    private void BuildLayout()
    {
        chkShowMcNeel.Text = "Mostra plugin McNeel";
        chkShowMcNeel.Location = new Point(8, 10);
        chkShowMcNeel.Size = new Size(170, 24);
        // Toggling the filter rebuilds the rows from the cached inventory without rescanning;
        // before the first successful scan FillList returns at once.
        chkShowMcNeel.CheckedChanged += (_, _) => FillList();

        btnRefresh.Text = "Aggiorna";
        btnRefresh.Location = new Point(204, 8);
        btnRefresh.Size = new Size(100, 28);
        // Rhino comes from _inventory, so Refresh does nothing before a successful scan or after a
        // failed one, because a failed scan nulls _inventory.
        btnRefresh.Click += async (_, _) => { if (Rhino is not null) await LoadAsync(Rhino); };

        btnSelectAll.Text = "Seleziona tutto";
        btnSelectAll.Location = new Point(312, 8);
        btnSelectAll.Size = new Size(112, 28);
        // Even "select all" goes through SetChecks, so non-removable rows and HKLM plugin rows
        // stay unchecked.
        btnSelectAll.Click += (_, _) => SetChecks(_ => true);
        _tip.SetToolTip(btnSelectAll, "Le registrazioni HKLM (tutti gli utenti del computer) non vengono selezionate:\n"
            + "vanno spuntate una a una dopo \"Riavvia come amministratore\".");

        btnNorviren.Text = "Solo Norviren";
        btnNorviren.Location = new Point(432, 8);
        btnNorviren.Size = new Size(112, 28);
        // Checks only removable Norviren rows that are not HKLM registrations and unchecks every
        // other row.
        btnNorviren.Click += (_, _) => SetChecks(c => c == PluginCategory.Norviren);

        btnNone.Text = "Nessuno";
        btnNone.Location = new Point(552, 8);
        btnNone.Size = new Size(96, 28);
        btnNone.Click += (_, _) => SetChecks(_ => false);

        // Lista dei plugin e dei pacchetti Yak, con il contenuto di ciascun pacchetto in tooltip.
        lstPlugins.Name = "lstPlugins";
        lstPlugins.Location = new Point(8, 44);
        lstPlugins.Size = new Size(640, 240);
        lstPlugins.View = View.Details;
        lstPlugins.CheckBoxes = true;
        lstPlugins.FullRowSelect = true;
        lstPlugins.ShowItemToolTips = true;
        lstPlugins.ShowGroups = false;
        lstPlugins.BorderStyle = BorderStyle.None;
        lstPlugins.Columns.Add("Nome", 250);
        lstPlugins.Columns.Add("Produttore", 125);
        lstPlugins.Columns.Add("Tipo", 75);
        lstPlugins.Columns.Add("Origine", 95);
        lstPlugins.Columns.Add("Stato", 75);
        // ItemCheck fires before the state changes and can veto it; ItemChecked fires afterwards
        // and only refreshes the Remove button.
        lstPlugins.ItemCheck += lstPlugins_ItemCheck;
        lstPlugins.ItemChecked += (_, _) => UpdateRemoveButton();
        // Clicking a header installs _sorter; FillList removes it again so a rebuild keeps the
        // category order.
        lstPlugins.ColumnClick += lstPlugins_ColumnClick;

        pbPlugins.Location = new Point(8, 292);
        pbPlugins.Size = new Size(640, 8);
        pbPlugins.Style = ProgressBarStyle.Continuous;

        lblPlugins.Name = "lblPlugins";
        lblPlugins.Text = "Seleziona una versione e clicca Scansiona.";
        lblPlugins.Location = new Point(8, 306);
        lblPlugins.Size = new Size(640, 58);
        lblPlugins.TextAlign = ContentAlignment.TopLeft;

        btnRemove.Name = "btnRemove";
        btnRemove.Text = "Rimuovi selezionati";
        btnRemove.Location = new Point(8, 368);
        btnRemove.Size = new Size(200, 30);
        // Stays disabled until UpdateRemoveButton finds at least one checked row while the panel
        // is not busy.
        btnRemove.Enabled = false;
        btnRemove.Click += async (_, _) => await RemoveSelectedAsync();

        btnRestore.Name = "btnPanelRestore";
        btnRestore.Text = "Ripristina…";
        btnRestore.Location = new Point(220, 368);
        btnRestore.Size = new Size(200, 30);
        // The panel performs no restore itself; the button only forwards RestoreRequested to the
        // host.
        btnRestore.Visible = false;
        btnRestore.Click += (_, _) => RestoreRequested?.Invoke(this, EventArgs.Empty);

        Controls.AddRange(new Control[]
        {
            chkShowMcNeel, btnRefresh, btnSelectAll, btnNorviren, btnNone,
            lstPlugins, pbPlugins, lblPlugins, btnRemove, btnRestore,
        });
    }

    private void ApplyTheme()
    {
        BackColor = DesignColors.Surface;
        DesignStyle.StyleCheckBox(chkShowMcNeel);
        chkShowMcNeel.BackColor = DesignColors.Surface;
        foreach (var b in new[] { btnRefresh, btnSelectAll, btnNorviren, btnNone, btnRestore })
            DesignStyle.StyleDarkButton(b);
        DesignStyle.StyleActiveButton(btnRemove);

        lstPlugins.BackColor = DesignColors.SurfaceContainerLow;
        lstPlugins.ForeColor = DesignColors.OnSurfaceVariant;
        pbPlugins.BackColor = DesignColors.SurfaceContainerLow;
        pbPlugins.ForeColor = DesignColors.PrimaryFixed;
        DesignStyle.StyleBodyLabel(lblPlugins);
        lblPlugins.BackColor = DesignColors.Surface;
    }

    /// <summary>
    /// Carica e mostra l'inventario della versione indicata.
    /// </summary>
    public async Task LoadAsync(RhinoInstallInfo rhino)
    {
        // Disables input and shows the marquee before the scan, so Refresh cannot start a second
        // scan at the same time.
        SetBusy(true, $"Scansione plugin Rhino {rhino.Version}…");
        try
        {
            // Task.Run with an async delegate unwraps to the inventory, so the scan runs off the
            // UI thread and the await resumes on the UI thread, where FillList may touch controls.
            _inventory = await Task.Run(() => PluginInventory.ScanAsync(rhino));
            // Cleared only on success; a failed scan leaves Stale as the host set it.
            Stale = false;
            FillList();
        }
        catch (Exception ex)
        {
            // Dropping the inventory also makes Rhino null, so Refresh and FillList do nothing
            // until a new LoadAsync call succeeds.
            _inventory = null;
            lstPlugins.Items.Clear();
            lblPlugins.Text = "Errore durante la scansione: " + ex.Message;
        }
        finally
        {
            // Passes null text so the error message or the FillList summary stays in the label.
            SetBusy(false, null);
        }
    }

    /// <summary> Riempie la lista dall'inventario, applicando il filtro McNeel e il raggruppamento per categoria. </summary>
    private void FillList()
    {
        if (_inventory is null)
            return;

        // Preserva le spunte fra una rilettura e l'altra (inclusa la lettura dopo la rimozione):
        // gli item nuovi vengono ricreati, quindi le spunte sono identificate per Tag.
        var checkedTags = lstPlugins.CheckedItems.Cast<ListViewItem>()
            .Select(i => i.Tag).ToHashSet();

        var showMcNeel = chkShowMcNeel.Checked;
        // While set, ItemCheck does not veto, so AddRow can restore checks freely.
        _filling = true;
        lstPlugins.BeginUpdate();
        try
        {
            lstPlugins.Items.Clear();
            // Without a sorter the rows keep insertion order; the user's column sort is lost until
            // the next header click.
            lstPlugins.ListViewItemSorter = null;   // mentre riempiamo non ordiniamo

            // Ordine di visualizzazione stabile: prima le categorie rimovibili, poi quelle protette.
            ReadOnlySpan<PluginCategory> order = [PluginCategory.Norviren, PluginCategory.ThirdParty, PluginCategory.McNeel];
            // Within each category, Yak packages come first, then standalone plugins ordered by
            // hive and then by name, ignoring case.
            foreach (var category in order)
            {
                if (category == PluginCategory.McNeel && !showMcNeel)
                    continue;

                foreach (var pkg in _inventory.Packages.Where(p => p.Category == category))
                    AddRow(PackageRow(pkg), pkg, pkg.Removable, checkedTags);

                foreach (var p in _inventory.StandalonePlugins.Where(p => p.Category == category)
                                            .OrderBy(p => p.Hive).ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase))
                    AddRow(PluginRow(p), p, p.Removable, checkedTags);
            }
        }
        finally
        {
            // In finally so that a failing row still ends the update batch and clears _filling,
            // which would otherwise leave the veto off for good.
            lstPlugins.EndUpdate();
            _filling = false;
            FitColumns();
        }

        // Counts only rows actually shown, so hidden McNeel items never add to the removable
        // count.
        var removable = lstPlugins.Items.Cast<ListViewItem>().Count(i => IsRemovable(i.Tag));
        var version = _inventory.Rhino.Version;
        var protectedRecords = _inventory.StandalonePlugins.Count(p => p.NeedsAdmin);
        // Counted over all of _inventory.Plugins, not over the visible rows.
        var protectedShown = _inventory.Plugins.Count(p => p.Category != PluginCategory.McNeel && p.Status is PluginStatus.Migrated or PluginStatus.Incompatible);
        // Example: with the filter off, 3 McNeel registrations and 1 McNeel package give 4; if
        // nothing else is listed, the label reports 4 hidden McNeel plugins.
        var mcNeelHidden = showMcNeel
            ? 0
            : _inventory.Plugins.Count(p => p.Category == PluginCategory.McNeel) +
              _inventory.Packages.Count(p => p.Category == PluginCategory.McNeel);
        // An empty list gets one of two short messages; otherwise the label shows totals, then an
        // HKLM hint when admin is needed, then a note when HKCU belongs to a different account
        // than the launching user.
        lblPlugins.Text = lstPlugins.Items.Count == 0
            ? mcNeelHidden > 0
                ? $"Rhino {version}: nessun plugin non-McNeel. {mcNeelHidden} plugin McNeel nascosti "
                  + "(spunta \"Mostra plugin McNeel\")."
                : $"Rhino {version}: nessun plugin trovato."
            : $"Rhino {version}: {_inventory.Plugins.Count} registrazioni, "
              + $"{_inventory.Packages.Count} pacchetti Yak, {removable} elementi rimovibili"
              + (protectedShown > 0 ? $", {protectedShown} migrati/incompatibili." : ".")
              + (protectedRecords > 0
                  ? $"\n{protectedRecords} registrazioni per tutti gli utenti (HKLM): "
                    + "usa \"Riavvia come amministratore\" per rimuoverle."
                  : string.Empty)
              + (Elevation.HkcuIsLaunchingUser ? string.Empty : "\nAmministratore con un altro account: modificabili solo le registrazioni HKLM.");

        // Restored checks may enable Remove without any ItemChecked event that runs while the list
        // is being filled.
        UpdateRemoveButton();
    }

    /// <summary>
    /// Non-removable rows are greyed and never checked here; a removable row is checked again when
    /// any previously checked tag points to the same target.
    /// </summary>
    private void AddRow(ListViewItem item, object tag, bool removable, HashSet<object?> checkedTags)
    {
        item.Tag = tag;
        if (!removable)
            item.ForeColor = DesignColors.SurfaceBright;
        else
            item.Checked = checkedTags.Any(t => SameTarget(t, tag));
        lstPlugins.Items.Add(item);
    }

    /// <summary> Una riga per pacchetto Yak: categoria del pacchetto, produttore del plugin principale. </summary>
    private static ListViewItem PackageRow(YakPackageItem pkg)
    {
        // Falls back from the package authors to the first non-empty vendor among its plugins, and
        // then to an empty string.
        var authors = pkg.Authors.Length > 0
            ? pkg.Authors
            : pkg.Plugins.Select(p => p.Vendor).FirstOrDefault(v => v.Length > 0) ?? string.Empty;
        // A machine-wide package shows as protected even when it was also installed via Yak.
        var state = pkg.MachineWide ? "Protetto" : pkg.InstalledViaYak ? "Installato" : "Non in Yak";
        var item = new ListViewItem([$"[Yak] {pkg.Id} ({pkg.Plugins.Count} plugin)",
                                     authors, CategoryText(pkg.Category),
                                     pkg.MachineWide ? "Yak (macchina)" : "Yak", state]);
        // The tooltip lists each contained plugin with its status, or a placeholder when none are
        // registered, and adds the protection reason when there is one.
        item.ToolTipText = (pkg.Plugins.Count > 0
                               ? string.Join(Environment.NewLine, pkg.Plugins.Select(p => p.Name + " — " + StatusText(p)))
                               : "Nessun plugin registrato per questo pacchetto.")
                           + (PackageProtectedReason(pkg) is { } reason ? Environment.NewLine + "Non rimovibile: " + reason : string.Empty);
        return item;
    }

    private static ListViewItem PluginRow(PluginItem p)
    {
        // Rows without a name show the GUID; the status column shows "Richiede admin" in place of
        // the normal status when admin rights are needed.
        var item = new ListViewItem(
        [
            p.Name.Length > 0 ? p.Name : p.Guid,
            p.Vendor,
            CategoryText(p.Category),
            SourceText(p.Source) + (p.Hive == PluginHive.LocalMachine ? " (HKLM)" : string.Empty),
            p.NeedsAdmin
                ? "Richiede admin"
                : StatusText(p),
        ]);

        // The triple brace escape wraps the GUID in literal braces, so GUID abc shows as {abc}.
        item.ToolTipText = $"{{{p.Guid}}}{Environment.NewLine}{(p.FileName.Length > 0 ? p.FileName : "(nessun FileName)")}{Environment.NewLine}Stato: {StatusText(p)}"
                           + (ProtectedReason(p) is { } reason ? Environment.NewLine + "Non rimovibile: " + reason : string.Empty);
        return item;
    }

    /// <summary> Motivo per cui il pacchetto Yak non è rimovibile, per il tooltip: null se lo è. </summary>
    private static string? PackageProtectedReason(YakPackageItem pkg)
    {
        // Checks run in order: removable, McNeel package, machine-wide package, otherwise a
        // generic protected package.
        if (pkg.Removable)
            return null;
        if (pkg.Category == PluginCategory.McNeel)
            return "pacchetto McNeel";
        return pkg.MachineWide ? "pacchetto Yak per tutti gli utenti (installazione macchina)" : "pacchetto protetto";
    }

    /// <summary> Motivo per cui la riga non è rimovibile, per il tooltip: null se lo è. </summary>
    private static string? ProtectedReason(PluginItem p)
    {
        // The McNeel and machine Yak reasons win over hive reasons; the last fallback asks
        // PluginHives why the hive cannot be written.
        if (p.Removable)
            return null;
        if (p.Category == PluginCategory.McNeel)
            return "plugin McNeel";
        if (p.Source == PluginSource.MachineYak)
            return "pacchetto Yak per tutti gli utenti";
        return p.NeedsAdmin
            ? "registrazione per tutti gli utenti (HKLM) — riavvia come amministratore"
            : PluginHives.CannotWriteReason(p.Hive);
    }

    // ----- Interazione ------------------------------------------------------

    /// <summary> Una riga non rimovibile non può essere spuntata, né a mano né in batch. </summary>
    private void lstPlugins_ItemCheck(object? sender, ItemCheckEventArgs e)
    {
        // Skipped during FillList, where AddRow has already applied the same rule.
        if (_filling)
            return;
        // e.Index indexes the current Items collection, which is valid after a column sort because
        // the sort reorders that collection.
        var tag = lstPlugins.Items[e.Index].Tag;
        if (!IsRemovable(tag))
            e.NewValue = CheckState.Unchecked;
    }

    private readonly RowComparer _sorter = new();

    private void lstPlugins_ColumnClick(object? sender, ColumnClickEventArgs e)
    {
        // Clicking the same column flips the direction; a new column always starts ascending.
        if (_sorter.Column == e.Column)
            _sorter.Order = _sorter.Order == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
        else
        {
            _sorter.Column = e.Column;
            _sorter.Order = SortOrder.Ascending;
        }
        lstPlugins.ListViewItemSorter = _sorter;
        lstPlugins.Sort();
    }

    /// <summary>
    /// Ridimensiona le colonne al contenuto (AutoSize, senza ridurre sotto la larghezza già usata),
    /// in modo da vedere nome e vendor per intero.
    /// </summary>
    private void FitColumns()
    {
        // Auto-sizing needs a window handle and has nothing to measure on an empty list.
        if (lstPlugins.Items.Count == 0 || !lstPlugins.IsHandleCreated)
            return;
        lstPlugins.BeginUpdate();
        foreach (ColumnHeader col in lstPlugins.Columns)
        {
            // A width of -1 sizes the column to its longest item and -2 to its header; the larger
            // one is kept, so content 180 and header 90 give 180.
            col.Width = -1;
            var contentWidth = col.Width;
            col.Width = -2;
            col.Width = Math.Max(contentWidth, col.Width);
        }
        lstPlugins.EndUpdate();
    }

    /// <summary>
    /// A row is checked only when it is removable, is not an HKLM plugin registration and its
    /// category passes the predicate; every other row is explicitly unchecked.
    /// </summary>
    private void SetChecks(Func<PluginCategory, bool> predicate)
    {
        lstPlugins.BeginUpdate();
        foreach (ListViewItem item in lstPlugins.Items)
            item.Checked = IsRemovable(item.Tag)
                           && item.Tag is not PluginItem { Hive: PluginHive.LocalMachine }   // HKLM: dopo l'elevazione, una per una
                           && predicate(CategoryOf(item.Tag));
        lstPlugins.EndUpdate();
        UpdateRemoveButton();
    }

    private void UpdateRemoveButton()
    {
        // The visible progress bar marks a scan or removal in progress, so SetBusy must change it
        // before calling this.
        btnRemove.Enabled = lstPlugins.CheckedItems.Count > 0 && !pbPlugins.Visible;
    }

    /// <summary>
    /// "Rimuovi selezionati": rimuove le registrazioni e i pacchetti Yak spuntati, dopo conferma
    /// esplicita e con Rhino chiuso.
    /// </summary>
    private async Task RemoveSelectedAsync()
    {
        // Checked rows carry PluginItem or YakPackageItem tags; any other tag is ignored.
        if (_inventory is null)
            return;

        var plugins = new List<PluginItem>();
        var packages = new List<YakPackageItem>();
        foreach (ListViewItem item in lstPlugins.CheckedItems)
        {
            if (item.Tag is PluginItem plugin)
                plugins.Add(plugin);
            else if (item.Tag is YakPackageItem package)
                packages.Add(package);
        }
        if (plugins.Count + packages.Count == 0)
            return;

        // Confirmation comes before the Rhino check, and declining either one returns with nothing
        // changed.
        if (!Confirm(plugins, packages))
            return;
        if (!EnsureRhinoClosed())
            return;

        // The log is created first so that its path can appear in the error messages below.
        var log = FileLog.Create("plugins");
        var rhino = _inventory.Rhino;

        SetBusy(true, "Rimozione in corso…");
        PluginRemovalResult result;
        try
        {
            result = await Task.Run(() => PluginRemover.RemoveAsync(rhino, plugins, packages, log));
        }
        catch (Exception ex)
        {
            // The catch already clears the busy state with error text, so the finally sees the
            // progress bar hidden and does not call SetBusy again.
            log.Report($"[Plugins] Unexpected error: {ex}");
            SetBusy(false, "Errore imprevisto durante la rimozione. Dettagli: " + log.FilePath);
            MessageBox.Show("Errore imprevisto durante la rimozione:\n" + ex.Message + "\n\nDettagli: " + log.FilePath,
                            "Norviren.net Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        finally
        {
            // On success this clears the busy state with null text before the summary is built.
            if (pbPlugins.Visible)
                SetBusy(false, null);
        }

        // Raised after every completed remover call, even when nothing was changed or some items
        // failed.
        PluginsChanged?.Invoke(this, EventArgs.Empty);
        var summary = result.SkippedReason is not null
            ? "Nessuna modifica: " + Messages.Reason(result.SkippedReason) + "."
            : $"Rimosse {result.KeysDeleted} chiavi, disinstallati {result.PackagesUninstalled} pacchetti Yak.";

        // The rescan keeps checks on rows that still exist, and its label text is then replaced by
        // the removal summary.
        await LoadAsync(_inventory.Rhino);
        lblPlugins.Text = summary;

        // The warning appears only for a failure or for refused items; otherwise the label summary
        // is the only feedback.
        if (!result.Success || result.Refused.Count > 0)
        {
            MessageBox.Show(
                summary
                + (result.Refused.Count > 0 ? $"\n\nProtetti (non rimossi): {result.Refused.Count}" : string.Empty)
                + (result.Failed.Count > 0 ? "\nErrori: " + string.Join(", ", result.Failed) : string.Empty)
                + "\n\nDettagli: " + log.FilePath,
                "Norviren.net Cleaner", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary> Chiede conferma elencando i pacchetti Yak e le registrazioni da rimuovere. </summary>
    private bool Confirm(List<PluginItem> plugins, List<YakPackageItem> packages)
    {
        // Packages are listed before registrations; with 15 names, 12 bullets are shown followed
        // by a line with 3 more.
        var names = packages.Select(p => $"[Yak] {p.Id} ({p.Plugins.Count} plugin)")
            .Concat(plugins.Select(p => p.Name)).ToList();
        var list = string.Join("\n", names.Take(12).Select(n => "  • " + n))
                   + (names.Count > 12 ? $"\n  … e altri {names.Count - 12}" : string.Empty);
        // The note about uninstalling through yak appears only when at least one package was
        // installed via Yak.
        var yakWording = packages.Any(p => p.InstalledViaYak)
            ? "\n\nI pacchetti Yak vengono disinstallati con yak."
            : string.Empty;

        // Only RemoveSelectedAsync calls this, after its own null check on _inventory; only Yes
        // counts as consent.
        return MessageBox.Show(
            $"Rimuovere {names.Count} elementi da Rhino {_inventory!.Rhino.Version}?\n\n{list}\n\n"
            + "ATTENZIONE: l'operazione è definitiva. Non viene creato alcun backup e non è possibile "
            + "annullare o ripristinare.\n"
            + "Le impostazioni McNeel non vengono toccate."
            + (plugins.Any(p => p.Hive == PluginHive.LocalMachine)
                ? "\nLe registrazioni HKLM valgono per tutti gli utenti del computer."
                : string.Empty)
            + yakWording,
            "Norviren.net Cleaner", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    /// <summary>
    /// Disables every input except Remove, which UpdateRemoveButton sets from the new progress bar
    /// visibility; null text keeps the current label.
    /// </summary>
    private void SetBusy(bool busy, string? text)
    {
        foreach (Control c in new Control[] { btnRefresh, btnSelectAll, btnNorviren, btnNone, btnRestore, chkShowMcNeel, lstPlugins })
            c.Enabled = !busy;
        pbPlugins.Visible = busy;
        pbPlugins.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        if (text is not null)
            lblPlugins.Text = text;
        UpdateRemoveButton();
        BusyChanged?.Invoke(this, busy);
    }

    // ----- supporto ---------------------------------------------------------

    private static bool IsRemovable(object? tag) => tag switch
    {
        PluginItem p => p.Removable,
        YakPackageItem y => y.Removable,
        _ => false,
    };

    /// <summary>
    /// Any other tag counts as McNeel, and IsRemovable already rejects such rows.
    /// </summary>
    private static PluginCategory CategoryOf(object? tag) => tag switch
    {
        PluginItem p => p.Category,
        YakPackageItem y => y.Category,
        _ => PluginCategory.McNeel,
    };

    /// <summary> Due righe puntano allo stesso obiettivo: stessa registrazione RHS (stesso Hive+RegPath) o, per i pacchetti Yak, stesso Id. </summary>
    private static bool SameTarget(object? a, object? b) => (a, b) switch
    {
        (PluginItem x, PluginItem y) => x.RegPath.Equals(y.RegPath, StringComparison.OrdinalIgnoreCase) && x.Hive == y.Hive,
        (YakPackageItem x, YakPackageItem y) => x.Id.Equals(y.Id, StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>
    /// Every category other than McNeel and Norviren is shown as third party.
    /// </summary>
    private static string CategoryText(PluginCategory c) => c switch
    {
        PluginCategory.McNeel => "McNeel",
        PluginCategory.Norviren => "Norviren",
        _ => "Terze parti",
    };

    private static string SourceText(PluginSource s) => s switch
    {
        PluginSource.RhinoFolder => "Cartella Rhino",
        PluginSource.Yak => "Yak",
        PluginSource.MachineYak => "Yak (macchina)",
        PluginSource.AppDataPlugIns => "AppData Plug-ins",
        PluginSource.CommonFiles => "Common Files",
        PluginSource.NoFile => "—",
        _ => "Altro",
    };

    /// <summary>
    /// Migrated rows name the source version, so SourceVersion 8 shows "Migrato da R8"; any
    /// unlisted status shows its enum name.
    /// </summary>
    private static string StatusText(PluginItem p) => p.Status switch
    {
        PluginStatus.Ok => "OK",
        PluginStatus.FileMissing => "File mancante",
        PluginStatus.Orphan => "Orfano",
        PluginStatus.Migrated => $"Migrato da R{p.SourceVersion}",
        PluginStatus.Incompatible => "Incompatibile R9",
        _ => p.Status.ToString(),
    };

    /// <summary> Ordinamento della lista per colonna. </summary>
    private sealed class RowComparer : System.Collections.IComparer
    {
        /// <summary>
        /// Column is the index of the sub-item to compare; it is set by the header click handler.
        /// </summary>
        public int Column;
        public SortOrder Order = SortOrder.Ascending;

        public int Compare(object? a, object? b)
        {
            // Cells are compared as text, ignoring case, so "10" sorts before "9"; a missing item
            // or column counts as an empty string.
            var left = Cell((ListViewItem?)a);
            var right = Cell((ListViewItem?)b);
            var cmp = string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            // Descending order simply negates the ascending comparison.
            return Order == SortOrder.Descending ? -cmp : cmp;
        }

        private string Cell(ListViewItem? item) =>
            item is null || Column >= item.SubItems.Count ? string.Empty : item.SubItems[Column].Text;
    }
}
