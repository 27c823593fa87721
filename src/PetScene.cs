namespace JalvaTec;

/// <summary>바로곰이 지금 어떤 움직임을 보여 주는지 한 곳에서 정합니다(저장 / 탭 / 인식·이어짐 / 음성).
/// 규칙은 단순합니다: 세 장면은 겹치지 않고, 한 장면이 흐르는 동안 새로 들어온 일은 쌓지 않고 버립니다
/// (&lt;see cref="PendingCount"/&gt; 는 항상 0). 같은 입력은 같은 결과를 돌려주므로 단위 시험으로 잠글 수 있습니다.</summary>
internal sealed class PetScene
{
    /// <summary>지금 보여 주는 장면입니다. 재생이 끝나면
    /// Idle로 돌아갑니다.</summary>
    public PetSceneKind Kind { get; private set; } = PetSceneKind.Idle;

    /// <summary>저장 장면을 켠 저장 종류입니다.</summary>
    public PetSaveKind SaveKind { get; private set; }

    /// <summary>지금 재생 중이면 true입니다.</summary>
    public bool Playing { get; private set; }

    /// <summary>재생 시작 이후 경과한 초입니다(0 이상, Duration 이하).</summary>
    public double Elapsed { get; private set; }

    /// <summary>지금 장면의 전체 길이(초)입니다.</summary>
    public double Duration { get; private set; }

    /// <summary>받아들인(재생을 시작한) 장면 횟수입니다.</summary>
    public int AcceptedCount { get; private set; }

    /// <summary>ignore된 입력 횟수입니다(ON이 아니거나, 이미 흐르는 동안 새 입력이 들어온 경우).</summary>
    public int IgnoredCount { get; private set; }

    /// <summary>쌓인 장면 수입니다 — 정책상 항상 0입니다. 흐르는 동안 들어온 입력은 쌓지 않고 버립니다(ignore).</summary>
    public int PendingCount => 0;

    /// <summary>저장 장면을 시작합니다(파일 저장 / 로그인 / 노트북 저장 / 최종 저장 / 생성). ON일 때만 재생하고,
    /// 이미 저장 / 간소 장면이 흐르는 동안이면 새 저장을 버리고 흐르던 장면을 "연달아 저장" 사유로 멈춥니다.
    /// 다른 장면이 흐르는 중이면 그 장면을 저장 장면으로 바꿉니다.</summary>
    public bool StartSave(PetSaveKind kind, PetMode mode, double fullSeconds, double simpleSeconds)
    {
        if (mode == PetMode.Off)
        {
            IgnoredCount++;
            return false;
        }
        // A second save while a save or simple scene plays is dropped and also stops the running
        // scene, so nothing plays afterwards. A running tap or special scene is replaced instead,
        // with no stop reason recorded.
        if (Playing && Kind is PetSceneKind.Save or PetSceneKind.Simple)
        {
            IgnoredCount++;
            // Stop runs while Playing is still true, which is the only case where it records the
            // reason.
            Stop("연달아 저장 — 장면을 쌓지 않음");   // '연달아 저장'이 최신 기록이 되도록
            return false;
        }
        AcceptedCount++;
        SaveKind = kind;
        Kind = mode == PetMode.Full ? PetSceneKind.Save : PetSceneKind.Simple;
        Duration = mode == PetMode.Full ? fullSeconds : simpleSeconds;
        Elapsed = 0;
        Playing = true;
        LastStopReason = "재생 중";
        return true;
    }

    /// <summary>오른쪽 클릭 동작 장면을 시작합니다. 전체 모드이고 다른 장면이 흐르는 중이 아니면 받고,
    /// 그렇지 않으면 무시합니다(간소 모드는 작은 장면으로 흐트러뜨리지 않습니다).</summary>
    public bool StartTap(PetMode mode, double seconds)
    {
        // Tap needs full mode and an idle scene; simple and off both count as ignored.
        if (mode != PetMode.Full || Playing) { IgnoredCount++; return false; }
        AcceptedCount++;
        Kind = PetSceneKind.Tap;
        Duration = seconds;
        Elapsed = 0;
        Playing = true;
        LastStopReason = "재생 중";
        return true;
    }

    /// <summary>도착(Arrive) / 퇴근(Depart) / 순간(Moment) 장면을 시작합니다. 전체 모드에서만 받고, 다른 장면이 흐르는 중이면 무시합니다.</summary>
    public bool StartSpecial(PetSceneKind kind, PetMode mode, double seconds)
    {
        // Kinds other than the three special ones are rejected and counted even in full mode.
        if (kind is not (PetSceneKind.Arrive or PetSceneKind.Depart or PetSceneKind.Moment)
            || mode != PetMode.Full || Playing)
        { IgnoredCount++; return false; }
        AcceptedCount++;
        Kind = kind;
        Duration = seconds;
        Elapsed = 0;
        Playing = true;
        LastStopReason = "재생 중";
        return true;
    }

    /// <summary>말 걸기 음성 장면을 시작합니다 — 흐르는 장면이 있어도 말보다 앞섭니다(끊고 말합니다).</summary>
    public bool StartVoice(double seconds)
    {
        // No mode is checked, so voice starts even when the mascot is off and is never counted as
        // ignored.
        if (Playing) Stop("말 명령");
        AcceptedCount++;
        Kind = PetSceneKind.Voice;
        Duration = seconds;
        Elapsed = 0;
        Playing = true;
        LastStopReason = "재생 중";
        return true;
    }

    /// <summary>경과 시간을 진행합니다(음수 / 전체 길이 초과는 0 / 전체 길이로 자릅니다). 전체 길이가 되면 Idle로 돌아갑니다.</summary>
    public void Advance(double elapsed)
    {
        if (!Playing) return;
        // The argument is the total elapsed time, not a step. With Duration 1.5, Advance(2.0)
        // clamps to 1.5 and stops, which resets Elapsed to 0. Math.Clamp throws if Duration is
        // negative.
        Elapsed = Math.Clamp(elapsed, 0, Duration);
        if (Elapsed >= Duration) Stop("재생 완료");
    }

    /// <summary>재생을 멈춥니다(깨우기 명령 / 종료 / 끄기). 장면은 Idle로 돌아갑니다.</summary>
    public void Stop(string reason)
    {
        // Stopping while idle keeps the earlier reason.
        if (Playing) LastStopReason = reason;
        Playing = false;
        Kind = PetSceneKind.Idle;
        Elapsed = 0;
    }

    /// <summary>장면이 어떻게 끝났는지(재생 완료 / 연달아 저장 / 말 명령 / 밀림 / 예외) — 진단 로그에 남깁니다.</summary>
    public string LastStopReason { get; private set; } = "시작 전";
}
