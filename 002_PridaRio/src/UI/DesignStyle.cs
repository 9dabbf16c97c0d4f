using System.Drawing;
using System.Windows.Forms;

namespace PridaRio.UI;

/// <summary>
/// Applies the Stitch design language to WinForms controls: primary (white/Primary) action
/// buttons, flat dark buttons, and labels for body vs. column-section-header usage.
/// </summary>
public static class DesignStyle
{
    /// <summary>Used for labels that act as a column section header.</summary>
    public static void StyleSectionHeader(Control lbl)
    {
        lbl.BackColor = DesignColors.SurfaceContainerHighest;
        lbl.ForeColor = DesignColors.OnSurface;
        // Each call creates a new Font instance.
        lbl.Font = new Font("Segoe UI", 9f, FontStyle.Bold, GraphicsUnit.Point);
    }

    /// <summary>Used for ordinary body text / detail view text.</summary>
    public static void StyleBodyLabel(Control lbl)
    {
        // Takes the parent's background so the label blends in. Call it after the label is added
        // to its parent, otherwise the SurfaceContainer fallback is always used.
        lbl.BackColor = lbl.Parent?.BackColor ?? DesignColors.SurfaceContainer;
        lbl.ForeColor = DesignColors.OnSurfaceVariant;
        lbl.Font = new Font("Segoe UI", 8.25f, FontStyle.Regular, GraphicsUnit.Point);
    }

    /// <summary>Primary action button: white fill, dark text.</summary>
    public static void StyleActiveButton(Button btn)
    {
        btn.BackColor = DesignColors.Primary;
        btn.ForeColor = DesignColors.OnPrimary;
        // Flat style with no border gives the solid block look.
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        // Needed so BackColor is painted instead of the system visual-style background.
        btn.UseVisualStyleBackColor = false;
    }

    /// <summary>Flat dark secondary button — Cancel, Browse.</summary>
    public static void StyleDarkButton(Button btn)
    {
        btn.BackColor = DesignColors.SurfaceContainerHigh;
        btn.ForeColor = DesignColors.OnSurface;
        btn.FlatStyle = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor = false;
    }

    /// <summary>Checkbox row look: label color, dark background.</summary>
    public static void StyleCheckBox(Control c)
    {
        // Controls that are not a CheckBox are left unchanged.
        if (c is CheckBox cb)
        {
            // Same parent rule as labels, with SurfaceContainerLow as the fallback.
            cb.BackColor = cb.Parent?.BackColor ?? DesignColors.SurfaceContainerLow;
            cb.ForeColor = DesignColors.OnSurfaceVariant;
            cb.FlatStyle = FlatStyle.Flat;
        }
    }
}
