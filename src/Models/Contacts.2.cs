namespace ralteNex.Models
{
    /// <summary>
    /// One uploaded contact list; ContactJson holds the serialized list for UserID.
    /// </summary>
    class Contacts
    {
        public int ID { get; set; }
        public int UserID { get; set; }
        public string ContactJson { get; set; }
    }
}
