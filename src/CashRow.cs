/*
 * Holds one dated cash movement, which CashBook.Build creates and CashBook.Monthly sums by
 * category and month.
 */
using System;
using System.Windows.Forms;

namespace JalvaTec
{
    /// <summary>
    /// RefKind and RefId point back to the source entry: bank, pay, money, payroll or payitem.
    /// </summary>
    internal sealed record CashRow(
        DateTime Date,
        decimal In,
        decimal Out,
        string Source,
        string Category,
        string Who,
        string Memo,
        string Account,
        string RefKind,
        long RefId,
        bool Unconfirmed = false);
}
