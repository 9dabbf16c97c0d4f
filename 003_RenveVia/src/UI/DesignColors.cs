namespace RenveVia.UI;

using System.Drawing;

/// <summary>Design palette. Swap these values to change the whole theme.</summary>
public static class DesignColors
{
    // Surfaces — from darkest (base canvas) to lightest (elevated cards)
    public static readonly Color Surface                 = Color.FromArgb(0x13, 0x13, 0x13);
    /// <summary>
    /// Darker than Surface (0x0A vs 0x13), so this sits below the base canvas rather than above it.
    /// </summary>
    public static readonly Color SurfaceContainerLowest  = Color.FromArgb(0x0A, 0x0A, 0x0A);
    public static readonly Color SurfaceContainerLow     = Color.FromArgb(0x25, 0x25, 0x25);
    public static readonly Color SurfaceContainer        = Color.FromArgb(0x33, 0x33, 0x33);
    public static readonly Color SurfaceContainerHigh    = Color.FromArgb(0x44, 0x44, 0x44);
    public static readonly Color SurfaceContainerHighest = Color.FromArgb(0x55, 0x55, 0x55);
    public static readonly Color SurfaceBright           = Color.FromArgb(0x70, 0x70, 0x70);

    // Text
    public static readonly Color OnSurface               = Color.FromArgb(0xF5, 0xF4, 0xEF);
    /// <summary>
    /// Text colour for body labels, group boxes, radio buttons and check boxes.
    /// </summary>
    public static readonly Color OnSurfaceVariant        = Color.FromArgb(0xD4, 0xD2, 0xCA);

    // Active accent — bright green, used for editable fields and gauge fill
    public static readonly Color PrimaryFixed            = Color.FromArgb(0x6E, 0xED, 0x4E);
    public static readonly Color SurfaceTint             = Color.FromArgb(0x32, 0xD1, 0x47);
    /// <summary>
    /// Text colour on the green editable fields.
    /// </summary>
    public static readonly Color OnPrimaryFixed          = Color.FromArgb(0x07, 0x1E, 0x00);

    // Neutral fill — primary action button (Tune, Check HW, cascade items)
    public static readonly Color Primary                 = Color.White;
    /// <summary>
    /// Text colour on both the white Primary buttons and the accent fills of tune buttons.
    /// </summary>
    public static readonly Color OnPrimary               = Color.FromArgb(0x2E, 0x34, 0x00);

    // Borders
    public static readonly Color Outline                 = Color.FromArgb(0x91, 0x92, 0x7C);
    public static readonly Color OutlineVariant          = Color.FromArgb(0x46, 0x48, 0x35);

    // Secondary fixed — softer blue-white for pills and disabled states
    public static readonly Color SecondaryFixed          = Color.FromArgb(0xD1, 0xE6, 0xF0);
}
