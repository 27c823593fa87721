using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>Demo mode gate: a protected marker records that this machine and Windows user is the
/// operator PC; demo is active when the demo ledger setting is on and the marker matches.</summary>
internal static class DemoMode
{
    public const string LedgerKey = "demo.ledger";

    /// <summary>
    /// The same entropy bytes are needed to unprotect; changing them makes every existing marker
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("barojangbu.operator-pc.v1");

    /// <summary>Location override for tests; null uses the per-user local app data folder.</summary>
    internal static string? MarkerPathForTest;

    /// <summary>
    /// The marker sits under the per-user local app data folder, so each Windows user has a
    /// separate one.
    /// </summary>
    private static string MarkerPath => MarkerPathForTest ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalvaTec_pc", "operator_pc.dat");

    /// <summary>What this exact machine + user pair proves on protected storage.</summary>
    private static string Expected => "operator|"
        + Environment.MachineName + "|" + Environment.UserName;

    public static void MarkOperatorPc(bool isOperator)
    {
        try
        {
            if (isOperator)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
                // CurrentUser scope means only the same Windows user can unprotect the file.
                File.WriteAllBytes(MarkerPath, ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(Expected), Entropy, DataProtectionScope.CurrentUser));
            }
            else if (File.Exists(MarkerPath)) File.Delete(MarkerPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    public static bool IsOperatorPc()
    {
        try
        {
            // A missing, unreadable, undecryptable or mismatched marker counts as not the operator
            // PC.
            return File.Exists(MarkerPath)
                && Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(MarkerPath),
                    Entropy, DataProtectionScope.CurrentUser)) == Expected;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Set by the last <see cref="TryEnter"/> call.</summary>
    public static bool Active { get; private set; }

    /// <summary>Active when the demo ledger setting is on and this is the marked operator PC.</summary>
    public static bool TryEnter(AppDb db)
    {
        // The setting must be exactly "1"; when it is missing it reads as "" and demo stays off.
        Active = db.GetSetting(LedgerKey, "") == "1" && IsOperatorPc();
        return Active;
    }
}
