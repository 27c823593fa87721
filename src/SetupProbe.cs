/*
 * Prepares a setup USB stick, reads back the reports it collects, and turns them into findings and
 * printer suggestions. PrepareUsb writes two PowerShell tools and their launchers. The probe
 * script gathers system, printer, power and legacy-file data into
 * Root\점검\<stamp_computer>\probe.json. The apply script verifies a signed .bjbsetup kit before
 * installing and handing it to the app. ProbeFolders lists those report folders newest first, and
 * the deserialized report goes through Analyze and RecommendPrinters, which both rely on
 * PrinterKind and HasSheet. ClearCustomerData removes the copied customer files once setup is
 * finished.
 */
using System.Text;
using System.Text.RegularExpressions;

// 바로장부 세팅 도우미 — 설치·데이터 이전·설정 준비.
// USB 점검기(PowerShell, 읽기 전용) → probe.json → 세팅 도우미: 진단 → 운영자가 만든 서명 꾸러미 →
// 고객 PC 의 바로장부(--setup-apply)가 백업 후 적용·검증.
// 공개키만 적용 도구에 심는다. 꾸러미의 고객 PC 지문·기한·일회성은 바로장부가 다시 확인한다.
namespace JalvaTec;

/// <summary>USB 자리(바로장부세팅 폴더) 준비와 점검 자료 찾기.</summary>
internal static class SetupProbe
{
    /// <summary>USB 최상위 폴더 이름.</summary>
    internal const string UsbFolderName = "바로장부세팅";

    /// <summary>꾸러미 서명 확인용 공개키(시험 키가 없을 때).</summary>
    private const string ReleaseSetupPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEg/ITf92a9mrJszCJx4Oa7savfnoRlJ63jROltXZ44gmdiP37HmdP9RJQuUWc9R4hMZG30pWDqSLDKOx/FBCdSQ==";

    /// <summary>드라이브 문자를 받아 바로장부세팅 폴더 경로.</summary>
    internal static string UsbRoot(string drive)
    {
        // Nothing is created here, so the caller should pass a root such as "E:\". A bare "E:"
        // would combine to the drive-relative "E:바로장부세팅".
        return Path.Combine(drive, UsbFolderName);
    }

    /// <summary>점검 자료 폴더들(probe.json 이 있는 것), 새것부터.</summary>
    internal static List<string> ProbeFolders(string usbRoot)
    {
        // Reports live in one subfolder per probe run under 점검, the layout the probe script
        // writes.
        string folder = Path.Combine(usbRoot, "점검");
        // A missing 점검 folder, as on a USB that was never prepared, yields an empty list rather
        // than an exception.
        if (!Directory.Exists(folder))
        {
            return new List<string>();
        }
        // Subfolders without probe.json are skipped, such as a run that stopped before writing its
        // report. Sorting uses probe.json's write time, so the latest finished probe comes first
        // whatever the folder is called.
        return Directory.EnumerateDirectories(folder)
            .Where(d => File.Exists(Path.Combine(d, "probe.json")))
            .OrderByDescending(d => File.GetLastWriteTime(Path.Combine(d, "probe.json")))
            .ToList();
    }

    /// <summary>USB 에 점검기·적용 도구를 쓰고 설치파일을 넣는다. 만든 파일 목록을 돌려준다.</summary>
    internal static List<string> PrepareUsb(string usbRoot, string installerPath)
    {
        // Holds status messages for the operator, one per completed step; these are not file
        // paths.
        List<string> made = new List<string>();
        string tools = Path.Combine(usbRoot, "tools");
        // CreateDirectory does nothing when the folder already exists, so preparing the same USB
        // again just overwrites the tools.
        Directory.CreateDirectory(tools);
        // 점검 receives the probe output, and 꾸러미 is the folder where the apply script looks for
        // *.bjbsetup kits.
        Directory.CreateDirectory(Path.Combine(usbRoot, "점검"));
        Directory.CreateDirectory(Path.Combine(usbRoot, "꾸러미"));
        // true requests a byte-order mark. Windows PowerShell 5.1 reads a BOM-less .ps1 in the
        // legacy ANSI code page, which would garble the Korean text in the scripts.
        Encoding u8 = new UTF8Encoding(true);

        // Line endings are normalized in two passes, CRLF to LF and then every LF to CRLF, so the
        // script is CRLF throughout whatever endings the raw literal carried. Going straight from
        // LF to CRLF would turn an existing CRLF into CR CR LF. The probe opens files with
        // ReadWrite and Delete sharing so it can read files another program holds open. Its folder
        // search stops after MaxSeconds (120 by default) or MaxDepth (5), and it skips system
        // folders and reparse points.
        File.WriteAllText(Path.Combine(tools, "probe.ps1"), ProbeScript.Replace("\r\n", "\n").Replace("\n", "\r\n"), u8);
        // A non-null test key takes precedence over the release key, and the chosen key is
        // substituted as plain text before writing. The apply script exits 3 on a bad signature
        // over 'BJBSETUP1|kit_id|manifest SHA-256|target|expires_at|signed_at', and 6 when the zip
        // entries differ from the manifest. In verify-only mode it exits 4 or 5 for a mismatched
        // or absent installer. Otherwise it passes through the exit code of the app it starts with
        // --setup-apply.
        File.WriteAllText(Path.Combine(tools, "apply.ps1"), ApplyScript.Replace("{{BJB_SETUP_PUBKEY}}", SetupKitFormat.TestPublicKey ?? ReleaseSetupPublicKey).Replace("\r\n", "\n").Replace("\n", "\r\n"), u8);
        // %~dp0 is the .cmd file's own folder and ends in a backslash. Appending '.' keeps that
        // backslash from sitting right before the closing quote, where argument parsing would read
        // \" as an escaped quote. chcp 65001 switches the console to UTF-8 for the Korean output,
        // while the file itself is pure ASCII.
        File.WriteAllText(Path.Combine(usbRoot, "1_점검하기.cmd"),
            "@echo off\r\nchcp 65001 >nul\r\ncd /d \"%~dp0\"\r\npowershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0tools\\probe.ps1\" -Root \"%~dp0.\"\r\necho.\r\npause\r\n", Encoding.ASCII);
        // Same launcher pattern as the probe one, pointing at apply.ps1. pause keeps the window
        // open so the final message and any error can be read.
        File.WriteAllText(Path.Combine(usbRoot, "3_적용하기.cmd"),
            "@echo off\r\nchcp 65001 >nul\r\ncd /d \"%~dp0\"\r\npowershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0tools\\apply.ps1\" -Root \"%~dp0.\"\r\necho.\r\npause\r\n", Encoding.ASCII);
        // The BOM marks the Korean instructions as UTF-8 for editors that would otherwise guess a
        // legacy code page.
        File.WriteAllText(Path.Combine(usbRoot, "읽어 주세요.txt"),
            "바로장부 세팅 도우미 USB\r\n\r\n" +
            "1. 고객 PC에서 [1_점검하기]를 두 번 누릅니다. PC를 읽기만 하고 아무것도 바꾸지 않습니다.\r\n" +
            "   (바로장부가 켜져 있으면 끄고 하세요. 기존 장부 자료는 '점검' 폴더로 복사만 합니다.)\r\n" +
            "2. 노트북 바로장부 [운영자 > 세팅 도우미]에서 점검 자료를 열어 가져오기·설정·꾸러미 만들기를 합니다.\r\n" +
            "3. 고객 PC에서 [3_적용하기]를 두 번 누릅니다. 운영자가 만든 서명된 꾸러미만 적용되고, 적용 전에 기존 장부를 백업합니다.\r\n\r\n" +
            "★이 USB에는 고객 장부 자료가 들어 있습니다. 세팅이 끝나면 세팅 도우미의 [USB 고객 자료 지우기]로 지우세요.\r\n",
            new UTF8Encoding(true));
        // Reported once for all script and launcher writes. A failed write above throws before
        // this line, so reaching it means all five files were written.
        made.Add("점검기·적용 도구를 USB에 썼습니다.");

        // A null or nonexistent installer path silently skips this step; the tools are still
        // written and the list holds one message.
        if (installerPath != null && File.Exists(installerPath))
        {
            string setupDir = Path.Combine(usbRoot, "설치파일");
            Directory.CreateDirectory(setupDir);
            // Stale .exe copies from an earlier preparation are removed so they do not sit next to
            // the new installer. The apply script finds the installer by the name recorded in the
            // kit's manifest.
            foreach (string old in Directory.EnumerateFiles(setupDir, "*.exe"))
            {
                SetupKitFormat.TryDelete(old);
            }
            // The rename keeps the version right after an underscore, which is what the apply
            // script's regex extracts to compare with the installed version. For example,
            // "Setup-1.4.2.exe" is copied as "바로장부_Setup_1.4.2.exe".
            string? ver = InstallerVersion(installerPath);
            // Without a version in the name, the original file name is kept.
            string dest = ver != null ? "바로장부_Setup_" + ver + ".exe" : Path.GetFileName(installerPath);
            // overwrite true replaces a file of the same name if one is still present.
            File.Copy(installerPath, Path.Combine(setupDir, dest), true);
            made.Add("설치파일을 USB에 넣었습니다: " + dest);
        }
        return made;
    }

    /// <summary>파일 이름에서 버전(x.y.z) 뽑기.</summary>
    internal static string? InstallerVersion(string path)
    {
        Match m = Regex.Match(Path.GetFileName(path), @"(\d+\.\d+\.\d+)");
        // null means no version was found, which makes PrepareUsb keep the original file name.
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>고객 자료(점검·꾸러미)를 지운다. 지운 파일 수를 돌려준다.</summary>
    internal static int ClearCustomerData(string usbRoot)
    {
        // Counts deleted files only; removed directories are not counted.
        int n = 0;
        // Only the probe and kit folders are cleared. Tools, launchers, the readme and the
        // installer stay, and the two top folders themselves are kept.
        foreach (string folder in new[] { "점검", "꾸러미" })
        {
            string path = Path.Combine(usbRoot, folder);
            // A missing folder is skipped, so calling this on an already cleared USB returns 0.
            if (!Directory.Exists(path))
            {
                continue;
            }
            // The whole tree is walked first, so every nested file, including those inside
            // probe-run subfolders, is counted before any folder is removed.
            foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                // File.Delete throws on read-only files, so the attributes are reset first.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                // A file that cannot be deleted, for example one still open, throws out of the
                // method. The count is then never returned and the remaining files stay.
                n++;
            }
            // ToList takes a snapshot before deleting, because the enumeration runs over the
            // directory being changed. The recursive delete then removes the subtrees, which now
            // hold no files.
            foreach (string sub in Directory.EnumerateDirectories(path).ToList())
            {
                Directory.Delete(sub, true);
            }
        }
        return n;
    }

    // ───────── 진단·추천 ─────────

    /// <summary>기존 장부 종류의 표시 이름.</summary>
    internal static string LegacyKindLabel(string? kind)
    {
        // Maps the kind codes the probe script assigns to display labels; an unknown code is shown
        // unchanged.
        return kind switch
        {
            "pantle" => "판매틀 장부(DOMAIN.MDB)",
            "pantle-close" => "판매틀 마감 자료(MAGAM)",
            "mdb" => "판매틀 계열 MDB",
            "eolmaeyo" => "얼마에요 백업",
            "bjbmove" => "바로장부 이전 파일",
            "excel" => "엑셀 자료",
            _ => kind!,
        };
    }

    /// <summary>그 종류를 노트북에서 가져올 수 있는지.</summary>
    internal static bool Importable(string? kind)
    {
        // pantle-close is the one labelled kind left out, so the 마감 files are listed in findings
        // but are not importable.
        return kind == "pantle" || kind == "mdb" || kind == "eolmaeyo" || kind == "bjbmove" || kind == "excel";
    }

    /// <summary>프린터 이름·드라이버로 종류 추정(확실하지 않으면 낱장 쪽으로).</summary>
    internal static string PrinterKind(SetupProbeReport.PrinterInfo p)
    {
        // Name and driver are searched together in lower case, which is why the keywords below are
        // lower case. Korean keywords are unaffected by ToLowerInvariant.
        string text = (p.Name + " " + p.Driver).ToLowerInvariant();
        // Virtual printers are checked first, so a PDF, XPS or fax driver is never classed as a
        // real printer, even if its paper list looks like sheet paper.
        if (text.Contains("pdf") || text.Contains("xps") || text.Contains("fax") || text.Contains("팩스") || text.Contains("onenote"))
        {
            return "가상";
        }
        // The 'tsc ' keyword has a trailing space, so it matches only when a space follows those
        // letters.
        if (text.Contains("label") || text.Contains("라벨") || text.Contains("zebra") || text.Contains("zdesigner") || text.Contains("godex") || text.Contains("tsc ") || text.Contains("bixolon slp"))
        {
            return "라벨";
        }
        // The paper list is consulted before the name keywords. When
        // PrinterPaperCheck.IsReceiptOnly accepts it, the printer counts as a receipt printer
        // whatever its name. An empty list skips this test.
        if (p.Papers.Count > 0 && PrinterPaperCheck.IsReceiptOnly(p.Papers))
        {
            return "영수증";
        }
        // Falls back to name keywords when the paper list was empty or not accepted as
        // receipt-only.
        if (text.Contains("receipt") || text.Contains("tm-") || text.Contains("srp-") || text.Contains("영수증"))
        {
            return "영수증";
        }
        // Anything unmatched is treated as a sheet printer, so an unknown device is still
        // considered for statements.
        return "낱장";
    }

    /// <summary>
    /// Compares against the numeric PaperKind the probe recorded for each paper size. Sizes
    /// recorded as PaperKind.Custom never count as A4 or A5.
    /// </summary>
    internal static bool HasSheet(SetupProbeReport.PrinterInfo p, System.Drawing.Printing.PaperKind kind)
    {
        return p.Papers.Any(z => z.Kind == kind);
    }

    /// <summary>프린터 목록에서 추천을 고른다: (거래명세서, 용지 묶음, 보고서용, 라벨용). 없으면 빈 문자열.</summary>
    internal static (string statement, string paper, string a4, string label) RecommendPrinters(SetupProbeReport probe)
    {
        // Virtual printers are excluded from every recommendation.
        List<SetupProbeReport.PrinterInfo> listed = probe.Printers.Where(p => PrinterKind(p) != "가상").ToList();
        // OrderByDescending on a bool puts the default printer first. LINQ ordering is stable, so
        // the others keep the probe's order.
        List<SetupProbeReport.PrinterInfo> sheets = listed.Where(p => PrinterKind(p) == "낱장").OrderByDescending(p => p.IsDefault).ToList();
        // A5 support decides the statement printer when any sheet printer offers it.
        SetupProbeReport.PrinterInfo? a5 = sheets.FirstOrDefault(p => HasSheet(p, System.Drawing.Printing.PaperKind.A5));
        // Falls back to the first sheet printer even without A4 in its list, so a4 is non-null
        // whenever any sheet printer exists.
        SetupProbeReport.PrinterInfo? a4 = sheets.FirstOrDefault(p => HasSheet(p, System.Drawing.Printing.PaperKind.A4)) ?? sheets.FirstOrDefault();
        SetupProbeReport.PrinterInfo? receipt = listed.FirstOrDefault(p => PrinterKind(p) == "영수증");
        SetupProbeReport.PrinterInfo? label = listed.FirstOrDefault(p => PrinterKind(p) == "라벨");
        // When one printer would fill both roles and others exist, a different A4-capable printer
        // is preferred for reports. For example, default P1 (A4, A5) and P2 (A4) give P1 for
        // statements and P2 for reports. If no other printer has A4, P1 stays in both roles.
        if (a5 != null && a4 != null && a5.Name == a4.Name && sheets.Count > 1)
        {
            a4 = sheets.FirstOrDefault(p => p.Name != a5.Name && HasSheet(p, System.Drawing.Printing.PaperKind.A4)) ?? a4;
        }
        // Statement printer choice goes A5 sheet, then A4 sheet, then receipt. The label printer
        // is picked independently in every branch.
        if (a5 != null)
        {
            return (a5.Name, "A5 세로", a4?.Name ?? a5.Name, label?.Name ?? "");
        }
        if (a4 != null)
        {
            return (a4.Name, "A4 세로", a4.Name, label?.Name ?? "");
        }
        if (receipt != null)
        {
            // With only a receipt printer, the report slot is left empty.
            return (receipt.Name, "감열 80mm", "", label?.Name ?? "");
        }
        // With no usable printer, empty strings come back, never nulls.
        return ("", "", "", label?.Name ?? "");
    }

    /// <summary>probe.json 을 점검 소견으로.</summary>
    internal static List<SetupFinding> Analyze(SetupProbeReport p)
    {
        // Findings are appended in a fixed section order: Windows, specs, disks, monitors,
        // printers, power, programs, app, legacy data, backup and probe notes. The caller receives
        // them in that order.
        List<SetupFinding> f = new List<SetupFinding>();

        int build;
        // A missing or non-numeric build leaves build at 0, which falls below the threshold and is
        // reported as a problem.
        _ = int.TryParse(p.OsBuild, out build);
        // 19041 is the build the message equates with Windows 10 version 2004.
        f.Add(new SetupFinding(build >= 19041 ? SetupFinding.Level.Ok : SetupFinding.Level.Problem, "윈도우",
            $"{p.OsCaption} ({p.OsArch}, 빌드 {p.OsBuild})" + (build >= 19041 ? "" : " — 바로장부는 윈도우 10(2004) 이상이 필요합니다.")));
        // The Length check skips this finding when the architecture string is empty. Only a known
        // value without "64", such as "32-bit", triggers it.
        if (!p.OsArch.Contains("64", StringComparison.Ordinal) && p.OsArch.Length > 0)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Problem, "윈도우", "32비트 윈도우입니다 — 바로장부는 64비트에서만 돕니다."));
        }
        // The thresholds sit just under 8 and 4 GB, so machines whose reported total is a little
        // below nominal still land in the intended band. For example, 7.8 is Ok, 3.9 is Warn and
        // 2.9 is Problem.
        f.Add(new SetupFinding(p.RamGb >= 7.5 ? SetupFinding.Level.Ok : p.RamGb >= 3.5 ? SetupFinding.Level.Warn : SetupFinding.Level.Problem, "사양",
            $"{p.Cpu} · {p.Cores}코어 · 메모리 {p.RamGb:0.#}GB" + (p.RamGb < 7.5 ? " — 메모리가 적어 6년치 장부는 느릴 수 있습니다." : "")));
        // Only fixed disks are judged; USB, network and optical drives get no disk finding.
        foreach (SetupProbeReport.Disk d in p.Disks.Where(d => d.Kind == "fixed"))
        {
            // 10 GB or more free is Ok, 3 to under 10 is Warn, and below 3 is Problem. For
            // example, 5.2 GB free gives Warn plus the backup remark.
            f.Add(new SetupFinding(d.FreeGb >= 10 ? SetupFinding.Level.Ok : d.FreeGb >= 3 ? SetupFinding.Level.Warn : SetupFinding.Level.Problem, "디스크",
                $"{d.Drive} 남은 자리 {d.FreeGb:0.#}GB / {d.SizeGb:0.#}GB" + (d.FreeGb < 10 ? " — 백업이 쌓이면 모자랄 수 있습니다." : "")));
        }
        foreach (SetupProbeReport.Monitor m in p.Monitors)
        {
            // Ok needs at least 1366 width and at least 768 height. The remark about cut-off
            // tables is appended only when the width falls short.
            f.Add(new SetupFinding(m.Width >= 1366 && m.Height >= 768 ? SetupFinding.Level.Ok : SetupFinding.Level.Warn, "모니터",
                $"{(m.Primary ? "주 모니터" : "보조 모니터")} {m.Width}×{m.Height}" + (m.Width < 1366 ? " — 화면이 작아 표가 잘릴 수 있습니다." : "")));
        }
        // An empty printer list adds one warning, and the loop below then adds nothing.
        if (p.Printers.Count == 0)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Warn, "프린터", "설치된 프린터가 없습니다. 거래명세서를 찍으려면 프린터를 먼저 설치하세요."));
        }
        foreach (SetupProbeReport.PrinterInfo pr in p.Printers)
        {
            string kind = PrinterKind(pr);
            List<string> sizes = new List<string>();
            if (HasSheet(pr, System.Drawing.Printing.PaperKind.A4)) sizes.Add("A4");
            if (HasSheet(pr, System.Drawing.Printing.PaperKind.A5)) sizes.Add("A5");
            if (PrinterPaperCheck.HasRollPaper(pr.Papers)) sizes.Add("롤");
            // Offline printers are still listed but downgraded to Warn. Sizes appear in the order
            // A4, A5, roll, giving for example "PrinterX — 낱장 (A4·A5) · 기본 프린터".
            f.Add(new SetupFinding(pr.Offline ? SetupFinding.Level.Warn : SetupFinding.Level.Ok, "프린터",
                $"{pr.Name} — {kind}{(sizes.Count > 0 ? " (" + string.Join("·", sizes) + ")" : "")}{(pr.IsDefault ? " · 기본 프린터" : "")}{(pr.Network ? " · 네트워크" : "")}{(pr.Offline ? " · ⚠ 꺼짐(오프라인)" : "")}"));
        }

        // The sleep warning applies only to machines without a battery. The timer is in seconds,
        // so 1800 shows as 30 minutes by integer division.
        if (!p.HasBattery && p.AcSleepSec > 0)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Warn, "전원", $"{p.AcSleepSec / 60}분 지나면 절전으로 들어갑니다 — 서브 PC·폰이 이 PC 장부를 쓰거나 밤 백업을 하려면 '절전 안 함'을 권합니다(윈도우 설정 > 전원)."));
        }
        else if (p.AcSleepSec == 0)
        {
            // Zero means sleep is disabled and is reported Ok even on laptops. The probe's -1 for
            // an unreadable setting matches neither branch and produces no finding.
            f.Add(new SetupFinding(SetupFinding.Level.Ok, "전원", "절전 안 함" + (PlanName(p.PowerPlan).Length > 0 ? " · 전원 계획 " + PlanName(p.PowerPlan) : "")));
        }
        // Hibernation gets its own warning, again only for battery-less machines, independent of
        // the sleep result.
        if (p.AcHibernateSec > 0 && !p.HasBattery)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Warn, "전원", $"{p.AcHibernateSec / 60}분 지나면 최대 절전 — 끄기를 권합니다."));
        }

        // This filter is narrower than the probe's own program filter, so remote-support, office
        // and database entries the probe collected are not listed here. Only the iquest match
        // ignores case.
        foreach (SetupProbeReport.InstalledProgram pg in p.Programs.Where(x =>
            x.Name.Contains("판매틀") || x.Name.Contains("나라사랑") || x.Name.Contains("얼마에요") || x.Name.Contains("iquest", StringComparison.OrdinalIgnoreCase) || x.Name.Contains("더존") || x.Name.Contains("이카운트")).ToList())
        {
            // Trim drops the trailing space when no version was recorded.
            f.Add(new SetupFinding(SetupFinding.Level.Ok, "기존 프로그램", (pg.Name + " " + pg.Version).Trim()));
        }
        if (p.BjInstalled)
        {
            // Ledger size is bytes divided by 1048576, so 52428800 bytes shows as 50MB. A LAN role
            // of "sub" or "Sub" adds the sub-PC warning.
            f.Add(new SetupFinding(SetupFinding.Level.Ok, "바로장부",
                $"이미 설치됨 {p.BjVersion}" + (p.BjLedger ? $" · 장부 {p.BjLedgerBytes / 1048576.0:0.#}MB" : " · 장부 없음") + (p.BjLanRole is "sub" or "Sub" ? " · ⚠ 서브 PC(장부는 메인 PC에 있음)" : "")));
        }
        // A running app means the probe skipped copying the current ledger, which is why this is a
        // Problem that asks for a new probe.
        if (p.BjRunning)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Problem, "바로장부", "점검 때 바로장부가 켜져 있어 장부를 복사하지 못했습니다 — 끄고 다시 점검하세요."));
        }
        // A note is added only when no Access Database Engine is installed and mdb-type legacy
        // files were found. Otherwise nothing is said about the engine.
        if (!p.Programs.Any(x => x.Name.Contains("Access Database Engine", StringComparison.OrdinalIgnoreCase)))
        {
            if (p.Legacy.Any(f2 => f2.Kind is "pantle" or "mdb"))
            {
                f.Add(new SetupFinding(SetupFinding.Level.Ok, "기존 자료", "판매틀 자료는 노트북에서 읽으므로 이 PC에 Access 엔진이 없어도 됩니다."));
            }
        }

        // ScanTruncated separates "nothing found" from "search ran out of time" in the message.
        if (p.Legacy.Count == 0)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Warn, "기존 자료", "기존 장부 자료를 찾지 못했습니다" + (p.ScanTruncated ? "(시간 안에 다 못 찾음)" : "") + ". 위치를 알면 노트북에서 직접 고르세요."));
        }
        foreach (SetupProbeReport.LegacyFile l in p.Legacy)
        {
            // Copied holds the relative path of the USB copy, and empty means no copy was made.
            // The probe's note, when present, gives the reason: too large, no USB space, or a copy
            // error.
            f.Add(new SetupFinding(l.Copied.Length > 0 ? SetupFinding.Level.Ok : SetupFinding.Level.Warn, "기존 자료",
                $"{LegacyKindLabel(l.Kind)} — {l.Path} ({l.Bytes / 1048576.0:0.#}MB, {l.Modified}){(l.Copied.Length > 0 ? " · 복사함" : " · " + (l.Note.Length > 0 ? l.Note : "복사 안 함"))}"));
        }

        // Backup candidates exclude the setup USB itself and the system drive. A PC with only its
        // system drive and no cloud folders therefore gets this warning.
        if (p.BackupTargets.Count == 0)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Warn, "백업", "이 PC 말고 백업을 둘 곳(다른 드라이브·NAS·USB·클라우드 폴더)이 없습니다. 외장 USB나 NAS를 권합니다."));
        }
        foreach (SetupProbeReport.BackupTarget t in p.BackupTargets)
        {
            // Cloud folders are recorded with FreeGb -1, so the free-space part is omitted for
            // them.
            f.Add(new SetupFinding(SetupFinding.Level.Ok, "백업", $"백업 둘 곳 후보: {t.Path} ({BackupKindLabel(t.Kind)}{(t.FreeGb >= 0 ? $", 남은 {t.FreeGb:0.#}GB" : "")})"));
        }
        // Notes the probe logged itself, such as unreadable monitors, a skipped ledger copy or a
        // timed-out search, are passed through as warnings.
        foreach (string note in p.Notes)
        {
            f.Add(new SetupFinding(SetupFinding.Level.Warn, "점검", note));
        }
        return f;
    }

    /// <summary>powercfg 줄에서 전원 계획 이름만 뽑는다(줄 끝의 괄호 안).</summary>
    internal static string PlanName(string plan)
    {
        // Captures the last parenthesized text at the end of the line and tolerates a trailing
        // asterisk. For example, "xxxxxxxx-... (Balanced)" gives "Balanced". A line without such a
        // group returns an empty string, which Analyze treats as no plan name.
        Match m = Regex.Match(plan, @"\(([^)]+)\)\s*\*?\s*$");
        return m != null && m.Success ? m.Groups[1].Value.Trim() : "";
    }

    /// <summary>백업 대상 종류의 표시 이름.</summary>
    internal static string BackupKindLabel(string? kind)
    {
        // The kinds match those the probe script assigns to backup targets; an unknown kind is
        // shown unchanged.
        return kind switch
        {
            "nas" => "NAS·네트워크 드라이브",
            "usb" => "외장 USB",
            "drive" => "다른 드라이브",
            "cloud" => "클라우드 동기화 폴더",
            _ => kind!,
        };
    }

    // ───────── USB 에 쓰는 도구 ─────────

    /// <summary>고객 PC 점검기(읽기 전용) — probe.json 과 자료 복사본을 USB 에 남긴다.</summary>
    private const string ProbeScript = """
param(
    [Parameter(Mandatory = $true)][string]$Root,
    [string]$SearchRoots = '',
    [int]$MaxDepth = 5,
    [int]$MaxSeconds = 120,
    [switch]$NoCopy,
    [string]$OutName = '',
    [string]$DataDir = '',
    [string]$AppExe = '',
    [switch]$SkipRunningCheck
)
# 바로장부 세팅 도우미 점검기 — 이 PC를 읽기만 합니다. 아무것도 설치하거나 바꾸지 않습니다.
$ErrorActionPreference = 'Continue'
$ProgressPreference = 'SilentlyContinue'
try { [Console]::OutputEncoding = [Text.Encoding]::UTF8 } catch { }
function Say($t) { Write-Host $t }
Say '바로장부 세팅 도우미 — 이 PC 점검을 시작합니다(읽기만 합니다).'

$Root = [IO.Path]::GetFullPath($Root)
$stamp = Get-Date -Format 'yyyyMMdd_HHmmss'
if ($OutName -eq '') { $OutName = $stamp + '_' + $env:COMPUTERNAME }
$out = Join-Path (Join-Path $Root '점검') $OutName
$dataOut = Join-Path $out '자료'
New-Item -ItemType Directory -Force -Path $dataOut | Out-Null
$usbDrive = [IO.Path]::GetPathRoot($Root).TrimEnd('\')
$notes = New-Object System.Collections.ArrayList

function Sha($path) {
    try {
        $fs = [IO.File]::Open($path, 'Open', 'Read', 'ReadWrite,Delete')
        try { $sha = [Security.Cryptography.SHA256]::Create(); return ([BitConverter]::ToString($sha.ComputeHash($fs)) -replace '-', '').ToLowerInvariant() }
        finally { $fs.Dispose() }
    } catch { return '' }
}
function CopyShared($src, $dst) {
    $in = [IO.File]::Open($src, 'Open', 'Read', 'ReadWrite,Delete')
    try { $o = [IO.File]::Open($dst, 'CreateNew', 'Write', 'None'); try { $in.CopyTo($o) } finally { $o.Dispose() } }
    finally { $in.Dispose() }
}

# ── 이 PC 인증코드(바로장부 MachineIdentity 와 같은 계산) ──
$guid = ''
try {
    $hk = [Microsoft.Win32.RegistryKey]::OpenBaseKey([Microsoft.Win32.RegistryHive]::LocalMachine, [Microsoft.Win32.RegistryView]::Registry64)
    $k = $hk.OpenSubKey('SOFTWARE\Microsoft\Cryptography', $false)
    if ($k) { $guid = [string]$k.GetValue('MachineGuid'); $k.Dispose() }
    $hk.Dispose()
} catch { }
$vol = ''
try {
    $sysDrive = [IO.Path]::GetPathRoot([Environment]::GetFolderPath('System')).TrimEnd('\')
    $ld = Get-CimInstance Win32_LogicalDisk -Filter ("DeviceID='" + $sysDrive + "'")
    if ($ld -and $ld.VolumeSerialNumber) { $vol = ([string]$ld.VolumeSerialNumber).ToUpperInvariant() }
} catch { }
$parts = @()
if ($guid) { $parts += ('g:' + $guid) }
if ($vol) { $parts += ('v:' + $vol) }
if ($parts.Count -eq 0) { $parts += ('n:' + [Environment]::MachineName + '/' + [Environment]::UserName) }
$seed = 'BaroJangbu.Fingerprint.v1|' + ($parts -join '|')
$sha = [Security.Cryptography.SHA256]::Create()
$fp = ([BitConverter]::ToString($sha.ComputeHash([Text.Encoding]::UTF8.GetBytes($seed))) -replace '-', '').Substring(0, 32).ToLowerInvariant()

# ── 윈도우·사양 ──
Say '· 윈도우·사양'
$os = Get-CimInstance Win32_OperatingSystem
$cs = Get-CimInstance Win32_ComputerSystem
$cpu = Get-CimInstance Win32_Processor | Select-Object -First 1
$disks = @()
foreach ($d in (Get-CimInstance Win32_LogicalDisk)) {
    $kind = switch ([int]$d.DriveType) { 2 { 'usb' } 3 { 'fixed' } 4 { 'network' } 5 { 'cd' } default { 'other' } }
    $disks += [ordered]@{ drive = $d.DeviceID; kind = $kind; label = [string]$d.VolumeName; sizeGb = [math]::Round(([double]$d.Size) / 1GB, 1); freeGb = [math]::Round(([double]$d.FreeSpace) / 1GB, 1); provider = [string]$d.ProviderName; isThisUsb = ($d.DeviceID -eq $usbDrive) }
}
$pc = [ordered]@{
    name = $env:COMPUTERNAME; user = $env:USERNAME; fingerprint = $fp
    os = [ordered]@{ caption = [string]$os.Caption; version = [string]$os.Version; build = [string]$os.BuildNumber; arch = [string]$os.OSArchitecture }
    manufacturer = [string]$cs.Manufacturer; model = [string]$cs.Model
    cpu = ([string]$cpu.Name).Trim(); cores = [int]$cpu.NumberOfCores
    ramGb = [math]::Round(([double]$cs.TotalPhysicalMemory) / 1GB, 1)
    disks = $disks
}

# ── 모니터 ──
Say '· 모니터'
$monitors = @()
try {
    Add-Type -AssemblyName System.Windows.Forms
    foreach ($s in [System.Windows.Forms.Screen]::AllScreens) { $monitors += [ordered]@{ name = $s.DeviceName; width = $s.Bounds.Width; height = $s.Bounds.Height; primary = $s.Primary } }
} catch { [void]$notes.Add('모니터 정보를 읽지 못했습니다.') }

# ── 프린터·용지 ──
Say '· 프린터와 용지'
$printers = @()
try { Add-Type -AssemblyName System.Drawing } catch { }
foreach ($p in (Get-CimInstance Win32_Printer)) {
    $papers = @()
    try {
        $ps = New-Object System.Drawing.Printing.PrinterSettings
        $ps.PrinterName = $p.Name
        if ($ps.IsValid) { foreach ($z in $ps.PaperSizes) { $papers += [ordered]@{ name = [string]$z.PaperName; kind = [int]$z.Kind; w = [int]$z.Width; h = [int]$z.Height } } }
    } catch { }
    $printers += [ordered]@{ name = [string]$p.Name; isDefault = [bool]$p.Default; driver = [string]$p.DriverName; port = [string]$p.PortName; network = [bool]$p.Network; offline = [bool]$p.WorkOffline; papers = $papers }
}

# ── 전원·절전 ──
Say '· 전원·절전 설정'
function PowerIdx($sub, $setting) {
    try {
        $t = (& powercfg.exe /q SCHEME_CURRENT $sub $setting) -join "`n"
        $m = [regex]::Matches($t, '0x([0-9a-fA-F]{8})')
        if ($m.Count -ge 2) { return @([Convert]::ToInt32($m[$m.Count - 2].Groups[1].Value, 16), [Convert]::ToInt32($m[$m.Count - 1].Groups[1].Value, 16)) }
    } catch { }
    return @(-1, -1)
}
$plan = ''
try { $plan = ((& powercfg.exe /getactivescheme) -join ' ') -replace '^.*?:\s*', '' } catch { }
$sleep = PowerIdx 'SUB_SLEEP' 'STANDBYIDLE'
$hib = PowerIdx 'SUB_SLEEP' 'HIBERNATEIDLE'
$disp = PowerIdx 'SUB_VIDEO' 'VIDEOIDLE'
$power = [ordered]@{ plan = $plan.Trim(); acSleepSec = $sleep[0]; dcSleepSec = $sleep[1]; acHibernateSec = $hib[0]; acDisplaySec = $disp[0]; dcDisplaySec = $disp[1]; hasBattery = [bool](Get-CimInstance Win32_Battery) }

# ── 설치된 프로그램(장부·원격·사무 관련만) ──
Say '· 설치된 장부 프로그램'
$want = '판매틀|나라사랑|얼마에요|iquest|더존|세무사랑|이카운트|ecount|포스|POS|바로장부|BaroJangbu|RustDesk|AnyDesk|TeamViewer|Microsoft Office|Excel|한컴|Hancom|Access Database Engine|LocalDB|SQL Server'
$programs = @()
$seen = @{}
foreach ($base in @('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*', 'HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*')) {
    foreach ($i in (Get-ItemProperty $base -ErrorAction SilentlyContinue)) {
        $n = [string]$i.DisplayName
        if ($n -and $n -match $want -and -not $seen.ContainsKey($n)) {
            $seen[$n] = 1
            $programs += [ordered]@{ name = $n; version = [string]$i.DisplayVersion; publisher = [string]$i.Publisher; location = [string]$i.InstallLocation }
        }
    }
}

# ── 바로장부(이미 깔려 있으면) ──
$bjExe = Join-Path $env:LOCALAPPDATA 'Programs\바로장부\JalvaTec.exe'
if ($AppExe -ne '') { $bjExe = $AppExe }
$bjData = Join-Path $env:LOCALAPPDATA 'JalvaTec'
if ($DataDir -ne '') { $bjData = $DataDir }
$bjDb = Join-Path $bjData 'barojangbu_cs.db'
$bjRunning = [bool](Get-Process -Name 'JalvaTec' -ErrorAction SilentlyContinue)
if ($SkipRunningCheck) { $bjRunning = $false }  # 자체검사 전용(시험 프로그램 자신이 JalvaTec)
$bj = [ordered]@{ installed = (Test-Path $bjExe); version = ''; dataDir = $bjData; ledger = (Test-Path $bjDb); ledgerBytes = 0; ledgerSha256 = ''; ledgerCopied = ''; walPresent = (Test-Path ($bjDb + '-wal')); lanRole = ''; running = $bjRunning }
if ($bj.installed) { try { $bj.version = [string](Get-Item $bjExe).VersionInfo.ProductVersion } catch { } }
$lanJson = Join-Path $bjData 'lan.json'
if (Test-Path $lanJson) { try { $bj.lanRole = [string]((Get-Content $lanJson -Raw -Encoding UTF8 | ConvertFrom-Json).role) } catch { } }
if ($bj.ledger) {
    $bj.ledgerBytes = (Get-Item $bjDb).Length
    if ($bjRunning) {
        [void]$notes.Add('바로장부가 켜져 있어 장부를 복사하지 않았습니다. 바로장부를 끄고 다시 점검하세요.')
    } else {
        $bj.ledgerSha256 = Sha $bjDb
        if (-not $NoCopy) {
            $ld = Join-Path $out '장부'
            New-Item -ItemType Directory -Force -Path $ld | Out-Null
            Say '· 지금 바로장부 장부 복사'
            try {
                CopyShared $bjDb (Join-Path $ld 'barojangbu_cs.db')
                if ($bj.walPresent) { CopyShared ($bjDb + '-wal') (Join-Path $ld 'barojangbu_cs.db-wal') }
                $bj.ledgerCopied = '장부\barojangbu_cs.db'
            } catch { [void]$notes.Add('지금 바로장부 장부를 복사하지 못했습니다: ' + $_.Exception.Message) }
        }
    }
}

# ── 기존 장부 자료 찾기 ──
Say '· 기존 장부 자료 찾기(최대 2분)'
$roots = @()
if ($SearchRoots -ne '') { $roots = $SearchRoots.Split(';') | Where-Object { $_ -ne '' } }
else { foreach ($d in $disks) { if ($d.kind -eq 'fixed' -and -not $d.isThisUsb) { $roots += ($d.drive + '\') } } }
$skip = '^(Windows|\$Recycle\.Bin|System Volume Information|WindowsApps|WinSxS|node_modules|\.git|Temp|INetCache|Packages|Microsoft|NVIDIA|AMD|Intel|Recovery|PerfLogs|MSOCache)$'
$found = New-Object System.Collections.ArrayList
$started = Get-Date
$truncated = $false
$queue = New-Object System.Collections.Queue
foreach ($r in $roots) { $queue.Enqueue(@($r, 0)) }
while ($queue.Count -gt 0) {
    if (((Get-Date) - $started).TotalSeconds -gt $MaxSeconds) { $truncated = $true; break }
    $item = $queue.Dequeue(); $dir = $item[0]; $depth = $item[1]
    try {
        foreach ($f in [IO.Directory]::EnumerateFiles($dir)) {
            $name = [IO.Path]::GetFileName($f); $low = $f.ToLowerInvariant(); $kind = ''
            if ($name -ieq 'DOMAIN.MDB') { $kind = 'pantle' }
            elseif ($name -match '^(?i)MAGAM.*\.MDB$') { $kind = 'pantle-close' }
            elseif ($name -match '(?i)\.iquest$') { $kind = 'eolmaeyo' }
            elseif ($name -match '^[A-Za-z0-9]{6}-[A-Za-z0-9]{6}-[A-Za-z0-9]{6}_\d+\.bak$' -or ($name -match '(?i)\.bak$' -and $low -match '얼마에요|iquest|eolmaeyo')) { $kind = 'eolmaeyo' }
            elseif ($name -match '(?i)\.bjbmove$') { $kind = 'bjbmove' }
            elseif ($name -match '(?i)\.mdb$' -and $low -match '판매틀|나라사랑|space') { $kind = 'mdb' }
            elseif ($depth -le 2 -and $name -match '(?i)\.(xlsx|xls|csv)$' -and $name -match '거래처|매출|매입|품목|미수|재고|단가') { $kind = 'excel' }
            if ($kind -ne '') {
                $fi = New-Object IO.FileInfo $f
                [void]$found.Add([ordered]@{ kind = $kind; path = $f; bytes = $fi.Length; modified = $fi.LastWriteTime.ToString('yyyy-MM-dd HH:mm'); copied = ''; sha256 = ''; note = '' })
            }
        }
        if ($depth -lt $MaxDepth) {
            foreach ($sub in [IO.Directory]::EnumerateDirectories($dir)) {
                $leaf = [IO.Path]::GetFileName($sub)
                if ($leaf -notmatch $skip) {
                    $attr = [IO.File]::GetAttributes($sub)
                    if (($attr -band [IO.FileAttributes]::ReparsePoint) -eq 0) { $queue.Enqueue(@($sub, $depth + 1)) }
                }
            }
        }
    } catch { }
}
if ($truncated) { [void]$notes.Add('기존 자료 찾기를 시간 안에 다 하지 못했습니다(일부 폴더는 못 봄). 자료 위치를 알면 노트북에서 직접 고르세요.') }

# ── 자료 복사(원본은 읽기만) ──
$free = 0
foreach ($d in $disks) { if ($d.isThisUsb) { $free = [double]$d.freeGb * 1GB } }
$n = 0
foreach ($e in $found) {
    $n++
    if ($NoCopy) { continue }
    if ($e.bytes -gt 4GB) { $e.note = '4GB가 넘어 복사하지 않음'; continue }
    if ($free -gt 0 -and $e.bytes -gt ($free - 300MB)) { $e.note = 'USB 자리가 모자라 복사하지 않음'; continue }
    $dst = Join-Path $dataOut (('{0:D2}_' -f $n) + [IO.Path]::GetFileName($e.path))
    try {
        Say ('  복사: ' + $e.path)
        CopyShared $e.path $dst
        $e.copied = '자료\' + [IO.Path]::GetFileName($dst)
        $e.sha256 = Sha $dst
        $free -= $e.bytes
    } catch { $e.note = '복사 실패: ' + $_.Exception.Message }
}

# ── 백업 둘 곳 후보 ──
$targets = @()
foreach ($d in $disks) {
    if ($d.isThisUsb) { continue }
    if ($d.kind -eq 'network') { $targets += [ordered]@{ path = ($d.drive + '\바로장부백업'); kind = 'nas'; freeGb = $d.freeGb; label = ($d.provider) } }
    elseif ($d.kind -eq 'usb') { $targets += [ordered]@{ path = ($d.drive + '\바로장부백업'); kind = 'usb'; freeGb = $d.freeGb; label = $d.label } }
    elseif ($d.kind -eq 'fixed' -and $d.drive -ne $env:SystemDrive) { $targets += [ordered]@{ path = ($d.drive + '\바로장부백업'); kind = 'drive'; freeGb = $d.freeGb; label = $d.label } }
}
foreach ($c in @('OneDrive', 'Google Drive', 'SynologyDrive', 'Dropbox', 'MYBOX', 'NAVER MYBOX')) {
    $p = Join-Path $env:USERPROFILE $c
    if (Test-Path $p) { $targets += [ordered]@{ path = (Join-Path $p '바로장부백업'); kind = 'cloud'; freeGb = -1; label = $c } }
}

$report = [ordered]@{
    format = 'bjbprobe'; version = 1; probeId = ([guid]::NewGuid().ToString('N')); createdAt = (Get-Date -Format 'yyyy-MM-dd HH:mm:ss')
    pc = $pc; monitors = $monitors; printers = $printers; power = $power; programs = $programs
    barojangbu = $bj; legacy = @($found); backupTargets = $targets; scanTruncated = $truncated; notes = @($notes)
}
$json = $report | ConvertTo-Json -Depth 8
[IO.File]::WriteAllText((Join-Path $out 'probe.json'), $json, (New-Object Text.UTF8Encoding($false)))
Say ''
Say ('점검을 마쳤습니다: ' + $out)
Say ('찾은 기존 자료 ' + $found.Count + '개, 프린터 ' + $printers.Count + '대. 이 USB를 노트북에 꽂고 세팅 도우미에서 [점검 자료 열기]를 누르세요.')
""";

    /// <summary>꾸러미 적용 도구 — 서명·항목·설치파일 지문을 확인한 뒤에만 설치하고 바로장부에 넘긴다.</summary>
    private const string ApplyScript = """
param([Parameter(Mandatory = $true)][string]$Root, [string]$Kit = '', [switch]$VerifyOnly)
# 바로장부 세팅 꾸러미 적용 — 꾸러미 서명(운영자 서버 키)과 USB 설치파일 지문을 확인한 뒤에만 설치파일을 실행하고,
# 꾸러미 적용은 바로장부(--setup-apply)가 다시 모두 확인하고 합니다.
$ErrorActionPreference = 'Stop'
try { [Console]::OutputEncoding = [Text.Encoding]::UTF8 } catch { }
$PubKey = '{{BJB_SETUP_PUBKEY}}'
$Root = [IO.Path]::GetFullPath($Root)
if ($Kit -eq '') {
    $k = Get-ChildItem -Path (Join-Path $Root '꾸러미') -Filter '*.bjbsetup' -ErrorAction SilentlyContinue | Sort-Object LastWriteTime -Descending | Select-Object -First 1
    if (-not $k) { Write-Host 'USB의 꾸러미 폴더에 세팅 꾸러미(.bjbsetup)가 없습니다. 노트북 세팅 도우미에서 먼저 만드세요.'; exit 1 }
    $Kit = $k.FullName
}
Write-Host ('세팅 꾸러미: ' + $Kit)

function Field($json, $name) {
    $m = [regex]::Match($json, '"' + $name + '"\s*:\s*"([^"]*)"')
    # JSON 글자 풀기 — 바로장부는 base64 의 '+' 를 유니코드 이스케이프(역슬래시 u002B)로 적는다(풀지 않으면 서명이 우연히 '+'를 가질 때만 틀린다)
    if ($m.Success) { return [regex]::Unescape($m.Groups[1].Value) } else { return '' }
}
function Hex($bytes) { return ([BitConverter]::ToString($bytes) -replace '-', '').ToLowerInvariant() }
# 꾸러미 서명 확인(ECDSA P-256, 앱 SetupKitFormat 과 같은 문장) — 맞으면 manifest 글을 돌려준다
function Read-SignedManifest($path) {
    Add-Type -AssemblyName System.IO.Compression
    Add-Type -AssemblyName System.IO.Compression.FileSystem
    $zip = [IO.Compression.ZipFile]::OpenRead($path)
    try {
        $read = {
            param($n)
            $e = $zip.GetEntry($n)
            if (-not $e) { return $null }
            $s = $e.Open(); $ms = New-Object IO.MemoryStream; $s.CopyTo($ms); $s.Dispose()
            return ,($ms.ToArray())
        }
        $mBytes = & $read 'manifest.json'
        $sBytes = & $read 'signature.json'
    } finally { $zip.Dispose() }
    if (-not $mBytes -or -not $sBytes) { return $null }
    $mText = [Text.Encoding]::UTF8.GetString($mBytes)
    $sText = [Text.Encoding]::UTF8.GetString($sBytes)
    $sha = Hex ([Security.Cryptography.SHA256]::Create().ComputeHash($mBytes))
    $msg = 'BJBSETUP1|' + (Field $mText 'kit_id') + '|' + $sha + '|' + (Field $mText 'target') + '|' + (Field $mText 'expires_at') + '|' + (Field $sText 'signed_at')
    try {
        $spki = [Convert]::FromBase64String($PubKey)
        $blob = New-Object byte[] 72
        [byte[]]$head = 0x45, 0x43, 0x53, 0x31, 0x20, 0, 0, 0
        [Array]::Copy($head, 0, $blob, 0, 8)
        [Array]::Copy($spki, $spki.Length - 64, $blob, 8, 64)
        $key = [Security.Cryptography.CngKey]::Import($blob, [Security.Cryptography.CngKeyBlobFormat]::EccPublicBlob)
        $ec = New-Object Security.Cryptography.ECDsaCng($key)
        $ec.HashAlgorithm = [Security.Cryptography.CngAlgorithm]::Sha256
        if (-not $ec.VerifyData([Text.Encoding]::ASCII.GetBytes($msg), [Convert]::FromBase64String((Field $sText 'sig')))) { return $null }
    } catch { return $null }
    return $mText
}

# 꾸러미 항목 지문 확인(검토 B02) — 목록(manifest)의 entries 와 실제 zip 항목이 같아야 한다(빠짐·더 있음·내용 바뀜 거절)
function Test-KitEntries($path, $mText) {
    try {
        $entries = ($mText | ConvertFrom-Json).entries
        $want = @{}
        foreach ($p in $entries.PSObject.Properties) { $want[$p.Name] = [string]$p.Value.sha256 }
        $zip = [IO.Compression.ZipFile]::OpenRead($path)
        try {
            $seen = 0
            foreach ($e in $zip.Entries) {
                if ($e.FullName -eq 'manifest.json' -or $e.FullName -eq 'signature.json') { continue }
                if (-not $want.ContainsKey($e.FullName)) { return ('목록에 없는 파일: ' + $e.FullName) }
                $s = $e.Open()
                try { $h = Hex ([Security.Cryptography.SHA256]::Create().ComputeHash($s)) } finally { $s.Dispose() }
                if ($h -ne $want[$e.FullName]) { return ('내용이 바뀐 파일: ' + $e.FullName) }
                $seen++
            }
            if ($seen -ne $want.Count) { return '목록에 있는 파일이 빠졌습니다.' }
        } finally { $zip.Dispose() }
        return ''
    } catch { return ('꾸러미를 읽지 못했습니다: ' + $_.Exception.Message) }
}

$manifest = Read-SignedManifest $Kit
if (-not $manifest) {
    Write-Host '★꾸러미 서명이 맞지 않습니다(운영자가 만든 꾸러미가 아니거나 바뀜). 아무것도 설치하지 않습니다.'
    exit 3
}
$entryProblem = Test-KitEntries $Kit $manifest
if ($entryProblem -ne '') {
    Write-Host ('★꾸러미 내용이 서명된 목록과 다릅니다(' + $entryProblem + '). 아무것도 설치하지 않습니다.')
    exit 6
}
$setupDir = Join-Path $Root '설치파일'
$wantName = Field $manifest 'installer_name'
$wantSha = Field $manifest 'installer_sha256'
$setup = $null
if ($wantName -ne '') {
    $p = Join-Path $setupDir $wantName
    if (Test-Path $p) {
        $fs = [IO.File]::OpenRead($p)
        try { $got = Hex ([Security.Cryptography.SHA256]::Create().ComputeHash($fs)) } finally { $fs.Dispose() }
        if ($got -eq $wantSha) { $setup = Get-Item $p }
        else { Write-Host '★USB 설치파일이 꾸러미가 확인한 것과 다릅니다. 설치파일을 실행하지 않습니다.'; if ($VerifyOnly) { exit 4 } }
    }
}
if ($VerifyOnly) {
    # 확인 범위를 분명히(검토 B02): 여기까지는 서명·항목 지문·설치파일. 대상 PC·기한·한 번만·장부 변경은 적용 때 바로장부가 확인한다.
    $scope = '확인함: 꾸러미 서명 · 꾸러미 안 모든 파일 지문' + $(if ($setup) { ' · 설치파일 지문' } else { '' }) + ' / 적용 때 바로장부가 다시 확인: 이 PC용인지 · 기한 · 한 번만 · 점검 뒤 장부 변경'
    Write-Host $scope
    if ($setup) { Write-Host 'VERIFY_OK'; exit 0 } else { Write-Host 'VERIFY_NO_INSTALLER'; exit 5 }
}

$exe = Join-Path $env:LOCALAPPDATA 'Programs\바로장부\JalvaTec.exe'
$need = -not (Test-Path $exe)
if (-not $need -and $setup) {
    try {
        $have = [version]((Get-Item $exe).VersionInfo.ProductVersion -replace '[^0-9.].*$', '')
        $usb = [version](($setup.Name -replace '^.*?_(\d+\.\d+\.\d+).*$', '$1'))
        if ($usb -gt $have) { $need = $true }
    } catch { }
}
if ($need) {
    if (-not $setup) { Write-Host '확인된 바로장부 설치파일이 USB에 없습니다(노트북에서 USB 준비 후 꾸러미를 다시 만드세요).'; exit 1 }
    if (Get-Process -Name 'JalvaTec' -ErrorAction SilentlyContinue) { Write-Host '바로장부가 켜져 있습니다. 바로장부를 끄고 다시 실행하세요.'; exit 1 }
    Write-Host ('바로장부 설치·업데이트 중: ' + $setup.Name + ' (1~3분)')
    $p = Start-Process -FilePath $setup.FullName -ArgumentList '/SILENT /SUPPRESSMSGBOXES /NORESTART /SP-' -Wait -PassThru
    if (-not (Test-Path $exe)) { Write-Host ('설치가 끝나지 않았습니다(코드 ' + $p.ExitCode + ').'); exit 1 }
}
Write-Host '바로장부가 꾸러미를 다시 확인하고 적용합니다. 창의 안내를 따라 주세요.'
$a = Start-Process -FilePath $exe -ArgumentList @('--setup-apply', ('"' + $Kit + '"')) -Wait -PassThru
exit $a.ExitCode
""";
}
