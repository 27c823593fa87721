namespace JalvaTec;

/// <summary>같은 이름의 라벨 납품처·품목이 이미 있어 저장하지 못했다.</summary>
internal sealed class LabelDuplicateException : InvalidOperationException
{
    public LabelDuplicateException(string message) : base(message) { }
}
