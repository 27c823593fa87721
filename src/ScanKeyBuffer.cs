using System.Text;

namespace JalvaTec;

/// <summary>
/// 바코드 스캐너의 키보드 웨지 입력(초고속 숫자열 + Enter)을 식별하는 상태기계.
/// 시간은 주입되는 시계로만 읽는다. 타이핑된 숫자는 간격이 늦어지므로
/// "스캔"이 아니라 그대로 흘려보낸다.
/// </summary>
internal sealed class ScanKeyBuffer
{
    /// <summary>
    /// A run is the digits since the last non-digit, slow gap or take; it is what may become a scan
    /// value.
    /// </summary>
    private readonly StringBuilder _buf = new();
    private DateTime _first = DateTime.MinValue;   // 이번 런의 첫 글자 시각
    private DateTime _last = DateTime.MinValue;
    private bool _broken;                          // 런 도중 느린 간격 → Enter가 와도 스캔 아님

    public int MaxGapMs { get; init; } = 60;
    internal Func<DateTime> Now { get; init; } = () => DateTime.Now;

    /// <summary>글자 하나를 기록한다.</summary>
    public void OnChar(char c)
    {
        var now = Now();
        if (!char.IsAsciiDigit(c))
        {
            // 비숫자: 런을 버린다.
            _buf.Clear();
            _broken = false;
            _last = now;
            return;
        }
        if (_buf.Length > 0)
        {
            // The gap is measured from the previous character even if that was a non-digit,
            // because _last is updated for non-digits too.
            var gap = (now - _last).TotalMilliseconds;
            if (gap > MaxGapMs)
            {
                // 속도가 사람 손가락: 버퍼를 새로 시작(이후 Enter는 정상 입력).
                _buf.Clear();
                // The buffer restarts at this digit, but the run stays rejected until a take or a
                // non-digit clears _broken.
                _broken = true;
            }
        }
        if (_buf.Length == 0) _first = now;
        _buf.Append(c);
        _last = now;
    }

    /// <summary>Enter를 만났을 때: 빠르게 입력된 숫자열이 스캔 값으로 보이면
    /// 추출하고, 아니면 null. 어떤 경우든 버퍼는 비운다.</summary>
    public string? TakeOnEnter()
    {
        var v = TakeFastRun();
        return v != null && GridBarcodeScan.LooksLikeScan(v) ? v : null;
    }

    /// <summary>숫자 길이와 무관한 판정(값 검증은 호출하는 쪽): Enter가 마지막 글자 뒤
    /// 곧바로 왔고, 그 전 간격도 전부 빨라야 한다. 어떤 경우든 버퍼는 비운다.</summary>
    public string? TakeFastRun()
    {
        var now = Now();
        var text = _buf.ToString();
        // Enter may trail the last digit by up to 3× MaxGapMs (180 ms at 60). The whole run must
        // span at most MaxGapMs per gap: 13 digits allow 12 × 60 = 720 ms.
        var enterFast = !_broken
            && text.Length > 0
            && (now - _last).TotalMilliseconds <= MaxGapMs * 3
            && (_last - _first).TotalMilliseconds <= MaxGapMs * Math.Max(1, text.Length - 1);
        // The buffer is cleared on every outcome, so a rejected run never carries over to the next
        // Enter.
        _buf.Clear();
        _broken = false;
        return enterFast ? text : null;
    }

    public void Reset()
    {
        _buf.Clear();
        _broken = false;
    }

    /// <summary>웨지가 입력칸에 흘려보낸 숫자들을 빼낸다. ContainerControl이면 활성
    /// 자식까지 내려가, 텍스트 상자나 편집 가능한 콤보의 커서 앞 글자가 code와
    /// 일치할 때만 지운다.</summary>
    internal static void RemoveTyped(Control? active, string code)
    {
        // The sub != active check stops the walk if a container reports itself as its own active
        // control.
        while (active is ContainerControl hub && hub.ActiveControl is { } sub && sub != active)
            active = sub; // ContainerControl 사슬 끝까지 내려간다
        // SelectionStart >= code.Length keeps the Substring in range. Only an exact match right
        // before the caret is removed.
        if (active is TextBoxBase tb && tb.SelectionStart >= code.Length
            && tb.Text.Substring(tb.SelectionStart - code.Length, code.Length) == code)
        {
            int start = tb.SelectionStart - code.Length;
            tb.Text = tb.Text.Remove(start, code.Length);
            // Assigning Text moves the caret, so it is put back where the code began.
            tb.SelectionStart = start;
            return;
        }
        // A DropDownList has no editable text, so it is left alone.
        if (active is ComboBox c && c.DropDownStyle != ComboBoxStyle.DropDownList
            && c.SelectionStart >= code.Length
            && c.Text.Substring(c.SelectionStart - code.Length, code.Length) == code)
        {
            int start = c.SelectionStart - code.Length;
            c.Text = c.Text.Remove(start, code.Length);
            c.SelectionStart = start;
        }
    }

    /// <summary>목록에서 하나를 고른다 — 반환 0-base 인덱스, -1 취소. OK/취소 버튼 없음:
    /// Enter나 더블클릭으로 확정, Escape로 취소. 빠른 숫자열 바로 뒤의 Enter(스캐너
    /// 입력)는 확정으로 치지 않고 경고음만 낸다.</summary>
    internal static int Pick(IWin32Window owner, string title, string head,
        IReadOnlyList<string> texts)
    {
        using var form = new Form
        {
            Text = title, StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false,
            MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(480, 360),
            Font = UiHelpers.BaseFont,
        };
        var lbl = new Label { Text = head, Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 10, 10, 0) };
        var list = new ListBox
        {
            Dock = DockStyle.Fill, IntegralHeight = false,
            Font = new Font(UiHelpers.BaseFont.FontFamily, 11F),
        };
        foreach (var t in texts) list.Items.Add(t);
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        int picked = -1;
        list.DoubleClick += (_, _) => Take();

        var keys = new ScanKeyBuffer();
        list.KeyPress += (_, e) =>
        {
            keys.OnChar(e.KeyChar);
            // Digits are swallowed here, so the list's own key handling never sees scanner digits.
            if (char.IsAsciiDigit(e.KeyChar)) e.Handled = true;
        };
        list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Suppressing the key press keeps Enter from being recorded by OnChar.
                e.SuppressKeyPress = true;
                // Any fast run blocks confirmation, even one that fails LooksLikeScan.
                if (keys.TakeFastRun() != null)
                {
                    // 스캐너가 보낸 Enter는 확정으로 치지 않는다.
                    System.Media.SystemSounds.Hand.Play();
                    return;
                }
                // Hand-typed digits break the run, so their Enter still confirms.
                Take();
            }
            else if (e.KeyCode == Keys.Escape) form.DialogResult = DialogResult.Cancel;
        };
        form.Controls.Add(list);
        // The label is added after the list so it docks first, and the Fill list takes only the
        // space below it.
        form.Controls.Add(lbl);
        form.Shown += (_, _) => list.Focus();

        void Take()
        {
            // On an empty list, Enter does nothing and only Escape closes.
            if (list.SelectedIndex < 0) return;
            picked = list.SelectedIndex;
            form.DialogResult = DialogResult.OK;
        }

        // Closing by any means other than Take returns -1.
        return form.ShowDialog(owner) == DialogResult.OK ? picked : -1;
    }
}
