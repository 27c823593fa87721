/*
 * Defines small numbered enums and a static holder of two PowerShell scripts and their .cmd
 * launchers, all as string constants that nothing here executes. The probe script only reads the
 * machine it runs on. It writes probe.json, plus copies of any ledger-like files it finds, under
 * Root\점검\<time>_<PC name>, and its closing message sends the user to a laptop to open those
 * results. The apply script checks a signed .bjbsetup kit from Root\꾸러미 and a matching installer
 * in Root\설치파일. It installs only when the app is missing or the installer's _X.Y.Z name is newer
 * than the installed ProductVersion, then hands the kit to the app with --setup-apply.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace JalvaTec;

/// <summary>
/// Explicit numbers keep each member's value fixed even if members are reordered or inserted. A
/// field of this type that is never set holds 0, which is Statement.
/// </summary>
internal enum StampDoc { Statement = 0, Quotation = 1, TaxInvoice = 2, Thermal = 3 }

/// <summary>
/// A default or zeroed value of this type is FollowGlobal, so only an explicit 1 or 2 selects Print
/// or Hide.
/// </summary>
internal enum StatementBalanceChoice { FollowGlobal = 0, Print = 1, Hide = 2 }

/// <summary>
/// Values are pinned to 0–2. An unset value reads as Saved, so a zero can't be told from a real
/// save by this field alone.
/// </summary>
internal enum TransactionChangeKind { Saved = 0, Deleted = 1, Restored = 2 }

/// <summary>
/// Only two members exist. Casting any other int still yields a value of this type that matches
/// neither Sale nor Purchase.
/// </summary>
internal enum TransactionKind { Sale = 0, Purchase = 1 }

/// <summary>
/// None is declared as Weekday, so both are 0 and compare equal. A stored None can't be told apart
/// from Weekday, and ToString on 0 may return either name because .NET leaves the choice between
/// duplicate names unspecified.
/// </summary>
internal enum WeatherDayTone { Weekday = 0, Saturday = 1, Holiday = 2, None = Weekday }

/// <summary>
/// None is 0 and is the default, and the named kinds run 1–7 without gaps. An int outside 0–7 cast
/// to this type is not a named member, so code that switches on it needs a fallback.
/// </summary>
internal enum WeatherKind { None = 0, Clear = 1, PartlyCloudy = 2, Cloudy = 3, Rain = 4, RainSnow = 5, Snow = 6, Shower = 7 }

/// <summary>
/// Eight outcomes with fixed numbers. The default value is NoRegion, not Failed, so an
/// uninitialized result reads as "no region" rather than as an error.
/// </summary>
internal enum WeatherRefreshResult { NoRegion = 0, Fresh = 1, NoLicense = 2, Throttled = 3, Updated = 4, Empty = 5, Failed = 6, Superseded = 7 }

/// <summary>
/// Both scripts are C# verbatim strings, so each double quote inside them is written twice, and an
/// edit that adds a single quote mark ends the string early. The probe builds its PC code by
/// joining the registry MachineGuid (64-bit view) and the system drive's volume serial as g: and v:
/// parts after a fixed prefix. If both are missing, it falls back to machine and user name. It
/// keeps the first 32 hex digits of the SHA-256. It says this must match the app's own calculation,
/// so changing one side alone breaks matching.
/// </summary>
internal static class SetupProbeScript
{
    /// <summary>
    /// The probe's search walks folders breadth first from a queue of path and depth pairs: the
    /// -SearchRoots list split on semicolons, or else every fixed drive except the one holding
    /// Root. It stops below -MaxDepth, skips excluded folder names and reparse points, and breaks
    /// off after -MaxSeconds with scanTruncated set. Spreadsheets count only at depth 2 or less.
    /// Copies open files with read, write and delete sharing. It skips files over 4GB or above the
    /// USB's free space minus 300MB, and prefixes each copy with its two-digit position in the
    /// found list, e.g. 03_DOMAIN.MDB.
    /// </summary>
    internal const string ProbeFileName = "probe.ps1";
    internal const string ApplyFileName = "apply.ps1";

    /// <summary>더블클릭 실행기 몸통(.cmd) — tools 폴더의 probe.ps1 / apply.ps1 을 이 폴더를 Root 로 실행합니다.</summary>
    internal const string ProbeCmd =
        "@echo off\r\nchcp 65001 >nul\r\ncd /d \"%~dp0\"\r\n" +
        "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0tools\\probe.ps1\" -Root \"%~dp0.\"\r\n" +
        "echo.\r\npause\r\n";
    /// <summary>
    /// Same as ProbeCmd except for the script name. chcp 65001 switches the console to UTF-8 for
    /// the Korean messages, and cd /d also changes drive. "%~dp0." ends -Root with a dot because
    /// %~dp0 ends in a backslash that would otherwise sit before the closing quote and escape it.
    /// The script's exit code is not passed on, and pause keeps its messages visible. Script codes
    /// are: 0 verify passed, 5 verify without installer, 4 installer hash mismatch when verifying,
    /// 3 bad signature, and 6 entries differ. Code 1 means a missing kit or installer, the app
    /// still running, or a failed install. Any other code is the app's own exit code.
    /// </summary>
    internal const string ApplyCmd =
        "@echo off\r\nchcp 65001 >nul\r\ncd /d \"%~dp0\"\r\n" +
        "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"%~dp0tools\\apply.ps1\" -Root \"%~dp0.\"\r\n" +
        "echo.\r\npause\r\n";

    /// <summary>
    /// 점검기 — 이 PC를 읽기만 합니다: 사양·모니터·프린터·용지·전원·설치된 프로그램·바로장부 장부·기존 자료·백업 둘 곳 후보.
    /// 결과를 Root 아래 점검\YYYYMMDD_HHMMSS_PC이름\ 에 둡니다.
    /// 파라미터: -SearchRoots(드라이브;드라이브, 비우면 이 USB를 뺀 고정 디스크), -NoCopy(기존 자료 복사 안 함), -MaxDepth, -MaxSeconds.
    /// </summary>
    internal const string Probe =
@"param(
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
    $ld = Get-CimInstance Win32_LogicalDisk -Filter (""DeviceID='"" + $sysDrive + ""'"")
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
        $t = (& powercfg.exe /q SCHEME_CURRENT $sub $setting) -join ""`n""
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
Say ('찾은 기존 자료 ' + $found.Count + '개, 프린터 ' + $printers.Count + '대. 이 USB를 노트북에 꽂고 세팅 도우미에서 [점검 자료 열기]를 누르세요.')";

    /// <summary>
    /// 세팅 꾸러미 적용기 — USB의 세팅 꾸러미(.bjbsetup) 서명과 항목 지문, 설치파일 지문(SHA-256)을 확인한 뒤
    /// 필요하면 설치파일을 실행하고, 꾸러미 적용은 바로장부(--setup-apply)에 넘깁니다.
    /// </summary>
    internal const string Apply =
@"param([Parameter(Mandatory = $true)][string]$Root, [string]$Kit = '', [switch]$VerifyOnly)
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
    $m = [regex]::Match($json, '""' + $name + '""\s*:\s*""([^""]*)""')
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
$a = Start-Process -FilePath $exe -ArgumentList @('--setup-apply', ('""' + $Kit + '""')) -Wait -PassThru
exit $a.ExitCode";
}
