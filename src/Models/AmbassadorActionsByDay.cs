namespace Models
{
    /// <summary>
    /// One row of GetPreviousAmbassadorList_Old20190314: a counterpart (TotalTran), the kind of
    /// action (Description) and how many days ago it happened (Weekof).
    /// </summary>
    public class AmbassadorActionsByDay
    {
        public string TotalTran { get; set; }
        public decimal UserID { get; set; }
        public string Description { get; set; }
        public int Weekof { get; set; }
    }
}
