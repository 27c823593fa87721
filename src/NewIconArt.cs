using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 툴바·메뉴 아이콘 표시기 — 파일 우선.
///
///  - 디스크는 Resources/Icons/&lt;folder&gt;/&lt;key&gt;_&lt;size&gt;.png, folder ∈ {toolbar3, toolbar2, menu2}.
///  - 파일이 있으면 요청 크기로 맞춰 그리고, 없으면 null을 돌려 호출자가 기존 코드 그림을 쓰게 한다.
///  - 선명도: 파일 칸이 요청 크기와 같으면 보간 없이, 다르면 고품질 보간으로 옮긴다.
///  - 원본 Bitmap은 경로별로, 색을 입힌 메뉴 글리프는 (키, 크기, 색)별로 캐시한다.
/// </summary>
internal static class NewIconArt
{
    public const string ClassicKey = "toolbar.icon_style";

    /// <summary>
    /// When true, Toolbar returns null for every key so callers draw their coded art. Menu ignores
    /// this flag.
    /// </summary>
    internal static bool Classic { get; set; }

    /// <summary>
    /// Must stay ascending. Pick takes the first hit at or above the request, then walks this list
    /// backwards.
    /// </summary>
    private static readonly int[] ToolbarSizes = { 24, 32, 40, 48, 64, 96, 128 };
    private static readonly int[] MenuSizes = { 16, 20, 24, 32, 40 };

    // 툴바 파일이 있는 키인지.
    internal static bool HasToolbar(string key) =>
        File.Exists(Path.Combine(Dir("toolbar3"), ToolbarFileKey(key) + "_64.png"))
        || File.Exists(Path.Combine(Dir("toolbar2"), ToolbarFileKey(key) + "_64.png"));

    private static string Dir(string folder) => Path.Combine(AppContext.BaseDirectory, "Resources", "Icons", folder);

    // 툴바 키를 파일 이름으로. 인쇄/엑셀 별칭 두 개를 파일명으로 돌린다.
    private static string ToolbarFileKey(string key) => key switch
    {
        "_printer" => "action_print",
        "_excel" => "action_excel",
        _ => key,
    };

    // ------------------------------------------------------------------ 캐시 (lock)
    private static readonly Dictionary<string, Bitmap?> Sources = new(StringComparer.Ordinal); // null = 판독 실패/없음
    /// <summary>
    /// The key includes the ARGB value, so one glyph in two colors makes two entries. Entries are
    /// handed out shared and are never removed.
    /// </summary>
    private static readonly Dictionary<(string Id, int S, int Argb), Bitmap> Tinted = new();
    private static readonly object Gate = new();

    /// <summary>파일에서 원본을 읽는다. 없거나 읽지 못하면 null을 기억한다.</summary>
    private static Bitmap? Source(string path)
    {
        lock (Gate)
        {
            if (Sources.TryGetValue(path, out Bitmap? c)) return c;
            Bitmap? b = null;
            try
            {
                if (File.Exists(path))
                {
                    // The bytes are read into memory and copied to a new Bitmap, so neither the
                    // file nor the stream stays open once the using blocks end.
                    byte[] bytes = File.ReadAllBytes(path);
                    using var ms = new MemoryStream(bytes);
                    using var img = Image.FromStream(ms);
                    b = new Bitmap(img);
                }
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or ExternalException) { b = null; }
            // Null is cached too, so a missing or broken file is looked at once per process. A
            // file added later is not seen until restart.
            Sources[path] = b;
            return b;
        }
    }

    /// <summary>
    /// 요청 크기에 맞는 칸. 요청 크기 이상인 가장 작은 칸 > 없으면 그보다 작은 가장 큰 칸(확대).
    /// 결과는 언제나 요청 크기의 정사각형이다.
    /// </summary>
    private static Bitmap? Pick(string folder, string key, int size, int[] sizes)
    {
        // With ToolbarSizes and a request of 36, this tries 40, 48, 64, 96, 128, then 128 down to
        // 24. A request of 200 starts at 128 and scales up. Repeated sizes only hit the cache.
        foreach (int s in sizes.Where(s => s >= size).Concat(sizes.Reverse()))
        {
            Bitmap? src = Source(Path.Combine(Dir(folder), $"{key}_{s}.png"));
            if (src is null) continue;
            var o = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(o))
            {
                g.Clear(Color.Transparent);
                // At equal size pixels are copied one to one, which keeps edges sharp. Any scaling
                // uses bicubic.
                g.InterpolationMode = s == size ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                // The cached source is shared between callers, so drawing from it happens under
                // the cache lock.
                lock (Gate) { g.DrawImage(src, new Rectangle(0, 0, size, size), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel); }
            }
            // Each call makes a new bitmap, and the caller owns it.
            return o;
        }
        return null;
    }

    /// <summary>
    /// 툴바 버튼용. toolbar3 파일을 먼저 찾고, 없으면 toolbar2 파일을 쓴다.
    /// 파일이 따로 없는 세 개(auto_purchase, order_input, money_helper)는 <see cref="ScanFramed"/>가 다른 키의
    /// 그림을 작게 넣고 테두리를 둘러 만든다. 아무것도 없으면 null.
    /// </summary>
    public static Bitmap? Toolbar(string key, int size)
    {
        if (Classic) return null;
        string fileKey = ToolbarFileKey(key);                 // "_excel"/"_printer" → action_excel/action_print
        Bitmap? pr = Pick("toolbar3", fileKey, size, Toolbar3Sizes);
        if (pr is not null) return pr;

        // These three keys never use a toolbar2 file of their own name. If their inner art is
        // missing, the result is null.
        return key switch
        {
            "auto_purchase" => ScanFramed("purchase", size),      // purchase 그림에 테두리
            "order_input" => ScanFramed("sales", size),           // sales 그림에 테두리
            "money_helper" => ScanFramed("cash_flow", size),      // cash_flow 그림에 테두리

            _ => Pick("toolbar2", fileKey, size, ToolbarSizes),
        };
    }

    /// <summary>다른 키의 그림을 작게 가운데 넣고 네 모서리에 꺾쇠 테두리를 두른다.</summary>
    private static Bitmap? ScanFramed(string inner, int size)
    {
        // 안쪽 그림은 전체의 68 %.
        Bitmap? src = Pick("toolbar2", inner, Math.Max(8, (int)Math.Round(size * 0.68)), ToolbarSizes);
        if (src is null) return null;
        var b = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(b))
        {
            g.Clear(Color.Transparent);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // At size 64 the inner picture is round(43.52) = 44, which leaves a pad of 10 on each
            // side.
            float pad = (size - src.Width) / 2f;
            g.DrawImage(src, pad, pad, src.Width, src.Height);
            // The inner bitmap came fresh from Pick and is not used after this.
            src.Dispose();

            // At size 64 the stroke is 4, the inset is 2 + 1.92 = 3.92 and the arm is 15.36. The
            // stroke never drops below 1.5, so small sizes stay visible. The inset keeps the round
            // caps inside the edge.
            float t = Math.Max(1.5f, size / 16f), inset = t / 2f + size * 0.03f, arm = size * 0.24f;
            float r = size - inset;
            using var pen = new Pen(Color.FromArgb(27, 42, 65), t) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            // Each tuple is a corner point and the inward direction of its two arms.
            foreach ((float cx, float cy, float dx, float dy) in new[] { (inset, inset, 1f, 1f), (r, inset, -1f, 1f), (inset, r, 1f, -1f), (r, r, -1f, -1f) })
                g.DrawLines(pen, new PointF[] { new(cx + dx * arm, cy), new(cx, cy), new(cx, cy + dy * arm) });
        }
        return b;
    }

    private static readonly int[] Toolbar3Sizes = { 24, 32, 40, 48, 64, 96, 128, 256 };

    /// <summary>
    /// 메뉴 글리프. menu2 파일에서 칸을 골라 색을 입힌다. (키, 크기, 색)마다 캐시하며 파일이 없으면 null.
    /// </summary>
    public static Bitmap? Menu(string key, int size, Color color)
    {
        var ck = (key, size, color.ToArgb());
        // A cached glyph is shared by all callers, who must not dispose it.
        lock (Gate) { if (Tinted.TryGetValue(ck, out Bitmap? t)) return t; }
        using Bitmap? src = Pick("menu2", key, size, MenuSizes);
        if (src is null) return null;
        var o = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        using (Graphics g = Graphics.FromImage(o))
        using (var attrs = new ImageAttributes())
        {
            // This is an identity matrix plus a translation row that adds the color to R, G and B,
            // with alpha kept. Channels clamp at 1, so black glyph pixels become exactly the color
            // and white ones stay white.
            attrs.SetColorMatrix(new ColorMatrix(new[]
            {
                new[] { 1f, 0, 0, 0, 0 }, new[] { 0, 1f, 0, 0, 0 }, new[] { 0, 0, 1f, 0, 0 },
                new[] { 0, 0, 0, 1f, 0 }, new[] { color.R / 255f, color.G / 255f, color.B / 255f, 0, 1f },
            }));
            // Pick already returned a size-by-size square, so the source rectangle is the whole
            // bitmap.
            g.DrawImage(src, new Rectangle(0, 0, size, size), 0, 0, size, size, GraphicsUnit.Pixel, attrs);
        }
        lock (Gate) { Tinted[ck] = o; }
        return o;
    }

    /// <summary>
    /// 메뉴 항목 라벨 → 메뉴 키. <see cref="MenuMap"/>을 순서대로 보며 Exact 행은 전체 일치, 나머지는
    /// 부분 일치로 잡는다. 맞는 행이 없으면 "".
    /// </summary>
    public static string MenuKeyFor(string label)
    {
        string l = (label ?? "").Trim();
        // The first match wins, so a label must come before any shorter entry it contains, e.g.
        // "신고 대상 아님" before "신고 대상".
        foreach ((string match, string key, bool exact) in MenuMap)
            if (exact ? l == match : l.Contains(match, StringComparison.Ordinal)) return key;
        return "";
    }

    /// <summary>
    /// Exact rows need a full match, so short words such as "종료" or "장부" are not taken by every
    /// label that contains them.
    /// </summary>
    internal static readonly (string Match, string Key, bool Exact)[] MenuMap = new[]
    {
        ("복사해서 새", "copy_new", false),
        ("발주서 복사", "copy_new", false), ("주문 양식 복사", "copy_new", false),
        ("체크 모두 해제", "uncheck_all", false), ("선택 모두 해제", "uncheck_all", false),
        ("모두 체크", "check_all", false), ("모두 선택", "check_all", false), ("전체 선택", "check_all", false),
        ("선택한 행만 엑셀", "excel_rows", false), ("전체 엑셀로", "excel_all", false),
        ("축소 보기", "view_compact", false), ("펼쳐보기", "view_expand", false),
        ("열 선택", "column_pick", false), ("세부내용 선택", "column_pick", false),
        ("열 너비 글자에 맞춤", "column_fit", false), ("열 너비 초기화", "column_reset", false), ("표시 열 초기화", "columns_default", false),
        ("맨 위로", "move_top", false), ("맨 아래로", "move_bottom", false), ("위로 옮기기", "move_up", false), ("아래로 옮기기", "move_down", false),
        ("선택 행 삭제", "row_delete", false), ("선택 항목 삭제", "cell_clear", false), ("코너 삭제", "cell_clear", false), ("새로 입력", "new_blank", false), ("삭제 후 다시", "new_blank", false),
        ("다른 탭 모두 닫기", "tab_close_others", false),
        ("모든 탭 닫기", "tab_close_all", false),
        ("거래명세서 인쇄", "print_doc", false), ("빈 양식 인쇄", "print_blank", false),
        ("품목만 인쇄", "print_selected", false), ("모든 품목 인쇄", "print_selected", false), ("일괄 미리보기", "preview_all", false),
        ("주문장 전송", "send_doc", false), ("명세서 보내기", "send_doc", false),
        ("연결 해제", "unlink", false), ("연결 끊", "unlink", false), ("거래 연결", "link", false), ("품목 연결", "link", false), ("회신 연결", "link", false), ("거래처 연결", "link", false),
        ("QR 복사", "qr_copy", false),
        ("폰 연결", "phone_link", false), ("모바일 연결", "phone_link", false),
        ("접속 정보 재발급", "reissue_key", false),
        ("마감 해제", "deadline_open", false), ("회신 마감", "deadline_close", false),
        ("접수 중지", "pause", false), ("연동 해제", "pause", false), ("동의 철회", "revoke", false),
        // 작업 스트립
        ("기본값 복원", "reset_default", false), ("표시 초기화", "reset_default", false),
        ("거래종료", "partner_end", false), ("무효", "partner_end", false),
        ("사용중지", "item_disable", false), ("오래 안 쓴 품목", "item_disable", false),
        ("사용재개", "item_enable", false),
        ("전자발행", "e_issue", false), ("발행취소", "issue_cancel", false), ("수정발행", "reissue", false),
        ("적용 안 함", "not_apply", false), ("상장수수료 해제", "not_apply", false), ("품목에 적용", "apply", false),
        ("매입/매출 전환", "switch_kind", false),
        ("오래된 매입분부터", "fifo_auto", false), ("로트 등록", "lot_register", false), ("묶음 검수", "batch_review", false), ("이력번호 후보", "trace_check", false),
        ("신고 대상 아님", "report_exclude", false), ("축산물 아님", "report_exclude", false), ("신고 대상", "report_target", false),
        // 케밥 도구
        ("가격표", "price_list", false),
        ("사진으로 인식", "photo_read", false), ("다른 AI로 읽기", "photo_read", false), ("AI 정리 문장", "ai_text", false),
        ("명함", "business_card", false), ("바코드 직접", "barcode_input", false), ("포스 코드 직접", "barcode_input", false),
        ("출하자(생산자) 정리", "name_cleanup", false),
        ("색 없애기", "color_clear", false), ("글자색", "color_pick", false),
        ("위치명 변경", "area_rename", false), ("위치 삭제", "area_delete", false), ("선택 품목 제외", "area_delete", false),
        // 연계/시스템
        ("현재 장부", "ledger_book", false), ("바로장부 열기", "app_open", false), ("업데이트 확인", "update_check", false),
        ("업데이트 내역", "changelog", false), ("이용약관", "terms", false), ("프로그램 정보", "about_app", false),
        // 화면 설정
        ("툴바 메뉴 설정", "toolbar_settings", false), ("툴바에서 제외", "toolbar_remove", false),
        ("판다 설정", "pet_settings", false), ("판다 인사", "pet_hello", false),
        // 라벨 전체가 같아야 하는 항목(Exact)
        ("종료", "app_exit", true), ("운영자", "operator", true), ("장부", "ledger_book", true),
    };
}
