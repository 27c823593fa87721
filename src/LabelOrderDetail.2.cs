using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>주문 목록에서 누른 한 건을 크게 보여 주고, 수량과 납품 날짜를 바로 고친다.</summary>
internal sealed class LabelOrderDetail : Panel
{
    private readonly AppDb _db;
    private readonly Label _store, _item, _info, _note;
    private readonly TextBox _qty;
    private readonly Button _minus, _plus, _move;
    private readonly FlowLayoutPanel _row;
    private LabelOrder? _order;
    public event Action<long>? Changed;

    internal LabelOrder? Order => _order;

    private static Button Small(string text) => new()
    {
        Text = text, Size = new Size(46, 44), FlatStyle = FlatStyle.Flat,
        BackColor = Color.FromArgb(226, 232, 240), Font = new Font("맑은 고딕", 16f, FontStyle.Bold),
        Cursor = Cursors.Hand, Margin = new Padding(0), FlatAppearance = { BorderSize = 0 }
    };

    /// <summary>o=null이면 안내 문구만 크게 보인다 (목록에서 아무 것도 안 골랐을 때)</summary>
    public void Display(LabelOrder? o, string dupNote = "")
    {
        _order = o;
        // 메인 PC에서 보낸 주문(FromHq)과 읽기 전용 모드에서는 보기만 한다
        bool mine = o != null && !o.FromHq && !AppMode.ReadOnly;
        _row.Visible = o != null;
        _plus.Enabled = _minus.Enabled = _move.Enabled = mine;
        _qty.ReadOnly = !mine;
        if (o == null)
        {
            _store.Text = ""; _item.Text = "목록에서 주문을 누르면 여기 크게 보입니다."; _item.ForeColor = Color.FromArgb(148, 163, 184);
            _info.Text = ""; _note.Text = ""; return;
        }
        _item.ForeColor = Color.FromArgb(29, 78, 216);
        _store.Text = o.Store;
        _item.Text = o.Item;
        _qty.Text = o.Qty.ToString(CultureInfo.InvariantCulture);
        // Throws if Date is not yyyy-MM-dd.
        var day = DateTime.ParseExact(o.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The quoted slash stays a literal '/' whatever the culture's date separator. ddd gives
        // the Korean short day name.
        _info.Text = day.ToString("M'/'d(ddd)", CultureInfo.GetCultureInfo("ko-KR")) + " 납품 · "
            + (o.FromHq ? "메인 PC에서 보낸 주문"
                : (o.Time.Length >= 5 ? o.Time[..5] : o.Time) + " 작업장에서 넣음");
        // 같은 주문이 또 들어 있으면(dupNote) 기본 문구 대신 눈에 띄게 보인다
        _note.ForeColor = dupNote.Length > 0 ? Color.FromArgb(194, 65, 12) : Color.FromArgb(100, 116, 139);
        _note.Text = dupNote.Length > 0 ? dupNote
            : o.FromHq ? "메인 PC 주문은 메인 PC에서 고치면 따라옵니다."
            : "수량은 [−][+] 또는 숫자를 넣고 Enter · 날짜 바꾸기 — 바로 저장됩니다.";
    }

    /// <summary>수량칸에 적은 숫자를 저장한다 — 엔터·이탈 둘 다 이 한 곳으로.
    /// 잘못 넣은 수량(1~999 밖)은 바꾸지 않고, 값을 되돌리며 안내한다.</summary>
    internal void CommitTyped()
    {
        if (_order == null || _order.FromHq) return;
        if (LabelLogic.TryQty(_qty.Text, out var n, out var why))
        {
            if (n != _order.Qty) SetQty(n); // 같으면 건너뜀 — 엔터와 이탈이 같이 와도 한 번만 저장
            return;
        }
        // Invalid input restores the stored quantity before reporting why.
        _qty.Text = _order.Qty.ToString(CultureInfo.InvariantCulture);
        LastQtyErrorForTest = why;
        QtyRejected?.Invoke(why);
    }

    internal string LastQtyErrorForTest { get; private set; } = "";
    internal event Action<string>? QtyRejected;

    internal void TypeQtyForTest(string text)
    {
        _qty.Text = text;
        CommitTyped();
    }

    internal void SetQty(int qty)
    {
        // Out-of-range values are ignored silently, so minus at 1 and plus at 999 do nothing. A
        // null order passes 0 and is rejected.
        if (_order == null || _order.FromHq || qty < 1 || qty > 999) return;
        Apply(_order.Date, qty);
    }

    /// <summary>
    /// A move keeps the current quantity.
    /// </summary>
    internal void MoveTo(DateTime day)
        => Apply(LabelLogic.Day(day), _order?.Qty ?? 1);

    /// <summary>수량 바꾸기·주문 옮기기 한 곳 — 옮길 때 옛 날짜의 '보냈음' 표식을 새 날짜에도 붙인다</summary>
    private void Apply(string date, int qty)
    {
        if (_order == null || _order.FromHq) return;
        // Checked before the update. The old date's sent flag is copied to the new date only when
        // the date actually changes, and the old flag is left as is.
        if (date != _order.Date && _db.GetLabelDayFlag(_order.Date, "sent").Length > 0) _db.SetLabelDayFlag(date, "sent", true);
        _db.UpdateLabelOrder(_order.Id, date, qty);
        SiblingSync.RequestSync();
        var id = _order.Id;
        // The local copy is updated so later edits and moves start from the saved date and
        // quantity.
        _order = _order with { Date = date, Qty = qty };
        Changed?.Invoke(id);
    }

    /// <summary>옮길 날짜를 고르는 달력을 버튼 아래, 화면 안쪽에 띄운다</summary>
    private void PickDate()
    {
        if (_order == null) return;
        var pop = new LabelCalendarPopup(_db.GetLabelOrderDates(),
            DateTime.ParseExact(_order.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture), includeToday: false)
        {
            StartPosition = FormStartPosition.Manual, Text = "어느 날로 옮길까요?"
        };
        // The popup goes two pixels below the button, clamped into the working area. If it is
        // larger than the screen, its left and top edges stay visible.
        var p = _move.PointToScreen(new Point(0, _move.Height + 2));
        var wa = Screen.FromControl(this).WorkingArea;
        pop.Location = new Point(Math.Max(wa.Left, Math.Min(p.X, wa.Right - pop.Width)),
                                 Math.Max(wa.Top, Math.Min(p.Y, wa.Bottom - pop.Height)));
        pop.Picked += day =>
        {
            // Picking the order's current date does nothing.
            if (_order != null && LabelLogic.Day(day) != _order.Date) MoveTo(day);
        };
        pop.Show(FindForm()); // 주인 창을 주어 뒤로 숨지 않게
    }

    private void MinusClick(object? sender, EventArgs e)
        => SetQty(_order == null ? 0 : _order.Qty - 1);

    private void PlusClick(object? sender, EventArgs e)
        => SetQty(_order == null ? 0 : _order.Qty + 1);

    private void MoveClick(object? sender, EventArgs e) => PickDate();

    private void QtyKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Keeps Enter from also reaching the text box as a key press.
            e.SuppressKeyPress = true;
            CommitTyped();
        }
    }

    private void QtyLeave(object? sender, EventArgs e) => CommitTyped();

    private void ShowQtyRejected(string why)
    {
        _note.ForeColor = Color.FromArgb(194, 65, 12);
        _note.Text = "⚠ " + why + " (1~999장)";
    }

    /// <summary>수량 칸은 숫자와 제어 키만 받는다</summary>
    private static readonly KeyPressEventHandler DigitsOnly = (_, e) =>
    {
        // Control characters pass so Backspace and clipboard shortcuts work. Pasted text is still
        // checked by TryQty on commit.
        if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar)) e.Handled = true;
    };
}
