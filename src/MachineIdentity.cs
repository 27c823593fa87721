/*
 * Builds a stable 32-character lowercase hex fingerprint for this PC from the registry machine
 * GUID and the system volume serial. When neither can be read, it falls back to the machine and
 * user name. Compute gathers the tagged parts, puts a fixed seed prefix in front and hashes the
 * result with SHA-256. Code caches the first result for the rest of the process.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace JalvaTec;

/// <summary>
/// 이 PC 인증코드 — 윈도 MachineGuid 와 시스템 드라이브 볼륨 일련번호로 만든 32자 지문.
/// 설치 점검 스크립트(SetupProbeScript)가 같은 계산을 한다.
/// </summary>
internal static class MachineIdentity
{
    /// <summary>
    /// Filled on the first Code call, so later calls return it without reading the registry or the
    /// disk again.
    /// </summary>
    private static string? _cached;

    /// <summary>라이선스·초기화 코드 요청에 싣는 이 PC의 지문.</summary>
    public static string Code(AppDb db) => _cached ??= Compute();

    public static string Compute()
    {
        var parts = new List<string>();
        var guid = MachineGuid();
        if (guid.Length > 0) parts.Add("g:" + guid);
        var vol = SystemVolumeSerial();
        if (vol.Length > 0) parts.Add("v:" + vol);
        // Used only when both reads fail, so in that case the code changes if the machine or user
        // name changes.
        if (parts.Count == 0) parts.Add("n:" + Environment.MachineName + "/" + Environment.UserName);
        var seed = "BaroJangbu.Fingerprint.v1|" + string.Join("|", parts);
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
        // BitConverter's hyphens are removed, leaving the 64 hex digits of the hash; the first 32
        // (128 bits) are kept and lowercased.
        return BitConverter.ToString(hash).Replace("-", "").Substring(0, 32).ToLowerInvariant();
    }

    private static string MachineGuid()
    {
        try
        {
            // Opens the 64-bit registry view explicitly, so a 32-bit process reads the same
            // MachineGuid as a 64-bit one rather than the redirected node.
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
            return Convert.ToString(k?.GetValue("MachineGuid")) ?? "";
        }
        catch (Exception) { return ""; }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(string root, StringBuilder? name, int nameSize,
        out uint serial, out uint maxComponent, out uint flags, StringBuilder? fs, int fsSize);

    /// <summary>WMI 의 VolumeSerialNumber 와 같은 8자리 16진수(대문자), 못 읽으면 "".</summary>
    private static string SystemVolumeSerial()
    {
        try
        {
            // Takes the root of the System folder, e.g. "C:\", so the serial belongs to the volume
            // Windows runs from.
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
            if (string.IsNullOrEmpty(root)) return "";
            return GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0)
                ? serial.ToString("X8") : "";
        }
        catch (Exception) { return ""; }
    }
}
