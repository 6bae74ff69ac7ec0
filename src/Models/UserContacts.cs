/*
 * Stored contact of a user, with raw and formatted mobile number, and status and creation date as
 * strings.
 */
namespace ralteNex.Models
{
    class UserContacts
    {
        public int ID { get; set; }
        public int UserID { get; set; }
        public string Name { get; set; }
        public string MobileNo { get; set; }
        public string FormattedMobileNo { get; set; }
        public string Status { get; set; }
        public string DateCreated { get; set; }
    }
}
