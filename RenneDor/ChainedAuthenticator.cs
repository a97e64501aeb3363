namespace RenneDor
{
    using System;
    using System.Text;

    /// <summary>
    /// Answers the 407 challenges of the chained proxy. A round first tries the default credentials
    /// (Negotiate/NTLM through ChainedNegotiateAuthenticatorWrapper), then the credentials the client
    /// gave this proxy (Basic); when neither is offered or both failed, the 407 goes on to the client.
    /// </summary>
    public class ChainedAuthenticator
    {
        protected string dialogID;
        protected ProxyAuthentication authenticator;
        protected ChainedAuthenticationStage stage = ChainedAuthenticationStage.tryingDefaultCredentials;
        protected ChainedAuthenticationSteps step = ChainedAuthenticationSteps.preparingInitialToken;
        protected ChainedNegotiateAuthenticatorWrapper negotiator;
        protected string negotiatePackage;

        public ChainedAuthenticationStage Stage { get { return stage; } }

        public ChainedAuthenticator(string dialogID, ProxyAuthentication authenticator)
        {
            this.dialogID = dialogID;
            this.authenticator = authenticator;
        }

        /// <summary>
        /// Adds to the request the credentials the 407 response asks for; true when the request
        /// is to be sent again, false when they can't be had: responseToClient is then the
        /// parent's 407, for the client.
        /// </summary>
        public bool PrepareRequestFromResponse(HTTPRequestInfo2 request, HTTPResponseInfo2 response, out string responseToClient)
        {
            responseToClient = null;
            // the parser joins the values of repeated Proxy-Authenticate headers
            string challenge;
            if (!response.headers.TryGetValue("Proxy-Authenticate", out challenge))
            {
                challenge = "";
            }
            Log.LogInfoID(LogLevel.Info, dialogID, "Chained proxy asks for authentication: {0} (stage {1}, step {2})", challenge, stage, step);

            if (stage == ChainedAuthenticationStage.Authenticated)
            {
                // a new challenge after a successful round starts a new round
                stage = ChainedAuthenticationStage.tryingDefaultCredentials;
                step = ChainedAuthenticationSteps.preparingInitialToken;
            }

            if (stage == ChainedAuthenticationStage.tryingDefaultCredentials)
            {
                string token = PrepareNegotiateToken(challenge);
                if (token != null)
                {
                    request.ChangeOrRemoveHeader("Proxy-Authorization", "Proxy-Authorization", negotiatePackage + " " + token);
                    return true;
                }
                stage = ChainedAuthenticationStage.tryingChainedCredentials;
                step = ChainedAuthenticationSteps.preparingInitialToken;
            }

            if (stage == ChainedAuthenticationStage.tryingChainedCredentials)
            {
                if (step == ChainedAuthenticationSteps.preparingInitialToken && HasScheme(challenge, "Basic") &&
                    authenticator != null && !string.IsNullOrEmpty(authenticator.ClientUserName))
                {
                    string user = string.IsNullOrEmpty(authenticator.ClientDomain) ? authenticator.ClientUserName : authenticator.ClientDomain + "\\" + authenticator.ClientUserName;
                    request.ChangeOrRemoveHeader("Proxy-Authorization", "Proxy-Authorization",
                        "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + authenticator.ClientPassword)));
                    step = ChainedAuthenticationSteps.finalizedProcess;
                    Log.LogInfoID(LogLevel.Info, dialogID, "Chained proxy is answered with the Basic credentials of client {0}", user);
                    return true;
                }
                stage = ChainedAuthenticationStage.notAuthenticated;
            }

            Log.LogInfoID(LogLevel.Info, dialogID, "Chained proxy authentication failed, its answer goes to the client");
            responseToClient = HTTPInfo2.Latin1.GetString(response.RecomposeRequest());
            return false;
        }

        /// <summary>
        /// The next Negotiate/NTLM token with the default credentials, or null when the challenge
        /// offers neither, the round is over, or the remote negotiator can't be had.
        /// </summary>
        protected string PrepareNegotiateToken(string challenge)
        {
            try
            {
                if (step == ChainedAuthenticationSteps.preparingInitialToken)
                {
                    negotiatePackage = HasScheme(challenge, "Negotiate") ? "Negotiate" : HasScheme(challenge, "NTLM") ? "NTLM" : null;
                    if (negotiatePackage == null)
                    {
                        return null;
                    }
                    if (negotiator == null)
                    {
                        negotiator = new ChainedNegotiateAuthenticatorWrapper();
                    }
                    step = ChainedAuthenticationSteps.preparingTokenFromResponse;
                    return Convert.ToBase64String(negotiator.PrepareInitialToken());
                }
                if (step == ChainedAuthenticationSteps.preparingTokenFromResponse)
                {
                    int start = challenge.IndexOf(negotiatePackage + " ", StringComparison.OrdinalIgnoreCase);
                    if (start < 0)
                    {
                        return null;
                    }
                    string serverToken = challenge.Substring(start + negotiatePackage.Length + 1).Split(',')[0].Trim();
                    step = ChainedAuthenticationSteps.finalizedProcess;
                    return Convert.ToBase64String(negotiator.PrepareTokenFromResponse(Convert.FromBase64String(serverToken)));
                }
            }
            catch (Exception e)
            {
                Log.LogInfoID(LogLevel.Warning, dialogID, "WARNING: default credentials can't answer the chained proxy: {0}", e.Message);
            }
            return null;
        }

        static bool HasScheme(string challenge, string scheme)
        {
            foreach (string part in challenge.Split(','))
            {
                string name = part.Trim().Split(' ')[0];
                if (name.Equals(scheme, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ends the round: a round that sent its last credentials and was not refused authenticated.
        /// </summary>
        public void Reset()
        {
            stage = step == ChainedAuthenticationSteps.finalizedProcess && stage != ChainedAuthenticationStage.notAuthenticated ?
                ChainedAuthenticationStage.Authenticated : ChainedAuthenticationStage.tryingDefaultCredentials;
            step = ChainedAuthenticationSteps.preparingInitialToken;
        }

        public void Close()
        {
            negotiator = null;
        }
    }
}
