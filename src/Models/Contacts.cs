/*
 * Holds a user's contact upload as a JSON string, plus the name/number pair it deserializes into,
 * with value equality and an order-keeping list difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using static System.Guid;
using System.Windows.Forms;

namespace ralteNex.Models
{
    class Contacts
    {
        public int ID { get; set; }
        public int UserID { get; set; }
        public string ContactJson { get; set; }
    }

    public static class ContactJsonExtension
    {
        /// <summary>
        /// Yields, lazily and in order, each item of first that second does not contain per
        /// ContactJson.Equals, keeping duplicates: [A, A, B] minus [B] gives A, A.
        /// </summary>
        public static IEnumerable<ContactJson> Except(this List<ContactJson> first, IEnumerable<ContactJson> second)
        {
            foreach (var Contact in first)
            {
                if (!second.Contains(Contact))
                    yield return Contact;
            }
        }
    }

    public class ContactJson : IEquatable<ContactJson>
    {
        public string name { get; set; }
        public string number { get; set; }

        public bool Equals(ContactJson other)
        {
            if (other == null) return false;

            // Uses ordinal string comparison, and two null names count as equal.
            if (this.name != other.name ||
                this.number != other.number)
                return false;

            return true;
        }
    }
}
