// The library's one short example: dotnet run --project example -- <tenant> <client id> <secret> <content type>
using System;
using System.Collections.Generic;
using WebHook2019;

namespace WebHook2019Example
{
    public static class Program
    {
        private const string m_cstrManageURL = "https://manage.office.com";

        /// <summary>
        /// Exit codes are 2 for a wrong argument count, 1 when CheckCredential fails, and 0
        /// otherwise. Later failures are only printed, and an exception from any call ends the
        /// program unhandled.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("Usage: Example <tenant> <client id> <secret> <content type>");
                return 2;
            }
            string strTenant = args[0], strClientId = args[1], strSecret = args[2], strAuditType = args[3];
            string strErrMsg = "";

            CWebHook webHook = new CWebHook();
            // A failed check puts its reason in strErrMsg, which is printed before the run stops,
            // so no subscription is touched.
            bool bRetVal = webHook.CheckCredential(strTenant, strClientId, strSecret, strAuditType, m_cstrManageURL, ref strErrMsg);
            Console.WriteLine("CheckCredential: " + bRetVal + " " + strErrMsg);
            if (bRetVal == false)
            {
                return 1;
            }

            bRetVal = webHook.StartSubscription(strTenant, strClientId, strSecret, strAuditType, m_cstrManageURL, ref strErrMsg);
            Console.WriteLine("StartSubscription: " + bRetVal + " " + strErrMsg);
            // IsSubscriptionEnabled takes the management URL before the content type, the reverse
            // of StartSubscription's order.
            Console.WriteLine("IsSubscriptionEnabled: " + webHook.IsSubscriptionEnabled(strTenant, strClientId, strSecret, m_cstrManageURL, strAuditType));

            string strSubscryptionList = "";
            bRetVal = webHook.ListSubscription(strTenant, strClientId, strSecret, m_cstrManageURL, ref strSubscryptionList, ref strErrMsg);
            Console.WriteLine("ListSubscription: " + bRetVal + " " + strSubscryptionList + " " + strErrMsg);

            Console.WriteLine("RetrieveContent:");
            // The two empty strings give no time window, so all available content is asked for.
            // The tests show that RetrieveContent throws, rather than returning, when the
            // subscription is not enabled, so a failed start above ends the program here.
            Console.WriteLine(webHook.RetrieveContent(strTenant, strClientId, strSecret, strAuditType, "", "", m_cstrManageURL));

            webHook.StopSubscription(strTenant, strClientId, strSecret, strAuditType, m_cstrManageURL);
            Console.WriteLine("StopSubscription: subscription stopped");

            // Each tuple holds display name, mail address and user id, in that order.
            List<Tuple<string, string, string>> mailboxList = new List<Tuple<string, string, string>>();
            string strMailboxErrMsg = "";
            // Uses the same tenant and app but no management URL or content type, and keeps its
            // own error string.
            bRetVal = new CMailboxEnumerator().GetMailboxList(strTenant, strClientId, strSecret, ref mailboxList, ref strMailboxErrMsg);
            Console.WriteLine("GetMailboxList: " + bRetVal + " " + strMailboxErrMsg);
            foreach (Tuple<string, string, string> mailbox in mailboxList)
            {
                Console.WriteLine("  " + mailbox.Item1 + " <" + mailbox.Item2 + "> " + mailbox.Item3);
            }
            return 0;
        }
    }
}
