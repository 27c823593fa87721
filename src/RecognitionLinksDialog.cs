namespace JalvaTec;

/// <summary>
/// 인식 연결 보기 — 사진·명세서에서 읽은 이름을 어느 품목으로 잇도록 배웠는지(품목 별칭) 보여 준다.
/// 거래처를 주면 그 거래처의 연결과 공통 연결만, 지금 전표에서 읽은 이름을 주면 그 이름들을 맨 위에
/// 굵게 둔다.
/// </summary>
internal sealed class RecognitionLinksDialog : Form
{
    private readonly List<VendorItemAlias> _all;
    private readonly HashSet<string> _raws;
    private readonly long _partnerId;
    private readonly Dictionary<long, string> _partnerNames;
    private readonly DataGridView _grid = UiHelpers.Grid("RecognitionLinks");
    private readonly CheckBox _onlyPartner = new() { AutoSize = true, Checked = true, Margin = new Padding(0, 6, 12, 0) };
    private readonly Label _summary = new() { AutoSize = true, Margin = new Padding(0, 8, 0, 0), ForeColor = UiTheme.TextMuted };

    internal RecognitionLinksDialog(AppDb db, PartnerKind kind, long partnerId, IEnumerable<string>? raws)
    {
        _partnerId = partnerId;
        _raws = new HashSet<string>((raws ?? Enumerable.Empty<string>()).Select(r => r.Trim()).Where(r => r.Length > 0));
        _all = db.GetItemAliases();
        _partnerNames = db.GetPartners(kind).ToDictionary(p => p.Id, p => p.Name);
        string partnerName = _partnerNames.GetValueOrDefault(partnerId, "");
        Text = "인식 연결 — 읽은 이름 → 품목" + (partnerName.Length > 0 ? " · " + partnerName : "");
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 560);
        MinimumSize = new Size(600, 380);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 4), WrapContents = true };
        _onlyPartner.Text = partnerName.Length > 0 ? $"'{partnerName}' 연결과 공통 연결만" : "공통 연결만";
        _onlyPartner.CheckedChanged += (_, _) => Fill();
        head.Controls.Add(_onlyPartner);
        head.Controls.Add(_summary);

        _grid.Columns.Add("Partner", "거래처");
        _grid.Columns.Add("Raw", "읽은 이름");
        _grid.Columns.Add("Product", "잇는 품목");
        _grid.Columns.Add("Hits", "쓴 횟수");
        _grid.Columns.Add("At", "배운 때");
        _grid.Columns["Hits"].FillWeight = 40;
        _grid.Columns["At"].FillWeight = 60;
        _grid.Columns["Hits"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10) };
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => Close();
        bottom.Controls.Add(close);
        CancelButton = close;

        Controls.Add(_grid);
        Controls.Add(head);
        Controls.Add(bottom);
        Fill();
    }

    private void Fill()
    {
        // Partner 0 rows are shared by every partner; with no partner given only they are kept.
        var rows = _all.Where(a => !_onlyPartner.Checked || a.PartnerId == 0 || a.PartnerId == _partnerId)
            .OrderByDescending(a => _raws.Contains(a.RawName))
            .ThenByDescending(a => a.UpdatedAt)
            .ToList();
        _grid.Rows.Clear();
        foreach (var a in rows)
        {
            int i = _grid.Rows.Add(a.PartnerId == 0 ? "(공통)" : _partnerNames.GetValueOrDefault(a.PartnerId, $"#{a.PartnerId}"),
                a.RawName, a.ProductName.Length > 0 ? a.ProductName : "(지운 품목)", a.HitCount, a.UpdatedAt.ToString("yyyy-MM-dd"));
            if (_raws.Contains(a.RawName))
                _grid.Rows[i].DefaultCellStyle.Font = new Font(_grid.Font, FontStyle.Bold);
        }
        int inSlip = rows.Count(a => _raws.Contains(a.RawName));
        _summary.Text = $"연결 {rows.Count}개" + (_raws.Count > 0 ? $" · 지금 전표에서 쓰인 것 {inSlip}개(굵게)" : "");
    }
}
