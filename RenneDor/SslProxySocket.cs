/*
 * Wraps a TCP client connection in TLS and moves data over it asynchronously, and also allows
 * plain-text exchanges before any handshake. A connection is secured either in the direct
 * constructor or later by EnableConnectionSecurity, after the clear-text methods have been used;
 * every clear-text method refuses once sslStream exists. ValidateServerCertificate runs inside the
 * handshake and, on rejection, stores a ready-made HTTP 502 response in
 * CertValidationErrorMessage. Encrypted reads chain themselves: ListenForData starts one, and
 * ReceiveDataDone hands the bytes to DataReceived and starts the next; a count of 0 tells the
 * owner to close. Sends keep at most one BeginWrite in flight, with the rest queued under
 * sendPendingSync and started one by one from SendDataDone.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Collections.Generic;
using System.Threading;
using LandeTroCertificateManager;
using System.Text;

namespace RenneDor
{
    /// <summary>
    /// Adds TLS on top of ProxySocket, reusing the base tcpClient, stream, receiveBuffer, ownerID,
    /// isActive and numberOfPacketsOnPipe.
    /// </summary>
    public class SslProxySocket : ProxySocket
    {
        /// <summary>
        /// Null until a handshake is attempted; while null the clear-text methods work, and
        /// SendData refuses.
        /// </summary>
        private SslStream sslStream;
        /// <summary>
        /// Key of the form "host:port", for example "example.com:443", under which accepted server
        /// certificates are handed to CertificateManager.
        /// </summary>
        private string cacheCertificateKey;
        /// <summary>
        /// Set only when ValidateServerCertificate rejects a certificate; it then holds a complete
        /// HTTP response, not just a reason.
        /// </summary>
        private string certValidationErrorMessage;
        /// <summary>
        /// True while a BeginWrite is outstanding; changed only inside the sendPendingSync lock.
        /// </summary>
        private bool sendPending;

        /// <summary>
        /// One write request; it is passed as the AsyncState of BeginWrite so that SendDataDone can
        /// read the length and the signal flag back, or it waits in sendDataQueue.
        /// </summary>
        private class SendOperationDetails
        {
            public byte[] dataToSend;
            public int dataLength;
            public bool signalWhenDataSentIsComplete;
            /// <summary>
            /// Receives the value of the ref argument at construction, which SendData has already
            /// set to null; it changes later only if starting this queued write throws.
            /// </summary>
            public Exception sendException;

            /// <summary>
            /// Stores the caller's array by reference, so the caller must not refill data before
            /// the write completes.
            /// </summary>
            public SendOperationDetails(byte[] data, int length, bool signalWhenDataSent, ref Exception ex)
            {
                dataToSend = data;
                dataLength = length;
                signalWhenDataSentIsComplete = signalWhenDataSent;
                sendException = ex;
            }
        }

        /// <summary>
        /// FIFO of writes that arrived while another was in flight; each is started only from the
        /// previous write's completion, so bytes reach the stream in call order.
        /// </summary>
        private Queue<SendOperationDetails> sendDataQueue = new Queue<SendOperationDetails>();
        private object sendPendingSync = new object();

        /// <summary>
        /// Null unless the last handshake rejected the certificate; a caller can forward this text
        /// to its own client as the reply.
        /// </summary>
        public string CertValidationErrorMessage
        {
            get
            {
                return certValidationErrorMessage;
            }
        }

        /// Overloaded constructor of SslProxySocket which can be used when the remote IP and port are known
        public SslProxySocket(ConnectionSettings settings) 
            : this(settings.HostName, settings.Port, settings.OwnerID, settings.DataReceived, settings.DataSent, settings.SslProtocol, settings.StartListening)
        {
        }

        /// constructor of SslProxySocket which can be used when the remote IP and port are known
        public SslProxySocket(string remoteServer, int remotePort, string _ownerID, DataReceivedHandler processData, DataSentHandler dataSentHandler, SslProtocols protocol, bool startListening)
            : base(remoteServer, remotePort, _ownerID, processData, dataSentHandler, false)
        {
            // The handshake runs synchronously here. Failures are not rethrown: they are logged
            // and stored in constructorException, and IsConnectionSecured stays unset, so callers
            // must check them.
            try
            {
                if (isActive)
                {
                    // The false argument is SslStream's leaveInnerStreamOpen, so closing sslStream
                    // also closes the network stream; every certificate goes through
                    // ValidateServerCertificate.
                    sslStream = new ConcurrentSslStream(tcpClient.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
                    // Must be set before AuthenticateAsClient, because the validation callback
                    // runs during the handshake and uses this key.
                    cacheCertificateKey = String.Format("{0}:{1}", remoteServer, this.remotePort);
                    // Blocks until the handshake ends, with no client certificate; a rejected
                    // certificate surfaces as AuthenticationException.
                    sslStream.AuthenticateAsClient(remoteServer, null, protocol, ProxyMonitor.proxyConfiguration.CheckForCertificateRevocation);
                    IsConnectionSecured = true;

                    Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - Remote server was authenticated and connection established. SSL Protocol: {0}, HashAlgorithm {1}, HashStrength {2}", sslStream.SslProtocol, sslStream.HashAlgorithm, HashStrengthOf(sslStream));
                    // When false, the caller must call ListenForData itself, for example after
                    // ResetOwner has installed the final handler.
                    if (startListening)
                        this.ListenForData();
                }
                else
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - cannot connect to the remote server");
            }
            catch (AuthenticationException ae)
            {
                if (ae.InnerException == null)
                    Log.LogInfoID(LogLevel.Warning, ownerID, "ERROR: SslProxySocket - AuthenticateAsClient to {0} failed with message: {1}", remoteServer, ae.Message);
                else
                    Log.LogInfoID(LogLevel.Warning, ownerID, "ERROR: SslProxySocket - Server authentication failed with message: {0}. Inner Exception: {1}", ae.Message, ae.InnerException.Message);
                // The validation callback may also have filled certValidationErrorMessage before
                // this exception was raised.
                this.constructorException = ae;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - unexpected error opening server {2} socket. Message: {0}, Stack Trace: {1}", ex.Message, ex.StackTrace, remoteServer);
                this.constructorException = ex;
            }
        }

        /// <summary>
        /// Connects to the proxy address only and defers TLS, so the clear-text methods can run
        /// first; EnableConnectionSecurity later uses remoteServer as the TLS target host.
        /// </summary>
        public SslProxySocket(string remoteServer, string remoteServerPort, string proxyAddress, int proxyPort, string _ownerID, DataReceivedHandler processData, DataSentHandler dataSentHandler)
            : base(proxyAddress, proxyPort, _ownerID, processData, dataSentHandler, false)
        {
            // Used as the host name in AuthenticateAsClient and in the blocking page text.
            RemoteServerAddress = remoteServer;
            cacheCertificateKey = String.Format("{0}:{1}", remoteServer, remoteServerPort);
        }

        /// Function to upgrade an existing ProxySocket to SslProxySocket using the SSL negotiation
        public bool EnableConnectionSecurity(SslProtocols protocol, ref Exception exception)
        {
            // Returns true when already secured. Returns false, with the error in exception, when
            // the socket is inactive, a read is marked pending, or the handshake fails.
            try
            {
                if (IsConnectionSecured)
                {
                    Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket's connection security is already enabled");
                    return true;
                }

                if (IsListening || !isActive)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket not active or already in listening mode - cannot enable ssl");
                    return false;                    
                }

                // sslStream is assigned before the handshake, so even a failed attempt disables
                // the clear-text methods from then on.
                sslStream = new ConcurrentSslStream(tcpClient.GetStream(), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null);
                sslStream.AuthenticateAsClient(RemoteServerAddress, null, protocol, ProxyMonitor.proxyConfiguration.CheckForCertificateRevocation);
                Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket: remote server was authenticated and connection established. Ssl Protocol: {0}, HashAlgorithm {1}, HashStrength {2}", sslStream.SslProtocol, sslStream.HashAlgorithm, HashStrengthOf(sslStream));
                // The encrypted read chain starts right after the handshake; ListenForData catches
                // its own errors, so IsConnectionSecured is still set below.
                ListenForData();
                IsConnectionSecured = true;
            }
            catch (AuthenticationException ae)
            {
                if (ae.InnerException == null)
                    Log.LogInfoID(LogLevel.Warning, ownerID, "ERROR: SslProxySocket - AuthenticateAsClient to {0} using {1} has failed with message: {2}.", RemoteServerAddress, protocol, ae.Message);
                else
                    Log.LogInfoID(LogLevel.Warning, ownerID, "ERROR: SslProxySocket - AuthenticateAsClient to {0} using {1} has failed with message: {2}. Inner Exception: {3}.", RemoteServerAddress, protocol, ae.Message, ae.InnerException.Message);
                // For a certificate rejection, the caller can also read
                // CertValidationErrorMessage.
                exception = ae;
                return false;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - unexpected error enabling {0} on server {1} socket. Message: {2}, Stack Trace: {3}.", protocol, RemoteServerAddress, ex.Message, ex.StackTrace);
                exception = ex;
                return false;
            }

            // Reached only when the handshake and ListenForData returned without an exception.
            return true;
        }

        /// <summary>
        /// Accepts in three cases: no policy errors; revocation checking is on and the only problem
        /// is one RevocationStatusUnknown chain status; or chain errors whose statuses are all
        /// NotTimeValid within the configured date rules. Every acceptance first copies the
        /// certificate to CertificateManager under cacheCertificateKey. Rejections are tested in a
        /// fixed order, not available, then name mismatch, then chain errors, so a certificate with
        /// both a name mismatch and chain errors reports the mismatch.
        /// </summary>
        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            string certificateStatus;

            // Masking out RemoteCertificateChainErrors means any other policy error blocks this
            // path. For example, ChainErrors with the single status RevocationStatusUnknown is
            // accepted, but NameMismatch|ChainErrors masks to NameMismatch and falls through.
            if (ProxyMonitor.proxyConfiguration.CheckForCertificateRevocation && chain.ChainStatus.Length == 1 && chain.ChainStatus[0].Status == X509ChainStatusFlags.RevocationStatusUnknown
                && (sslPolicyErrors & ~SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.None)
            {
                /// An unknown revocation status as the only error is accepted.
                CertificateManager.CopyCertificateAndAddtoStore(cacheCertificateKey, certificate);
                Log.LogInfoID(LogLevel.Info, ownerID, "The remote server certificate does not contain CRL Distribution Point information.");
                return true;
            }
            else if (sslPolicyErrors == SslPolicyErrors.None)
            {
                CertificateManager.CopyCertificateAndAddtoStore(cacheCertificateKey, certificate);
                return true;
            }

            // Each status text is followed by ", ", so the statuses "A" and "B" give "A, B, ".
            certificateStatus = String.Empty;
            for (int i = 0; i < chain.ChainStatus.Length; i++)
                certificateStatus += chain.ChainStatus[i].StatusInformation + ", ";

            string certInfo = String.Format("Certificate details: Serial number {0}; Subject {1}; Issuer {2}; Effective date {3}; Expiration date {4}.",
                certificate.GetSerialNumberString(), certificate.Subject, certificate.Issuer, certificate.GetEffectiveDateString(), certificate.GetExpirationDateString());

            Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - Server certificate validation error: {0}. {1} Status information: {2}.",
                sslPolicyErrors, Environment.NewLine + certInfo, certificateStatus);

            // Tested with a bitwise AND because several policy flags can be set together.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
            {
                certValidationErrorMessage = FormatValidationErrorMessage("The remote server certificate is not available.", "the remote server certificate is not available");
                return false;
            }
            else if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                certValidationErrorMessage = FormatValidationErrorMessage("The name on the SSL server certificate supplied by the destination server does not match the name of the host requested", "the name on the SSL server certificate supplied by the destination server does not match the name of the host requested");
                return false;
            }
            else if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
            {
                // The first status other than NotTimeValid rejects the certificate. NotTimeValid
                // entries go through the date checks on the leaf certificate's dates, and an empty
                // ChainStatus array skips the loop and accepts.
                for (int i = 0; i < chain.ChainStatus.Length; i++)
                {
                    if (chain.ChainStatus[i].Status != X509ChainStatusFlags.NotTimeValid)
                    {
                        certValidationErrorMessage = FormatValidationErrorMessage("The SSL server certificate has chain errors", "the SSL server certificate has chain errors");
                        return false;
                    }
                    
                    // The expiry check adds a grace period: with ExpiredCertExtendedValidityDays
                    // at 30, a certificate that expired 20 days before VerificationTime passes and
                    // one that expired 40 days before is blocked, but only when
                    // BlockExpiredCertificates is set. The not-yet-valid check has no grace period
                    // and blocks only when BlockNotYetValidCertificates is set.
                    DateTime effectiveDate = DateTime.Parse(certificate.GetEffectiveDateString());
                    DateTime expirationDate = DateTime.Parse(certificate.GetExpirationDateString());

                    /// Check if the certificate expiration date is exceeded
                    if (expirationDate.AddDays(ProxyMonitor.proxyConfiguration.ExpiredCertExtendedValidityDays) < chain.ChainPolicy.VerificationTime && ProxyMonitor.proxyConfiguration.BlockExpiredCertificates)
                    {
                        certValidationErrorMessage = FormatValidationErrorMessage("The SSL server certificate supplied by a destination server expired", "the certificate supplied by the destination server has expired");
                        return false;
                    }

                    /// Check if the certificate effective date is reached
                    if (chain.ChainPolicy.VerificationTime < effectiveDate && ProxyMonitor.proxyConfiguration.BlockNotYetValidCertificates)
                    {
                        certValidationErrorMessage = FormatValidationErrorMessage("The SSL server certificate supplied by a destination server is not yet valid", "the certificate supplied by the destination server is not yet valid");
                        return false;
                    }
                } 

                // Every chain status was NotTimeValid and no date rule blocked it.
                CertificateManager.CopyCertificateAndAddtoStore(cacheCertificateKey, certificate);
                return true;
            }

            // Reached only for flag values outside the three tested bits; such a certificate is
            // rejected without setting certValidationErrorMessage.
            return false;
        }

        /// <summary>
        /// Builds a complete HTTP/1.1 502 response: statusReason goes into the status line, and
        /// details completes the sentence "blocked from connecting to RemoteServerAddress because
        /// …" in a small HTML page.
        /// </summary>
        public string FormatValidationErrorMessage(string statusReason, string details)
        {
            string htmlBody = 
                string.Format("<html><head><title>LANDETRO WebMonitor</title><meta http-equiv=Content-Type content=\"text/html; charset=utf-8\"></head>" +
                    "<body style=\"padding:50px 50px;\"><h4 style=\"text-align: left;\">LANDETRO WebMonitor</h4>" +
                    "<p style=\"text-align: center;\">You have been blocked from connecting to " + RemoteServerAddress + " because {0}.</p>" +
                    "</body></html>",
                    details);

            // Content-Length is the UTF-8 byte count of the body, not its character count, so
            // non-ASCII text still gives a correct length; for a 300-byte body the header reads
            // "Content-Length: 300", and the blank line after it separates headers from body.
            string validationResponse =
                string.Format("HTTP/1.1 502 Proxy Error ({0})\r\n" +
                    "Via: 2.0 LANDETRO WebMonitor Proxy\r\n" +
                    "Proxy-agent: RenneDor/2.0\r\n" +
                    "Connection: close\r\n" +
                    "Proxy-Connection: close\r\n" +
                    "Pragma: no-cache\r\n" +
                    "Cache-Control: no-cache\r\n" +
                    "Content-Type: text/html\r\n" +
                    "Content-Length: {1}\r\n\r\n{2}",
                    statusReason, System.Text.Encoding.UTF8.GetByteCount(htmlBody), htmlBody);

            return validationResponse;
        }

        // Called when we finish receiving the data
        public override void ReceiveDataDone(IAsyncResult asyncRes)
        {
            // Completion of each encrypted BeginRead. It hands the bytes to DataReceived, clears
            // the buffer and starts the next read. A read failure, a failure to restart, or an
            // exception ends the chain with a final SignalDataReceived(0). A zero-byte read is
            // passed on once and ends the chain without a second signal.
            SocketError socketErrorCode = SocketError.Success;
            int bytesReceived = 0;
            // Captured before the handler runs, so a ResetOwner inside the handler is detected and
            // the next read is left for the new owner to start through ListenForData.
            string ownerIDSave = ownerID;
            
            try
            {
                IsListening = false;

                // Returns without calling the handler when the client is already disconnected.
                if (!tcpClient.Connected)
                {
                    if (!isActive)
                        Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket, ReceiveDataDone: Socket already closed on {0}", endPointType);

                    IsListening = false;
                    isActive = false;
                    
                    return; // we are not ready
                }

                if (isActive)
                {
                    try
                    {
                        bytesReceived = sslStream.EndRead(asyncRes);
                    }
                    catch (Exception ex)
                    {
                        Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - error receiving data {0}, {1}", ex.Message, ex.StackTrace);
                        // -1 marks a failed read so that the shared branch below handles it.
                        bytesReceived = -1;
                    }

                    if (bytesReceived < 0)
                    {
                        Log.LogInfoID(LogLevel.Warning, ownerID, "EVENT: SslProxySocket - could not complete data reception from {0}", endPointType);

                        bytesReceived = 0;
                        isActive = false;
                    }
                    else
                    {
                        // The handler gets the shared buffer with bytesReceived valid bytes; 0
                        // means the peer ended the stream.
                        SignalDataReceived(bytesReceived);

                        bool ownerChanged = ownerIDSave != ownerID;
                        // The buffer is zeroed and reused for the next read, so a handler must
                        // copy what it needs before returning.
                        if (!ownerChanged && bytesReceived > 0 && isActive)
                        {
                            // clear the current buffer
                            for (int i = 0; i < ProxySocket.RECEIVING_BUFFER_SIZE; i++)
                                receiveBuffer[i] = 0;

                            // listen again for more data
                            try
                            {
                                Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - Start receiving more data on end {0}", endPointType);

                                // Set before BeginRead because the completion can run on another
                                // thread before BeginRead returns, and it starts by clearing
                                // IsListening.
                                IsListening = true;
                                asyncRes = sslStream.BeginRead(receiveBuffer, 0, ProxySocket.RECEIVING_BUFFER_SIZE, new AsyncCallback(ReceiveDataDone), null);

                                // Clearing isActive here makes the check below send the close
                                // signal.
                                if (asyncRes == null)
                                {
                                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - error listening for MORE data on end {0}, error {1}, {2}", endPointType, socketErrorCode, endPointType);

                                    IsListening = false;
                                    isActive = false;
                                    
                                    bytesReceived = 0; // will signal closing the connection
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - begin receiving more data  {0}, {1}", ex.Message, ex.StackTrace);
                                
                                IsListening = false;
                                isActive = false;
                            }
                        }
                        else
                            Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - No more receiving more data on end {0}, bytesReceived {1}, isActive {2}", endPointType, bytesReceived, isActive);
                    }
                }

                // Tells the owner to close only once the socket has been marked inactive.
                if (!isActive)
                {
                    /// signal to close the socket 
                    SignalDataReceived(0);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected failure still notifies the owner with 0 so the pair of
                // connections can be torn down.
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - receiving more data {0}, {1}, {2}, {3}", ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : "", endPointType);

                isActive = false;
                IsListening = false;

                // signal to close the socket
                SignalDataReceived(0);
            }
        }

        /// <summary>
        /// Copies the delegate first, so a concurrent ResetOwner between the null check and the
        /// call cannot leave a null to invoke.
        /// </summary>
        private void SignalDataReceived(int bytesReceived)
        {
            DataReceivedHandler dataReceivedHandler = DataReceived;
            if (dataReceivedHandler != null)
                dataReceivedHandler(receiveBuffer, bytesReceived);
            else
                Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - NULL handler in datareceive");
        }

        /// <summary>
        /// Only the receive side moves to the new owner; DataSent is untouched, so send
        /// notifications still go to the original handler.
        /// </summary>
        public override void ResetOwner(string ownerId, DataReceivedHandler ownerHandler)
        {
            ownerID = ownerId;
            DataReceived = ownerHandler;
        }

        /// Async function used to send data, NOT MEANT FOR CONNECTION SECURITY NEGOTIATION DATA
        public override bool SendData(byte[] data, int length, bool signalWhenDataSent, ref Exception ex)
        {
            // Returns true once the write is started or queued, not when it is sent. Returns false
            // when there is no TLS stream or on an exception. On a closed socket it returns true
            // only for a zero-length request.
            ex = null;

            try
            {
                if (sslStream == null)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "SslProxySocket, SendData - sslstream null, type {0}", endPointType);
                    return false;
                }

                // Both checks must fail for the socket to count as closed; the client is then
                // closed here.
                if (!tcpClient.Connected && !isActive)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "SslProxySocket, SendData - socket already closed, type {0}", endPointType);
                    tcpClient.Close();
                    return length > 0 ? false : true;
                }
                Log.LogInfoID(LogLevel.Info, ownerID, "Send pending {0} Queue count {1}", sendPending, sendDataQueue.Count);
                lock(sendPendingSync)
                {
                    // The first write starts at once. numberOfPacketsOnPipe counts started but
                    // unfinished writes, which Close waits on; queued ones are not counted until
                    // started.
                    if (!sendPending)
                    {
                        sendPending = true;
                        sslStream.BeginWrite(data, 0, length, new AsyncCallback(SendDataDone), new SendOperationDetails(data, length, signalWhenDataSent, ref ex));
                        Interlocked.Increment(ref numberOfPacketsOnPipe);
                    }
                    else
                    {
                        // Queued while a write is in flight; SendDataDone will start it later.
                        SendOperationDetails operationDetails = new SendOperationDetails(data, length, signalWhenDataSent, ref ex);
                        sendDataQueue.Enqueue(operationDetails);
                    }
                }

                // Back-pressure on the caller: with 12 queued writes, this thread sleeps 12*5 = 60
                // ms before returning.
                if (sendDataQueue.Count > 10)
                {
                    System.Threading.Thread.Sleep(sendDataQueue.Count*5);
                } 

                return true;
            }
            catch (Exception excp)
            {
                // The exception is returned through ex, and the method returns false.
                ex = excp;
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - unexpected error sending data to {2}. Error: {0}, {1}", excp.Message, excp.StackTrace, endPointType);
            }

            return false;
        }

        /// <summary>
        /// Finishes one write, reports it through DataSent when asked, then, under the lock, either
        /// clears sendPending or starts the next queued write. Starting the next write from here
        /// keeps one write outstanding at a time and preserves order.
        /// </summary>
        public override void SendDataDone(IAsyncResult asyncRes)
        {
            try
            {
                // Balances the increment made when this write was started, before any early
                // return.
                Interlocked.Decrement(ref numberOfPacketsOnPipe);

                if (!tcpClient.Connected)
                {
                    if (isActive)
                        Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket, SendDataDone: Socket already closed");
                    
                    Close(false);
                    
                    return; // we are not ready
                }

                // This is the same SendOperationDetails object that was passed to BeginWrite.
                SendOperationDetails sentOperation = (SendOperationDetails)asyncRes.AsyncState;
                bool signalWhenDataSent = sentOperation.signalWhenDataSentIsComplete;

                int sentBytes = 0;
                try
                {
                    sslStream.EndWrite(asyncRes);
                    // EndWrite returns no count, so the requested length is reported as sent.
                    sentBytes = sentOperation.dataLength;
                }
                catch (Exception ex)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - Error sending data DONE on {2} socket. Error: {0}, {1}", ex.Message, ex.StackTrace, endPointType);
                    sentBytes = -1;
                }

                if (sentBytes < 0)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "ERROR: SslProxySocket - Could not complete sending request from {0}", endPointType);

                    Close(false);
                    
                    return;
                }

                DataSentHandler dataSentHandler = DataSent;
                if (dataSentHandler != null)
                {
                    if (signalWhenDataSent)
                        dataSentHandler(sentBytes, ownerID, false, null);
                }
                // The same lock as SendData, so a write cannot be queued after the queue is found
                // empty but before sendPending is cleared.
                lock(sendPendingSync)
                {
                    if (sendDataQueue.Count == 0)
                    {
                        sendPending = false;
                        Log.LogInfoID(LogLevel.Info, ownerID, "SendDataDone found no pending data in the queue. Sending status was reset.");
                    }
                    else
                    {
                        Log.LogInfoID(LogLevel.Info, ownerID, "SendDataDone will send data from queue.");
                        SendOperationDetails details = sendDataQueue.Dequeue();
                        try
                        {
                            if (!tcpClient.Connected && !isActive)
                            {
                                Log.LogInfoID(LogLevel.Warning, ownerID, "SslProxySocket, SendData - socket already closed, type {0}", endPointType);
                                tcpClient.Close();
                                return;
                            }
                            sslStream.BeginWrite(details.dataToSend, 0, details.dataLength, new AsyncCallback(SendDataDone), details);
                            Interlocked.Increment(ref numberOfPacketsOnPipe);
                        }
                        catch (Exception excp)
                        {
                            details.sendException = excp;
                            // The dequeued write is dropped, and clearing sendPending lets the
                            // next SendData start a fresh write.
                            sendPending = false;
                            Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket, SendDataDone - unexpected error sending data to {2}. Error: {0}, {1}", excp.Message, excp.StackTrace, endPointType);
                        }                    
                    }
                }
            }
            catch (Exception ex)
            {
                // Closes the socket and notifies the owner with 0, as ReceiveDataDone does.
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - error at end of send data DONE on {2} socket. Closing socket. Error: {0}, {1}", ex.Message, ex.StackTrace, endPointType);
                
                isActive = false;
                IsListening = false;
                Close(false);

                // signal to close the socket
                SignalDataReceived(0);

                return;
            }
        }

        // Function to upgrade the socket to receive inbound data asynchronously - used on the server side
        public override void ListenForData()
        {
            // Starts the encrypted read chain; does nothing if a read is already pending. Before
            // any handshake sslStream is null, so the method logs and returns without closing the
            // connection.
            try
            {
                if (IsListening)
                    return;
                
                if (tcpClient == null || !tcpClient.Connected)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: can't start listening on a socket which is not connected");
                    isActive = false;
                    // Null-conditional, because this path is also reached when tcpClient itself is
                    // null.
                    sslStream?.Close();
                    tcpClient?.Close();
                    return;
                }
                
                Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - Start receiving on end {0}", endPointType);

                IAsyncResult asyncRes = null;

                if(sslStream != null)
                    asyncRes = sslStream.BeginRead(receiveBuffer, 0, ProxySocket.RECEIVING_BUFFER_SIZE, new AsyncCallback(ReceiveDataDone), null);

                if (asyncRes == null)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - error listening for data on end {0}. Closing the socket..", endPointType);
                    // Close runs only when a TLS stream exists, so an early call before the
                    // handshake leaves the plain connection open.
                    if (sslStream != null)
                        Close(false);
                    return;
                }
                
                IsListening = true;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - unexpected error listening for data on end {0}. Socket will close. Error {1}, {2}", endPointType, ex.Message, ex.StackTrace);
                Close(false);
                return;
            }
        }

        /// Sync function to receive clear data only - used on both client and server call
        public byte[] ReceiveDataInClear()
        {
            // Blocking clear-text read on the base stream, allowed only before TLS and when no
            // read is pending. It returns an array of exactly the bytes read; 120 bytes read gives
            // a 120-byte array, and an empty array means the stream ended. It returns null when
            // refused or on error.
            byte[] data = null;
            int bytesReceived = 0;

            try
            {
                if (IsListening || sslStream != null)
                    return null;
                
                if (!tcpClient.Connected)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: can't start listening on a socket which is not connected");
                    isActive = false;
                    // base.Close is enough here, because the guard above has ensured sslStream is
                    // null.
                    base.Close(false);
                    return null;
                }
                
                Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - Start ReceiveDataInClearSync on end {0}", endPointType);

                // Marked as listening for the duration of the blocking read, so other clear-text
                // calls and EnableConnectionSecurity refuse meanwhile.
                IsListening = true; 
                bytesReceived = stream.Read(receiveBuffer, 0, receiveBuffer.Length);
                IsListening = false;
                data = new byte[bytesReceived];
                Array.Copy(receiveBuffer, data, bytesReceived);

                for (int i = 0; i < ProxySocket.RECEIVING_BUFFER_SIZE; i++)
                    receiveBuffer[i] = 0;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket, ReceiveDataInClearSync - unexpected error listening for data on end {0}. Socket will close. Error {1}, {2}", endPointType, ex.Message, ex.StackTrace);
                base.Close(false);
            }

            return data;
        }

        /// Sync function to send clear data only - used on both client and server call
        public bool SendDataInClear(byte[] data, int length)
        {
            // Blocking clear-text write with the same guards as ReceiveDataInClear; it returns
            // true once Write has returned.
            try
            {
                if (IsListening || sslStream != null)
                    return false;
                
                if ( !tcpClient.Connected)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: can't send data in clear on a socket which is not connected");
                    isActive = false;
                    base.Close(false);
                    return false;
                }
                
                Log.LogInfoID(LogLevel.Info, ownerID, "SyncSendDataInClear on end {0}", endPointType);

                stream.Write(data, 0, length);                
                
                return true;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket, SendDataInClear - unexpected error writing data on end {0}. Socket will close. Error {1}, {2}", endPointType, ex.Message, ex.StackTrace);
                Close(false);
                return false;
            }
        }

        /// Async function to receive clear data only - used on both client and server call
        public void BeginReceiveDataInClear()
        {
            // Starts one asynchronous clear-text read completed by EndReceiveDataInClear. It is
            // not re-armed automatically, so each call yields one delivery.
            try
            {
                if (IsListening || sslStream != null)
                    return;
                
                if (!tcpClient.Connected)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: can't start to receive clear data on a socket which is not connected");
                    isActive = false;
                    base.Close(false);
                    return;
                }
                
                Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - BeginReceiveDataInClear on end {0}", endPointType);

                IAsyncResult asyncRes = stream.BeginRead(receiveBuffer, 0, ProxySocket.RECEIVING_BUFFER_SIZE, new AsyncCallback(EndReceiveDataInClear), null);
                if (asyncRes == null)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: error listening for data on end {0}. Closing the socket..", endPointType);
                    
                    isActive = false;
                    base.Close(false);
                    
                    return;
                }
                
                IsListening = true;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket, BeginReceiveDataInClear - unexpected error listening for data on end {0}. Socket will close. Error {1}, {2}", endPointType, ex.Message, ex.StackTrace);
                base.Close(false);
            }
        }

        /// Async callback completing the reception of clear data - used on both client and server call
        public void EndReceiveDataInClear(IAsyncResult asyncRes)
        {
            // The handler is captured before anything else, so the same delegate is used on the
            // success path and on the failure path.
            int bytesReceived = 0;
            DataReceivedHandler dataReceivedHandler = DataReceived;

            try
            {
                // If the client is disconnected, isActive is cleared and the block below is
                // skipped, so the handler is not called.
                if (!tcpClient.Connected)
                {
                    if (isActive)
                    {
                        Log.LogInfoID(LogLevel.Info, ownerID, "ERROR: SslProxySocket, EndReceiveDataInClear: Socket already closed on end {0}", endPointType);
                        isActive = false;
                    }

                    IsListening = false;
                }

                if (isActive)
                {
                    try
                    {
                        bytesReceived = stream.EndRead(asyncRes);
                    }
                    catch (Exception ex)
                    {
                        Log.LogInfoID(LogLevel._Error, ownerID, "ERROR receiving data {0}, {1}", ex.Message, ex.StackTrace);
                        bytesReceived = -1;
                    }

                    // Cleared before the handler runs, so the handler may call
                    // BeginReceiveDataInClear again or EnableConnectionSecurity.
                    IsListening = false;
                    // A failed read closes the socket but still calls the handler with 0 as the
                    // close signal.
                    if (bytesReceived < 0)
                    {
                        Log.LogInfoID(LogLevel.Warning, ownerID, "EVENT: could not complete data reception from {0}", endPointType);    
                        bytesReceived = 0;
                        isActive = false;
                        base.Close(false);
                    }
                    
                    if (dataReceivedHandler != null)
                        dataReceivedHandler(receiveBuffer, bytesReceived);
                    else
                        Log.LogInfoID(LogLevel.Info, ownerID, "Warning: SslProxySocket, EndReceiveDataInClear - NULL received data handler");

                    // The buffer is cleared after the handler returns, so the handler must copy
                    // the data it keeps.
                    for (int i = 0; i < ProxySocket.RECEIVING_BUFFER_SIZE; i++)
                        receiveBuffer[i] = 0;
                }
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR SslProxySocket EndReceiveDataInClear receiving data {0}, {1}, {2}, {3}", ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : "", endPointType);

                isActive = false;
                IsListening = false;

                if (dataReceivedHandler != null)
                    dataReceivedHandler(receiveBuffer, 0);
                else
                    Log.LogInfoID(LogLevel.Info, ownerID, "Warning: SslProxySocket, EndReceiveDataInClear - NULL received data handler");
            }
        }

        /// <summary>
        /// Marks the socket inactive, optionally waits for started writes to finish, then closes
        /// the TLS stream and the client.
        /// </summary>
        public override void Close(bool waitForPipeMessagesToBeSent)
        {
            Log.LogInfoID(LogLevel.Info, ownerID, "--- SslProxySocket - Connection closing (wait for messages to be sent {0}) ...", waitForPipeMessagesToBeSent);
            try
            {
                isActive = false;

                if (waitForPipeMessagesToBeSent && connectionSocket.Connected)
                {
                    // Polls every 500 ms up to 10 times, so it waits at most about 5 seconds for
                    // numberOfPacketsOnPipe to reach 0.
                    int i = 10;
                    while (i-- > 0)
                    {
                        System.Threading.Thread.Sleep(500);
                        if (numberOfPacketsOnPipe == 0)
                            break;
                    }

                    if (numberOfPacketsOnPipe != 0)
                        Log.LogInfoID(LogLevel.Warning, ownerID, "SslProxySocket - Forcing close on socket while remaining {0} messages on pipe", numberOfPacketsOnPipe);
                }

                Log.LogInfoID(LogLevel.Info, ownerID, "--- SslProxySocket - Connection closing 1...");

                if (tcpClient != null)
                {
                    try
                    {
                        // Errors from closing the TLS stream are ignored, so tcpClient is still
                        // closed.
                        if(sslStream != null)
                            sslStream.Close();
                    }
                    catch (Exception) { }

                    tcpClient.Close();
                    Log.LogInfoID(LogLevel.Info, ownerID, "SslProxySocket - Connection closed");
                }
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: SslProxySocket - unexpected error closing the {0} socket {1}, {2}", endPointType, ex.Message, ex.StackTrace);
            }
        }
    }
}
