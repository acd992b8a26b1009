/*
 * Lists the users of a directory through Microsoft Graph, using app-only credentials that ADAL
 * exchanges for a bearer token. A nested delegating handler gets the token synchronously in its
 * constructor and puts it on each request it forwards. CheckCredential keeps one such handler in a
 * field just to test the credentials, while the two listing methods each wrap a new handler in
 * their own HttpClient. The listing methods follow @odata.nextLink page by page, block on every
 * call, and append to a list the caller supplies. GetMailboxList reports failure through a bool
 * and an error string, whereas FillAllUserInformation lets the exception reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using System.Net;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace WebHook2019
{
    public class CMailboxEnumerator
    {
        /// <summary>
        /// Handler whose bearer header is fixed when it is constructed and is never recomputed
        /// afterwards, so every request sent through one instance carries the same token.
        /// </summary>
        public class OAuthMessageHandler : DelegatingHandler
        {
            private AuthenticationHeaderValue authHeader;

            public string m_strAccessToken;

            public OAuthMessageHandler(string tenantId, string clientId, string secret, HttpMessageHandler innerHandler, string strUrl, bool bGraph = false)
                        : base(innerHandler)
            {
                // The authority is login.windows.net followed by the tenant, and the false
                // argument turns off ADAL's authority validation.
                var authenticationContext = new AuthenticationContext("https://login.windows.net/" + tenantId, false);
                var clientCred = new ClientCredential(clientId, secret);

                AuthenticationResult authenticationResult = null;
                if (bGraph == true)
                {
                    // Wait blocks the constructor until the token arrives, and running the call on
                    // the thread pool keeps it off the caller's synchronization context. If
                    // acquisition fails, Wait throws an AggregateException, so this constructor
                    // never completes without a result.
                    Task.Run(async () => authenticationResult = await authenticationContext.AcquireTokenAsync("https://graph.microsoft.com", clientCred)).Wait();
                }
                else
                {
                    Task.Run(async () => authenticationResult = await authenticationContext.AcquireTokenAsync("https://" + strUrl, clientCred)).Wait();
                }

                m_strAccessToken = authenticationResult.AccessToken;

                authHeader = new AuthenticationHeaderValue("Bearer", m_strAccessToken);
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                // Any Authorization header already set on the request is replaced.
                request.Headers.Authorization = authHeader;

                return base.SendAsync(request, cancellationToken);
            }
        }

        /// <summary>
        /// Holds the handler from the latest CheckCredential call, which disposes it and replaces
        /// it on each call. The listing methods do not use it.
        /// </summary>
        private        OAuthMessageHandler  messageHandler;
        private const string                m_cstrCredCheckErrMsg = "Failed to connect. Make sure you are connected to internet and tenant name and credentials are correct.";

        /// <summary>
        /// Returns true only when a non-empty Graph token is obtained. On failure, strErrMsg
        /// receives either the fixed message or the exception's message, and on success it is left
        /// unchanged.
        /// </summary>
        public bool CheckCredential(string tenantId, string clientId, string secret, ref string strErrMsg)
        {
            bool bRetVal = false;

            try
            {
                messageHandler?.Dispose();
                messageHandler = new OAuthMessageHandler(tenantId, clientId, secret, new HttpClientHandler(), "", true);
                if (String.IsNullOrEmpty(messageHandler.m_strAccessToken) == true)
                {
                    strErrMsg = m_cstrCredCheckErrMsg;
                }
                else
                {
                    bRetVal = true;
                }
            }
            catch (Exception ex)
            {
                strErrMsg = ex.Message;
            }

            return bRetVal;
        }

        /// <summary>
        /// Collects a (displayName, mail, id) triple for each user whose mail is not null, across
        /// every page. Returns false at the first non-success status, with the reason phrase, or at
        /// any exception, with its message. Triples added before the failure stay in strList.
        /// </summary>
        public bool GetMailboxList(string tenantId, string clientId, string secret, ref List<Tuple<string, string, string>> strList, ref string rstrErrMsg)
        {
            bool bRetVal = true;

            try
            {
                using (HttpClient client = new HttpClient(new OAuthMessageHandler(tenantId, clientId, secret, new HttpClientHandler(), "", true)))
                {
                    client.BaseAddress = new Uri("https://graph.microsoft.com");
                    // The two-minute timeout applies to each page request separately.
                    client.Timeout = new TimeSpan(0, 2, 0);
                    string strUrl = "https://graph.microsoft.com/v1.0/users";

                    // strUrl is cleared before each send, so a page that has no @odata.nextLink
                    // property ends the loop.
                    while (strUrl != "")
                    {
                        using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("GET"), strUrl);
                        strUrl = "";

                        // ResponseHeadersRead returns as soon as the headers arrive, and the body
                        // is read below. Result blocks until then.
                        using var response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result;
                        if (response.IsSuccessStatusCode == true)
                        {
                            Stream responseStream = response.Content.ReadAsStreamAsync().Result;
                            using StreamReader streamReader = new StreamReader(responseStream);

                            // The body is parsed as a JSON object, and enumerating it yields
                            // properties whose Name and Value are read dynamically.
                            dynamic objResult = JsonConvert.DeserializeObject(streamReader.ReadToEnd());

                            foreach (var obj in objResult)
                            {
                                try
                                {
                                    string strItemName = obj.Name;
                                    if (strItemName == "@odata.nextLink")
                                    {
                                        strUrl = obj.Value;
                                    }
                                    if (strItemName == "value")
                                    {
                                        // The value array is serialized back to text and parsed
                                        // again. A user that lacks mail, id or displayName gives
                                        // null for that field.
                                        dynamic objUserList = JsonConvert.DeserializeObject(obj.Value.ToString());
                                        foreach (var objUser in objUserList)
                                        {
                                            string strMail = objUser.mail;
                                            string strId = objUser.id;
                                            string strDisplayName = objUser.displayName;
                                            // Users without a mail address, such as accounts with
                                            // no mailbox, are left out.
                                            if (strMail != null)
                                            {
                                                strList.Add(new System.Tuple<string, string, string>(strDisplayName, strMail, strId));
                                            }
                                        }
                                    }
                                }
                                catch (Exception )
                                {
                                } 
                            }
                        }
                        else
                        {
                            bRetVal = false;
                            rstrErrMsg = response.ReasonPhrase;
                            // Paging stops at the first page that fails.
                            break;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                bRetVal = false;
                rstrErrMsg = ex.Message;
            }

            return bRetVal;
        }

        /// <summary>
        /// Adds one CMailboxInfo per user on every page, including users without mail. A
        /// non-success status throws HttpRequestException carrying the reason phrase, and that
        /// exception reaches the caller, with entries from earlier pages already added to
        /// rMailboxInfoList.
        /// </summary>
        public void FillAllUserInformation(string tenantId, string clientId, string secret, ref List<CMailboxInfo> rMailboxInfoList)
        {
            try
            {
                using (HttpClient client = new HttpClient(new OAuthMessageHandler(tenantId, clientId, secret, new HttpClientHandler(), "", true)))
                {
                    client.BaseAddress = new Uri("https://graph.microsoft.com");
                    client.Timeout = new TimeSpan(0, 2, 0);
                    // $select limits each returned user to the properties copied into CMailboxInfo
                    // below.
                    string strUrl = "https://graph.microsoft.com/v1.0/users?$select=userType,businessPhones,displayName,givenName,jobTitle,mail,mobilePhone,officeLocation,preferredLanguage,surname,userPrincipalName,id";

                    while (strUrl != "")
                    {
                        using HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("GET"), strUrl);
                        strUrl = "";

                        using var response = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result;
                        if (response.IsSuccessStatusCode == false)
                        {
                            throw new HttpRequestException(response.ReasonPhrase);
                        }

                        Stream responseStream = response.Content.ReadAsStreamAsync().Result;
                        using StreamReader streamReader = new StreamReader(responseStream);

                        dynamic objResult = JsonConvert.DeserializeObject(streamReader.ReadToEnd());

                        foreach (var obj in objResult)
                        {
                            // An exception while handling one top-level property is discarded.
                            // Users that follow a failing one within the same page are skipped,
                            // but the loop still moves on to the next page if a nextLink was read.
                            try
                            {
                                string strItemName = obj.Name;
                                if (strItemName == "@odata.nextLink")
                                {
                                    strUrl = obj.Value;
                                }
                                if (strItemName == "value")
                                {
                                    dynamic objUserList = JsonConvert.DeserializeObject(obj.Value.ToString());
                                    foreach (var objUser in objUserList)
                                    {
                                        CMailboxInfo mb = new CMailboxInfo();

                                        mb.DisplayName       = objUser.displayName;
                                        mb.GivenName         = objUser.givenName;
                                        mb.JobTitle          = objUser.jobTitle;
                                        mb.Mail              = objUser.mail;
                                        mb.MobilePhone       = objUser.mobilePhone;
                                        mb.OfficeLocation    = objUser.officeLocation;
                                        mb.PreferredLanguage = objUser.preferredLanguage;
                                        mb.Surname           = objUser.surname;
                                        mb.UserPrincipalName = objUser.userPrincipalName;
                                        mb.Id                = objUser.id;
                                        mb.UserType          = objUser.userType;
                                        
                                        rMailboxInfoList.Add(mb);
                                    }
                                }
                            }
                            catch (Exception )
                            {
                            }
                        }
                        // This runs once per page, not once at the end.
                        Console.WriteLine("Processing completed");
                    }
                }
            }
            catch (Exception )
            {
                // A bare throw rethrows the original exception with its stack trace intact.
                throw;
            }
        }

    }
}
