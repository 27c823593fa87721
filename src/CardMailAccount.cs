namespace JalvaTec;

/// <summary>
/// 결제 알림 메일을 읽는 메일함(IMAP) 계정 하나.
/// </summary>
/// <param name="Provider">메일 제공사</param>
/// <param name="Address">메일 주소</param>
/// <param name="AppPassword">제공사의 앱 비밀번호 — 계정 비밀번호가 아니다</param>
internal sealed record CardMailAccount(string Provider, string Address, string AppPassword)
{
    public const string ProviderKey = "cardmail.provider";
    public const string AddressKey = "cardmail.address";
    public const string PasswordKey = "cardmail.app_password";
    public const string AutoKey = "cardmail.auto";
    public const string LastRunKey = "cardmail.last_run";
    public const string MarksKey = "cardmail.marks";
    public const string ListKey = "cardmail.accounts";
    public const string Custom = "직접 입력";
    /// <summary>
    /// This caps account Ids at 1 to 20, which is why a full list returns Id 0.
    /// </summary>
    public const int MaxAccounts = 20;

    /// <summary>하나만 쓰던 시절의 제공사별 저장 키 — 비밀번호는 제공사 이름과 합쳐져 있었다</summary>
    private static readonly string[] OldProviders = ["Gmail", "네이버", "다음"];

    /// <summary>고를 수 있는 메일 제공사</summary>
    public static readonly string[] Providers = ["Gmail", "네이버", "다음", "네이트", "카카오", Custom];

    /// <summary>목록 안의 번호 — 비밀번호 키에 들어간다</summary>
    public int Id { get; init; }

    /// <summary>직접 입력일 때의 IMAP 서버 주소</summary>
    public string CustomHost { get; init; } = "";

    /// <summary>
    /// 993 is the IMAP port that is encrypted from the start.
    /// </summary>
    public int Port { get; init; } = 993;

    public bool Use { get; init; } = true;

    /// <summary>IMAP 서버 주소 — 제공사는 정식 서버, 직접 입력은 적은 주소</summary>
    public string Host => Provider switch
    {
        "Gmail" => "imap.gmail.com",
        "네이버" => "imap.naver.com",
        "다음" => "imap.daum.net",
        "네이트" => "imap.nate.com",
        "카카오" => "imap.kakao.com",
        Custom => CustomHost.Trim(),
        _ => "",
    };

    /// <summary>서버·주소·비밀번호·포트가 모두 갖춰졌는지</summary>
    public bool Ready => Host.Length > 0 && Address.Trim().Length > 0 && AppPassword.Trim().Length > 0
                         && Port > 0 && Port < 65536;

    /// <summary>
    /// 목록 한 칸. 계정(주소·포트·사용)과 앱 비밀번호는 서로 다른 키에 산다.
    /// Id는 비밀번호 키에 들어가 한 번 정하면 바꾸지 않는다.
    /// </summary>
    private sealed class Stored
    {
        public int Id { get; set; }
        public string Provider { get; set; } = "";
        public string Address { get; set; } = "";
        /// <summary>
        /// Left empty for named providers, since Host supplies their server from the provider.
        /// </summary>
        public string Host { get; set; } = "";       // 직접 입력만. 제공사는 정식 서버를 안다
        public int Port { get; set; } = 993;
        public bool Use { get; set; } = true;
    }

    /// <summary>비밀번호를 저장하는 설정 키 — 계정마다 따로 둔다</summary>
    public static string PasswordSlot(int id) => $"{PasswordKey}.{id}";

    private static List<Stored> ReadList(AppDb db)
    {
        try
        {
            // A missing key reads as "[]", so the list starts empty.
            var list = System.Text.Json.JsonSerializer.Deserialize<List<Stored>>(db.GetSetting(ListKey, "[]"));
            // A stored JSON null also comes back as null, and gives an empty list.
            return list ?? new List<Stored>();
        }
        catch (System.Text.Json.JsonException) { return new List<Stored>(); }   // 값이 깨졌을 때
    }

    /// <summary>
    /// Entries are stored sorted by Id, so the same list always writes the same text.
    /// </summary>
    private static void WriteList(AppDb db, List<Stored> list)
        => db.SaveSetting(ListKey, System.Text.Json.JsonSerializer.Serialize(list.OrderBy(x => x.Id).ToList()));

    /// <summary>
    /// 등록된 메일함 목록. 하나만 쓰던 시절의 설정이 남아 있으면 먼저 목록으로 옮긴다.
    /// </summary>
    public static List<CardMailAccount> LoadAll(AppDb db)
    {
        var list = ReadList(db);

        // 하나만 쓰던 시절의 메일함 — ① 옛 제공사별 키 ② 제공사 없이 하나만 두던 키.
        var moves = new List<(string Provider, string Address, string Password, Action Clear)>();
        foreach (var p in OldProviders)
        {
            var address = db.GetSetting($"cardmail.address.{p}", "").Trim();
            // The old password is not trimmed here. Spaces are removed when it is saved to its new
            // slot.
            var pass = db.GetSetting($"cardmail.app_password.{p}", "");
            if (address.Length > 0 || pass.Length > 0)
            {
                var prov = p;
                moves.Add((p, address, pass, () =>
                {
                    db.SaveSetting($"cardmail.address.{prov}", "");
                    db.SaveSetting($"cardmail.app_password.{prov}", "");
                }));
            }
        }
        var legacyProvider = LegacyProvider(db);
        if (legacyProvider.Length > 0)
            moves.Add((legacyProvider, db.GetSetting(AddressKey, "").Trim(), db.GetSetting(PasswordKey, ""), () =>
            {
                db.SaveSetting(AddressKey, "");
                db.SaveSetting(PasswordKey, "");
            }));

        // 목록에 이미 든 제공사·주소는 건너뛴다. 새 자리에 저장한 뒤에만 옛 자리를 비운다.
        var passwords = new Dictionary<int, string>();    // 이번에 옮긴 계정의 비밀번호
        if (moves.Count > 0)
        {
            var gained = false;
            foreach (var (prov, address, pass, _) in moves)
            {
                // An old entry that had only a password has no address to show, so it gets no list
                // entry.
                if (address.Length == 0) continue;
                // An old mailbox already in the list is not added twice. The provider must match
                // exactly, while the address ignores case.
                if (list.Any(x => x.Provider == prov && string.Equals(x.Address, address, StringComparison.OrdinalIgnoreCase))) continue;

                // Takes the lowest number from 1 to MaxAccounts that no entry uses, for example 3
                // when 1, 2 and 4 are taken. FirstOrDefault gives 0 when all are taken, and no
                // entry ever gets 0.
                var id = Enumerable.Range(1, MaxAccounts).FirstOrDefault(i => list.All(x => x.Id != i));
                // Once the list is full, no later old mailbox is added.
                if (id == 0) break;      // 빈 칸이 없다
                list.Add(new Stored { Id = id, Provider = prov, Address = address });
                passwords[id] = pass;
                gained = true;
            }
            // Passwords go in before the list and the old keys are cleared last. If a save throws
            // InvalidOperationException, the old keys stay, so the next load retries the move.
            try
            {
                if (gained)
                {
                    foreach (var (id, pass) in passwords)
                        db.SaveSetting(PasswordSlot(id), pass.Replace(" ", "").Trim());
                    WriteList(db, list);
                }
                foreach (var (_, _, _, clear) in moves)
                    clear();
                // Emptied only after every save succeeded, so the returned accounts read the slot
                // just written. If a save failed, they keep the moved password from memory.
                passwords.Clear();
            }
            catch (InvalidOperationException) { }   // 저장하지 못하면 옛 자리를 그대로 둔다
        }

        // A stored port of zero or below is read as 993, the same rule Save uses.
        return list.OrderBy(x => x.Id).Select(x => new CardMailAccount(x.Provider, x.Address,
                passwords.TryGetValue(x.Id, out var clean) ? clean
                : db.GetSetting(PasswordSlot(x.Id), ""))
            { Id = x.Id, CustomHost = x.Host, Port = x.Port <= 0 ? 993 : x.Port, Use = x.Use }).ToList();
    }

    /// <summary>마지막에 저장한 계정, 없으면 마지막 제공사의 것, 그다음 첫 계정, 그것도 없으면 빈 Gmail 계정</summary>
    public static CardMailAccount Load(AppDb db)
    {
        var all = LoadAll(db);
        var last = db.GetSetting(ProviderKey, "");
        // Matches the Id written by the last Save. An empty setting matches no account.
        return all.LastOrDefault(a => a.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                                      == db.GetSetting("cardmail.provider.id", ""))
               ?? all.FirstOrDefault(a => a.Provider == last)
               ?? all.FirstOrDefault()
               ?? new CardMailAccount("Gmail", "", "");
    }

    /// <summary>해당 제공사의 계정 — 없으면 빈 계정</summary>
    public static CardMailAccount Load(AppDb db, string provider)
        => LoadAll(db).FirstOrDefault(a => a.Provider == provider) ?? new CardMailAccount(provider, "", "");

    /// <summary>목록이 생기기 전에 쓰던 단일 계정이 어느 제공사 것이었는지 — 그 칸에 넣는다</summary>
    internal static string LegacyProvider(AppDb db)
    {
        var legacyAddr = db.GetSetting(AddressKey, "").Trim().ToLowerInvariant();
        // With neither an address nor a password there is nothing to move, and the empty result
        // skips the move.
        if (legacyAddr.Length == 0 && db.GetSetting(PasswordKey, "").Length == 0) return "";
        // The address was lowered with the invariant culture, so an ordinal suffix check is
        // enough.
        if (legacyAddr.EndsWith("@gmail.com", StringComparison.Ordinal)) return "Gmail";
        if (legacyAddr.EndsWith("@naver.com", StringComparison.Ordinal)) return "네이버";
        if (legacyAddr.EndsWith("@daum.net", StringComparison.Ordinal)
            || legacyAddr.EndsWith("@hanmail.net", StringComparison.Ordinal)) return "다음";
        // If no provider was ever saved, this falls back to Gmail.
        return db.GetSetting(ProviderKey, "Gmail");   // 네이트·카카오·직접 입력이었다면 마지막으로 저장한 제공사
    }

    /// <summary>읽기에 쓰는 계정 목록 — 사용·연결 설정된 것만</summary>
    public static List<CardMailAccount> LoadAllReady(AppDb db) => LoadAll(db).Where(a => a.Use && a.Ready).ToList();

    /// <summary>
    /// 목록에 저장한다. Id가 없거나 목록에 없으면 같은 제공사·주소의 칸을, 그것도 없으면 빈 번호를 쓴다.
    /// 저장한 Id를 돌려준다. 빈 칸이 없으면 0.
    /// </summary>
    public int Save(AppDb db)
    {
        // Called only for its side effect of moving old settings. Its result is dropped and the
        // list is read again from storage.
        LoadAll(db);   // 옛 설정을 먼저 옮겨 두어 새 번호가 겹치지 않게 한다
        var list = ReadList(db);
        // An Id already in the list is kept. Otherwise an entry with the same provider and address
        // is reused, and failing that, the lowest free number.
        var id = Id > 0 && list.Any(x => x.Id == Id)
            ? Id
            : list.FirstOrDefault(x => x.Provider == Provider
                                       && string.Equals(x.Address, Address.Trim(), StringComparison.OrdinalIgnoreCase))?.Id
              ?? Enumerable.Range(1, MaxAccounts).FirstOrDefault(i => list.All(x => x.Id != i));
        if (id == 0) return 0;   // 20개 한도 — 안 쓰는 계정을 지우고 다시 저장하면 된다.
        // Removing first and then adding means the entry is replaced, never duplicated. WriteList
        // puts the list back in Id order.
        list.RemoveAll(x => x.Id == id);
        list.Add(new Stored { Id = id, Provider = Provider, Address = Address.Trim(), Host = Provider == Custom ? CustomHost.Trim() : "",
            Port = Port <= 0 ? 993 : Port, Use = Use });
        WriteList(db, list);
        db.SaveSetting(PasswordSlot(id), AppPassword.Replace(" ", "").Trim());
        // These two keys let Load pick this account first next time. The Id is stored in invariant
        // text to match the comparison in Load.
        db.SaveSetting(ProviderKey, Provider);
        db.SaveSetting("cardmail.provider.id", id.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return id;
    }

    /// <summary>목록과 그 비밀번호를 함께 지운다</summary>
    public static void Remove(AppDb db, int id)
    {
        var list = ReadList(db);
        // An absent Id writes nothing and leaves its password slot untouched.
        if (list.RemoveAll(x => x.Id == id) == 0) return;   // 이미 지워진 칸이다
        WriteList(db, list);
        db.SaveSetting(PasswordSlot(id), "");
    }

    /// <summary>계정의 사용 여부를 바꾼다</summary>
    public static void SetUse(AppDb db, int id, bool use)
    {
        var list = ReadList(db);
        var item = list.FirstOrDefault(x => x.Id == id);
        // Skips the write when nothing would change.
        if (item is null || item.Use == use) return;   // 없는 칸이거나 이미 같은 값이다
        item.Use = use;
        WriteList(db, list);
    }

    /// <summary>목록에 표시할 이름표(직접 입력이면 서버 주소)</summary>
    public string Label => (Provider == Custom ? Host : Provider) + " · " + Address.Trim();

    /// <summary>
    /// 제공사별 짧은 연결 안내. 모르는 제공사는 "".
    /// </summary>
    public static string GuideOf(string provider)
        => provider switch
        {
            "Gmail" => "① 구글 계정에 2단계 인증을 켭니다  ② myaccount.google.com/apppasswords 에서 앱 비밀번호(16자리)를 만들어 붙여 넣습니다",
            "네이버" => "① 네이버 메일 → 환경설정 → POP3/IMAP 설정 → IMAP 사용함  ② 네이버 2단계 인증을 켰다면 애플리케이션 비밀번호를 만들어 붙여 넣습니다",
            "다음" => "① 다음 메일 → 설정 → IMAP/POP3 → 사용함  ② 카카오계정 → 보안 → 2단계 인증 → 앱 비밀번호를 만들어 붙여 넣습니다(다음은 필수)",
            "네이트" => "① 네이트 메일 → 환경설정에서 IMAP 사용  ② 주소는 아이디@nate.com",
            "카카오" => "① 카카오메일 → 설정에서 IMAP 사용  ② 카카오계정 2단계 인증 → 앱 비밀번호를 만들어 붙여 넣습니다",
            Custom => "회사 전산 담당·메일 업체에 'IMAP 서버 주소와 포트(보통 993)'를 물어 적습니다. 안 되면 결제 메일을 다른 메일함으로 자동 전달해 두세요",
            _ => "",
        };

    /// <summary>
    /// 제공사별 자세한 안내 — 단계 문장, 여는 단추(제목·주소), 덧붙이는 말. 모르는 제공사는 빈 값.
    /// </summary>
    public static (string[] Steps, (string Title, string Url)[] Buttons, string Note) HowToOf(string provider)
        => provider switch
        {
            "Gmail" => (["크롬에서 구글에 로그인한 채로 아래 [구글 계정 보안 열기]를 누릅니다.",
                "'Google에 로그인하는 방법'의 [2단계 인증]을 눌러 켭니다(폰 문자나 Google 앱 알림). 이미 켜져 있으면 건너뜁니다.",
                "[앱 비밀번호 만들기 열기]를 누릅니다. 구글 비밀번호를 한 번 더 물으면 넣습니다.",
                "앱 이름에 '바로장부'라고 적고 [만들기]를 누릅니다.",
                "노란 칸에 나온 영문 16자리를 복사해 이 창의 '앱 비밀번호' 칸에 붙여 넣습니다(띄어쓰기는 있어도 됩니다).",
                "[연결 확인]을 누릅니다."],
                [("구글 계정 보안 열기", "https://myaccount.google.com/security"),
                 ("앱 비밀번호 만들기 열기", "https://myaccount.google.com/apppasswords")],
                "16자리는 창을 닫으면 다시 볼 수 없습니다. 잊으면 지우고 새로 만들면 됩니다. Gmail은 IMAP이 늘 켜져 있어 따로 켤 것이 없습니다. '사용할 수 없음'이 나오면 2단계 인증이 꺼져 있거나 회사·학교 계정이라 관리자가 막은 경우입니다."),
            "네이버" => (["[네이버 메일 열기]를 누르고 로그인합니다.",
                "메일 화면 왼쪽 아래 [환경설정] → [POP3/IMAP 설정] → [IMAP/SMTP 설정] 탭에서 '사용함'을 고르고 [저장]합니다.",
                "[네이버 내정보 열기]를 누르고 [보안설정] → [2단계 인증]을 켭니다(이미 켜져 있으면 건너뜁니다).",
                "같은 화면 아래 [애플리케이션 비밀번호 관리]의 종류선택에서 '직접 입력'을 고르고 옆 칸에 '바로장부'라고 적은 뒤 [생성하기]를 누릅니다.",
                "'비밀번호 확인' 칸에 나온 12자리(영어 대문자·숫자)를 복사해 이 창의 '앱 비밀번호' 칸에 붙여 넣습니다. 주소 칸에는 아이디@naver.com 을 적습니다.",
                "[연결 확인]을 누릅니다."],
                [("네이버 메일 열기", "https://mail.naver.com"),
                 ("네이버 내정보 열기", "https://nid.naver.com/user2/help/myInfoV2")],
                "2단계 인증을 끄면 만든 애플리케이션 비밀번호도 함께 지워집니다. 메뉴 이름은 네이버가 가끔 바꿉니다. 비슷한 이름을 찾아 주세요."),
            "다음" => (["[다음 메일 열기]를 누르고 카카오계정으로 로그인합니다.",
                "메일 화면 [환경설정] → [IMAP/POP3]에서 IMAP을 '사용함'으로 바꾸고 [저장]합니다.",
                "[카카오계정 열기]를 누르고 [계정 보안] → [2단계 인증]을 켭니다. 다음 메일은 외부 프로그램으로 읽으려면 2단계 인증이 꼭 있어야 합니다.",
                "같은 2단계 인증 화면의 [앱 비밀번호]에서 새로 만듭니다(폰은 카카오톡 → 설정 → 전체 설정 → 카카오계정 → 2단계 인증 → 앱 비밀번호).",
                "나온 비밀번호를 복사해 이 창의 '앱 비밀번호' 칸에 붙여 넣습니다. 주소 칸에는 아이디@daum.net(또는 @hanmail.net)을 적습니다.",
                "[연결 확인]을 누릅니다."],
                [("다음 메일 열기", "https://mail.daum.net"),
                 ("카카오계정 열기", "https://accounts.kakao.com")],
                "카카오계정 비밀번호를 그대로 넣으면 연결되지 않습니다. 꼭 앱 비밀번호를 넣어 주세요. 메뉴 이름은 카카오가 가끔 바꿉니다. 비슷한 이름을 찾아 주세요."),
            "네이트" => (["[네이트 메일 열기]를 누르고 로그인합니다.",
                "메일 화면 [환경설정]에서 'POP3/SMTP·IMAP' 같은 이름의 메뉴를 찾아 IMAP을 '사용'으로 바꾸고 저장합니다.",
                "주소 칸에는 아이디@nate.com 을, 앱 비밀번호 칸에는 네이트 메일 비밀번호를 넣습니다(2단계 인증을 켰다면 거기서 만든 전용 비밀번호).",
                "[연결 확인]을 누릅니다."],
                [("네이트 메일 열기", "https://mail.nate.com")],
                "메뉴 이름은 네이트가 바꿀 수 있습니다. 연결이 안 되면 '다른 메일'의 자동 전달 방법을 써 주세요."),
            "카카오" => (["[카카오메일 열기]를 누르고 카카오계정으로 로그인합니다.",
                "메일 [설정]에서 'IMAP/SMTP' 같은 이름의 메뉴를 찾아 '사용'으로 바꾸고 저장합니다.",
                "[카카오계정 열기]에서 [계정 보안] → [2단계 인증]을 켜고, 같은 화면의 [앱 비밀번호]를 새로 만듭니다.",
                "주소 칸에는 아이디@kakao.com 을, 앱 비밀번호 칸에는 만든 앱 비밀번호를 붙여 넣습니다.",
                "[연결 확인]을 누릅니다."],
                [("카카오메일 열기", "https://mail.kakao.com"),
                 ("카카오계정 열기", "https://accounts.kakao.com")],
                "@daum.net·@hanmail.net 주소는 '다음'을 선택하세요. 메뉴 이름은 카카오가 가끔 바꿉니다. 비슷한 이름을 찾아 주세요."),
            Custom => (["회사 메일(하이웍스·다우오피스·회사 자체 메일 등)이나 위에 없는 메일은 '직접 입력'을 선택합니다.",
                "회사 전산 담당이나 메일 업체 고객센터에 'IMAP 서버 주소와 포트'를 물어 적습니다(예: imap.회사도메인.com, 포트 993).",
                "주소 칸에는 메일 주소를, 앱 비밀번호 칸에는 그 메일 비밀번호(전용 비밀번호를 쓰는 곳이면 그것)를 넣습니다.",
                "[연결 확인]을 누릅니다. 포트 993은 처음부터 암호화, 다른 포트는 연결 뒤 암호화가 되는 곳만 연결합니다.",
                "연결이 안 되면: 그 메일함 설정의 '자동 전달'로 결제 메일을 바로장부에 넣어 둔 다른 메일함(예: Gmail)으로 보내 두세요. 전달된 결제 메일도 똑같이 읽습니다."],
                [],
                "아웃룩·핫메일은 마이크로소프트가 이런 연결을 막아 두는 경우가 많습니다. 안 되면 자동 전달을 써 주세요."),
            _ => ([], [], ""),
        };
}
