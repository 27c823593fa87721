using System.Globalization;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace JalvaTec;

/// <summary>바로곰 동작 모드(전체 / 간소 / 끔) 와 고른 캐릭터의 저장 — 켜고 끈 기록도 함께 남깁니다.
/// 처음 실행은 전체 모드, 전환은 같은 화면에서 바로, 기록은 어디서 바꿨는지를
/// 더해 pet_mode_log.jsonl 에 남깁니다. 캐릭터는 저장된 고름을 읽어 보여 주기만 합니다.</summary>
internal static class PetSettings
{
    private static readonly JsonSerializerOptions LogJson = new()
    { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };   // 한글이 이스케이프되지 않게

    // 시험에서 실제 자료 디렉터리를 건드리지 않도록 자리만 바꾸는 뒷문입니다.
    private static string? _dirOverride;
    internal static string Dir => _dirOverride ?? AppPaths.LocalDir;
    internal static string SettingsPath => Path.Combine(Dir, "pet_settings.json");
    internal static string LogPath => Path.Combine(Dir, "pet_mode_log.jsonl");

    /// <summary>
    /// A null mode means not loaded yet; EnsureLoaded fills mode and pet together.
    /// </summary>
    private static PetMode? _mode;          // 메모리 캐시 — 화면 갱신마다 파일을 읽지 않게
    private static string? _pet;            // 고른 캐릭터 id(자리표시자 — 지금은 저장만)

    /// <summary>모드가 바뀌었을 때 발생합니다 — 메뉴 표시 갱신용.</summary>
    public static event Action? Changed;

    /// <summary>지금 모드입니다. 저장된 값이 없으면(처음 실행) 전체 모드입니다 — ON 에서 시작합니다.</summary>
    public static PetMode Mode { get { EnsureLoaded(); return _mode!.Value; } }

    /// <summary>고른 캐릭터 id입니다. 저장된 값이 없으면 "otter"입니다.</summary>
    public static string PetId { get { EnsureLoaded(); return _pet!; } }

    private static void EnsureLoaded()
    {
        if (_mode is not null) return;
        // Defaults are set before reading, so a missing, unreadable or malformed file leaves full
        // mode and "otter".
        _mode = PetMode.Full;
        _pet = "otter";
        try
        {
            if (File.Exists(SettingsPath))
            {
                var f = JsonSerializer.Deserialize<FileData>(File.ReadAllText(SettingsPath));
                if (f is not null)
                {
                    // IsDefined is needed because TryParse also accepts numeric strings that map
                    // to no named mode.
                    if (Enum.TryParse(f.Mode, ignoreCase: true, out PetMode m) && Enum.IsDefined(m))
                        _mode = m;
                    // An id is kept only if it uses ASCII letters, digits, '-' or '_' and is not
                    // retired, compared case-insensitively.
                    if (!string.IsNullOrWhiteSpace(f.Pet) && f.Pet.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                        && !PetBundle.RetiredPetIds.Contains(f.Pet, StringComparer.OrdinalIgnoreCase))
                        _pet = f.Pet;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>모드를 바꾸고 즉시 저장합니다(같은 모드면 아무 일도 없음 — 기록도 더하지 않음). where 는 어디서 바꿨는지(메뉴 / 우클릭 / 설정 화면).</summary>
    public static void SetMode(PetMode mode, string where)
    {
        // Reading Mode loads the file first, so from and PetId below always hold loaded values.
        var from = Mode;
        if (from == mode) return;
        _mode = mode;
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new FileData(mode.ToString(), PetId)));
            string line = JsonSerializer.Serialize(new ModeChange(DateTime.Now, from.ToString(), mode.ToString(), where), LogJson);
            File.AppendAllText(LogPath, line + "\n", new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }   // 저장 실패해도 현재 실행의 모드는 유지됩니다
        // Listeners are notified even when saving failed.
        Changed?.Invoke();
    }

    /// <summary>pet_mode_log.jsonl을 읽습니다 — 손상된 줄은 건너뜁니다(진단 문서 / 화면 표시용).</summary>
    internal static IReadOnlyList<ModeChange> ReadLog()
    {
        var items = new List<ModeChange>();
        try
        {
            if (!File.Exists(LogPath)) return items;
            foreach (string line in File.ReadLines(LogPath))
            {
                // Blank lines and a literal null are skipped. A bad line throws only inside this
                // inner try, so later lines are still read.
                try { if (line.Trim().Length > 0 && JsonSerializer.Deserialize<ModeChange>(line) is { } ok) items.Add(ok); }
                catch (JsonException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return items;
    }

    /// <summary>기록을 요약합니다 — 바꾼 횟수, 끔(Off)으로 바꾼 횟수, 간소(Simple)로 바꾼 횟수와
    /// 마지막으로 끔으로 바꾼 시각입니다(끔으로 바꾼 적이 없으면 비어 있습니다).</summary>
    internal static Summary Summarize()
    {
        var log = ReadLog();
        // Matches the enum names that SetMode writes, case-sensitively.
        var offs = log.Where(x => x.To == "Off").ToList();
        int simple = log.Count(x => x.To == "Simple");
        // Takes the latest timestamp rather than the last line, so entries out of order still give
        // the newest switch to off.
        DateTime? lastOff = offs.Count > 0 ? offs.Max(x => x.At) : null;
        return new Summary(log.Count, offs.Count, simple, lastOff);
    }

    /// <summary>설정 요약 한 줄입니다 — 진단 문서에도 같은 문장이 들어갑니다.</summary>
    internal static string SummaryText()
    {
        var s = Summarize();
        if (s.Changes == 0) return "이 PC에서 아직 바꾼 적이 없습니다.";
        // Invariant culture keeps the month-day hour:minute format fixed; the year is left out.
        string last = s.LastOff is { } t ? " (마지막 " + t.ToString("MM-dd HH:mm", CultureInfo.InvariantCulture) + ")" : "";
        return $"이 PC에서 바꾼 기록 {s.Changes}번 · 끔 {s.OffCount}번{last} · 간단히 {s.SimpleCount}번";
    }

    /// <summary>표시용 이름입니다(메뉴 / 설정 화면).</summary>
    public static string ModeLabel(PetMode mode) => mode switch
    {
        PetMode.Off => "사용 중지",
        PetMode.Simple => "간소 모드",
        _ => "전체 모드",
    };

    /// <summary>시험용으로 자료 디렉터리를 바꾸고 메모리 캐시를 비웁니다.</summary>
    internal static void OverrideDirForTest(string dir)
    {
        _dirOverride = dir;
        // Clearing both caches makes the next read load from the new directory.
        _mode = null;
        _pet = null;
    }

    /// <summary>설정 파일 형식입니다. 모르는 필드는 그대로 무시합니다(이후 버전이 더한 값에 안전).</summary>
    private sealed record FileData(string Mode, string Pet);

    /// <summary>모드 변경 기록 한 줄입니다(언제 / 무엇에서 / 무엇으로 / 어디서).</summary>
    internal sealed record ModeChange(DateTime At, string From, string To, string Where);

    /// <summary>기록 요약입니다(설정 화면 / 진단 문서). LastOff 는 한 번도 끔으로 바꾸지 않았다면 비어 있습니다.</summary>
    internal sealed record Summary(int Changes, int OffCount, int SimpleCount, DateTime? LastOff);
}
