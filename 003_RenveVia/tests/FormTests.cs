/*
 * Drives the license result form and the per-key detail form through Windows Forms. The tests read
 * private designer fields by reflection and pump messages until an asynchronous apply reports
 * back. A shared set of three keys covers a failed key, a key with two updates applied and an
 * already current key. The tests check each row's text, the detail button, a manual apply with no
 * license manager answering, and the self-closing countdown when nothing needs fixing.
 */
using RenveVia.Engine;
using static RenveVia.Tests.FormHelper;

namespace RenveVia.Tests;

public class FormTests
{
    /// <summary>
    /// The first key's single error becomes its row text; AlreadyCount 1 with zero applied gives
    /// the already-updated wording.
    /// </summary>
    private static List<KeyUpdateResult> Results() =>
    [
        new("111", 0, ["Server licenze non raggiungibile."]),
        new("222", 2, []),
        new("333", 0, [], AlreadyCount: 1),
    ];

    [Fact]
    public void FrmLicense_ListsEachKeyWithItsOutcome()
    {
        using var form = new frmLicense(Results());
        form.Show();
        var list = Get<ListView>(form, "listKeys");

        // Applied count 2 is shown inside the wording, and the failed key shows its error text
        // verbatim.
        Assert.Equal(new[] { "Server licenze non raggiungibile.", "Applicato (2 aggiornamento/i)", "Già aggiornata (nessuna modifica)" },
            list.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text));
        Assert.StartsWith("Attenzione", Get<Label>(form, "lblResult").Text);
        // A key with errors stays open: no countdown, and its detail is offered.
        Assert.Equal("", Get<Label>(form, "lblCountdown").Text);
        // The detail button follows the selection: enabled for the failed key, disabled again once
        // only the cleanly applied key is selected.
        list.Items[0].Selected = true;
        Assert.True(Get<Button>(form, "btnDetail").Enabled);
        list.Items[0].Selected = false;
        list.Items[1].Selected = true;
        Assert.False(Get<Button>(form, "btnDetail").Enabled);
    }

    [Fact]
    public void FrmLicense_ManualApply_NeedsAKeyThenReportsTheAbsentLicenseManager()
    {
        using var form = new frmLicense(Results());
        form.Show();
        var list = Get<ListView>(form, "listKeys");
        var result = Get<Label>(form, "lblResult");
        string path = Path.GetTempFileName();
        // As the browse button leaves it: a file chosen, Apply enabled.
        Get<TextBox>(form, "txtFilePath").Text = path;
        Get<Button>(form, "btnApply").Enabled = true;

        // With a file but no key selected, a click must only ask for a key.
        Get<Button>(form, "btnApply").PerformClick();
        Assert.StartsWith("Selezionare nella lista la chiave", result.Text);

        list.Items[0].Selected = true;
        Get<Button>(form, "btnApply").PerformClick();
        // The apply runs asynchronously, so messages are pumped until the label reports the
        // unreachable manager; on timeout the label's text becomes the assertion message.
        Assert.True(PumpUntil(() => result.Text.StartsWith("Sentinel License Manager non raggiungibile")), result.Text);
        // A failed manual apply leaves the key's row unchanged and keeps Apply enabled for another
        // try.
        Assert.Equal("Server licenze non raggiungibile.", list.Items[0].SubItems[1].Text);
        Assert.True(Get<Button>(form, "btnApply").Enabled);
        File.Delete(path);
    }

    [Fact]
    public void FrmLicense_WithNothingToFix_ClosesByItselfAfterTheCountdown()
    {
        // One key with one update and no errors, so the form starts a 10-second countdown instead
        // of staying open.
        using var form = new frmLicense([new("222", 1, [])]);
        bool closed = false;
        form.FormClosed += (_, _) => closed = true;
        form.Show();

        Assert.Equal("Chiusura automatica tra 10 secondi...", Get<Label>(form, "lblCountdown").Text);
        // Pumping for 15 seconds leaves 5 seconds of margin over the countdown for the form to
        // close itself.
        Assert.True(PumpUntil(() => closed, 15));
    }

    [Fact]
    public void FrmKeyDetail_Apply_ReportsTheAbsentLicenseManagerAndLeavesTheKeyOpen()
    {
        // The detail form shows the given error as "Errore: " followed by that text.
        using var form = new frmKeyDetail("111", "Server licenze non raggiungibile.");
        form.Show();
        string path = Path.GetTempFileName();
        Get<TextBox>(form, "txtFilePath").Text = path;
        Get<Button>(form, "btnApply").Enabled = true;
        var result = Get<Label>(form, "lblResult");

        Get<Button>(form, "btnApply").PerformClick();

        Assert.True(PumpUntil(() => result.Text.StartsWith("Sentinel License Manager non raggiungibile")), result.Text);
        // After the unreachable result the update is not marked applied and the original error is
        // still shown.
        Assert.False(form.UpdateApplied);
        Assert.Equal("Errore: Server licenze non raggiungibile.", Get<Label>(form, "lblError").Text);
        File.Delete(path);
    }
}
