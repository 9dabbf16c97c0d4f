/*
 * Static helpers that apply the DesignColors palette and fixed fonts to individual WinForms
 * controls. Each call overwrites colours, and usually the flat style, on the control it is given.
 * Every font-setting call creates a new Font object. Body labels, radio buttons and check boxes
 * copy their parent's current BackColor, so they only match their container if they are styled
 * after being added to it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenveVia.UI;

public static class DesignStyle
{
    // ── Labels ────────────────────────────────────────────────────────────────

    public static void StyleSectionHeader(Control lbl)
    {
        lbl.BackColor = DesignColors.SurfaceContainerHighest;
        lbl.ForeColor = DesignColors.OnSurface;
        lbl.Font      = new Font("Inter", 9f, FontStyle.Bold);
    }

    public static void StyleBodyLabel(Control lbl)
    {
        // An explicit BackColor stops WinForms from inheriting the parent's colour, so the
        // parent's colour is copied at call time. A label with no parent yet gets
        // SurfaceContainer, and it will not follow later changes to the parent.
        lbl.BackColor = lbl.Parent?.BackColor ?? DesignColors.SurfaceContainer;
        lbl.ForeColor = DesignColors.OnSurfaceVariant;
        lbl.Font      = new Font("Inter", 8.25f, FontStyle.Regular);
    }

    // ── Text boxes ────────────────────────────────────────────────────────────

    /// <summary>Bright green fill — editable/active fields.</summary>
    public static void StyleEditableField(TextBox tb)
    {
        tb.BackColor   = DesignColors.PrimaryFixed;
        tb.ForeColor   = DesignColors.OnPrimaryFixed;
        // With BorderStyle.None the fill colour alone marks the field's bounds.
        tb.BorderStyle = BorderStyle.None;
        tb.Font        = new Font("Consolas", 9f, FontStyle.Regular);
    }

    /// <summary>Surface fill — read-only/display fields.</summary>
    public static void StyleReadOnlyField(TextBox tb)
    {
        tb.BackColor   = DesignColors.SurfaceContainerHighest;
        tb.ForeColor   = DesignColors.OnSurface;
        tb.BorderStyle = BorderStyle.None;
        // This call really makes the box read-only, not just styled like one; a field styled this
        // way rejects user edits until ReadOnly is reset.
        tb.ReadOnly    = true;
        tb.Font        = new Font("Consolas", 9f, FontStyle.Regular);
    }

    // ── Buttons ───────────────────────────────────────────────────────────────

    /// <summary>White fill — primary action (Tune, Check HW).</summary>
    public static void StyleActiveButton(Button btn)
    {
        btn.BackColor                 = DesignColors.Primary;
        btn.ForeColor                 = DesignColors.OnPrimary;
        btn.FlatStyle                 = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        // Turning this off lets the flat BackColor set above be painted instead of the system's
        // visual-style button background; the same step repeats in every button helper below.
        btn.UseVisualStyleBackColor   = false;
    }

    /// <summary>Glass fill — secondary actions (Select, Update).</summary>
    public static void StyleDarkButton(Button btn)
    {
        btn.BackColor                 = DesignColors.SurfaceContainerHigh;
        btn.ForeColor                 = DesignColors.OnSurface;
        btn.FlatStyle                 = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor   = false;
    }

    /// <summary>Stepper button fill — same glass tone as dark buttons, used for +/- controls.</summary>
    public static void StyleStepperButton(Button btn)
    {
        // Sets exactly the same values as StyleDarkButton.
        btn.BackColor                 = DesignColors.SurfaceContainerHigh;
        btn.ForeColor                 = DesignColors.OnSurface;
        btn.FlatStyle                 = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor   = false;
    }

    /// <summary>Minimal styling for tune-row buttons (cascade items + refresh).</summary>
    public static void StyleTuneButton(Button btn, Color accent)
    {
        // The text colour is always OnPrimary whatever accent the caller passes, so readability
        // depends on the accent being light enough.
        btn.BackColor                 = accent;
        btn.ForeColor                 = DesignColors.OnPrimary;
        btn.FlatStyle                 = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor   = false;
    }

    // ── GroupBox ──────────────────────────────────────────────────────────────

    public static void StyleGroupBox(GroupBox gb)
    {
        gb.BackColor = DesignColors.SurfaceContainerLow;
        gb.ForeColor = DesignColors.OnSurfaceVariant;
        gb.FlatStyle = FlatStyle.Flat;
    }

    /// <summary>
    /// Accepts any Control and changes nothing unless it is a RadioButton, so it can be run over a
    /// mixed control collection.
    /// </summary>
    public static void StyleRadioButton(Control c)
    {
        if (c is RadioButton rb)
        {
            // The parent colour is copied at call time for the same reason as in StyleBodyLabel,
            // with SurfaceContainerLow as the fallback when there is no parent.
            rb.BackColor = rb.Parent?.BackColor ?? DesignColors.SurfaceContainerLow;
            rb.ForeColor = DesignColors.OnSurfaceVariant;
            rb.FlatStyle = FlatStyle.Flat;
        }
    }

    /// <summary>
    /// Like StyleRadioButton, any other control type passes through unchanged.
    /// </summary>
    public static void StyleCheckBox(Control c)
    {
        if (c is CheckBox cb)
        {
            cb.BackColor = cb.Parent?.BackColor ?? DesignColors.SurfaceContainerLow;
            cb.ForeColor = DesignColors.OnSurfaceVariant;
            cb.FlatStyle = FlatStyle.Flat;
        }
    }
}
