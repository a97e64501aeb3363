/*
 * Decides whether a client's HTTP request may pass and, when it may not, builds the raw HTTP
 * response the caller should send. AuthenticateClient applies bypass rules from
 * ProxyMonitor.proxyConfiguration, then runs Basic or Negotiate authentication, answering with 407
 * Proxy-Authenticate in proxy mode and 401 WWW-Authenticate in transparent mode. Transparent
 * clients are redirected to an authentication URL on the proxy and, after success, back to the URL
 * in their redirect parameter. Identities are cached per client IP in ProxyMonitor. The
 * isAuthenticated and isAuthenticationRequired flags let later requests on the same object pass at
 * once, and UnInit releases the authenticators and any owned token handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Net;
using System.Web;
using System.Net.NetworkInformation;
using RenneDorCommons;
using CommonDefinitions;

namespace RenneDor
{
    public class ProxyAuthentication
    {
        /// <summary>
        /// Negotiate results that AuthenticateSPNego treats as a final refusal; on either one it
        /// drops the current negotiation context.
        /// </summary>
        private const int SecLogonDenied = unchecked((int)0x8009030C);
        private const int SecInvalidToken = unchecked((int)0x80090308);

        /// <summary>
        /// Once a bypass rule clears isAuthenticationRequired, or once isAuthenticated is set,
        /// AuthenticateClient returns true at its first check for every later request on this
        /// object.
        /// </summary>
        protected bool isAuthenticationRequired = true;
        protected bool isAuthenticated = false;

        /// <summary>
        /// First word of the last Authorization header seen, for example Negotiate or NTLM; it is
        /// echoed back in the challenge so the client continues with the same scheme.
        /// </summary>
        protected string sspMechanism = "";
        protected string clientDomain = "";
        protected string clientUserName = "";
        protected string clientPassword = "";
        
        public string ClientDomain { get { return clientDomain; } }
        public string ClientUserName { get { return clientUserName; } }
        public string ClientFullUserName { get 
        {
            // construct a full user name, looking up 
            // the domain when it is empty
            if (!string.IsNullOrEmpty(clientUserName))
            {
                string domain = clientDomain;
                if (string.IsNullOrEmpty(domain))
                {                    
                    try
                    {
                        // try first to get the PDC domain
                        System.DirectoryServices.ActiveDirectory.Domain d =
                            System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain();
                        if (null != d)
                        {
                            domain = d.Name;
                        }
                    }
                    catch
                    {
                        // try to use the local machine domain
                        domain = Environment.UserDomainName;
                    }

                    // Checked after either lookup path, so a domain naming NT AUTHORITY is
                    // replaced by the machine name whichever path produced it.
                    if (null != domain && domain.Contains("NT AUTHORITY"))
                    {
                        domain = Environment.MachineName;
                    }
                }

                return domain + "\\" + clientUserName;
            }

            return ""; 
        }}
        
        public string ClientPassword { get { return clientPassword; } }
        /// <summary>
        /// Set only when the identity came from a cache hit. UnInit closes clientHandle only while
        /// this is true and then clears it, so a second UnInit does not close the handle again.
        /// </summary>
        protected bool hasUserTokenOwnership = false;
        private IntPtr clientHandle = IntPtr.Zero;
        public IntPtr ClientHandle { get { return clientHandle; } }
        public bool IsAuthenticated {get { return isAuthenticated; }}

        /// <summary>
        /// Passed to the logging calls to tie their lines to one dialog.
        /// </summary>
        public string dialogID = "";
        protected string clientIP = "";

        private bool isTransparentMode;
        /// <summary>
        /// Template that the constructor fills with the proxy interface and transparent port, in
        /// transparent mode only. AuthenticateClient treats any absolute URL starting with the
        /// filled value as a request that arrived through the authentication redirect.
        /// </summary>
        private string transparentAuthenticationUrl = "http://{0}:{1}/7AAA391F-5C83-4F6E-BC84-BDCCA1BF8887";

        public NegotiateAuthenticator negoAuthenticator = null;
        public BasicAuthenticator basicAuthenticator = null;
        public string negoFirstChallenge = "";

        /// <summary>
        /// Set once, when the object is constructed.
        /// </summary>
        public DateTime creationTime = DateTime.Now;

        /// <summary>
        /// Only transparent mode formats the authentication URL; the proxy-mode branches never read
        /// it.
        /// </summary>
        public ProxyAuthentication(string _dialogID, string _clientIP, bool _isTransparentMode, string proxyInterface, int transparentProxyPort)
        {
            dialogID = _dialogID;
            clientIP = _clientIP;
            isTransparentMode = _isTransparentMode;

            if (isTransparentMode)
            {
                transparentAuthenticationUrl = string.Format(transparentAuthenticationUrl, proxyInterface, transparentProxyPort);
            }
        }

        /// <summary>
        /// Determine if the passed host represent a local machine
        /// </summary>
        /// <param name="host">the host name or the IP string</param>
        /// <returns>true if locall, false otherwise</returns>
        public static bool IsHostLocal(string host)
        {            
            // Resolves the name through DNS and judges only the first IPv4 address returned. A
            // name with no IPv4 address, or a lookup that throws, gives false.
            try
            {
                IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
                foreach (IPAddress hostAddress in hostAddresses)
                {
                    if (hostAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        return IsHostLocal(hostAddress);
                }
            }
            catch (Exception e)
            {
                Log.LogInfoID(LogLevel._Error, "IsHostLocal check failed for {0}. Exception: {1}", host, e);
            }

            return false;
        }

        /// <summary>
        /// Determine if the passed address is a host loopback address
        /// </summary>
        /// <param name="address">the host IP address</param>
        /// <returns>true if local, false otherwise</returns>
        public bool IsHostLoopBack(IPAddress address)
        {
            if (IPAddress.Loopback.Equals(address))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Determine if the passed address is a host address
        /// </summary>
        /// <param name="address">the host IP address</param>
        /// <returns>true if local, false otherwise</returns>
        public static bool IsHostLocal(IPAddress address)
        {
            // A null address is never local.
            if (address == null)
            {
                return false;
            }

            if (address == IPAddress.Loopback)
            {
                return true;
            }

            // Compares against every unicast address of every network interface; an enumeration
            // error is logged and the method returns false.
            try
            {
                // check against the addresses of all network interfaces
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (UnicastIPAddressInformation unicastAddress in networkInterface.GetIPProperties().UnicastAddresses)
                        if (unicastAddress.Address.Equals(address))
                            return true;
            }
            catch (Exception e)
            {
                Log.LogInfoID(LogLevel._Error, "IsHostLocal address check failed for {0}. Exception: {1}", address.ToString(), e);
            }

            return false;
        }


        /// <summary>
        /// Determine if the passed host represent a location that is not automaticaly authenticated
        /// </summary>
        /// <param name="serverName">the host name</param>
        /// <returns>true if not automaticaly authenticated</returns>
        public static bool IsHostExceptedFromAuthentication(string serverName)
        {
            if (string.IsNullOrEmpty(serverName) == true || ProxyMonitor.proxyConfiguration.HostsThatWillNotBeAuthenticated == null || ProxyMonitor.proxyConfiguration.HostsThatWillNotBeAuthenticated.Count == 0)
                return false;

            if (ProxyMonitor.proxyConfiguration.HostsThatWillNotBeAuthenticated.Find((string x) => serverName.EndsWith(x, System.StringComparison.InvariantCultureIgnoreCase)) != null)
                return true;

            return false;
        }

        /// <summary>
        /// Determine if the requesting machine is in the range
        /// </summary>
        /// <param name="clientIP">the client IP address</param>
        /// <returns>true is in range, false otherwise</returns>
        public static bool IsIPInRanges(string clientIP, List<IPRange> IPRanges)
        {
            // A null or empty range list means no client is in range. Otherwise the result is true
            // as soon as IPRange.IsInRange accepts any one range.
            if (IPRanges != null && IPRanges.Count > 0)
            {
                return IPRanges.Find(delegate(IPRange ipRange)
                {
                    return IPRange.IsInRange(clientIP, ipRange);                  
                }) != null;
            }

            return false;
        }

        /// <summary>
        /// Also run by the finalizer, so it can execute more than once on the same object. The
        /// token handle is closed only while hasUserTokenOwnership is set, and this method clears
        /// that flag.
        /// </summary>
        public void UnInit()
        {
            if (null != negoAuthenticator)
            {
                negoAuthenticator.UnInit();
                Log.LogInfoID( LogLevel.Info, dialogID, "Negotiator closed");
            }

            if (null != basicAuthenticator)
            {
                basicAuthenticator.UnInit();
                Log.LogInfoID(LogLevel.Info, dialogID, "Basic authenticator closed");
            }

            if (hasUserTokenOwnership)
            {
                NativeApiHelpers.CloseHandle(clientHandle);
                hasUserTokenOwnership = false;
            }
        }

        ~ProxyAuthentication()
        {
            UnInit();
        }

        /// <summary>
        /// Looks the client IP up in the transparent cache or the proxy cache, according to
        /// isTransparentClient. The cache writes clientUserName, clientDomain and clientHandle
        /// through out parameters, so these fields are assigned on a miss as well as a hit. Only a
        /// hit marks the handle as owned by this object.
        /// </summary>
        private bool GetCachedAuthenticationForClient(string clientIP, bool isTransparentClient)
        {
            bool authenticated = isTransparentClient ?        
                ProxyMonitor.TransparentProxyAuthenticatedUsersCache.GetAuthenticatedClient(clientIP, out clientUserName, out clientDomain, out clientHandle) :
                ProxyMonitor.AuthenticatedUsersCache.GetAuthenticatedClient(clientIP, out clientUserName, out clientDomain, out clientHandle);

            if (authenticated)
            {
                Log.LogInfoID(LogLevel.Info, dialogID, "Client {0} (handle: {1}) already authenticated on {2}", ClientFullUserName, clientHandle, clientIP);
                hasUserTokenOwnership = true;          
            }

            return authenticated;
        }

        /// <summary>
        /// Returns true when the request may be forwarded. On false the caller sends
        /// messageToSendToClient and, when stopSession is set, closes the session afterwards; the
        /// message can be empty when an exception was caught. Checks run in this order: cached
        /// flags, missing configuration, authentication disabled for the mode, loopback client,
        /// transparent test and temporary-access requests, excepted IP ranges, excepted server
        /// hosts, and then the mode-specific flow.
        /// </summary>
        public bool AuthenticateClient(HTTPRequestInfo2 requestDefinition, bool isTransparentHttpsData, out string messageToSendToClient, out bool stopSession)
        {
            stopSession = false;
            messageToSendToClient = "";

            try
            {
                if (!isAuthenticationRequired || isAuthenticated)
                {
                    // already authenticated, act normally
                    return true;
                }

                // A missing configuration disables authentication for the rest of this object's
                // life, not just for this request.
                if (null == ProxyMonitor.proxyConfiguration)
                {
                    Log.LogInfoID(LogLevel.Warning, dialogID, "WARNING: Proxy configuration is empty. No authentication will be performed");

                    // do not do authentication if the configuration is not available
                    isAuthenticationRequired = false;
                    return true;
                }

                
                // && binds tighter than ||, so this reads as (proxy mode and AuthenticationType
                // off) or (transparent mode and TransparentAuthenticationType off).
                if (ProxyMonitor.proxyConfiguration.AuthenticationType == AuthenticationType.NoAuthentication && isTransparentMode == false ||
                    ProxyMonitor.proxyConfiguration.TransparentAuthenticationType == AuthenticationType.NoAuthentication && isTransparentMode == true)
                {
                    // no authentication is set, just return and do not authenticate
                    isAuthenticationRequired = false;
                    return true;
                }

                // IPAddress.Parse throws on a malformed clientIP; the outer catch then logs it,
                // and the method returns false with an empty message.
                if (IsHostLoopBack(System.Net.IPAddress.Parse(clientIP)))
                {
                    Log.LogInfoID( LogLevel.Info, dialogID, "Client {0} is local. Authentication will be bypassed by default", clientIP);
                    isAuthenticationRequired = false;
                    return true;
                }


                // This pass and the temporary-access pass below do not clear
                // isAuthenticationRequired, so the next request on this object is checked again.
                if (isTransparentMode && requestDefinition.httpQuery.Contains(HTTPDialog.TransparentProxyTestID) && clientIP.Equals(ProxyMonitor.proxyConfiguration.ProxyInterface, System.StringComparison.InvariantCultureIgnoreCase))
                {
                    // don't authenticate transparent proxy availability request
                    return true;
                }

                if (isTransparentMode && requestDefinition.httpQuery.Equals(HTTPDialog.PoliciesTemporaryAccessRequestID))
                {
                    // don't authenticate a temporary access request
                    return true;
                }

                // Each mode has its own IP-range list. A match clears isAuthenticationRequired,
                // since the client IP is the same for every request this object handles.
                if (!isTransparentMode && IsIPInRanges(clientIP, ProxyMonitor.proxyConfiguration.IPRangesThatWillNotBeAuthenticated))
                {
                    // the master proxy server is configured to not do authentication for these kind of requests
                    Log.LogInfoID(LogLevel.Info, dialogID, "Client {0} is on the white list of ips for which proxy authentication is not needed", clientIP);
                    isAuthenticationRequired = false;
                    return true;
                }
                else if (isTransparentMode && IsIPInRanges(clientIP, ProxyMonitor.proxyConfiguration.TransparentAuthenticationExceptedIPRanges))
                {
                    // the transparent proxy server is configured to not do authentication for these kind of requests
                    Log.LogInfoID(LogLevel.Info, dialogID, "Client {0} is on the white list of IPs for which transparent proxy authentication is not needed", clientIP);
                    isAuthenticationRequired = false;
                    return true;
                }              

                // don't authenticate requests for servers on the excepted hosts list
                if (IsHostExceptedFromAuthentication(requestDefinition.serverName))
                {
                    // the master proxy server is configured to not do authentication for these kind of requests
                    Log.LogInfoID(LogLevel.Info, dialogID, "Server {0} is on the white list of hosts for which proxy authentication is not needed", requestDefinition.serverName);
                    // Unlike the IP rules, this one leaves the flag set, so the next request,
                    // which may target a host that is not excepted, is still checked.
                    return true;
                }

                // The transparent flow has three cases. A request that is not aimed at the
                // authentication URL and has no cached identity gets a 307 to that URL carrying
                // its original URL. A request to the authentication URL is challenged and
                // authenticated, and on success PostTrasparentAuthentication caches the identity
                // and redirects back. A cached identity lets ordinary requests pass.
                bool startedFromRedirector;
                if (isTransparentMode)
                {
                    startedFromRedirector =
                        requestDefinition.absolutURL != null &&
                        requestDefinition.absolutURL.StartsWith(transparentAuthenticationUrl);

                    if (GetCachedAuthenticationForClient(clientIP, isTransparentMode))
                    {
                        isAuthenticated = true;

                        // The client is already authenticated but reached the authentication URL,
                        // so it is sent back to its original resource and the session closes;
                        // returning false keeps the request itself from being forwarded.
                        if (startedFromRedirector)
                        {
                            messageToSendToClient = GetRedirectMessageToOriginalResource(requestDefinition);
                            stopSession = true;
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }

                    if (!startedFromRedirector)
                    {
                        //Make sure request is redirected to the correct scheme prefix, i.e http:// or https://
                        string originalRequestUrl = isTransparentHttpsData ? requestDefinition.absolutURL != null ? requestDefinition.absolutURL.Insert(4, "s") : string.Empty : requestDefinition.absolutURL;
                        messageToSendToClient = GetRedirectMessageToAuthenticationUrl(originalRequestUrl);
                        return false;
                    }
                    else if (AuthenticationType.BasicAuthentication ==
                        ProxyMonitor.proxyConfiguration.TransparentAuthenticationType)
                    {
                        isAuthenticated = AuthenticateBasic(requestDefinition, out messageToSendToClient, out stopSession);
                        PostTrasparentAuthentication(requestDefinition, ref messageToSendToClient, ref stopSession);
                        return isAuthenticated;
                    }
                    else if (AuthenticationType.IntegratedWindows ==
                        ProxyMonitor.proxyConfiguration.TransparentAuthenticationType)
                    {
                        isAuthenticated = AuthenticateSPNego(requestDefinition, out messageToSendToClient, out stopSession);
                        PostTrasparentAuthentication(requestDefinition, ref messageToSendToClient, ref stopSession);
                        return isAuthenticated;
                    }
                    else
                    {
                        // A transparent authentication type other than Basic or Integrated Windows
                        // gets a bare 401 and a closed session; control then falls through to the
                        // final return false.
                        messageToSendToClient = string.Format(
                            "HTTP/1.1 {0} {1}\r\n" +
                            "Connection: {2}\r\n" +
                            "Content-Length: {3}\r\n\r\n",
                            401, 
                            HttpUtility.UrlEncode("Unauthorized"),
                            "Close",
                            0);

                        stopSession = true;
                    }
                }
                else
                {
                    // Proxy-mode Basic neither reads nor fills the per-IP cache; each object
                    // authenticates from the credentials in the request's own header.
                    if (AuthenticationType.BasicAuthentication ==
                        ProxyMonitor.proxyConfiguration.AuthenticationType)
                    {
                        isAuthenticated = AuthenticateBasic(requestDefinition, out messageToSendToClient, out stopSession);
                        return isAuthenticated;
                    }
                    else if (AuthenticationType.IntegratedWindows ==
                        ProxyMonitor.proxyConfiguration.AuthenticationType)
                    {
                        // The per-IP cache is used only while
                        // ProxyMonitor.SocketOrientedAuthenticationRequested is false. Otherwise
                        // each object runs its own Negotiate exchange and stores nothing in the
                        // cache.
                        if (!ProxyMonitor.SocketOrientedAuthenticationRequested && GetCachedAuthenticationForClient(clientIP, isTransparentMode))
                        {
                            isAuthenticated = true;
                            return true;
                        }

                        isAuthenticated = AuthenticateSPNego(requestDefinition, out messageToSendToClient, out stopSession);
                        if (!ProxyMonitor.SocketOrientedAuthenticationRequested && isAuthenticated)
                        {
                            ProxyMonitor.AuthenticatedUsersCache.AddAuthenticatedClient(clientIP, clientUserName, clientDomain, clientHandle);                            
                        }

                        return isAuthenticated;
                    }
                    else
                    {
                        messageToSendToClient = string.Format(
                            "HTTP/1.1 {0} {1}\r\n" +
                            "Via: 1.1 LANDETRO WebMonitor Proxy\r\n" +
                            "Connection: {2}\r\n" + 
                            "Proxy-Connection: {2}\r\n" +
                            "Content-Type: text/html\r\n" +
                            "Content-Length: {3}\r\n\r\n",
                            401,
                            HttpUtility.UrlEncode("Unauthorized"),
                            "Close",
                            0);

                        stopSession = true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogInfoID(LogLevel._Error, dialogID, "ERROR unexpected error authenticating Client:{0}, {1}", e.Message, e.StackTrace);
            }

            return false;
        }

        /// <summary>
        /// On success it adds the identity to the transparent cache and replaces the message with a
        /// redirect back to the original resource, ending the session. On failure the message
        /// produced by the authenticator is left untouched.
        /// </summary>
        private void PostTrasparentAuthentication(HTTPRequestInfo2 requestDefinition, ref string messageToSendToClient, ref bool stopSession)
        {
            if (isAuthenticated)
            {
                ProxyMonitor.TransparentProxyAuthenticatedUsersCache.AddAuthenticatedClient(clientIP, clientUserName, clientDomain, clientHandle);
                messageToSendToClient = GetRedirectMessageToOriginalResource(requestDefinition);
                stopSession = true;
            }
        }

        /// <summary>
        /// Transparent mode challenges with 401, which clients answer in Authorization; proxy mode
        /// challenges with 407, which clients answer in Proxy-Authorization.
        /// </summary>
        string GetAuthorizationKey()
        {
            return isTransparentMode ? "Authorization" : "Proxy-Authorization";
        }
        
        /// <summary>
        /// Credentials from one Basic header; domainName stays empty when the user part has neither
        /// separator.
        /// </summary>
        public class AuthenticationInfo
        {
            public string userName = string.Empty;
            public string domainName = string.Empty;
            public string password = string.Empty;
        }

        /// <summary>
        /// Drops everything up to the first space (the scheme word), decodes the rest as Base64
        /// UTF-8 text and splits it at the first colon, so a password may itself contain colons.
        /// Invalid Base64 or a missing colon throws, and AuthenticateBasic catches that and
        /// re-sends the challenge.
        /// </summary>
        private static AuthenticationInfo ParseBasicAuthenticationInfo(string authorizationValue)
        {
            AuthenticationInfo info = new AuthenticationInfo();

            // the value is supposed to be a Base64 encoded "Domain\UserName:Password" or "UserName@Domain:Password"
            // filter "Basic"
            string base64 = authorizationValue.Substring(authorizationValue.IndexOf(' ') + 1);

            // convert from base64
            string decodedAuthInfo = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));

            // split
            int separatorIndex = decodedAuthInfo.IndexOf(':');
            info.userName = decodedAuthInfo.Substring(0, separatorIndex);

            char[] tokens = new char[] { '\\', '@' };
            string[] userData = info.userName.Split(tokens);

            if (info.userName.IndexOf('\\') > -1)
            {
                info.userName = userData[1];
                info.domainName = userData[0];
            }
            else if (info.userName.IndexOf('@') > -1)
            {
                info.userName = userData[0];
                info.domainName = userData[1];
            }

            info.password = decodedAuthInfo.Substring(separatorIndex + 1);

            return info;
        }

        /// <summary>
        /// A single-round Basic check: a missing header, or one whose value does not start with the
        /// Basic scheme, gets the Basic challenge. Otherwise the parsed credentials go to
        /// BasicAuthenticator.ProcessAuthInfo, where a result of 1 means success. stopSession is
        /// never set here.
        /// </summary>
        protected unsafe bool AuthenticateBasic(
            HTTPRequestInfo2 requestDefinition,
            out string messageToSendToClient,
            out bool stopSession)
        {
            stopSession = false;
            messageToSendToClient = "";

            if (requestDefinition == null)
                return false;

            string authorizationKey = GetAuthorizationKey();
            string basicErrorMessage = GetBasicAuthorizationRequiredMessage();
            try
            {
                if (!requestDefinition.headers.ContainsKey(authorizationKey))
                {
                    messageToSendToClient = basicErrorMessage;
                    Log.LogInfoID(LogLevel.Info, dialogID, "\t\t2");
                    return false;
                }

                // get the Authorization info received from the client
                string authorizationValue = requestDefinition.headers[authorizationKey];

                // The scheme must be at index 0 (case-insensitive), so a header such as Negotiate
                // followed by data gets the Basic challenge again.
                if (authorizationValue.IndexOf("basic",
                    System.StringComparison.InvariantCultureIgnoreCase) != 0)
                {
                    messageToSendToClient = basicErrorMessage;
                    Log.LogInfoID(LogLevel.Info, dialogID, "\t\t2.1");
                    return false;
                }

                AuthenticationInfo info = ParseBasicAuthenticationInfo(authorizationValue);

                int lastError = 0;
                if (null == basicAuthenticator)
                {
                    basicAuthenticator = new BasicAuthenticator();
                }

                int result = basicAuthenticator.ProcessAuthInfo(info.domainName, info.userName, info.password, out lastError);

                // On failure the authenticator is uninitialized, and the Windows error text for
                // lastError becomes part of the status line's reason phrase.
                if (1 != result)
                {
                    basicAuthenticator.UnInit();

                    Win32Exception w = new Win32Exception(lastError);

                    messageToSendToClient = GetBasicAuthorizationFailedMessage(w.Message);
                    return false;
                }

                // The authenticator's token becomes clientHandle; hasUserTokenOwnership is not set
                // on this path.
                clientHandle = new IntPtr(basicAuthenticator.hToken);
                clientUserName = info.userName;
                clientPassword = info.password;
                clientDomain = info.domainName;

                Log.LogInfoID(LogLevel.Info, dialogID, "Basic authentication last error {0}", lastError);

                return true;
            }
            catch (Exception e)
            {
                Log.LogInfoID(LogLevel._Error, "N/A", "ERROR unexpected error authenticating BASIC client: {0}, {1}", e.Message, e.StackTrace);
                messageToSendToClient = basicErrorMessage;
            }

            return false;
        }

        /// <summary>
        /// Handles one leg of a multi-request Negotiate, Kerberos or NTLM exchange. The header is
        /// expected as mechanism, a space, then Base64 data. The decoded bytes go to the
        /// NegotiateAuthenticator held in negoAuthenticator, so successive legs on this object
        /// continue one security context. A result of 0 is success and yields the user, domain and
        /// token. A nonzero result with output data sends that data back as a new challenge.
        /// </summary>
        protected unsafe bool AuthenticateSPNego(
            HTTPRequestInfo2 requestDefinition, 
            out string messageToSendToClient, 
            out bool stopSession)
        {
            // get authentication information from the authorization header then start the negotiation
            string outDomain = "";
            string outUserName = "";
            string infoToSendBackToClient = null;

            messageToSendToClient = "";
            stopSession = false;

            if (requestDefinition == null)
                return false;
                       
            string authorizationKey = GetAuthorizationKey();

            try
            {
                Log.LogInfoID(LogLevel.Info, dialogID, "\t\t1");

                if (!requestDefinition.headers.ContainsKey(authorizationKey))
                {                    
                    // we set the ntlm info to get this 'protocol' authenticated
                    messageToSendToClient = GetSPNegoAuthorizationRequiredMessage();
                    return false;
                }

                Log.LogInfoID(LogLevel.Info, dialogID, "\t\t3");

                string authorizationString = requestDefinition.headers[authorizationKey];
                
                infoToSendBackToClient = null;

                // ok, there should be a NTLM message in the authorization header
                // we expect this format:
                // Negotiate | NTLMSSP | Basic Base64OfINFO 
                sspMechanism = authorizationString.Substring(0, authorizationString.IndexOf(' '));

                // remove the spNego indicator
                authorizationString = authorizationString.Substring(authorizationString.IndexOf(' ') + 1);

                // A header with no space makes the Substring calls above throw, and invalid Base64
                // throws here; both are caught below and answered with the Access is denied
                // failure.
                byte[] negoInfo = Convert.FromBase64String(authorizationString);

                int result = 0;
                // Created on the first leg and reused on later ones; it is set to null only after
                // a refusal, so the next attempt starts a fresh exchange.
                if (null == negoAuthenticator)
                {
                    negoAuthenticator = new NegotiateAuthenticator();
                }

                result = negoAuthenticator.ProcessAuthInfo(negoInfo, out infoToSendBackToClient, out outUserName, out outDomain);

                Log.LogInfoID(LogLevel.Info, dialogID, "\t\t3.0 0x{0:X}", result);

                if (result == SecLogonDenied || result == SecInvalidToken)
                {
                    // client is forbidden to authenticate 
                    messageToSendToClient = GetSPNegoFailedMessage("Previous logon failed");

                    negoAuthenticator.UnInit();
                    negoAuthenticator = null;

                    Log.LogInfoID(LogLevel.Info, dialogID, "\t\t3.1:{0}", result);
                }
                else if (0 != result && infoToSendBackToClient != null && infoToSendBackToClient.Length > 0)
                {
                    // there is a response to the client
                    messageToSendToClient = GetSPNegoChallengeMessage(sspMechanism, infoToSendBackToClient);
                    Log.LogInfoID(LogLevel.Info, dialogID, "\t\t3.2: {0}", result); 
                }
                else if (0 == result)
                {
                    Log.LogInfoID(LogLevel.Info, dialogID, "\t\t4");
                    clientUserName = outUserName;
                    clientDomain = outDomain;
                    clientHandle = new IntPtr(negoAuthenticator.hToken);
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.LogInfoID(LogLevel._Error, dialogID, "ERROR unexpected error authenticating client: {0}, {1}", e.Message, e.StackTrace);
            }

            Log.LogInfoID(LogLevel.Info, dialogID, "\t\t5");
            // Ensures a non-empty answer on this false return, which covers exceptions and nonzero
            // results without output data; a challenge or refusal message set above is kept.
            if (string.IsNullOrEmpty(messageToSendToClient))
            {
                messageToSendToClient = GetSPNegoFailedMessage("Access is denied");
            }
 
            return false;
        }

        /// <summary>
        /// Chooses the 401 WWW-Authenticate form in transparent mode and the 407 Proxy-Authenticate
        /// form otherwise; every builder pair below follows the same split.
        /// </summary>
        private string GetBasicAuthorizationRequiredMessage()
        {
            return isTransparentMode 
                ?  GetWWWBasicAuthorizationMessage("Unauthorized")
                :  GetProxyBasicAuthorizationMessage("Proxy Authentication Required (Access is denied)");
        }

        private string GetWWWBasicAuthorizationMessage(string headerReasonPhrase)
        {
            return "HTTP/1.1 401 " + headerReasonPhrase + "\r\n" +
                "Server: 1.1 LANDETRO WebMonitor Proxy\r\n" +
                "WWW-Authenticate: Basic realm=\"RenneDor\"\r\n" +
                "Connection: Close\r\n" +
                "Content-Length: 0\r\n\r\n";
        }

        private string GetProxyBasicAuthorizationMessage(string headerReasonPhrase)
        {
            return "HTTP/1.1 407 " + headerReasonPhrase + "\r\n" +
                "Via: 1.1 LANDETRO WebMonitor Proxy\r\n" +
                "Proxy-Authenticate: Basic realm=\"RenneDor\"\r\n" +
                "Connection: Close\r\n" +
                "Pragma: no-cache\r\n" +
                "Cache-Control: no-cache\r\n" +
                "Content-Type: text/html\r\n" +
                "Content-Length: 0\r\n\r\n";
        }

        /// <summary>
        /// The reason text goes inside the status line; the transparent form puts no space before
        /// the parenthesis.
        /// </summary>
        private string GetBasicAuthorizationFailedMessage(string reason)
        {
            return isTransparentMode
                ? GetWWWBasicAuthorizationMessage("Unauthorized(" + reason + ")")
                : GetProxyBasicAuthorizationMessage("Unauthorized (" + reason + ")");
        }


        private string GetSPNegoAuthorizationRequiredMessage()
        {
            return isTransparentMode 
                ? GetWWWSPNegoAuthorizationRequiredMessage()
                : GetProxySPNegoAuthorizationRequiredMessage();
        }

        /// <summary>
        /// Offers Kerberos, Negotiate and NTLM and keeps the connection alive, because the exchange
        /// this challenge starts continues on the same connection across several requests.
        /// </summary>
        private string GetProxySPNegoAuthorizationRequiredMessage()
        {
            return "HTTP/1.1 407 Proxy Authentication Required (Access is denied)\r\n" +
                "Via: 1.1 LANDETRO WebMonitor Proxy\r\n" +
                "Proxy-Authenticate: Kerberos\r\n" +
                "Proxy-Authenticate: Negotiate\r\n" +
                "Proxy-Authenticate: NTLM\r\n" +
                "Connection: Keep-Alive\r\n" +
                "Proxy-Connection: Keep-Alive\r\n" +
                "Pragma: no-cache\r\n" +
                "Cache-Control: no-cache\r\n" +
                "Content-Type: text/html\r\n" +
                "Content-Length: 0\r\n\r\n";
        }

        private string GetWWWSPNegoAuthorizationRequiredMessage()
        {
            return "HTTP/1.1 401 Unauthorized (Access is denied)\r\n"  +
                "Server: 1.1 LANDETRO WebMonitor Proxy\r\n" +
                "WWW-Authenticate: Kerberos\r\n" +
                "WWW-Authenticate: Negotiate\r\n" +
                "WWW-Authenticate: NTLM\r\n" +
                "Connection: Keep-Alive\r\n" +
                "Proxy-Connection: Keep-Alive\r\n" +
                "Content-Length: 0\r\n\r\n";
        }

        /// <summary>
        /// Returns the authenticator's output token under the same mechanism word the client used.
        /// </summary>
        private string GetSPNegoChallengeMessage(string sspMechanism, string infoToSendBackToClient)
        {
            return isTransparentMode
                ? GetWWWSPNegoChallengeMessage(sspMechanism, infoToSendBackToClient)
                : GetProxySPNegoChallengeMessage(sspMechanism, infoToSendBackToClient);
        }

        private string GetWWWSPNegoChallengeMessage(string sspMechanism, string infoToSendBackToClient)
        {
            return "HTTP/1.1 401 Unauthorized (Access is denied)\r\n" +
                "Server: 1.1 LANDETRO WebMonitor Proxy\r\n" +
                "WWW-Authenticate: " + sspMechanism + " " + infoToSendBackToClient + "\r\n" +
                "Connection: Keep-Alive\r\n" +
                "Proxy-Connection: Keep-Alive\r\n" +
                "Pragma: no-cache\r\n" +
                "Cache-Control: no-cache\r\n" +
                "Content-Length: 0\r\n\r\n";
        }
        
        private string GetProxySPNegoChallengeMessage(string sspMechanism, string infoToSendBackToClient)
        {
            return "HTTP/1.1 407 Proxy Authentication Required (Access is denied)\r\n" +
                    "Via: 1.1 LANDETRO WebMonitor Proxy\r\n" +
                    "Proxy-Authenticate: " + sspMechanism + " " + infoToSendBackToClient + "\r\n" +
                    "Connection: Keep-Alive\r\n" +
                    "Proxy-Connection: Keep-Alive\r\n" +
                    "Pragma: no-cache\r\n" +
                    "Cache-Control: no-cache\r\n" +
                    "Content-Type: text/html\r\n" +
                    "Content-Length: 0\r\n\r\n";
        }

        /// <summary>
        /// Failure messages repeat the three offers but close the connection, unlike the challenge
        /// messages.
        /// </summary>
        private string GetSPNegoFailedMessage(string headerReasonPhrase)
        {
            return isTransparentMode
                ? GetWWWSPNegoFailedMessage(headerReasonPhrase)
                : GetProxySPNegoFailedMessage(headerReasonPhrase);
        }
        
        private string GetWWWSPNegoFailedMessage(string headerReasonPhrase)
        {
            return "HTTP/1.1 401 Unauthorized (" + headerReasonPhrase + ")\r\n" +
                   "WWW-Authenticate: Kerberos\r\n" +
                   "WWW-Authenticate: Negotiate\r\n" +
                   "WWW-Authenticate: NTLM\r\n" +
                   "Connection: Close\r\n" +
                   "Proxy-Connection: Close\r\n" +
                   "Content-Length: 0\r\n\r\n";
        }

        private string GetProxySPNegoFailedMessage(string headerReasonPhrase)
        {
            return "HTTP/1.1 407 Proxy Authentication Required (" + headerReasonPhrase + ")\r\n" +
                   "Via: 1.1 LANDETRO WebMonitor Proxy\r\n" + 
                   "Proxy-Authenticate: Kerberos\r\n" +
                   "Proxy-Authenticate: Negotiate\r\n" + 
                   "Proxy-Authenticate: NTLM\r\n" +
                   "Connection: Close\r\n" +
                   "Proxy-Connection: Close\r\n" +
                   "Content-Type: text/html\r\n" +
                   "Content-Length: 0\r\n\r\n";
        }

        private string GetRedirectMessageToAuthenticationUrl(string originalUrl)
        {
            return "HTTP/1.1 307 Temporary Redirect\r\n" +
                "Location: " + transparentAuthenticationUrl + "?redirect=" + HttpUtility.UrlEncode(originalUrl) + "\r\n" +
                "Connection: Close\r\n" +
                "Content-Length: 0\r\n\r\n";
        }

        /// <summary>
        /// Reads redirect from the current request's query parameters, which ParseQueryString
        /// decodes. A missing value, or one containing any control character such as CR or LF, gets
        /// 400 Bad Request. Otherwise the value is written unchanged into the Location header, so
        /// rejecting control characters keeps it from ending that header line.
        /// </summary>
        private string GetRedirectMessageToOriginalResource(HTTPRequestInfo2 requestDefinition)
        {
            var queryParams = HttpUtility.ParseQueryString(requestDefinition.httpQueryParams);
            string redirectUrl = queryParams["redirect"];
            if (null == redirectUrl || redirectUrl.Any(char.IsControl))
            {
                return "HTTP/1.1 400 Bad Request\r\n" +
                "Connection: Close\r\n" +
                "Content-Length: 0\r\n\r\n";
            }

            return "HTTP/1.1 307 TemporaryRedirect\r\n" +
                "Location: " + redirectUrl + "\r\n" +
                "Connection: Close\r\n" +
                "Content-Length: 0\r\n\r\n";
        }
    }
}
