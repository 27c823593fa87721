using System.IO;
using System.Media;
using System.Reflection;

namespace JalvaTec;

/// <summary>
/// Work-entry arrival chime. Two signature sounds are embedded as resources;
/// the user can pick off / signature / ding-dong / Windows.
/// </summary>
internal static class ArrivalSound
{
    /// <summary>Settings key for the chosen sound.</summary>
    internal const string Key = "ui.arrival_sound";

    /// <summary>Settings key that keeps the last chosen sound.</summary>
    internal const string LastChoiceKey = "ui.arrival_sound.last";

    /// <summary>no sound at all — 사운드 없음</summary>
    internal const string Off = "off";
    /// <summary>the app's signature sound</summary>
    internal const string Signature = "signature";
    /// <summary>ding-dong, lighter</summary>
    internal const string DingDong = "dingdong";
    /// <summary>plain Windows notification — 윈도우 기본 (SystemSounds.Asterisk)</summary>
    internal const string Windows = "windows";

    /// <summary>
    /// Off is not in the list; it is handled apart from the playable sounds.
    /// </summary>
    internal static readonly string[] Choices = { Signature, DingDong, Windows };

    /// <summary>Human label for the dropdown.</summary>
    internal static string Label(string choice) => choice switch
    {
        DingDong => "딩동",
        Windows  => "윈도 기본 소리",
        _        => "바로장부 시그니처음",
    };

    /// <summary>Normalised: off / signature / dingdong / windows. Unknown → signature
    /// (so a corrupt setting can never silence the app).</summary>
    internal static string Choice(AppDb db)
    {
        var v = db.GetSetting(Key, "").Trim();
        // An empty value from a never-saved setting also maps to Signature, so the chime is on by
        // default.
        return v == Off || Choices.Contains(v) ? v : Signature;
    }

    internal static bool IsOn(AppDb db) => Choice(db) != Off;

    /// <summary>Saves mode and sound together; the last-choice key keeps the chosen
    /// sound so turning it back on never guesses.</summary>
    internal static void Set(AppDb db, bool on, string choice)
    {
        db.SaveSetting(Key, on ? (Choices.Contains(choice) ? choice : Signature) : Off);
        // Written even when turning off, so LastChoice can restore the sound later.
        db.SaveSetting(LastChoiceKey, Choices.Contains(choice) ? choice : Signature);
    }

    internal static string LastChoice(AppDb db)
    {
        var current = Choice(db);
        if (current != Off) return current;
        var last = db.GetSetting(LastChoiceKey, "").Trim();
        return Choices.Contains(last) ? last : Signature;
    }

    /// <summary>Plays the chosen sound unless it is off.</summary>
    internal static void PlayArrival(AppDb db)
    {
        var c = Choice(db);
        if (c != Off) Play(c);
    }

    private static SoundPlayer? _player;

    internal static void Play(string choice)
    {
        try
        {
            if (choice == Windows) { SystemSounds.Asterisk.Play(); return; }

            var s = Open(choice);
            // A resource missing from the assembly falls back to the Windows sound.
            if (s is null) { SystemSounds.Asterisk.Play(); return; }
            var old = _player;
            // A field, not a local, so the player and its stream stay referenced while playback
            // runs after Play returns.
            _player = new SoundPlayer(s);
            _player.Play(); // async by default — returns immediately
            // The old player is disposed only after the new one has started.
            old?.Dispose();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException
                                               or System.TimeoutException)
        {
            // 音が鳴らない位で登録を止めない。
        }
    }

    internal static Stream? Open(string choice)
    {
        // Every choice other than DingDong maps to the signature file.
        var file = choice == DingDong ? "baro_dingdong.wav" : "baro_signature.wav";
        return typeof(ArrivalSound).Assembly
            .GetManifestResourceStream("JalvaTec.Sounds." + file);
    }
}
