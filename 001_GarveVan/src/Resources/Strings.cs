/*
 * Picks localized UI text from four embedded resource sets, one per language, using the two-letter
 * code of the current UI culture, with English as the fallback. Each property passes its own name
 * as the resource key to Get. Get tries the current language, then English, and finally returns
 * the key itself, so a lookup never yields null or an exception. The lookup runs on every property
 * read and nothing is cached, so a change of UI culture shows on the next read while text already
 * taken keeps its language.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;

namespace GarveVan.Resources;

/// <summary>
/// Accessor alle stringhe localizzate. Lingue disponibili: English (neutrale),
/// italiano, francese, spagnolo; per le altre lingue si usa la risorsa neutrale.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// Keyed by two-letter language code and compared ignoring case, so "IT" and "it" reach the
    /// same manager.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, ResourceManager> _managers;
    /// <summary>
    /// The English manager, used both for unlisted languages and for keys absent from the chosen
    /// language.
    /// </summary>
    private static readonly ResourceManager _neutral;

    /// <summary>
    /// Each language is its own embedded resource with its own base name, not a satellite assembly.
    /// Every manager is therefore read with the invariant culture, and the language is chosen by
    /// picking the manager.
    /// </summary>
    static Strings()
    {
        // Il nome embedded della risorsa neutrale e' "GarveVan.Resources.Strings" (senza ".en").
        var assembly = typeof(Strings).Assembly;
        // Construction only records the name; a resource that cannot be found surfaces later, as
        // an exception inside Get.
        var en = new ResourceManager("GarveVan.Resources.Strings", assembly);
        var it = new ResourceManager("GarveVan.Resources.Strings.it", assembly);
        var fr = new ResourceManager("GarveVan.Resources.Strings.fr", assembly);
        var es = new ResourceManager("GarveVan.Resources.Strings.es", assembly);
        // "en" and the neutral fallback are the same instance, so an English culture and an
        // unlisted one read identical text.
        _neutral = en;
        _managers = new Dictionary<string, ResourceManager>(StringComparer.OrdinalIgnoreCase)
        {
            ["en"] = en,
            ["it"] = it,
            ["fr"] = fr,
            ["es"] = es,
        };
    }

    /// <summary>
    /// Evaluated on every Get, so it uses the calling thread's CurrentUICulture at that moment.
    /// </summary>
    private static ResourceManager Current
    {
        get
        {
            // The region is ignored: "fr-CA" and "fr-FR" both give "fr", while "de-DE" gives "de",
            // which has no entry and falls back to English.
            var lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return _managers.TryGetValue(lang, out var rm) ? rm : _neutral;
        }
    }

    private static string Get(string key)
    {
        try
        {
            // GetString returns null for a key absent from a resource set, which moves the lookup
            // on to English and then to the key name; for example, a key missing only from the
            // Spanish set shows its English text.
            return Current.GetString(key, CultureInfo.InvariantCulture)
                ?? _neutral.GetString(key, CultureInfo.InvariantCulture)
                ?? key;
        }
        catch
        {
            // Any exception, such as a resource set that cannot be loaded, skips the English
            // fallback as well and shows the raw key.
            return key; // se la risorsa non e' leggibile, mostriamo la chiave
        }
    }

    /// <summary>
    /// nameof makes the property name the resource key. Renaming a property without renaming its
    /// entry in every resource set makes it show its own name, for example "UpdateDlg_Title".
    /// </summary>
    internal static string UpdateDlg_Title                => Get(nameof(UpdateDlg_Title));
    internal static string UpdateDlg_Col_Plugin           => Get(nameof(UpdateDlg_Col_Plugin));
    internal static string UpdateDlg_Col_Installed        => Get(nameof(UpdateDlg_Col_Installed));
    internal static string UpdateDlg_Col_Update           => Get(nameof(UpdateDlg_Col_Update));
    internal static string UpdateDlg_Col_Expiry           => Get(nameof(UpdateDlg_Col_Expiry));
    internal static string UpdateDlg_Grp_Channel          => Get(nameof(UpdateDlg_Grp_Channel));
    internal static string UpdateDlg_Rb_Stable            => Get(nameof(UpdateDlg_Rb_Stable));
    internal static string UpdateDlg_Rb_Beta              => Get(nameof(UpdateDlg_Rb_Beta));
    internal static string UpdateDlg_Btn_UpdateAll                => Get(nameof(UpdateDlg_Btn_UpdateAll));
    internal static string UpdateDlg_Btn_UpdateSel                => Get(nameof(UpdateDlg_Btn_UpdateSel));
    internal static string UpdateDlg_Btn_Later                    => Get(nameof(UpdateDlg_Btn_Later));
    internal static string UpdateDlg_New                          => Get(nameof(UpdateDlg_New));
    internal static string UpdateDlg_Msg_AllUpToDate              => Get(nameof(UpdateDlg_Msg_AllUpToDate));
    /// <summary>
    /// Separate from SettingsDlg_Msg_ServerUnreachable, so the two dialogs' texts are translated
    /// and fall back independently.
    /// </summary>
    internal static string UpdateDlg_Msg_ServerUnreachable        => Get(nameof(UpdateDlg_Msg_ServerUnreachable));
    // Modalita' Reinstalla
    internal static string UpdateDlg_Title_Reinstall      => Get(nameof(UpdateDlg_Title_Reinstall));
    internal static string UpdateDlg_Btn_ReinstallAll     => Get(nameof(UpdateDlg_Btn_ReinstallAll));
    internal static string UpdateDlg_Btn_ReinstallSel     => Get(nameof(UpdateDlg_Btn_ReinstallSel));
    internal static string UpdateDlg_Btn_BrowseYak => Get(nameof(UpdateDlg_Btn_BrowseYak));
    internal static string UpdateDlg_Btn_Close     => Get(nameof(UpdateDlg_Btn_Close));

    /// <summary>
    /// Filter text is returned exactly as stored; Get adds no formatting or escaping.
    /// </summary>
    internal static string YakFileDialog_Title            => Get(nameof(YakFileDialog_Title));
    internal static string YakFileDialog_Filter           => Get(nameof(YakFileDialog_Filter));

    internal static string NoKey_Title        => Get(nameof(NoKey_Title));
    internal static string NoKey_Message      => Get(nameof(NoKey_Message));

    internal static string License_KeyUpdated => Get(nameof(License_KeyUpdated));
    internal static string License_KeyAlready => Get(nameof(License_KeyAlready));
    internal static string License_KeyNone    => Get(nameof(License_KeyNone));
    internal static string License_KeyError        => Get(nameof(License_KeyError));
    internal static string License_KeyServerError  => Get(nameof(License_KeyServerError));

    internal static string ProgressDlg_Title   => Get(nameof(ProgressDlg_Title));
    internal static string ProgressDlg_Preparing => Get(nameof(ProgressDlg_Preparing));

    // Settings dialog
    internal static string SettingsDlg_Title             => Get(nameof(SettingsDlg_Title));
    /// <summary>
    /// These SettingsDlg keys are distinct from the similarly named UpdateDlg ones, so changing one
    /// translation leaves the other unchanged.
    /// </summary>
    internal static string SettingsDlg_Grp_Channel       => Get(nameof(SettingsDlg_Grp_Channel));
    internal static string SettingsDlg_Grp_Keys          => Get(nameof(SettingsDlg_Grp_Keys));
    internal static string SettingsDlg_Grp_License       => Get(nameof(SettingsDlg_Grp_License));
    internal static string SettingsDlg_Rb_Stable         => Get(nameof(SettingsDlg_Rb_Stable));
    internal static string SettingsDlg_Rb_Beta           => Get(nameof(SettingsDlg_Rb_Beta));
    internal static string SettingsDlg_Btn_ManualUpdate  => Get(nameof(SettingsDlg_Btn_ManualUpdate));
    internal static string SettingsDlg_Btn_Browse        => Get(nameof(SettingsDlg_Btn_Browse));
    internal static string SettingsDlg_Btn_ApplyV2C      => Get(nameof(SettingsDlg_Btn_ApplyV2C));
    internal static string SettingsDlg_Lic_Title         => Get(nameof(SettingsDlg_Lic_Title));
    internal static string SettingsDlg_Lic_ColFeature       => Get(nameof(SettingsDlg_Lic_ColFeature));
    internal static string SettingsDlg_Lic_ColState         => Get(nameof(SettingsDlg_Lic_ColState));
    internal static string SettingsDlg_Lic_ColExpiry        => Get(nameof(SettingsDlg_Lic_ColExpiry));
    internal static string SettingsDlg_Lic_Active         => Get(nameof(SettingsDlg_Lic_Active));
    internal static string SettingsDlg_Lic_Expired        => Get(nameof(SettingsDlg_Lic_Expired));
    internal static string SettingsDlg_Lic_Perpetual      => Get(nameof(SettingsDlg_Lic_Perpetual));
    internal static string SettingsDlg_Lic_None           => Get(nameof(SettingsDlg_Lic_None));
    internal static string SettingsDlg_Btn_Refresh       => Get(nameof(SettingsDlg_Btn_Refresh));
    internal static string SettingsDlg_Btn_OK            => Get(nameof(SettingsDlg_Btn_OK));
    internal static string SettingsDlg_Btn_Cancel        => Get(nameof(SettingsDlg_Btn_Cancel));
    internal static string SettingsDlg_Lbl_LicStatus  => Get(nameof(SettingsDlg_Lbl_LicStatus));
    internal static string SettingsDlg_Lbl_Features   => Get(nameof(SettingsDlg_Lbl_Features));
    internal static string SettingsDlg_Status_Loading => Get(nameof(SettingsDlg_Status_Loading));
    internal static string SettingsDlg_Status_Active  => Get(nameof(SettingsDlg_Status_Active));
    internal static string SettingsDlg_Status_NoKey   => Get(nameof(SettingsDlg_Status_NoKey));
    internal static string SettingsDlg_FileDialog_Title  => Get(nameof(SettingsDlg_FileDialog_Title));
    internal static string SettingsDlg_FileDialog_Filter => Get(nameof(SettingsDlg_FileDialog_Filter));
    /// <summary>
    /// Message and caption keys pair up by name only; each is looked up on its own, so a missing
    /// caption falls back without affecting its message.
    /// </summary>
    internal static string SettingsDlg_Msg_NoHasp              => Get(nameof(SettingsDlg_Msg_NoHasp));
    internal static string SettingsDlg_Cap_License             => Get(nameof(SettingsDlg_Cap_License));
    internal static string SettingsDlg_Msg_NoUpdate            => Get(nameof(SettingsDlg_Msg_NoUpdate));
    internal static string SettingsDlg_Msg_ServerUnreachable   => Get(nameof(SettingsDlg_Msg_ServerUnreachable));
    internal static string SettingsDlg_Cap_ServerUnreachable   => Get(nameof(SettingsDlg_Cap_ServerUnreachable));
    internal static string SettingsDlg_Msg_AlreadyApplied      => Get(nameof(SettingsDlg_Msg_AlreadyApplied));
    internal static string SettingsDlg_Msg_Success             => Get(nameof(SettingsDlg_Msg_Success));
    internal static string SettingsDlg_Msg_HaspUnreachable     => Get(nameof(SettingsDlg_Msg_HaspUnreachable));
    internal static string SettingsDlg_Cap_LicenseError        => Get(nameof(SettingsDlg_Cap_LicenseError));
    internal static string SettingsDlg_Msg_ApplyFailed         => Get(nameof(SettingsDlg_Msg_ApplyFailed));

    // XmlPreviewDlg
    internal static string XmlPreviewDlg_Title           => Get(nameof(XmlPreviewDlg_Title));
    internal static string XmlPreviewDlg_Lbl_URL         => Get(nameof(XmlPreviewDlg_Lbl_URL));
    internal static string XmlPreviewDlg_Lbl_XML         => Get(nameof(XmlPreviewDlg_Lbl_XML));
    internal static string XmlPreviewDlg_Btn_CopyURL     => Get(nameof(XmlPreviewDlg_Btn_CopyURL));
    internal static string XmlPreviewDlg_Btn_CopyXML     => Get(nameof(XmlPreviewDlg_Btn_CopyXML));
    internal static string XmlPreviewDlg_Btn_Close       => Get(nameof(XmlPreviewDlg_Btn_Close));

    // Plugin
    internal static string Plugin_Progress_Updating      => Get(nameof(Plugin_Progress_Updating));
    /// <summary>
    /// Returned unformatted; any placeholders in this text are filled by the caller, not by Get.
    /// </summary>
    internal static string Plugin_Progress_WithPercent   => Get(nameof(Plugin_Progress_WithPercent));
    internal static string Plugin_Progress_Done          => Get(nameof(Plugin_Progress_Done));
    internal static string Plugin_Summary_Success_Header => Get(nameof(Plugin_Summary_Success_Header));
    internal static string Plugin_Summary_Error_Header   => Get(nameof(Plugin_Summary_Error_Header));
    internal static string Plugin_Summary_Restart        => Get(nameof(Plugin_Summary_Restart));
    internal static string Plugin_Cap_Error              => Get(nameof(Plugin_Cap_Error));
    /// <summary>
    /// Like every property above, a key missing from all resource sets reads as its own name here,
    /// for example "Plugin_Cap_Updates".
    /// </summary>
    internal static string Plugin_Cap_Updates            => Get(nameof(Plugin_Cap_Updates));

}
