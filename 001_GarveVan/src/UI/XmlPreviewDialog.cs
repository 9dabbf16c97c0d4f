/*
 * Lays out a resizable read-only viewer entirely in code. Anchors stretch the URL field and XML
 * box with the window. The copy-XML and close buttons have no fixed position; LayoutFooter places
 * them from the bottom-right corner on load and on every resize, then shrinks the XML box to end
 * above them. The close button or Enter returns OK.
 */
namespace GarveVan.UI;

/// <summary>
/// Dialog showing a URL and its XML content, with buttons to copy
/// either of them to the clipboard.
/// </summary>
internal class XmlPreviewDialog : Form
{
    private readonly TextBox _txtUrl;
    private readonly TextBox _txtXml;
    private readonly Button _btnCopyUrl;
    private readonly Button _btnCopyXml;
    private readonly Button _btnClose;

    internal XmlPreviewDialog(string url, string xml)
    {
        Text = Resources.Strings.XmlPreviewDlg_Title;
        Size = new Size(780, 560);
        MinimumSize = new Size(520, 360);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = DesignColors.Surface;

        // URL row
        var lblUrl = new Label
        {
            Text = Resources.Strings.XmlPreviewDlg_Lbl_URL,
            Location = new Point(12, 14),
            AutoSize = true,
            ForeColor = DesignColors.OnSurfaceVariant,
            Font = new Font("Inter", 8.25f, FontStyle.Regular, GraphicsUnit.Point),
            BackColor = DesignColors.Surface
        };
        _txtUrl = new TextBox
        {
            Text = url,
            Location = new Point(12, 32),
            Size = new Size(630, 22),
            Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            ReadOnly = true,
            TabStop = true
        };
        DesignStyle.StyleReadOnlyField(_txtUrl);
        // The height is set again after StyleReadOnlyField, so the single-line field is 22 pixels
        // whatever that call changed.
        _txtUrl.Height = 22;

        _btnCopyUrl = new Button
        {
            Text = Resources.Strings.XmlPreviewDlg_Btn_CopyURL,
            Location = new Point(652, 30),
            Size = new Size(100, 26),
            Anchor = AnchorStyles.Top | AnchorStyles.Right
        };
        DesignStyle.StyleDarkButton(_btnCopyUrl);
        // Copies the field's current text, which is the url passed in because the field is
        // read-only.
        _btnCopyUrl.Click += (_, _) => Clipboard.SetText(_txtUrl.Text);

        // XML row
        var lblXml = new Label
        {
            Text = Resources.Strings.XmlPreviewDlg_Lbl_XML,
            Location = new Point(12, 68),
            AutoSize = true,
            ForeColor = DesignColors.OnSurfaceVariant,
            Font = new Font("Inter", 8.25f, FontStyle.Regular, GraphicsUnit.Point),
            BackColor = DesignColors.Surface
        };
        _txtXml = new TextBox
        {
            Text = xml,
            Location = new Point(12, 86),
            Size = new Size(740, 390),
            Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            Multiline = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
            ReadOnly = true,
            TabStop = true
        };
        DesignStyle.StyleReadOnlyField(_txtXml);

        // No Location is set here, because LayoutFooter positions this button once the client size
        // is known.
        _btnCopyXml = new Button
        {
            Text = Resources.Strings.XmlPreviewDlg_Btn_CopyXML,
            Size = new Size(100, 26),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        DesignStyle.StyleDarkButton(_btnCopyXml);
        _btnCopyXml.Click += (_, _) => Clipboard.SetText(_txtXml.Text);

        // Close button
        _btnClose = new Button
        {
            Text = Resources.Strings.XmlPreviewDlg_Btn_Close,
            Size = new Size(80, 26),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            DialogResult = DialogResult.OK
        };
        // The button's DialogResult closes the form when clicked, and AcceptButton makes Enter do
        // the same.
        DesignStyle.StyleActiveButton(_btnClose);
        AcceptButton = _btnClose;

        Controls.AddRange(new Control[] { lblUrl, _txtUrl, _btnCopyUrl, lblXml, _txtXml, _btnCopyXml, _btnClose });

        Resize += (_, _) => LayoutFooter();
        // Load lays out the footer before the form first appears and selects the URL text so it
        // shows highlighted.
        Load += (_, _) => { LayoutFooter(); _txtUrl.SelectAll(); };
    }

    private void LayoutFooter()
    {
        // rowY leaves an 8-pixel bottom margin, and both footer buttons sit with their bottom
        // edges on it. For a 764×520 client area, rowY is 512, the close button sits at (672, 486)
        // and copy-XML at (564, 486).
        int rowY = ClientSize.Height - 8;
        _btnClose.Location = new Point(ClientSize.Width - _btnClose.Width - 12, rowY - _btnClose.Height);
        _btnCopyXml.Location = new Point(_btnClose.Left - _btnCopyXml.Width - 8, rowY - _btnCopyXml.Height);
        // The XML box stops 8 pixels above the buttons. With the close button's top at 486 and the
        // box's top at 86, the height is 486 − 86 − 8 = 392.
        _txtXml.Height = _btnClose.Top - _txtXml.Top - 8;
    }
}
