using System;
using System.Net.Http;
using Xunit;

namespace WebHook2019.Tests
{
    // The tenant and apps of stubs/data.json; these tests run against the stand-ins (stubs/run.sh).
    internal static class StandIn
    {
        public const string Tenant = "contoso.onmicrosoft.com";
        public const string ClientId = "5b1d4e6a-0c3f-4a8e-9d21-7f6c2b8a1e01";
        public const string Secret = "stand-in-secret-1";
        /// <summary>
        /// Signs in like ClientId, but the tests expect its requests to the feed and users hosts to
        /// be refused.
        /// </summary>
        public const string UngrantedClientId = "9e2a7c40-61d5-4f3b-8a0e-3c5d7b9f2e02";
        public const string UngrantedSecret = "stand-in-secret-2";
        public const string ManageURL = "https://manage.office.com";
    }

    public class CWebHookTests
    {
        private readonly CWebHook m_webHook = new CWebHook();

        [Fact]
        public void CheckCredentialWrongSecretPassesFromCacheUntilClearAuthContextTokenCache()
        {
            string strErrMsg = "";
            Assert.True(m_webHook.CheckCredential(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.Exchange", StandIn.ManageURL, ref strErrMsg));
            Assert.Equal("", strErrMsg);
            // A wrong secret still passes because the library answers from the token cached by the
            // call above.
            Assert.True(m_webHook.CheckCredential(StandIn.Tenant, StandIn.ClientId, "wrong", "Audit.Exchange", StandIn.ManageURL, ref strErrMsg));

            m_webHook.ClearAuthContextTokenCache();
            Assert.False(m_webHook.CheckCredential(StandIn.Tenant, StandIn.ClientId, "wrong", "Audit.Exchange", StandIn.ManageURL, ref strErrMsg));
            Assert.Equal("Failed to connect. Make sure you are connected to internet and tenant name and credentials are correct.", strErrMsg);
        }

        [Fact]
        public void StartListAndStopSubscription()
        {
            string strErrMsg = "", strList = "", strList2 = "";
            Assert.True(m_webHook.StartSubscription(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.Exchange", StandIn.ManageURL, ref strErrMsg));
            Assert.Equal("", strErrMsg);
            Assert.True(m_webHook.IsSubscriptionEnabled(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, StandIn.ManageURL, "Audit.Exchange"));

            m_webHook.ListSubscription(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, StandIn.ManageURL, ref strList);
            Assert.Contains("{\"contentType\":\"Audit.Exchange\",\"status\":\"enabled\",\"webhook\":null}", strList);
            Assert.True(m_webHook.ListSubscription(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, StandIn.ManageURL, ref strList2, ref strErrMsg));
            Assert.Equal(strList, strList2);

            m_webHook.StopSubscription(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.Exchange", StandIn.ManageURL);
            // Stopping keeps the entry with status disabled rather than removing it, and that
            // status reads as not enabled.
            Assert.False(m_webHook.IsSubscriptionEnabled(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, StandIn.ManageURL, "Audit.Exchange"));
        }

        [Fact]
        public void RetrieveContentReturnsEveryRecordOfEveryPageIndentedOnceEnabled()
        {
            string strErrMsg = "";
            Assert.Equal("Bad Request", Assert.Throws<HttpRequestException>(() => m_webHook.RetrieveContent(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.SharePoint", "", "", StandIn.ManageURL)).Message);
            Assert.ThrowsAny<Exception>(() => m_webHook.RetrieveContent("fabrikam.onmicrosoft.com", StandIn.ClientId, StandIn.Secret, "Audit.SharePoint", "", "", StandIn.ManageURL));

            Assert.True(m_webHook.StartSubscription(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.SharePoint", StandIn.ManageURL, ref strErrMsg));
            string strContent = m_webHook.RetrieveContent(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.SharePoint", "", "", StandIn.ManageURL);
            string strWindow = m_webHook.RetrieveContent(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.SharePoint", "2026-12-02T09:00:00", "2026-12-02T12:00:00", StandIn.ManageURL);
            // Stopped before the assertions, so Audit.SharePoint is disabled again even if one of
            // them fails.
            m_webHook.StopSubscription(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.SharePoint", StandIn.ManageURL);

            Assert.Contains("\"Id\": \"sp-rec-3\"", strWindow);
            Assert.Contains("\"Id\": \"sp-rec-4\"", strWindow);
            Assert.DoesNotContain("sp-rec-2", strWindow);
            Assert.DoesNotContain("sp-rec-5", strWindow);

            for (int i = 1; i <= 5; i++)
            {
                // Four spaces of indent mean each record sits inside the top-level array of the
                // prettified output, and all five records from every page are expected. The
                // leading \n also matches a \r\n line end.
                Assert.Contains("\n    \"Id\": \"sp-rec-" + i + "\",", strContent);
            }
            Assert.DoesNotContain("ex-rec-", strContent);
        }

        [Fact]
        public void StartSubscriptionAndListSubscriptionGiveTheLibrarysMessages()
        {
            string strErrMsg = "", strList = "";
            Assert.False(m_webHook.StartSubscription(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, "Audit.Unknown", StandIn.ManageURL, ref strErrMsg));
            Assert.Equal("Make sure you have selected the correct subscription type.", strErrMsg);

            Assert.False(m_webHook.StartSubscription(StandIn.Tenant, StandIn.UngrantedClientId, StandIn.UngrantedSecret, "Audit.Exchange", StandIn.ManageURL, ref strErrMsg));
            Assert.Equal("Credentials validated but provided Client ID is not authorized to enable webhook for selected subscription type.", strErrMsg);

            Assert.False(m_webHook.ListSubscription(StandIn.Tenant, StandIn.UngrantedClientId, StandIn.UngrantedSecret, StandIn.ManageURL, ref strList, ref strErrMsg));
            Assert.Equal("Unauthorized", strErrMsg);
        }
    }
}
