using System.IO;
using DradaTo.Components.Pureiblocker.BrowserHelper;
using DradaTo.Components.Pureiblocker.Configuration;
using StandIns;
using Xunit;

namespace Pureiblocker.Tests {
    public class BrowserHelperTests {
        /// <summary>
        /// Makes the loaded configuration the global one before changing it, re-parses the details
        /// and saves them, so code in this process and a fresh Load of the file see the same
        /// values.
        /// </summary>
        private static LocalConfig SaveDetails(bool bProtection, params string[] asDetails) {
            ConfigManager config = ConfigManager.Load();
            ConfigManager.GlobalConfiguration = config;
            LocalConfig local = config.CurrentUser.Config;
            local.PersonalDataProtection = bProtection;
            local.PersonalDetails.Clear();
            local.PersonalDetails.AddRange(asDetails);
            local.UpdatePersonalInformation();
            config.Save();
            return local;
        }

        [Fact]
        public void CompletedPageGetsTheDetailsCheckEvery100MsWhenProtectionIsOn() {
            // The Filter reads the configuration from its fixed place, as it does in Internet Explorer.
            string sFile = ConfigManager.Load().Filename;
            byte[] abSaved = File.ReadAllBytes(sFile);
            try {
                SaveDetails(true, "alice@example.org", "1234567812345678", "\"Bob Smith\"@example.org");
                ExplorerHost browser = new ExplorerHost();
                Filter filter = new Filter();
                // SetSite returns 0 both when attaching and when detaching.
                Assert.Equal(0, filter.SetSite(browser));

                browser.CompletePage(new object(), "http://www.example.com/frame.html");
                Assert.Empty(browser.Intervals);
                browser.CompletePage(null, "http://www.example.com/");
                string sInterval = Assert.Single(browser.Intervals);
                Assert.StartsWith("100 ms, javascript: ", sInterval);
                // Each parsed detail is matched upper-cased against both input values and page
                // text; "5678" is one of the four-digit groups the card number is split into.
                foreach (string sEntry in new[] { "ALICE@EXAMPLE.ORG", "1234567812345678", "5678" }) {
                    Assert.Contains("document.all.tags(\"INPUT\");\r\nfor(var __PIB__iIndex = 0; __PIB__iIndex < __PIB__oInputList.length; __PIB__iIndex++)\r\n{\r\nif(__PIB__oInputList[__PIB__iIndex].value.toUpperCase().indexOf(\"" + sEntry + "\")", sInterval);
                    Assert.Contains("innerText.toUpperCase().indexOf(\"" + sEntry + "\")", sInterval);
                }
                // A quote in a detail is written escaped, so the script stays whole.
                Assert.Contains("value.toUpperCase().indexOf(\"\\\"BOB SMITH\\\"@EXAMPLE.ORG\")", sInterval);

                // The count staying at one after each later completion shows that neither
                // switched-off protection nor a Filter detached by SetSite(null) schedules
                // anything more.
                SaveDetails(false, "alice@example.org");
                browser.CompletePage(null, "http://www.example.com/");
                Assert.Single(browser.Intervals);

                Assert.Equal(0, filter.SetSite(null));
                SaveDetails(true, "alice@example.org");
                browser.CompletePage(null, "http://www.example.com/");
                Assert.Single(browser.Intervals);
            } finally {
                File.WriteAllBytes(sFile, abSaved);
            }
        }

        [Fact]
        public void PersonalDetailsAreParsedAsCardNumbersPhoneNumbersAndEmailAddresses() {
            ConfigManager.GlobalConfiguration = ConfigManager.Load(TestConfig.NewPath());
            LocalConfig local = ConfigManager.GlobalConfiguration.CurrentUser.Config;
            local.PersonalDetails.AddRange(new[] { "1234567812345678", "01632960123", "Bob@Example.org", "just words" });
            local.UpdatePersonalInformation();
            // The second call must give the same list as the first, so parsing rebuilds
            // PersonalDetailsParsed rather than adding to it. Traced through the expected list:
            // the card number gives itself and its four 4-digit groups, repeats included. The
            // phone number gives itself, a form with +44 in place of the leading 0, that form and
            // the local number each with a space before the last six digits, and those six digits
            // alone. The address is only upper-cased, and "just words" gives nothing.
            local.UpdatePersonalInformation();
            Assert.Equal(new[] {
                "1234567812345678", "1234", "5678", "1234", "5678",
                "01632960123", "+441632960123", "+441632 960123", "01632 960123", "960123",
                "BOB@EXAMPLE.ORG" }, local.PersonalDetailsParsed);
        }
    }
}
