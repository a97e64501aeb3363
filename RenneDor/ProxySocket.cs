/*
 * Wraps one TCP connection of a proxy, either a socket accepted from a client or an outgoing
 * connection to a server that it resolves and connects itself. Incoming data arrives through a
 * chain of asynchronous reads: each completion hands the shared receiveBuffer to the DataReceived
 * handler and then issues the next read, and a call with zero bytes tells the handler the
 * connection ended. Before reading, a client connection can peek at its first bytes to get the TLS
 * server name and choose between bridging and normal listening, or it can be switched to TLS by
 * writing a success message and then authenticating as server, after which the encrypted stream
 * replaces the plain one. Sends are either blocking or asynchronous; asynchronous ones are counted
 * so that senders are throttled and Close can wait for them to finish. A timestamp of the last
 * completed operation is kept under a lock for outside readers.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RenneDor;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using LandeTroCertificateManager;

namespace RenneDor
{
    #region ProxySocketBase
    public class ProxySocket 
    {
        /// <summary>
        /// Single buffer used by every read and peek; handlers get this same array, and
        /// ReceiveDataDone zeroes it after the handler returns, so a handler must consume or copy
        /// the bytes before returning.
        /// </summary>
        protected byte[] receiveBuffer;
        /// <summary>
        /// Read once from application settings when the type is initialised; it sizes every receive
        /// buffer and is the count passed to every BeginRead and BeginReceive.
        /// </summary>
        public static readonly int RECEIVING_BUFFER_SIZE = ProxyEngine.Properties.Settings.Default.ProxySocketBufferSize;
        /// <summary>
        /// Milliseconds Close waits on noPacketsOnPipe for pending asynchronous writes before it
        /// closes anyway.
        /// </summary>
        public const int noPacketsOnPipeWaitTimeout = 4000;
        /// <summary>
        /// Number of BeginWrite calls not yet completed in SendDataDone; changed only through
        /// Interlocked, it drives both the sender throttle and the noPacketsOnPipe event.
        /// </summary>
        protected int numberOfPacketsOnPipe = 0;
        /// <summary>
        /// When true, ReceiveDataDone still delivers the data it got but issues no further read;
        /// receiving resumes only when ListenForData is called again.
        /// </summary>
        public bool stopListeningCycle = false;
        /// <summary>
        /// Volatile because ResetOwner can change it while a read callback runs on another thread;
        /// ReceiveDataDone compares it before and after delivery to see whether the socket was
        /// handed to a new owner.
        /// </summary>
        protected volatile string ownerID = "";
        /// <summary>
        /// Limit for SendDataHelper's throttle: callers sleep while more writes than this are
        /// pending. The default of 20 is replaced in both constructors by the ProxyMonitor value
        /// when that value is positive.
        /// </summary>
        protected int maximumNumberOfPacketsOnPipe = 20;

        /// <summary>
        /// Text form of the peer's address: the accepted remote endpoint for a client socket, the
        /// resolved destination for a server socket. The transparent authentication checks key on
        /// it.
        /// </summary>
        public string remoteIP = "";
        /// <summary>
        /// Host name passed to the server constructor, or the TLS server name that PeekDataDone
        /// stores on a successful parse; used for the transfer mode choice and the authentication
        /// exception check.
        /// </summary>
        public string RemoteServerAddress
        {
            get;
            protected set;
        }

        /// <summary>
        /// Only TLS 1.2 is offered when this socket authenticates to a client.
        /// </summary>
        private SslProtocols SslProtocolForClients = SslProtocols.Tls12;

        /// <summary>
        /// Written only while holding lastCompletedOperationLock; a server end stamps it on reads,
        /// sends and send completions, and a client end stamps it when the success message is
        /// written and when the TLS handshake succeeds.
        /// </summary>
        private DateTime   lastCompletedOperation = DateTime.Now;
        public  object lastCompletedOperationLock = new object();
        /// <summary>
        /// Returns a snapshot taken under the lock; Monitor.Enter with ref lockTaken lets the
        /// finally release the lock only when it was really acquired.
        /// </summary>
        public  DateTime LastCompletedOperation  
        {
            get
            {
                bool lockTaken = false;
                DateTime ret = lastCompletedOperation;
                try
                {
                    Monitor.Enter(lastCompletedOperationLock, ref lockTaken);
                    ret = lastCompletedOperation;
                }
                finally
                {
                    if (lockTaken)
                    {
                        Monitor.Exit(lastCompletedOperationLock);
                    }
                }
                return ret;
            }
        }

        /// <summary>
        /// Starts signalled because no writes are pending; reset on every asynchronous send and set
        /// again when the pending count returns to zero, which is what Close waits on.
        /// </summary>
        public ManualResetEventSlim noPacketsOnPipe = new ManualResetEventSlim(true);

        /// <summary>
        /// Reads through tcpClient.Client, so it is only usable once a TcpClient has been built
        /// around the socket.
        /// </summary>
        public  System.Net.EndPoint RemoteEndPoint
        {
            get
            {
                return tcpClient.Client.RemoteEndPoint;
            }
        }

        public System.Net.EndPoint LocalEndPoint
        {
            get
            {
                return tcpClient.Client.LocalEndPoint;
            }
        }

        /// <summary>
        /// Returns the current owner, which ResetOwner can change during the socket's life.
        /// </summary>
        public string GetOwner()
        {
            return ownerID;
        }

        /// <summary>
        /// Becomes true only after AuthenticateAsServer succeeds; EnableConnectionSecurity checks
        /// it so the success message and the handshake run at most once.
        /// </summary>
        private bool connectionSecured = false;
        public bool IsConnectionSecured
        {
            get
            {
                return connectionSecured;
            }
            protected set
            {
                connectionSecured = value;
                
            }
        }

        private bool isPersistent = true;
        public bool IsConnectionPersistent
        {
            get
            {
                return isPersistent;
            }
            set
            {
                isPersistent = value;
            }
        }

        /// <summary>
        /// Requires tcpClient; on a socket not yet secured it writes the success message on the
        /// plain stream and then runs the handshake. The order matters: the stream field is
        /// replaced only after authentication succeeds, so the message goes out unencrypted and the
        /// peer can start TLS after reading it.
        /// </summary>
        public void EnableConnectionSecurity(string cacheKeyForCertificateCopy, string connectSuccededMessage)
        {
            if (tcpClient == null)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: ProxySocket, EnableConnectionSecurity - TCP client is not initialized");
                return;
            }
            
            // On an already secured connection the call does nothing, so the success message is
            // not sent twice.
            if (!IsConnectionSecured)
            {
                // Send message back to client that the connection succeded.
                SendConnectSuccessMessage(connectSuccededMessage);

                // Authentica server connection for client.
                AuthenticateSecureClientConnection(cacheKeyForCertificateCopy);
            }
        }

        /// <summary>
        /// Wraps the current stream in a ConcurrentSslStream, gets a certificate for cacheKey and
        /// authenticates to the client. On success the encrypted stream replaces the plain one, so
        /// every later read and write goes through TLS; on failure the error is logged, the cached
        /// certificate may be removed, and the TLS wrapper is closed while stream still holds the
        /// plain stream and IsConnectionSecured stays false.
        /// </summary>
        public void AuthenticateSecureClientConnection(string cacheKey)
        {
            Log.LogInfoID(LogLevel.Info, ownerID, "ProxySocket: AuthenticateSecureClientConnection... ");
            
            // Create an SSL stream for client.
            SslStream clientSsl = new ConcurrentSslStream(stream);

            // Create server certificate.
            X509Certificate serverCertificate = null;
            {
                try
                {
                    // The same cacheKey is used below to remove the certificate when the handshake
                    // fails in a particular way.
                    serverCertificate = LandeTroCertificateManager.CertificateManager.GetCertificateForAddress(cacheKey);

                    // Authentica to client.
                    Log.LogInfoID(LogLevel.Info, ownerID, "ProxySocket: AuthenticateAsServer... ");
                    // Blocking handshake: false means no client certificate is requested, the last
                    // true asks for a revocation check of the certificate.
                    clientSsl.AuthenticateAsServer(serverCertificate, false, SslProtocolForClients, true);

                    // Stamps the time of the finished handshake under the same lock the getter
                    // uses.
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(lastCompletedOperationLock, ref lockTaken);
                        lastCompletedOperation = DateTime.Now;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(lastCompletedOperationLock);
                        }
                    }
                    // HashStrengthOf is used instead of the property so that logging cannot throw
                    // after the handshake has succeeded.
                    Log.LogInfoID(LogLevel.Info, ownerID, "ProxySocket: Client connection Ssl authentication succedded.  Ssl Protocol: {0}, HashAlgorithm {1}, HashStrength {2}",
                                                            clientSsl.SslProtocol, clientSsl.HashAlgorithm, HashStrengthOf(clientSsl));
                    
                    // Replace the NetworkStream with the SslStream for Https connection.
                    this.stream = clientSsl;

                    // set the connection secured for future writings in the socket.
                    IsConnectionSecured = true;
                }
                catch (Exception ee)
                {
                    // A Win32Exception is logged with its native error code; any other exception
                    // is logged whole.
                    Win32Exception w32Ex = ee as Win32Exception;
                    if (w32Ex != null)
                    {
                        Log.LogInfoID(LogLevel.Warning, ownerID, "ProxySocket: Authentication failed with error: {0}. Native Error Code {1}. Closing the connection", w32Ex.Message, w32Ex.NativeErrorCode);
                    }
                    else
                    {
                        Log.LogInfoID(LogLevel.Warning, ownerID, "ProxySocket: Authentication failed with error: {0}. Closing the connection.", ee);
                    }
                    // Only an inner exception with this exact message, compared
                    // case-insensitively, removes the certificate stored under cacheKey; any other
                    // failure leaves it in place.
                    if (ee.InnerException != null && ee.InnerException.Message.Equals("An unknown error occurred while processing the certificate", StringComparison.InvariantCultureIgnoreCase))
                    {
                        LandeTroCertificateManager.CertificateManager.RemoveCertificateForAddress(cacheKey);
                    }
                    // Only the TLS wrapper is closed here; the field stream is not reassigned on
                    // failure.
                    clientSsl.Close();
                }
            }
        }

        // Mono throws on SslStream.HashStrength for AEAD cipher suites (no separate MAC): 0 is logged then.
        internal static int HashStrengthOf(SslStream sslStream)
        {
            try
            {
                return sslStream.HashStrength;
            }
            catch (ArgumentOutOfRangeException)
            {
                return 0;
            }
        }

        /// <summary>
        /// UTF-8 encodes the message and writes it synchronously on the current stream, which is
        /// still the plain one when called from EnableConnectionSecurity, then stamps the time and
        /// flushes.
        /// </summary>
        private void SendConnectSuccessMessage(string connectSuccededMessage)
        {
            Log.LogInfoID(LogLevel.Info, ownerID, "ProxySocket: Write connect success message to client... ");

            byte[] bytesResponce = System.Text.Encoding.UTF8.GetBytes(connectSuccededMessage);
            stream.Write(bytesResponce, 0, bytesResponce.Length);

            bool lockTaken = false;
            try
            {
                Monitor.Enter(lastCompletedOperationLock, ref lockTaken);
                lastCompletedOperation = DateTime.Now;
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(lastCompletedOperationLock);
                }
            }

            // Flushed before returning so the message is pushed out before the caller starts the
            // handshake on the same stream.
            stream.Flush();
        }

        /// <summary>
        /// Built around connectionSocket in both constructors; its Connected value is the
        /// connection check in every read, peek and send path.
        /// </summary>
        public TcpClient tcpClient;
        public Socket connectionSocket;
        /// <summary>
        /// A NetworkStream at first, replaced by the TLS stream after authentication; all reads and
        /// writes use it, while peeking goes to the socket directly and sees raw bytes.
        /// </summary>
        protected Stream stream;

        public long Id;

        /// <summary>
        /// Set once the socket is usable; cleared on read failure, on a disconnected socket and in
        /// Close. Sends refuse only when this and Connected are both false.
        /// </summary>
        protected bool isActive;
        public bool IsSocketActive
        {
            get
            {
                return isActive;
            }
            set
            {
                isActive = value;
            }
        }

        /// <summary>
        /// True while a BeginRead issued by ListenForData or ReceiveDataDone is outstanding, so
        /// ListenForData does not start a second read; volatile because read callbacks change it on
        /// pool threads.
        /// </summary>
        private volatile bool isListening;
        public bool IsListening
        {
            get
            {
                return isListening;
            }
            set
            {
                isListening = value;
            }
        }

        public int remotePort;
        public IPEndPoint localEP;
        /// <summary>
        /// The constructors never rethrow, so this field is the only sign that connecting or
        /// starting to listen failed; ListenForData and PeekForData also store their exceptions
        /// here.
        /// </summary>
        public Exception constructorException;
        /// <summary>
        /// Set by PeekDataDone when the transparent request needs authentication; it makes that
        /// connection take the bridge path whatever mode was selected.
        /// </summary>
        public bool ForceBridgeForFirstTranspUnauthenticatedRequestOverHttps = false;

        /// <summary>
        /// Client for accepted sockets, Server for outgoing ones; only a Server end stamps the
        /// timestamp on reads, sends and send completions.
        /// </summary>
        protected EndPointType endPointType;
        /// <summary>
        /// Stays null when no handler is given; Close sets both handlers to null so callbacks that
        /// finish later deliver nothing.
        /// </summary>
        protected DataReceivedHandler DataReceived = null;
        protected DataSentHandler DataSent = null;

        /// <summary>
        /// Wraps an already accepted socket: takes the limit, builds the TcpClient and stream,
        /// allocates the buffer, stores the handlers, optionally starts reading and finally records
        /// the peer's address. Errors are only logged here; constructorException is not set by this
        /// constructor.
        /// </summary>
        public ProxySocket(System.Net.Sockets.Socket clientSocket, string _ownerID, DataReceivedHandler processData, DataSentHandler dataSentHandler, bool startListening)
        {
            try
            {
                if (ProxyMonitor.maxNumberOfPacketsOnPipeDefined > 0)
                {
                    maximumNumberOfPacketsOnPipe = ProxyMonitor.maxNumberOfPacketsOnPipeDefined;
                }
                connectionSocket = clientSocket;

                // Assigning Client lets GetStream work on the existing socket without a new
                // connect.
                tcpClient = new TcpClient() { Client = (clientSocket) };

                stream = tcpClient.GetStream();
                ownerID = _ownerID;

                endPointType = EndPointType.Client;
                // Allocated before ListenForData below, because the first read targets this
                // buffer.
                receiveBuffer = new byte[ProxySocket.RECEIVING_BUFFER_SIZE];
                
                isActive = true;

                if (processData != null)
                {
                    DataReceived = new DataReceivedHandler(processData);
                }

                if (dataSentHandler != null)
                {
                    DataSent = new DataSentHandler(dataSentHandler);
                }

                // Reading starts before remoteIP and remotePort are filled in below, and the
                // handler can run on another thread before this constructor returns.
                if (startListening)
                    ListenForData();

                IPEndPoint ep = (IPEndPoint)clientSocket.RemoteEndPoint;
                remoteIP = ep.Address.ToString();
                remotePort = ep.Port;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: unexpected error creating client socket {0}, {1}", ex.Message, ex.StackTrace);
            }
        }

        /// <summary>
        /// Delegates to the server constructor with the values carried in the settings object.
        /// </summary>
        public ProxySocket(ConnectionSettings settings) : this(settings.HostName, settings.Port, settings.OwnerID, settings.DataReceived, settings.DataSent, settings.StartListening) { }

        /// <summary>
        /// Resolves the destination, creates a TCP socket with keep-alive, no linger and no Nagle
        /// delay, connects synchronously and wraps it. A SocketException closes the socket; it and
        /// any other exception end up in constructorException instead of propagating.
        /// </summary>
        public ProxySocket(string remoteServer, int remotePort, string _ownerID, DataReceivedHandler processData, DataSentHandler dataSentHandler, bool startListening)
        {
            try
            {
                RemoteServerAddress = remoteServer;

                if (ProxyMonitor.maxNumberOfPacketsOnPipeDefined > 0)
                {
                    maximumNumberOfPacketsOnPipe = ProxyMonitor.maxNumberOfPacketsOnPipeDefined;
                }

                endPointType = EndPointType.Server;
                receiveBuffer = new byte[ProxySocket.RECEIVING_BUFFER_SIZE];
                ownerID = _ownerID;

                if (processData != null)
                {
                    DataReceived = new DataReceivedHandler(processData);
                }

                if (dataSentHandler != null)
                {
                    DataSent = new DataSentHandler(dataSentHandler);
                }

                // Can throw for a name that does not resolve or an empty address list; the catch
                // blocks below then record the error.
                IPEndPoint destinationEp = GetDestinationEndPoint(remoteServer, remotePort);

                Log.LogInfoID(LogLevel.Info, ownerID, "DNS OF {0} is {1}", remoteServer, destinationEp.Address.ToString());
                remoteIP = destinationEp.Address.ToString();
                this.remotePort = destinationEp.Port;

                connectionSocket = new Socket(destinationEp.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Keep-alive probes let an idle connection that went dead be detected; the linger
                // settings make Close return without waiting to flush.
                connectionSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                connectionSocket.LingerState = new LingerOption(false, 0);
                connectionSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                // Disables Nagle's algorithm so small proxied writes go out without delay.
                connectionSocket.NoDelay = true;

                // Blocking connect; a refused or unreachable destination raises a SocketException
                // handled below.
                connectionSocket.Connect(destinationEp);

                tcpClient = new TcpClient() { Client = connectionSocket };

                // If the socket reports not connected, stream stays null and isActive stays false,
                // and only an error is logged.
                if (connectionSocket.Connected)
                {
                    isActive = true;
                    localEP = (IPEndPoint)connectionSocket.LocalEndPoint;
                    stream = tcpClient.GetStream();
                }
                else
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "Cannot connect to the remote server {0}", remoteServer);
                }

                if (startListening)
                    ListenForData();

                // Both endpoints are read through tcpClient.Client, so this log line needs the
                // socket built above.
                Log.LogInfoID(LogLevel.Info, ownerID, "Server connection opened from {0} to {1}", LocalEndPoint, RemoteEndPoint);
            }
            catch (SocketException socEx)
            {
                Log.LogInfoID(LogLevel.Info, ownerID, "Connection with server {0}:{1} could not be established. {2}", remoteServer, remotePort, socEx.Message);
                if (connectionSocket != null)
                {
                    connectionSocket.Close();
                }

                constructorException = socEx;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: unexpected error opening server {2} socket {0}, {1}", ex.Message, ex.StackTrace, remoteServer);
                constructorException = ex;
            }
        }

        private static IPEndPoint GetDestinationEndPoint(string remoteServer, int remotePort)
        {
            IPEndPoint destinationEp = null;
            IPAddress hostIpAddress;
            // The digit test lets most host names skip TryParse; a name such as "123.example"
            // passes the test, fails the parse and falls through to DNS. An empty string throws
            // IndexOutOfRangeException here.
            if ((remoteServer[0] >= '0' && remoteServer[0] <= '9') && IPAddress.TryParse(remoteServer, out hostIpAddress))
            {
                destinationEp = new IPEndPoint(hostIpAddress, remotePort);
            }

            if (destinationEp == null)
            {
                IPHostEntry hostInfo = Dns.GetHostEntry(remoteServer);
                // Search for IPv4 address and take the first one, if no IPv4 just take the first one available.
                // The reason to search for an IPv4 address is that most browser / clients don't handle IPv6 well and tries to connect to it only.
                foreach (IPAddress address in hostInfo.AddressList)
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        destinationEp = new IPEndPoint(address, remotePort);
                        break;
                    }
                }

                if (destinationEp == null)
                {
                    // Reached only when no IPv4 address exists; an empty address list throws here.
                    destinationEp = new IPEndPoint(hostInfo.AddressList[0], remotePort);
                }
            }

            return destinationEp;
        }

     
        /// <summary>
        /// Completion of BeginRead. It ends the read, hands the bytes to the handler and, unless
        /// the socket changed owner, was told to stop, or got zero bytes, issues the next read.
        /// Every path that clears isActive ends with one call to the handler with zero bytes; a
        /// socket already disconnected returns without calling it.
        /// </summary>
        public virtual void ReceiveDataDone(IAsyncResult asyncRes)
        {
            int bytesReceived = 0;

            string initialOwner = ownerID;

            try
            {
                if (endPointType == EndPointType.Server)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(lastCompletedOperationLock, ref lockTaken);
                        lastCompletedOperation = DateTime.Now;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(lastCompletedOperationLock);
                        }
                    }
                }

                // The read that triggered this callback is finished, so the flag is cleared before
                // anything else can call ListenForData.
                IsListening = false;
                // This early return skips the zero-byte signal at the end of the method.
                if (!tcpClient.Connected)
                {
                    if (isActive)
                    {
                        Log.LogInfoID(LogLevel.Info, ownerID, "ReceiveDataDone: Socket already closed on {0}", endPointType);
                    }
                    IsListening = false;
                    isActive = false;
                    return;
                }

                if (isActive)
                {
                    try
                    {
                        // EndRead returns 0 when the peer closed its side; any exception is mapped
                        // to -1 so the branch below handles it.
                        bytesReceived = stream.EndRead(asyncRes);
                    }
                    catch (Exception ex)
                    {
                        Log.LogInfoID(LogLevel._Error, ownerID, "ERROR receiving data {0}, {1}", ex.Message, ex.StackTrace);
                        bytesReceived = -1;
                    }
                    // A failed read marks the socket inactive, and the final check below then
                    // signals the handler with zero bytes.
                    if (bytesReceived < 0)
                    {
                        Log.LogInfoID(LogLevel.Warning, ownerID, "EVENT: could not complete data reception from {0}", endPointType);
                        bytesReceived = 0;
                        isActive = false;
                    }
                    else
                    {
                        // Also runs for zero bytes, so a peer close reaches the handler once here;
                        // isActive stays true on that path, so the final check does not signal
                        // again.
                        SignalDataReceived(bytesReceived);

                        // The handler may call ResetOwner during delivery; in that case this
                        // callback leaves the buffer and the read loop to the new owner.
                        bool socketWasReused = !String.Equals(initialOwner, this.ownerID);
                        if (socketWasReused)
                        {
                            Log.LogInfoID(LogLevel.Info, ownerID, "No more receiving more data on end. Socket was reused initialOwner {0}, currentOwner {1}", initialOwner, this.ownerID == null ? "null" : this.ownerID);
                        }
                        else
                        {
                            // Cleared only after the handler returned, so no old bytes remain in
                            // the buffer for the next read.
                            for (int i = 0; i < RECEIVING_BUFFER_SIZE; i++)
                            {
                                receiveBuffer[i] = 0;
                            }

                            if(stopListeningCycle == true)
                            {
                                IsListening = false;
                                Log.LogInfoID(LogLevel.Info, ownerID, "Stop listening for now on end {0}", endPointType);
                                
                            }
                            else if (bytesReceived > 0 && isActive && tcpClient.Connected)
                            {
                                try
                                {
                                    Log.LogInfoID(LogLevel.Info, ownerID, "Start receiving more data on end {0}", endPointType);
                                    
                                    IsListening = true;
                                    // The next read runs this same method on completion; if
                                    // BeginRead throws, listening stops but isActive stays true,
                                    // so no zero-byte signal is sent.
                                    asyncRes = this.stream.BeginRead(receiveBuffer, 0, RECEIVING_BUFFER_SIZE, new AsyncCallback(ReceiveDataDone), null);
                                    if (asyncRes == null)
                                    {
                                        Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: error listening for MORE data on end {0}", endPointType);
                                        IsListening = false;
                                        isActive = false;
                                        bytesReceived = 0;
                                    }

                                }
                                catch (Exception ex)
                                {
                                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR begin receiving more data  {0}, {1}", ex.Message, ex.StackTrace);
                                    IsListening = false;
                                }
                            }
                            else
                            {
                                Log.LogInfoID(LogLevel.Info, ownerID, "No more receiving more data on end {0}, bytesReceived {1}, isActive {2}", endPointType, bytesReceived, isActive);
                            }
                        }
                    }
                }

                // Single place that tells the handler the connection ended after any failure that
                // cleared isActive.
                if (!isActive)
                {
                    SignalDataReceived(0);
                }
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR receiving more data {0}, {1}, {2}, {3}", ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : "", endPointType);
                isActive = false;
                IsListening = false;
                SignalDataReceived(0);
            }
        }

        /// <summary>
        /// Completion of a peek. The bytes stay queued in the socket, so they are parsed as a TLS
        /// ClientHello and will still be returned by a later normal read. Depending on the result
        /// it peeks again, switches to normal reading, rejects the client with an alert, or records
        /// the server name and chooses bridge or normal reading.
        /// </summary>
        public virtual void PeekDataDone(IAsyncResult asyncRes)
        {
            int bytesReceived = 0;

            try
            {
                // Same stamping rule as for reads: only a Server end records the time.
                if (endPointType == EndPointType.Server)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(lastCompletedOperationLock, ref lockTaken);
                        lastCompletedOperation = DateTime.Now;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(lastCompletedOperationLock);
                        }
                    }
                }

                if (!tcpClient.Connected)
                {
                    if (isActive)
                    {
                        Log.LogInfoID(LogLevel.Info, ownerID, "PeekReceiveDataDone: Socket already closed on {0}", endPointType);
                    }
                    isActive = false;
                    return;
                }

                if (isActive)
                {
                    try
                    {
                        // Ends the receive on the socket itself, not on the stream, because the
                        // peek was issued there.
                        bytesReceived = tcpClient.Client.EndReceive(asyncRes);
                    }
                    catch (Exception ex)
                    {
                        Log.LogInfoID(LogLevel._Error, ownerID, "ERROR peek receiving data {0}, {1}", ex.Message, ex.StackTrace);
                        bytesReceived = -1;
                    }

                    if (bytesReceived < 0)
                    {
                        Log.LogInfoID(LogLevel.Warning, ownerID, "EVENT: could not complete peek data reception from {0}", endPointType);
                        bytesReceived = 0;
                        isActive = false;

                    }
                    else
                    {
                        // Because peeking consumes nothing, each peek returns the queued data from
                        // its start, so the buffer always begins at the first record and the parse
                        // covers everything received so far.
                        ServerNameParser parser = new ServerNameParser();
                        ParseResult result = parser.TryParse(receiveBuffer, bytesReceived);
                        Log.LogInfoID(LogLevel.Info, ownerID, "ServerNameParser result: {0}, {1}", result.ParseStatus, result.ServerName ?? string.Empty);

                        switch (result.ParseStatus)
                        {
                            // More bytes are needed, so it peeks again; zero bytes means the peer
                            // closed and only a log line is written.
                            case Status.InsufficientData:
                                if (bytesReceived > 0 && isActive && tcpClient.Connected)
                                {
                                    try
                                    {
                                        Log.LogInfoID(LogLevel.Info, ownerID, "Start peek receiving more data on end {0}", endPointType);
                                        asyncRes = tcpClient.Client.BeginReceive(receiveBuffer, 0, RECEIVING_BUFFER_SIZE, SocketFlags.Peek, new AsyncCallback(PeekDataDone), null);
                                        if (asyncRes == null)
                                        {
                                            Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: error peek listening for MORE data on end {0}", endPointType);
                                            isActive = false;
                                            bytesReceived = 0;
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        Log.LogInfoID(LogLevel._Error, ownerID, "ERROR begin peek receiving more data  {0}, {1}", ex.Message, ex.StackTrace);
                                    }
                                }
                                else
                                {
                                    Log.LogInfoID(LogLevel.Info, ownerID, "No more receiving more data on end {0}, bytesReceived {1}, isActive {2}", endPointType, bytesReceived, isActive);
                                }

                                break;
                            // Not TLS or not a ClientHello: normal reading starts and will deliver
                            // the same bytes that were peeked.
                            case Status.NotTlsHandshake:
                            case Status.NotClientHello:
                                ListenForData();
                                break;
                            // Without a server name there is nothing to choose a destination by,
                            // so a fatal handshake_failure alert with record version 3.1 (the TLS
                            // 1.0 value) is sent and the handler is told the connection ended.
                            case Status.ExtensionsNotSupported:
                            case Status.ExtensionsNotPresent:
                            case Status.ServerNameExtNotPresent:
                                {
                                    ServerNameParserHelper serverNameParserHelper = new ServerNameParserHelper();
                                    Log.LogInfoID(LogLevel.Info, ownerID, "ProxySocket - ServerNameParser returned {0}. Sending back alert and closing session", result.ParseStatus);

                                    ProtocolVersion protocolVersion = new ProtocolVersion() { major = 3, minor = 1 };

                                    byte[] alertBytes = serverNameParserHelper.GetHttpsAlert(protocolVersion, AlertLevel.fatal, AlertDescription.handshake_failure);
                                    // send back alert to client
                                    SendDataSync(alertBytes, alertBytes.Length);

                                    // signal that the receive of the client finished
                                    SignalDataReceived(0);
                                    break;
                                }
                            // The server name from the ClientHello becomes RemoteServerAddress and
                            // feeds both the transfer mode choice and the authentication check
                            // that follows.
                            case Status.Success:
                                {
                                    RemoteServerAddress = result.ServerName;

                                    HttpsDataTransferMode httpsMode = HttpsDataTransferModeSelector.Check(RemoteServerAddress, remoteIP, null);
                                    Log.LogInfoID(LogLevel.Info, ownerID, "ProxySocket CheckHttpsDataTransferMode - {0}", httpsMode);

                                    if (TransparentRequestRequiresAuthentication())
                                    {
                                        ForceBridgeForFirstTranspUnauthenticatedRequestOverHttps = true;
                                        Log.LogInfoID(LogLevel.Info, ownerID, "ProxySocket - force bridge for first unauthenticated https request to perform authentication", httpsMode);
                                    }

                                    if (httpsMode == HttpsDataTransferMode.Bridge || ForceBridgeForFirstTranspUnauthenticatedRequestOverHttps)
                                    {
                                        // On the bridge path the handler gets the peeked copy in
                                        // the buffer; those bytes also remain queued in the
                                        // socket.
                                        SignalDataReceived(bytesReceived);
                                    }
                                    else
                                    {
                                        // On the other path normal reading starts and returns the
                                        // ClientHello again through the stream.
                                        ListenForData();
                                    }
                                    break;
                                }
                        }
                    }
                }

                if (!isActive)
                {
                    SignalDataReceived(0);
                }
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR receiving more data {0}, {1}, {2}, {3}", ex.Message, ex.StackTrace, ex.InnerException != null ? ex.InnerException.Message : "", endPointType);
                isActive = false;
                IsListening = false;
                SignalDataReceived(0);
            }
        }

        /// <summary>
        /// True only if transparent authentication is on, the client address is not in the
        /// authenticated cache, the server name is not excepted and the client address is not in an
        /// excepted range. The &amp;&amp; chain stops at the first false, so with the feature off
        /// nothing else is checked.
        /// </summary>
        public bool TransparentRequestRequiresAuthentication()
        {
            bool requiresAuthentication =
                ProxyMonitor.proxyConfiguration.IsTransparentAuthEnabled &&
                !ProxyMonitor.TransparentProxyAuthenticatedUsersCache.IsAuthenticated(remoteIP) &&
                !ProxyAuthentication.IsHostExceptedFromAuthentication(RemoteServerAddress) &&
                !ProxyAuthentication.IsIPInRanges(remoteIP, ProxyMonitor.proxyConfiguration.TransparentAuthenticationExceptedIPRanges);

            return requiresAuthentication;
        }

        /// <summary>
        /// Handler is replaced before the owner ID; ReceiveDataDone sees the changed ID after
        /// delivery and stops its read loop.
        /// </summary>
        public virtual void ResetOwner(string ownerId, DataReceivedHandler ownerHandler)
        {
            DataReceived = ownerHandler;
            ownerID = ownerId;
        }

       
        #region Send Data

        /// <summary>
        /// Blocking write on the current stream, encrypted once secured. On a socket both
        /// disconnected and inactive it closes the client and returns true only for a zero length:
        /// length 0 gives true, length 10 gives false. Write errors are logged and give false.
        /// </summary>
        public bool SendDataSync(byte[] data, int length)
        {
            try
            {
                if (tcpClient== null)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "Send data: socket null, type {0}", endPointType);
                    return false;
                }

                // Both must be false to refuse; a socket that is still connected but inactive, or
                // active but disconnected, still attempts the write.
                if (!tcpClient.Connected && !isActive)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "Send data: socket already closed, type {0}", endPointType);
                    tcpClient.Close();
                    return length > 0 ? false : true;
                }
                
                
                stream.Write(data, 0, length);

                if (endPointType == EndPointType.Server)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(lastCompletedOperationLock, ref lockTaken);
                        lastCompletedOperation = DateTime.Now;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(lastCompletedOperationLock);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: unexpected error seding data to {0}, error: {1}, {2}", endPointType, ex.Message, ex.StackTrace);
            }

            return false;
        }


        /// <summary>
        /// Passes an arbitrary state object that SendDataDone hands back to the sent handler; a
        /// boxed bool passed here is read as the signal flag instead.
        /// </summary>
        public bool SendData(byte[] data, int length, object state, ref Exception ex)
        {
            return SendDataHelper(data, length, state, ref ex);
        }

        /// <summary>
        /// Passes the flag boxed as the async state; SendDataDone tells the two overloads apart by
        /// checking whether the state is a bool.
        /// </summary>
        public virtual bool SendData(byte[] data, int length, bool signalWhenDataSent, ref Exception ex)
        {
            return SendDataHelper(data, length, signalWhenDataSent, ref ex);
        }

        /// <summary>
        /// Starts an asynchronous write, then blocks the calling thread while too many writes are
        /// pending. Returns false with ex set when BeginWrite throws; the refusal rule for a closed
        /// socket matches SendDataSync.
        /// </summary>
        private bool SendDataHelper(byte[] data, int length, object state, ref Exception ex)
        {
            ex = null;
            try
            {
                if (tcpClient == null)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "Send data: socket null, type {0}", endPointType);
                    return false;
                }

                if (!tcpClient.Connected && !isActive)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "Send data: socket already closed, type {0}", endPointType);
                    tcpClient.Close();
                    return length > 0 ? false : true;
                }

                // counted before the write starts, so that a write done at once is not left counted
                Interlocked.Increment(ref numberOfPacketsOnPipe);
                // Reset after counting, so Close waiting on the event sees this write as pending.
                noPacketsOnPipe.Reset();
                stream.BeginWrite(data, 0, length, new AsyncCallback(SendDataDone), state);

                // Polls every 10 ms; with the default limit of 20, the caller that brings the
                // pending count to 21 waits until SendDataDone brings it back to 20.
                while (numberOfPacketsOnPipe > maximumNumberOfPacketsOnPipe)
                {
                    Thread.Sleep(10);
                }

                return true;
            }
            catch (Exception exc)
            {
                ex = exc;
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: unexpected error sending data to {2}. Error: {0}, {1}", exc.Message, exc.StackTrace, endPointType);
            }

            return false;
        }

        /// <summary>
        /// Completion of BeginWrite. It decrements the pending count, ends the write and reports to
        /// the sent handler; a disconnected socket or a failed EndWrite is reported as an error and
        /// closes the socket without waiting for pending writes.
        /// </summary>
        public virtual void SendDataDone(IAsyncResult asyncRes)
        {
            try
            {
                if (endPointType == EndPointType.Server)
                {
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(lastCompletedOperationLock, ref lockTaken);
                        lastCompletedOperation = DateTime.Now;
                    }
                    finally
                    {
                        if (lockTaken)
                        {
                            Monitor.Exit(lastCompletedOperationLock);
                        }
                    }
                }

                object state = null;
                bool signalWhenDataSent = false;
                // A bool state is the signal flag from the bool overload; any other state,
                // including null, is passed on to the handler.
                if (asyncRes.AsyncState is bool)
                {
                    signalWhenDataSent = (bool)asyncRes.AsyncState;
                }
                else
                {
                    state = asyncRes.AsyncState;
                }

                // Decremented before any early return so the count stays balanced on every path;
                // reaching zero releases anyone waiting in Close.
                if(Interlocked.Decrement(ref numberOfPacketsOnPipe) == 0)
                {
                    noPacketsOnPipe.Set();
                }

                if (!tcpClient.Connected)
                {
                    if (isActive)
                    {
                        Log.LogInfoID(LogLevel.Info, ownerID, "SendDataDone: Socket already closed");
                    }
                    // The handler gets isError true and, on every path, 0 as the byte count.
                    SignalDataSent(state, 0, signalWhenDataSent, true);
                    Close(false);
                    return;
                }

                try
                {
                    // EndWrite rethrows an error from the asynchronous write, which is handled as
                    // a failed send.
                    stream.EndWrite(asyncRes);

                    SignalDataSent(state, 0, signalWhenDataSent);
                }
                catch (Exception e2)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: Error sending data DONE on {2} socket. Error: {0}, {1}", e2.Message, e2.StackTrace, endPointType);
                    SignalDataSent(state, 0, signalWhenDataSent, true);
                    Close(false);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: Error at end of send data DONE on {2} socket. Closing socket. Error: {0}, {1}", ex.Message, ex.StackTrace, endPointType);
                isActive = false;
                IsListening = false;
                Close(false);
                SignalDataReceived(0);
            }
        }

        /// <summary>
        /// Copies the delegate to a local first, so Close setting the field to null between the
        /// check and the call cannot cause a null reference. The handler is called only when asked
        /// to signal or when a state object was given.
        /// </summary>
        private void SignalDataSent(object state, int bytesSent, bool signalWhenDataSent, bool isError = false)
        {
            DataSentHandler dataSentHandler = DataSent;
            if (dataSentHandler != null)
            {
                if (signalWhenDataSent || state != null)
                {
                    dataSentHandler(bytesSent, ownerID, isError, state);
                }
            }
        }

        /// <summary>
        /// Uses a local copy of the delegate for the same reason; the handler receives the shared
        /// buffer and a count, where 0 means the connection ended.
        /// </summary>
        private void SignalDataReceived(int bytesReceived)
        {
            DataReceivedHandler dataReceivedHandler = DataReceived;
            if (dataReceivedHandler != null)
            {
                dataReceivedHandler(receiveBuffer, bytesReceived);
            }
            else
            {
                Log.LogInfoID(LogLevel.Info, ownerID, "NULL handler in datareceive");
            }
        }
        #endregion

        /// <summary>
        /// Starts the read loop unless a read is already pending. A disconnected socket is marked
        /// inactive and its client closed without signalling the handler; a failed BeginRead closes
        /// the socket and stores the exception.
        /// </summary>
        public virtual void ListenForData()
        {
            try
            {
                if (IsListening)
                {
                    return;
                }

                if (!tcpClient.Connected)
                {
                    Log.LogInfo(LogLevel.Info, "Can't start listening for data because the socket is not connected anymore");
                    isActive = false;
                    tcpClient.Close();
                    return;
                }

                Log.LogInfoID(LogLevel.Info, ownerID, "Start receiving on end {0}", endPointType);                
                IAsyncResult asyncRes = stream.BeginRead(receiveBuffer, 0, RECEIVING_BUFFER_SIZE, new AsyncCallback(ReceiveDataDone), null);

                if (asyncRes == null)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: error listening for data on end {0}. Closing the socket..", endPointType);
                    Close(false);
                    return;
                }

                // Set only after BeginRead returned, so the guard above covers later calls.
                IsListening = true;
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: unexpected error listening for data on end {0}. Socket will close. Error {1}, {2}", endPointType, ex.Message, ex.StackTrace);
                // Stored in constructorException even when called after construction.
                constructorException = ex;
                Close(false);
                return;
            }
        }

        /// <summary>
        /// Like ListenForData but peeks on the raw socket, leaving the bytes queued, and hands off
        /// to PeekDataDone. It does not set IsListening, so a later ListenForData can still start
        /// the normal read.
        /// </summary>
        public virtual void PeekForData()
        {
            try
            {
                if (IsListening)
                {
                    return;
                }

                if (!tcpClient.Connected)
                {
                    Log.LogInfo(LogLevel.Info, "Can't start peek listening for data because the socket is not connected anymore");
                    isActive = false;
                    tcpClient.Close();
                    return;
                }

                Log.LogInfoID(LogLevel.Info, ownerID, "Start peek receiving on end {0}", endPointType);
                IAsyncResult asyncRes = tcpClient.Client.BeginReceive(receiveBuffer, 0, RECEIVING_BUFFER_SIZE, SocketFlags.Peek, new AsyncCallback(PeekDataDone), null);

                if (asyncRes == null)
                {
                    Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: error peek listening for data on end {0}. Closing the socket..", endPointType);
                    Close(false);
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: unexpected error peek listening for data on end {0}. Socket will close. Error {1}, {2}", endPointType, ex.Message, ex.StackTrace);
                constructorException = ex;
                Close(false);
                return;
            }
        }

        #region Close

        /// <summary>
        /// Marks the socket inactive, optionally waits for pending asynchronous writes, clears both
        /// handlers and closes the TcpClient. Clearing the handlers first means callbacks that
        /// complete because of the close find no handler and only log.
        /// </summary>
        public virtual void Close(bool waitForPipeMessagesToBeSent)
        {
            Log.LogInfoID(LogLevel.Info, ownerID, "---{0} Connection closing...", endPointType);
            try
            {
                isActive = false;
                if (waitForPipeMessagesToBeSent && connectionSocket.Connected)
                {
                    if (ProxyEngine.Properties.Settings.Default.waitForPipeMessagesToBeSentTimeout > 0)
                    {
                        // Optional fixed delay from settings, applied before waiting on the event.
                        Thread.Sleep(ProxyEngine.Properties.Settings.Default.waitForPipeMessagesToBeSentTimeout);
                    }
                    // Returns when the pending count reaches zero or after 4000 ms; a timeout does
                    // not throw, it only leads to the warning below.
                    noPacketsOnPipe.Wait(noPacketsOnPipeWaitTimeout);
                    if (numberOfPacketsOnPipe > 0)
                    {
                        Log.LogInfoID(LogLevel.Warning, ownerID, "Forcing close on socket while remaining {0} messages on pipe.", numberOfPacketsOnPipe);
                    }
                }

                DataSent = null;
                DataReceived = null;
                Log.LogInfoID(LogLevel.Info, ownerID, "---{0} Connection closing 1...", endPointType);
                if (tcpClient != null)
                {

                    tcpClient.Close();
                    Log.LogInfoID(LogLevel.Info, ownerID, "{0} Connection closed", endPointType);
                }
            }
            catch (Exception ex)
            {
                Log.LogInfoID(LogLevel._Error, ownerID, "ERROR: unexpected error closing the {0} socket {1}, {2}", endPointType, ex.Message, ex.StackTrace);
            }
        }

        #endregion
    }

    #endregion
}
