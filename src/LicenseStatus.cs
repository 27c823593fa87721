namespace JalvaTec;

/// <summary>
/// What <see cref="LicenseService"/> decided for this PC: whether it may be used, until when, the
/// text to show, and whether the refusal is the view-only kind (IsExpired).
/// </summary>
internal sealed record LicenseStatus(bool IsValid, DateTime? ExpiresAt, string Message, bool IsExpired = false)
{
    /// <summary>Not usable, but past records may still be viewed (the read-only mode).</summary>
    public bool ReadOnly => !IsValid && IsExpired;
}
