/*
 * An exception whose Kind tells callers which category of AI service failure occurred.
 */
namespace JalvaTec;

internal sealed class AiServiceException : InvalidOperationException
{
    public AiServiceException(AiServiceErrorKind kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }

    public AiServiceErrorKind Kind { get; }
}
