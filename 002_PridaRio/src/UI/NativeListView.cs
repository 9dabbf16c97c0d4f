/*
 * Clears a ListView item's check-box square by sending `LVM_SETITEMSTATE` straight to the native
 * control.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PridaRio.UI;

/// <summary>Native ListView state messages.</summary>
internal static class NativeListView
{
    private const int LVM_FIRST = 0x1000;
    private const int LVM_SETITEMSTATE = LVM_FIRST + 43;
    private const uint LVIF_STATE = 0x0008;
    private const uint LVIS_STATEIMAGEMASK = 0xF000;

    /// <summary>
    /// Sequential Unicode layout mirroring the Win32 `LVITEM` up to `lParam`; only `mask`, `state`
    /// and `stateMask` are filled here.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LVITEM
    {
        public uint mask;
        public int iItem;
        public int iSubItem;
        public uint state;
        public uint stateMask;
        public IntPtr pszText;
        public int cchTextMax;
        public int iImage;
        public IntPtr lParam;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref LVITEM lParam);

    /// <summary>Clear the item's state image (its check box square).</summary>
    public static void HideCheckBox(ListViewItem item)
    {
        var lv = item.ListView;
        // Without a created handle nothing is sent, since reading `Handle` would force the native
        // control into existence.
        if (lv is null || !lv.IsHandleCreated) return;

        var lvi = new LVITEM
        {
            mask = LVIF_STATE,
            state = 0,
            stateMask = LVIS_STATEIMAGEMASK
        };
        // `stateMask` limits the change to the state-image bits, so a zero state removes the image
        // and leaves selection and focus bits untouched.
        SendMessage(lv.Handle, LVM_SETITEMSTATE, (IntPtr)item.Index, ref lvi);
    }
}
