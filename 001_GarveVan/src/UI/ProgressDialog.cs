using System;
using System.Windows.Forms;

namespace GarveVan.UI;

// Finestra topmost per avanzamento download/install YAK; aggiorna percentuale e messaggio su richiesta.
internal partial class ProgressDialog : Form
{
    public ProgressDialog()
    {
        InitializeComponent();
    }

    // Aggiorna UI dal thread background; marshal su UI via Invoke se serve.
    public void UpdateProgress(string statusText, int percent, string? detailText = null)
    {
        if (InvokeRequired)
        {
            // Re-enters this method on the UI thread; Invoke blocks the calling worker until the
            // labels and bar are updated.
            Invoke(new Action<string, int, string?>(UpdateProgress), statusText, percent, detailText);
            return;
        }

        lblStatus.Text = statusText;
        lblDetail.Text = detailText ?? string.Empty;
        // Clamped to 0..100 because ProgressBar.Value throws outside Minimum..Maximum.
        pbMain.Value = Math.Max(0, Math.Min(100, percent));
    }
}
