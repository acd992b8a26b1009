using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace WebHook2019.Tests
{
    public class CMailboxEnumeratorTests
    {
        private readonly CMailboxEnumerator m_enumerator = new CMailboxEnumerator();

        [Fact]
        public void CheckCredentialAcceptsTheRightSecret()
        {
            string strErrMsg = "";
            Assert.True(m_enumerator.CheckCredential(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, ref strErrMsg));
            Assert.Equal("", strErrMsg);
        }

        [Fact]
        public void GetMailboxListReadsEveryPageAndLeavesOutUsersWithoutMail()
        {
            var mailboxList = new List<Tuple<string, string, string>>();
            string strErrMsg = "";
            Assert.True(m_enumerator.GetMailboxList(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, ref mailboxList, ref strErrMsg));
            // Four names out of the five users that FillAllUserInformation returns: the one whose
            // mail is null is left out, and the service's order is kept.
            Assert.Equal(new[] { "Adele Vance", "Bob Kelly", "Carol Diaz", "Dan Guest" }, mailboxList.Select(m => m.Item1));
            // Tuple order is display name, mail, id, and the guest user is listed like the
            // members.
            Assert.Equal(Tuple.Create("Dan Guest", "dan@fabrikam.com", "a1f0c3d2-0005-4e5f-9a8b-000000000005"), mailboxList[3]);
        }

        [Fact]
        public void GetMailboxListWithoutTheRightGivesTheReason()
        {
            var mailboxList = new List<Tuple<string, string, string>>();
            string strErrMsg = "";
            Assert.False(m_enumerator.GetMailboxList(StandIn.Tenant, StandIn.UngrantedClientId, StandIn.UngrantedSecret, ref mailboxList, ref strErrMsg));
            Assert.Equal("Forbidden", strErrMsg);
            Assert.Empty(mailboxList);
        }

        [Fact]
        public void FillAllUserInformationFillsEveryFieldFromEveryPage()
        {
            var mailboxInfoList = new List<CMailboxInfo>();
            m_enumerator.FillAllUserInformation(StandIn.Tenant, StandIn.ClientId, StandIn.Secret, ref mailboxInfoList);

            Assert.Equal(5, mailboxInfoList.Count);
            CMailboxInfo adele = mailboxInfoList[0];
            Assert.Equal(new[] { "Adele Vance", "Adele", "Retail Manager", "adele@contoso.onmicrosoft.com", "+1 425 555 0109", "18/2111", "en-US", "Vance", "adele@contoso.onmicrosoft.com", "a1f0c3d2-0001-4e5f-9a8b-000000000001", "Member" },
                new[] { adele.DisplayName, adele.GivenName, adele.JobTitle, adele.Mail, adele.MobilePhone, adele.OfficeLocation, adele.PreferredLanguage, adele.Surname, adele.UserPrincipalName, adele.Id, adele.UserType });
            Assert.Null(mailboxInfoList[2].Mail);
            Assert.Equal("Guest", mailboxInfoList[4].UserType);

            var failedList = new List<CMailboxInfo>();
            // This method throws HttpRequestException with the reason phrase, where GetMailboxList
            // returns false.
            Assert.Equal("Forbidden", Assert.Throws<HttpRequestException>(() => m_enumerator.FillAllUserInformation(StandIn.Tenant, StandIn.UngrantedClientId, StandIn.UngrantedSecret, ref failedList)).Message);
            Assert.ThrowsAny<Exception>(() => m_enumerator.FillAllUserInformation("fabrikam.onmicrosoft.com", StandIn.ClientId, StandIn.Secret, ref failedList));
            Assert.Empty(failedList);
        }
    }
}
