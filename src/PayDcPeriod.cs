/*
 * Holds a date range from From to To as an immutable record.
 */
namespace JalvaTec;

sealed record PayDcPeriod(DateTime From, DateTime To);
