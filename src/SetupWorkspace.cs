/*
 * Manages a per-PC working folder for setting up a new PC. Open finds or creates a folder tied to
 * the probe's id and fingerprint, copies the probed ledger into it as a working copy, and restores
 * the earlier session. Import reads a legacy source into that working ledger, reconciles it, and
 * replaces any earlier outcome for the same file. ApplyLedgerSettings and BuildHandover turn a
 * SetupPlan into ledger settings and a handover report. BuildKitAsync packs a stripped ledger
 * copy, the manifest and the settings into a kit file signed by the server. Db, Imports and
 * KitPath are the shared state, and SaveSession writes Imports and KitPath to session.json after
 * each import and each built kit.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>신 PC별 세팅 작업공간. 세팅 PC 데이터 폴더와 섞지 않는다.</summary>
internal sealed class SetupWorkspace
{
    /// <summary>
    /// When set, this replaces the default root under AppPaths.LocalDir, but Open still prefers an
    /// explicit baseDir argument over both.
    /// </summary>
    internal static string? BaseDirOverrideForTest;
    internal static string BaseDir =>
        BaseDirOverrideForTest ?? Path.Combine(AppPaths.LocalDir, "세팅도우미");

    /// <summary>
    /// The probe this workspace was opened for. Its ProbeId and Fingerprint decide which folder and
    /// which session.json belong here.
    /// </summary>
    public SetupProbeReport Probe { get; }
    public string Dir { get; }
    public string LedgerPath => Path.Combine(Dir, "ledger.db");
    /// <summary>
    /// Opened on LedgerPath in Open. Imports, reconciliation and ledger settings all write to this
    /// working copy.
    /// </summary>
    public AppDb Db { get; private set; }
    /// <summary>
    /// Holds one outcome per pair of source path and Excel entity, because Import removes an
    /// earlier entry for the same pair before adding.
    /// </summary>
    public List<SetupImportOutcome> Imports { get; } = [];
    public string KitPath { get; set; } = "";
    /// <summary>
    /// Stays empty unless SetAsideBadSession ran while loading. It then holds a message for the
    /// user.
    /// </summary>
    public string SessionNote { get; private set; } = "";

    private SetupWorkspace(SetupProbeReport probe, string dir, AppDb db)
        => (Probe, Dir, Db) = (probe, dir, db);

    /// <summary>
    /// Names the probe id and fingerprint that own a folder. FindOwnedDir checks it before falling
    /// back to session.json.
    /// </summary>
    private const string OwnerFile = "owner.json";

    /// <summary>같은 PC를 다시 켜면 같은 폴더, 새 PC면 새 폴더. fresh면 원본을 다시 끌어온다.
    /// 고른 자료는 session.json으로 남는다.</summary>
    public static SetupWorkspace Open(SetupProbeReport probe, bool fresh = false, string? baseDir = null)
    {
        var root = baseDir ?? BaseDir;
        // A non-null result is the folder of a previous run for the same probe. Null means a new
        // folder is made below.
        var dir = FindOwnedDir(root, probe);
        if (dir is null)
        {
            // 폴더명에 PC 인증코드 앞 12자리와 지문 앞 8자리를 넣는다.
            var idKey = probe.ProbeId.Length > 0 ? probe.ProbeId[..Math.Min(12, probe.ProbeId.Length)] : Guid.NewGuid().ToString("N")[..12];
            var fpKey = probe.Fingerprint.Length > 0 ? probe.Fingerprint[..Math.Min(8, probe.Fingerprint.Length)] : "nofp";
            // For example, a PC named POS 1 with ProbeId ABCDEF1234567890 and Fingerprint
            // f00dcafe99 gives a name ending in _POS 1_ABCDEF123456_f00dcafe, after the date.
            dir = Path.Combine(root, $"{DateTime.Now:yyyyMMdd}_{Safe(probe.PcName)}_{idKey}_{fpKey}");
            // A same-named folder that FindOwnedDir did not match is kept apart by adding a
            // six-character random suffix.
            if (Directory.Exists(dir)) dir += "_" + Guid.NewGuid().ToString("N")[..6];
            Directory.CreateDirectory(dir);
            // The owner file is written at creation so the next Open for the same probe finds this
            // folder.
            File.WriteAllText(Path.Combine(dir, OwnerFile),
                JsonSerializer.Serialize(new OwnerDto(probe.ProbeId, probe.Fingerprint), SetupKitFormat.Json),
                new UTF8Encoding(false));
        }
        var ledger = Path.Combine(dir, "ledger.db");
        if (fresh)
        {
            // Pooled SQLite connections could still hold the old files open. The pools are cleared
            // before the ledger and its -wal and -shm files are deleted.
            SqliteConnection.ClearAllPools();
            foreach (var s in new[] { "", "-wal", "-shm" }) SetupKitFormat.TryDelete(ledger + s);
        }
        // The probed ledger is copied only when no working copy exists. Reopening therefore keeps
        // earlier imports unless fresh deleted them.
        if (!File.Exists(ledger))
        {
            // ledger-first 예외: 이곳은 신 PC 세팅 작업 복사본이지 세팅 PC 데이터 원본이 아니다.
            var src = probe.CopiedLedgerPath;
            if (src is not null && File.Exists(src))
            {
                File.Copy(src, ledger);
                // The -wal file goes too, since committed changes can still sit there rather than
                // in the main file.
                if (File.Exists(src + "-wal")) File.Copy(src + "-wal", ledger + "-wal");
            }
        }
        // fresh also drops the saved session, so the chosen sources and their results start empty
        // along with the ledger.
        if (fresh) SetupKitFormat.TryDelete(Path.Combine(dir, "session.json"));
        var db = new AppDb(ledger);
        var ws = new SetupWorkspace(probe, dir, db);
        // LoadSession needs the new instance, because it fills that instance's Imports and
        // KitPath.
        ws.LoadSession();
        return ws;
    }

    /// <summary>
    /// Returns a folder under root whose owner.json, or failing that session.json, names exactly
    /// this probe's id and fingerprint. It returns null when root is missing or either value is
    /// empty.
    /// </summary>
    private static string? FindOwnedDir(string root, SetupProbeReport probe)
    {
        if (!Directory.Exists(root) || probe.ProbeId.Length == 0 || probe.Fingerprint.Length == 0)
            return null;
        var idKey = probe.ProbeId[..Math.Min(12, probe.ProbeId.Length)];
        // The pattern only narrows candidates to names containing the 12-character key. The full
        // id and fingerprint are compared next, since the key alone can match another probe.
        foreach (var dir in Directory.EnumerateDirectories(root, "*_" + idKey + "*"))
        {
            var owner = ReadIds(Path.Combine(dir, OwnerFile));
            if (owner is not null)
            {
                if (owner.ProbeId == probe.ProbeId && owner.Fingerprint == probe.Fingerprint) return dir;
                // A readable owner file for a different probe rules the folder out without looking
                // at its session.json.
                continue;
            }
            // A folder with no readable owner file is claimed through a matching session.json.
            // owner.json is then written so later lookups match on it directly.
            var sess = ReadIds(Path.Combine(dir, "session.json"));
            if (sess is not null && sess.ProbeId == probe.ProbeId && sess.Fingerprint == probe.Fingerprint)
            {
                File.WriteAllText(Path.Combine(dir, OwnerFile),
                    JsonSerializer.Serialize(new OwnerDto(probe.ProbeId, probe.Fingerprint), SetupKitFormat.Json),
                    new UTF8Encoding(false));
                return dir;
            }
        }
        return null;
    }

    /// <summary>
    /// Reads only the id and fingerprint from owner.json or session.json. A missing file, bad JSON,
    /// a non-object root or an empty value under either name yields null.
    /// </summary>
    private static OwnerDto? ReadIds(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var r = doc.RootElement;
            if (r.ValueKind != JsonValueKind.Object) return null;
            // Takes the PascalCase key when it holds a string, else the snake_case key, else an
            // empty string. A number under either key counts as missing.
            string Get(string k, string alt) =>
                r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" :
                r.TryGetProperty(alt, out var v2) && v2.ValueKind == JsonValueKind.String ? v2.GetString() ?? "" : "";
            var o = new OwnerDto(Get("ProbeId", "probe_id"), Get("Fingerprint", "fingerprint"));
            return o.ProbeId.Length > 0 && o.Fingerprint.Length > 0 ? o : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Drops characters not allowed in file names and keeps at most 30. An empty name becomes PC,
    /// but a name made only of disallowed characters comes out empty.
    /// </summary>
    private static string Safe(string s) =>
        new((s.Length > 0 ? s : "PC")
            .Where(c => !Path.GetInvalidFileNameChars().Contains(c)).Take(30).ToArray());

    // ---- 작업 기록 -----------------------------------------------------------

    private sealed record SessionDto(string ProbeId, string Fingerprint, string KitPath,
        List<OutcomeDto> Imports);

    /// <summary>
    /// A flat copy of SetupImportOutcome with the source fields inlined. Result is not part of it,
    /// so restored outcomes carry only counts, notes, error, balances and tax rows.
    /// </summary>
    private sealed record OutcomeDto(string Path, string Type, string Label, LegacyEntity ExcelEntity,
        bool ProductsAsReference, Dictionary<string, int> Counts, List<string> Notes, string Error,
        List<SetupBalanceRow> Balances, List<SetupTaxRow> Tax);

    private sealed record OwnerDto(string ProbeId, string Fingerprint);

    public void SaveSession()
    {
        // Counts, notes, balances and tax rows are copied into new collections for the record.
        var dto = new SessionDto(Probe.ProbeId, Probe.Fingerprint, KitPath,
            Imports.Select(o => new OutcomeDto(o.Source.Path, o.Source.Type, o.Source.Label,
                o.Source.ExcelEntity, o.Source.ProductsAsReference,
                new Dictionary<string, int>(o.Counts), [.. o.Notes], o.Error, [.. o.Balances], [.. o.Tax])).ToList());
        // Overwrites session.json with UTF-8 without a byte-order mark.
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(dto, SetupKitFormat.Json), new UTF8Encoding(false));
    }

    // 고른 자료·대조 결과는 session.json으로 남는다. ProbeId·Fingerprint가 같을 때만 얹고, 다르면 조용히 버린다.
    private void LoadSession()
    {
        if (!File.Exists(SessionPath)) return;
        SessionDto? dto;
        try
        {
            // Parse, read and unsupported-shape failures move the file aside instead of making
            // Open fail.
            dto = JsonSerializer.Deserialize<SessionDto>(File.ReadAllText(SessionPath), SetupKitFormat.Json);
        }
        catch (Exception ex) when (ex is JsonException or IOException or NotSupportedException or InvalidOperationException)
        {
            SetAsideBadSession();
            return;
        }
        // dto is null when the file holds the JSON literal null. A session for another probe stays
        // on disk untouched.
        if (dto is null || dto.ProbeId != Probe.ProbeId || dto.Fingerprint != Probe.Fingerprint) return;
        var restored = new List<SetupImportOutcome>();
        // session.json은 일반 편집기로 바뀔 수 있는 파일이다 — 경로·종류가 이상하면 받아들이지 않는다.
        foreach (var d in dto.Imports ?? [])
        {
            // One bad entry rejects the whole session, including valid entries before it, because
            // restored reaches Imports only after the loop.
            if (d is null || string.IsNullOrWhiteSpace(d.Path)
                || d.Type is not ("mdb" or "iquest" or "excel" or "bjbmove"))
            {
                SetAsideBadSession();
                return;
            }
            // Label falls back to empty. ExcelEntity and ProductsAsReference take the JSON values,
            // or their defaults when absent.
            var src = new SetupSource { Path = d.Path, Type = d.Type, Label = d.Label ?? "",
                ExcelEntity = d.ExcelEntity, ProductsAsReference = d.ProductsAsReference };
            var outcome = new SetupImportOutcome { Source = src, Error = d.Error ?? "" };
            foreach (var (k, v) in d.Counts ?? [])
                if (k is not null) outcome.Counts[k] = v;
            outcome.Notes.AddRange((d.Notes ?? []).Where(n => n is not null)!);
            // Balance rows without a Name are dropped and a null Codes becomes empty, so every
            // restored row has both set.
            outcome.Balances.AddRange((d.Balances ?? [])
                .Where(b => b is not null && b.Name is not null)
                .Select(b => b with { Codes = b.Codes ?? "" }));
            outcome.Tax.AddRange((d.Tax ?? []).Where(t => t is not null && t.Direction is not null)!);
            restored.Add(outcome);
        }
        var path = dto.KitPath;
        // A kit path is kept only while that file still exists; otherwise KitPath stays empty.
        KitPath = path is { Length: > 0 } && File.Exists(path) ? path : "";
        Imports.AddRange(restored);
    }

    /// 읽을 수 없는 작업 기록(손상·거대·권한)이 새 기록을 막지 않게 옆으로 치운다.
    private void SetAsideBadSession()
    {
        try
        {
            // The timestamped name keeps earlier set-aside files, and overwrite replaces one made
            // in the same second.
            File.Move(SessionPath, Path.Combine(Dir, $"session.bad-{DateTime.Now:yyyyMMdd_HHmmss}.json"), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { /* 치우지 못하면 다음 저장이 덮어쓴다 */ }
        // This is set even when the move failed, so the user is told either way.
        SessionNote = "지난 작업 기록이 망가져 쓰지 않았습니다(작업 장부는 그대로). [고른 자료 가져오기·대조]를 다시 눌러 주세요.";
    }

    private string SessionPath => Path.Combine(Dir, "session.json");

    // ---- 가져오기 후보 제안 ---------------------------------------------------

    /// <summary>USB의 legacy/ 파일 중 가져올 수 있는 원본 자료(MDB·엑셀)로 보이는 것들.</summary>
    public List<SetupSource> SuggestedSources()
    {
        var list = new List<SetupSource>();
        // Offers only legacy files that are importable by kind and were actually copied. Files
        // whose type GuessType cannot tell are skipped.
        foreach (var f in Probe.Legacy.Where(f => SetupProbe.Importable(f.Kind) && f.Copied.Length > 0))
        {
            var path = Probe.CopiedPath(f);
            var type = SetupSource.GuessType(path);
            if (type is null) continue;
            list.Add(new SetupSource
            {
                Path = path,
                Type = type,
                Label = $"{Path.GetFileName(f.Path)} · {SetupProbe.LegacyKindLabel(f.Kind)} · 원래 위치 {Path.GetDirectoryName(f.Path)}",
                ExcelEntity = SetupSource.GuessExcelEntity(path),
                ProductsAsReference = type is "mdb" or "iquest",
            });
        }
        return list;
    }

    // ---- 가져오기 ---------------------------------------------------------------

    public SetupImportOutcome Import(SetupSource src, Action<LegacyProgress>? progress = null, CancellationToken ct = default)
    {
        // Runs the import and the reconciliation into Db together. Any failure except cancellation
        // ends up in outcome.Error, and the outcome is still recorded and saved.
        var outcome = new SetupImportOutcome { Source = src };
        ILegacySource? source = null;
        try
        {
            source = src.Open();
            var options = new LegacyImportOptions();
            // A move package picks options from the sections it contains. Any other source imports
            // every entity it offers, with balance checks and company-info filling on.
            if (source is MovePackageSource move)
            {
                // 이사 꾸러미: 꾸러미에 든 구간만 가져온다
                options = MoveImport.BuildOptions(move, MoveImport.SectionsIn(move));
            }
            else
            {
                foreach (var e in source.Available) options.Selected.Add(e);
                options.VerifyBalances = true;
                options.FillCompanyInfo = true;
                options.ProductsAsReference = src.ProductsAsReference;
            }
            var result = LegacyImportEngine.Run(Db, source, options, progress, ct);
            outcome.Result = result;
            foreach (var (e, row) in result.ByEntity)
                outcome.Counts[LegacyEntityInfo.Label(e)] = row.Added + row.Duplicate;
            outcome.Notes.AddRange(result.Notes);
            // A run that stopped midway keeps its partial counts and still goes through
            // reconciliation.
            if (result.Failed) outcome.Error = "가져오기가 중간에 멈췄습니다: " + result.FailureReason;
            SetupReconcile.Run(Db, source, outcome);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Move-package and kit errors show their own message; any other exception gets a
            // generic prefix.
            outcome.Error = ex is MovePackageException or SetupKitException
                ? ex.Message : "자료를 읽지 못했습니다: " + ex.Message;
        }
        finally
        {
            (source as IDisposable)?.Dispose();
        }
        // 같은 파일을 다시 읽은 것은 덮어쓰기다.
        Imports.RemoveAll(o => string.Equals(o.Source.Path, src.Path, StringComparison.OrdinalIgnoreCase)
            && o.Source.ExcelEntity == src.ExcelEntity);
        // Cancellation never reaches here: the OperationCanceledException escapes after Dispose
        // and leaves Imports and session.json as they were.
        Imports.Add(outcome);
        SaveSession();
        return outcome;
    }

    // ---- 고른 세팅 적용 ---------------------------------------------------------

    /// <summary>신 PC 장부(작업 사본)에 적용한다. 장부 밖 기능은 [꾸러미 만들기]에서 준비한다.</summary>
    public List<string> ApplyLedgerSettings(SetupPlan plan)
    {
        // Returns one short line per applied change. Company values are trimmed, and blank or
        // unchanged fields are neither saved nor counted; for example, "  A " over a stored "A"
        // counts 0.
        var done = new List<string>();
        if (plan.ApplyCompany)
        {
            var n = 0;
            foreach (var (k, _) in SetupPlan.CompanyFields)
                if (plan.Company.TryGetValue(k, out var v) && v.Trim().Length > 0
                    && Db.GetSetting(k, "") != v.Trim()) { Db.SaveSetting(k, v.Trim()); n++; }
            if (n > 0) done.Add($"사업자 정보 {n}칸");
        }
        if (plan.ApplyVat)
        {
            // The VAT flag is written as 1 or empty every time, even when it already matches.
            Db.SaveSetting("company.vat_exempt", plan.VatExempt ? "1" : "");
            done.Add(plan.VatExempt ? "면세사업자(매출 부가세 없음)" : "과세사업자");
        }
        // Only the statement paper is stored in the ledger. Printer choices travel in the kit's
        // per-PC settings instead.
        if (plan.ApplyPrinters && plan.StatementPaper.Length > 0)
        {
            Db.SaveSetting("statement.paper", plan.StatementPaper);
            done.Add("거래명세서 양식 " + plan.StatementPaper);
        }
        return done;
    }

    // ---- 꾸러미 장부 -------------------------------------------------------------

    /// <summary>작업 장부를 복사해 PC별 설정을 떼어 내고 검사한다.</summary>
    public string ExportLedgerForKit()
    {
        // Deletes any earlier kit_ledger.db, then backs up, strips per-PC keys and quick-checks
        // the copy. Any check result other than ok throws and leaves the file in place.
        var path = Path.Combine(Dir, "kit_ledger.db");
        SqliteConnection.ClearAllPools();
        SetupKitFormat.TryDelete(path);
        Db.BackupTo(path);
        StripPerPcSettings(path);
        var q = BackupService.QuickCheck(path);
        if (q != "ok") throw new SetupKitException("꾸러미에 넣을 장부 검사에 실패했습니다: " + q);
        return path;
    }

    /// <summary>꾸러미 장부에서 그 PC의 것으로 남는 설정을 지운다(지운 개수 반환).</summary>
    internal static int StripPerPcSettings(string ledgerPath)
    {
        // With pooling off, the connection really closes on dispose, so the file can be checked or
        // deleted right after.
        using var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = ledgerPath, Pooling = false }.ToString());
        conn.Open();
        // Keys are collected first and deleted after the reader closes, because the deletes run on
        // the same connection.
        var keys = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "select key from app_settings";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var k = r.GetString(0);
                if (PcSettings.IsPerPcKey(k)) keys.Add(k);
            }
        }
        foreach (var k in keys)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "delete from app_settings where key=@k";
            cmd.Parameters.AddWithValue("@k", k);
            cmd.ExecuteNonQuery();
        }
        // vacuum rewrites the file so deleted setting values do not stay in free pages.
        using (var cmd = conn.CreateCommand()) { cmd.CommandText = "vacuum"; cmd.ExecuteNonQuery(); }
        return keys.Count;
    }

    // ---- 세팅 기록 --------------------------------------------------------------

    /// <summary>마무리 보고서의 내용.</summary>
    public SetupKitHandover BuildHandover(SetupPlan plan, IEnumerable<string> ledgerDone,
        IReadOnlyList<SetupFinding> findings)
    {
        // Store is the plan's company name, or empty. Only imports without an error are reported.
        var h = new SetupKitHandover { Store = plan.Company.GetValueOrDefault("company.name", "") };
        foreach (var o in Imports.Where(o => o.Error.Length == 0))
        {
            // Any type other than the three named maps to the excel label.
            var kind = o.Source.Type switch
            {
                "mdb" => "pantle", "iquest" => "eolmaeyo", "bjbmove" => "bjbmove", _ => "excel"
            };
            var kindLabel = SetupProbe.LegacyKindLabel(kind);
            // Zero counts are left out, so {A: 1200, B: 0} gives the single entry "A 1,200" with
            // culture-specific grouping.
            var counts = string.Join("·", o.Counts.Where(kv => kv.Value > 0).Select(kv => $"{kv.Key} {kv.Value:N0}"));
            h.Done.Add(kindLabel + " 가져오기" + (counts.Length > 0 ? $"({counts})" : ""));
            if (o.Balances.Count > 0)
                h.Done.Add($"잔액 대조: 매출처 {o.StoreMatched:N0}곳·매입처 {o.SupplierMatched:N0}곳 일치");
            if (o.StoreMismatched + o.SupplierMismatched > 0)
                h.Remaining.Add($"잔액이 다르거나 확인할 거래처 {o.StoreMismatched + o.SupplierMismatched:N0}곳 확인");
            foreach (var t in o.Tax.Where(t => !t.Match))
                h.Remaining.Add($"{t.Direction} 세금계산서 장수·합계 확인({t.AppCount:N0}/{t.SourceCount:N0}장)");
        }
        h.Done.AddRange(ledgerDone);
        var pcSettings = plan.PcSettings();
        if (pcSettings.ContainsKey("printer_거래명세서")) h.Done.Add("프린터 지정");
        if (pcSettings.ContainsKey("backup.external_dir")) h.Done.Add("백업 위치 지정");
        if (plan.LabelPcMode) h.Done.Add("라벨출력기 PC로 지정");
        if (plan.SubPc) h.Remaining.Add("이 PC를 메인 PC에 연결(연결 번호 6자리)");
        // Backup stays on the to-do list unless it is applied and BackupDir is non-blank.
        if (!plan.ApplyBackup || plan.BackupDir.Trim().Length == 0)
            h.Remaining.Add("바깥 백업 위치(USB·NAS) 정하기");
        // Always listed, since the kit's settings carry an empty license key.
        h.Remaining.Add("라이선스 인증키: 꾸러미 적용 화면(고객 PC)에서 입력");
        // Only non-Ok findings in the four named areas are listed, each text cut by Short.
        foreach (var f in findings.Where(f => f.Severity != SetupFinding.Level.Ok
            && f.Area is "전원" or "프린터" or "디스크" or "윈도우"))
            h.Remaining.Add(f.Area + ": " + Short(f.Text));
        return h;
    }

    /// <summary>
    /// A 61-character text becomes its first 60 characters plus an ellipsis; 60 or fewer pass
    /// unchanged.
    /// </summary>
    private static string Short(string s) => s.Length > 60 ? s[..60] + "…" : s;

    // ---- 꾸러미 만들기 -----------------------------------------------------------

    /// <summary>꾸러미 만들기 — 신 PC 지문·인증코드를 영수증에 넣고 서버 서명을 받아 파일 끝에 붙인다.
    /// signer는 테스트용 대체 서명기.</summary>
    public async Task<(string Path, SetupKitManifest Manifest)> BuildKitAsync(
        AppDb operatorDb, SetupPlan plan, SetupKitHandover handover, string outDir,
        Func<SetupKitManifest, string, Task<SetupKitSignature>>? signer = null)
    {
        // Builds the manifest, writes the unsigned kit, has its hash signed and checks the
        // signature, then appends it. Any failure deletes the kit file, and the temporary ledger
        // copy is deleted either way.
        Directory.CreateDirectory(outDir);
        var store = plan.Company.GetValueOrDefault("company.name", "");
        if (string.IsNullOrEmpty(store)) store = Probe.PcName;
        var manifest = new SetupKitManifest
        {
            KitId = SetupKitFormat.NewKitId(),
            CreatedAt = SetupKitFormat.Utc(SetupKitFormat.UtcNow),
            ExpiresAt = SetupKitFormat.Utc(SetupKitFormat.UtcNow.AddDays(7)),
            OperatorPc = Environment.MachineName,
            Store = store,
            Biz = plan.Company.GetValueOrDefault("company.business_number", ""),
            Target = Probe.Fingerprint,
            TargetPcName = Probe.PcName,
            ProbeId = Probe.ProbeId,
            BaseLedgerSha256 = Probe.BaseLedgerToken,
        };
        // setupDir is a sibling of outDir. The newest .exe there is named in the manifest with its
        // hash; without one, the installer fields stay unset.
        var setupDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(outDir))!, "설치파일");
        if (Directory.Exists(setupDir))
        {
            var payload = new DirectoryInfo(setupDir).EnumerateFiles("*.exe")
                .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (payload is not null)
            {
                manifest.InstallerName = payload.Name;
                manifest.InstallerSha256 = SetupKitFormat.Sha256File(payload.FullName);
            }
        }
        // Null when the plan keeps the target's own ledger, so the kit carries none.
        var ledger = plan.ReplaceLedger ? ExportLedgerForKit() : null;
        var settings = new SetupKitSettings { LicenseKey = "", OpenLanSetup = plan.SubPc };
        foreach (var (k, v) in plan.PcSettings()) settings.Pc[k] = v;
        // For example, store "My Shop" gives MyShop_ plus the local date and minute, ending in
        // .bjbsetup.
        var fileName = $"{SafeStore(store)}_{DateTime.Now:yyyyMMdd_HHmm}.bjbsetup";
        var path = Path.Combine(outDir, fileName);
        // 서명 없이 영수증을 먼저 쓰고(서버는 그 SHA-256에 서명한다), 서버가 서명하면 끝에 이어 붙인다.
        var unsigned = SetupKitFormat.Write(path, manifest, ledger, settings, handover);
        try
        {
            var sha = SetupKitFormat.Sha256Hex(unsigned);
            // With no signer given, SignOnServerAsync is used through operatorDb.
            var signed = await (signer ?? ((m, s) => SignOnServerAsync(operatorDb, m, s))).Invoke(manifest, sha).ConfigureAwait(false);
            // The checked message joins the manifest, the hash and the signing time, so a
            // signature made for another kit or time fails here.
            if (!SetupKitFormat.VerifySignature(SetupKitFormat.Message(manifest, sha, signed.SignedAt), signed.Sig))
                throw new SetupKitException("서버 서명이 앱의 공개키와 맞지 않습니다 — 바로장부를 업데이트하거나 서버 키를 확인해 주세요.");
            SetupKitFormat.AttachSignature(path, signed);
            // KitPath and the session are updated only after a verified signature is attached.
            KitPath = path;
            SaveSession();
            return (path, manifest);
        }
        catch { SetupKitFormat.TryDelete(path); throw; }
        finally { if (ledger is not null) SetupKitFormat.TryDelete(ledger); }
    }

    private static string SafeStore(string s)
    {
        // Unlike Safe, spaces are removed too, and a name left empty falls back to a fixed
        // default.
        var chars = s.Where(c => !Path.GetInvalidFileNameChars().Contains(c) && c != ' ').Take(30).ToArray();
        var name = new string(chars);
        return name.Length > 0 ? name : "매장";
    }

    /// <summary>서버에 꾸러미 서명을 요청한다. handler는 테스트용 대체 연결.</summary>
    internal static async Task<SetupKitSignature> SignOnServerAsync(AppDb db, SetupKitManifest m, string manifestSha,
        HttpMessageHandler? handler = null)
    {
        // Only identifying fields and the manifest hash are sent; the ledger and settings are not
        // part of the body.
        var body = new Dictionary<string, object?>
        {
            ["kitId"] = m.KitId, ["manifestSha256"] = manifestSha, ["target"] = m.Target,
            ["expiresAt"] = m.ExpiresAt, ["store"] = m.Store, ["biz"] = m.Biz,
        };
        var (code, resp) = await OperatorClient.PostAsync(db, "/op/setup/sign", body, 20, handler).ConfigureAwait(false);
        if (code != 200)
        {
            var err = OperatorClient.Detail(resp);
            // A 400 whose detail is bad_expiry gets a clock hint, and a 503 with setup_key_missing
            // a server-key note. Other 400s and any other code get broader messages.
            var msg = code switch
            {
                400 when err == "bad_expiry" =>
                    "컴퓨터 시계가 맞지 않습니다 — 윈도 날짜·시간을 자동으로 맞춘 뒤 다시 시도해 주세요.",
                400 => "서버가 꾸러미 정보를 받지 않았습니다(점검 자료의 PC 인증코드를 확인해 주세요).",
                503 when err == "setup_key_missing" =>
                    "서버에 꾸러미 서명 키가 아직 없습니다(서버 설정 필요).",
                _ => "꾸러미 서명을 받지 못했습니다: " + OperatorClient.ErrorText(code, resp),
            };
            throw new SetupKitException(msg);
        }
        try
        {
            // Bad JSON, a missing sig or signedAt, or a non-string value all become the same
            // SetupKitException.
            using var doc = JsonDocument.Parse(resp);
            return new SetupKitSignature
            {
                Sig = doc.RootElement.GetProperty("sig").GetString() ?? "",
                SignedAt = doc.RootElement.GetProperty("signedAt").GetString() ?? "",
            };
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            throw new SetupKitException("서버 서명 응답을 읽지 못했습니다.");
        }
    }

    /// <summary>세팅 기록을 남긴다(ok, 메시지).</summary>
    internal static async Task<(bool Ok, string Message)> RecordOnServerAsync(
        AppDb db, string kitId, SetupKitHandover h, string appliedAt, HttpMessageHandler? handler = null)
    {
        // Done and remaining are cut to 20 entries each. recordedAt uses local time in a
        // culture-invariant format.
        var record = new Dictionary<string, object?>
        {
            ["store"] = h.Store,
            ["appliedAt"] = appliedAt,
            ["done"] = h.Done.Take(20).ToList(),
            ["remaining"] = h.Remaining.Take(20).ToList(),
            ["appVersion"] = "1.37.0",
            ["recordedAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
        };
        var (code, resp) = await OperatorClient.PostAsync(db, "/op/setup/record",
            new Dictionary<string, object?> { ["kitId"] = kitId, ["record"] = record }, 20, handler).ConfigureAwait(false);
        // Failure comes back as a message rather than an exception.
        return code == 200
            ? (true, "관리 서버에 세팅 기록을 남겼습니다.")
            : (false, "관리 서버 기록 실패: " + OperatorClient.ErrorText(code, resp));
    }
}
