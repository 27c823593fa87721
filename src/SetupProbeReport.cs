/*
 * Loads a probe.json from a folder into a read-only report on one PC: hardware, OS, disks,
 * monitors, printers with their papers, power settings, installed programs, the app's own install
 * and ledger, older data files and backup targets. Every property has a private init, so values
 * are set only by Load. Load checks the file exists, parses it, requires format "bjbprobe", and
 * maps each section through small readers (P, S, N, B, Items) that yield empty text, a default
 * number, false or an empty list when a key is missing or has an unexpected JSON kind. Relative
 * copy paths from the JSON are resolved against the folder by Under.
 */
using System.Drawing.Printing;
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// USB 점검기(probe.ps1)가 남긴 probe.json 한 벌 — 고객 PC 사양·프린터·전원·설치 프로그램·바로장부·
/// 기존 장부 자료·백업 둘 곳. 복사본 경로는 그 점검 폴더(Folder) 기준이다.
/// </summary>
internal sealed class SetupProbeReport
{
    internal sealed record Disk(string Drive, string Kind, string Label, double SizeGb, double FreeGb);
    internal sealed record Monitor(int Width, int Height, bool Primary);
    internal sealed record PrinterInfo(string Name, string Driver, bool IsDefault, bool Network, bool Offline,
        IReadOnlyList<PrinterPaperCheck.Paper> Papers);
    internal sealed record InstalledProgram(string Name, string Version);
    internal sealed record LegacyFile(string Kind, string Path, long Bytes, string Modified, string Copied, string Note);
    internal sealed record BackupTarget(string Path, string Kind, double FreeGb);

    /// <summary>
    /// Stored as a full path, so every path Under builds is absolute when the copy path is
    /// relative.
    /// </summary>
    public string Folder { get; private init; } = "";
    public string ProbeId { get; private init; } = "";
    public string CreatedAt { get; private init; } = "";
    public string PcName { get; private init; } = "";
    public string Fingerprint { get; private init; } = "";
    public string Manufacturer { get; private init; } = "";
    public string Model { get; private init; } = "";
    public string OsCaption { get; private init; } = "";
    public string OsBuild { get; private init; } = "";
    public string OsArch { get; private init; } = "";
    public string Cpu { get; private init; } = "";
    public int Cores { get; private init; }
    public double RamGb { get; private init; }
    public List<Disk> Disks { get; private init; } = new();
    public List<Monitor> Monitors { get; private init; } = new();
    public List<PrinterInfo> Printers { get; private init; } = new();
    public string PowerPlan { get; private init; } = "";
    /// <summary>
    /// These two default to -1 when absent or non-numeric, so a missing value can be told apart
    /// from a real 0.
    /// </summary>
    public int AcSleepSec { get; private init; }
    public int AcHibernateSec { get; private init; }
    public bool HasBattery { get; private init; }
    public List<InstalledProgram> Programs { get; private init; } = new();
    public bool BjInstalled { get; private init; }
    public string BjVersion { get; private init; } = "";
    public bool BjLedger { get; private init; }
    public long BjLedgerBytes { get; private init; }
    /// <summary>
    /// Read by BaseLedgerToken only when BjLedger is true.
    /// </summary>
    public string BjLedgerSha256 { get; private init; } = "";
    public string BjLedgerCopied { get; private init; } = "";
    public string BjLanRole { get; private init; } = "";
    public bool BjRunning { get; private init; }
    public List<LegacyFile> Legacy { get; private init; } = new();
    public List<BackupTarget> BackupTargets { get; private init; } = new();
    public bool ScanTruncated { get; private init; }
    /// <summary>
    /// Holds only non-empty string entries; other JSON kinds in the notes array are dropped.
    /// </summary>
    public List<string> Notes { get; private init; } = new();

    /// <summary>점검 때 복사해 온 바로장부 장부(없으면 null).</summary>
    public string? CopiedLedgerPath => BjLedgerCopied.Length > 0 ? Under(BjLedgerCopied) : null;

    /// <summary>꾸러미가 장부를 바꿀 때 확인할 점검 당시 장부 — 지문, 장부가 없었으면 "none".</summary>
    public string BaseLedgerToken => BjLedger ? BjLedgerSha256 : "none";

    /// <summary>기존 자료 복사본의 경로.</summary>
    public string CopiedPath(LegacyFile f) => Under(f.Copied);

    /// <summary>
    /// Backslashes are turned into the platform separator first; e.g. Folder C:\kit\p1 and
    /// "copy\ledger.db" give C:\kit\p1\copy\ledger.db. If relative is rooted, Path.Combine returns
    /// it unchanged and Folder is ignored.
    /// </summary>
    private string Under(string relative) =>
        Path.Combine(Folder, relative.Replace('\\', Path.DirectorySeparatorChar));

    /// <summary>점검 폴더의 probe.json 을 읽는다. 점검 자료가 아니면 SetupKitException.</summary>
    public static SetupProbeReport Load(string folder)
    {
        var path = Path.Combine(folder, "probe.json");
        if (!File.Exists(path)) throw new SetupKitException("점검 자료(probe.json)가 없습니다: " + folder);
        JsonDocument doc;
        // Only JSON parse errors become SetupKitException; errors from reading the file itself
        // pass through unchanged.
        try { doc = JsonDocument.Parse(File.ReadAllText(path)); }
        catch (JsonException) { throw new SetupKitException("점검 자료(probe.json)를 읽지 못했습니다 — 다시 점검해 주세요."); }
        // Each Select ends in ToList so every element is read while doc is still alive; the
        // records keep only strings and numbers, not JsonElements.
        using (doc)
        {
            var r = doc.RootElement;
            if (S(r, "format") != "bjbprobe") throw new SetupKitException("바로장부 점검 자료가 아닙니다: " + path);
            // A missing section yields a default element, so every read from it falls back to its
            // empty value instead of throwing.
            var pc = P(r, "pc");
            var os = P(pc, "os");
            var power = P(r, "power");
            var bj = P(r, "barojangbu");
            return new SetupProbeReport
            {
                Folder = Path.GetFullPath(folder),
                ProbeId = S(r, "probeId"),
                CreatedAt = S(r, "createdAt"),
                PcName = S(pc, "name"),
                Fingerprint = S(pc, "fingerprint"),
                Manufacturer = S(pc, "manufacturer"),
                Model = S(pc, "model"),
                OsCaption = S(os, "caption"),
                OsBuild = S(os, "build"),
                OsArch = S(os, "arch"),
                Cpu = S(pc, "cpu"),
                Cores = (int)N(pc, "cores"),
                RamGb = N(pc, "ramGb"),
                Disks = Items(pc, "disks").Select(d => new Disk(S(d, "drive"), S(d, "kind"), S(d, "label"), N(d, "sizeGb"), N(d, "freeGb"))).ToList(),
                Monitors = Items(r, "monitors").Select(m => new Monitor((int)N(m, "width"), (int)N(m, "height"), B(m, "primary"))).ToList(),
                Printers = Items(r, "printers").Select(p => new PrinterInfo(S(p, "name"), S(p, "driver"), B(p, "isDefault"), B(p, "network"), B(p, "offline"),
                    Items(p, "papers").Select(z => new PrinterPaperCheck.Paper(S(z, "name"), (PaperKind)(int)N(z, "kind"), (int)N(z, "w"), (int)N(z, "h"))).ToList())).ToList(),
                PowerPlan = S(power, "plan"),
                AcSleepSec = (int)N(power, "acSleepSec", -1),
                AcHibernateSec = (int)N(power, "acHibernateSec", -1),
                HasBattery = B(power, "hasBattery"),
                Programs = Items(r, "programs").Select(g => new InstalledProgram(S(g, "name"), S(g, "version"))).ToList(),
                BjInstalled = B(bj, "installed"),
                BjVersion = S(bj, "version"),
                BjLedger = B(bj, "ledger"),
                BjLedgerBytes = (long)N(bj, "ledgerBytes"),
                BjLedgerSha256 = S(bj, "ledgerSha256"),
                BjLedgerCopied = S(bj, "ledgerCopied"),
                BjLanRole = S(bj, "lanRole"),
                BjRunning = B(bj, "running"),
                Legacy = Items(r, "legacy").Select(l => new LegacyFile(S(l, "kind"), S(l, "path"), (long)N(l, "bytes"), S(l, "modified"), S(l, "copied"), S(l, "note"))).ToList(),
                BackupTargets = Items(r, "backupTargets").Select(t => new BackupTarget(S(t, "path"), S(t, "kind"), N(t, "freeGb"))).ToList(),
                ScanTruncated = B(r, "scanTruncated"),
                Notes = Items(r, "notes").Select(n => n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "").Where(n => n.Length > 0).ToList(),
            };
        }
    }

    /// <summary>
    /// Returns default(JsonElement), whose ValueKind is Undefined, when e is not an object or lacks
    /// the key; that lets calls chain through missing parents.
    /// </summary>
    private static JsonElement P(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    /// <summary>
    /// Numbers come back as their raw JSON text, e.g. a build of 22631 gives "22631"; true, false,
    /// null, arrays and objects give "".
    /// </summary>
    private static string S(JsonElement e, string name)
    {
        var v = P(e, name);
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString() ?? "",
            JsonValueKind.Number => v.GetRawText(),
            _ => "",
        };
    }

    /// <summary>
    /// Accepts a JSON number or a string parsed with the invariant culture, e.g. "7.5" gives 7.5;
    /// anything else gives missing. Callers that cast to int drop the fraction, so 7.9 cores
    /// becomes 7.
    /// </summary>
    private static double N(JsonElement e, string name, double missing = 0)
    {
        var v = P(e, name);
        if (v.ValueKind == JsonValueKind.Number) return v.GetDouble();
        return v.ValueKind == JsonValueKind.String
               && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : missing;
    }

    /// <summary>
    /// Only the literal true counts; a string "true", 1 or a missing key all give false.
    /// </summary>
    private static bool B(JsonElement e, string name) => P(e, name).ValueKind == JsonValueKind.True;

    /// <summary>PowerShell 의 ConvertTo-Json 은 한 개짜리 배열을 객체 하나로 적기도 해서 둘 다 받는다.</summary>
    private static IEnumerable<JsonElement> Items(JsonElement e, string name)
    {
        // Objects and strings are wrapped as one item; null, numbers, booleans and missing keys
        // give an empty list.
        var v = P(e, name);
        return v.ValueKind switch
        {
            JsonValueKind.Array => v.EnumerateArray().ToList(),
            JsonValueKind.Object or JsonValueKind.String => new List<JsonElement> { v },
            _ => new List<JsonElement>(),
        };
    }
}
