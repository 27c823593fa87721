using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 원격지원(고객 쪽) — 상담원 목록을 받고, 원격지원 도구(RustDesk)를 준비해 띄운 뒤 그 접속 번호로
/// 중앙 서버에 요청을 건다. 상태는 서버가 정하고, 끝나면 도구도 함께 닫는다. 도구는 윈도 프로그램이라
/// 윈도에서만 쓸 수 있다.
/// </summary>
internal static class RemoteSupport
{
    /// <summary>원격지원 도구를 받을 주소(PC별 설정).</summary>
    internal const string ToolUrlKey = "remote.tool_url";
    private const string ToolName = "rustdesk";

    internal sealed record Agent(string Id, int No, string Name, bool Busy);

    /// <summary>진행 중인 원격지원 한 건 — 서버의 요청 번호, 상담원, 띄운 도구.</summary>
    internal sealed class Session
    {
        private readonly AppDb _db;
        private readonly Process? _tool;
        internal Session(AppDb db, string id, string agentName, Process? tool)
        {
            _db = db;
            Id = id;
            AgentName = agentName;
            _tool = tool;
        }

        public string Id { get; }
        public string AgentName { get; }
        public string State { get; set; } = "waiting";
        public bool Ended { get; private set; }
        public bool ProcessExited
        {
            get { try { return _tool == null || _tool.HasExited; } catch (InvalidOperationException) { return true; } }
        }

        /// <summary>끝났을 때 — 까닭을 넘긴다.</summary>
        public event Action<string>? Finished;

        /// <summary>끝낸다 — 도구를 닫고, tellServer 면 서버에도 알린다(실패해도 끝난 것으로 본다).</summary>
        public void End(string reason, bool tellServer)
        {
            if (Ended) return;
            Ended = true;
            try { if (_tool is { HasExited: false }) _tool.Kill(); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            if (tellServer)
                _ = Task.Run(async () =>
                {
                    try { await PhoneLink.PostRawAsync(_db, "/rs/end", new { id = Id, reason }, 10); }
                    catch (Exception) { /* 서버가 시간이 지나면 스스로 끝낸다 */ }
                });
            if (ReferenceEquals(Current, this)) Current = null;
            Finished?.Invoke(reason);
        }
    }

    public static Session? Current { get; private set; }

    /// <summary>이 PC에서 원격지원을 쓸 수 있는지 — 도구가 윈도 프로그램이라 윈도에서만.</summary>
    public static bool Available(AppDb db) => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>지금 시작할 수 없는 까닭("" 이면 없음) — 이 프로그램이 띄우지 않은 원격지원 도구가 이미 켜져 있으면.</summary>
    public static string CurrentBlocker()
    {
        try
        {
            return Process.GetProcessesByName(ToolName).Length > 0
                ? "다른 원격지원 도구(RustDesk)가 이미 켜져 있습니다 — 그 창을 닫고 다시 눌러 주세요."
                : "";
        }
        catch (InvalidOperationException) { return ""; }
    }

    /// <summary>서버가 준 접속 번호가 RustDesk 번호 꼴(숫자 9~10자리)인지.</summary>
    public static bool IsValidId(string id) => Regex.IsMatch(id ?? "", @"^\d{9,10}$");

    public static bool IsFinished(string state) => state is "ended" or "expired" or "cancelled" or "lost";

    public static async Task<List<Agent>> GetAgentsAsync(AppDb db)
    {
        using var doc = await PhoneLink.PostAsync(db, "/rs/agents", new { }, 15);
        var list = new List<Agent>();
        if (doc.RootElement.TryGetProperty("agents", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var a in arr.EnumerateArray())
                list.Add(new Agent(Str(a, "id"), a.TryGetProperty("no", out var n) && n.TryGetInt32(out var no) ? no : 0,
                    Str(a, "name"), a.TryGetProperty("busy", out var b) && b.ValueKind == JsonValueKind.True));
        return list;
    }

    /// <summary>도구를 준비해 띄우고, 그 접속 번호로 상담원에게 요청을 건다.</summary>
    public static async Task<Session> StartAsync(AppDb db, Agent agent, IProgress<string> progress, CancellationToken ct)
    {
        progress.Report("원격지원 도구를 준비하는 중…");
        var exe = await EnsureToolAsync(db, ct);
        ct.ThrowIfCancellationRequested();
        progress.Report("원격지원 도구를 켜는 중…");
        var tool = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false })
                   ?? throw new InvalidOperationException("원격지원 도구를 켜지 못했습니다.");
        string rustdeskId = "";
        for (int i = 0; i < 20 && !IsValidId(rustdeskId); i++)
        {
            await Task.Delay(1000, ct);
            rustdeskId = ReadToolId(exe);
        }
        if (!IsValidId(rustdeskId))
        {
            try { tool.Kill(); } catch (InvalidOperationException) { }
            throw new InvalidOperationException("원격지원 도구의 접속 번호를 읽지 못했습니다. 잠시 뒤 다시 눌러 주세요.");
        }
        progress.Report($"{agent.Name} 상담원에게 요청하는 중…");
        using var doc = await PhoneLink.PostAsync(db, "/rs/request", new { agent = agent.Id, rustdeskId }, 15);
        var session = new Session(db, Str(doc.RootElement, "id"), agent.Name, tool);
        Current = session;
        db.LogActivity("시스템", "원격지원", $"원격지원 요청 — {agent.No}번 {agent.Name}", "", 0L, null, "");
        return session;
    }

    /// <summary>서버가 보는 상태 — waiting / connected / ended / expired / cancelled / lost.</summary>
    public static async Task<string> PollAsync(AppDb db, Session session)
    {
        using var doc = await PhoneLink.PostAsync(db, "/rs/state", new { id = session.Id }, 15);
        return Str(doc.RootElement, "state");
    }

    /// <summary>프로그램이 닫힐 때 — 진행 중인 원격지원을 끝내고 도구를 닫는다.</summary>
    public static void ShutdownAll() => Current?.End("프로그램 종료", tellServer: true);

    private static async Task<string> EnsureToolAsync(AppDb db, CancellationToken ct)
    {
        var dir = Path.Combine(AppPaths.LocalDir, "tools");
        var exe = Path.Combine(dir, ToolName + ".exe");
        if (File.Exists(exe)) return exe;
        var url = db.GetSetting(ToolUrlKey, "").Trim();
        if (url.Length == 0) throw new InvalidOperationException("원격지원 도구를 받을 주소가 없습니다. 판매처에 전화로 연락 주세요.");
        Directory.CreateDirectory(dir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        var bytes = await http.GetByteArrayAsync(url);
        ct.ThrowIfCancellationRequested();
        File.WriteAllBytes(exe + ".part", bytes);
        File.Move(exe + ".part", exe, true);
        return exe;
    }

    private static string ReadToolId(string exe)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, "--get-id")
            { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true });
            if (p == null) return "";
            var text = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(5000);
            return text.Replace(" ", "");
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return ""; }
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ValueKind == JsonValueKind.Number ? v.GetRawText() : ""
            : "";
}
