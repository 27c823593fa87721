/*
 * A sealed positional record of nine values, compared by value equality.
 */
using System;

namespace JalvaTec;

sealed record BalanceDoc(string Id, long PartnerId, string Store, string AsOf, decimal Balance, string Role, string Name, string Staff, DateTime At);
