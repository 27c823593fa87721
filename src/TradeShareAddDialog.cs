namespace JalvaTec;

/// <summary>
/// 명세서를 주고받을 거래처 추가 화면 — 거래처 목록에서 찾아 고르고(여럿 한 번에),
/// 목록에 없으면 사업자번호를 넣습니다.
/// </summary>
internal sealed partial class TradeShareAddDialog : FitDialogForm
{
    /// <summary>사업자번호가 없는 거래처를 골랐을 때 보여 주는 안내.</summary>
    internal const string NoBizHint = "사업자번호가 없어 추가할 수 없습니다 — 거래처 정보에서 넣어 주세요";

    /// <summary>이미 주고받는 거래처에 붙이는 표시.</summary>
    internal const string AlreadyText = "이미 추가됨";

    private readonly AppDb _db;
    /// <summary>
    /// Business numbers already shared, as 10 digits. Used to mark rows and to reject typed
    /// numbers; this dialog only reads it.
    /// </summary>
    private readonly HashSet<string> _already;
    /// <summary>
    /// Built once by LoadCandidates and rebuilt after a partner edit; Fill only filters it.
    /// </summary>
    private List<Candidate> _all = new();

    private readonly TextBox _search = new()
    {
        Width = 520, Font = new Font("맑은 고딕", 11f), PlaceholderText = "거래처 이름·사업자번호·대표자 일부", ImeMode = ImeMode.Hangul
    };
    private readonly ListView _list = new()
    {
        View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = true, Font = new Font("맑은 고딕", 10f)
    };
    private readonly TextBox _number = new() { Width = 180, Font = new Font("맑은 고딕", 11f), PlaceholderText = "123-45-67890" };
    private readonly StandardIconLabel _hint = new()
    {
        AutoSize = true, MaximumSize = new Size(620, 0), ForeColor = UiTheme.DangerDark, Padding = new Padding(0, 6, 8, 0)
    };
    private readonly Button _openPartner = UiHelpers.SoftButton("거래처 정보 열기");
    /// <summary>
    /// Debounce window for the search box: the list refills 120 ms after the last keystroke.
    /// </summary>
    private readonly System.Windows.Forms.Timer _filterTimer = new() { Interval = 120 };

    /// <summary>목록 한 줄 = 거래처 + 그 사업자번호(10자리) + 이미 추가됐는지. 화면·검색 테스트에 그대로 씁니다.</summary>
    internal sealed record Candidate(Partner Partner, string Biz, bool Already)
    {
        /// <summary>
        /// Any kind other than Supplier shows as a sales partner.
        /// </summary>
        public string KindText => Partner.Kind == PartnerKind.Supplier ? "매입처" : "매출처";
    }

    /// <summary>추가 버튼을 누르면 담아 두는 사업자번호(10자리, 중복 없이).</summary>
    internal List<string> Bizs { get; } = [];
}
