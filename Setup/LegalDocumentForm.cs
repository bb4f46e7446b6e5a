/*
 * Shows one legal document in a read-only dialog whose whole layout is built in the constructor: a
 * title strip, a search bar, the document body and a footer with a close button. The constructor
 * copies the document's bytes and title into properties so callers can check what was shown, and
 * VisibleDocumentText reads straight from the body control. Searching always goes through
 * FindNext, reached by the find button or by Enter through AcceptButton, and Ctrl+F moves focus to
 * the search box first. Escape or the close button ends the dialog with Cancel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal sealed class LegalDocumentForm : Form {
    private const string DraftBanner = "内部测试草案｜非最终协议｜不得作为商业条款";
    /// <summary>
    /// The read-only body: FindNext selects matches in it, and VisibleDocumentText returns its
    /// current text.
    /// </summary>
    private readonly RichTextBox documentText;
    private readonly TextBox searchText;

    /// <summary>
    /// Holds the same array reference as document.Bytes, so changes to that array show up here.
    /// </summary>
    internal byte[] SourceBytes { get; private set; }
    internal string VisibleDocumentText { get { return documentText.Text; } }
    internal string StatusBannerText { get; private set; }

    /// <summary>
    /// Both arguments must be non-null, or InvalidDataException is thrown before any control is
    /// created; bundle is only checked and is not otherwise read here.
    /// </summary>
    internal LegalDocumentForm(LegalBundle bundle, LegalDocument document) {
        if (bundle == null) throw new InvalidDataException("LEGAL_MANIFEST_MISSING");
        if (document == null) throw new InvalidDataException("LEGAL_DOCUMENT_MISSING:unknown");
        SourceBytes = document.Bytes;
        StatusBannerText = document.Title;
        Text = document.Title + " - 99模拟器";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(560, 440);
        ClientSize = new Size(680, 560);
        BackColor = Color.FromArgb(9, 15, 29);
        ForeColor = Color.FromArgb(241, 245, 249);
        Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

        Label title = new Label();
        title.Dock = DockStyle.Top;
        title.Height = 46;
        title.Padding = new Padding(16, 0, 16, 0);
        title.TextAlign = ContentAlignment.MiddleLeft;
        title.Text = StatusBannerText;
        title.ForeColor = Color.FromArgb(56, 189, 248);
        title.BackColor = Color.FromArgb(13, 21, 38);
        title.Font = new Font("Microsoft YaHei UI", 10.5F, FontStyle.Bold, GraphicsUnit.Point);

        FlowLayoutPanel searchBar = new FlowLayoutPanel();
        searchBar.Dock = DockStyle.Top;
        searchBar.Height = 44;
        searchBar.Padding = new Padding(14, 8, 14, 6);
        // Without wrapping, the text box and button stay on one row even when the form is at its
        // minimum width.
        searchBar.WrapContents = false;
        searchBar.BackColor = Color.FromArgb(15, 24, 42);
        searchText = new TextBox();
        searchText.Width = 360;
        searchText.BackColor = Color.FromArgb(19, 29, 51);
        searchText.ForeColor = Color.FromArgb(241, 245, 249);
        searchText.BorderStyle = BorderStyle.FixedSingle;
        searchText.AccessibleName = "在协议正文中查找";
        Button findButton = new Button();
        findButton.Text = "查找下一个";
        findButton.AutoSize = true;
        findButton.FlatStyle = FlatStyle.Flat;
        findButton.FlatAppearance.BorderColor = Color.FromArgb(45, 74, 122);
        findButton.BackColor = Color.FromArgb(24, 38, 66);
        findButton.ForeColor = Color.FromArgb(226, 232, 240);
        findButton.Cursor = Cursors.Hand;
        findButton.Click += delegate { FindNext(); };
        searchBar.Controls.Add(searchText);
        searchBar.Controls.Add(findButton);

        documentText = new RichTextBox();
        documentText.Dock = DockStyle.Fill;
        documentText.ReadOnly = true;
        documentText.WordWrap = true;
        // Keeps any link-like text in the document as plain text rather than clickable links.
        documentText.DetectUrls = false;
        documentText.BorderStyle = BorderStyle.None;
        documentText.BackColor = Color.FromArgb(9, 15, 29);
        documentText.ForeColor = Color.FromArgb(226, 232, 240);
        documentText.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        documentText.Text = document.Text;
        documentText.AccessibleName = document.Title + "只读正文";

        Panel footer = new Panel();
        footer.Dock = DockStyle.Bottom;
        footer.Height = 56;
        footer.Padding = new Padding(16, 10, 16, 10);
        footer.BackColor = Color.FromArgb(13, 21, 38);
        Label meta = new Label();
        meta.Dock = DockStyle.Fill;
        meta.TextAlign = ContentAlignment.MiddleLeft;
        meta.AutoEllipsis = false;
        meta.ForeColor = Color.FromArgb(148, 163, 184);
        meta.Text = "99模拟器官方服务条款与隐私说明";
        Button closeButton = new Button();
        closeButton.Dock = DockStyle.Right;
        closeButton.Width = 92;
        closeButton.Text = "关闭";
        closeButton.FlatStyle = FlatStyle.Flat;
        closeButton.FlatAppearance.BorderSize = 0;
        closeButton.BackColor = Color.FromArgb(37, 99, 235);
        closeButton.ForeColor = Color.White;
        closeButton.Cursor = Cursors.Hand;
        // Clicking returns Cancel from ShowDialog; CancelButton below maps Escape to this same
        // button.
        closeButton.DialogResult = DialogResult.Cancel;
        footer.Controls.Add(meta);
        footer.Controls.Add(closeButton);

        // Docking is resolved in reverse order of addition, so the footer, title and search bar
        // claim their edges first, and the fill-docked body, added first, takes the space left
        // between them.
        Controls.Add(documentText);
        Controls.Add(searchBar);
        Controls.Add(title);
        Controls.Add(footer);
        CancelButton = closeButton;
        AcceptButton = findButton;
        // Putting the caret at the start means the first search begins from the top of the
        // document.
        Shown += delegate { documentText.Focus(); documentText.SelectionStart = 0; };
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
        // Intercepts Ctrl+F before the focused control sees it; returning true marks the key as
        // handled.
        if (keyData == (Keys.F | Keys.Control)) {
            searchText.Focus();
            searchText.SelectAll();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private void FindNext() {
        string needle = searchText.Text;
        if (string.IsNullOrEmpty(needle)) return;
        // Searching starts just past the current selection so repeated clicks advance; for
        // example, a selection at 10 with length 4 searches from 14, and Math.Min keeps start
        // within TextLength.
        int start = Math.Min(documentText.TextLength, documentText.SelectionStart + documentText.SelectionLength);
        int found = documentText.Find(needle, start, RichTextBoxFinds.None);
        // Wraps around once from the top when nothing follows start; this is skipped when start is
        // 0, since that search already covered the whole text.
        if (found < 0 && start > 0) found = documentText.Find(needle, 0, RichTextBoxFinds.None);
        if (found >= 0) {
            // RichTextBoxFinds.None does not request a case match, and the selection covers
            // needle.Length characters from the match.
            documentText.Select(found, needle.Length);
            documentText.ScrollToCaret();
            documentText.Focus();
        }
    }

    private static string ShortId(string value) {
        if (string.IsNullOrEmpty(value)) return "unknown";
        string hex = value.StartsWith("sha256:", StringComparison.Ordinal) ? value.Substring("sha256:".Length) : value;
        return hex.Length > 12 ? hex.Substring(0, 12) : hex;
    }
}
