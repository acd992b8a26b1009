/*
 * Calls the Office 365 Management Activity API: it starts, stops and lists feed subscriptions and
 * downloads audit content for a tenant. Every operation first builds a new OAuthMessageHandler,
 * whose constructor blocks while it gets an app-only token from Azure AD with the client id and
 * secret. The handler then stamps that token as a Bearer header on each request sent through an
 * HttpClient wrapping it. The handler is stored in messageHandler, so ClearAuthContextTokenCache
 * always acts on the one from the most recent call. All HTTP work blocks on Wait or .Result. Raw
 * failure texts are mapped to friendlier messages in CheckCredential and StartSubscription.
 */
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Newtonsoft.Json;  // Install-Package Newtonsoft.Json
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace WebHook2019
{
    public class CWebHook
    {
        /// <summary>
        /// Replaced by every operation that authenticates, so it holds the handler, and with it the
        /// authentication context, of the latest call only.
        /// </summary>
        private OAuthMessageHandler messageHandler;

        /// <summary>
        /// The m_cstrSys... texts are compared with exception messages or HTTP reason phrases, and
        /// each match is swapped for the user-facing m_cstrErrtoShow... text, or for this message.
        /// </summary>
        private const string m_cstrCredCheckErrMsg = "Failed to connect. Make sure you are connected to internet and tenant name and credentials are correct.";
        /// <summary>
        /// Prefix of an AggregateException message, which Wait and .Result throw when the awaited
        /// work fails. It is matched with StartsWith, so any wrapped failure, such as a failed
        /// token request, becomes the credential-check message.
        /// </summary>
        private const string m_cstrSysErrToChange = "One or more errors occurred.";
        /// <summary>
        /// Matched by exact equality, not as a prefix. A 400 response's reason phrase is "Bad
        /// Request", which this catches.
        /// </summary>
        private const string m_cstrSysErrWrongSubscription = "Bad Request";
        private const string m_cstrErrtoShowWrongSubscription = "Make sure you have selected the correct subscription type.";
        private const string m_cstrSysErrUnauthorized = "Unauthorized";
        private const string m_cstrErrtoShowUnauthorized = "Credentials validated but provided Client ID is not authorized to enable webhook for selected subscription type."; 


        ~CWebHook()
        {
             
        }

        /// <summary>
        /// The Authorization header is fixed for the handler's whole lifetime, because the token is
        /// fetched once, in the constructor. Getting a new token means building a new handler, and
        /// each operation below does that.
        /// </summary>
        public class OAuthMessageHandler : DelegatingHandler
        {
            private AuthenticationHeaderValue authHeader;
            /// <summary>
            /// Public so CheckCredential can test it for emptiness right after construction.
            /// </summary>
            public string m_strAccessToken;

            //params for Azure AD authentication
            private AuthenticationContext m_authenticationContext;

            /// <summary>
            /// Construction itself contacts Azure AD. Failures surface here as an
            /// AggregateException from Wait, before any API request is sent.
            /// </summary>
            public OAuthMessageHandler(string tenantId,
                                          string clientId,
                                          string secret,
                                          HttpMessageHandler innerHandler,
                                          string substryptionTypeURL)
                : base(innerHandler)
            {

                // The authority is login.windows.net plus the tenant id. Passing true asks ADAL to
                // validate that authority.
                m_authenticationContext = new AuthenticationContext("https://login.windows.net/" + tenantId, true);
                ClientCredential clientCred = new ClientCredential(clientId, secret);
                AuthenticationResult authenticationResult = null;
                // The await runs inside Task.Run, so its continuation does not need the caller's
                // synchronization context, and blocking that context with Wait cannot deadlock.
                // substryptionTypeURL serves as the token's resource.
                Task.Run(async () => authenticationResult = await m_authenticationContext.AcquireTokenAsync(substryptionTypeURL, clientCred)).Wait();
                m_strAccessToken =  authenticationResult.AccessToken;
                authHeader = new AuthenticationHeaderValue("Bearer", m_strAccessToken);

            }

            /// <summary>
            /// Clears the tokens cached by this context, so a later AcquireTokenAsync using that
            /// cache must go back to Azure AD. The header already built in this handler keeps the
            /// old token.
            /// </summary>
            public void ClearAuthContextTokenCache()
            {
                if (m_authenticationContext != null)
                {
                    m_authenticationContext.TokenCache.Clear();
                }
            }



            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
            {
                // Overwrites any Authorization header already on the request.
                request.Headers.Authorization = authHeader;
                return base.SendAsync(request, cancellationToken);
            }
        }

        //check login credentials
        public bool CheckCredential(String tenantId,
                                          String clientId,
                                          String secret,
                                          String AuditType, 
                                          String substryptionTypeURL ,
                                          ref string strErrMsg)
        {
            // Success means only that building the handler produced a non-empty token. No API
            // request is sent.
            bool bSuccess = false;
             
            try
            {
              
                messageHandler =
                  new OAuthMessageHandler(tenantId,
                               clientId,
                               secret,
                               new HttpClientHandler(), substryptionTypeURL);

                if(String.IsNullOrEmpty(messageHandler.m_strAccessToken))
                {
                    strErrMsg = m_cstrCredCheckErrMsg;
                }
                else
                {
                    bSuccess = true;
                }

                   
               
            }
            catch (Exception ex)
            {
                // Kept raw here and translated by the remapping below.
                strErrMsg = ex.Message; 
            }

            // Remapping runs after the try block, so it covers both the caught exception text and
            // the empty-token message, which matches none of the checks and passes through.
            // strErrMsg is not reset in this method, so on success the caller's incoming value
            // also goes through here; ?. copes with it being null.
            if (strErrMsg?.StartsWith(m_cstrSysErrToChange) == true)
            {
                strErrMsg = m_cstrCredCheckErrMsg;
            }
            else if (m_cstrSysErrWrongSubscription == strErrMsg)
            {
                strErrMsg = m_cstrErrtoShowWrongSubscription;
            }
            else if (m_cstrSysErrUnauthorized == strErrMsg)
            {
                strErrMsg = m_cstrErrtoShowUnauthorized;
            }

            return bSuccess;
        }

        /// <summary>
        /// Does nothing until some operation has created a handler.
        /// </summary>
        public void ClearAuthContextTokenCache()
        {
              
                
            if(messageHandler != null)
            {
                messageHandler.ClearAuthContextTokenCache(); 
            }
        }


        /// <summary>
        /// POSTs to .../subscriptions/start for AuditType with a freshly authenticated handler.
        /// Returns true only for a 2xx status; otherwise strErrMsg gets the reason phrase or
        /// exception message, remapped.
        /// </summary>
        public bool StartSubscription(String tenantId,
                                          String clientId,
                                          String secret,
                                          String AuditType,
                                          String substryptionTypeURL,
                                          ref string strErrMsg)
        {

            bool bSuccess = false;

            try
            {

                // Reset first, so a successful call returns an empty message and the remapping
                // below never sees a value left over from the caller.
                strErrMsg = "";

                  messageHandler =
                  new OAuthMessageHandler(tenantId,
                               clientId,
                               secret,
                               new HttpClientHandler(), 
                               substryptionTypeURL);

           
                using (var client = new HttpClient(messageHandler))
                {
                    client.BaseAddress = new Uri (substryptionTypeURL) ;
                    // Both the token fetch and this request run on a new handler and client for
                    // every call.
                    client.Timeout = new TimeSpan(0, 2, 0); //2 minutes

                    var requestpath = "/api/v1.0/" + tenantId + "/activity/feed/subscriptions/start?contentType=" + AuditType;
                    var request = new HttpRequestMessage(new HttpMethod("POST"), requestpath) ;
                    // ResponseHeadersRead returns once the headers arrive. Only the status and
                    // reason phrase are used, so the body is never read.
                    var task = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead) ;
                    HttpResponseMessage response = task.Result;
 
                    if (response.IsSuccessStatusCode)
                    {
                        Console.WriteLine("Processing completed");
                        bSuccess = true;
                    }
                    else
                    {
                        // For example, a 400 gives "Bad Request", remapped to the
                        // subscription-type hint, and a 401 gives "Unauthorized", remapped to the
                        // not-authorized text.
                        strErrMsg = response.ReasonPhrase;
                    }

                    
                }
                
            }
            catch (Exception ex)
            {
                strErrMsg = ex.Message; 
            }

            if (strErrMsg?.StartsWith(m_cstrSysErrToChange) == true)
            {
                strErrMsg = m_cstrCredCheckErrMsg;
            }
            else if (m_cstrSysErrWrongSubscription == strErrMsg)
            {
                strErrMsg = m_cstrErrtoShowWrongSubscription;
            }
            else if (m_cstrSysErrUnauthorized == strErrMsg)
            {
                strErrMsg = m_cstrErrtoShowUnauthorized;
            }

            return bSuccess;
        }



        /// <summary>
        /// Same request shape as StartSubscription, but against .../stop, and it reports nothing. A
        /// non-success status is ignored, and exceptions from the token request or the POST
        /// propagate to the caller.
        /// </summary>
        public void StopSubscription(String tenantId,
                                          String clientId,
                                          String secret,
                                          String AuditType, 
                                          String substryptionTypeURL)
        {

            messageHandler =
              new OAuthMessageHandler(tenantId,
                           clientId,
                           secret,
                           new HttpClientHandler() ,
                           substryptionTypeURL);


            using (var client = new HttpClient(messageHandler))
            {
                client.BaseAddress = new Uri(substryptionTypeURL);
                client.Timeout = new TimeSpan(0, 2, 0); //2 minutes

                var requestpath = "/api/v1.0/" + tenantId + "/activity/feed/subscriptions/stop?contentType=" + AuditType;
                var request = new HttpRequestMessage(new HttpMethod("POST"), requestpath);
                var task = client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                HttpResponseMessage response = task.Result;
 
                if (response.IsSuccessStatusCode)
                {
                    Console.WriteLine("Processing completed");
                }

            }
        }

        /// <summary>
        /// Decides by substring search in the raw list JSON rather than by parsing it. For
        /// strAuditType X the searched text is X","status":"enabled",, so it matches only when the
        /// contentType value is directly followed by an enabled status with no whitespace. If the
        /// list request fails, the string stays empty and the result is false.
        /// </summary>
        public bool IsSubscriptionEnabled(String tenantId,
                                          String clientId,
                                          String secret,
                                          String substryptionTypeURL,
                                          string strAuditType )
        {
            string strSubscryptionList = "";
            ListSubscription(tenantId, clientId, secret, substryptionTypeURL, ref strSubscryptionList);
            // The text must end with the comma after "enabled", so the status must be followed by
            // another property.
            string strAppendCheck = strAuditType + "\",\"status\":\"enabled\",";
            return strSubscryptionList.Contains(strAppendCheck);
        }


        /// <summary>
        /// Returns the raw response body through strSubscryptionList. On a non-success status that
        /// argument keeps its incoming value and nothing signals the failure; exceptions propagate.
        /// </summary>
        public void ListSubscription(String tenantId,
                                        String clientId,
                                        String secret,                                          
                                        String substryptionTypeURL,
                                        ref string strSubscryptionList)
        {

            messageHandler =
              new OAuthMessageHandler(tenantId,
                           clientId,
                           secret,
                           new HttpClientHandler(),
                           substryptionTypeURL);


            using (var client = new HttpClient(messageHandler))
            {
                client.BaseAddress = new Uri(substryptionTypeURL);
                client.Timeout = new TimeSpan(0, 2, 0); //2 minutes
                // The URL is absolute, built by concatenation, so BaseAddress plays no part in
                // this request.
                Task <HttpResponseMessage> task = client.GetAsync(substryptionTypeURL + "/api/v1.0/" + tenantId + "/activity/feed/subscriptions/list" ); 
                HttpResponseMessage response = task.Result;
                if (response.IsSuccessStatusCode)
                {
                    //Result received
                    String responsecontent = response.Content.ReadAsStringAsync().Result;

                        strSubscryptionList = responsecontent;
                        Console.WriteLine("Processing completed");
                    
                }

            }
        }

        /// <summary>
        /// Same request as the other overload, but a non-success status returns false with the raw,
        /// unmapped reason phrase in strErrorMsg. Exceptions, including token failures, still
        /// propagate.
        /// </summary>
        public bool  ListSubscription(String tenantId,
                                        String clientId,
                                        String secret,
                                        String substryptionTypeURL,
                                        ref string strSubscryptionList ,
                                        ref string strErrorMsg)
        {
            // Starts as true, so only the non-success branch below can make the result false.
            bool bSuccess = true;
            messageHandler =
              new OAuthMessageHandler(tenantId,
                           clientId,
                           secret,
                           new HttpClientHandler() ,
                           substryptionTypeURL);


            using (var client = new HttpClient(messageHandler))
            {
                client.BaseAddress = new Uri(substryptionTypeURL);
                client.Timeout = new TimeSpan(0, 2, 0); //2 minutes
                Task <HttpResponseMessage> task = client.GetAsync(substryptionTypeURL + "/api/v1.0/" + tenantId + "/activity/feed/subscriptions/list" ); 
                HttpResponseMessage response = task.Result;
                if (response.IsSuccessStatusCode)
                {
                    //Result received
                    String responsecontent = response.Content.ReadAsStringAsync().Result;


                    strSubscryptionList = responsecontent;
                    Console.WriteLine("Processing completed");

                }
                else
                {
                    bSuccess = false;
                    strErrorMsg = response.ReasonPhrase;
                }

            }
            return bSuccess;
        }

        /// <summary>
        /// Reads json twice. The first pass writes each token type, and its value when there is
        /// one, to the console. The second copies the tokens into an indented writer and returns
        /// that text. Malformed JSON makes the first pass throw a JsonReaderException before
        /// anything is returned.
        /// </summary>
        public static string JsonPrettify(string json)
        {
            JsonTextReader reader = new JsonTextReader(new StringReader(json));
           while (reader.Read())
            {
                if (reader.Value != null)
                {
                    Console.WriteLine("Token: {0}, Value: {1}", reader.TokenType, reader.Value);
                }
                else
                {
                    Console.WriteLine("Token: {0}", reader.TokenType);
                }
            }

            using (var stringReader = new StringReader(json))
            using (var stringWriter = new StringWriter())
            {
                var jsonReader = new JsonTextReader(stringReader);
                var jsonWriter = new JsonTextWriter(stringWriter) { Formatting = Newtonsoft.Json.Formatting.Indented };
                // Copies the token stream from the reader into the indented writer, so the output
                // holds the same JSON laid out over several lines.
                jsonWriter.WriteToken(jsonReader);
                return stringWriter.ToString();
            }
        }
        /// <summary>
        /// Lists the available content blobs for AuditType, bounded by startTime and endTime when
        /// they are given. It follows the NextPageUri header page by page, downloads every
        /// contentUri found and returns all blobs as indented JSON. Any non-success response aborts
        /// the whole call with an HttpRequestException carrying its reason phrase, and content
        /// gathered so far is discarded.
        /// </summary>
        public string RetrieveContent(String tenantId,
                                        String clientId,
                                        String secret,
                                        String AuditType,
                                        String startTime,
                                        String endTime,
                                        String substryptionTypeURL)
        {
            string strAllConnent = "";
            try
            {
                  messageHandler =
                  new OAuthMessageHandler(tenantId,
                               clientId,
                               secret,
                               new HttpClientHandler(),
                               substryptionTypeURL);


                using (var client = new HttpClient(messageHandler))
                {
                    client.BaseAddress = new Uri(substryptionTypeURL);
                    client.Timeout = new TimeSpan(0, 2, 0); //2 minutes
                    // Empty means the first page. The loop goes on while a page sets the
                    // NextPageUri header.
                    string strUriNextPage = "";
                    do
                    {

                        HttpResponseMessage response;
                        strUriNextPage.Trim();
                        if (strUriNextPage == "")
                        {
                            // The first page always goes to the fixed manage.office.com host,
                            // whatever substryptionTypeURL is. Times are escaped with
                            // Uri.EscapeDataString so characters such as ':' survive in the query,
                            // and an empty time leaves its parameter out.
                            response = client.GetAsync("https://manage.office.com/api/v1.0/" + tenantId + "/activity/feed/subscriptions/content?contentType=" + AuditType + "&PublisherIdentifier=" + tenantId + (String.IsNullOrEmpty(startTime) ? "" : "&startTime=" + Uri.EscapeDataString(startTime)) + (String.IsNullOrEmpty(endTime) ? "" : "&endTime=" + Uri.EscapeDataString(endTime)), HttpCompletionOption.ResponseContentRead).Result;
                        }
                        else
                        {
                            // The header value is requested exactly as the previous page returned
                            // it.
                            response = client.GetAsync(strUriNextPage, HttpCompletionOption.ResponseContentRead).Result;
                        }

                        if (response.IsSuccessStatusCode)
                        {
                            System.IO.StreamReader reader = new System.IO.StreamReader(response.Content.ReadAsStreamAsync().Result);
                            string text = reader.ReadToEnd();
                            // Cleared before the header is checked, so a page without NextPageUri
                            // ends the do-while loop.
                            strUriNextPage = "";


                            IEnumerable<String> firstValues;
                            if (response.Headers.TryGetValues("NextPageUri", out firstValues))
                            {
                                //There are values, and the variable "firstValues" now contains the first value 
                                strUriNextPage = firstValues.First();  
                            }

                            Console.WriteLine("Processing completed");

                            int nindex = text.IndexOf("\"contentUri\":\"");
                            List<string> urilist = new List<string>();

                            while (nindex >= 0)
                            {
                                //got a new one 
                                int nEndindex = text.IndexOf("\",", nindex);
                                // No closing ", after a match means that match is dropped and
                                // scanning stops.
                                if (nEndindex < 0)
                                {
                                    break;
                                }
                                var uri = text.Substring(nindex, nEndindex - nindex);
                                uri = uri.Replace("\"contentUri\":\"", "");
                                urilist.Add(uri);
                                //move forward
                                text = text.Substring(nEndindex);
                                nindex = text.IndexOf("\"contentUri\":\"");

                            }


                            foreach (string strUri in urilist)
                            {
                                try
                                {
                                    // Uses the same client and therefore the same Bearer header.
                                    // One failed blob throws and aborts the whole retrieval.
                                    Task<HttpResponseMessage> task = client.GetAsync(strUri);
                                    HttpResponseMessage dataresponse = task.Result;
                                    if (dataresponse.IsSuccessStatusCode)
                                {                               //Result received
                                    String responsecontent = dataresponse.Content.ReadAsStringAsync().Result;


                                        // Blobs are appended back to back, so the result is
                                        // several JSON documents in a row, not one array; an empty
                                        // listing returns "".
                                        strAllConnent += JsonPrettify(responsecontent);

                                        
                                    }
                                    else
                                    {
                                        throw new HttpRequestException(dataresponse.ReasonPhrase);
                                    }
                                }catch(Exception )
                                {
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            throw new HttpRequestException(response.ReasonPhrase);
                        }

                    }
                    while (strUriNextPage != "");
                }
            }
            catch (Exception)
            {
                throw;
            }
            return strAllConnent;
        }




    }
}
