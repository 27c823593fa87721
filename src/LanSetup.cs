namespace JalvaTec;

/// <summary>
/// Describes one shell command that is part of the LAN setup.
/// </summary>
internal sealed record LanSetupStep(
    string Title,
    string FileName,
    string Arguments,
    string Group = "",
    bool IgnoreFailure = false,
    bool Critical = false);

/// <summary>Result of running one setup step.</summary>
internal sealed record LanStepResult(string Title, bool Ok, string Detail);
