/*
 * Pairs two values with equality and hashing over both, each through its type's default comparer;
 * Equals and GetHashCode must stay in step, or hashed lookups miss.
 */
using System.Collections.Generic;

namespace pelreRex.Models
{
    /// <summary>
    /// A (TotalTran, Description) pair with value equality, so Distinct drops repeats.
    /// </summary>
    public class ActionKey<T1, T2>
    {
        public T1 TotalTran { get; set; }
        public T2 Description { get; set; }

        public ActionKey(T1 TotalTran, T2 Description)
        {
            this.TotalTran = TotalTran;
            this.Description = Description;
        }

        public override bool Equals(object obj)
        {
            ActionKey<T1, T2> other = obj as ActionKey<T1, T2>;
            return other != null && EqualityComparer<T1>.Default.Equals(TotalTran, other.TotalTran) && EqualityComparer<T2>.Default.Equals(Description, other.Description);
        }

        public override int GetHashCode()
        {
            // Null parts hash as 0; with part hashes 5 and 7 the result is 5*31+7 = 162.
            return EqualityComparer<T1>.Default.GetHashCode(TotalTran) * 31 + EqualityComparer<T2>.Default.GetHashCode(Description);
        }
    }
}
