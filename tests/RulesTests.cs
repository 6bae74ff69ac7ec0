/*
 * Checks rules that need no database: the AES helper's round trip and fixed output,
 * ContactJsonExtension.Except matching on name and number together, and the installer's settings.
 * The class has no Collection attribute, so these tests may run alongside the database ones.
 */
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using ralteNex.Models;
using Xunit;

namespace ralteNex.Tests
{
    public class RulesTests
    {
        [Fact]
        public void AesRoundTripsAndGivesTheSameCipherTextForTheSameText()
        {
            AESEncDecryption aes = new AESEncDecryption();
            string cipher = aes.AesEncryptString("9613123456", "MOBILE_NUMBER_KEY_PLACEHOLDER");

            Assert.NotEqual("9613123456", cipher);
            // The same text and key give the same cipher text because the IV is derived from the
            // key. A different key changes it.
            Assert.Equal(cipher, aes.AesEncryptString("9613123456", "MOBILE_NUMBER_KEY_PLACEHOLDER"));
            Assert.NotEqual(cipher, aes.AesEncryptString("9613123456", "another key"));
            Assert.Equal("9613123456", aes.AesDecryptString(cipher, "MOBILE_NUMBER_KEY_PLACEHOLDER"));
        }

        [Fact]
        public void ExceptMatchesOnlyWhenNameAndNumberAreBothEqual()
        {
            List<ContactJson> stored = new List<ContactJson>
            {
                new ContactJson { name = "Ann", number = "03 123 456" },
                new ContactJson { name = "Bob", number = "03 654 321" },
                new ContactJson { name = "Cy", number = "03 111 222" },
            };
            List<ContactJson> uploaded = new List<ContactJson>
            {
                new ContactJson { name = "Ann", number = "03 123 456" },
                new ContactJson { name = "Robert", number = "03 654 321" },
                new ContactJson { name = "Cy", number = "03 111 333" },
            };

            // Ann matches in both fields and drops out. Bob shares only the number and Cy only the
            // name, so both count as missing from the upload.
            Assert.Equal(new[] { "Bob", "Cy" }, ContactJsonExtension.Except(stored, uploaded).Select(c => c.name));
        }

        [Fact]
        public void InstallerInstallsServiceRalteNexUnderLocalSystem()
        {
            ProjectInstaller installer = new ProjectInstaller();

            // Exactly one ServiceInstaller and one ServiceProcessInstaller must exist, or Single
            // throws.
            Assert.Equal("ralteNex", installer.Installers.OfType<ServiceInstaller>().Single().ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
