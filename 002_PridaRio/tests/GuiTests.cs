/*
 * Drives the WinForms cleaner form and plug-in panel against a RhinoSandbox. Private controls and
 * fields are read by name through reflection, and the message loop is pumped while background
 * scans run. Each test waits until the list is filled, then checks row text and check states. It
 * then calls the same removal routine the confirm button would, passing the tags of the checked
 * rows, and verifies the registry and disk afterwards. Names such as lstTargets, btnStart and
 * _inventory are looked up as strings, so renaming them breaks these tests at run time, not at
 * compile time.
 */
using System.Reflection;

namespace PridaRio.Tests;

public class GuiTests
{
    private const string Guid1 = "{22222222-0000-0000-0000-000000000001}";
    private const string Guid2 = "{22222222-0000-0000-0000-000000000002}";
    private const string Guid3 = "{22222222-0000-0000-0000-000000000003}";

    /// <summary>
    /// Reads a private instance field. A wrong field name ends in a NullReferenceException from
    /// GetValue on a null FieldInfo, and a wrong T ends in an InvalidCastException.
    /// </summary>
    private static T Get<T>(object owner, string field) =>
        (T)owner.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    /// <summary>
    /// Polls every 10 ms for up to 30 seconds, calling Application.DoEvents so continuations posted
    /// to the UI thread can run. The final assert fails the test if the deadline passed before the
    /// condition became true.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(10); }
        Assert.True(done());
    }

    /// <summary>Waits for UI work while pumping messages, as the program's own message loop would.</summary>
    private static T Pump<T>(Task<T> task)
    {
        PumpUntil(() => task.IsCompleted);
        // The task has already completed, so GetResult returns at once and rethrows the original
        // exception rather than an AggregateException.
        return task.GetAwaiter().GetResult();
    }

    private static List<string> Rows(ListView list) => list.Items.Cast<ListViewItem>().Select(i => i.Text.Trim()).ToList();

    [Fact]
    public void CleanerTab_ScansAndRemovesTheCheckedTargets()
    {
        using var box = new RhinoSandbox(8);
        var key = box.Plugin(8, Guid1, "MIBERIO_Tools", "Norviren", box.Package(8, "MIBERIO_Tools", "Norviren", "MIBERIO_Tools.rhp"));
        box.Plugin(8, Guid2, "Acme", "Acme", box.Package(8, "AcmePack", "Acme", "Acme.rhp"));

        // With pluginsTab false the cleaner tab stays in front. The form fills lstTargets without
        // further calls, so the test waits for rows and for btnStart to become enabled.
        using var form = new frmCleaner(8, pluginsTab: false);
        form.Show();
        var list = Get<ListView>(form, "lstTargets");
        PumpUntil(() => list.Items.Count > 0 && Get<Button>(form, "btnStart").Enabled);

        // Rows come in this order: the package, its plug-in key under HKCU, then a settings key
        // that is listed but left unchecked. Only the first two therefore reach RunAsync, which is
        // why Removed is 2 below.
        Assert.Equal(new[] { "[Yak] MIBERIO_Tools", @"[Reg] HKCU\" + key, @"[Reg] HKCU\Software\Norviren.net (licenza e impostazioni)" }, Rows(list));
        Assert.False(list.Items[2].Checked);

        // What "Rimuovi tutto" hands over once the user confirms.
        var targets = list.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => (CleanupTarget)i.Tag!).ToList();
        var result = Pump(ProfileCleanupRunner.RunAsync(targets));

        Assert.True(result.Success);
        Assert.Equal(2, result.Removed);
        Assert.NotEmpty(result.BackupFolders);
        Assert.False(RhinoSandbox.KeyExists(key));
        Assert.False(Directory.Exists(Path.Combine(box.Rhino(8).PackagesFolder, "MIBERIO_Tools")));
        // The other vendor's package folder must survive, because its rows were never part of the
        // targets.
        Assert.True(Directory.Exists(Path.Combine(box.Rhino(8).PackagesFolder, "AcmePack")));
    }

    [Fact]
    public void PluginsTab_ListsFiltersSelectsSortsAndRemoves()
    {
        using var box = new RhinoSandbox(8);
        // Three registrations: one inside a package folder, one pointing at a file that does not
        // exist, and one in the sandbox's version-8 Plug-ins folder whose organization is the one
        // chkShowMcNeel controls.
        var smart = box.Plugin(8, Guid1, "MIBERIO_Tools", "Norviren", box.Package(8, "MIBERIO_Tools", "Norviren", "MIBERIO_Tools.rhp"));
        var acme = box.Plugin(8, Guid2, "Acme", "Acme Inc", "/nowhere/Acme.rhp");
        box.Plugin(8, Guid3, "Commands", "Robert McNeel & Associates", Path.Combine(box.Root, "Rhino 8", "Plug-ins", "Commands.rhp"));

        using var host = new Form();
        var panel = new PluginManagerPanel { Dock = DockStyle.Fill };
        host.Controls.Add(panel);
        host.Show();
        // ContinueWith turns LoadAsync's task into a Task<bool> that Pump can wait on. It
        // completes even if LoadAsync faults, so a load error would surface as wrong rows rather
        // than as an exception.
        Pump(panel.LoadAsync(box.Rhino(8)).ContinueWith(_ => true));
        var list = Get<ListView>(panel, "lstPlugins");

        // By default only two rows show, and the package row counts its one plug-in. Ticking
        // chkShowMcNeel appends the Commands row as the third.
        Assert.Equal(new[] { "[Yak] MIBERIO_Tools (1 plugin)", "Acme" }, Rows(list));
        Get<CheckBox>(panel, "chkShowMcNeel").Checked = true;
        Assert.Equal("Commands", Rows(list)[2]);

        // btnNorviren checks only the package row; btnSelectAll then checks every row except the
        // protected one.
        Get<Button>(panel, "btnNorviren").PerformClick();
        Assert.Equal(new[] { true, false, false }, list.Items.Cast<ListViewItem>().Select(i => i.Checked));
        Get<Button>(panel, "btnSelectAll").PerformClick();
        // The McNeel row is protected and stays unchecked.
        Assert.Equal(new[] { true, true, false }, list.Items.Cast<ListViewItem>().Select(i => i.Checked));

        // The private handler is invoked with column 1, as a header click would do. Afterwards
        // Acme comes first and the Commands row is still last.
        typeof(PluginManagerPanel).GetMethod("lstPlugins_ColumnClick", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(panel, [list, new ColumnClickEventArgs(1)]);
        Assert.Equal(new[] { "Acme", "[Yak] MIBERIO_Tools (1 plugin)", "Commands" }, Rows(list));

        // What "Rimuovi selezionati" hands over once the user confirms.
        var inventory = Get<PluginInventory>(panel, "_inventory");
        // CheckedItems mixes two tag types. OfType splits them into standalone plug-ins and Yak
        // packages, the two lists RemoveAsync takes.
        var checkedTags = list.CheckedItems.Cast<ListViewItem>().Select(i => i.Tag).ToList();
        var result = Pump(PluginRemover.RemoveAsync(inventory.Rhino, checkedTags.OfType<PluginItem>().ToList(),
            checkedTags.OfType<YakPackageItem>().ToList(), null));

        Assert.True(result.Success);
        // Two keys are deleted and one package is uninstalled; the assert below confirms that both
        // plug-in keys are gone.
        Assert.Equal((2, 1), (result.KeysDeleted, result.PackagesUninstalled));
        Assert.NotNull(result.BackupFolder);
        Assert.False(RhinoSandbox.KeyExists(smart) || RhinoSandbox.KeyExists(acme));
    }

    [Fact]
    public void GuiVersionAndTab_OpenThePluginsTabOfThatVersion()
    {
        using var box = new RhinoSandbox(8, 9);
        box.Plugin(9, Guid2, "Acme", "Acme Inc", "/nowhere/Acme.rhp");

        // Opening on version 9 with pluginsTab true must select tabPlugins and load the version-9
        // panel. Loading is asynchronous, so the wait checks panel.Rhino as well as the rows.
        using var form = new frmCleaner(9, pluginsTab: true);
        form.Show();
        var panel = Get<PluginManagerPanel>(form, "pluginPanel");
        PumpUntil(() => panel.Rhino is not null && Get<ListView>(panel, "lstPlugins").Items.Count > 0);

        Assert.Same(Get<TabPage>(form, "tabPlugins"), Get<TabControl>(form, "tabMain").SelectedTab);
        Assert.Equal(9, panel.Rhino!.Version);
        // The single version-9 registration is the only row in the list.
        Assert.Equal("Acme", Rows(Get<ListView>(panel, "lstPlugins")).Single());
    }
}
