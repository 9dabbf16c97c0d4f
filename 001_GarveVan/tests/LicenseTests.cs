/*
 * Tests the licence update sequence of LicenseUpdateCore against an in-memory LicenseUpdateIo.
 * Also covers the applied-hash store, the check on server file names, the translated strings and
 * the settings dialog. FakeIo queues answers per key for GetPending and records every apply,
 * confirm and report as a line of text, so tests can assert which calls happened and with what
 * arguments. The dialog tests run on the shared UI thread from TestSupport and read private
 * controls by reflection.
 */
using System.Globalization;
using System.Reflection;
using GarveVan.Resources;
using GarveVan.Settings;
using GarveVan.UI;
using GarveVan.V2C;
using static GarveVan.Tests.TestSupport;

namespace GarveVan.Tests;

public class LicenseTests
{
    /// <summary>A licence update run whose server, key and store are the test's own.</summary>
    private sealed class FakeIo
    {
        /// <summary>
        /// Each queued answer is either a PendingLicense or an Exception, which GetPending returns
        /// as a faulted task. A missing or empty queue answers null, and RunAsync ends that key's
        /// loop on null.
        /// </summary>
        public readonly Dictionary<string, Queue<object?>> Pending = new();
        public readonly List<string> Calls = new();
        /// <summary>
        /// Every file counts as applied unless a test replaces this delegate.
        /// </summary>
        public Func<byte[], V2CApplyResult> Apply = _ => V2CApplyResult.Ok();
        /// <summary>
        /// Each FakeIo gets its own temp file, so separate tests never share hashes. Within a test
        /// the same store serves every RunAsync, so a second run sees what the first one recorded.
        /// </summary>
        public readonly AppliedV2cStore Store = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json"));

        /// <summary>
        /// Each access builds a new LicenseUpdateIo, but all its delegates work on this FakeIo's
        /// queues, call list and store.
        /// </summary>
        public LicenseUpdateIo Io => new()
        {
            GetPending = (id, _) => !Pending.TryGetValue(id, out var queue) || queue.Count == 0 ? Task.FromResult<PendingLicense?>(null)
                : queue.Dequeue() is var next && next is Exception ex ? Task.FromException<PendingLicense?>(ex)
                : Task.FromResult((PendingLicense?)next),
            Apply = (id, bytes, _) => { Calls.Add($"apply {id}"); return Task.FromResult(Apply(bytes)); },
            Confirm = (id, file, note) => { Calls.Add($"confirm {id} {file} {note}"); return Task.CompletedTask; },
            ReportError = (id, msg, file) => { Calls.Add($"report {id} {file} {msg}"); return Task.CompletedTask; },
            Store = Store,
        };

        /// <summary>
        /// Adds answers to the key's queue, creating the queue on first use. Tests may call it
        /// again between runs.
        /// </summary>
        public void Add(string haspId, params object[] answers)
        {
            if (!Pending.ContainsKey(haspId)) Pending[haspId] = new();
            foreach (var answer in answers) Pending[haspId].Enqueue(answer);
        }
    }

    /// <summary>
    /// RunAsync hashes the content bytes, so two names with the same content count as the same
    /// licence.
    /// </summary>
    private static PendingLicense V2c(string name, string content) => new(name, System.Text.Encoding.UTF8.GetBytes(content));

    [Fact]
    public async Task StartupApply_ReportsTheUnreachableLicenceServerInTheCommandHistory()
    {
        // English texts are needed for the expected message to match.
        English();
        var history = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(history);
        try
        {
            // Runs the plug-in's startup apply for one local key. The test expects the licence
            // server to be unreachable here.
            await GarveVanPlugin.TryApplyPendingLicensesAsync([new HaspKey("123", "HASP HL", true, "", "89975", "", "Local", false)]);
        }
        finally { Console.SetOut(previous); }

        Assert.Contains("Norviren.net — the licence server could not be reached for key 123.", history.ToString());
        var background = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "McNeel", "Rhinoceros", "9.0", "Plug-ins", "GarveVan", "v2c-background.log");
        // The background log still records the task as completed after that failure.
        Assert.Contains(File.ReadAllLines(background), l => l.EndsWith("V2C auto-apply: background task completato."));
    }

    [Fact]
    public async Task Core_AppliesConfirmsAndRemembersWhatWasApplied()
    {
        var io = new FakeIo();
        io.Add("K1", V2c("a.v2c", "A"), V2c("b.v2c", "B"));
        // Both files apply, so the counts are (2, 0), each file is confirmed, and the hashes of
        // "A" and "B" are stored.
        var first = await LicenseUpdateCore.RunAsync(["K1"], io.Io, CancellationToken.None);

        Assert.Equal((2, 0), (first.Keys[0].Applied, first.Keys[0].Already));
        Assert.Contains("confirm K1 a.v2c Licenza applicata con successo.", io.Calls);

        // The server offers "a" again: it is not sent to the key, only confirmed as present.
        io.Calls.Clear();
        // The name is new but the bytes equal "a", so the stored hash matches. RunAsync skips
        // apply and confirms with NOTE_ALREADY_APPLIED, then the empty queue ends the key.
        io.Add("K1", V2c("a-again.v2c", "A"));
        var second = await LicenseUpdateCore.RunAsync(["K1"], io.Io, CancellationToken.None);
        Assert.Equal((0, 1), (second.Keys[0].Applied, second.Keys[0].Already));
        Assert.Equal(new[] { "confirm K1 a-again.v2c Licenza già applicata alla chiave." }, io.Calls);
        Assert.False(second.AnyError);
    }

    [Fact]
    public async Task Core_UnreachableLicenseManagerStopsTheWholeRun()
    {
        var io = new FakeIo { Apply = _ => V2CApplyResult.Unreachable("refused") };
        io.Add("K1", V2c("a.v2c", "A"));
        io.Add("K2", V2c("b.v2c", "B"));
        // K1's first apply reports the License Manager unreachable. RunAsync returns at once with
        // only K1's result, and K2's queue is never read.
        var summary = await LicenseUpdateCore.RunAsync(["K1", "K2"], io.Io, CancellationToken.None);

        Assert.True(summary.HaspLmUnreachable);
        Assert.Equal("refused", summary.UnreachableMessage);
        Assert.Equal("K1", Assert.Single(summary.Keys).HaspId);
        // The unreachable path neither reports nor confirms.
        Assert.DoesNotContain(io.Calls, c => c.StartsWith("report") || c.StartsWith("confirm"));
    }

    [Fact]
    public async Task Core_ErrorsEndOnlyTheirKeyAndAreReported()
    {
        // Files whose first byte is 'X' are rejected; all others come back as already on the key.
        var io = new FakeIo { Apply = bytes => bytes[0] == (byte)'X' ? V2CApplyResult.Fail("rejected") : V2CApplyResult.AlreadyOk() };
        io.Add("K1", V2c("bad.v2c", "X"), V2c("never.v2c", "N"));      // rejected: the key's loop ends
        io.Add("K2", new InvalidOperationException("HTTP 500"));        // server error
        io.Add("K3", V2c("same.v2c", "S"), V2c("same.v2c", "T"));      // one apply, then a repeated name
        // K1: bad.v2c is rejected and reported, then the loop breaks, leaving never.v2c queued.
        // K2: GetPending throws, which sets ServerError. K3: the first same.v2c is stored and
        // counted as already applied; the second has a repeated name and stops before apply.
        var summary = await LicenseUpdateCore.RunAsync(["K1", "K2", "K3"], io.Io, CancellationToken.None);

        Assert.Equal(new[] { "rejected" }, summary.Keys[0].Errors);
        Assert.Contains("report K1 bad.v2c rejected", io.Calls);
        Assert.Equal("HTTP 500", summary.Keys[1].ServerError);
        // The server error is reported with a null file name, which leaves two spaces in the
        // recorded line.
        Assert.Contains("report K2  HTTP 500", io.Calls);
        Assert.Equal((0, 1), (summary.Keys[2].Applied, summary.Keys[2].Already));
        // Only bad.v2c and K3's first file reached apply.
        Assert.Equal(2, io.Calls.Count(c => c.StartsWith("apply")));
    }

    [Fact]
    public void AppliedStore_KeepsTheNewestTwentyPerKeyAndSurvivesACorruptFile()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        var store = new AppliedV2cStore(path);
        // After 21 adds, the oldest hash h0 is gone.
        for (var i = 0; i < 21; i++) store.Add("K1", "h" + i);

        Assert.False(store.Has("K1", "h0"));
        // The key lookup is case-sensitive, since "k1" misses. The hash lookup ignores case, since
        // "H20" finds "h20".
        Assert.True(store.Has("k1", "H20") == false && store.Has("K1", "H20"));
        File.WriteAllText(path, "{not json");
        // A store loaded from an unreadable file starts empty instead of throwing.
        Assert.False(new AppliedV2cStore(path).Has("K1", "h20"));
        File.Delete(path);
    }

    [Theory]
    [InlineData("\"update.v2c\"", "update.v2c")]
    [InlineData(null, "123.v2c")]
    public void ServerFileName_KeepsOnlyAV2cName(string? raw, string expected)
    {
        // Surrounding quotes are stripped, and a null name falls back to the key ID with ".v2c".
        Assert.Equal(expected, LicenseServerClientAdapter.SanitizeFilename(raw, "123"));
    }

    [Fact]
    public void ServerFileName_RefusesANameThatIsNotAV2c()
    {
        Assert.Throws<LicenseServerException>(() => LicenseServerClientAdapter.SanitizeFilename("update.exe", "123"));
    }

    [Fact]
    public void Strings_EveryKeyIsTranslatedInTheFourLanguages()
    {
        // Reads every non-public static string property of Strings under each of the four UI
        // cultures.
        var properties = typeof(Strings).GetProperties(BindingFlags.Static | BindingFlags.NonPublic).Where(p => p.PropertyType == typeof(string)).ToArray();
        var texts = new Dictionary<string, string[]>();
        foreach (var language in new[] { "en", "it", "fr", "es" })
        {
            CultureInfo.CurrentUICulture = new CultureInfo(language);
            texts[language] = properties.Select(p => (string)p.GetValue(null)!).ToArray();
            // A value equal to its own property name counts as untranslated.
            Assert.DoesNotContain(properties, p => (string)p.GetValue(null)! == p.Name);
        }
        // The culture was changed on this thread, so it is set back for the tests that follow.
        English();
        Assert.Equal("Nessuna chiave HASP rilevata", texts["it"][Array.FindIndex(properties, p => p.Name == "SettingsDlg_Status_NoKey")]);
        // The French and Spanish arrays are compared as a whole, so a single differing text is
        // enough.
        Assert.NotEqual(texts["fr"], texts["es"]);
    }

    [Fact]
    public void SettingsDialog_ManualApplyOutcome_IsShownAndRecorded() => OnUiThread(() =>
    {
        using var dialog = new SettingsDialog(new UserSettings(), stableActive: false, betaActive: false);
        var captions = new List<string>();
        // Answers each message box as the user would, noting its caption.
        using var user = new System.Windows.Forms.Timer { Interval = 100 };
        // The timer ticks from inside the message loop of each modal message box. It notes the
        // caption and closes the box, so ShowV2CResult can return.
        user.Tick += (_, _) =>
        {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name.Contains("MessageBox")).ToList())
            {
                captions.Add(box.Text);
                box.Close();
            }
        };
        user.Start();

        // The unreachable result opens an error box and records the error. The already-applied
        // result that follows opens a plain box and closes that error, which the log shows as
        // resolved.
        Call(typeof(SettingsDialog), "ShowV2CResult", dialog, V2CApplyResult.Unreachable("Connection refused"));
        Call(typeof(SettingsDialog), "ShowV2CResult", dialog, V2CApplyResult.AlreadyOk());

        Assert.Equal(new[] { "Licence error", "Licence" }, captions);
        // The dialog's own key lookup logs from the thread pool; the log is read once it is done.
        Assert.True(PumpUntil(() => !Get<ListBox>(dialog, "lstKeys").Enabled));
        var log = File.ReadAllLines(GarveVan.Logging.Logger.LogFilePath);
        Assert.Contains(log, l => l.EndsWith("V2CErrorReporter: errore HaspLmUnreachable: Connection refused"));
        Assert.Contains(log, l => l.EndsWith("V2CErrorReporter: errore HaspLmUnreachable risolto."));
    });

    [Fact]
    public void SettingsDialog_SavesTheChannelAndShowsKeysAndLicences() => OnUiThread(() =>
    {
        using var dialog = new SettingsDialog(new UserSettings(), stableActive: true, betaActive: true);
        dialog.Show();
        var keys = Get<ListBox>(dialog, "lstKeys");
        // With no License Manager, the list shows one "no key" line and ends up disabled.
        Assert.True(PumpUntil(() => keys.Items.Count == 1 && !keys.Enabled));
        Assert.Equal("No HASP key found", keys.Items[0]);

        // What a refresh shows once the License Manager lists keys.
        Call(typeof(SettingsDialog), "PopulateKeys", dialog, new List<HaspKey>
        {
            new("123", "HASP HL", true, "", "89975", "7.1", "Local", false),
            new("456", "HASP HL Net", false, "lm-host", "89975", "7.2", "192.0.2.10", true),
        });
        // Each line shows the key ID, the type in brackets, and "Local" for a local key or the
        // host name for a network key.
        Assert.Equal(new[] { "123  [HASP HL]  Local", "456  [HASP HL Net]  lm-host" }, keys.Items.Cast<string>());
        keys.SelectedIndex = 1;
        // Selecting the network key fills the label with vendor, firmware, IP, host, and "Locked"
        // because the key is locked.
        Assert.Equal("89975  ·  FW 7.2  ·  IP 192.0.2.10  ·  lm-host  ·  Locked", Get<Label>(dialog, "lblHaspFeatures").Text);
        var licences = Get<ListView>(dialog, "lvLicenses");
        // Licences for the selected key load asynchronously, so the UI thread is pumped until the
        // placeholder row appears.
        Assert.True(PumpUntil(() => licences.Items.Count == 1));
        Assert.Equal("No licence on this key", licences.Items[0].Text);

        // Refresh repeats the real lookup, which finds no key, so the list goes back to the no-key
        // state.
        Get<Button>(dialog, "btnRefresh").PerformClick();
        Assert.True(PumpUntil(() => keys.Items.Count == 1 && !keys.Enabled));

        Get<RadioButton>(dialog, "rbBetaPref").Checked = true;
        // OK saves the beta choice, and UserSettings.Load reads it back from storage.
        Get<Button>(dialog, "btnOk").PerformClick();
        Assert.Equal("beta", UserSettings.Load().Channel);

        // With beta inactive, OK saves "stable" even though the loaded settings hold "beta".
        using var stableOnly = new SettingsDialog(UserSettings.Load(), stableActive: true, betaActive: false);
        stableOnly.Show();
        Assert.True(PumpUntil(() => !Get<ListBox>(stableOnly, "lstKeys").Enabled));
        Get<Button>(stableOnly, "btnOk").PerformClick();
        Assert.Equal("stable", UserSettings.Load().Channel);
    });
}
