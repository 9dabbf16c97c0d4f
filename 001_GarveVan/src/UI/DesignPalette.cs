/*
 * Holds the color constants and a set of static helpers that assign them to WinForms controls, so
 * forms take colors, flat styles and fonts from one place. Each helper changes the control passed
 * in, returns nothing and keeps no state. Helpers that copy the parent's BackColor read it at call
 * time, so they must run after the control is added to its parent; otherwise they use a fixed
 * surface color.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GarveVan.UI;

/// <summary>
/// Brand tokens from design.md.
/// WinForms controls don't natively honor CSS variables — these helpers apply the
/// palette uniformly so each form sets `BackColor`/`ForeColor` from a single source.
/// </summary>
public static class DesignColors
{
    // surface tokens
    public static readonly Color Surface                 = Color.FromArgb(0x13, 0x13, 0x13);
    /// <summary>
    /// The surface values have equal red, green and blue parts, so each is a neutral gray. The
    /// container steps lighten from 0x0a up to 0x70, and Surface (0x13) falls between Lowest and
    /// Low.
    /// </summary>
    public static readonly Color SurfaceContainerLowest  = Color.FromArgb(0x0a, 0x0a, 0x0a);
    public static readonly Color SurfaceContainerLow     = Color.FromArgb(0x25, 0x25, 0x25);
    public static readonly Color SurfaceContainer        = Color.FromArgb(0x33, 0x33, 0x33);
    public static readonly Color SurfaceContainerHigh    = Color.FromArgb(0x44, 0x44, 0x44);
    public static readonly Color SurfaceContainerHighest = Color.FromArgb(0x55, 0x55, 0x55);
    public static readonly Color SurfaceBright           = Color.FromArgb(0x70, 0x70, 0x70);
    public static readonly Color OnSurface               = Color.FromArgb(0xf5, 0xf4, 0xef);
    public static readonly Color OnSurfaceVariant        = Color.FromArgb(0xd4, 0xd2, 0xca);

    // primary — only for editable fields and the primary action
    public static readonly Color PrimaryFixed     = Color.FromArgb(0x6e, 0xed, 0x4e);
    public static readonly Color SurfaceTint      = Color.FromArgb(0x32, 0xd1, 0x47);
    public static readonly Color OnPrimaryFixed   = Color.FromArgb(0x07, 0x1e, 0x00);
    /// <summary>
    /// Primary is plain white, and the dark OnPrimary goes on top of it, so active buttons show
    /// dark text on a light fill.
    /// </summary>
    public static readonly Color Primary          = Color.White;
    public static readonly Color OnPrimary        = Color.FromArgb(0x2e, 0x34, 0x00);

    // outlines
    public static readonly Color Outline          = Color.FromArgb(0x91, 0x92, 0x7c);
    public static readonly Color OutlineVariant   = Color.FromArgb(0x46, 0x48, 0x35);

    // semantic accent (use sparingly)
    public static readonly Color SecondaryFixed   = Color.FromArgb(0xd1, 0xe6, 0xf0);
}

/// <summary>
/// Apply design.md tokens to WinForms controls.
/// </summary>
public static class DesignStyle
{
    /// <summary>
    /// Section headers get a fixed fill whatever their parent is, unlike body labels. Each call
    /// creates a new Font object.
    /// </summary>
    public static void StyleSectionHeader(Control lbl)
    {
        lbl.BackColor = DesignColors.SurfaceContainerHighest;
        lbl.ForeColor = DesignColors.OnSurface;
        lbl.Font      = new Font("Inter", 9f, FontStyle.Bold);
    }

    public static void StyleBodyLabel(Control lbl)
    {
        // Copying the parent's background lets the label blend in. If the label has no parent yet,
        // the fallback is SurfaceContainer.
        lbl.BackColor = lbl.Parent?.BackColor ?? DesignColors.SurfaceContainer;
        lbl.ForeColor = DesignColors.OnSurfaceVariant;
        lbl.Font      = new Font("Inter", 8.25f, FontStyle.Regular);
    }

    public static void StyleEditableField(TextBox tb)
    {
        // Editable fields get the bright PrimaryFixed fill, which sets them apart from read-only
        // fields that use the gray SurfaceContainerHighest.
        tb.BackColor   = DesignColors.PrimaryFixed;
        tb.ForeColor   = DesignColors.OnPrimaryFixed;
        tb.BorderStyle = BorderStyle.None;          // flat — no bevel
        tb.Font        = new Font("Consolas", 9f);
    }

    public static void StyleReadOnlyField(TextBox tb)
    {
        tb.BackColor   = DesignColors.SurfaceContainerHighest;
        tb.ForeColor   = DesignColors.OnSurface;
        tb.BorderStyle = BorderStyle.None;
        // This helper also makes the box non-editable, so it changes behavior as well as
        // appearance.
        tb.ReadOnly    = true;
        tb.Font        = new Font("Consolas", 9f);
    }

    public static void StyleActiveButton(Button btn)
    {
        btn.BackColor               = DesignColors.Primary;
        btn.ForeColor               = DesignColors.OnPrimary;
        btn.FlatStyle               = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        // UseVisualStyleBackColor must be false, or the themed renderer ignores BackColor.
        // BorderSize 0 only takes effect because FlatStyle is Flat.
        btn.UseVisualStyleBackColor = false;
    }

    public static void StyleDarkButton(Button btn)
    {
        btn.BackColor               = DesignColors.SurfaceContainerHigh;
        btn.ForeColor               = DesignColors.OnSurface;
        btn.FlatStyle               = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor = false;
    }

    /// <summary>
    /// Sets exactly the same values as StyleDarkButton.
    /// </summary>
    public static void StyleStepperButton(Button btn)
    {
        btn.BackColor               = DesignColors.SurfaceContainerHigh;
        btn.ForeColor               = DesignColors.OnSurface;
        btn.FlatStyle               = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor = false;
    }

    public static void StyleTuneButton(Button btn, Color accent)
    {
        btn.BackColor               = accent;
        // Text stays OnPrimary whatever accent is passed; only the fill changes.
        btn.ForeColor               = DesignColors.OnPrimary;
        btn.FlatStyle               = FlatStyle.Flat;
        btn.FlatAppearance.BorderSize = 0;
        btn.UseVisualStyleBackColor = false;
    }

    public static void StyleGroupBox(GroupBox gb)
    {
        gb.BackColor = DesignColors.SurfaceContainerLow;
        gb.ForeColor = DesignColors.OnSurfaceVariant;
        gb.FlatStyle = FlatStyle.Flat;
    }

    public static void StyleRadioButton(Control c)
    {
        // Controls that are not RadioButtons are left untouched, so a caller can pass every child
        // of a container. The fallback matches the group box fill.
        if (c is RadioButton rb)
        {
            rb.BackColor = rb.Parent?.BackColor ?? DesignColors.SurfaceContainerLow;
            rb.ForeColor = DesignColors.OnSurfaceVariant;
            rb.FlatStyle = FlatStyle.Flat;
        }
    }

    public static void StyleCheckBox(Control c)
    {
        // Same type check and parent-color rule as StyleRadioButton, applied to check boxes.
        if (c is CheckBox cb)
        {
            cb.BackColor = cb.Parent?.BackColor ?? DesignColors.SurfaceContainerLow;
            cb.ForeColor = DesignColors.OnSurfaceVariant;
            cb.FlatStyle = FlatStyle.Flat;
        }
    }
}
