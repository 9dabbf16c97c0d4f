/*
 * Runs a two-tab cleanup tool. On load it detects installations on a worker thread, fills the
 * version combo, and then either scans or switches to the plugin tab, depending on the constructor
 * arguments. A scan gathers migrated registrations, packages, folders and HKCU keys into ScanData
 * off the UI thread. FillTargets then turns them into checkable list items, each tagged with a
 * CleanupTarget. Removal and restore read those tags, ask for confirmation, wait until
 * EnsureRhinoClosed passes, do the work on a worker thread and rescan. The _busy flag, written
 * only through SetBusy, locks controls and blocks tab switching and closing, while _targetsStale
 * and pluginPanel.Stale mark which tab must reload when next shown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;

using PridaRio.Engine;
using PridaRio.UI;

using WinForms = System.Windows.Forms;

namespace PridaRio;

public partial class frmCleaner : System.Windows.Forms.Form
{
	/// <summary>
	/// btnElevate_Click passes these flags with their values to the elevated relaunch, so the new
	/// instance reopens on the same version and tab.
	/// </summary>
	internal const string GuiVersionFlag = "--gui-version";
	internal const string GuiTabFlag = "--gui-tab";
	/// <summary>
	/// Shared by the header label, the window caption and every message box.
	/// </summary>
	private const string Title = "Norviren.net Cleaner";

	/// <summary>
	/// Filled by frmCleaner_Load and stays empty until detection finishes.
	/// </summary>
	private List<RhinoInstallInfo> _rhinoInstalls = [];
	/// <summary>
	/// The install whose scan results fill lstTargets; while null, HasCheckedTargets is false and
	/// RunCleanupAsync returns without doing anything.
	/// </summary>
	private RhinoInstallInfo? _scannedRhino;
	/// <summary>
	/// Set when the plugin panel changes plugins or a restore runs; tabMain_SelectedIndexChanged
	/// then rescans the cleaner tab.
	/// </summary>
	private bool _targetsStale;
	/// <summary>
	/// Written only by SetBusy; read by the tab, close and check handlers to refuse actions while
	/// work is running.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Paths behind the two status links; a null value keeps its link hidden.
	/// </summary>
	private string? _lastBackupFolder;
	private string? _lastLogPath;
	/// <summary>
	/// Non-null makes the load step pick this version and then scan or switch tab by itself; null
	/// makes it prefer version 8.
	/// </summary>
	private readonly int? _initialVersion;
	private readonly bool _initialPluginsTab;

	internal frmCleaner(int? initialVersion, bool pluginsTab)
	{
		_initialVersion = initialVersion;
		_initialPluginsTab = pluginsTab;
		InitializeComponent();

		try
		{
			// Uses the executable's own associated icon for the window.
			this.Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
		}
		catch
		{
			// icona assente: si tiene quella di default
		}

		// The panel reuses the form's Rhino-running check and busy state, so work on the plugin
		// tab locks the same controls as cleanup, and any plugin change marks the scan list as
		// outdated.
		pluginPanel.EnsureRhinoClosed = EnsureRhinoClosed;
		pluginPanel.BusyChanged += (_, busy) => SetBusy(busy);
		pluginPanel.PluginsChanged += (_, _) => _targetsStale = true;
		this.FormClosing += frmCleaner_FormClosing;
		tabMain.Selecting += tabMain_Selecting;
		btnRestore.Visible = false; // reso obsoleto dalla sezione Backup della pagina Gestione plugin

		// Runs after InitializeComponent, so the elevation state can replace the designer's
		// description text.
		ApplyTheme();
		UpdateElevationUi();
	}

	/// <summary>
	/// Shows either the relaunch button or the admin label, which sit at the same position.
	/// HkcuIsLaunchingUser false means the process is elevated under a different account, so only
	/// HKLM entries can be changed.
	/// </summary>
	private void UpdateElevationUi()
	{
		btnElevate.Visible = !Elevation.IsElevated;
		lblAdmin.Visible = Elevation.IsElevated;
		lblAdmin.Text = Elevation.HkcuIsLaunchingUser
			? "Amministratore"
			: "Admin (altro account)";

		tipMain.SetToolTip(btnElevate, "Riavvia il Cleaner con diritti di amministratore per rimuovere le registrazioni\nper tutti gli utenti (HKLM), ad es. MIBERIO_Installer installato da un vecchio .rhi.");

		tipMain.SetToolTip(lblAdmin, Elevation.HkcuIsLaunchingUser
			? "Il Cleaner è in esecuzione come amministratore: HKCU e HKLM modificabili."
			: "Elevato con le credenziali di un altro account: HKCU e AppData non sono quelli\ndell'utente che ha avviato il Cleaner, quindi solo le registrazioni HKLM sono modificabili.");

		// Scudo del sistema (niente emoji) sul pulsante di elevazione.
		if (btnElevate.Visible && btnElevate.Image is null)
		{
			using System.Drawing.Icon shield = new(System.Drawing.SystemIcons.Shield, 16, 16);
			// Set only while Image is still null, so repeated calls do not stack bitmaps; ToBitmap
			// makes a copy before the using block disposes the icon.
			btnElevate.Image = shield.ToBitmap();
		}

		if (!Elevation.HkcuIsLaunchingUser)
		{
			lblDesc.Text = "Amministratore con un altro account: rimuove solo le registrazioni Rhino 9 per tutti\ngli utenti (HKLM). Plugin, file e chiavi dell'utente: avvia il Cleaner senza elevazione.";
		}
	}

	/// <summary>
	/// Builds the relaunch arguments. Example: version 8 selected on the plugin tab gives
	/// ["--gui-version", "8", "--gui-tab", "plugins"], with the version pair inserted ahead of the
	/// tab pair. If no version is selected, only the tab pair is sent.
	/// </summary>
	private void btnElevate_Click(object sender, EventArgs e)
	{
		// Il Cleaner elevato riparte dalla versione scelta e dalla scheda attiva.
		List<string> extraArgs =
		[
			GuiTabFlag,
			tabMain.SelectedTab == tabPlugins ? "plugins" : "cleaner"
		];
		if (cmbRhinoVersion.SelectedItem is RhinoInstallInfo selectedInstall)
		{
			extraArgs.InsertRange(0, [GuiVersionFlag, selectedInstall.Version.ToString()]);
		}

		// A true result means an elevated instance was started, so this one closes; false is
		// reported as a cancelled relaunch.
		if (Elevation.RelaunchElevated(extraArgs.ToArray()))
		{
			Close();
		}
		else
		{
			lblStatus.Text = "Riavvio come amministratore annullato.";
		}
	}

	/// <summary>Applica colori e stili del tema ai controlli.</summary>
	private void ApplyTheme()
	{
		BackColor = DesignColors.Surface;

		lblHeader.BackColor = DesignColors.SurfaceContainerHigh;
		lblHeader.ForeColor = DesignColors.OnSurface;
		DesignStyle.StyleBodyLabel(lblDesc);
		lblDesc.BackColor = DesignColors.Surface;
		DesignStyle.StyleBodyLabel(lblVersionHdr);
		lblVersionHdr.BackColor = DesignColors.Surface;
		cmbRhinoVersion.BackColor = DesignColors.SurfaceContainerLow;
		cmbRhinoVersion.ForeColor = DesignColors.OnSurface;
		DesignStyle.StyleActiveButton(btnScan);
		DesignStyle.StyleDarkButton(btnElevate);
		DesignStyle.StyleBodyLabel(lblAdmin);
		lblAdmin.BackColor = DesignColors.Surface;
		tabCleaner.BackColor = DesignColors.Surface;
		tabPlugins.BackColor = DesignColors.Surface;

		DesignStyle.StyleSectionHeader(lblTargetsHdr);
		lstTargets.BackColor = DesignColors.SurfaceContainerLow;
		lstTargets.ForeColor = DesignColors.OnSurfaceVariant;
		pbMain.BackColor = DesignColors.SurfaceContainerLow;
		pbMain.ForeColor = DesignColors.PrimaryFixed;
		DesignStyle.StyleBodyLabel(lblStatus);
		lblStatus.BackColor = DesignColors.Surface;
		// Status text can hold paths and messages; turning mnemonics off shows an ampersand
		// literally instead of as an access-key underline.
		lblStatus.UseMnemonic = false;

		foreach (WinForms.LinkLabel link in new[] { linkBackup, linkLog })
		{
			link.BackColor = DesignColors.Surface;
			link.LinkColor = Color.FromArgb(209, 230, 240);
			link.ActiveLinkColor = DesignColors.OnSurface;
			link.Font = new Font("Segoe UI", 8.25F);
		}

		DesignStyle.StyleActiveButton(btnStart);
		DesignStyle.StyleDarkButton(btnRestore);
		DesignStyle.StyleDarkButton(btnClose);
	}

	/// <summary>
	/// Changes _busy, the controls and the cursor together. btnStart is left out of the loop
	/// because it also needs at least one checked target. Tab switching is blocked by
	/// tabMain_Selecting rather than by disabling tabMain.
	/// </summary>
	private void SetBusy(bool busy)
	{
		_busy = busy;
		foreach (System.Windows.Forms.Control control in new System.Windows.Forms.Control[]
		{
			btnScan, cmbRhinoVersion, btnElevate, btnRestore, btnClose, lstTargets
		})
		{
			control.Enabled = !busy;
		}
		btnStart.Enabled = !busy && HasCheckedTargets();
		this.UseWaitCursor = busy;
	}

	// Mentre un'operazione è in corso non si cambia scheda.
	private void tabMain_Selecting(object? sender, System.Windows.Forms.TabControlCancelEventArgs e)
	{
		// The tab cannot change while work is running, so the handlers that react to the selected
		// tab never see a switch in the middle of an operation.
		if (_busy)
		{
			e.Cancel = true;
		}
	}

	private void frmCleaner_FormClosing(object? sender, System.Windows.Forms.FormClosingEventArgs e)
	{
		// Also covers Esc, because btnClose is the form's CancelButton.
		if (_busy)
		{
			e.Cancel = true;
			System.Windows.Forms.MessageBox.Show("Operazione in corso: attendi che finisca prima di chiudere il Cleaner.", Title,
				System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
		}
	}

	/// <summary>Esegue l'operazione e mostra l'errore se va a vuoto, senza
	/// lasciare i pulsanti disabilitati per sempre.</summary>
	private async Task GuardAsync(string what, Func<Task> body)
	{
		// Every event handler runs its work through here, so an exception is written to a new
		// "error" log and reported instead of escaping an async void handler. SetBusy(false)
		// re-enables the controls that the failed step may have left disabled.
		try
		{
			await body();
		}
		catch (Exception ex)
		{
			FileLog log = FileLog.Create("error", null, null);
			log.Report($"[{what}] {ex}");
			SetBusy(false);
			lblStatus.Text = "Errore imprevisto durante " + what + ".";
			System.Windows.Forms.MessageBox.Show(
				$"Errore imprevisto durante {what}:\n{ex.Message}\n\nDettagli: {log.FilePath}",
				Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
		}
	}

	/// <summary>
	/// Load step: detect installs, select one, set the controls, then possibly act on the
	/// constructor arguments.
	/// </summary>
	private async void frmCleaner_Load(object? sender, EventArgs e)
	{
		await GuardAsync("l'avvio", async () =>
		{
			lblStatus.Text = "Rilevamento installazioni Rhino…";
			// Detection runs on the thread pool; the await resumes on the UI thread, so the combo
			// can be filled directly afterwards.
			_rhinoInstalls = await Task.Run(RhinoDetector.Detect);

			cmbRhinoVersion.Items.Clear();
			foreach (RhinoInstallInfo install in _rhinoInstalls)
			{
				cmbRhinoVersion.Items.Add(install);
			}

			// Picks the requested version, or 8 when none was requested. Example: installs 7 and 9
			// with no request match nothing and there are two of them, so nothing is selected; a
			// lone install 7 is selected through SelectedIndex = 0.
			RhinoInstallInfo? preferred = _rhinoInstalls.FirstOrDefault(r => r.Version == (_initialVersion ?? 8));
			if (preferred is not null)
			{
				cmbRhinoVersion.SelectedItem = preferred;
			}
			else if (_rhinoInstalls.Count == 1)
			{
				cmbRhinoVersion.SelectedIndex = 0;
			}

			bool haveInstalls = _rhinoInstalls.Count > 0;
			btnScan.Enabled = haveInstalls;
			cmbRhinoVersion.Enabled = haveInstalls;
			btnStart.Enabled = false;
			lblStatus.Text = haveInstalls
				? "Seleziona una versione e clicca Scansiona."
				: "Nessuna installazione Rhino trovata: scansione non disponibile.";

			// Scelta della versione fatta dal terminale O ripristinata dopo l'auto-
			// elevazione: il Cleaner riparte da lì, come se l'utente avesse scelto.
			if (_initialVersion is not null && cmbRhinoVersion.SelectedItem is RhinoInstallInfo initial)
			{
				if (_initialPluginsTab)
				{
					// Switching to the plugin tab raises SelectedIndexChanged, whose handler loads
					// the panel for the selected version.
					this.tabMain.SelectedTab = this.tabPlugins;
				}
				else
				{
					await ScanTargetsAsync(initial);
				}
			}
		});
	}

	private async void btnScan_Click(object? sender, EventArgs e) =>
		await GuardAsync("la scansione", async () =>
		{
			// Scans whichever tab is active: the plugin panel loads its own list, and the cleaner
			// tab gets a target scan.
			if (cmbRhinoVersion.SelectedItem is not RhinoInstallInfo rhino)
			{
				System.Windows.Forms.MessageBox.Show("Seleziona una versione di Rhino.", Title,
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
				return;
			}

			if (tabMain.SelectedTab == tabPlugins)
			{
				await pluginPanel.LoadAsync(rhino);
			}
			else
			{
				await ScanTargetsAsync(rhino);
			}
		});

	// Cambiando scheda si aggiorna ciò che quella scheda mostra: Gestione plugin
	// se la versione è cambiata, Pulizia Norviren se la scansione è obsoleta.
	private async void tabMain_SelectedIndexChanged(object? sender, EventArgs e) =>
		await GuardAsync("la scansione", async () =>
		{
			// The plugin refresh does nothing unless the plugin tab is active. The cleaner tab
			// rescans only if a version was scanned before and something has made that scan
			// outdated since.
			await RefreshPluginPanelIfStaleAsync();
			if (tabMain.SelectedTab == tabCleaner && _targetsStale && _scannedRhino is not null)
			{
				await ScanTargetsAsync(_scannedRhino);
			}
		});

	// Cambiando versione la scansione mostrata non vale più; la pagina
	// Gestione plugin si ricarica se è quella attiva.
	private async void cmbRhinoVersion_SelectedIndexChanged(object? sender, EventArgs e) =>
		await GuardAsync("la scansione", async () =>
		{
			// A cleared selection also counts as a change, because null differs from the scanned
			// version, so the old list is dropped.
			if (_scannedRhino is not null &&
				(cmbRhinoVersion.SelectedItem as RhinoInstallInfo)?.Version != _scannedRhino.Version)
			{
				lstTargets.Items.Clear();
				_scannedRhino = null;
				btnStart.Enabled = false;
				lblStatus.Text = "Versione cambiata: clicca Scansiona.";
			}

			await RefreshPluginPanelIfStaleAsync();
		});

	// Ricarica la pagina Gestione plugin solo se è attiva e mostra un'altra
	// versione o è obsoleta.
	private async Task RefreshPluginPanelIfStaleAsync()
	{
		// Reloads only when the plugin tab is visible, a version is selected, and the panel shows
		// another version or is marked stale.
		if (tabMain.SelectedTab != tabPlugins)
		{
			return;
		}

		if (cmbRhinoVersion.SelectedItem is not RhinoInstallInfo selected)
		{
			return;
		}

		if (pluginPanel.Rhino?.Version == selected.Version && !pluginPanel.Stale)
		{
			return;
		}

		await pluginPanel.LoadAsync(selected);
	}

	private async void pluginPanel_RestoreRequested(object? sender, EventArgs e) =>
		await GuardAsync("il ripristino", async () =>
		{
			// The panel reloads after RestoreAsync even when the user cancelled the restore, as
			// long as it already has a version.
			await RestoreAsync();
			if (pluginPanel.Rhino is not null)
			{
				await pluginPanel.LoadAsync(pluginPanel.Rhino);
			}
		});

	/// <summary>Scansione per la pagina di Pulizia Norviren (utente + HKLM).</summary>
	private static async Task<ScanData> CollectAsync(RhinoInstallInfo rhino, bool userProfile)
	{
		// Static and free of controls because it runs on the thread pool. When userProfile is
		// false, only HKLM migrated registrations are gathered, so for versions below 9 the result
		// is empty.
		ScanData data = new();
		// Registrazioni migrate o incompatibili: solo da Rhino 9.
		if (rhino.Version >= 9)
		{
			if (userProfile)
			{
				data.Migrated.AddRange(
					MigratedPluginDetector.Detect(rhino, PluginHive.CurrentUser));
			}

			data.Migrated.AddRange(
				MigratedPluginDetector.Detect(rhino, PluginHive.LocalMachine));
		}

		if (!userProfile)
		{
			return data; // elevato con un altro account: solo le registrazioni HKLM
		}

		// ConfigureAwait(false) keeps the rest of the collection off the UI thread, which is
		// possible because nothing here touches controls.
		data.Packages = await YakUninstaller.GetSmartPackageIdsAsync(rhino).ConfigureAwait(false);
		data.Folders.AddRange(FilesCleaner.FindSmartPluginFolders(rhino));
		data.Folders.AddRange(FilesCleaner.FindSmartPackageFolders(rhino));

		// Le chiavi HKCU già elencate come registrazioni migrate non si ripetono.
		HashSet<string> migratedKeys = new(
			data.Migrated
				.Where(m => m.Hive == PluginHive.CurrentUser)
				.Select(m => m.RegPath),
			StringComparer.OrdinalIgnoreCase);

		data.Keys = RegistryCleaner.FindSmartPluginKeys(rhino);
		data.Keys.RemoveAll(migratedKeys.Contains);

		return data;
	}

	private async Task ScanTargetsAsync(RhinoInstallInfo rhino)
	{
		SetBusy(true);
		HideStatusLinks();
		lstTargets.Items.Clear();
		lblStatus.Text = $"Scansione Rhino {rhino.Version}…";
		pbMain.Style = WinForms.ProgressBarStyle.Marquee;

		// Read on the UI thread and passed in, so the worker thread and FillTargets use the same
		// value.
		bool userProfile = Elevation.HkcuIsLaunchingUser;
		ScanData data;
		try
		{
			data = await Task.Run(() => CollectAsync(rhino, userProfile));
		}
		finally
		{
			pbMain.Style = WinForms.ProgressBarStyle.Continuous;
			pbMain.Value = 0;
			SetBusy(false);
		}

		// Reached only when collection succeeded; this records which version the list now
		// describes.
		_scannedRhino = rhino;
		_targetsStale = false;
		btnStart.Visible = true;

		lstTargets.BeginUpdate();
		try
		{
			FillTargets(rhino, data, userProfile);
		}
		finally
		{
			// These run in the finally block, so items added before any failure in FillTargets
			// still get tooltips and lose their checkboxes as needed.
			foreach (WinForms.ListViewItem item in lstTargets.Items)
			{
				// Le voci senza tooltip mostrano il proprio testo.
				if (string.IsNullOrEmpty(item.ToolTipText))
				{
					item.ToolTipText = item.Text.Trim();
				}
			}

			// Le voci informative (senza CleanupTarget) non hanno casella di spunta.
			foreach (WinForms.ListViewItem item in lstTargets.Items)
			{
				// Items without a CleanupTarget are informational; hiding their checkbox matches
				// lstTargets_ItemCheck, which refuses to check them.
				if (item.Tag is not CleanupTarget)
				{
					NativeListView.HideCheckBox(item);
				}
			}

			lstTargets.EndUpdate();
			FitTargetsColumn();
		}

		btnStart.Enabled = HasCheckedTargets();
	}

	private void lstTargets_ClientSizeChanged(object? sender, EventArgs e) => FitTargetsColumn();

	/// <summary>La colonna occupa tutta la larghezza dell'elenco (minimo 50 px).</summary>
	private void FitTargetsColumn()
	{
		if (lstTargets.Columns.Count > 0)
		{
			// Example: a client width of 640 gives a 636 px column, and a width of 30 gives the 50
			// px minimum.
			lstTargets.Columns[0].Width = Math.Max(lstTargets.ClientSize.Width - 4, 50);
		}
	}

	/// <summary>
	/// Builds the list in a fixed order: migrated registrations, then (only with the user profile)
	/// packages, folders, HKCU keys and finally the unchecked root key. It also writes the summary
	/// status.
	/// </summary>
	private void FillTargets(RhinoInstallInfo rhino, ScanData data, bool userProfile)
	{
		// Le registrazioni migrate si elencano anche da amministratore con un
		// altro account; quelle non scrivibili restano non spuntate.
		int blocked = 0;
		foreach (MigratedPluginEntry entry in data.Migrated)
		{
			bool machine = entry.Hive == PluginHive.LocalMachine;
			bool writable = PluginHives.CanWrite(entry.Hive);
			if (!writable)
			{
				blocked++;
			}

			// Example: SourceVersion 8 and TargetVersion 9 give "[R8→R9]"; any entry with an
			// incompatible framework gets the fixed label instead.
			string version = entry.Reason == MigrationReason.IncompatibleFramework
				? "[Incompatibile R9]"
				: $"[R{entry.SourceVersion}→R{entry.TargetVersion}]";
			// Entries that cannot be written are listed but start unchecked, show " — richiede
			// admin" and are counted in blocked for the status hint.
			WinForms.ListViewItem item = new("  " + version + " " + entry.Name +
				(machine ? " (HKLM, tutti gli utenti)" : string.Empty)
				+ (writable ? string.Empty : " — richiede admin"))
			{
				Checked = writable
			};
			if (!writable)
			{
				item.ForeColor = DesignColors.SurfaceBright;
			}
			item.ToolTipText = $"{PluginHives.ShortName(entry.Hive)}\\{entry.RegPath}\n{entry.FileName}";
			item.Tag = new CleanupTarget
			{
				Type = CleanupTarget.TargetType.MigratedPlugin,
				Value = entry.RegPath,
				Migrated = entry
			};
			lstTargets.Items.Add(item);
		}

		// Elevated under another account: only the HKLM entries above are shown, plus an
		// informational line when there are none.
		if (!userProfile)
		{
			lblStatus.Text = "Amministratore con un altro account: elencate solo le registrazioni HKLM. Per i plugin dell'utente avvia il Cleaner senza elevazione.";
			if (data.Migrated.Count == 0)
			{
				lstTargets.Items.Add(new WinForms.ListViewItem("  (nessuna registrazione HKLM da rimuovere)"));
			}
			return;
		}

		foreach (string id in data.Packages)
		{
			WinForms.ListViewItem item = new("  [Yak] " + id) { Checked = true };
			item.Tag = new CleanupTarget
			{
				Type = CleanupTarget.TargetType.YakPackage,
				Value = id,
				Rhino = rhino
			};
			lstTargets.Items.Add(item);
		}

		foreach (string path in data.Folders)
		{
			WinForms.ListViewItem item = new("  [Plugin] " + Path.GetFileName(path)) { Checked = true, ToolTipText = path };
			item.Tag = new CleanupTarget { Type = CleanupTarget.TargetType.Folder, Value = path };
			lstTargets.Items.Add(item);
		}

		foreach (string key in data.Keys)
		{
			WinForms.ListViewItem item = new("  [Reg] HKCU\\" + key) { Checked = true };
			item.Tag = new CleanupTarget { Type = CleanupTarget.TargetType.RegistryKey, Value = key };
			lstTargets.Items.Add(item);
		}

		// Always added, unchecked, whenever the user profile is scanned. It is left out of
		// haveTargets, so a list holding only this item still reports that nothing was found.
		WinForms.ListViewItem rootItem = new("  [Reg] HKCU\\Software\\Norviren.net (licenza e impostazioni)")
		{
			Checked = false,
			ToolTipText = "Licenza e impostazioni Norviren.net. Viene salvata nel backup come Norviren.net-root.reg\n(ripristino manuale: doppio clic sul file)."
		};
		rootItem.Tag = new CleanupTarget
		{
			Type = CleanupTarget.TargetType.RegistryRoot,
			Value = "Software\\Norviren.net"
		};
		lstTargets.Items.Add(rootItem);

		bool yakMissing = !File.Exists(rhino.YakExePath);
		// Example: 2 migrated entries (1 not writable) and 3 keys give haveTargets true, plus the
		// line saying that 1 HKLM registration needs the admin relaunch.
		bool haveTargets = data.Migrated.Count + data.Packages.Count + data.Folders.Count + data.Keys.Count > 0;
		lblStatus.Text = (haveTargets
						 ? $"Rhino {rhino.Version}: seleziona gli elementi e clicca 'Rimuovi tutto'." + (blocked > 0
							 ? $"\n{blocked} registrazioni HKLM richiedono \"Riavvia come admin\"."
							 : string.Empty)
						 : $"Rhino {rhino.Version}: nessun plugin Norviren.net trovato.")
					+ (yakMissing ? "\nYak.exe non trovato: i pacchetti Yak non sono elencati." : string.Empty);
	}

	/// <summary>
	/// Le voci informative e le registrazioni non scrivibili non si possono
	/// spuntare: si scarta il cambio di stato.
	/// </summary>
	private void lstTargets_ItemCheck(object? sender, WinForms.ItemCheckEventArgs e)
	{
		// Forcing Unchecked cancels the change for informational items and for registrations in a
		// hive that cannot be written.
		object? tag = lstTargets.Items[e.Index].Tag;
		if (tag is not CleanupTarget target ||
			(target.Migrated is MigratedPluginEntry entry && !PluginHives.CanWrite(entry.Hive)))
		{
			e.NewValue = WinForms.CheckState.Unchecked;
		}

		// ItemCheck fires before the item's Checked state changes, so the button update is posted
		// to run afterwards, when HasCheckedTargets sees the new state.
		BeginInvoke(() =>
		{
			if (!_busy)
			{
				btnStart.Enabled = HasCheckedTargets();
			}
		});
	}

	/// <summary>
	/// Needs a current scan and at least one checked item that carries a CleanupTarget.
	/// </summary>
	private bool HasCheckedTargets() => _scannedRhino is not null &&
		lstTargets.Items.Cast<WinForms.ListViewItem>().Any(i => i.Checked && i.Tag is CleanupTarget);

	/// <summary>
	/// Blocca le scritture su Rhino se è in esecuzione. Vero se si può procedere,
	/// falso se l'utente ha annullato.
	/// </summary>
	private bool EnsureRhinoClosed()
	{
		// Repeats the check after every Retry and returns false only on Cancel. It returns true at
		// once if Rhino is not running. The message box blocks the UI thread while it is open.
		while (RhinoProcessChecker.IsRhinoRunning())
		{
			WinForms.DialogResult result = WinForms.MessageBox.Show(
				"Rhino è in esecuzione. Chiudilo prima di procedere.", "Rhino aperto",
				WinForms.MessageBoxButtons.RetryCancel, WinForms.MessageBoxIcon.Warning);
			if (result == WinForms.DialogResult.Cancel)
			{
				return false;
			}
		}
		return true;
	}

	private async void btnStart_Click(object? sender, EventArgs e) =>
		await GuardAsync("la rimozione", RunCleanupAsync);

	/// <summary>
	/// Order matters: gather the checked targets, confirm, make sure Rhino is closed, and only then
	/// lock the UI and start the worker.
	/// </summary>
	private async Task RunCleanupAsync()
	{
		RhinoInstallInfo? rhino = _scannedRhino;
		if (rhino is null)
		{
			return;
		}

		List<CleanupTarget> targets = lstTargets.Items.Cast<WinForms.ListViewItem>()
			.Where(i => i.Checked)
			.Select(i => i.Tag)
			.OfType<CleanupTarget>()
			.ToList();
		if (targets.Count == 0)
		{
			return;
		}

		if (!ConfirmCleanup(rhino, targets))
		{
			return;
		}

		if (!EnsureRhinoClosed())
		{
			return;
		}

		SetBusy(true);
		pbMain.Maximum = targets.Count;
		pbMain.Value = 0;
		lblStatus.Text = $"Backup e rimozione in corso (Rhino {rhino.Version})…";

		// Progress<int> posts each report to the UI thread, so a report can arrive after the
		// worker finishes; clearing running drops such late reports so they cannot overwrite the
		// final bar and status.
		bool running = true;
		Progress<int> step = new(n =>
		{
			if (!running)
			{
				return;
			}
			// Clamped because a ProgressBar throws when Value exceeds Maximum.
			pbMain.Value = Math.Min(n, pbMain.Maximum);
			lblStatus.Text = $"Rimozione in corso… {n}/{targets.Count}";
		});

		ProfileCleanupResult result;
		try
		{
			result = await Task.Run(() =>
				ProfileCleanupRunner.RunAsync(targets, step, null, null));
		}
		finally
		{
			running = false;
			SetBusy(false);
		}

		// La pagina Gestione plugin va ricaricata alla prossima visita.
		pluginPanel.Stale = true;

		if (result.BackupError is not null)
		{
			lblStatus.Text = "Backup non riuscito: nessun elemento rimosso.";
			System.Windows.Forms.MessageBox.Show("Backup non riuscito: nessun elemento è stato rimosso.\n\nDettagli: " + result.LogPath,
				Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
			return;
		}

		// The rescan resets the bar to 0 but keeps Maximum at targets.Count, so the next line
		// shows it full.
		await ScanTargetsAsync(rhino); // refresh after removal (resets pbMain)
		pbMain.Value = pbMain.Maximum;

		// Example: two folders A and B give "\nBackup: A | B"; with no folders nothing is added.
		string backupSummary = result.BackupFolders.Count switch
		{
			0 => string.Empty,
			1 => "\nBackup: " + result.BackupFolders[0],
			_ => "\nBackup: " + string.Join(" | ", result.BackupFolders)
		};
		// The tooltip lists every backup folder and then the log path, one per line, while the
		// link opens only the first folder.
		tipMain.SetToolTip(lblStatus, string.Join("\n", result.BackupFolders.Append(result.LogPath)));
		lblStatus.Text = $"Completato: {result.Removed} elementi rimossi" +
			(result.Failed.Count > 0
				? $", {result.Failed.Count} non riusciti."
				: ".") + backupSummary;
		ShowStatusLinks(result.BackupFolders.FirstOrDefault(), result.LogPath);

		if (result.Failed.Count > 0)
		{
			// Shows at most 12 names. Example: 15 failures list 12 names plus "… e altri 3".
			string names = string.Join("\n  • ", result.Failed.Take(12));
			if (result.Failed.Count > 12)
			{
				names += $"\n  … e altri {result.Failed.Count - 12}";
			}

			System.Windows.Forms.MessageBox.Show("Alcuni elementi non sono stati rimossi:\n  • " + names + "\n\nDettagli: " + result.LogPath,
				Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
		}
	}

	private bool ConfirmCleanup(RhinoInstallInfo rhino, List<CleanupTarget> targets)
	{
		// HKLM registrations are subtracted from the migrated count so each appears only on its
		// own line. Example: 5 migrated targets of which 2 are HKLM give lines for 3 and 2.
		int hklmMigrated = targets.Count(t => t.Migrated?.Hive == PluginHive.LocalMachine);
		int migrated = targets.Count(t => t.Type == CleanupTarget.TargetType.MigratedPlugin) - hklmMigrated;
		int yak = targets.Count(t => t.Type == CleanupTarget.TargetType.YakPackage);
		int folders = targets.Count(t => t.Type == CleanupTarget.TargetType.Folder);
		int keys = targets.Count(t => t.Type == CleanupTarget.TargetType.RegistryKey);
		bool root = targets.Any(t => t.Type == CleanupTarget.TargetType.RegistryRoot);
		List<string> targetLines = new();
		if (migrated > 0)
		{
			targetLines.Add($"  • {migrated} registrazioni migrate/incompatibili");
		}

		if (hklmMigrated > 0)
		{
			targetLines.Add($"  • {hklmMigrated} registrazioni per tutti gli utenti (HKLM)");
		}
		if (yak > 0)
		{
			targetLines.Add($"  • {yak} pacchetti Yak (disinstallati con yak)");
		}

		if (folders > 0)
		{
			targetLines.Add($"  • {folders} cartelle plugin");
		}

		if (keys > 0)
		{
			targetLines.Add($"  • {keys} chiavi di registro plugin");
		}

		// No is the default button, and the icon turns to a warning when the root key is included.
		WinForms.DialogResult result = System.Windows.Forms.MessageBox.Show(
			$"Rimuovere da Rhino {rhino.Version}:\n\n{string.Join("\n", targetLines)}"
				+ (root ? "\n  • HKCU\\Software\\Norviren.net" : string.Empty)
				+ "\n\nATTENZIONE: l'operazione è definitiva. Non viene creato alcun backup e non è possibile annullare o ripristinare.\nLe impostazioni McNeel e i Documenti non vengono toccati."
				+ (root ? "\n\nATTENZIONE: Software\\Norviren.net contiene licenza e impostazioni e viene rimosso senza backup." : string.Empty),
			Title,
			WinForms.MessageBoxButtons.YesNo,
			root ? WinForms.MessageBoxIcon.Warning : WinForms.MessageBoxIcon.Question,
			WinForms.MessageBoxDefaultButton.Button2);

		return result == WinForms.DialogResult.Yes;
	}

	private async void btnRestore_Click(object? sender, EventArgs e) =>
		await GuardAsync("il ripristino", RestoreAsync);

	private async Task RestoreAsync()
	{
		// Exits quietly if no folder is chosen; a folder without a readable manifest gets a
		// warning instead.
		string? folder = ChooseBackupFolder();
		if (folder is null)
		{
			return;
		}

		BackupManifest? manifest = RegistryBackup.LoadManifest(folder);
		if (manifest is null)
		{
			System.Windows.Forms.MessageBox.Show("Nessun manifest.json valido nella cartella selezionata.\nScegli una cartella di backup (aaaaMMgg-hhmmss), non la cartella Backups.",
				Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
			return;
		}

		// OfType drops entries with no key, so the count and the preview cover real keys only.
		List<BackupKey> keys = manifest.Entries.Select(en => en.Key).OfType<BackupKey>().ToList();
		// The preview shows at most 12 keys and 8 files, and notes keys in hives that cannot be
		// written.
		IEnumerable<string> keyLines = keys.Take(12).Select(k =>
			$"  • {k.Name} — {PluginHives.ShortName(k.Hive)} Rhino {k.Version}" +
			(PluginHives.CanWrite(k.Hive) ? string.Empty : " (non ripristinabile: richiede admin)"));
		List<BackupFile> files = manifest.Files;
		IEnumerable<string> fileLines = files.Take(8).Select(f =>
			$"  • {FileLabel(f.Reason)} {Path.GetFileName(f.OriginalPath)} ({FormatSize(f.Bytes)})");
		// Detected only by the file existing; the message says it is not restored automatically.
		bool hasRoot = File.Exists(Path.Combine(folder, "Norviren.net-root.reg"));

		string message = string.Concat(
			$"Ripristinare {keys.Count} chiavi di registro",
			files.Count > 0 ? $" e {files.Count} cartelle/file plugin" : string.Empty,
			" dal backup?\n\nCartella: ",
			folder,
			"\n",
			$"Creato: {manifest.CreatedUtc.ToLocalTime():g} da {manifest.UserName} su {manifest.MachineName}\n\n",
			string.Join("\n", keyLines),
			keys.Count > 12 ? $"\n  … e altre {keys.Count - 12}" : string.Empty,
			files.Count > 0 ? "\n" + string.Join("\n", fileLines) : string.Empty,
			files.Count > 8 ? $"\n  … e altri {files.Count - 8}" : string.Empty,
			"\n\nLe chiavi attuali con lo stesso nome vengono salvate prima della sostituzione.",
			files.Count > 0 ? "\nCartelle e file già presenti non vengono sovrascritti." : string.Empty,
			hasRoot ? "\n\nNorviren.net-root.reg (licenza e impostazioni) non viene ripristinato automaticamente: aprilo con doppio clic se serve." : string.Empty);

		if (System.Windows.Forms.MessageBox.Show(message, Title,
			System.Windows.Forms.MessageBoxButtons.YesNo,
			System.Windows.Forms.MessageBoxIcon.Question) != WinForms.DialogResult.Yes)
		{
			return;
		}

		if (!EnsureRhinoClosed())
		{
			return;
		}

		bool machine = keys.Any(k => k.Hive == PluginHive.LocalMachine);
		// Any HKLM key sends the log to the machine-wide folder instead of the default one.
		FileLog log = FileLog.Create("r9-restore", null, machine ? FileLog.MachineFolder : null);

		SetBusy(true);
		pbMain.Style = WinForms.ProgressBarStyle.Marquee;
		lblStatus.Text = "Ripristino in corso…";
		RegistryRestoreResult result;
		try
		{
			result = await Task.Run(() => RegistryRestore.Restore(folder, log));
		}
		finally
		{
			pbMain.Style = WinForms.ProgressBarStyle.Continuous;
			SetBusy(false);
		}

		_targetsStale = true; // il ripristino può ripristinare registrazioni rimosse in precedenza
		pluginPanel.Stale = true; // l'elenco della seconda scheda va rifatto dai dati aggiornati

		// The cleaner tab rescans now only if it is visible; otherwise _targetsStale triggers the
		// rescan on the next tab switch.
		if (_scannedRhino is not null && tabMain.SelectedTab == tabCleaner)
		{
			await ScanTargetsAsync(_scannedRhino);
		}

		// A skip reason replaces the counts in the status; the links and the incomplete-restore
		// warning follow either way.
		if (result.SkippedReason is not null)
		{
			lblStatus.Text = "Ripristino non eseguito: " + Messages.Reason(result.SkippedReason) + ".";
		}
		else
		{
			lblStatus.Text = $"Ripristino: {result.Restored} chiavi, {result.FilesRestored} cartelle/file ripristinati"
				+ (result.FilesSkipped > 0 ? $" ({result.FilesSkipped} già presenti)" : string.Empty)
				+ $", {result.Failed} errori.";
		}
		ShowStatusLinks(folder, log.FilePath);

		if (!result.Success)
		{
			System.Windows.Forms.MessageBox.Show("Ripristino incompleto. Dettagli: " + log.FilePath,
				Title, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
		}
	}

	/// <summary>
	/// Any reason other than the two named ones is labelled "[rhp]".
	/// </summary>
	private static string FileLabel(BackupFileReason reason) => reason switch
	{
		BackupFileReason.YakPackage => "[Yak]",
		BackupFileReason.PluginFolder => "[Plugin]",
		_ => "[rhp]"
	};

	/// <summary>
	/// Example: 500 bytes give "1 KB" because of the minimum, 1048575 gives "1023 KB", and 2621440
	/// gives "2.5 MB".
	/// </summary>
	private static string FormatSize(long bytes)
	{
		if (bytes < 1048576L)
		{
			return $"{Math.Max(1L, bytes / 1024L)} KB";
		}
		return $"{bytes / 1048576d:0.#} MB";
	}

	/// <summary>Sceglie il backup da ripristinare dal catalogo o sfogliando le cartelle.</summary>
	private string? ChooseBackupFolder()
	{
		using RestorePickerDialog picker = new(BackupCatalog.List(null));
		if (picker.ShowDialog(this) != WinForms.DialogResult.OK)
		{
			return null;
		}

		// The picker can either return a catalog entry or ask for manual browsing, in which case
		// the folder dialog decides.
		return picker.BrowseRequested ? BrowseForBackupFolder() : picker.SelectedFolder;
	}

	private string? BrowseForBackupFolder()
	{
		using WinForms.FolderBrowserDialog dialog = new()
		{
			Description = "Seleziona la cartella di backup da ripristinare",
			// Da amministratore parte dai backup per tutti gli utenti, se esistono.
			SelectedPath = Elevation.IsElevated && Directory.Exists(RegistryBackup.MachineRoot)
				? RegistryBackup.MachineRoot
				: RegistryBackup.DefaultRoot
		};
		if (dialog.ShowDialog(this) != WinForms.DialogResult.OK)
		{
			return null;
		}
		// If ResolveFolder finds nothing, the raw path is returned and LoadManifest later decides
		// whether it is a valid backup.
		return RegistryRestore.ResolveFolder(dialog.SelectedPath, null) ?? dialog.SelectedPath;
	}

	private void ShowStatusLinks(string? backupFolder, string logPath)
	{
		// Links appear only for paths that exist right now; Directory.Exists and File.Exists
		// return false for null.
		_lastBackupFolder = Directory.Exists(backupFolder) ? backupFolder : null;
		_lastLogPath = File.Exists(logPath) ? logPath : null;
		linkBackup.Visible = _lastBackupFolder is not null;
		linkLog.Visible = _lastLogPath is not null;
	}

	private void HideStatusLinks()
	{
		_lastBackupFolder = _lastLogPath = null;
		linkBackup.Visible = linkLog.Visible = false;
	}

	private void linkBackup_LinkClicked(object? sender, WinForms.LinkLabelLinkClickedEventArgs e) => OpenPath(_lastBackupFolder);

	private void linkLog_LinkClicked(object? sender, WinForms.LinkLabelLinkClickedEventArgs e) => OpenPath(_lastLogPath);

	private void OpenPath(string? path)
	{
		if (string.IsNullOrEmpty(path))
		{
			return;
		}
		try
		{
			// UseShellExecute lets the shell open a folder in Explorer and a log in its associated
			// program; a failure is only shown in the status.
			Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
		}
		catch (Exception ex)
		{
			lblStatus.Text = "Impossibile aprire: " + ex.Message;
		}
	}

	private void btnClose_Click(object? sender, EventArgs e)
	{
		Close();
	}

	/// <summary>
	/// Carries scan results from the worker thread back to FillTargets. Packages and Keys are
	/// replaced by lists returned from their finders, while Migrated and Folders are appended to.
	/// </summary>
	private sealed class ScanData
	{
		public List<MigratedPluginEntry> Migrated { get; } = [];

		public List<string> Packages { get; set; } = [];

		public List<string> Folders { get; } = [];

		public List<string> Keys { get; set; } = [];
	}
}
