/*
 * Shows one day's label orders as a grid with a stock cell, the item name, one quantity column per
 * store and a total, plus a toolbar for printing, bulk stock deduction, Excel export, sending to
 * the workshop and closing the day. The date box, the checkbox, the toolbar actions and resizing
 * all end in RefreshAll, which recomputes the day note and button visibility and then rebuilds the
 * grid from LabelLogic.BuildMatrix. The rebuilt matrix is kept in _matrix, and the double-click
 * handlers and the Excel export read it, so they act on exactly the rows last drawn. The
 * "sync.role" setting ("hq" or "branch") decides which day buttons and notes appear. Static test
 * fields replace dialogs with fixed answers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalvaTec
{
    /// <summary>"바로​장부" — 구분 → 사이즈 → 품목 순서 표(라벨출력기 방식)</summary>
    internal sealed class LabelLedgerPage : Panel
    {
        /// <summary>시험에서 메시지 창을 띄우지 않게 한다</summary>
        public static bool SuppressPromptsForTest;

        private readonly AppDb _db;
        private readonly LabelDateBox _date;
        private readonly CheckBox _only = new CheckBox { Text = "주문 있는 것만 보기", Checked = true, AutoSize = true, Font = new Font("맑은 고딕", 13f, FontStyle.Bold), Margin = new Padding(14, 12, 0, 0) };
        private readonly DataGridView _grid = LabelMainForm.Grid(14f);
        private readonly Button _font;
        private bool _large;
        private readonly Button _reload;
        private bool _narrow;
        private readonly Button _send;
        private readonly Button _close;
        private readonly Label _dayNote = new Label { AutoSize = true, Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Margin = new Padding(14, 12, 0, 0) };
        /// <summary>
        /// When set, Ask returns this value without a dialog and Say shows nothing.
        /// SendToWorkshopAsync also skips its "no workshop linked" check.
        /// </summary>
        internal static bool? AnswerForTest;
        /// <summary>
        /// Used only by Deduct to answer the "already deducted this day" question. Returning false
        /// cancels the deduction.
        /// </summary>
        internal static Func<string, bool> AgainAnswerForTest;
        internal LabelDateBox DateBox => _date;
        internal DataGridView MatrixGrid => _grid;
        /// <summary>
        /// Starts empty so a double-click before the first RefreshAll finds zero rows and returns
        /// at once.
        /// </summary>
        private LabelMatrix _matrix = new LabelMatrix(new List<string>(), new List<LabelMatrixRow>());
        /// <summary>
        /// Each entry holds a button with its wide and narrow label and width. An empty label, as
        /// for the font button, means ApplyNarrow changes only the width, because that text is set
        /// from _large.
        /// </summary>
        private (Button Button, string Full, int FullW, string Short, int ShortW)[] _tools = Array.Empty<(Button, string, int, string, int)>();
        public LabelLedgerPage(AppDb db)
        {
            _db = db;
            Padding = new Padding(8);
            _date = new LabelDateBox(db, DateTime.Today);
            _date.DateChanged += delegate { RefreshAll(); };
            _only.CheckedChanged += delegate { RefreshAll(); };

            _font = Tool("🔍 글자 크게", Color.FromArgb(100, 116, 139), 170);
            // ApplyNarrow runs before RefreshAll so the font button's label and the checkbox pick
            // up the new size in either width mode.
            _font.Click += delegate
            {
                _large = !_large;
                _font.Text = _large ? "🔍 글자 작게" : "🔍 글자 크게";
                ApplyNarrow();
                RefreshAll();
            };
            _reload = Tool("🔄 새로 보기", Color.FromArgb(37, 99, 235), 150);
            // Reloads from the server and then redraws. ReloadAsync disables the button while it
            // waits, so a second click cannot start another reload.
            _reload.Click += async delegate { await ReloadAsync(); };
            var print = Tool("🖨  라벨 인쇄", Color.FromArgb(124, 58, 237), 190);
            print.Font = new Font("맑은 고딕", 15f, FontStyle.Bold);
            var deduct = Tool("📦 당일 재고 일괄차감", Color.FromArgb(245, 158, 11), 220);
            var excel = Tool("📤 엑셀 저장", Color.FromArgb(5, 150, 105), 150);
            print.Click += delegate { OpenPrint(); };
            deduct.Click += delegate { Deduct(); };
            excel.Click += delegate { SaveExcel(); };
            _send = Tool("📤 작업장으로 전송", Color.FromArgb(14, 116, 144), 210);
            _send.Click += async delegate { await SendToWorkshopAsync(); };
            _close = Tool("🔒 주문마감", Color.FromArgb(185, 28, 28), 170);
            _close.Click += delegate { ToggleClose(); };
            // Shows a dialog only on a branch PC that has main-PC changes after closing. In every
            // other case the click does nothing.
            _dayNote.Click += delegate
            {
                var late = _db.GetHqLate(_date.Day);
                if (late.Count > 0 && _db.GetSetting("sync.role", "") == "branch")
                    MessageBox.Show(this, "마감한 뒤 메인 PC에서 바뀐 주문:\n\n" + string.Join("\n", late.Select(c => "• " + c.Text)),
                        "마감 후 메인 PC 주문");
            };
            var first = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(8, 8, 0, 0), WrapContents = false };
            // First row holds the date and view controls; the second holds the actions and the day
            // note.
            first.Controls.AddRange(new Control[] { _date, _reload, _font, _only });
            var second = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 62, Padding = new Padding(2, 6, 0, 0), WrapContents = false };
            second.Controls.AddRange(new Control[] { print, deduct, excel, _send, _close, _dayNote });
            // 줄임말: 창이 좁을 때(1000픽셀 아래) 표시
            _tools = new[]
            {
                (print, "🖨  라벨 인쇄", 190, "🖨 라벨 인쇄", 140), (deduct, "📦 당일 재고 일괄차감", 220, "📦 재고 차감", 130),
                (excel, "📤 엑셀 저장", 150, "📤 엑셀", 96), (_send, "📤 작업장으로 전송", 210, "📤 작업장 전송", 150),
                (_reload, "🔄 새로 보기", 150, "🔄 새로", 96), (_font, "", 170, "", 110),
            };
            // The grid and labels are rebuilt only when the width crosses 1000 px. For example,
            // 1200→980 switches to short labels, while 980→950 does nothing. Width 0 during layout
            // is not treated as narrow.
            Resize += delegate
            {
                bool width = Width > 0 && Width < 1000;
                if (width != _narrow) { _narrow = width; ApplyNarrow(); RefreshAll(); }
            };

            var tools = new Panel { Dock = DockStyle.Top, Height = 120 };
            // With DockStyle.Top, WinForms docks the last-added control outermost, so adding
            // second before first puts first on top. tools is added after card for the same
            // reason, so it stays above the grid.
            tools.Controls.Add(second);
            tools.Controls.Add(first);
            // Row and column indices go straight to the handler, which maps the row index onto
            // _matrix.Rows.
            _grid.CellDoubleClick += delegate (object? _, DataGridViewCellEventArgs e) { OnLedgerCellDoubleClick(e.RowIndex, e.ColumnIndex); };
            var card = LabelMainForm.Card(_grid, "장부 현황 (재고 칸 두 번 누르면 재고 · 품목명 두 번 누르면 원산지 고침)");
            Controls.Add(card);
            Controls.Add(tools);
        }
        /// <summary>
        /// Makes a 48 px flat white-text button. ApplyNarrow later overrides its width and font for
        /// the current mode.
        /// </summary>
        private static Button Tool(string text, Color back, int width) => new Button
        {
            Text = text,
            Width = width,
            Height = 48,
            FlatStyle = FlatStyle.Flat,
            BackColor = back,
            ForeColor = Color.White,
            Font = LabelFonts.Get(12.5f, FontStyle.Bold),
            Cursor = Cursors.Hand,
            Margin = new Padding(6, 0, 0, 0)
        };
        /// <summary>화면 확인용(받는 중 문구 등)</summary>
        internal Button ReloadButton => _reload;
        internal bool NarrowForTest => _narrow;
        /// <summary>
        /// Sets every toolbar button's label, width and font for the current _narrow, then the font
        /// toggle and the checkbox.
        /// </summary>
        private void ApplyNarrow()
        {
            foreach (var (button, full, fullW, shortText, shortW) in _tools)
            {
                // 받는 중에는 글자를 바꾸지 않는다(버튼에 "받는 중…"이 표시된다)
                if ((full.Length > 0 && button != _reload) || (button == _reload && _reload.Enabled)) button.Text = _narrow ? shortText : full;
                button.Width = _narrow ? shortW : fullW;
                // Both the wide and the short label of the print button contain this text. It is
                // drawn at 15pt in wide mode; every button uses 11pt when narrow.
                bool buttonLarge = button.Text.Contains("라벨 인쇄");
                button.Font = LabelFonts.Get(_narrow ? 11f : buttonLarge ? 15f : 12.5f, FontStyle.Bold);
            }
            var largeText = _large ? "🔍 글자 작게" : "🔍 글자 크게";
            // In narrow mode the word "글자 " is dropped, so "🔍 글자 크게" becomes "🔍 크게".
            _font.Text = _narrow ? largeText.Replace("글자 ", "") : largeText;
            _only.Text = _narrow ? "주문 있는 것만" : "주문 있는 것만 보기";
            _only.Font = LabelFonts.Get(_narrow ? 11f : 13f, FontStyle.Bold);
        }
        /// <summary>서버에서 새로 받을 때</summary>
        internal async System.Threading.Tasks.Task ReloadAsync()
        {
            _reload.Enabled = false;
            _reload.Text = "받는 중…";
            try
            {
                // In tests the server call is skipped, but the finally block still restores the
                // button and redraws.
                if (!LabelMainForm.SuppressSyncForTest)
                    await SiblingSync.RefreshForLabelAsync(_db);
            }
            finally
            {
                // The page may be disposed while the sync is awaited. The label is rebuilt from
                // _narrow because ApplyNarrow skipped this button while it was disabled.
                if (!IsDisposed) { _reload.Enabled = true; _reload.Text = _narrow ? "🔄 새로" : "🔄 새로 보기"; RefreshAll(); }
            }
        }
        internal Button SendButton => _send;
        internal Button CloseButton => _close;
        internal Label DayNote => _dayNote;
        /// <summary>작업장으로 전송 버튼 표시 여부</summary>
        internal bool SendWanted { get; private set; }
        private bool Ask(string text, string title, MessageBoxIcon icon = MessageBoxIcon.Question)
        {
            var answer = AnswerForTest;
            // A test answer wins. Otherwise only Yes counts as consent; No or closing the box
            // gives false.
            return answer ?? MessageBox.Show(this, text, title, MessageBoxButtons.YesNo, icon) == DialogResult.Yes;
        }
        private void Say(string text, string title)
        {
            if (AnswerForTest is null) MessageBox.Show(this, text, title);
        }
        private void UpdateDayTools()
        {
            // Turns a timestamp of 16 or more characters into "month/day HH:mm" from fixed
            // positions 5–6, 8–9 and 11–15. int.Parse drops leading zeros, so a month field "03"
            // shows as 3. Shorter strings are returned unchanged.
            static string Short(string at) => at.Length >= 16 ? $"{int.Parse(at.Substring(5, 2), CultureInfo.InvariantCulture)}/{int.Parse(at.Substring(8, 2), CultureInfo.InvariantCulture)} {at.Substring(11, 5)}" : at;
            var role = _db.GetSetting("sync.role", "");
            var day = _date.Day;
            var closedAt = _db.GetLabelDayFlag(day, "closed");
            // SendWanted mirrors the button's visibility so callers can read it even while the
            // page is hidden.
            _send.Visible = SendWanted = role == "hq" && SiblingSync.On(_db, "label.send_enabled") && SiblingSync.HqPushOn(_db);
            // An already-closed day keeps the button visible even when closing is turned off, so
            // it can still be reopened.
            _close.Visible = role == "branch" && (SiblingSync.On(_db, "label.close_enabled") || closedAt.Length > 0);
            _close.Text = closedAt.Length > 0 ? "🔓 마감 해제" : "🔒 주문마감";
            _close.BackColor = closedAt.Length > 0 ? Color.FromArgb(100, 116, 139) : Color.FromArgb(185, 28, 28);
            if (role == "branch")
            {
                // 마감한 뒤 메인 PC에서 고쳐진 주문 — 눌러서 무엇이 바뀌었는지 본다(ⓐ)
                int held = SiblingSync.HeldCount(_db, day);
                var late = _db.GetHqLate(day);
                _dayNote.ForeColor = Color.FromArgb(185, 28, 28);
                bool push = SiblingSync.HqPushOn(_db);
                // Precedence: a closed day shows its closing time, plus a note when main-PC push
                // is on, plus any held count. With push off the note is empty. With receiving
                // turned off in settings it says so, plus any held count. Otherwise it shows the
                // late-change count or nothing.
                _dayNote.Text = closedAt.Length > 0 ? "🔒 마감함 " + Short(closedAt) + (push ? " · 메인 PC 주문 안 받음" : "")
                    + (held > 0 ? $" · 보류 {held}건" : "") : !push ? ""
                    : !SiblingSync.On(_db, "label.receive_hq") ? "메인 PC 주문 받기 꺼짐(환경설정)" + (held > 0 ? $" · 보류 {held}건" : "")
                    : (late.Count > 0 ? $"⚠ 마감 후 메인 PC 주문 {late.Count}건(눌러서 보기)" : "");
                // The hand cursor hints at the click list only while the day is open. The click
                // handler itself does not check the closed flag.
                _dayNote.Cursor = late.Count > 0 && closedAt.Length == 0 ? Cursors.Hand : Cursors.Default;
            }
            else if (role == "hq")
            {
                var sent = _db.GetLabelDayFlag(day, "sent");
                var mark = SiblingSync.WorkshopClosedAt(_db, day); // 작업장이 마감했으면 빨간색으로(ⓑ)
                // A workshop close takes precedence over the sent time and turns the note red; the
                // sent note is teal.
                _dayNote.ForeColor = mark.Length > 0 ? Color.FromArgb(185, 28, 28) : Color.FromArgb(14, 116, 144);
                _dayNote.Text = mark.Length > 0 ? "🔒 작업장이 주문마감 " + Short(mark)
                    : sent.Length > 0 ? "📤 작업장으로 보냄 " + Short(sent) : "";
            }
            else _dayNote.Text = "";
        }
        /// <summary>이 날짜 주문 전부를 작업장으로(서버에 두 파일을 놓고 안내)</summary>
        internal async System.Threading.Tasks.Task<bool> SendToWorkshopAsync()
        {
            var day = _date.Day;
            var orders = _db.GetLocalLabelOrdersBetween(day, day);
            // A day with no local orders is refused before any confirmation.
            if (orders.Count == 0)
            {
                Say("이 날짜에는 보낼 주문이 없습니다.\n[📝 주문 입력]에서 먼저 넣어 주세요.", "작업장으로 전송");
                return false;
            }
            // Sending requires "sync.has_branch" to equal "1". Under a test answer this check is
            // skipped.
            if (_db.GetSetting("sync.has_branch", "") != "1" && AnswerForTest is null)
            {
                Say("연결된 작업장 PC가 아직 없습니다.\n바로장부 > 주문장 > [🏷 라벨출력기 설정] > ④에서 연결 번호를 만들어 작업장 PC에 넣어 주세요.", "작업장으로 전송");
                return false;
            }
            // The summary counts distinct stores and sums quantities. For example, three orders of
            // 5, 2 and 4 across two stores read "주문 3건(납품처 2곳, 11개)".
            int stores = orders.Select(o => o.Store).Distinct().Count();
            var confirm = $"[{day}] 주문 {orders.Count}건(납품처 {stores}곳, {orders.Sum(o => o.Qty)}개)을 작업장으로 보낼까요?"
                + "\n\n보낸 뒤 이 날짜 주문을 고치거나 지우면 작업장에도 따라갑니다.";
            // 같은 주문을 두 경로(주문 입력 화면 + 장부)로 보내면 작업장 라벨출력기에 두 번 들어간다 — 미리 알린다
            var both = SiblingSync.HqOrderLines(_db, _date.Value, _date.Value)
                .Where(l => l.Key.StartsWith("o:", StringComparison.Ordinal))
                .Select(l => (l.Store, l.Item)).Intersect(orders.Select(o => (o.Store, o.Item))).ToList();
            // The overlap compares store/item pairs of main-PC order lines whose key starts with
            // "o:" against this day's local orders. Any shared pair adds a warning naming the
            // first one.
            if (both.Count > 0)
                confirm += $"\n\n⚠ 바로장부 주문장에서도 같은 주문이 작업장으로 가고 있습니다(예: {both[0].Store} {both[0].Item}).\n둘 다 보내면 작업장에 두 번 들어갑니다.";
            var closedAt = SiblingSync.WorkshopClosedAt(_db, day);
            if (closedAt.Length > 0)
                confirm += "\n\n🔒 작업장이 이 날짜를 이미 주문마감했습니다. 작업장에서 [마감 해제]를 누를 때까지 반영되지 않습니다.";
            // The icon switches to Warning when a duplicate or a workshop close was found, so the
            // confirmation looks different.
            if (!Ask(confirm, "작업장으로 전송", both.Count > 0 || closedAt.Length > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question)) return false;
            // The button is disabled during the await to block a second send.
            _send.Enabled = false;
            try
            {
                var count = await SiblingSync.SendDayAsync(_db, day);
                Say($"작업장으로 보냈습니다. ({count}건)\n작업장 라벨출력기가 켜져 있으면 몇 분 안에 들어갑니다.", "작업장으로 전송");
                return true;
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException or TaskCanceledException)
            {
                Say("지금은 서버에 보내지 못했습니다(인터넷 확인).\n보낼 준비는 해 두었으니 다음 자동 연동 때 다시 보냅니다.\n\n" + ex.Message, "작업장으로 전송");
                return false;
            }
            finally
            {
                // UpdateDayTools runs after both success and failure, so the note can show the new
                // sent time.
                if (!IsDisposed) { _send.Enabled = true; UpdateDayTools(); }
            }
        }
        internal void ToggleClose()
        {
            var day = _date.Day;
            // A non-empty "closed" flag means the day is closed, so this click reopens it.
            if (_db.GetLabelDayFlag(day, "closed").Length > 0)
            {
                // 마감 해제: 그동안 마감 안 된 날짜면 보류돼 있던 메인 PC 주문이 지금 장부에 들어간다(ⓓ)
                int held = SiblingSync.HeldCount(_db, day);
                if (!Ask("[" + day + "] 주문마감을 풀까요?" + (held > 0 ? $"\n\n마감 뒤 메인 PC에서 온 주문 {held}건이 지금 장부에 들어갑니다." : ""), "마감 해제")) return;
                // SetClosed returns how many held main-PC orders were applied. The message appears
                // only when that number is above zero.
                int applied = SiblingSync.SetClosed(_db, day, false);
                RefreshAll();
                if (applied > 0) Say($"마감을 풀었습니다. 메인 PC 주문 {applied}건을 반영했습니다.", "마감 해제");
                return;
            }
            if (!Ask("[" + day + "] 주문을 마감할까요?"
                + "\n\n오늘은 이 날짜의 메인 PC 주문을 더 받지 않습니다. 작업장에서 직접 넣는 주문은 그대로 됩니다."
                + "\n\n내일 라벨출력기를 켜면 마감이 저절로 풀리고, 그 사이 메인 PC에서 바뀐 주문을 장부에 넣고 알려 드립니다.", "주문마감")) return;
            // Closing ignores the returned count and just redraws so the button and the note flip.
            SiblingSync.SetClosed(_db, day, true);
            RefreshAll();
        }
        public void RefreshAll()
        {
            // The day note and buttons are updated first, so they stay current even though the
            // grid is rebuilt from scratch.
            UpdateDayTools();
            _matrix = LabelLogic.BuildMatrix(_db, _date.Day, _only.Checked);
            float size = _large ? 18f : 14f;
            // Layout is suspended while every row and column is recreated. Rows are cleared before
            // columns.
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            _grid.Columns.Clear();
            _grid.Font = LabelFonts.Get(size, FontStyle.Regular);
            _grid.ColumnHeadersDefaultCellStyle.Font = LabelFonts.Get(size, FontStyle.Bold);
            _grid.RowTemplate.Height = _large ? 48 : 36;
            // Narrow headers are taller because wrapping lets a shortened store name use two
            // lines.
            _grid.ColumnHeadersHeight = _narrow ? (_large ? 76 : 62) : (_large ? 48 : 40);
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = _narrow ? DataGridViewTriState.True : DataGridViewTriState.False; // 좁은 창에서 상호 머리글을 보이게
            AddColumn("stock", "재고/주문", _narrow ? (_large ? 120 : 96) : (_large ? 150 : 120));
            AddColumn("item", "품목명", _narrow ? (_large ? 220 : 170) : (_large ? 300 : 240), DataGridViewContentAlignment.MiddleLeft);
            // 좁은 창에서는 상호를 줄여 보인다(펼친 이름은 머리글에 마우스를 올리면 보인다)
            var shortNames = _narrow ? LabelLogic.ShortStoreNames(_matrix.Stores) : null;
            for (int i = 0; i < _matrix.Stores.Count; i++)
            {
                var name = _matrix.Stores[i];
                // In narrow mode, short names longer than 5 characters are split into two lines by
                // SplitTwo; shorter ones stay on one line.
                var shown = shortNames is null ? name : shortNames[name].Length > 5 ? LabelRenderer.SplitTwo(shortNames[name]) : shortNames[name];
                // The column width follows the widest header line, measured in the bold header
                // font.
                int textWidth = shown.Split('\n').Max(line => TextRenderer.MeasureText(line, _grid.ColumnHeadersDefaultCellStyle.Font).Width);
                // The width is the larger of a floor and the text width plus padding. For example,
                // narrow normal-size text 80 px wide gives max(70, 94) = 94.
                AddColumn("s" + i, shown, Math.Max(_narrow ? (_large ? 90 : 70) : (_large ? 110 : 90), textWidth + (_narrow ? 14 : 20)));
                _grid.Columns["s" + i].ToolTipText = name;
            }
            AddColumn("total", "합계", _large ? 110 : 90);
            _grid.Columns["total"].DefaultCellStyle.Font = LabelFonts.Get(size, FontStyle.Bold);
            // A fill column soaks up leftover width so the fixed columns keep their sizes.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "spacer", HeaderText = "", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            for (int r = 0; r < _matrix.Rows.Count; r++)
            {
                var row = _matrix.Rows[r];
                var cells = new List<object?> { row.StockCell, row.Item.FullName };
                // Zero or negative quantities show as blank cells so only real orders stand out.
                cells.AddRange(row.Qty.Select(q => q <= 0 ? (object)"" : q));
                // A positive total is shown in brackets, 12 as "[12]"; zero shows "-".
                cells.Add(row.Total > 0 ? $"[{row.Total}]" : "-");
                cells.Add("");
                int idx = _grid.Rows.Add(cells.ToArray());
                // Rows alternate grey and white by matrix index.
                _grid.Rows[idx].DefaultCellStyle.BackColor = r % 2 == 0 ? Color.FromArgb(226, 232, 240) : Color.White;
            }
            _grid.ResumeLayout();
        }
        /// <summary>표 두 번 누르면: 재고 칸=재고, 품목명 칸=그 품목 고치기(원산지·식품 같은 항목까지)</summary>
        private void OnLedgerCellDoubleClick(int row, int col)
        {
            // A header double-click gives row -1 and is ignored, as is any index beyond the
            // current matrix.
            if (row < 0 || row >= _matrix.Rows.Count) return;
            if (col == 0) { EditStock(row, col); return; }
            if (col == 1 && !AppMode.ReadOnly)
            {
                var item = _matrix.Rows[row].Item;
                // Only items with a positive Id are edited. The grid is redrawn only when the
                // dialog returns a non-null result.
                if (item.Id > 0 && LabelQuickItemEditDialog.Run(FindForm(), _db, new[] { item }, item) is not null) RefreshAll();
            }
        }
        /// <summary>표 한 칸을 두 번 누르면: 재고 칸이면 그 품목의 재고/메모를 바로 고친다</summary>
        private void EditStock(int row, int col)
        {
            // Only column 0, the stock cell, is editable here.
            if (row < 0 || row >= _matrix.Rows.Count || col != 0) return; // 재고 칸만
            var item = _matrix.Rows[row].Item;
            // When the shop's stock is the reference, local edits are refused and the current shop
            // stock line is shown instead.
            if (SiblingSync.StockFromShop(_db))
            {
                if (!SuppressPromptsForTest)
                    MessageBox.Show(FindForm(), "작업장 재고가 기준입니다.\n재고는 작업장에서 고치면 메인 PC로 옵니다. (" + SiblingSync.ShopStockLine(_db) + ")", "재고");
                return;
            }
            var value = LabelMainForm.Prompt(FindForm(), "재고 수정", "[" + item.FullName + "]의 새 재고/메모를 넣어 주세요.\n(예: 100박스, 50)", item.Stock);
            // A null prompt result ends without saving. Any returned text, even empty, is stored
            // as the new stock or memo.
            if (value is null) return;
            _db.SetLabelItemStock(item.Id, value);
            // 작업장 PC면 고친 재고를 바로 연동한다
            if (_db.GetSetting("sync.role", "") == "branch") SiblingSync.RequestSync();
            RefreshAll();
        }
        /// <summary>
        /// Opens the print selection only when the day has orders; the dialog is disposed when it
        /// closes.
        /// </summary>
        private void OpenPrint()
        {
            if (_db.GetLabelOrders(_date.Day).Count == 0)
            {
                MessageBox.Show(this, "이 날짜에는 인쇄할 주문이 없습니다.", "라벨 인쇄");
                return;
            }
            using var dialog = new LabelPrintSelectDialog(_db, _date.Day);
            dialog.ShowDialog(FindForm());
        }
        /// <summary>당일 재고 일괄차감 — 뺀 품목 수를 돌려준다</summary>
        internal int Deduct()
        {
            // Returns 0 without touching stock when the shop's stock is the reference, the day has
            // no orders, or the user declines.
            if (SiblingSync.StockFromShop(_db))
            {
                if (!SuppressPromptsForTest)
                    MessageBox.Show(this, "작업장 재고가 기준입니다.\n재고 차감은 작업장에서 합니다.", "재고 차감");
                return 0;
            }
            if (_db.GetLabelOrders(_date.Day).Count == 0)
            {
                if (!SuppressPromptsForTest)
                    MessageBox.Show(this, "이 날짜에는 주문이 없습니다.", "재고 차감");
                return 0;
            }
            if (!SuppressPromptsForTest && MessageBox.Show(this, "[" + _date.Day + "] 주문량만큼 품목 재고 숫자를 뺄까요?"
                + "\n(재고 칸의 숫자만 계산해서 뺍니다)", "당일 재고 일괄차감", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 0;
            // 같은 날짜를 두 번 빼면 재고가 두 번 줄어든다 — 이전 기록을 보여 주고 한 번 더 묻는다
            var key = "label.deducted." + _date.Day;
            var before = _db.GetSetting(key, "");
            var again = $"[{_date.Day}] 재고는 이미 {before}에 뺐습니다.\n한 번 더 빼면 두 번 줄어듭니다. 그래도 뺄까요?";
            // The repeat check runs only when an earlier time exists. A test callback decides if
            // one is set; otherwise suppressed prompts proceed, and the dialog defaults to No.
            if (before.Length > 0 && (AgainAnswerForTest is Func<string, bool> f ? !f(again) : !SuppressPromptsForTest && MessageBox.Show(this, again, "이미 뺀 날짜",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)) return 0;
            int n = LabelLogic.DeductDay(_db, _date.Day);
            // The time is recorded even when zero items changed, so a second attempt still warns.
            _db.SaveSetting(key, DateTime.Now.ToString("M월 d일 HH:mm", CultureInfo.InvariantCulture));
            // 작업장 PC면 바로 연동한다
            if (n > 0 && _db.GetSetting("sync.role", "") == "branch") SiblingSync.RequestSync();
            RefreshAll();
            if (!SuppressPromptsForTest) MessageBox.Show(this, $"재고를 뺐습니다. ({n}개 품목)", "재고 차감");
            return n;
        }
        private void SaveExcel()
        {
            try
            {
                // Exports _matrix, the rows last drawn, not a fresh query. Any failure, such as
                // the file being open in Excel, is caught and shown.
                var path = LabelLogic.SaveExcel(_matrix, _date.Day);
                if (MessageBox.Show(this, "저장했습니다.\n" + path + "\n\n지금 열어 볼까요?", "엑셀 저장", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    GridExport.OpenSavedFile(this, path);
            }
            catch (Exception ex) { MessageBox.Show(this, "저장하지 못했습니다. 같은 파일이 엑셀에 열려 있으면 닫고 다시 눌러 주세요.\n\n" + ex.Message, "엑셀 저장"); }
        }
        /// <summary>
        /// Columns are not sortable, so grid row order stays aligned with _matrix.Rows, which the
        /// double-click handlers index by row.
        /// </summary>
        private void AddColumn(string name, string header, int width, DataGridViewContentAlignment align = DataGridViewContentAlignment.MiddleCenter)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = { Alignment = align } });
        }
    }
}
