namespace JalvaTec;

/// <summary>
/// 회사 서버를 거치는 AI 인식을 쓰려는데 매장이 아직 동의하지 않았을 때. InvalidOperationException으로
/// 받는 기존 처리도 그대로 문구를 보인다.
/// </summary>
internal sealed class AiConsentRequiredException : InvalidOperationException
{
    public AiConsentRequiredException()
        : base("AI 인식을 쓰려면 먼저 사진·글을 회사 서버를 통해 AI에 보내는 데 동의해야 합니다. 환경설정의 AI 동의에서 동의할 수 있습니다.")
    {
    }
}
