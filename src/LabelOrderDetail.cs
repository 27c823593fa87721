/*
 * A panel that shows one selected label order in large type and lets staff change its quantity or
 * move its date. Display sets the current order and decides whether it can be edited: orders from
 * the main PC, and every order while the app is read-only, get disabled buttons and a read-only
 * quantity box. The minus and plus buttons, a typed quantity and the calendar popup all end in
 * Apply. Apply writes the order to the database, asks for a sync, replaces the held record with an
 * updated copy and raises Changed with the order id. A typed quantity that fails validation is put
 * back to the saved value and reported through QtyRejected.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>포장실 주문 목록을 아래에서 눌렀을 때 정보를 크게 보여 주고, 수량·날짜를 그 자리에서 바꾸는 칸이다.
/// 메인 PC에서 온 주문은 양도 날짜도 메인 PC가 정한 값이므로 손대지 않는다.</summary>
internal sealed class LabelOrderDetail : Panel
{
    private readonly AppDb _db;
    private readonly Label _store = new() { AutoSize = false, Dock = DockStyle.Top, Height = 34, Font = new Font("맑은 고딕", 15f, FontStyle.Bold), ForeColor = LabelMainForm.Navy, AutoEllipsis = true };
    private readonly Label _item = new() { AutoSize = false, Dock = DockStyle.Top, Height = 28, Font = new Font("맑은 고딕", 13f, FontStyle.Bold), ForeColor = Color.FromArgb(29, 78, 216), AutoEllipsis = true };
    private readonly TextBox _qty = new() { Width = 90, TextAlign = HorizontalAlignment.Center, Font = new Font("맑은 고딕", 18f, FontStyle.Bold), BackColor = Color.White, MaxLength = 3, Margin = new Padding(0, 2, 0, 0) };
    private readonly Button _minus, _plus, _move;
    private readonly Label _info = new() { AutoSize = false, Dock = DockStyle.Top, Height = 46, Font = new Font("맑은 고딕", 10.5f), ForeColor = Color.FromArgb(71, 85, 105) };
    private readonly Label _note = new() { AutoSize = false, Dock = DockStyle.Bottom, Height = 40, Font = new Font("맑은 고딕", 10f, FontStyle.Bold) };
    private readonly FlowLayoutPanel _row = new() { Dock = DockStyle.Top, Height = 54, WrapContents = false, Padding = new Padding(0, 4, 0, 0) };
    /// <summary>
    /// Replaced by an updated copy after each save, so the panel keeps reflecting the stored date
    /// and quantity.
    /// </summary>
    private LabelOrder? _order;

    /// <summary>
    /// Carries the order id, which is captured before the held record is replaced.
    /// </summary>
    public event Action<long>? Changed;
    internal LabelOrder? Order => _order;

    /// <summary>마지막으로 입력이 막힌 까닭(없으면 ""). 단위 테스트는 토스트가 뜨는지를 이 값으로 assert한다.</summary>
    internal string LastQtyErrorForTest { get; private set; } = "";

    public LabelOrderDetail(AppDb db)
    {
        _db = db;
        BackColor = Color.FromArgb(248, 250, 252);
        Padding = new Padding(10, 6, 10, 6);
        _minus = Small("−");
        _plus = Small("+");
        _move = Small("📅 날짜 바꾸기");
        _move.Width = 150;
        _move.Font = new Font("맑은 고딕", 11f, FontStyle.Bold);
        // At quantity 1, minus asks for 0 and SetQty ignores it; with no order, minus asks for -1,
        // which is also ignored.
        _minus.Click += (_, _) => SetQty((_order?.Qty ?? 0) - 1);
        _plus.Click += (_, _) => SetQty((_order?.Qty ?? 0) + 1);
        _move.Click += (_, _) => PickDate();
        // 숫자만, 바뀐 뒤(Enter·포커스 이동) 저장 — 키를 칠 때마다 저장하면 두 자리를 칠 때 중간 값으로 날아간다.
        _qty.KeyPress += (_, e) => { if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true; };
        // SuppressKeyPress keeps the Enter key from reaching the text box once the value is
        // committed.
        _qty.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; CommitTyped(); } };
        _qty.Leave += (_, _) => CommitTyped();
        // Besides any handler the host form adds, the panel shows the reason in orange in its
        // bottom note.
        QtyRejected += why => { _note.ForeColor = Color.FromArgb(194, 65, 12); _note.Text = "⚠ " + why + " (1~999장)"; };

        _row.Controls.AddRange(new Control[] { new Label { Text = "수량", AutoSize = true, Font = new Font("맑은 고딕", 12f, FontStyle.Bold), Margin = new Padding(0, 12, 6, 0) }, _minus, _qty, _plus, _move });
        _move.Margin = new Padding(14, 0, 0, 0);
        // Docking places later-added controls first, so top to bottom they read store, item,
        // quantity row, info, with the note at the bottom.
        Controls.Add(_info);
        Controls.Add(_row);
        Controls.Add(_item);
        Controls.Add(_store);
        Controls.Add(_note);
        // Starts in the empty state with its placeholder hint.
        Display(null);
    }

    private static Button Small(string text) => new()
    {
        Text = text, Size = new Size(46, 44), FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(226, 232, 240), Font = new Font("맑은 고딕", 16f, FontStyle.Bold),
        Cursor = Cursors.Hand, Margin = new Padding(0), FlatAppearance = { BorderSize = 0 },
    };

    public void Display(LabelOrder? o, string dupNote = "")
    {
        _order = o;
        // Editing needs an order that did not come from the main PC, and the app must not be
        // read-only.
        var editable = o is not null && !o.FromHq && !AppMode.ReadOnly;
        _row.Visible = o is not null;
        _plus.Enabled = _minus.Enabled = _move.Enabled = editable;
        _qty.ReadOnly = !editable;

        if (o is null)
        {
            _store.Text = "";
            _item.Text = "목록에서 주문을 누르면 여기 크게 보입니다.";
            _item.ForeColor = Color.FromArgb(148, 163, 184);
            _info.Text = "";
            _note.Text = "";
            return;
        }
        _item.ForeColor = Color.FromArgb(29, 78, 216);
        _store.Text = o.Store;
        _item.Text = o.Item;
        _qty.Text = o.Qty.ToString(CultureInfo.InvariantCulture);
        // Date must be in "yyyy-MM-dd" form, or ParseExact throws; it is shown as month/day with
        // the Korean short weekday.
        var day = DateTime.ParseExact(o.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        _info.Text = day.ToString("M'/'d(ddd)", CultureInfo.GetCultureInfo("ko-KR")) + " 납품 · "
            + (o.FromHq ? "메인 PC에서 보낸 주문" : (o.Time.Length >= 5 ? o.Time[..5] : o.Time) + " 작업장에서 넣음");
        // A duplicate note replaces the usual hint and is shown in orange.
        _note.ForeColor = dupNote.Length > 0 ? Color.FromArgb(194, 65, 12) : Color.FromArgb(100, 116, 139);
        _note.Text = dupNote.Length > 0 ? dupNote
            : o.FromHq ? "메인 PC 주문은 메인 PC에서 고치면 따라옵니다." : "수량은 [−][+] 또는 숫자를 넣고 Enter · 날짜 바꾸기 — 바로 저장됩니다.";
    }

    /// <summary>수량 칸의 글을 확정한다(Enter 또는 포커스 이동). 범위를 벗어나면 글을 원래대로 되돌리고 까닭을 알린다.</summary>
    internal void CommitTyped()
    {
        if (_order is null || _order.FromHq) return;
        if (LabelLogic.TryQty(_qty.Text, out var q, out var why))
        {
            // An unchanged value writes nothing.
            if (q != _order.Qty) SetQty(q);
        }
        else
        {
            // On a rejected value the box shows the saved quantity again before the reason is
            // reported.
            _qty.Text = _order.Qty.ToString(CultureInfo.InvariantCulture);
            LastQtyErrorForTest = why;
            QtyRejected?.Invoke(why);
        }
    }

    /// <summary>입력이 막혔을 때 울림 — 호스트 폼이 토스트로 띄운다(레이아웃을 흔들지 않는 뜸 표시).</summary>
    internal event Action<string>? QtyRejected;

    /// <summary>직원이 칸에 글을 친 뒤의 입력 과정(키 → 저장)을 그대로 흉내 낸다 — 단위 테스트용.
    /// 포커스를 줄 필요가 없어 폼이 필요 없다.</summary>
    internal void TypeQtyForTest(string text)
    {
        _qty.Text = text;
        CommitTyped();
    }

    /// <summary>수량을 바꾸고 저장한다. 범위를 벗어난 값이면 저장하지 않는다(화면에 이전 수량이 그대로 남아 있게).</summary>
    internal void SetQty(int qty)
    {
        // Out-of-range values are dropped silently here; only typed input raises QtyRejected.
        if (_order is null || _order.FromHq || qty is < 1 or > 999) return;
        Apply(_order.Date, qty);
    }

    /// <summary>
    /// Keeps the current quantity; with no order the 1 is never saved, because Apply returns.
    /// </summary>
    internal void MoveTo(DateTime day) => Apply(LabelLogic.Day(day), _order?.Qty ?? 1);

    private void Apply(string date, int qty)
    {
        if (_order is null || _order.FromHq) return;
        // 완료됨은 날짜에 붙은 표시라서, 완료된 날에서 옮기면 새 날짜에도 완료 표시를 붙인다.
        if (date != _order.Date && _db.GetLabelDayFlag(_order.Date, "sent").Length > 0)
            _db.SetLabelDayFlag(date, "sent", true);
        // The row is saved before a sync is requested and before the held record changes, so
        // listeners on Changed find the new values in the database.
        _db.UpdateLabelOrder(_order.Id, date, qty);
        SiblingSync.RequestSync();
        var id = _order.Id;
        _order = _order with { Date = date, Qty = qty };
        Changed?.Invoke(id);
    }

    private void PickDate()
    {
        if (_order is null) return;
        // The popup gets the dates that already have orders, with the order's current date
        // selected.
        var cal = new LabelCalendarPopup(_db.GetLabelOrderDates(), DateTime.ParseExact(_order.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture)) { StartPosition = FormStartPosition.Manual, Text = "어느 날로 옮길까요?" };
        var p = _move.PointToScreen(new Point(0, _move.Height + 2));
        var wa = Screen.FromControl(this).WorkingArea;
        // Clamps the popup inside the screen's working area: near the right edge, X becomes
        // wa.Right minus the popup width.
        cal.Location = new Point(Math.Max(wa.Left, Math.Min(p.X, wa.Right - cal.Width)), Math.Max(wa.Top, Math.Min(p.Y, wa.Bottom - cal.Height)));
        // Picking the same day does nothing. _order is checked again, and must still be the order the
        // popup was opened for, because another order may be selected while the popup is open.
        var openedId = _order.Id;
        cal.Picked += day => { if (_order is not null && _order.Id == openedId && LabelLogic.Day(day) != _order.Date) MoveTo(day); };
        // Shown without blocking, and owned by the panel's form.
        cal.Show(FindForm());
    }
}
