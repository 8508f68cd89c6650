/*
 * Plain data for one transaction, with no checks, plus a comparison used when sorting.
 */
using System;

namespace pelreRex.Models
{
    /// <summary>
    /// A credit transaction; sorting orders by TimeStampTreated.
    /// </summary>
    public class Transaction : IComparable<Transaction>
    {
        public decimal CrAmount { get; set; }
        public decimal Amount { get; set; }
        public int TranID { get; set; }
        public long TranSimID { get; set; }
        public string Status { get; set; }
        public DateTime TimeStampTreated { get; set; }

        public int CompareTo(Transaction other)
        {
            // Only the time counts, so two transactions treated at the same instant compare equal;
            // a null other throws.
            return TimeStampTreated.CompareTo(other.TimeStampTreated);
        }
    }
}
