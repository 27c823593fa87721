/*
 * Immutable bundle describing one meat or document review work package.
 */
namespace JalvaTec;

internal sealed record MeatWorkPackage(
    string Kind, string Digest, MeatReviewPlan? Meat, DocumentReviewPlan? Documents, bool Rehearsed,
    DocWorkPlan? Work = null);
