/*
 * Applies a setup kit on a customer PC in a fixed order: open and verify the kit against this PC's
 * fingerprint, refuse a kit already in the applied log or while another instance is running,
 * confirm the ledger still matches the hash recorded at inspection, back up the ledger set and
 * settings files, optionally swap in the kit's ledger while keeping per-PC setting rows, then
 * write PC settings and the license key. Any failure after the live ledger file is overwritten
 * restores it from the backup folder. RunCli wraps this for the command line: it shows a
 * confirmation dialog built from the manifest, runs Apply, and writes a .result.json beside the
 * kit, which the creating PC reads back through LoadResult.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>
/// 손님 PC 쪽 — 세팅 꾸러미(.bjbsetup)를 적용합니다. 바로장부/라벨출력기가 꺼져 있을 때만 적용합니다.
/// 꾸러미 검증(변조·PC 불일치·기한) → 적용 전 백업 → (담당이 '검증한 장부로 바꾸기'를 골랐을 때만)
/// 장부 교체 후 다시 검증 → 꾸러미의 PC 설정 반영 — 순서로 처리합니다.
/// </summary>
internal static class SetupApply
{
    /// <summary>
    /// File under LocalDir with one tab-separated line per applied kit (kit id, time, store); the
    /// duplicate check reads it, and a line is appended only after a successful apply.
    /// </summary>
    internal const string AppliedFile = "setup_applied.txt";
    /// <summary>
    /// When set, Apply throws right after the ledger swap so that the restore path can be
    /// exercised.
    /// </summary>
    internal static bool FailAfterReplaceForTest;

    public static SetupApplyResult Apply(string kitPath, SetupApplyEnv env)
    {
        // AppliedAt is fixed once here so the applied log and the result file record the same
        // time.
        var result = new SetupApplyResult { AppliedAt = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture) };
        SetupKitOpened opened;
        // Only SetupKitException is turned into a result error; a failed verification returns
        // before anything on disk is touched.
        try { opened = SetupKitFormat.OpenVerified(kitPath, env.Fingerprint); }
        catch (SetupKitException ex) { result.Error = ex.Message; return result; }

        // The opened kit is disposed on every return below, including the early error returns.
        using (opened)
        {
            var m = opened.Manifest;
            result.KitId = m.KitId; result.Store = m.Store;
            // 같은 꾸러미를 두 번 적용하지 않습니다.
            var appliedLog = Path.Combine(env.LocalDir, AppliedFile);
            // Matching is by prefix: any log line that starts with the kit id counts as already
            // applied.
            if (File.Exists(appliedLog) && File.ReadAllLines(appliedLog).Any(l => l.StartsWith(m.KitId, StringComparison.Ordinal)))
                { result.Error = "이 꾸러미는 이 PC에 이미 적용했습니다. 다시 하려면 노트북에서 새로 만들어 주세요."; return result; }
            // A null OtherInstanceRunning callback is treated as "nothing running".
            if ((env.OtherInstanceRunning ?? (() => false))())
                { result.Error = "바로장부(또는 라벨출력기)가 켜져 있습니다. 모두 끄고 다시 [3_적용하기]를 눌러 주세요."; return result; }

            var ledger = env.DatabasePath;
            if (m.ReplaceLedger)
            {
                if (env.Role == LanRole.Sub)
                    { result.Error = "이 PC는 서브 PC(메인 PC 장부를 씀)라 장부를 바꾸지 않습니다. 노트북에서 '서브 PC'로 꾸러미를 다시 만들어 주세요."; return result; }
                // 점검한 때의 장부와 같을 때만 바꿉니다 — 그 사이 입력이 생겼으면 바꾸지 않습니다.
                var nowHash = File.Exists(ledger) ? SetupKitFormat.Sha256File(ledger) : "none";
                // 바로장부가 제대로 꺼지지 않았으면 최근 입력이 WAL(.db-wal)에만 있습니다 — 그 입력을 사라지게 하지 않습니다.
                bool dirtyWal = File.Exists(ledger + "-wal") && new FileInfo(ledger + "-wal").Length > 0;
                // A missing ledger is hashed as the literal "none", so it matches only a manifest
                // whose base hash is that same literal. A non-empty -wal file blocks the swap even
                // when the main file's hash matches.
                if (nowHash != m.BaseLedgerSha256 || dirtyWal)
                    { result.Error = "점검한 뒤 이 PC 장부가 바뀌었습니다(그 사이 입력했거나 바로장부가 제대로 꺼지지 않음). 새로 입력한 것이 사라지지 않게 적용하지 않습니다 — [1_점검하기]부터 다시 해 주세요."; return result; }
            }
            // 실패 방어 1 — 적용 전에 장부·PC 설정을 완전히 따로 보관합니다(복원은 이 백업에서).
            var backup = Path.Combine(env.LocalDir, "세팅전백업", $"{DateTime.Now:yyyyMMdd_HHmmss}_{m.KitId[..8]}");
            // The backup folder name is the current time as yyyyMMdd_HHmmss, an underscore, then
            // the first eight characters of the kit id.
            try
            {
                Directory.CreateDirectory(backup);
                // The main file and any -wal/-shm sidecars keep their file names, which is how
                // Restore finds them. File.Copy without overwrite throws if the target exists, and
                // the catch below turns that into an error.
                foreach (var suffix in new[] { "", "-wal", "-shm" })
                    if (File.Exists(ledger + suffix)) File.Copy(ledger + suffix, Path.Combine(backup, Path.GetFileName(ledger) + suffix));
                foreach (var settingsFile in new[] { "pc_settings.json", "lan.json" })
                {
                    var src = Path.Combine(env.LocalDir, settingsFile);
                    if (File.Exists(src)) File.Copy(src, Path.Combine(backup, settingsFile));
                }
                // 백업이 원본과 같은지 해시로 확인합니다(조용히 어긋난 백업으로 진행하지 않음).
                if (File.Exists(ledger) && SetupKitFormat.Sha256File(Path.Combine(backup, Path.GetFileName(ledger))) != SetupKitFormat.Sha256File(ledger))
                    throw new IOException("백업 사본이 원본과 다릅니다.");
                // The note is written with a UTF-8 byte-order mark.
                File.WriteAllText(Path.Combine(backup, "백업안내.txt"),
                    $"세팅 꾸러미({m.Store}, {m.KitId[..8]})를 적용하기 전의 장부와 이 PC 설정입니다.\r\n" +
                    "되돌리려면 바로장부를 끄고 이 폴더의 파일을 바로장부 데이터 폴더에 다시 넣으세요(운영자에게 연락).\r\n",
                    new UTF8Encoding(true));
                // BackupDir is set only after every copy and the hash comparison have succeeded.
                result.BackupDir = backup;
                result.Lines.Add(File.Exists(ledger) ? "기존 장부와 이 PC 설정을 백업했습니다." : "이 PC에는 장부가 없었습니다(새로 놓습니다).");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { result.Error = "적용 전 백업을 만들지 못해 아무것도 바꾸지 않았습니다: " + ex.Message; return result; }

            // Set only once the live ledger has been overwritten. Only then does the catch restore
            // from backup, because a failure before the move leaves the original untouched.
            bool ledgerReplaced = false;
            try
            {
                if (m.ReplaceLedger)
                {
                    var srcLedger = opened.LedgerPath;
                    // A kit that asks for replacement but carries no ledger skips the swap and
                    // goes straight to the settings.
                    if (srcLedger != null)
                    {
                        // 이 PC에서만 쓰는 설정 행은 이 PC 값으로 보존합니다.
                        var preserved = (env.Role == LanRole.Main) && File.Exists(ledger) ? ReadPerPcRows(ledger) : new List<(string, string)>();
                        // 풀에 열려 있던 연결을 놓아 잠금을 풉니다.
                        SqliteConnection.ClearAllPools();
                        // The temp copy sits beside the live ledger, so the final File.Move
                        // replaces it within the same folder. Until that move, the live ledger is
                        // unchanged.
                        Directory.CreateDirectory(Path.GetDirectoryName(ledger)!);
                        var tmpLedger = ledger + ".setup-new";
                        File.Copy(srcLedger, tmpLedger, true);
                        // 복사한 사본이 온전한지 검사합니다.
                        var qc = BackupService.QuickCheck(tmpLedger);
                        // Any QuickCheck result other than "ok" becomes the error detail; the temp
                        // copy is deleted before throwing.
                        if (qc != "ok") { SetupKitFormat.TryDelete(tmpLedger); throw new SetupKitException("꾸러미의 장부가 망가져 있어 바꾸지 않았습니다(지금 장부 그대로): " + qc); }
                        // Preserved rows go into the temp copy before the swap, so the live ledger
                        // never appears without them. Only Main-role PCs carry rows over; for
                        // other roles the list is empty and WriteRows returns at once.
                        WriteRows(tmpLedger, preserved);
                        // WAL 잔재가 새 장부에 엉켜 들지 않게 지우고 교체합니다.
                        foreach (var suffix in new[] { "-wal", "-shm" }) SetupKitFormat.TryDelete(ledger + suffix);
                        File.Move(tmpLedger, ledger, true);
                        ledgerReplaced = true;
                        if (FailAfterReplaceForTest) throw new IOException("시험: 교체 뒤 실패");
                        // This second check runs on the file in its final place. A failure throws
                        // into the catch, which restores the backup.
                        var qc2 = BackupService.QuickCheck(ledger);
                        if (qc2 != "ok") throw new SetupKitException("바꾼 장부 검사에 실패했습니다: " + qc2);
                        result.Lines.Add("검증한 장부로 바꿨습니다" + (preserved.Count > 0 ? $"(이 PC 설정 {preserved.Count}개는 그대로 옮김)" : "") + ".");
                    }
                }

                // 교체된(또는 그대로인) 장부에 PC 설정·라이선스를 반영합니다.
                var db = new AppDb(ledger);
                // Settings and the license are written to the ledger path whether or not it was
                // replaced.
                ApplyPcSettings(db, opened.Settings, result.Lines);
                // A key typed in the dialog wins over the kit's key. Input that is only whitespace
                // counts as empty.
                var key = env.LicenseKeyInput.Trim().Length > 0 ? env.LicenseKeyInput.Trim() : opened.Settings.LicenseKey;
                if (key.Length == 0) result.Lines.Add("라이선스: 입력하지 않았습니다 — 바로장부를 켜면 라이선스 화면에서 인증키를 넣으세요.");
                if (key.Length > 0)
                {
                    // A server refresh runs only when the key was stored and SkipLicenseCheck is
                    // false. A failed refresh adds a warning but does not fail the apply.
                    var saved = LicenseService.SaveIfValid(db, key);
                    if (!saved.IsValid)
                        result.Lines.Add("⚠ 라이선스 인증키 형식이 맞지 않아 넣지 않았습니다: " + saved.Message);
                    else if (env.SkipLicenseCheck)
                        result.Lines.Add("라이선스 인증키를 넣었습니다(서버 확인은 바로장부를 켤 때).");
                    else
                    {
                        var refreshed = LicenseStartup.Refresh(db);
                        result.Lines.Add(refreshed.Ok ? "라이선스를 등록하고 서버에서 확인했습니다." : "⚠ 라이선스 인증키는 넣었지만 서버 확인은 못 했습니다(인터넷 연결 뒤 바로장부를 켜면 다시 확인): " + refreshed.Message);
                    }
                }
                // The log entry is written only after every write above has succeeded, so a failed
                // apply can be retried with the same kit.
                File.AppendAllLines(appliedLog, new[] { $"{m.KitId}\t{result.AppliedAt}\t{m.Store}" });
                result.Ok = true;
                result.OpenLanSetup = opened.Settings.OpenLanSetup;
                if (result.OpenLanSetup) result.Lines.Add("이어서 '여러 대 연결' 창에서 메인 PC의 연결 번호 6자리를 넣으세요.");
            }
            catch (Exception ex)
            {
                // Every exception is caught here, so from this point failures are reported through
                // the result rather than thrown.
                result.Error = "적용 중 문제가 생겼습니다: " + ex.Message;
                // Whether or not the restore works, the Error set above stays; a failed restore
                // adds the backup path for manual recovery.
                if (ledgerReplaced)
                    result.Lines.Add(Restore(backup, ledger) ? "적용 전 장부로 되돌렸습니다." : "★적용 전 장부로 되돌리지 못했습니다 — 운영자에게 바로 연락하세요. 백업: " + backup);
            }
            return result;
        }
    }

    /// <summary>백업 폴더에서 장부 세트를 되돌립니다 — 실패해도 적용 실패를 감추지 않음</summary>
    static bool Restore(string backup, string db)
    {
        try
        {
            SqliteConnection.ClearAllPools(); // 복원도 풀의 열린 잠금을 풀고 합니다.
            // The backup copy has the ledger's file name, matching how Apply copied it.
            var src = Path.Combine(backup, Path.GetFileName(db));
            // Current sidecars are removed first so that stale WAL pages are not combined with the
            // restored main file.
            foreach (var suffix in new[] { "-wal", "-shm" }) SetupKitFormat.TryDelete(db + suffix);
            // With no main file in the backup, this PC had no ledger before, so the current one is
            // deleted to match. Only IO and access errors return false; others propagate.
            if (File.Exists(src))
            {
                File.Copy(src, db, true);
                foreach (var suffix in new[] { "-wal", "-shm" })
                    if (File.Exists(src + suffix)) File.Copy(src + suffix, db + suffix, true);
            }
            else SetupKitFormat.TryDelete(db);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>꾸러미에 없는 '이 PC에서만 쓰는' 설정 값을 읽습니다 — 장부 교체 때 보존합니다.
    /// 장부를 읽기 전용 연결 '한 개'로만 읽습니다(풀 연결을 만들지 않음).
    /// app_settings 표가 없는 옛 장부면 보존 없이 넘어갑니다.</summary>
    internal static List<(string Key, string Value)> ReadPerPcRows(string ledger)
    {
        var rows = new List<(string Key, string Value)>();
        var csb = new SqliteConnectionStringBuilder
        {
            DataSource = ledger,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var conn = new SqliteConnection(csb.ToString());
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select key, value from app_settings";
        // Only the query and the reading are guarded; failing to open the file still throws to the
        // caller.
        try
        {
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var k = r.GetString(0);
                // A row is kept when IsPerPcKey accepts its key and its value is not null; rows
                // with null values are dropped.
                if (PcSettings.IsPerPcKey(k) && !r.IsDBNull(1)) rows.Add((k, r.GetString(1)));
            }
        }
        catch (SqliteException) { } // app_settings 표가 없는 장부 — 보존할 행도 없음
        return rows;
    }

    /// <summary>보존한 설정 행을 새 장부에 씁니다(풀을 쓰지 않는 연결 한 개)</summary>
    static void WriteRows(string ledger, List<(string Key, string Value)> rows)
    {
        // An empty list opens no connection at all.
        if (rows.Count == 0) return;
        var csb = new SqliteConnectionStringBuilder { DataSource = ledger, Pooling = false };
        using var conn = new SqliteConnection(csb.ToString());
        conn.Open();
        // All rows go in one transaction: either every preserved row is written or none is.
        using var tx = conn.BeginTransaction();
        foreach (var (key, value) in rows)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The upsert replaces any value for the same key from the kit's ledger, so this PC's
            // value wins.
            cmd.CommandText = "insert into app_settings(key, value, updated_at) values(@k, @v, @t) on conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", value);
            cmd.Parameters.AddWithValue("@t", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>꾸러미의 pc 맵을 반영합니다 — 허용 목록 밖의 키는 건너뜁니다</summary>
    internal static void ApplyPcSettings(AppDb db, SetupKitSettings settings, List<string> lines)
    {
        var labels = new List<string>();
        foreach (var (key, raw) in settings.Pc)
        {
            // A null value becomes an empty string, and surrounding spaces are trimmed.
            var value = (raw ?? "").Trim();
            // A disallowed key is reported and skipped, and the remaining keys are still applied.
            if (!SetupKitFormat.AllowedPcKey(key))
            { lines.Add("⚠ 꾸러미의 설정 '" + key + "'는 바꿀 수 있는 항목이 아니라 건너뛰었습니다."); continue; }
            // If the directory cannot be created, the key stays unset. For example, an empty value
            // makes Directory.CreateDirectory throw ArgumentException, which is caught and
            // reported.
            if (key == "backup.external_dir")
            {
                // 백업 폴더는 저장하기 전에 만들어 둡니다.
                try { Directory.CreateDirectory(value); db.SaveSetting(key, value); db.SaveSetting("backup.external_set_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)); lines.Add("바깥 백업 위치: " + value); continue; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
                { lines.Add("⚠ 백업 위치(" + value + ")를 만들 수 없어 정하지 않았습니다: " + ex.Message); continue; }
            }
            // The comparison is exact, so "Label" or any other value is stored as empty.
            if (key == "app.pc_mode")
            {
                // 알 수 없는 값은 보통(빈 값)으로 저장합니다.
                db.SaveSetting(key, value == "label" ? "label" : "");
                lines.Add(value == "label" ? "이 PC를 라벨출력기 PC로 정했습니다(바로장부 화면은 바로장부 전체 아이콘)." : "PC 쓰임새를 보통으로 정했습니다.");
                continue;
            }
            // Every other allowed key is summarised as a printer setting with "printer_" removed;
            // for example printer_port=COM3 is shown as port=COM3.
            db.SaveSetting(key, value);
            labels.Add(key.Replace("printer_", "", StringComparison.Ordinal) + "=" + value);
        }
        if (labels.Count > 0) lines.Add("프린터: " + string.Join(", ", labels));
    }

    /// <summary>만든 PC가 읽을 결과 파일</summary>
    internal static string? SaveResult(string kitPath, SetupApplyResult result)
    {
        try
        {
            // The file is written as UTF-8 without a byte-order mark and overwrites any earlier
            // result. An IO or access failure returns null.
            var resultPath = kitPath + ".result.json";
            File.WriteAllText(resultPath, JsonSerializer.Serialize(result, SetupKitFormat.Json), new UTF8Encoding(false));
            return resultPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>.result.json을 읽습니다 — 적용한 PC가 놓는 파일, 만든 PC가 읽음(손상·JSON 오류는 null)</summary>
    internal static SetupApplyResult? LoadResult(string kitPath)
    {
        try
        {
            var resultPath = kitPath + ".result.json";
            // A missing file gives null as well.
            return File.Exists(resultPath) ? JsonSerializer.Deserialize<SetupApplyResult>(File.ReadAllText(resultPath), SetupKitFormat.Json) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return null; }
    }

    // ---------------- "--setup-apply <꾸러미>" 진입점 ----------------
    public static int RunCli(string[] args)
    {
        // Exit codes: 2 for bad usage, 1 for an unreadable manifest, a cancelled dialog or a
        // failed apply, and 0 for success.
        if (args.Length < 2)
        { MessageBox.Show("사용법: JalvaTec.exe --setup-apply <세팅 꾸러미.bjbsetup>", "바로장부 세팅 꾸러미"); return 2; }
        var kitPath = Path.GetFullPath(args[1].Trim('"'));
        // 적용이 끝나면 만든 PC가 이 결과를 읽습니다(꾸러미와 같은 폴더).
        string summary;
        try
        {
            // Only the manifest is read here, to build the summary; full verification happens in
            // Apply.
            var m = SetupKitFormat.ReadManifest(kitPath);
            // Dates are cut to their first ten characters; Math.Min keeps shorter strings from
            // throwing.
            summary = $"매장: {m.Store}\n점검한 PC: {m.TargetPcName}\n" +
                $"만든 때: {m.CreatedAt[..Math.Min(10, m.CreatedAt.Length)]} (기한 {m.ExpiresAt[..Math.Min(10, m.ExpiresAt.Length)]})\n" +
                (m.ReplaceLedger ? "장부: 검증한 장부로 바꿉니다(지금 장부는 먼저 백업).\n" : "장부: 바꾸지 않습니다(설정만).\n");
        }
        catch (Exception ex) when (ex is SetupKitException or IOException or InvalidDataException or JsonException)
        { MessageBox.Show(ex.Message, "바로장부 세팅 꾸러미", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 1; }
        var confirmed = AskApply(summary);
        if (!confirmed.Ok) return 1;

        SetupApplyResult result;
        // Apply runs on the calling thread, so the wait cursor stays up until it returns.
        using (new UseWaitCursor()) // 장부를 검증하고 옮기는 동안 "안 멎었나" 걱정을 끊습니다
            result = Apply(kitPath, SetupApplyEnv.Current() with { LicenseKeyInput = confirmed.LicenseKey });
        // A null return from SaveResult is ignored; the message box is still shown.
        SaveResult(kitPath, result); // 만든 PC가 자동으로 읽음
        MessageBox.Show(result.Text, "바로장부 세팅 꾸러미 적용", MessageBoxButtons.OK, result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (result.Ok && result.OpenLanSetup)
        {
            // 적용이 끝나면 여러 대 연결 창을 엽니다.
            LanSetupDialog.ShowAndHandle(null, null, false, true);
            LanSetup.StartPendingRestart();
        }
        return result.Ok ? 0 : 1;
    }

    static (bool Ok, string LicenseKey) AskApply(string summary)
    {
        using var form = new Form
        {
            Text = "바로장부 세팅 꾸러미 적용", Width = 560, Height = 360,
            StartPosition = FormStartPosition.CenterScreen, Font = UiHelpers.BaseFont,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
        };
        var label = new Label { Dock = DockStyle.Top, Height = 150, Padding = new Padding(14), Text = summary + "\n적용할까요? 적용 전에 지금 장부와 설정을 백업합니다." };
        var keyLabel = new Label { Dock = DockStyle.Top, Height = 28, Padding = new Padding(14, 6, 0, 0), Text = "라이선스 인증키 (이 PC에서 입력 — 비우면 나중에 바로장부에서)" };
        var keyBox = new TextBox { Dock = DockStyle.Top, Margin = new Padding(14) };
        var keyPanel = new Panel { Dock = DockStyle.Top, Height = 36, Padding = new Padding(14, 2, 14, 2) };
        keyPanel.Controls.Add(keyBox);
        // Fill is set after the box is added, so it fills the panel inside its padding.
        keyBox.Dock = DockStyle.Fill;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var ok = new Button { Text = "적용", DialogResult = DialogResult.OK, Width = 100, Height = 32 };
        var cancel = new Button { Text = "취소", DialogResult = DialogResult.Cancel, Width = 100, Height = 32 };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        // Top-docked controls added later are docked first, so the summary label ends up on top,
        // then the key label, then the key box.
        form.Controls.Add(keyPanel);
        form.Controls.Add(keyLabel);
        form.Controls.Add(label);
        form.Controls.Add(buttons);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        // Cancelling or closing the dialog returns (false, "").
        return form.ShowDialog() == DialogResult.OK ? (true, keyBox.Text.Trim()) : (false, "");
    }

    /// <summary>적용하는 동안 커서를 모래시계로 — 끝나면 보통 커서로 돌아갑니다</summary>
    sealed class UseWaitCursor : IDisposable
    {
        /// <summary>
        /// Dispose always sets the default cursor, not whatever cursor was showing before.
        /// </summary>
        public UseWaitCursor() { Cursor.Current = Cursors.WaitCursor; }
        public void Dispose() { Cursor.Current = Cursors.Default; }
    }
}
