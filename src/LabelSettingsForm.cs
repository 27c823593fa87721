/*
 * Shows and saves the label-output settings: the label printer, the main PC ↔ workshop
 * send/receive/close switches, the pre-print ship check, and sharing the stock board with phones.
 * The constructor reads the current values from AppDb, and Save writes them back only when [저장] is
 * clicked. If receiving was just switched on, Save also replays orders that were held while it was
 * off. The layout send, apply and undo buttons call SiblingSync at once, independent of Save, and
 * record any change in LayoutChanged. Messages all pass through Notice, and OnLoad resizes the
 * form to fit the screen it opens on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec
{
    /// <summary>
    /// '⚙ 라벨 설정' 창 — 라벨 출력 전반을 한 곳에서.
    /// </summary>
    internal sealed class LabelSettingsForm : Form
    {
        readonly AppDb _db;
        /// <summary>
        /// These checkboxes mirror settings in AppDb; editing them changes nothing until Save runs.
        /// </summary>
        readonly CheckBox _send, _receive, _shipCheck, _close, _share;
        readonly Button _sharePhones;
        Button _names;
        /// <summary>
        /// These internal properties expose the private controls to other code in the assembly;
        /// they add no behaviour of their own.
        /// </summary>
        internal ComboBox LabelPrinterForTest => _labelPrinter;
        internal CheckBox SendBox => _send;
        internal CheckBox ReceiveBox => _receive;
        internal CheckBox CloseBox => _close;

        internal Button NamesButton => _names;
        internal CheckBox ShareBox => _share;
        internal Button SharePhonesButton => _sharePhones;

        // 라벨 출력기(printer_라벨 설정에 저장).
        readonly ComboBox _labelPrinter;

        /// <summary>화면 설정을 적용했거나 되돌렸으면 true.</summary>
        internal bool LayoutChanged { get; private set; }
        internal Button SendLayoutButton => _sendLayout;
        internal Button ApplyLayoutButton => _applyLayout;
        internal Button UndoLayoutButton => _undoLayout;
        /// <summary>
        /// Unlike the checkboxes, these buttons act immediately through SiblingSync, so cancelling
        /// the form does not undo a send, apply or undo.
        /// </summary>
        readonly Button _sendLayout, _applyLayout, _undoLayout;
        readonly ToolTip _tip;
        Panel _body, _foot;
        FlowLayoutPanel _list;
        Label _head;
        Button _ok, _cancel;
        internal Panel BodyForTest => _body;
        internal Button OkForTest => _ok;
        internal Button CancelForTest => _cancel;
        /// <summary>
        /// Holds the text of the most recent Notice, whether it was shown in a message box or
        /// handed to NoticeForTest.
        /// </summary>
        internal string? LastNotice { get; private set; }
        /// <summary>
        /// Static, so once set it replaces the message box for every instance of this form until it
        /// is cleared.
        /// </summary>
        internal static Action<string>? NoticeForTest;

        /// <summary>라벨 프린터, 메인 PC·작업장 주고받기, 재고주문판 공유, 화면 설정 보내기·적용을 한 창에.</summary>
        public LabelSettingsForm(AppDb db)
        {
            _db = db;
            Text = "⚙ 라벨 설정";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            Size = new Size(660, 760);
            Font = new Font("맑은 고딕", 11f);
            _tip = new ToolTip();

            _head = new Label
            {
                Dock = DockStyle.Top, Height = 44, Text = "⚙ 라벨 설정", ForeColor = LabelMainForm.Navy,
                Font = new Font("맑은 고딕", 16f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft
            };
            _list = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            _body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 8, 12, 8) };
            // Docked controls added later are laid out first, so adding _head after _list puts the
            // title above the list.
            _body.Controls.Add(_list);
            _body.Controls.Add(_head);

            // 라벨 프린터 — 0번은 '윈도우 기본 프린터'(빈 값으로 저장).
            _labelPrinter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 420, Font = new Font("맑은 고딕", 12f) };
            _labelPrinter.Items.Add("(기본 프린터)");
            // Reading InstalledPrinters can throw; if it does, the combo keeps only the
            // default-printer entry.
            try { foreach (string p in System.Drawing.Printing.PrinterSettings.InstalledPrinters) _labelPrinter.Items.Add(p); }
            catch (Exception) { /* 프린터 목록을 못 읽으면 기본 프린터만 */ }
            string chosen = _db.GetSetting("printer_라벨", "");
            // An empty setting selects entry 0. A saved name that is not installed gives -1 and is
            // appended on the next line, so Save writes it back unchanged instead of silently
            // switching to the default.
            int at = chosen.Length == 0 ? 0 : _labelPrinter.Items.IndexOf(chosen);
            if (at < 0) { _labelPrinter.Items.Add(chosen); at = _labelPrinter.Items.Count - 1; }
            _labelPrinter.SelectedIndex = at;
            var printerBox = new GroupBox { Text = "라벨 프린터", Width = 580, Height = 70, Font = new Font("맑은 고딕", 10.5f), ForeColor = Color.FromArgb(71, 85, 105), Margin = new Padding(0, 4, 0, 6) };
            _labelPrinter.Location = new Point(14, 28);
            printerBox.Controls.Add(_labelPrinter);
            _list.Controls.Add(printerBox);

            _send = Box("메인 PC 주문을 작업장으로 보내기", "메인 PC에서 적은 납품 주문이 작업장 라벨출력기에 저절로 들어갑니다.");
            _receive = Box("메인 PC 주문 받기", "작업장: 메인 PC가 보낸 주문을 받아 주문 목록에 넣습니다. 끄면 받은 주문은 보류로 남습니다.");
            _shipCheck = Box("출고 전 확인", "라벨을 찍은 납품처와 거래명세서가 맞는지 인쇄 전에 확인합니다.");
            _close = Box("작업장 마감 보내기", "작업장: 그날 일을 마치면 [마감]으로 메인 PC에 알립니다.");
            _share = Box("재고주문판 폰으로 공유", "재고주문판이 바뀌면 연결한 폰·태블릿에 저절로 보입니다.");
            _send.Checked = SiblingSync.On(_db, "label.send_enabled");
            _receive.Checked = SiblingSync.On(_db, "label.receive_hq");
            // The ship check defaults to on: only a stored "0" unchecks it, so a missing setting,
            // read as "", shows it checked.
            _shipCheck.Checked = _db.GetSetting("label.ship_check", "") != "0";
            _close.Checked = SiblingSync.On(_db, "label.close_enabled");
            _share.Checked = BoardShare.Enabled(_db);
            _list.Controls.Add(Group("메인 PC ↔ 작업장", _send, _receive, _close));
            _list.Controls.Add(Group("인쇄·공유", _shipCheck, _share));

            _sharePhones = new Button { Text = "📶 폰·태블릿 연결", AutoSize = true, Height = 40, FlatStyle = FlatStyle.Flat, Font = new Font("맑은 고딕", 11f, FontStyle.Bold), Cursor = Cursors.Hand, Margin = new Padding(0, 0, 0, 8) };
            // The links form is modal and disposed by using; its callback is a no-op.
            _sharePhones.Click += (_, _) => { using var f = new MobileLinksForm(_db, _ => { }); f.ShowDialog(this); };
            _list.Controls.Add(_sharePhones);

            // 화면 설정(재고주문판 배치) 주고받기.
            var layoutRow = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Width = 580, Margin = new Padding(0, 4, 0, 6) };
            // The label names the other side by role, and IsBranch is read only once here.
            _sendLayout = new Button { Text = IsBranch ? "📤 메인 PC로 화면 설정 보내기" : "📤 작업장으로 화면 설정 보내기", AutoSize = true, Height = 40, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            bool pending = SiblingSync.HasPendingLayout(_db);
            // Apply is enabled only when a received layout is waiting.
            _applyLayout = new Button { Text = ApplyLayoutTitle + (pending ? "" : " (받은 것 없음)"), AutoSize = true, Height = 40, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Enabled = pending };
            _undoLayout = new Button { Text = "↩ 실행 취소", AutoSize = true, Height = 40, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Enabled = SiblingSync.CanUndoLayout(_db) };
            _sendLayout.Click += async (_, _) => await SendLayoutAsync();
            _applyLayout.Click += (_, _) => ApplyLayout();
            _undoLayout.Click += (_, _) => UndoLayout();
            // The send button shows only for the roles "hq" and "branch", while apply and undo
            // stay visible for any role.
            _sendLayout.Visible = _db.GetSetting("sync.role", "") is "hq" or "branch";
            layoutRow.Controls.AddRange(new Control[] { _sendLayout, _applyLayout, _undoLayout });
            _list.Controls.Add(layoutRow);
            _tip.SetToolTip(_sendLayout, "재고주문판의 품목·납품처 배치와 글자 크기를 상대 PC로 보냅니다.");

            _foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 10, 12, 8) };
            _ok = new Button { Text = "저장", Width = 120, Height = 44, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, Font = new Font("맑은 고딕", 12f, FontStyle.Bold) };
            _cancel = new Button { Text = "취소", Width = 100, Height = 44, FlatStyle = FlatStyle.Flat, Font = new Font("맑은 고딕", 12f) };
            _ok.Click += (_, _) =>
            {
                // Save runs before the dialog result is set, so the replay notice appears while
                // the form is still open.
                int replayed = Save();
                if (replayed > 0) Notice($"보류해 둔 메인 PC 주문 {replayed}건을 넣었습니다.", "메인 PC 주문 받기");
                DialogResult = DialogResult.OK;
                Close();
            };
            _cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            _foot.Controls.Add(_ok);
            _foot.Controls.Add(_cancel);
            // Makes Esc click Cancel.
            CancelButton = _cancel;
            Controls.Add(_body);
            Controls.Add(_foot);
        }

        void Notice(string text, string title)
        {
            LastNotice = text;
            if (NoticeForTest is not null)
            {
                NoticeForTest(text);
                return;
            }

            MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        internal async Task SendLayoutAsync()
        {
            // Disabled while awaiting so repeated clicks cannot start overlapping sends.
            _sendLayout.Enabled = false;
            try
            {
                int count = await SiblingSync.SendLayoutAsync(_db);
                Notice(IsBranch
                    ? $"메인 PC로 화면 설정 {count}가지를 보냈습니다.\n메인 PC 재고주문판은 자기 품목·판 모양을 그대로 쓰고, [🔗 외부 재고]를 누르면 같은 품목의 재고만 이 PC 값으로 보여 줍니다."
                    : $"작업장으로 화면 설정 {count}가지를 보냈습니다.\n작업장 라벨출력기에 '메인 PC에서 보낸 화면 설정이 있습니다'가 뜨고, 작업장에서 [적용]을 누르면 바뀝니다.",
                    "설정 보내기");
            }
            catch (Exception e) when (e is InvalidOperationException or System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                Notice("보내지 못했습니다: " + e.Message, "설정 보내기");
            }
            finally { if (!IsDisposed) _sendLayout.Enabled = true; }
        }

        internal void ApplyLayout()
        {
            // Returns how many settings were applied and fills missing with items the received
            // layout names but this PC lacks, which MissingNote turns into text.
            int n = SiblingSync.ApplyPendingLayout(_db, out List<string>? missing);
            // OR-assignment keeps LayoutChanged true once any apply or undo has succeeded.
            LayoutChanged |= n > 0;
            // Apply is disabled whatever n is, so it stays off until the form is opened again.
            _applyLayout.Enabled = false;
            _applyLayout.Text = ApplyLayoutTitle + " (받은 것 없음)";
            _undoLayout.Enabled = SiblingSync.CanUndoLayout(_db);
            string sender = IsBranch ? "메인 PC" : "작업장";
            string missingText = SiblingSync.MissingNote(missing);
            Notice(n > 0
                ? $"{sender} 화면 설정을 적용했습니다. 마음에 안 들면 [↩ 실행 취소]로 한 번 되돌릴 수 있습니다."
                  + (missingText.Length > 0 ? "\n\n" + missingText : "")
                : "적용할 설정이 없습니다.", sender + " 화면 설정");
        }

        bool IsBranch => _db.GetSetting("sync.role", "") == "branch";
        /// <summary>
        /// Any role other than "hq", including an empty one, gets the main-PC title.
        /// </summary>
        string ApplyLayoutTitle => _db.GetSetting("sync.role", "") == "hq" ? "📥 작업장 화면 설정 적용" : "📥 메인 PC 화면 설정 적용";

        internal void UndoLayout()
        {
            bool ok = SiblingSync.UndoLayout(_db);
            LayoutChanged |= ok;
            // Only one undo is offered per form, so the button turns off even when the undo fails.
            _undoLayout.Enabled = false;
            Notice(ok ? "적용 전 화면 설정으로 되돌렸습니다." : "되돌릴 설정이 없습니다.", "되돌리기");
        }

        // 내용을 채운 다음, 작업 영역 안에서 원하는 높이를 잰다(폼 마진·해상도에 넘치지 않게).
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Fits to the screen under the owner's centre, or under the mouse when there is no
            // owner.
            Screen screen = Screen.FromPoint(Owner is { } owner
                ? new Point(owner.Left + owner.Width / 2, owner.Top + owner.Height / 2)
                : Cursor.Position);
            FitToScreen(screen.WorkingArea);
        }

        internal void FitToScreen(Rectangle workArea)
        {
            // Worked example: padding 8+8 plus the 44-pixel header gives 60, a 500-pixel list adds
            // 500, and the 64-pixel footer plus 8 brings needed to 632. With 39 pixels of frame
            // and a 1040-pixel work area the cap is 936, so the height is 671; on a 720-pixel area
            // the cap is 648 and the body scrolls.
            int fixedHeight = _body.Padding.Vertical + _head.Height;
            Size wanted = _list.GetPreferredSize(new Size(_body.ClientSize.Width, 0));
            int needed = fixedHeight + wanted.Height + _foot.Height + 8;
            int chrome = Height - ClientSize.Height;
            int maxHeight = (int)(workArea.Height * 0.9);
            int height = Math.Min(needed + chrome, maxHeight);
            // The width can shrink to 95% of the work area but never grows past the designed
            // width.
            int width = Math.Min(Width, (int)(workArea.Width * 0.95));

            // 200 is the floor so a tiny work area still leaves a usable window.
            Size = new Size(width, Math.Max(200, height));
            StartPosition = FormStartPosition.Manual;
            Point center = Owner is { } owner
                ? new Point(owner.Left + owner.Width / 2, owner.Top + owner.Height / 2)
                : new Point(workArea.Left + workArea.Width / 2, workArea.Top + workArea.Height / 2);
            // Math.Clamp throws when min exceeds max, so Math.Max keeps the upper bound at least
            // the work-area edge; a form wider than the area is pinned to its left edge.
            int left = Math.Clamp(center.X - Width / 2, workArea.Left, Math.Max(workArea.Left, workArea.Right - Width));
            int top = Math.Clamp(center.Y - Height / 2, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - Height));
            Location = new Point(left, top);
        }

        internal int Save()
        {
            // Read before saving so Save can tell whether receiving has just changed from off to
            // on.
            bool wasReceiving = SiblingSync.On(_db, "label.receive_hq");
            // Index 0 (default) or -1 (nothing selected) is stored as "", which means the Windows
            // default printer.
            _db.SaveSetting("printer_라벨", _labelPrinter.SelectedIndex <= 0 ? "" : _labelPrinter.SelectedItem as string ?? "");
            _db.SaveSetting("label.send_enabled", _send.Checked ? "1" : "0");
            _db.SaveSetting("label.ship_check", _shipCheck.Checked ? "1" : "0");
            _db.SaveSetting("label.receive_hq", _receive.Checked ? "1" : "0");
            _db.SaveSetting("label.close_enabled", _close.Checked ? "1" : "0");
            // Board sharing is written and nudged only when its value actually changes.
            if (BoardShare.Enabled(_db) != _share.Checked)
            {
                _db.SaveSetting("board.share.enabled", _share.Checked ? "1" : "0");
                BoardShare.Nudge(BoardShare.Shared);
            }
            // Held orders are replayed only on an off-to-on change; the count returned drives the
            // notice in the OK handler.
            if (wasReceiving || !_receive.Checked) return 0;
            return SiblingSync.ReplayHeld(_db);
        }

        /// <summary>
        /// The help text rides in Tag, and Group later reads it to build the caption under the
        /// checkbox.
        /// </summary>
        static CheckBox Box(string text, string help) => new()
        {
            Text = text, Tag = help, AutoSize = true, Font = new Font("맑은 고딕", 13f, FontStyle.Bold),
            Margin = new Padding(8, 8, 0, 0), Cursor = Cursors.Hand
        };

        static GroupBox Group(string title, params CheckBox[] boxes)
        {
            // Each checkbox gets a 78-pixel row plus 30 for the frame title; for example, three
            // boxes give a height of 264.
            var box = new GroupBox
            {
                Text = title, Width = 580, Height = 30 + boxes.Length * 78,
                Font = new Font("맑은 고딕", 10.5f),
                ForeColor = Color.FromArgb(71, 85, 105),
                Margin = new Padding(0, 4, 0, 6)
            };
            int y = 26;
            foreach (var cb in boxes)
            {
                cb.Location = new Point(14, y);
                cb.ForeColor = Color.FromArgb(15, 23, 42);
                box.Controls.Add(cb);
                // The help caption sits 32 pixels below its checkbox and is indented to line up
                // past the check mark.
                box.Controls.Add(new Label
                {
                    Text = (string)cb.Tag!,
                    Location = new Point(40, y + 32), AutoSize = false, Size = new Size(530, 40),
                    ForeColor = Color.FromArgb(100, 116, 139),
                    Font = new Font("맑은 고딕", 10f)
                });
                y += 78;
            }
            return box;
        }
    }
}
