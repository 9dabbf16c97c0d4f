using System.Drawing;

namespace PridaRio.UI;

/// <summary>Color palette derived from the Stitch "Norviren.net Cleaner — Enterprise" design.</summary>
public static class DesignColors
{
    // Surfaces / containers.
    public static readonly Color Surface                 = Color.FromArgb(19, 19, 19);     // #131313
    /// <summary>
    /// Container shades get lighter as the surface is raised, from Low #252525 to Highest #555555.
    /// </summary>
    public static readonly Color SurfaceContainerLow     = Color.FromArgb(37, 37, 37);     // #252525
    public static readonly Color SurfaceContainer        = Color.FromArgb(51, 51, 51);     // #333333
    public static readonly Color SurfaceContainerHigh    = Color.FromArgb(68, 68, 68);     // #444444
    public static readonly Color SurfaceContainerHighest = Color.FromArgb(85, 85, 85);     // #555555
    public static readonly Color SurfaceBright           = Color.FromArgb(112, 112, 112);  // #707070
    public static readonly Color OnSurface               = Color.FromArgb(245, 244, 239);  // #F5F4EF — primary text
    public static readonly Color OnSurfaceVariant        = Color.FromArgb(212, 210, 202);  // #D4D2CA — secondary text

    // Brand accent and primary action colors.
    public static readonly Color PrimaryFixed            = Color.FromArgb(110, 237, 78);   // #6EED4E — Norviren.net lime
    /// <summary>
    /// The primary fill is white, not the lime accent; OnPrimary is the dark text colour chosen for
    /// contrast on that fill.
    /// </summary>
    public static readonly Color Primary                 = Color.White;                    // primary action fill
    public static readonly Color OnPrimary               = Color.FromArgb(46, 52, 0);      // #2E3400 — dark text on the primary fill
}
