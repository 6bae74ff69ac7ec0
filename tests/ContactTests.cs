/*
 * Drives the contact sync through the database. Each test resets the tables, writes raw JSON
 * uploads into Users_Contacts, runs one or more service ticks with Db.Tick, and then reads
 * Users_Registered_Contacts back with both number columns decrypted. Together the tests fix which
 * upload is read, how numbers are formatted or rejected, when contacts turn Removed or Enrolled,
 * and where the read markers end up. The Collection attribute puts them on the one StandIn
 * database and runs them one at a time with every other class in that collection.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ralteNex.Tests
{
    [Collection("database")]
    public class ContactTests
    {
        /// <summary>
        /// This must be the key the service uses for mobile numbers. Stored cipher text is both
        /// compared against fresh encryptions and decrypted with it.
        /// </summary>
        const string MobileKey = "MOBILE_NUMBER_KEY_PLACEHOLDER";
        static readonly AESEncDecryption Aes = new AESEncDecryption();

        static void Upload(int userId, string json)
        {
            // Rows go in as the client would upload them, and the service only sees them on the
            // next tick.
            Db.Execute("insert into Users_Contacts (UserID, ContactJson) values (@p0, @p1)", userId, json);
        }

        /// <summary>Each stored contact as "name number formattedNumber status", numbers decrypted.</summary>
        static List<string> Stored()
        {
            // Ordering by ID keeps the order in which contacts were first stored, so expected
            // lists follow that order and not their status.
            return Db.Rows("select Name, MobileNo, FormattedMobileNo, Status from Users_Registered_Contacts order by ID")
                .Select(r => r[0] + " " + Aes.AesDecryptString((string)r[1], MobileKey) + " " + Aes.AesDecryptString((string)r[2], MobileKey) + " " + r[3]).ToList();
        }

        [Fact]
        public void FirstUploadInsertsEveryContactEncryptedAsNotEnrolled()
        {
            Db.Reset();
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"},{\"name\":\"Bob\",\"number\":\"03 654 321\"}]");
            Db.Tick();

            // With the MobilesConfig row from Reset (961, area 3, length 6), 03 123 456 is
            // expected as 961 + 3 + 123456, which is 9613123456. The number as uploaded is kept in
            // MobileNo.
            Assert.Equal(new[] { "Ann 03 123 456 9613123456 NotEnrolled", "Bob 03 654 321 9613654321 NotEnrolled" }, Stored());
            object[] row = Db.Rows("select MobileNo, FormattedMobileNo, DateCreated from Users_Registered_Contacts where Name = @p0", "Ann").Single();
            // A stored value equals a fresh encryption of the same text only because the AES key
            // and IV come from the key text alone.
            Assert.Equal(Aes.AesEncryptString("03 123 456", MobileKey), row[0]);
            Assert.Equal(Aes.AesEncryptString("9613123456", MobileKey), row[1]);
            // The test requires only that DateCreated is twelve digits; it fixes no layout beyond
            // that.
            Assert.Matches("^[0-9]{12}$", (string)row[2]);
        }

        [Fact]
        public void LaterUploadMarksMissingContactsRemovedAndInsertsNewOnes()
        {
            Db.Reset();
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"},{\"name\":\"Bob\",\"number\":\"03 654 321\"}]");
            Db.Tick();
            // Only the newest upload of a user above the read marker counts.
            Upload(5, "[{\"name\":\"Zed\",\"number\":\"03 999 999\"}]");
            // This upload has the higher ID, so Zed in the earlier one is never read. Ann stays,
            // Bob is missing and turns Removed, and Cy is new.
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"},{\"name\":\"Cy\",\"number\":\"03 111 222\"}]");
            Db.Tick();

            Assert.Equal(new[] { "Ann 03 123 456 9613123456 NotEnrolled", "Bob 03 654 321 9613654321 Removed", "Cy 03 111 222 9613111222 NotEnrolled" }, Stored());
        }

        [Fact]
        public void EmptyUploadMarksEveryStoredContactRemoved()
        {
            Db.Reset();
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"}]");
            Db.Tick();
            // An empty array still counts as an upload, so it marks everything stored for user 5
            // as Removed.
            Upload(5, "[]");
            Db.Tick();

            Assert.Equal(new[] { "Ann 03 123 456 9613123456 Removed" }, Stored());
        }

        [Fact]
        public void NumbersAreFormattedByMobilesConfigOrKeptWhenAllowedAndOtherwiseRejected()
        {
            Db.Reset();
            // The allow list holds encrypted numbers, so an entry only matches when it is
            // encrypted with the same key.
            Db.Execute("insert into User_AllowList (MobileNo) values (@p0)", Aes.AesEncryptString("4420794609", MobileKey));
            // Ann and Bob fit the MobilesConfig row. Cy's 12 fits nothing and is expected in an
            // ALERT. Dee's digits 4420794609 don't fit but are on the allow list, so they are kept
            // as they are.
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"},{\"name\":\"Bob\",\"number\":\"961 3 654 321\"},{\"name\":\"Cy\",\"number\":\"12\"},{\"name\":\"Dee\",\"number\":\"0044 2079 4609\"}]");
            Db.Tick();

            Assert.Equal(new[] { "Ann 03 123 456 9613123456 NotEnrolled", "Bob 961 3 654 321 9613654321 NotEnrolled", "Dee 0044 2079 4609 4420794609 NotEnrolled" }, Stored());
            Assert.Contains("12 is Invalid", Db.Logged("PROCESS", "ALERT"));
        }

        [Fact]
        public void ContactsWhoAreUsersBecomeEnrolled()
        {
            Db.Reset();
            // user_master is matched on the encrypted formatted number, so Bob (9613654321)
            // becomes Enrolled while Ann stays NotEnrolled.
            Db.Execute("insert into user_master (MobileNo) values (@p0)", Aes.AesEncryptString("9613654321", MobileKey));
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"},{\"name\":\"Bob\",\"number\":\"03 654 321\"}]");
            Db.Tick();

            Assert.Equal(new[] { "Ann 03 123 456 9613123456 NotEnrolled", "Bob 03 654 321 9613654321 Enrolled" }, Stored());
        }

        [Fact]
        public void ReadMarkersMoveToTheNewestUploadAndUserSoTheNextTickReadsNothing()
        {
            Db.Reset();
            Db.Execute("insert into user_master (MobileNo) values (@p0)", Aes.AesEncryptString("9613654321", MobileKey));
            Db.Execute("insert into user_master (MobileNo) values (@p0)", Aes.AesEncryptString("9613111222", MobileKey));
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"}]");
            Upload(6, "[{\"name\":\"Bob\",\"number\":\"03 654 321\"}]");
            // The first tick reads both uploads and moves the markers. The second must find
            // nothing and log No New Contacts exactly once.
            Db.Tick();
            Db.Tick();

            object[] markers = Db.Rows("select LastIDRead, LastUserIDRead from Contacts_Config").Single();
            Assert.Equal(Db.Rows("select max(ID) from Users_Contacts").Single()[0], markers[0]);
            // LastUserIDRead is expected to reach the highest UserID among the two user_master
            // rows inserted above.
            Assert.Equal(Db.Rows("select max(UserID) from user_master").Single()[0], markers[1]);
            Assert.Equal(new[] { "No New Contacts" }, Db.Logged("PROCESS", "ALERT"));
            Assert.Equal(2, Stored().Count);
        }

        [Fact]
        public void UploadThatIsNotJsonIsLoggedAsAnErrorAndTheServiceGoesOn()
        {
            Db.Reset();
            Upload(5, "not json");
            // The bad upload is read and fails. The next tick must still pick up the later upload,
            // so the marker has to move past the failed row.
            Db.Tick();
            Upload(5, "[{\"name\":\"Ann\",\"number\":\"03 123 456\"}]");
            Db.Tick();

            Assert.Single(Db.Logged("PROCESS", "ERROR"), d => d.StartsWith("Exception Message : "));
            Assert.Equal(new[] { "Ann 03 123 456 9613123456 NotEnrolled" }, Stored());
        }
    }
}
