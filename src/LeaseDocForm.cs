using System.Globalization;
using System.Net.Http;
using System.Reflection;

namespace JalvaTec;

/// <summary>
/// 임대차 계약서 작성 — 계약철의 계약으로 상가건물·주택 표준 양식 초안을 만들고(<see cref="LeaseDoc"/>), 칸을 고치면 오른쪽
/// 미리보기가 바뀐다. 이 PC에서 서로 서명하거나 서명 링크를 폰으로 보내고, 양쪽 서명이 모이면 PDF로 계약철 파일에 넣는다.
/// </summary>
internal sealed class LeaseDocForm : FitDialogForm
{
    /// <summary>폰 서명 전에 서명하는 사람이 모두 눌러야 하는 확인 항목.</summary>
    internal static readonly string[] CheckItems = ["계약서 내용을 끝까지 읽었습니다", "보증금·차임·기간을 확인했습니다", "특약사항을 확인했습니다"];

    private static readonly (string Prop, string Label)[] Fields =
    [
        ("LessorName", "임대인 성명"), ("LessorFirm", "임대인 상호"), ("LessorBizNo", "임대인 사업자번호"), ("LessorBirth", "임대인 생년월일"),
        ("LessorAddress", "임대인 주소"), ("LessorPhone", "임대인 연락처"),
        ("LesseeName", "임차인 성명"), ("LesseeFirm", "임차인 상호"), ("LesseeBizNo", "임차인 사업자번호"), ("LesseeBirth", "임차인 생년월일"),
        ("LesseeAddress", "임차인 주소"), ("LesseePhone", "임차인 연락처"),
        ("Place", "소재지"), ("Part", "임대할 부분"), ("Area", "면적(㎡)"), ("Use", "임차 목적"),
        ("Deposit", "보증금"), ("DownPay", "계약금"), ("MiddlePay", "중도금"), ("MiddlePayDate", "중도금 날짜"),
        ("Balance", "잔금"), ("BalanceDate", "잔금 날짜"), ("Rent", "차임(월세)"), ("RentVat", "부가세 포함"), ("PayDay", "차임 지급일(31=말일)"),
        ("ManageFee", "관리비"), ("ManageNote", "관리비 메모"), ("Account", "입금 계좌"),
        ("Start", "인도일(시작)"), ("End", "종료일"), ("ContractDate", "계약일"), ("Special", "특약사항"), ("Stamp", "우리 쪽 도장 찍기"),
    ];

    private readonly AppDb _db;
    private readonly LeaseContract _lease;
    private readonly Dictionary<string, Control> _boxes = new();
    private readonly ComboBox _type = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
    private readonly PictureBox _preview = new() { SizeMode = PictureBoxSizeMode.AutoSize };
    private readonly Label _state = new() { AutoSize = true, MaximumSize = new Size(520, 0), ForeColor = UiTheme.TextSecondary, Padding = new Padding(0, 4, 0, 4) };
    private readonly System.Windows.Forms.Timer _redraw = new() { Interval = 350 };
    private LeaseDocData _data;
    private bool _loading;
    internal static bool SuppressMessagesForTest;

    public LeaseDocForm(AppDb db, LeaseContract lease)
    {
        _db = db;
        _lease = lease;
        _data = db.GetLeaseDoc(lease.Id) ?? LeaseDoc.FromLease(db, lease);
        // A document saved before the number was split keeps one id field: split it into the two.
        if (_data is { LessorBizNo: null, LessorBirth: null })
        { var (biz, birth) = LeaseDoc.SplitId(_data.LessorId); _data = _data with { LessorBizNo = biz, LessorBirth = birth }; }
        if (_data is { LesseeBizNo: null, LesseeBirth: null })
        { var (biz, birth) = LeaseDoc.SplitId(_data.LesseeId); _data = _data with { LesseeBizNo = biz, LesseeBirth = birth }; }
        Text = "임대차 계약서 — " + lease.Party;
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        ClientSize = new Size(1280, 820);

        var form = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
        _type.Items.AddRange(LeaseDoc.Types);
        form.Controls.Add(new Label { Text = "양식", AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
        form.Controls.Add(_type);
        foreach (var (prop, label) in Fields)
        {
            var pi = typeof(LeaseDocData).GetProperty(prop)!;
            Control box = pi.PropertyType == typeof(bool)
                ? new CheckBox { AutoSize = true }
                : new TextBox { Width = 300, Multiline = prop == "Special", Height = prop == "Special" ? 90 : 23, ScrollBars = prop == "Special" ? ScrollBars.Vertical : ScrollBars.None };
            if (box is TextBox tb && pi.PropertyType != typeof(string)) tb.TextAlign = HorizontalAlignment.Right;
            if (box is CheckBox cb) cb.CheckedChanged += (_, _) => Changed(); else box.TextChanged += (_, _) => Changed();
            _boxes[prop] = box;
            form.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 6, 0) });
            form.Controls.Add(box);
        }
        _type.SelectedIndexChanged += (_, _) => Changed();
        var left = new Panel { Dock = DockStyle.Left, Width = 470, AutoScroll = true };
        left.Controls.Add(form);

        var right = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(208, 213, 219) };
        right.Controls.Add(_preview);

        var save = UiHelpers.PrimaryButton("💾 저장");
        save.AutoSize = true;
        save.Click += (_, _) => { SaveDoc(); Say("계약서 내용을 저장했습니다."); };
        var signLessor = UiHelpers.SoftButton("✍ 임대인 서명(이 PC)");
        signLessor.AutoSize = true;
        signLessor.Click += (_, _) => SignHere(true);
        var signLessee = UiHelpers.SoftButton("✍ 임차인 서명(이 PC)");
        signLessee.AutoSize = true;
        signLessee.Click += (_, _) => SignHere(false);
        var linkLessor = UiHelpers.SoftButton("📱 임대인에게 서명 링크");
        linkLessor.AutoSize = true;
        linkLessor.Click += async (_, _) => await SendLinkAsync(true);
        var linkLessee = UiHelpers.SoftButton("📱 임차인에게 서명 링크");
        linkLessee.AutoSize = true;
        linkLessee.Click += async (_, _) => await SendLinkAsync(false);
        var pdf = UiHelpers.SoftButton("📄 PDF로 계약철에 넣기");
        pdf.AutoSize = true;
        pdf.Click += (_, _) => { SaveDoc(); using var s = CurrentSigns(); Say(Archive(_db, _lease, _data, s.Signs, s.Details)); };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        bar.Controls.AddRange([save, signLessor, signLessee, linkLessor, linkLessee, pdf, close]);
        var stateRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        stateRow.Controls.Add(_state);
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(stateRow);
        Controls.Add(bar);
        CancelButton = close;

        _redraw.Tick += (_, _) => { _redraw.Stop(); Redraw(); };
        FormClosed += (_, _) => { _redraw.Dispose(); _preview.Image?.Dispose(); };
        Fill(_data);
        Redraw();
    }

    private void Fill(LeaseDocData d)
    {
        _loading = true;
        _type.SelectedItem = d.Type == LeaseDoc.House ? LeaseDoc.House : LeaseDoc.Store;
        foreach (var (prop, _) in Fields)
        {
            var v = typeof(LeaseDocData).GetProperty(prop)!.GetValue(d);
            if (_boxes[prop] is CheckBox cb) cb.Checked = v is true;
            else _boxes[prop].Text = v switch
            {
                decimal m => m == 0 ? "" : m.ToString("#,##0", CultureInfo.InvariantCulture),
                int i => i == 0 ? "" : i.ToString(CultureInfo.InvariantCulture),
                _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
            };
        }
        _loading = false;
    }

    /// <summary>칸의 값으로 계약서 데이터를 다시 만든다. 숫자 칸에 숫자가 아닌 글이 있으면 0.</summary>
    private LeaseDocData Read()
    {
        object d = _data with { Type = (string?)_type.SelectedItem ?? LeaseDoc.Store };
        foreach (var (prop, _) in Fields)
        {
            var pi = typeof(LeaseDocData).GetProperty(prop)!;
            var c = _boxes[prop];
            var text = c.Text.Replace(",", "").Trim();
            object value = pi.PropertyType == typeof(bool) ? ((CheckBox)c).Checked
                : pi.PropertyType == typeof(decimal) ? (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? m : 0m)
                : pi.PropertyType == typeof(int) ? (int.TryParse(text, out var i) ? Math.Clamp(i, 0, 31) : 0)
                : c.Text.Trim();
            pi.SetValue(d, value);
        }
        return (LeaseDocData)d;
    }

    private void Changed()
    {
        if (_loading) return;
        _redraw.Stop();
        _redraw.Start();
    }

    private void Redraw()
    {
        _data = Read();
        using var s = CurrentSigns();
        var old = _preview.Image;
        _preview.Image = LeaseDoc.Preview(_data, s.Signs);
        old?.Dispose();
        var st = LeaseSignStore.Get(_db, _lease.Id);
        bool same = st.Hash == LeaseDoc.ContentHash(_data);
        _state.Text = (LeaseDoc.MoneyAddsUp(_data) ? "" : "⚠ 계약금+중도금+잔금이 보증금과 맞지 않습니다. ")
            + $"서명: 임대인 {(same && st.Lessor != null ? "✔" : "—")} · 임차인 {(same && st.Lessee != null ? "✔" : "—")}"
            + (!same && (st.Lessor != null || st.Lessee != null) ? " (전에 받은 서명은 내용이 바뀌어 쓰지 않습니다)" : "")
            + $" · {LeaseDoc.PageCount(_data)}쪽";
    }

    private sealed class SignSet : IDisposable
    {
        public LeaseDoc.Signs? Signs;
        public List<string> Details = [];
        public List<IDisposable> Owned = [];
        public void Dispose() { foreach (var o in Owned) o.Dispose(); }
    }

    /// <summary>지금 내용과 지문이 같은 서명(과 우리 쪽 도장).</summary>
    private SignSet CurrentSigns()
    {
        var set = new SignSet();
        var st = LeaseSignStore.Get(_db, _lease.Id);
        bool same = st.Hash == LeaseDoc.ContentHash(_data);
        var lessor = same ? LeaseSignStore.Image(st.Lessor) : null;
        var lessee = same ? LeaseSignStore.Image(st.Lessee) : null;
        var stamp = _data.Stamp ? EmploymentCertificate.CompanyStamp(_db) : null;
        foreach (var o in new IDisposable?[] { lessor, lessee, stamp }) if (o != null) set.Owned.Add(o);
        if (lessor != null || lessee != null || stamp != null)
            set.Signs = new LeaseDoc.Signs(lessor, lessee, stamp, same ? st.Lessor?.Note ?? "" : "", same ? st.Lessee?.Note ?? "" : "", LeaseDoc.WeAreLessee(_lease.Kind));
        if (same) set.Details = new[] { st.Lessor?.Detail ?? "", st.Lessee?.Detail ?? "" }.Where(x => x.Length > 0).ToList();
        return set;
    }

    internal void SaveDoc()
    {
        _redraw.Stop();
        _data = Read();
        _db.SaveLeaseDoc(_lease.Id, _data);
    }

    /// <summary>이 PC 화면에서 서명받는다. 양쪽이 다 모이면 계약철에 PDF로 넣는다.</summary>
    private void SignHere(bool lessor)
    {
        SaveDoc();
        var who = lessor ? LeaseSignStore.Lessor : LeaseSignStore.Lessee;
        var name = lessor ? _data.LessorName : _data.LesseeName;
        using var pad = new SignaturePadForm($"{who} {name}", $"{LeaseDoc.Title(_data)} — 보증금 {UiHelpers.Money(_data.Deposit)}원, 차임 {UiHelpers.Money(_data.Rent)}원");
        if (pad.ShowDialog(this) != DialogResult.OK || pad.Result is not { } sign) return;
        using (sign)
        {
            var now = DateTime.Now;
            LeaseSignStore.Put(_db, _lease.Id, LeaseDoc.ContentHash(_data), lessor, sign, now, $"PC 서명 {now:yyyy-MM-dd HH:mm}", $"{who} PC 서명 {now:yyyy-MM-dd HH:mm} {Environment.MachineName}");
        }
        var st = LeaseSignStore.Get(_db, _lease.Id);
        Redraw();
        if (st.Lessor != null && st.Lessee != null)
            Say("양쪽 서명을 다 받아 계약철에 저장했습니다.\n" + LeaseSignStore.SaveBoth(_db, _lease, _data, st));
    }

    /// <summary>폰으로 서명 링크를 만든다 — 링크와 안내문을 클립보드에 담아 카톡·문자로 보내게 한다.</summary>
    private async Task SendLinkAsync(bool lessor)
    {
        SaveDoc();
        var role = lessor ? LeaseSignStore.Lessor : LeaseSignStore.Lessee;
        var name = lessor ? _data.LessorName : _data.LesseeName;
        var pages = LeaseDoc.Render(_data, null, 1.25f);
        try
        {
            var link = await SignLink.CreateAsync(_db, "lease", _lease.Id, role, name, LeaseDoc.Title(_data), pages, CheckItems,
                LeaseDoc.ContentHash(_data), $"{role} 서명 — 보증금 {UiHelpers.Money(_data.Deposit)}원 · 차임 {UiHelpers.Money(_data.Rent)}원");
            var message = SignLink.Message(_db, LeaseDoc.Title(_data), name, link);
            try { Clipboard.SetText(message); } catch (System.Runtime.InteropServices.ExternalException) { }
            Say($"{role} {name} 님께 보낼 서명 링크를 만들어 복사했습니다. 카톡·문자에 붙여넣어 보내세요(7일 안).\n\n{message}");
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            Say("서명 링크를 만들지 못했습니다 — " + ex.Message);
        }
        finally { foreach (var p in pages) p.Dispose(); }
    }

    private void Say(string text)
    {
        if (SuppressMessagesForTest) { _state.Text = text; return; }
        MessageBox.Show(this, text, Text);
    }

    /// <summary>
    /// 계약서(받은 서명·도장 포함)를 PDF로 만들어 임대차 계약철 폴더에 두고 그 계약의 파일로 기록한다. 기록 메모에 서명 출처와
    /// 내용·파일 지문을 남기고, 저장한 파일을 알리는 말을 돌려준다.
    /// </summary>
    internal static string Archive(AppDb db, LeaseContract lease, LeaseDocData d, LeaseDoc.Signs? signs, IEnumerable<string> details)
    {
        var (pdf, hash) = LeaseDoc.Pdf(d, signs);
        bool both = signs is { Lessor: not null, Lessee: not null };
        var safe = string.Concat((lease.Party.Length > 0 ? lease.Party : "계약").Split(Path.GetInvalidFileNameChars()));
        var file = UiHelpers.UniqueFileName(LeaseArchivePage.DocDir, $"{LeaseDoc.Title(d).Replace(" ", "")}_{safe}_{DateTime.Today:yyyyMMdd}{(both ? "_서명" : "")}.pdf");
        File.WriteAllBytes(Path.Combine(LeaseArchivePage.DocDir, file), pdf);
        var joined = string.Join(", ", details.Where(x => x.Length > 0));
        db.AddLeaseFile(lease.Id, file, $"{(both ? "양쪽 서명" : "서명 전")}{(joined.Length > 0 ? " — " + joined : "")}, 내용 지문 {LeaseDoc.ContentHash(d)}, 파일 지문 {hash}");
        db.LogActivity("임대차", "계약서 PDF 저장", $"{lease.Party} — {file}");
        return "계약철 파일: " + file;
    }

    internal LeaseDocData DataForTest => Read();
    internal void SetFieldForTest(string prop, string text) { _boxes[prop].Text = text; Redraw(); }
}
