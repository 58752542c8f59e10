namespace TuningLibrary.BL.Entities.Portal
{
    /// <summary>
    /// A portal member, as the login hands it back.
    /// </summary>
    public class Member
    {
        public int MemberID { get; set; }
        public int MemberTypeID { get; set; }
        public int CompanyID { get; set; }
        public string CompanyName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }
}
