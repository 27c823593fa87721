namespace JalvaTec;

/// <summary>A finding of the setup check (severity, area, one line).</summary>
internal sealed record SetupFinding(SetupFinding.Level Severity, string Area, string Text)
{
    internal enum Level { Ok, Warn, Problem }
    /// <summary>
    /// Problem and any value outside the enum both show the cross.
    /// </summary>
    public string Mark => Severity switch { Level.Ok => "✔", Level.Warn => "⚠", _ => "✖" };
}
