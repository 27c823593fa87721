/*
 * Immutable record pairing a Partner with a kind; Category, Where and Method default to empty
 * strings when omitted.
 */
using System.Windows.Forms;

namespace JalvaTec;

internal sealed record MoneyAmountAnswer(Partner Partner, string Kind, string Category = "", string Where = "", string Method = "");
