/*
 * Carries one HTTP exchange of a proxy session from the client socket to a server and back. Client
 * bytes enter ProcessDataFromClient, which gathers them in cachedData until the headers parse,
 * authenticates the client and, while invokeISAPI holds, hands the request to
 * PassClientDataThroughWebMon. That method runs the web filter's OnReadRawData, OnBeginRequest and
 * OnRouting hooks plus the cache, then sends through SendRequestToserver or SendDataToServer to a
 * pooled socket, an SSL socket or the chained dialog. Server bytes come back through
 * ProcessDataFromServer, are parsed and rewritten, may pass the cache and the filter's
 * OnSendRawData, and reach the client through SendDataToClient, while the chunked or
 * content-length checks decide when the exchange is complete. StopDialog or
 * StopDialogAndCloseSession then ends the filter session, returns the server socket to the pool
 * and raises DialogEnded, and dialogMustClose makes every later call return early.
 */
namespace RenneDor
{
	using System;
	using System.Collections.Generic;
	using System.Threading;
	using System.Text;
	using System.Net.Sockets;
	using System.IO;
	using System.Security.Authentication;
	using System.Globalization;
	using System.Net;
	using LandeTroCache;

	/// <summary>
	/// Describes an HTTP dialog between a client and a server
	/// </summary>
	public class HTTPDialog
	{
		#region Events

		// Dialog end event handle
		public event OnDialogEndedHandle DialogEnded;

		// New session abort event handle
		public event OnAbortSessionHandle SessionAbort;

		// ProxySupport requested event handle
		public event OnProxySupportRequestedHandler ProxySupportRequested;

		// OpeningConnection event handle
		public event OnOpeningConnectionHandler OpeningConnection;

		// Post10Sent event handle
		public event EventHandler Post10Sent;

		#endregion

		#region Variables

		/// <summary>
		/// Read once from the application settings when the type is initialized, so a changed
		/// setting takes effect only after a restart. WaitforClientConfirmation combines it with
		/// the client socket's secured state.
		/// </summary>
		private static readonly bool waitForClientConfirmation = ProxyEngine.Properties.Settings.Default.waitForClientConfirmationBeforeSendingMoreData;

		/// <summary>
		/// Passed to ManualResetEvent.WaitOne, so it is a number of milliseconds. SendDataToClient
		/// waits this long for DataSentToClientConfirmation after each send while confirmation mode
		/// is on.
		/// </summary>
		private static readonly int timeToWaitForClientConfirmation = ProxyEngine.Properties.Settings.Default.timeToWaitForClientConfirmationBeforeSendingMoreData;

		// id which will match a DLP convention for transparent proxy test requests
		public static readonly string TransparentProxyTestID = "CADE8BD2-7D15-43D6-A51D-84A334DC8673";

		public static readonly string PoliciesTemporaryAccessRequestID = "/9a5ad141-5482-4dda-b2ea-1684d05bba5e";

		/// <summary>
		/// Copied from the static ProxyMonitor.webFilter when the dialog is built. Every filter
		/// hook is called through this reference and keyed by globalDialogID, not by the string
		/// dialogID.
		/// </summary>
		public WebFilterInterface webFilter = ProxyMonitor.webFilter;

		/// <summary>
		/// Supplies server sockets in GetServerConnection, ConnectToServer and
		/// OpenSslConnectionToServer, and takes them back in ReleaseServerSocket together with a
		/// reuse decision.
		/// </summary>
		protected ConnectionPool connectionPool;
		/// <summary>
		/// Supplies the HTML template that GetDNSErrorMessageFromString fills in for the 502 page
		/// sent when a server cannot be reached.
		/// </summary>
		protected ErrorMessageWindow errorMessageWindow;

		// flag which signals the session was aborted due to errors or a plugin request
		private bool sessionIsAborted = false;

		// the session id string
		protected string sessionID = "";

		/// <summary>
		/// Reset to zero each time new response headers are parsed and when a 100 Continue response
		/// resets the response state.
		/// </summary>
		protected int bytesOfPayloadDataProcessedSoFarFromServer;

		/// <summary>
		/// Growing buffer for header bytes that have not parsed yet. The client side uses it until
		/// the request headers are complete, and the server side and the cache transmit loops reuse
		/// it for response headers, so it is cleared to null each time a parse succeeds. Each new
		/// packet is appended with Array.Resize, e.g. 300 then 200 bytes give a 500-byte buffer
		/// that is parsed again from the start.
		/// </summary>
		protected byte[] cachedData;

		/// <summary>
		/// Set when the dialog object is created. EndCurrentWebFilterSession reports the elapsed
		/// milliseconds since then as the access time in OnLog.
		/// </summary>
		private DateTime timeOfSessionBeginning = DateTime.Now;

		/// <summary>
		/// Set the first time ProcessServerVarsFor pushes variables to the filter.
		/// EndCurrentWebFilterSession calls OnEndRequest, OnLog and OnEndSession only when it is
		/// set, so a dialog that never reached the filter sends it no end calls.
		/// </summary>
		protected bool sessionStarted = false;

		// flag which monitors if the webfilter will be invoked for this dialog
		protected bool invokeISAPI = true;

		// the associated chained dialog
		public HTTPChainedDialog chainedDialog;

		// flag which monitors if the dialog decided to end
		protected bool dialogMustClose = false;

		// the socket connection created with the server
		protected ProxySocket serverSocket = null;

		//the socket connection which made this request
		protected ProxySocket clientSocket;

		// indicates that the socket of the session is reused
		protected bool serverSocketIsReused = false;

		// the HTTP Request definition
		public HTTPRequestInfo2 requestDefinition;

		// the HTTP Response definition
		public HTTPResponseInfo2 responseDefinition;

		// number of bytes which were transmitted to client
		protected int bytesSentToClient;

		// number of bytes which were transmitted to server
		protected int bytesSentToServer;

		// the state of the request
		protected DialogState requestState = DialogState.Inactive;

		// the state of the response
		protected DialogState responseState = DialogState.Inactive;

		// FTP Dialog handle
		protected FTPDialog ftpDialog;

		// Authenticator instance
		public ProxyAuthentication authenticator;

		// indicate that the proxy is chained to a parent proxy
		protected bool isProxyChained = false;

		// buffer where the response will be accumulated as soon as is is obtained from server
		protected byte[] responseBuffer;

		// buffer where the request will be retained until is sent to server
		protected byte[] requestBuffer;

		// flag to indicate that data can be sent to client
		public bool canSendDataToClient = false;

		// flag to indicate that data can be sent to server
		public bool canSendDataToServer = false;

		// flag to indicate if this is the last request from the client. Also, when a new authentication request is send to WM this flag will be set on true
		protected bool thisIsTheLastRequestFromClient = false;

		// the dialog id in a nice string format
		public string dialogID;

		// the global dialog id 
		public int globalDialogID;

		// flag which signals that dialog should forward or block all data
		protected bool getAllInfoAndClose;

		// flag which signals that session must be ended after the current web filter call (set while WM writes data back to client)
		protected bool callEndSessionAfterCurrentCall = false;

		// flag which signals that the request sent to server was composed by the cache module
		protected bool cacheRequestSentToServer = false;

		// the original request before the changes made by the cache module
		protected HTTPRequestInfo2 originalRequest;

		/// <summary>
		/// When true together with a non-empty clientSocket.RemoteServerAddress, the client's HTTPS
		/// traffic is handled as transparent data (see IsTransparentHttpsData) rather than as an
		/// explicit CONNECT request.
		/// </summary>
		public bool isTransparentMode = false;

		/// <summary>
		/// Taken from the client socket in the constructor and passed to
		/// HttpsDataTransferModeSelector.Check; it stays null when the dialog is built without a
		/// client socket.
		/// </summary>
		protected string clientRemoteIP;

		/// <summary>
		/// Makes sure OnAuthenticationComplete reaches the filter at most once per dialog, even
		/// when PassClientDataThroughWebMon runs its begin stage again.
		/// </summary>
		private bool isDialogAuthenticated = false;

		/// <summary>
		/// False until the first PassClientDataThroughWebMon call gets past OnReadRawData. Later
		/// calls on the same dialog, which carry only body data, skip OnBeginRequest, routing and
		/// the cache and forward their bytes straight to the server.
		/// </summary>
		private bool clientRequestHeadersProcessed = false;

		/// <summary>
		/// Indicates if the data in the http dialog is encryped or not. The decrypted data will be handled through this method.
		/// </summary>
		protected bool isDecryptedHttpsData = false;

		/// <summary>
		/// Created signaled so the first send does not block. SendDataToClient resets it before
		/// each send in confirmation mode, and DataSentToClientConfirmation sets it again to
		/// release the wait.
		/// </summary>
		protected ManualResetEvent dataSentToClientEvent = new ManualResetEvent(true);

		/// <summary>
		/// Stays null until CheckHttpsDataTransferMode asks the selector, so the mode is chosen
		/// once per dialog. IsTunneled tests HasValue to avoid starting that choice itself.
		/// </summary>
		protected HttpsDataTransferMode? dialogHttpsDataTransferMode = null;

		#endregion

		#region Public Methods

		/// <summary>
		/// Class Constructor
		/// </summary>
		public HTTPDialog(ProxySocket clientSocket, 
							HTTPChainedDialog chainedDialog,
							string sessionID,
							int globalDialogID,
							ProxyAuthentication authenticator,
							ConnectionPool connectionPool,
							ErrorMessageWindow errorMessageWindow,
							bool isTransparentMode)
		{
			this.errorMessageWindow = errorMessageWindow;
			this.connectionPool = connectionPool;
			this.globalDialogID = globalDialogID;

			this.clientSocket = clientSocket;
			this.authenticator = authenticator;

			this.chainedDialog = chainedDialog;

			this.sessionID = sessionID;
			// The string id joins the session id and the global id with an asterisk, e.g. session
			// "s1" and global id 7 give "s1*7". It tags every log line and serves as the owner id
			// of the server sockets this dialog opens.
			this.dialogID = string.Format("{0}*{1}", sessionID, globalDialogID);
			this.isTransparentMode = isTransparentMode;

			// Without a chained dialog, data may go to the server at once. With one,
			// canSendDataToServer stays false here, so SendDataToServer only collects bytes in
			// requestBuffer until the public flag is set to true.
			if (chainedDialog == null)
			{
				this.canSendDataToServer = true;
			}
			else
			{
				this.isProxyChained = true;
			}

			// A null client socket is accepted; clientRemoteIP then stays null.
			if (clientSocket != null)
			{
				clientRemoteIP = this.clientSocket.remoteIP;
			}
		}

		/// <summary>
		/// Stops the dialog prematurely and also close the session if this is the only dialog
		/// </summary>
		public void StopDialogAndCloseSession()
		{
			// Unlike StopDialog, this always raises DialogEnded, ends the filter session even
			// while WriteToClient is running, and releases the server socket without taking the
			// lock.
			try
			{
				// dialogMustClose is a once-only guard: a second stop call does nothing. Setting
				// it also makes ProcessDataFromClient, SendDataToServer, PrepareRequest and the
				// filter paths return early from then on.
				if (!this.dialogMustClose)
				{
					Log.LogInfoID(LogLevel.Info, this.dialogID, "---ENDING dialog AND SESSION if last dialog");

					// make it close for all data transfer
					this.dialogMustClose = true;

					// The FTP transfer, if one was started by PrepareRequest, is stopped along
					// with the dialog.
					if(ftpDialog != null)
						ftpDialog.StopDialog();
					// close session
					if (this.requestDefinition != null && this.invokeISAPI)
					{
						// The filter session ends only if a request was parsed and the filter is
						// still active. EndCurrentWebFilterSession clears invokeISAPI, so this
						// happens at most once.
						this.EndCurrentWebFilterSession();
					}
					Log.LogInfoID(LogLevel.Info, this.dialogID, "---ENDING dialog AND SESSION if last dialog.6");

					// return connection if we get here and the connection was not used to server (because it was created
					// for chained proxy https connection (used for authentication)
					if (!this.isProxyChained && serverSocket != null && !serverSocketIsReused)
					{
						// A socket marked as reused is left alone here, because
						// HandleSessionBasedAuthentication has passed it on through
						// ProxySupportRequested.
						this.ReleaseServerSocket();
					}

					// START CACHE //
					if (ProxyMonitor.proxyConfiguration.IsCacheActive && CacheSocket.GetInstance() != null)
						CacheSocket.GetInstance().EndProcess(this.globalDialogID);
					// END CACHE //

					// signal session the process ended
					if (this.DialogEnded != null)
					{
						// anounce the session about it
						this.DialogEnded(this.dialogID, this.thisIsTheLastRequestFromClient);
					}
				}
			}
			catch (Exception eError)
			{
				// Any exception is logged and swallowed, so callers cannot tell that the stop
				// failed part way.
				Log.LogInfoID(LogLevel._Error, 
							dialogID,
							"ERROR: unexpected error stopping the dialog and the session {0}, {1}",
							eError.Message,
							eError.StackTrace);
			}
		}

		/// <summary>
		/// Returns serverSocket to the pool and says whether it may be reused. In tunnel mode it is
		/// never reusable, because the bytes that passed through it are opaque. A non-tunneled
		/// HTTPS request may be reused while the client is still connected, even if the response is
		/// incomplete. Plain HTTP needs a complete response on a session that was not aborted. For
		/// example, an HTTP dialog whose responseState is WaitForMorePayload hands its socket back
		/// as not reusable.
		/// </summary>
		private void ReleaseServerSocket()
		{
			Log.LogInfoID(LogLevel.Info, dialogID, "Releasing the server socket");

			Boolean isResponseComplete = this.responseState == DialogState.Complete;

			// if the Tunnel mode is in work, do not reuse the socket in any circumstances, as the payload of data is encrypted
			bool socketIsReusable = !this.IsTunneled && serverSocketIsReused == false && (((requestDefinition.isHTTPSRequest &&
																	  clientSocket.tcpClient.Connected) // keep alive https connections can be reused
																	 ||
																	 ((this.sessionIsAborted == false) && isResponseComplete)
																	)
																	);

			Log.LogInfoID(LogLevel.Info, 
						  dialogID, 
							"The socket can be reused: {0}", 
							socketIsReusable);

			// The pool decides what to do with the socket. Clearing the field afterwards means
			// later stop paths find nothing left to release.
			connectionPool.ReleaseConnection(this.serverSocket, socketIsReusable);
			this.serverSocket = null;
		}

		/// <summary>
		/// Latches to true the first time the client socket reports a secured connection and never
		/// goes back to false. Logging and the server variables use it to decide whether the bytes
		/// are decrypted HTTPS content.
		/// </summary>
		public virtual bool IsDecryptedHttpsData
		{
			get
			{
				if ((isDecryptedHttpsData == false) && (clientSocket != null) && (clientSocket.IsConnectionSecured))
				{
					isDecryptedHttpsData = true;
				}

				return isDecryptedHttpsData;
			}
		}

		/// <summary>
		/// Reads clientSocket without a null check, so it needs a dialog built with a client
		/// socket. It is true only in transparent mode when the socket knows the original
		/// destination address.
		/// </summary>
		public bool IsTransparentHttpsData
		{
			get
			{
				return isTransparentMode
					&& !string.IsNullOrEmpty(this.clientSocket.RemoteServerAddress);
			}
		}

		/// <summary>
		/// Asks the selector once, with the server name, the client IP and the authenticated user
		/// name, and caches the answer in dialogHttpsDataTransferMode. The first read therefore
		/// needs non-null requestDefinition and authenticator.
		/// </summary>
		protected HttpsDataTransferMode CheckHttpsDataTransferMode
		{
			get
			{
				if (dialogHttpsDataTransferMode.HasValue == false)
				{
					dialogHttpsDataTransferMode = HttpsDataTransferModeSelector.Check(
																					this.requestDefinition.serverName,
																					this.clientRemoteIP,
																					this.authenticator.ClientFullUserName);

					Log.LogInfoID(LogLevel.Info, dialogID, "CheckHttpsDataTransferMode - {0}", dialogHttpsDataTransferMode);
				}

				return dialogHttpsDataTransferMode.Value;
			}
		}

		/// <summary>
		/// HasValue is tested first, so this property never starts the mode selection; before the
		/// mode has been chosen it returns false.
		/// </summary>
		public bool IsTunneled
		{
			get
			{
				return dialogHttpsDataTransferMode.HasValue
					&& this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Tunnel;
			}
		}

		/// <summary>
		/// Ends the dialog or session
		/// </summary>
		/// <param name="notifySession">Inform session of dialog end (set to false for instance when session calls the stopdialog method)</param>
		public void StopDialog(Boolean notifySession)
		{
			// notifySession lets a caller stop the dialog without raising DialogEnded. Apart from
			// that, and the lock around the socket release, it follows the same steps as
			// StopDialogAndCloseSession.
			try
			{
				if (!this.dialogMustClose)
				{
					Log.LogInfoID(LogLevel.Info, this.dialogID, "---ENDING dialog");

					// make it close for all data transfer
					this.dialogMustClose = true;

					if (ftpDialog != null)
						ftpDialog.StopDialog();
					// close session
					if (this.requestDefinition != null && this.invokeISAPI && !this.callEndSessionAfterCurrentCall)
					{
						this.EndCurrentWebFilterSession();
					}
					Log.LogInfoID(LogLevel.Info, this.dialogID, "---ENDING dialog.5");

					// return connection if we get here and the connection was not used to server (because it was created
					// for chained proxy https connection (used for authentication)
					lock (this)
					{
						if (!this.isProxyChained && serverSocket != null)
						{
							if (!serverSocketIsReused)
							{
								Log.LogInfoID(LogLevel.Info, this.dialogID, "---ENDING dialog - releasing serverSocket");

								// release connection and decide to reuse it or not
								ReleaseServerSocket();
							}

							// The reference is cleared even for a reused socket, so this dialog no
							// longer sends on it.
							serverSocket = null;
						}
					}

					// START CACHE //
					if (ProxyMonitor.proxyConfiguration.IsCacheActive && CacheSocket.GetInstance() != null)
						CacheSocket.GetInstance().EndProcess(this.globalDialogID);
					// END CACHE //

					// signal session the process ended
					if (notifySession && this.DialogEnded != null)
					{
						this.DialogEnded(this.dialogID, thisIsTheLastRequestFromClient);
					}
				}
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error stopping the dialog {0}, {1}", eError.Message, eError.StackTrace);
			}
		}

		/// <summary>
		/// Maps a filter return code to an action. 1 marks the last request and raises
		/// SessionAbort, 2 stops the dialog and the session, and 3 turns off further filter calls
		/// for this request. Other values, 0 included, do nothing here, but callers stop forwarding
		/// on any non-zero code.
		/// </summary>
		protected void CheckISAPIReturnCode(int result)
		{
			switch (result)
			{
				case 1:
					Log.LogInfoID(LogLevel.Warning, this.dialogID, "WARNING: SESSION MUST BE ABORTED. Client will be disconnected from this channel");
					thisIsTheLastRequestFromClient = true;

					if (SessionAbort != null)
						SessionAbort(this.dialogID);

					break;
				// dialog must close
				case 2:
					Log.LogInfoID(LogLevel.Warning, this.dialogID, "WARNING: THIS dialog will be aborted");
					thisIsTheLastRequestFromClient = true;
					this.StopDialogAndCloseSession();
					break;

				// dialog must make no more calls
				case 3:
					Log.LogInfoID(LogLevel.Warning, this.dialogID, "WARNING: No more ISAPI calls will be made for this request");
					invokeISAPI = false;
					break;
			}
		}

		/// <summary>
		/// Only takes effect when the dialog has no server socket yet. The socket's owner and data
		/// handler are changed so that its replies, such as a 401 challenge, reach this dialog's
		/// ProcessDataFromServer, and serverSocketIsReused keeps the stop paths from returning it
		/// to the pool.
		/// </summary>
		public void SetReusedServerSocket(ProxySocket srvSkt)
		{
			if (this.serverSocket == null)
			{
				Log.LogInfoID(LogLevel.Info, this.dialogID, "Reusing server socket for socket oriented authentication");
				this.serverSocket = srvSkt;

				this.serverSocket.ResetOwner(this.dialogID, new DataReceivedHandler(ProcessDataFromServer));

				// when responding, no exception will be handled if connection is closed by the server, so we defined this flag not to through exceptions
				this.serverSocketIsReused = true;

				// to receive server 401 (proxy auth request) response
				this.serverSocket.ListenForData();

				Log.LogInfoID(LogLevel.Info,
							 this.dialogID,
							"Server socket reused for this dialog");
			}
		}

		/// <summary>
		/// Builds a minimal CONNECT request so that transparent HTTPS traffic, which carries no
		/// request line of its own, can use the same mode selection, filter and logging paths. For
		/// a destination "a.example" the query and the URL header become "a.example:443".
		/// </summary>
		private void InitializeDummyHttpsRequestForTransparentConnection()
		{
			requestDefinition = new HTTPRequestInfo2();
			requestDefinition.serverPort = 443;
			requestDefinition.serverName = clientSocket.RemoteServerAddress;
			requestDefinition.httpQuery = requestDefinition.serverName + ":" + requestDefinition.serverPort;
			requestDefinition.method = "CONNECT";

			requestDefinition.headers.Add("URL", requestDefinition.httpQuery);
		}

		/// <summary>
		/// Returns true while this dialog expects more client bytes: request body, more headers, or
		/// the start of a bridged transparent connection. Returns false when the dialog has
		/// finished, rejected the request, or hit an error. When the bytes start a new request,
		/// remainingData holds a copy of them for the caller to process.
		/// </summary>
		public bool ProcessDataFromClient(byte[] data, int bytesReceived, out byte[] remainingData)
		{
			Boolean mustWait = false;
			remainingData = null;
			Boolean callSendClientData = false;

			// A dialog that is closing ignores client data; remainingData stays null.
			if (dialogMustClose)
				return false;

			try
			{
				// Decrypted HTTPS content is written to the log only if that logging is turned on;
				// otherwise only its length is logged.
				if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "Received from client {0} bytes of HTTPS data", bytesReceived);
				}
				else
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "Received from client {0}", Encoding.UTF8.GetString(data, 0, bytesReceived));
				}

				Log.LogData2(dialogID, data, bytesReceived, "RECV_FROM_CLIENT", this.IsDecryptedHttpsData);

				// Transparent HTTPS starts with no parsed request, so the dummy CONNECT gives the
				// mode selector a server name.
				if (IsTransparentHttpsData)
				{
					if (this.requestDefinition == null)
					{
						this.InitializeDummyHttpsRequestForTransparentConnection();
					}

					// In bridge mode the first unsecured bytes, or a request flagged to be forced
					// into bridging, trigger the TLS setup. A direct SSL socket to the destination
					// on port 443 is opened, the client side is authenticated as that host, and
					// the client socket starts listening. The dialog then returns true and waits
					// for the decrypted traffic.
					if ((this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge && this.clientSocket.IsConnectionSecured == false) ||
						clientSocket.ForceBridgeForFirstTranspUnauthenticatedRequestOverHttps)
					{
						// should only be hit once for the first insecure client data processed
						if (clientSocket.ForceBridgeForFirstTranspUnauthenticatedRequestOverHttps)
						{
							// The forcing flag is one-shot: it is cleared so the next packet on
							// this socket takes the normal path.
							clientSocket.ForceBridgeForFirstTranspUnauthenticatedRequestOverHttps = false;
						}

						// open a direct socket to the server on port 443
						this.serverSocket = this.OpenSslConnectionToServer(this.clientSocket.RemoteServerAddress, 443);

						// authenticate the client socket
						this.clientSocket.AuthenticateSecureClientConnection(string.Format("{0}:{1}", this.clientSocket.RemoteServerAddress, 443));

						// wait for incomming messages
						this.clientSocket.ListenForData();

						return true;
					}
				}

				// In this state the bytes are body data of the current request. The state changes
				// when the body completes, and the bytes still go on to the filter or server path
				// below.
				if (requestState == DialogState.WaitForMorePayload)
				{
					// Tunneled bytes are opaque, so their completeness is never checked and the
					// request stays in WaitForMorePayload.
					if ((!this.IsTunneled) && CheckForClientResponseComplete(data, bytesReceived, out remainingData))
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "!Request is complete. The last chunk of payload was received");
						requestState = DialogState.Complete;
					}
					else
					{
						if (requestDefinition != null)
						{
							if (!requestDefinition.isMessageChunked)
							{
								Log.LogInfoID(LogLevel.Info, dialogID, "Payload incomplete - expecting length: {0}, processed so far {1}",
									requestDefinition.contentLength,
									requestDefinition.bytesOfPayloadDataProcessedSoFar);
							}
							else
							{
								Log.LogInfoID(LogLevel.Info, dialogID, "Payload incomplete - expecting more chunked data, processed so far {0}",
										requestDefinition.bytesOfPayloadDataProcessedSoFar);
							}
						}
					}

				}
				else if (requestState == DialogState.Complete)
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "New request detected on this dialog, closing this dialog and passing this request to another one");

					this.StopDialog(true);

					remainingData = new byte[bytesReceived];
					Buffer.BlockCopy(data, 0, remainingData, 0, bytesReceived);

					return false;
				}
				else
				{
					// For Inactive or WaitForMoreHeaders, bytes are added to cachedData and the
					// parser runs over everything gathered so far, so headers split across packets
					// are handled.
					if (cachedData == null)
					{
						cachedData = new byte[bytesReceived];
						Array.ConstrainedCopy(data, 0, cachedData, 0, bytesReceived);
					}
					else
					{
						int lOldSize = cachedData.Length;
						Array.Resize<byte>(ref cachedData, lOldSize + bytesReceived);
						Array.ConstrainedCopy(data, 0, cachedData, lOldSize, bytesReceived);

					}

					// Tunneled transparent HTTPS that needs no authentication is never parsed. The
					// bytes are treated as body data and the state moves to WaitForMorePayload.
					if (this.IsTransparentHttpsData && this.IsTunneled && this.clientSocket.TransparentRequestRequiresAuthentication() == false)
					{
						if (requestDefinition != null)
						{
							requestDefinition.isMessageBodyFound = true;
						}

						requestState = DialogState.WaitForMorePayload;
					}
					else
					{
						// The parser reports through parseResult why it failed, and puts any bytes
						// past the end of this request into remainingData.
						requestDefinition = HTTPParser2.ParseRequest(cachedData, cachedData.Length, out remainingData, this.clientSocket.IsConnectionSecured, out RequestParseResult parseResult);

						// URL not valid
						if (parseResult == RequestParseResult.URLNotValid)
						{
							// A request line with an invalid URL gets a 400 answer with
							// Connection: close, and the dialog is stopped as the client's last
							// request.
							string badRequestResponse = "HTTP/1.1 400 Bad Request\r\nVia: 1.1 LANDETRO WebMonitor Proxy\r\nPragma: no-cache\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\nThe request is not properly formatted";
							this.SendDataToClient(badRequestResponse);

							this.thisIsTheLastRequestFromClient = true;
							this.StopDialog(true);

							Log.LogInfoID(LogLevel.Info, dialogID, "The request line was not properly formatted, and was refused with 400 response code.");

							return false;
						}
						else if (parseResult == RequestParseResult.MethodNotAllowed)
						{
							// A method the parser refuses gets a 405 answer and the same close
							// sequence as the 400 case.
							string methodNotAllowedResponse = "HTTP/1.1 405 Method Not Allowed\r\n" +
											"Via: 1.1 LANDETRO WebMonitor Proxy\r\n" +
											"Pragma: no-cache\r\n" +
											"Cache-Control: no-cache\r\n" +
											"Connection: close\r\n\r\n" +
											"The method was not accepted by the proxy. The administrator of the network could correctly guide you to access the desired page.";
							this.SendDataToClient(methodNotAllowedResponse);

							this.thisIsTheLastRequestFromClient = true;
							this.StopDialog(true);

							Log.LogInfoID(LogLevel.Info, dialogID, "The method was not accepted by the proxy.");

							return false;
						}
						else
						{
							// A null result, BadRequest or UnknownError all get the same 400
							// answer, with different text from the invalid-URL case.
							if (requestDefinition == null ||
								parseResult == RequestParseResult.BadRequest ||
								parseResult == RequestParseResult.UnknownError)
							{
								if (requestDefinition == null)
								{
									Log.LogInfoID(LogLevel.Info, dialogID, "The request could not parse. NULL");
								}

								string badRequestResponse = "HTTP/1.1 400 Bad Request\r\nVia: 1.1 LANDETRO WebMonitor Proxy\r\nPragma: no-cache\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\nThe request could not be understood by the proxy.";
								this.SendDataToClient(badRequestResponse);

								this.thisIsTheLastRequestFromClient = true;
								this.StopDialog(true);

								Log.LogInfoID(LogLevel.Info, dialogID, "The request could not be understood.");

								return false;
							}
						}

						// isMessageBodyFound false means the blank line ending the headers has not
						// arrived yet. The partial parse is dropped while cachedData is kept, and
						// true tells the caller to deliver more data.
						if (requestDefinition.isMessageBodyFound == false)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "Waiting for more headers - request is incomplete");
							requestDefinition = null;
							requestState = DialogState.WaitForMoreHeaders;
							return true;
						}

						// remove proxy headers
						if ((ProxyMonitor.proxyConfiguration != null) && (string.IsNullOrEmpty(ProxyMonitor.proxyConfiguration.ChainedProxyName)))
						{
							requestDefinition.ChangeOrRemoveHeader("Proxy-Connection", "Connection", null);
						}
						else
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "Chained Proxy found:{0}", ProxyMonitor.proxyConfiguration.ChainedProxyName);
						}

						// The forwarded data becomes the whole gathered header buffer, not just
						// the last packet. cachedData is cleared so the response side starts with
						// an empty buffer.
						data = cachedData;
						bytesReceived = data.Length;
						cachedData = null;

						requestState = DialogState.HeadersComplete;
					}

					// Marks that this call handled new headers or the first tunneled bytes. When
					// the filter is off, this chooses building the request with
					// SendRequestToserver over forwarding raw bytes.
					callSendClientData = true;

					// no authentication for the local loopback interface
					if (clientSocket.remoteIP == "127.0.0.1")
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "No authentiction required for local loopback interface");
					}

					else
					{
						string authResponse = "";
						Boolean eraseConnection = false;
						// Because && binds tighter than ||, a null authenticator skips
						// AuthenticateClient. eraseConnection then keeps its initial false and no
						// challenge is sent. Otherwise a failed check or a requested erase sends
						// authResponse to the client.
						if (authenticator != null && !authenticator.AuthenticateClient(requestDefinition, IsTransparentHttpsData, out authResponse, out eraseConnection) ||
							eraseConnection)
						{
							// both 401 queries and permission denied 403 queries and proxy errors 407 queries are signalled here
							this.SendDataToClient(authResponse);

							// if case of a 407 response there is no other way as closing the session completely (error case)
							if (eraseConnection == true)
							{
								// When the authenticator asks to erase the connection, the whole
								// session is closed rather than just this dialog.
								this.thisIsTheLastRequestFromClient = true;
								this.StopDialogAndCloseSession();
								return false;
							}

							// if this is an http request - just close this dialog
							//					1) if internet explorer is used on NTLM or Basic auth - it will reopen the channel
							//					2) any other client (browsers or others) must not reuse an existing connection 
							//						from clusters for each username
							if (requestDefinition != null &&
								requestDefinition.headers != null &&
								requestDefinition.headers.ContainsKey("Expect"))
							{
								// When the request carries an Expect header, the dialog is closed
								// right away instead of reading the body, and the client must
								// retry with credentials.
								StopDialog(true);

								Log.LogInfoID(LogLevel.Info, dialogID, "1.Cannot authenticate the session yet. Waiting for a request with more authentication data");
								return false;
							}

							// Otherwise the rest of the request is read but not forwarded. Once it
							// is complete, the getAllInfoAndClose branch further down stops the
							// dialog, and the client resends with more authentication data.
							getAllInfoAndClose = true;
							Log.LogInfoID(LogLevel.Info, dialogID, "2.Cannot authenticate the session yet. Waiting to get all data for this request and wait for updated request with more authentication data");
						}
					}

					// last processed one
					if (requestDefinition != null)
					{
						// Bytes beyond this request mean the current request is complete. The
						// length to forward is reduced by the surplus, e.g. 700 gathered bytes
						// with 100 left over forward 600.
						if (remainingData != null && remainingData.Length > 0)
						{
							if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
							{
								Log.LogInfoID(LogLevel.Info,
									dialogID,
									"Request is complete. Found remaining {0} bytes of HTTPS data",
									remainingData.Length);
							}
							else
							{
								Log.LogInfoID(LogLevel.Info,
									dialogID,
									"Request is complete. Found remaining data {0}, Len: {1}",
									Encoding.UTF8.GetString(remainingData, 0, remainingData.Length),
									remainingData.Length);
							}

							this.requestState = DialogState.Complete;

							bytesReceived -= remainingData.Length;
						}
						else
						{
							if (requestDefinition != null)
							{
								// The body bytes that arrived with the headers are counted at
								// once. If they do not complete the request, the dialog waits for
								// more payload.
								if (!this.CheckForClientResponseComplete(requestDefinition.messageBody, requestDefinition.messageBody != null ? requestDefinition.messageBody.Length : 0, out remainingData))
								{
									if (!requestDefinition.isMessageChunked)
									{
										Log.LogInfoID(LogLevel.Info, dialogID, "Payload incomplete in request - expecting length: {0}, processed so far {1}",
											requestDefinition.contentLength,
											requestDefinition.bytesOfPayloadDataProcessedSoFar);
									}
									else
									{
										Log.LogInfoID(LogLevel.Info, dialogID, "Payload incomplete in request - expecting more chunked data, processed so far {0}",
												requestDefinition.bytesOfPayloadDataProcessedSoFar);
									}

									requestState = DialogState.WaitForMorePayload;
									mustWait = true;
								}
							}

							// A complete request, other than tunneled transparent data, is rebuilt
							// from the parsed definition, so header changes made above are what
							// gets forwarded.
							if (!mustWait && (!this.IsTransparentHttpsData || !this.IsTunneled))
							{
								if (requestDefinition != null)
								{
									Log.LogInfoID(LogLevel.Info, dialogID, "Request is complete");

									data = requestDefinition.RecomposeRequest();
									bytesReceived = data.Length;

									this.requestState = DialogState.Complete;
								}
							}
						}


					}

					// we must send HEADERS to WM if using POST method
					if (requestDefinition != null && (requestDefinition.method.Equals("POST") || requestDefinition.method.Equals("PUT")))
					{
						if ((requestDefinition.httpVersion.Contains("1.1") || requestDefinition.httpVersion.Contains("1.0")))
						{
							if (this.Post10Sent != null)
							{
								this.Post10Sent(this, null);
							}
						}
					}
				}

				// requestDefinition is expected to be set on every path that reaches this point.
				// The client socket's persistence follows the request's keep-alive.
				clientSocket.IsConnectionPersistent = requestDefinition.keepAlive;

				if (!getAllInfoAndClose)
				{
					// This special host name is answered by the proxy itself with an empty 200
					// response, and the dialog ends without contacting any server.
					if ((requestDefinition.serverName == "ms_proxy_auth_query"))
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "Detected ms_proxy_auth_query; responding with default response");
						const string response = "HTTP/1.1 200 OK\r\nDate: Thu, 24 Sep 2009 13:30:47 GMT\r\nProxy-Connection: Keep-Alive\r\nContent-Length: 0\r\n\r\n";
						this.SendDataToClient(response);

						this.StopDialog(true);
						return false;
					}

					else if (requestDefinition.httpQuery.Contains(TransparentProxyTestID))
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "Detected transparent proxy test request");

						requestDefinition.httpQuery = "/";
						requestDefinition.httpQueryWithoutParams = "/";
						requestDefinition.ChangeOrRemoveHeader("URL", "URL", "/");
						invokeISAPI = false;
					}

					// invoke webmon if not in transparent mode
					// - avoid looping queries. when a webmon request is converted
					// into a proxy one for authentication purpose (see NeedSSLForAuthentication)
					if (invokeISAPI)
					{
						mustWait = PassClientDataThroughWebMon(data, bytesReceived);
					}

					// WEBMON NOT IN USE
					else
					{
						// With the filter off, new headers are sent through SendRequestToserver,
						// which rebuilds the request or opens the HTTPS/FTP connection. In chained
						// mode PrepareRequest runs first. Body bytes that come later are forwarded
						// as received.
						if (callSendClientData)
						{
							// in chained proxy mode - buffer the data and wait to perform this step after the chained
							// proxy is prepared
							if (chainedDialog != null)
							{
								PrepareRequest();
							}

							this.SendRequestToserver(null, 0);
						}
						else
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "Sending {0} traffic DIRECTLY to server", this.requestDefinition.isHTTPSRequest ? "HTTPS" : "HTTP");

							// send client data directly to server in transparent mode or skip WM for unfiltered https data - case 382494
							if (!this.SendDataToServer(data, bytesReceived))
							{
								Log.LogInfoID(LogLevel._Error, dialogID, "ERROR sending {0} data to server, connection broken", this.requestDefinition.isHTTPSRequest ? "HTTPS" : "HTTP");
								StopDialogAndCloseSession();
							}
						}
					}
				}
				else if (requestState == DialogState.Complete || this.requestDefinition.isHTTPSRequest)
				{
					mustWait = false;
					requestState = DialogState.Complete;

					Log.LogInfoID(LogLevel.Info, dialogID, "All request input is retrieved. Closing the dialog and wait for the update request with more authentication data");

					this.StopDialog(true);
				}

				// A filter or forwarding step that asked to wait forces WaitForMorePayload, so the
				// return value below is true.
				if (mustWait)
				{
					requestState = DialogState.WaitForMorePayload;
				}

				// True only while more request body is expected; a complete request returns false.
				return requestState == DialogState.WaitForMorePayload;
			}
			catch (Exception eError)
			{
				// Any exception makes the dialog report that it is finished, with no leftover
				// data.
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error processing data from client {0}\r\n {1}", eError.Message, eError.StackTrace);
				remainingData = null;
				return false;
			}
		}

		/// <summary>
		/// Rewrites the parsed request for forwarding and marks it prepared, so
		/// PassClientDataThroughWebMon does not prepare it again. Returns false if the dialog is
		/// closing or a step throws.
		/// </summary>
		protected bool PrepareRequest()
		{
			if (this.dialogMustClose)
			{
				return false;
			}

			try
			{
				requestDefinition.isRequestPrepared = true;

				Log.LogInfoID(LogLevel.Info,
						dialogID,
						"\tRequest state: {0}, payload bytes processed so far {1}, expected payload bytes {2} Preparing request...",
						requestState,
						requestDefinition.bytesOfPayloadDataProcessedSoFar,
						requestDefinition.isMessageChunked ? "chunked length" : requestDefinition.contentLength.ToString());

				// A missing proxy configuration counts as having no chained proxy.
				bool noChainedProxyDefined = (ProxyMonitor.proxyConfiguration == null) ||
						string.IsNullOrEmpty(ProxyMonitor.proxyConfiguration.ChainedProxyName);

				bool isProxiedRequest = (requestDefinition.httpQuery.IndexOf("http://") > -1 ||
										 requestDefinition.httpQuery.IndexOf("ftp://") > -1);

				if (isProxiedRequest)
				{
					// Sending directly means the origin server gets a path-only request line, and
					// the proxy credentials are removed. A chained parent proxy instead needs the
					// absolute URI.
					if (noChainedProxyDefined)
					{
						// localize the IP of the server
						requestDefinition.ReplaceRequestAbsoulteURIWithAbsolutePath(" HTTP");

						// remove proxy authorization headers
						requestDefinition.ChangeOrRemoveHeader("Proxy-Authorization", null, null);
					}
					else
					{
						// write out unencoded absolute URI so that chained proxy can understand it
						requestDefinition.UpdateRequestAbsoluteURI();
					}
				}

				// set the Via headers and other headers if option is enabled
				if (ProxyMonitor.proxyConfiguration.SetProxyHTTPHeaders)
				{
					// format of Via and other proxy headers
					string proxyVia = "1.1 LANDETRO WebMonitor Proxy";

					// An existing Via value is kept and this proxy is appended, e.g. "1.0 a"
					// becomes "1.0 a, 1.1 " followed by this proxy's name.
					if (requestDefinition.headers.ContainsKey("Via"))
					{
						proxyVia = string.Format("{0}, {1}", requestDefinition.headers["Via"], proxyVia);
					}
					requestDefinition.ChangeOrRemoveHeader("Via", "Via", proxyVia);
					// X-FORWARDED-FOR is overwritten with the client IP, not appended to any
					// earlier value.
					requestDefinition.ChangeOrRemoveHeader("X-FORWARDED-FOR", "X-FORWARDED-FOR", clientSocket.remoteIP);
				}

				// The FTP dialog is created once per HTTP dialog and its output is wired to
				// SendFTPDataToClient. Each preparation passes the request's credentials to it.
				if (requestDefinition.isFtpRequest)
				{
					// start the FTP transfer
					if (this.ftpDialog == null)
					{
						this.ftpDialog = new FTPDialog(this.dialogID);
						this.ftpDialog.SendFTPDataToClient += new OnSendingFTPResponseHandle(this.SendFTPDataToClient);
					}

					this.ftpDialog.ProcessFTPCredentials(requestDefinition);
				}

				return true;
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error checking the query type {0}, {1}", eError.Message, eError.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// Callback from FTPDialog. Once the dialog is closing, the FTP reference is dropped;
		/// otherwise the data goes through the filter while it is active, or straight to the
		/// client.
		/// </summary>
		protected void SendFTPDataToClient(byte[] data, int bytesToSend)
		{
			try
			{
				if (this.dialogMustClose)
				{
					this.ftpDialog = null;
					return;
				}

				if (this.invokeISAPI)
				{
					this.PassServerDataThroughWebMon(data, bytesToSend, null, 0);
				}
				else
				{
					this.SendDataToClient(data, bytesToSend);
				}
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error sending FTP data to client:{0}, {1}", eError.Message, eError.StackTrace);
			}
		}

		/// <summary>
		/// Runs server data through the filter before it reaches the client. The hooks take data
		/// and length by reference and may replace both. A zero length or null data afterwards
		/// means the filter is holding the data, which still counts as success. Returns false on a
		/// non-zero filter code, on closing or on an exception.
		/// </summary>
		protected bool PassServerDataThroughWebMon(byte[] data, int bytesToSend, byte[] payload, int payloadSize)
		{
			try
			{
				int resultCode = 0;

				lock (this)
				{
					// START CACHE //
					if ((ProxyMonitor.proxyConfiguration.IsCacheActive) && (this.invokeISAPI))
					{
						// With the cache active, response headers are given to
						// OnProcessResponseHeaders before the raw data hook.
						webFilter.OnProcessResponseHeaders(this.globalDialogID, ref data, ref bytesToSend);
					}
					// END CACHE //

					// WM process the response only if the dialog won't end now
					if (this.invokeISAPI)
					{
						resultCode = webFilter.OnSendRawData(this.globalDialogID, ref data, ref bytesToSend);

						if (this.callEndSessionAfterCurrentCall)
						{
							this.EndCurrentWebFilterSession();
						}
					}
				}

				// The dialog may have been stopped while the filter ran, e.g. by return code 2 or
				// from WriteToClient, so nothing more is sent.
				if (this.dialogMustClose)
				{
					return false;
				}

				this.CheckISAPIReturnCode(resultCode);

				Log.LogInfoID(LogLevel.Info,
					this.dialogID,
					"OnSendRawData call returned {2}, data length is {0} and new count is {1}",
					data != null ? data.Length : 0,
					bytesToSend,
					resultCode);

				if (resultCode != 0)
				{
					// dialog must end due to error or time-out, don't send anything to
					// client
					return false;
				}

				else
				{
					if (bytesToSend > 0 && data != null)
					{
						// Before forwarding, the filter receives server variables for the response
						// side, including its Content-Type.
						if (responseDefinition != null)
						{
							// send back server vars
							if (invokeISAPI)
								ProcessServerVarsFor(EndPointType.Server);
						}

						// don't send bridged HTTPS data to client
						if (this.requestDefinition.isHTTPSRequest == false || this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Tunnel)
						{
							this.SendDataToClient(data, bytesToSend);
						}
					}

					else
					{
						Log.LogInfoID(LogLevel.Info,
									dialogID,
									"package is kept by webmon  -proceed further, HTTP return code {0}",
									responseDefinition != null ? responseDefinition.statusCode.ToString() : "");
					}

					return true;
				}
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error processing server data {0}, {1}", eError.Message, eError.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Runs client data through the filter hooks and forwards it. On its first call it also
		/// runs OnBeginRequest, authentication notice, OnRouting, request preparation and the cache
		/// lookup, and decides between sending the rebuilt request and sending the original bytes.
		/// Returns true while more request payload is expected.
		/// </summary>
		protected bool PassClientDataThroughWebMon(byte[] data, int bytesToSend)
		{
			// The original reference and length are kept so that a change made by OnReadRawData
			// can be detected by comparison.
			byte[] dataToSend = data;
			int bytesToSendLeft = bytesToSend;
			bool invokeSendRequestToServer = false;

			if (dialogMustClose)
				return false;

			try
			{
				int resultCode = 0;

				{
					if (requestDefinition.method == "POST")
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "POST encountered");
					}
					// Server variables go to the filter before OnReadRawData so it sees the
					// current URL and user.
					ProcessServerVarsFor(EndPointType.Client);

					Log.LogInfoID(LogLevel.Info, dialogID, "Invoking OnReadRawData for web filter");
					lock (this)
					{
						if (dialogMustClose)
							return false;

						// Registering WriteToClient lets the filter answer the client directly
						// during its call.
						webFilter.SetWriteToClient(this.globalDialogID, new WriteToClientPf(this.WriteToClient));
						resultCode = webFilter.OnReadRawData(this.globalDialogID, ref dataToSend, ref bytesToSendLeft);
					}
					if (this.dialogMustClose)
						return false;

					// check the response of the webmon dll
					this.CheckISAPIReturnCode(resultCode);

					Log.LogInfoID(LogLevel.Info,
						dialogID,
						"OnReadRawData returned {0}, size: {1}, data tosend len: {2}",
						resultCode,
						bytesToSendLeft,
						dataToSend == null ? 0 : dataToSend.Length);

					if (resultCode != 0)
					{
						return false; // dialog must end due to error or time-out, don't send anything to client or server
					}

					else if (bytesToSendLeft == 0)
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "\tPacket is kept by webmon - waiting for more payload data");
						requestState = DialogState.WaitForMorePayload;
						return true;
					}

					// if webmon(s) changed the data - reparse it and then proceed with normal response process
					if (dataToSend != data || bytesToSendLeft != bytesToSend)
					{
						// reinvoking onroute below in case we need to redirect
						invokeSendRequestToServer = true;

						Log.LogInfoID(LogLevel.Info, dialogID, "\tPacket was changed by webmon");

						byte[] remainingData = null;

						requestDefinition = HTTPParser2.ParseRequest(dataToSend, bytesToSendLeft, out remainingData, this.clientSocket.IsConnectionSecured, out var _);

						if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "\tUpdated request: {0} bytes of HTTPS data", dataToSend != null ? dataToSend.Length : 0);
						}
						else
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "\tUpdated request: {0}", Encoding.UTF8.GetString(dataToSend));
						}

						// A rewritten request that does not parse, or has no complete headers,
						// closes the whole session.
						if (requestDefinition == null || requestDefinition.isMessageBodyFound == false)
						{
							Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: WM RETURNED AN INVALID/INCOMPLETE HTTP QUERY. This dialog will close now: {0} - this", Encoding.UTF8.GetString(dataToSend));
							this.StopDialogAndCloseSession();
							return false;
						}

						requestDefinition.bytesOfPayloadDataProcessedSoFar = 0;

						if (this.CheckForClientResponseComplete(requestDefinition.messageBody,
							requestDefinition.messageBody != null ? requestDefinition.messageBody.Length : 0,
							out remainingData))
						{
							requestState = DialogState.Complete;
						}
						else
						{
							requestState = DialogState.WaitForMorePayload;
						}
					}
				}

				// On later calls, which carry body data only, the data passed into this method is
				// forwarded without running the begin or routing stages again.
				if (this.clientRequestHeadersProcessed == true)
				{
					// do not call webmon again so send the original data directly
					Log.LogInfoID(LogLevel.Info, dialogID, "SENDING original query to server");
					if (!this.SendDataToServer(data, bytesToSend))
					{
						Log.LogInfoID(LogLevel._Error, dialogID, "ERROR sending ORIGINAL {0} traffic to server. Connection broken",
							this.requestDefinition.isHTTPSRequest ? "HTTPS" : "HTTP");
						StopDialogAndCloseSession();
					}

					return requestState == DialogState.WaitForMorePayload;
				}
				else
				{
					this.clientRequestHeadersProcessed = true;
					ProcessServerVarsFor(EndPointType.Client);

					/////////////
					// start session
					Boolean overrideHeaders = false;
					Log.LogInfoID(LogLevel.Info, dialogID, "PassClientDataThroughWebMon: invokeISAPI = {0}", this.invokeISAPI);

					if (invokeISAPI)
					{
						lock (this)
						{
							// OnBeginRequest may change the header dictionary in place and set
							// overrideHeaders to ask for the raw headers to be rebuilt.
							resultCode = webFilter.OnBeginRequest(this.globalDialogID,
																  ref requestDefinition.headers,
																  new SendResponseHeadersPf(this.SendResponseHeaders),
																  ref overrideHeaders);
						}

						Log.LogInfoID(LogLevel.Info, dialogID, "OnBeginRequest invoked, returned {0}", resultCode);

						if (dialogMustClose)
							return false;

						// check the response of the webmon dll
						this.CheckISAPIReturnCode(resultCode);

						if (resultCode != 0)
						{
							return false;
						}

						lock (this)
						{
							if (this.authenticator != null)
							{
								// The filter learns of the authenticated client handle once per
								// dialog, right after the request begins.
								if (this.authenticator.IsAuthenticated && !isDialogAuthenticated)
								{
									resultCode = webFilter.OnAuthenticationComplete(this.globalDialogID, this.authenticator.ClientHandle);
									Log.LogInfoID(LogLevel.Info, dialogID, "OnAuthenticationComplete invoked, clientHandle {0}", this.authenticator.ClientHandle.ToString());

									Log.LogInfoID(LogLevel.Info, dialogID, "OnAuthenticationComplete invoked, returned {0}", resultCode);
									isDialogAuthenticated = true;
								}
							}
						}

						if (this.dialogMustClose)
							return false;

						// check the response of the webmon dll
						this.CheckISAPIReturnCode(resultCode);

						if (resultCode != 0)
						{
							return false;
						}

						// A URL header that no longer matches httpQuery means OnBeginRequest
						// redirected the request.
						if ((requestDefinition.headers["URL"] != requestDefinition.httpQuery) || overrideHeaders)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "OnBeginRequest redirected the request");

							if (requestDefinition.headers["URL"] != requestDefinition.httpQuery)
							{
								requestDefinition.httpQuery = requestDefinition.headers["URL"];

								//update also the absolutURL
								if (requestDefinition.httpQuery.StartsWith("http://") ||
									requestDefinition.httpQuery.StartsWith("https://") ||
									requestDefinition.httpQuery.StartsWith("ftp://"))
								{
									requestDefinition.absolutURL =
										requestDefinition.httpQuery; // already in absolut form
								}
								else if (requestDefinition.method == "CONNECT")
								{
									requestDefinition.absolutURL = "https://" + requestDefinition.httpQuery;
								}
								else
								{
									requestDefinition.absolutURL = "http://" + requestDefinition.headers["Host"] +
									 requestDefinition.httpQuery;
								}

								requestDefinition.ChangeOrRemoveHeader("URL", "URL", requestDefinition.httpQuery);
								invokeSendRequestToServer = true;
							}

							// rebuild raw headers
							if (overrideHeaders)
							{
								// Rebuilding the raw headers makes the forwarded bytes carry the
								// headers the filter changed in the dictionary.
								requestDefinition.RebuildRawHeaders();
							}

							ProcessServerVarsFor(EndPointType.Client);
						}
					}

					/////////////
					// ROUTING - call it everytime since cache needs it

					int serverPort = requestDefinition.serverPort;
					string serverName = requestDefinition.serverName;
					bool serverWasChanged = false;

					if (invokeISAPI)
					{
						lock (this)
						{
							// OnRouting may change the server name and port through their
							// references.
							resultCode = webFilter.OnRouting(this.globalDialogID, ref requestDefinition.serverName, ref requestDefinition.serverPort);
						}

						if (dialogMustClose)
							return false;

						// check the response of the webmon dll
						this.CheckISAPIReturnCode(resultCode);

						if (resultCode != 0)
						{
							return false; // dialog must end due to error or time-out, don't send anything to client or server
						}

						Log.LogInfoID(LogLevel.Info, dialogID, "OnRouting invoked, creating request uri on port {0}", requestDefinition.serverPort);

						Log.LogInfoID(LogLevel.Info, dialogID, "OnRouting invoked, looking if query changed, currentPort {0}, requestServerPort {1}, currentServer {2}, requestServerName {3}", serverPort, requestDefinition.serverPort, serverName, requestDefinition.serverName);

						// A changed destination sets the flag, and the Host header and server
						// values are applied later, after the cache step.
						if (serverPort != requestDefinition.serverPort || serverName != requestDefinition.serverName)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "query was changed");
							serverWasChanged = true;

							serverName = requestDefinition.serverName;
							serverPort = requestDefinition.serverPort;

							invokeSendRequestToServer = true;
						}
					}

					// A request to the local loopback address from a client with a different
					// address is always prepared, even in chained mode.
					bool reqToWebmon = (requestDefinition.serverName == "127.0.0.1" && requestDefinition.remoteIp != requestDefinition.serverName);
					Log.LogInfoID(LogLevel.Info, dialogID, "is request not prepared {0} is chainedDialog {1} is request to webmon {2}", !requestDefinition.isRequestPrepared, (chainedDialog != null), reqToWebmon);
					//if request was not prepared and we have no chanined dialog
					if (!requestDefinition.isRequestPrepared && chainedDialog == null || reqToWebmon)
					{
						// in chained proxy mode - parent will prepare the request
						if (!IsTransparentHttpsData || !IsTunneled)
						{
							// the rest of request preparation operations
							PrepareRequest();
							invokeSendRequestToServer = true;
						}
					}

					/////////////////////
					// CACHING
					if (ProxyMonitor.proxyConfiguration.IsCacheActive && this.requestDefinition != null &&
					!this.requestDefinition.isFtpRequest && !this.requestDefinition.isHTTPSRequest &&
					!this.requestDefinition.isDecryptedHTTPSData)
					{
						// check if response found in cache
						// start retreive process for this request
						ResponseTransmittor transmitor = null;
						RetrieveResult retVal = RetrieveResult.RETRIEVE_NOT_FOUND;

						if (CacheSocket.GetInstance() != null)
						{
							retVal = CacheSocket.GetInstance().RetrieveResource(
								requestDefinition.absolutURL,
								requestDefinition.requestCacheOptions, ref transmitor);
						}

						// if RETRIEVE_MATCH
						if (retVal == RetrieveResult.RETRIEVE_MATCH)
						{
							// transmit the response to the client from here and don't process anything else
							// create a transmitor for the response, transmit the data as usual and end this function
							if (transmitor != null)
							{
								bool bTransmitEnded = false;
								byte[] tbuff = null;
								byte[] payload = null;
								int tdataSize = 0;
								int payloadSize = 0;
								Log.LogInfoID(LogLevel.Info, dialogID, "Transmit cached data...");
								long totalTransmited = 0;
								while (!bTransmitEnded && !dialogMustClose)
								{
									bTransmitEnded = transmitor.Transmit(ref tbuff, ref tdataSize, ref payload, ref payloadSize);
									Log.LogInfoID(LogLevel.Info, dialogID,
										"Transmit {0} bytes to plugin. {1}",
										tdataSize,
										tbuff == null ? "Message NULL" : "");
									totalTransmited += tdataSize;

									if (responseDefinition == null)
									{
										if (cachedData == null)
										{
											cachedData = new byte[tdataSize];
											Array.ConstrainedCopy(tbuff, 0, cachedData,0, tdataSize);
										}
										else
										{
											int lOldSize = cachedData.Length;
											Array.Resize(ref cachedData, lOldSize + tdataSize);
											Array.ConstrainedCopy(tbuff, 0, cachedData, lOldSize, tdataSize);
										}
										
										responseDefinition = HTTPParser2.ParseResponse(cachedData, cachedData.Length,this.clientSocket.IsConnectionSecured, requestDefinition != null ? requestDefinition.requestCacheOptions : new RequestCachability(false, false, false, null, "", false));

										if (responseDefinition == null)
										{
											Log.LogInfoID(LogLevel.Info, dialogID, " VV Something went wrong with parsing");
										}
										else
										{
											this.PostProcessResponseFromServer();

											tbuff = responseDefinition.RecomposeRequest();
											tdataSize = tbuff.Length;
											payload = responseDefinition.messageBody;
											payloadSize = payload == null ? 0 : payload.Length;
										}
									}


									if (!SendResponseDataToClient(tbuff, tdataSize, payload, payloadSize))
									{
										Log.LogInfoID(LogLevel.Info, dialogID, "Error: Data could not be sent to the Client. Transmition aborted.");
										break;
									}
								}
								transmitor.Close();
								Log.LogInfoID(LogLevel.Info, this.dialogID, "XX\tMessage served from cache - Length {0}", totalTransmited);
							}

							this.StopDialog(true);
							return false;
						}
						// else if REVALIDATION / ADDING
						else if (retVal == RetrieveResult.REVALIDATION)
						{
							if (transmitor != null)
							{
								// modify the query so that it contains the new match ID
								// ask WM to retreive updated data.
								lock (this) {
									this.cacheRequestSentToServer = true;
									// cache the original request
									this.originalRequest = requestDefinition;
									//modify request

									byte[] tbuff = null;
									byte[] payload = null;
									byte[] revalidationRequest = data;
									int revalidationRequestSize = bytesToSend;
									int payloadSize = 0;

									transmitor.Transmit(ref revalidationRequest, ref revalidationRequestSize, ref payload, ref payloadSize);

									//again parse the message to obtain the new headers and other modified data
									RequestParseResult reqResult;
									requestDefinition = HTTPParser2.ParseRequest(revalidationRequest, revalidationRequestSize, out tbuff, this.clientSocket.IsConnectionSecured, out reqResult);

									//Yet again update and prepare the request
									// the rest of request preparation operations
									PrepareRequest();
									invokeSendRequestToServer = true;
								}

								transmitor.Close();

								Log.LogInfoID(LogLevel.Info, this.dialogID, "XX\tCache composed a request for server");
							}
						}
					}

					// The routed server and port are applied after the cache step and before
					// sending, so the final request carries the new Host header.
					if (serverWasChanged)
					{
						ChangeServerValues(serverName, serverPort);
					}

					/////////////////////
					// transparent mode and unfiltered https data can pass this call sending the data as is
					if (invokeSendRequestToServer)
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "SENDING updated query to server");
						this.SendRequestToserver(null, 0);
					}
					else
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "SENDING original query to server");
						if (!this.SendDataToServer(data, bytesToSend))
						{
							Log.LogInfoID(LogLevel._Error, dialogID, "ERROR sending ORIGINAL {0} traffic to server. Connection broken",
								this.requestDefinition.isHTTPSRequest ? "HTTPS" : "HTTP");
							StopDialogAndCloseSession();
						}
					}

					// returning true will leave the connection open and wait for more data
					if (requestState == DialogState.Complete)
					{
						return false;
					}

					return requestState == DialogState.WaitForMorePayload;
				}
			}

			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error sending client data to WM: {0}, {1}", eError.Message, eError.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// Applies routed server values. The Host header gets the port only when it is not 80, e.g.
		/// ("h", 8080) gives "h:8080" and ("h", 80) gives "h". The request is rebuilt only for
		/// logging, and the filter then receives updated server variables.
		/// </summary>
		private void ChangeServerValues(string serverName, int serverPort)
		{
			requestDefinition.ChangeOrRemoveHeader("Host", "Host", serverName + (serverPort != 80 ? ":" + serverPort : ""));
			requestDefinition.serverName = serverName;
			requestDefinition.serverPort = serverPort;

			byte[] data = requestDefinition.RecomposeRequest();
			if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
			{
				Log.LogInfo(LogLevel.Info, "OnRouting changed server/port: {0}, {1}, updated request: {2} bytes of HTTPS data",
					requestDefinition.serverName,
					requestDefinition.serverPort,
					data.Length);
			}
			else
			{
				Log.LogInfo(LogLevel.Info, "OnRouting changed server/port: {0}, {1}, updated request: {2}",
					requestDefinition.serverName,
					requestDefinition.serverPort,
					Encoding.UTF8.GetString(data));
			}

			ProcessServerVarsFor(EndPointType.Client);
		}

		/// <summary>
		/// Determines if the payload received for this response is complete or not
		/// </summary>
		/// <param name="_payload"></param>
		/// <param name="_payloadSize"></param>
		/// <returns></returns>
		public bool CheckForServerResponseComplete(byte[] _payload, long _payloadSize)
		{
			// The rules, in order: a closing dialog counts as complete; without parsed headers it
			// is incomplete; 204, 304, status codes 101 to 199 and HEAD requests have no body;
			// chunked bodies go to the chunk parser; a Content-Length is counted. Anything else
			// returns false, because such a body ends only when the server closes.
			Log.LogInfoID(LogLevel.Info, dialogID, "CheckForServerResponseComplete payloadSize {0} ; payloadNull {1}", _payloadSize, _payload == null);
			byte[] _remainingData = null;

			try
			{
				if (dialogMustClose)
					return true;

				if (responseDefinition == null || responseDefinition.isMessageBodyFound == false)
					return false;

				// special return codes where no content is expected
				switch (responseDefinition.statusCode)
				{
					case 204:
					case 304:
						return true;

					default:
						if ((responseDefinition.statusCode > 100 && responseDefinition.statusCode < 200) || (requestDefinition.method == "HEAD"))
							return true;
						break;
				}

				//check if we are dealing with a chunked message
				if (responseDefinition.isMessageChunked)
				{
					// The chunked byte counter only tracks volume; completeness comes from the
					// chunk parser's saved state.
					responseDefinition.bytesOfPayloadDataProcessedSoFar += _payloadSize;

					return CheckChunkedPayload(_payload,
												_payloadSize,
												ref responseDefinition.parseState,
												ref responseDefinition.chunkedBytesMissing,
												ref responseDefinition.lastChunkLineRead);
				}
				else
				{
					// no content and no chunks, check the content length and previously downloaded payload data if the parserequest contains headers
					if (responseDefinition.headers.ContainsKey("Content-Length") && responseDefinition.contentLength >= 0)
					{
						return CheckContentLengthPayload(_payload,
														_payloadSize,
														responseDefinition.contentLength,
														ref responseDefinition.bytesOfPayloadDataProcessedSoFar,
														out _remainingData);
					}
				}
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error checking if server response is complete {0}, {1}", eError.Message, eError.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Determines if the payload received for this request is complete or no
		/// </summary>
		/// <param name="_payload"></param>
		/// <param name="_payloadSize"></param>
		/// <param name="remainingData"></param>
		/// <returns></returns>
		public bool CheckForClientResponseComplete(byte[] _payload, long _payloadSize, out byte[] remainingData)
		{
			// Same checks as the server side, with two differences. Tunnel-mode HTTPS is never
			// complete, and a request with neither chunks nor Content-Length is complete at once,
			// because it carries no body.
			remainingData = null;

			try
			{
				if (dialogMustClose)
					return true;

				if (requestDefinition == null || requestDefinition.isMessageBodyFound == false || (this.requestDefinition.isHTTPSRequest && this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Tunnel))
					return false;

				//check if we are dealing with a chunked message
				if (requestDefinition.isMessageChunked)
				{
					requestDefinition.bytesOfPayloadDataProcessedSoFar += _payloadSize;

					return CheckChunkedPayload(_payload,
												_payloadSize,
												ref requestDefinition.parseState,
												ref requestDefinition.chunkedBytesMissing,
												ref requestDefinition.lastChunkLineRead);
				}
				else
				{
					// no content and no chunks, check the content length and previously downloaded payload data if the parserequest contains headers
					if (requestDefinition.headers.ContainsKey("Content-Length") && requestDefinition.contentLength >= 0)
					{
						return CheckContentLengthPayload(_payload,
														_payloadSize,
														requestDefinition.contentLength,
														ref requestDefinition.bytesOfPayloadDataProcessedSoFar,
														out remainingData);
					}
				}

				return true;
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error checking if client response is complete {0}, {1}", eError.Message, eError.StackTrace);
			}
			return false;
		}

		/// <summary>
		/// Adds the payload to the running total and, once the total reaches contentLength, copies
		/// any surplus from the end of this payload. For example, 900 bytes already counted, 150
		/// new bytes and a length of 1000 give a total of 1050, and the 50 bytes from offset 100 go
		/// to remainingData. A null payload adds nothing.
		/// </summary>
		private bool CheckContentLengthPayload(byte[] _payload, long _payloadSize, long contentLength, ref long bytesOfPayloadProcessed, out byte[] remainingData)
		{
			remainingData = null;
			long remaningLength = 0;

			bytesOfPayloadProcessed += (_payload != null ? _payloadSize : 0);

			Log.LogInfoID(LogLevel.Info,
						  dialogID,
						  "Received so far {0} in payload, content length {1}", bytesOfPayloadProcessed, contentLength);

			// we have/read more than needed - some of this is the final response, some is the initial part of another
			if (bytesOfPayloadProcessed >= contentLength)
			{
				remaningLength = bytesOfPayloadProcessed - contentLength;

				if (remaningLength > 0)
				{
					// remove extra data and add it to the server socket buffer
					remainingData = new byte[remaningLength];
					Buffer.BlockCopy(_payload, (int)(_payloadSize - remaningLength), remainingData, 0, (int)remaningLength);
				}

				Log.LogInfoID(LogLevel.Info,
								  dialogID,
								  "Message is complete; received {0} payload, content length {1}", bytesOfPayloadProcessed, contentLength);

				return true;
			}

			return false;
		}

		/// <summary>
		/// A byte-level state machine for chunked bodies that resumes across calls through
		/// parseState, chunkedBytesMissing and lastChunkLineRead. It returns true only when the
		/// final zero-size chunk and its closing CRLF are seen. An empty or null payload returns
		/// false and leaves the state unchanged.
		/// </summary>
		private bool CheckChunkedPayload(byte[] _payload, long _payloadSize, ref ChunkParseState parseState, ref int chunkedBytesMissing, ref string lastChunkLineRead)
		{
			StringBuilder tempStringBuilder = new StringBuilder();
			byte forwardSeparator = 0;
			byte backSeparator = 0;

			// when parse was in readdata stage and this returned false, the next invokation 
			// of this function must resume the reading where is left.
			int dataOffsetForResuming = 0;

			char[] trimTokenChar = new char[] { ' ', '\r' };

			if (_payload == null || _payload.Length == 0 || _payloadSize == 0)
			{
				return false;
			}

			byte[] data = new byte[_payloadSize];
			Array.ConstrainedCopy(_payload, 0, data, 0, (int)_payloadSize);

			int count = 0;

			// we are in readData state when we received incomplete data and keep it 
			if (parseState == ChunkParseState.readData)
			{
				// we can always clear the last chunk line because we are in readData mode and no parsing is intended
				lastChunkLineRead = "";

				// less or equal - no more data needs to be read and the response is complete
				if (data.Length <= chunkedBytesMissing)
				{
					chunkedBytesMissing -= data.Length;

					if (chunkedBytesMissing == 0)
					{
						parseState = ChunkParseState.readChunkLen;
					}

					Log.LogInfoID(LogLevel.Info, dialogID, "Read MORE data - chunked bytes missing: {0}", chunkedBytesMissing);

					return false;
				}
				else
				{
					// resume parsing
					dataOffsetForResuming = chunkedBytesMissing;
					// no chunked data is missing anymore - all chunked body was read in
					chunkedBytesMissing = 0;

					// resume parsing after this completes body section
					parseState = ChunkParseState.readChunkLen;
				}
			}

			// we must combine the strings
			else if (!String.IsNullOrEmpty(lastChunkLineRead))
			{
				// A size line left unfinished by the previous packet is placed in front of this
				// packet, so the line is read whole.
				var prependBytes = Encoding.ASCII.GetBytes(lastChunkLineRead);
				int oldLength = prependBytes.Length;
				System.Array.Resize(ref prependBytes, data.Length + prependBytes.Length);
				System.Array.ConstrainedCopy(data, 0, prependBytes, oldLength, data.Length);
				data = prependBytes;
			}

			bool newLineFound = false;

			for (int i = dataOffsetForResuming; i < data.Length; i++)
			{
				forwardSeparator = data[i];

				// CRLF is detected by carrying the previous byte. backSeparator starts at zero on
				// every call, which is why the unfinished line is put back in front.
				if (forwardSeparator == '\n' && backSeparator == '\r')
				{
					newLineFound = true;
				}
				else
				{
					newLineFound = false;
				}

				switch (parseState)
				{
					case ChunkParseState.readChunkLen:

						if (tempStringBuilder.Length == 0)
						{
							Log.LogInfoID(LogLevel.Info, this.dialogID, "First char of token {0}", (char)forwardSeparator);
						}

						// A size token ends at ';', where extensions start, or at CRLF, and is
						// read as hex after trailing spaces and CRs are trimmed, e.g. "1a" gives
						// 26.
						if ((forwardSeparator == ';') || newLineFound)
						{
							string chunkLenToken = tempStringBuilder.ToString().TrimEnd(trimTokenChar);

							// when running into a situation where the incomplete chunk is from the previous package,
							// it will be prepended to this package, so we must skip the empty string until we meet the length of it
							if (string.IsNullOrEmpty(chunkLenToken))
							{
								// The CRLF that closes each chunk's data yields an empty token,
								// which is skipped without changing state.
								tempStringBuilder.Length = 0;
								backSeparator = forwardSeparator;
								continue;
							}

							Log.LogInfoID(LogLevel.Info, this.dialogID, "Len token {0}", chunkLenToken);

							if (!int.TryParse(chunkLenToken, System.Globalization.NumberStyles.HexNumber, null, out count))
							{
								Log.LogInfoID(LogLevel._Error, this.dialogID, "ERROR: error parsing the hex string of chunk len {0}", chunkLenToken);
								return false;
							}

							// A zero-size chunk marks the last chunk; the parser then waits for
							// the CRLF that ends the body.
							if (count == 0)
							{
								Log.LogInfoID(LogLevel.Info, this.dialogID, "Received the last chunk from server. Checking for chunked body ending CRLF");
								parseState = ChunkParseState.readChunkBodyEndingCRLF;
								tempStringBuilder.Length = 0;
								continue;
							}

							Log.LogInfoID(LogLevel.Info, this.dialogID, "Chunk length {0}", count);

							tempStringBuilder.Length = 0;

							// contains the total missing bytes to read for this chunk
							chunkedBytesMissing = count;

							// After ';' the extension is read up to CRLF before the data starts;
							// after a plain CRLF the data starts on the next byte.
							if (!newLineFound)
							{
								parseState = ChunkParseState.readExtension;
							}
							else
							{
								parseState = ChunkParseState.readData;
							}
						}
						else
						{
							tempStringBuilder.Append((char)forwardSeparator);
						}
						break;

					case ChunkParseState.readExtension:

						if (tempStringBuilder.Length == 0)
						{
							Log.LogInfoID(LogLevel.Info, this.dialogID, "Read extension first char of token {0}", (char)forwardSeparator);
						}

						if (newLineFound)
						{
							parseState = ChunkParseState.readData;
							tempStringBuilder.Length = 0;
						}
						else
						{
							tempStringBuilder.Append((char)forwardSeparator);
						}
						break;
					// in this state it may enter in case we have already enough data and we'll just resume long lasting parsing
					case ChunkParseState.readData:
						lastChunkLineRead = "";
						// Entered on the first data byte. For example, count 5 at index 8 of a
						// 20-byte packet gives 5 - 12, which is not positive. i then moves to 12,
						// and the loop's increment resumes at 13, right after the data.
						chunkedBytesMissing = count - (data.Length - i);
						// we have to read the chunk length to move forward in the search

						if (chunkedBytesMissing > 0)
						{
							Log.LogInfoID(LogLevel.Info, this.dialogID, "Read data - chunked bytes missing: {0}", chunkedBytesMissing);
							return false;
						}

						chunkedBytesMissing = 0;

						i += count - 1;
						parseState = ChunkParseState.readChunkLen;

						Log.LogInfoID(LogLevel.Info, this.dialogID, "Read data goto next chunk len position {0}", i);
						break;

					case ChunkParseState.readChunkBodyEndingCRLF:

						// this means this is the end of the chunked response body; it is valid 
						// to assume a complete body here, since we encounter the last chunk and the trailing CRLF
						if (newLineFound)
						{
							Log.LogInfoID(LogLevel.Info, this.dialogID, "\tReceived the chunked body ending CRLF from server. Dialog can be closed if connection not keept alive");
							return true;
						}
						break;
				}

				// update the value of the last read character
				backSeparator = forwardSeparator;
			}

			// An unfinished token is kept so the next call can put it in front of its data.
			lastChunkLineRead = tempStringBuilder.ToString();

			if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
			{
				int lastLineLength = string.IsNullOrEmpty(lastChunkLineRead) ? 0 : Encoding.UTF8.GetBytes(lastChunkLineRead).Length;
				Log.LogInfoID(LogLevel.Info, this.dialogID, "Parse state {0}, chunked missing {1}, last line: {2} bytes of HTTPS data ", parseState, chunkedBytesMissing, lastLineLength);
			}
			else
			{
				Log.LogInfoID(LogLevel.Info, this.dialogID, "Parse state {0}, chunked missing {1}, last line: {2} ", parseState, chunkedBytesMissing, lastChunkLineRead);
			}

			return false;
		}

		/// <summary>
		/// Called by the client socket once a send completes; in confirmation mode it releases the
		/// wait in SendDataToClient.
		/// </summary>
		public void DataSentToClientConfirmation(int bytesSent, string ownerId)
		{
			if (this.WaitforClientConfirmation())
			{
				Log.LogInfoID(LogLevel.Info, this.dialogID, "DataSentToClientConfirmation(HttpDialog), bytes sent: {0}", bytesSent);
				dataSentToClientEvent.Set();
			}
		}

		/// <summary>
		/// Handler for every server socket this dialog opens. A zero or null read means the server
		/// closed: the cache is told, a timeout gets a 504 answer, and the session closes. HTTPS
		/// data is forwarded without parsing. Plain responses are parsed, rewritten, offered to the
		/// cache and forwarded through SendResponseDataToClient.
		/// </summary>
		public void ProcessDataFromServer(byte[] data, int bytesReceived)
		{
			try
			{
				Log.LogInfoID(LogLevel.Info,
							  dialogID,
							  "!RECEIVED {0} bytes from SERVER",
							  bytesReceived);

				byte[] payload = null;
				int payloadSize = 0;
				byte[] dataToSend = data;
				int bytesToSend = bytesReceived;

				// remote(s) wants to close the connection
				if (bytesReceived <= 0 || data == null)
				{
					Log.LogInfoID(LogLevel.Info,
						dialogID,
						"ENDING REQUEST - received 0 bytes from server");

					if (ProxyMonitor.proxyConfiguration.IsCacheActive && this.requestDefinition != null && CacheSocket.GetInstance() != null)
					{
						CacheSocket.GetInstance().ProcessSocketClose(
							this.globalDialogID,
							this.requestDefinition.absolutURL,
							this.requestDefinition.requestCacheOptions,
							this.cacheRequestSentToServer);
					}

					// A connect timeout recorded on the socket turns into a 504 answer before the
					// session closes.
					if (this.serverSocket != null && this.serverSocket.constructorException != null && serverSocket.constructorException is SocketException)
					{
						var exception = serverSocket.constructorException as SocketException;
						if (exception.SocketErrorCode == SocketError.TimedOut)
						{
							Log.LogInfoID(LogLevel.Info, this.dialogID, "Request timedout.");

							string timeoutMessage = "HTTP/1.1 504 Gateway Timeout\r\n" +
														"Via: 1.1 LandeTro WebMonitor Proxy\r\n" +
														"Pragma: no cache\r\n" +
														"Cache-Control: no-cache\r\n" +
														"Connection: close\r\n\r\n" +
														"The request timed out";
							this.SendDataToClient(timeoutMessage);
						}
					}

					// When a tunneled connection closes, the client's connection is marked as
					// ending too.
					if (IsTunneled)
					{
						this.thisIsTheLastRequestFromClient = true;
					}
					this.StopDialogAndCloseSession();
					return;
				}

				else
				{
					payload = data;
					payloadSize = bytesReceived;

					Log.LogData2(this.dialogID, data, bytesReceived, "REC_" + EndPointType.Server, this.IsDecryptedHttpsData);

					// CONNECT tunnels and tunneled transparent data are counted as sent to the
					// client here and never parsed as HTTP, except in bridge mode.
					if ((this.requestDefinition != null && this.requestDefinition.isHTTPSRequest) || (this.IsTransparentHttpsData && this.IsTunneled))
					{
						Log.LogInfoID(LogLevel.Info, this.dialogID, "Sending HTTPS traffic to client");
						this.bytesSentToClient += bytesReceived;

						// In bridge mode the server's first reply is parsed. A 200 upgrades the
						// client socket to TLS, with the reply text passed along; any other status
						// is sent to the client as is. The dialog stops in both cases.
						if (this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge)
						{
							if (this.requestDefinition != null)
							{
								this.responseDefinition = HTTPParser2.ParseResponse(data, bytesReceived, this.IsDecryptedHttpsData, this.requestDefinition.requestCacheOptions);

								if (this.responseDefinition.statusCode == 200)
								{
									Log.LogData2(this.dialogID, data, data.Length, "SEND_TO_CLIENT", this.IsDecryptedHttpsData);

									this.clientSocket.EnableConnectionSecurity(string.Format("{0}:{1}",
																						this.requestDefinition.serverName,
																						this.requestDefinition.serverPort),
																			Encoding.UTF8.GetString(data));

									this.clientSocket.ListenForData();

									this.responseState = DialogState.Complete;
								}
								else
								{
									this.clientSocket.ListenForData();

									this.SendDataToClient(data, bytesReceived);
								}

							}
							this.StopDialog(true);
						}
						else
						{
							// In tunnel mode the bytes go through the filter, which writes them to
							// the client.
							this.PassServerDataThroughWebMon(data, bytesReceived, null, 0);
						}

						return;
					}
				}

				bool responseSentToClient = false;
				// A reply to a request that the cache made goes to the cache under the original
				// request's URL. cacheRequestSentToServer stays set until the cache reports it is
				// done.
				if (ProxyMonitor.proxyConfiguration.IsCacheActive && this.cacheRequestSentToServer)
				{
					Log.LogInfoID(LogLevel.Info, this.dialogID, "XX\tData received from server (requested by cache) is cached processed");
					
					bool databaseFull;
					ResponseTransmittor transmitor = null;
					bool done;
					CacheSocket.GetInstance().ProcessRequestedData(this.globalDialogID,
									this.originalRequest.absolutURL,
									data,
									bytesReceived,
									this.originalRequest.requestCacheOptions,
									out databaseFull,
									out transmitor,
									out done);

					responseSentToClient = true;

					if (done == true)
					{
						this.cacheRequestSentToServer = false;
					}

					// when the database is full, the response is sent back to the client as usual
					if ((!databaseFull) && transmitor != null)
					{
						this.SendResponseFromTransmitor(transmitor);

						transmitor.Close();
						return;
					}
				}

				// Until the headers are complete, server bytes are gathered in cachedData and
				// parsed again as a whole; once in WaitForMorePayload, bytes are forwarded as body
				// data.
				if (this.responseState != DialogState.WaitForMorePayload)
				{
					if (cachedData == null)
					{
						cachedData = new byte[bytesReceived];
						Array.ConstrainedCopy(data, 0, cachedData, 0, bytesReceived);
					}
					else
					{
						int lOldSize = cachedData.Length;
						Array.Resize(ref cachedData, lOldSize + bytesReceived);
						Array.ConstrainedCopy(data, 0, cachedData, lOldSize, bytesReceived);
					}

					responseDefinition = HTTPParser2.ParseResponse(cachedData, cachedData.Length, this.IsDecryptedHttpsData, requestDefinition != null ? requestDefinition.requestCacheOptions : new RequestCachability(false, false, false, null, "", false));

					if (responseDefinition == null)
					{
						if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
						{
							Log.LogInfoID(LogLevel._Error, this.dialogID, "ERROR: could not parse the response data. Closing the dialog. Data: {0}", cachedData == null ? "is null" : cachedData.Length + "bytes of HTTPS data");
						}
						else
						{
							Log.LogInfoID(LogLevel._Error, this.dialogID, "ERROR: could not parse the response data. Closing the dialog. Data: {0}", cachedData == null ? "is null" : Encoding.UTF8.GetString(cachedData));
						}

						this.StopDialogAndCloseSession();
						return;
					}

					// Headers without their closing blank line wait for the next packet.
					if (responseDefinition.isMessageBodyFound == false)
					{
						this.responseState = DialogState.WaitForMoreHeaders;
						return;
					}

					// The headers are rewritten, the response is rebuilt from them, and the body
					// bytes that arrived with the headers become the payload used for the
					// completeness check.
					this.PostProcessResponseFromServer();
					dataToSend = responseDefinition.RecomposeRequest();
					bytesToSend = dataToSend.Length;

					cachedData = null;

					payload = responseDefinition.messageBody;
					payloadSize = payload == null ? 0 : payload.Length;

					Log.LogInfoID(LogLevel.Info,
								  this.dialogID,
								  "Payload size set to {0}. Response is cachable: {1}", payloadSize, responseDefinition.isCachable);

					this.bytesOfPayloadDataProcessedSoFarFromServer = 0;
				}

				if (ProxyMonitor.proxyConfiguration.IsCacheActive && (!responseSentToClient) && responseDefinition != null)
				{
					// Cachable responses, and responses to HEAD requests, are offered to the
					// cache. A transmitor back means the cache serves the client and this call
					// ends.
					if (responseDefinition.isCachable || (requestDefinition != null && requestDefinition.requestCacheOptions != null && requestDefinition.requestCacheOptions.Method.Equals("HEAD")))
					{
						Log.LogInfoID(LogLevel.Info,
									  this.dialogID,
									  "XX\tData recieved from server is cached processed. Length {0}", bytesToSend);

						// call cache with received data for caching
						if (CacheSocket.GetInstance() != null && requestDefinition != null)
						{
							ResponseTransmittor transmitor = CacheSocket.GetInstance().ProcessCacheData(this.globalDialogID, this.requestDefinition.absolutURL, this.requestDefinition.requestCacheOptions, dataToSend, bytesToSend);
							

							if (transmitor != null)
							{
								this.SendResponseFromTransmitor(transmitor);

								transmitor.Close();
								return;
							}
						}
					}
				}

				// this is a normal response
				SendResponseDataToClient(dataToSend, bytesToSend, payload, payloadSize);
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error processing data from server: {0}, {1}", eError.Message, eError.StackTrace);
			}
		}
		#endregion
		#region Protected Methods

		/// <summary>
		/// Secured client connections always wait for confirmation; otherwise the static setting
		/// decides.
		/// </summary>
		private bool WaitforClientConfirmation()
		{
			// hardcoded and session flag is added, because currently it is not used yet, if it is used then it e special case handling should be added. Only http connection should use this and not LANDETRO driver secure connection
			return this.clientSocket.IsConnectionSecured || waitForClientConfirmation;
		}

		/// <summary>
		/// Streams a cache-supplied response to the client. As on the cache-hit path, the first
		/// chunk is parsed and rewritten as response headers. The loop ends when the transmitor
		/// finishes, the dialog closes or a send fails, and the dialog is then stopped.
		/// </summary>
		private void SendResponseFromTransmitor(ResponseTransmittor transmitor)
		{
			if (transmitor != null)
			{
				bool bTransmitEnded = false;
				byte[] tbuff = null;
				byte[] payload = null;
				int tdataSize = 0;
				int payloadSize = 0;
				Log.LogInfoID(LogLevel.Info, dialogID, "Transmit cache requested data... 1");
				while (!bTransmitEnded && !dialogMustClose)
				{
					bTransmitEnded = transmitor.Transmit(ref tbuff, ref tdataSize, ref payload, ref payloadSize);

					if (responseDefinition == null)
					{
						if (cachedData == null)
						{
							cachedData = new byte[tdataSize];
							Array.ConstrainedCopy(tbuff, 0, cachedData, 0, tdataSize);
						}
						else
						{
							int lOldSize = cachedData.Length;
							Array.Resize(ref cachedData, lOldSize + tdataSize);
							Array.ConstrainedCopy(tbuff, 0, cachedData, lOldSize, tdataSize);
						}

						responseDefinition = HTTPParser2.ParseResponse(cachedData, cachedData.Length,this.clientSocket.IsConnectionSecured, requestDefinition.requestCacheOptions);

						if (responseDefinition == null)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, " VV Something went wrong with parsing");
						}
						else
						{
							this.PostProcessResponseFromServer();
							tbuff = responseDefinition.RecomposeRequest();
							tdataSize = tbuff.Length;
							payload = responseDefinition.messageBody;
							payloadSize = payload == null ? 0 : payload.Length;
						}
					}

					if (!SendResponseDataToClient(tbuff, tdataSize, payload, payloadSize))
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "Error: Data could not be sent to the Client. Transmition aborted.");
						break;
					}
				}

				Log.LogInfoID(LogLevel.Info, this.dialogID, "XX\tMessage validated was sent from the cache to client.");
				// CACHE SUCCESFULLY VALIDATED AND WAS SENT TO CLIENT
				this.StopDialog(true);
			}
		}

		/// <summary>
		/// Sends a response piece and updates the response state. A 100 Continue bypasses the
		/// filter and clears the response, so the final headers are parsed fresh. A complete
		/// response checks both sides for Connection or Proxy-Connection "close", then stops the
		/// dialog. responseDefinition must be set before the call.
		/// </summary>
		protected bool SendResponseDataToClient(byte[] messageToSend, int size, byte[] payload, int payloadSize)
		{
			bool sent = true;

			if (this.invokeISAPI && responseDefinition.statusCode != 100)
			{
				sent = this.PassServerDataThroughWebMon(messageToSend, size, payload, payloadSize);
			}
			else
			{
				sent = this.SendDataToClient(messageToSend, size);
			}

			if (responseDefinition.statusCode == 100)
			{
				Log.LogInfoID(LogLevel.Info, this.dialogID, "\tCode 100 encountered, the response will be reset");

				responseDefinition = null;
				this.bytesOfPayloadDataProcessedSoFarFromServer = 0;
				responseState = DialogState.Inactive;
				return sent;
			}
			else
			{
				// An incomplete response moves to WaitForMorePayload, so later server bytes are
				// treated as body data.
				if (this.CheckForServerResponseComplete(payload, payloadSize))
				{
					responseState = DialogState.Complete;

					// check to see if we need to terminate the server or client connection because either server, proxy or client signalled connection close
					// mark as this is the close connection from the client
					if ((this.requestDefinition.headers.ContainsKey("Proxy-Connection") &&
						this.requestDefinition.headers["Proxy-Connection"].Equals("close", StringComparison.InvariantCultureIgnoreCase)) ||
						(this.requestDefinition.headers.ContainsKey("Connection") &&
						this.requestDefinition.headers["Connection"].Equals("close", StringComparison.InvariantCultureIgnoreCase)))
					{
						Log.LogInfoID(LogLevel.Info, this.dialogID, "Client signaled connection close. Session will terminate once data is sent back to client");
						this.thisIsTheLastRequestFromClient = true;
					}


					// mark as this is the close connection from the server
					if ((responseDefinition.headers.ContainsKey("Proxy-Connection") &&
						responseDefinition.headers["Proxy-Connection"].Equals("close", StringComparison.InvariantCultureIgnoreCase)) ||
						(responseDefinition.headers.ContainsKey("Connection") &&
						responseDefinition.headers["Connection"].Equals("close", StringComparison.InvariantCultureIgnoreCase)))
					{
						Log.LogInfoID(LogLevel.Info, this.dialogID, "Server/proxy signaled connection close. Session will terminate");
						this.thisIsTheLastRequestFromClient = true;
					}

					this.StopDialog(true);

					return true;
				}
				else
				{
					responseState = DialogState.WaitForMorePayload;
				}
			}

			return sent;
		}

		/// <summary>
		/// Rewrites the parsed response before forwarding: appends this proxy to Via, sets
		/// Accept-Ranges to none when it is present, and sets both connection headers to the
		/// keep-alive value decided below.
		/// </summary>
		private void PostProcessResponseFromServer()
		{
			// set the Via header
			string proxyVia = "1.1 LANDETROWebMonitorProxy";

			if (responseDefinition.headers.ContainsKey("Via"))
			{
				proxyVia = string.Format("{0}, {1}", responseDefinition.headers["Via"], proxyVia);
			}
			responseDefinition.ChangeOrRemoveHeader("Via", "Via", proxyVia);

			// set acept ranges to none to avoid ranges in content
			if (responseDefinition.headers.ContainsKey("Accept-Ranges"))
			{
				responseDefinition.ChangeOrRemoveHeader("Accept-Ranges", "Accept-Ranges", "none");
			}

			// change keep-alive status so that our connections are not kept
			// a body without length ends only when the server closes, so the client connection closes then too
			bool bodyEndsWithClose = !responseDefinition.keepAlive && !responseDefinition.isMessageChunked && !responseDefinition.headers.ContainsKey("Content-Length");
			this.thisIsTheLastRequestFromClient |= bodyEndsWithClose;
			// Keep-alive is offered only if the request asked for it and the body does not end
			// with the server's close.
			string keepAliveValue = requestDefinition.keepAlive && !bodyEndsWithClose ? "Keep-Alive" : "close";
			responseDefinition.ChangeOrRemoveHeader("Proxy-Connection", "Proxy-Connection", keepAliveValue);
			responseDefinition.ChangeOrRemoveHeader("Connection", "Connection", keepAliveValue);

			if ((chainedDialog == null) && (serverSocket != null))
			{
				// Outside chained mode, the server socket's persistence follows the server's
				// keep-alive.
				serverSocket.IsConnectionPersistent = responseDefinition.keepAlive;
			}

			//WPAD - Proxy Support by the client BEGIN
			if (responseDefinition.statusCode == 401 && responseDefinition.headers.ContainsKey("WWW-Authenticate"))
			{
				if (responseDefinition.headers["WWW-Authenticate"].Contains("NTLM") || responseDefinition.headers["WWW-Authenticate"].Contains("Negotiate"))
				{
					this.HandleSessionBasedAuthentication();
				}
			}
			//WPAD - Proxy Support by the client END
		}

		/// <summary>
		/// Marks the response with Proxy-Support so the client keeps using this connection. Marks
		/// the server socket as reused so the stop paths do not return it to the pool, and passes
		/// it with its "host:port" key to ProxySupportRequested.
		/// </summary>
		private void HandleSessionBasedAuthentication()
		{
			responseDefinition.ChangeOrRemoveHeader("Proxy-Support", "Proxy-Support", "Session-Based-Authentication");
			// so that the connection will not be killed when the session finishes
			this.serverSocketIsReused = true;

			// find the key of the connection
			string key = this.GenerateServerKey();

			if (this.ProxySupportRequested != null)
			{
				this.ProxySupportRequested(key, this.serverSocket);
			}
		}

		private string GenerateServerKey()
		{
			// The key has the form "host:port", e.g. "h:443".
			return string.Format("{0}:{1}", requestDefinition.serverName, requestDefinition.serverPort);
		}

		/// <summary>
		/// Builds the CGI-style variables the filter reads and pushes them under the lock, unless
		/// the dialog is closing. The request's remote IP and user name are updated on the way.
		/// Content-Type comes from the request for the client side and from the response for the
		/// server side.
		/// </summary>
		protected void ProcessServerVarsFor(EndPointType forWhom)
		{
			Dictionary<string, string> serverVars = new Dictionary<string, string>();

			requestDefinition.remoteIp = clientSocket.remoteIP;

			requestDefinition.userName = authenticator != null ? authenticator.ClientFullUserName : "anonymous";

			serverVars["REMOTE_ADDR"] = clientSocket.remoteIP;
			serverVars["URL"] = requestDefinition.httpQuery;

			bool httpsRequestProcessed = this.requestDefinition.isHTTPSRequest || // obviousely for the https tunnel requests
										 this.IsDecryptedHttpsData; // for the transparent mode https data
			serverVars["HTTPS"] = httpsRequestProcessed ? "On" : "Off";

			// Because of short-circuit evaluation, the transfer mode is chosen only when the
			// request is HTTPS or decrypted HTTPS data.
			serverVars["HTTPS_DECRYPTION"] = httpsRequestProcessed && this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge ? "On" : "Off";

			serverVars["HTTPS_TRANSPARENT"] = this.IsTransparentHttpsData ? "On" : "Off";

			serverVars["REMOTE_USER"] = authenticator != null ? authenticator.ClientFullUserName : "";
			serverVars["AUTHENTICATION_STATUS"] = ProxyMonitor.proxyConfiguration.AuthenticationType != AuthenticationType.None ? "On" : "Off";

			serverVars["X-FORWARDED-FOR"] = clientSocket.remoteIP;

			Log.LogInfoID(LogLevel.Info,
						  dialogID,
						  "User on vars: {0} and remote address {1}, HTTPS {2}, HTTPS_DECRYPTION {3}, HTTPS_TRANSPARENT {4}", serverVars["REMOTE_USER"], serverVars["X-FORWARDED-FOR"], serverVars["HTTPS"], serverVars["HTTPS_DECRYPTION"], serverVars["HTTPS_TRANSPARENT"]);

			if (forWhom == EndPointType.Client)
			{
				if (requestDefinition.headers != null && requestDefinition.headers.ContainsKey("Content-Type"))
				{
					serverVars["CONTENT_TYPE"] = requestDefinition.headers["Content-Type"];
				}
			}
			else
			{
				if (responseDefinition.headers != null && responseDefinition.headers.ContainsKey("Content-Type"))
				{
					serverVars["CONTENT_TYPE"] = responseDefinition.headers["Content-Type"];
				}
			}

			if (requestDefinition.headers != null && requestDefinition.headers.ContainsKey("Cookie"))
			{
				serverVars["HTTP_COOKIE"] = requestDefinition.headers["Cookie"];

				Log.LogInfoID(LogLevel.Info, dialogID, "Cookie found, length {0}", serverVars["HTTP_COOKIE"] != null ? serverVars["HTTP_COOKIE"].Length : 0);
			}

			Log.LogInfoID(LogLevel.Info, dialogID, "Setting server vars for {0}", forWhom);

			lock (this)
			{
				if (dialogMustClose)
					return;

				if (!this.sessionStarted)
				{
					this.sessionStarted = true;
				}

				webFilter.SetServerVars(globalDialogID, serverVars);
			}
		}

		/// <summary>
		/// Convenience overload that drops the connection exception.
		/// </summary>
		public bool SendDataToServer(byte[] dataToSend, int bytesToSend)
		{
			Exception serverConnectionException = null;
			return SendDataToServer(dataToSend, bytesToSend, ref serverConnectionException);
		}

		/// <summary>
		/// Returns false only when the dialog is closing, the connection cannot be made, or the
		/// send fails. Bytes are added to requestBuffer and sent only while canSendDataToServer
		/// holds, so data held back in chained mode goes out in one piece later. On a connection
		/// failure, e receives the socket's constructor exception.
		/// </summary>
		public bool SendDataToServer(byte[] dataToSend, int bytesToSend, ref Exception e)
		{
			if (dialogMustClose)
			{
				return false;
			}

			//if transparent https connection we should forward packages direct to server
			// if unfiltered https also direct to server

			// When sending data to the local webmon lib, the chained dialog is also null
			// and non-local https trafic is set
			// Replaced the long condition with two variables and if, else check
			bool chainedDialogIsNull = (this.chainedDialog == null);

			// Connection local webmon lib sockets
			bool isLocalWebmonConnection = (this.requestDefinition != null && this.requestDefinition.serverName == "127.0.0.1");

			// Direct dialogs, and requests to the local loopback server, get their own server
			// socket on first use. OpeningConnection is raised on every such call, before the
			// socket is checked.
			if (chainedDialogIsNull || isLocalWebmonConnection)
			{
				this.TriggerOpeningConnection();

				// case when a server connection socket is not created at all
				if (serverSocket == null)
				{
					// get more details about the server connection we need
					serverSocket = GetServerConnection(requestDefinition);

					Log.LogInfoID(LogLevel.Info, dialogID, "SendDataToServer isListening {0}", serverSocket.IsListening);

					// fail to connect to server
					if (serverSocket.IsListening == false)
					{
						e = serverSocket.constructorException;
						return false;
					}
				}
			}

			lock (this)
			{
				if (dataToSend != null && bytesToSend > 0)
				{
					if (requestBuffer == null)
					{
						requestBuffer = new byte[bytesToSend];
						Buffer.BlockCopy(dataToSend, 0, requestBuffer, 0, bytesToSend);
					}
					else
					{
						int lOldSize = requestBuffer.Length;
						Array.Resize<byte>(ref requestBuffer, lOldSize + bytesToSend);
						Array.ConstrainedCopy(dataToSend, 0, requestBuffer, lOldSize, bytesToSend);

						Log.LogInfoID(LogLevel.Info, dialogID, "Updated request buffer to {0} bytes", requestBuffer.Length);
					}

				}

				if (this.canSendDataToServer && requestBuffer != null)
				{
					// send the data
					if (chainedDialog != null && serverSocket == null)
					{
						Log.LogData2(dialogID, requestBuffer, requestBuffer.Length, "SEND_TO_CHAINED_SERVER", this.IsDecryptedHttpsData);

						byte[] remainingData;
						chainedDialog.ProcessDataFromClient(requestBuffer, requestBuffer.Length, out remainingData);
					}
					else
					{
						string tag = string.Format("SEND_TO_SERVER_{0}_from_port_{1}", serverSocket.remoteIP, serverSocket.localEP.Port);
						Log.LogData2(dialogID, requestBuffer, requestBuffer.Length, tag, this.IsDecryptedHttpsData);

						if (serverSocket == null)
						{
							return false;
						}

						if (!serverSocket.SendData(requestBuffer, requestBuffer.Length, false, ref e))
						{
							Log.LogInfoID(LogLevel._Error,
								dialogID,
								"ERROR: error sending data on server socket. Dialog will be aborted");

							// abort the session
							StopDialogAndCloseSession();
							// A failed server send closes the whole session.
							return false;
						}
					}

					bytesSentToServer += requestBuffer.Length;

					Log.LogInfoID(LogLevel.Info,
								  dialogID,
								  "!SENT {0} bytes on server socket. Total sent bytes so far {1}",
								  bytesToSend, bytesSentToServer);

					// reset the buffer since all is sent
					requestBuffer = null;
				}
			}

			return true;
		}

		/// <summary>
		/// Raises OpeningConnection with the "host:port" key; requestDefinition must be set.
		/// </summary>
		private void TriggerOpeningConnection()
		{
			if (this.OpeningConnection != null)
			{
				this.OpeningConnection(this, GenerateServerKey());
			}
		}

		/// <summary>
		/// Plain requests, and requests to the local loopback server, get a pooled plain connection
		/// that reports to ProcessDataFromServer. Decrypted HTTPS to another host gets an SSL
		/// connection instead. The result may be a socket that failed to connect; callers check
		/// IsListening.
		/// </summary>
		private ProxySocket GetServerConnection(HTTPRequestInfo2 requestDefinition)
		{
			ProxySocket socket = null;

			// the connection is not have to open for https request in case of decryptable message
			if (!requestDefinition.isDecryptedHTTPSData
				|| (requestDefinition.serverName == "127.0.0.1"))
			{
				var connectionSettings = new ConnectionSettings()
				{
					HostName = requestDefinition.serverName,
					Port = requestDefinition.serverPort,
					OwnerID = dialogID,
					DataReceived = new DataReceivedHandler(ProcessDataFromServer),
					DataSent = null,
					StartListening = true,
					SecureConnection = false
				};
				socket = this.connectionPool.GetConnection(connectionSettings);
			}
			else
			{
				socket = this.OpenSslConnectionToServer(requestDefinition.serverName, requestDefinition.serverPort);
			}

			if ((socket != null) && socket.constructorException == null && (socket.LocalEndPoint != null) && (socket.RemoteEndPoint != null))
			{
				Log.LogInfoID(LogLevel.Info,
					this.dialogID,
					"GetConnection from {0} to server {1} from pool",
					socket.LocalEndPoint,
					socket.RemoteEndPoint);
			}

			return socket;
		}

		/// <summary>
		/// Sends string data back to the client
		/// </summary>
		/// <param name="dataToSend"></param>
		public bool SendDataToClient(string dataToSend)
		{
			// ASCII encoding turns any character outside ASCII into '?'. A null or empty string
			// sends nothing and returns true.
			if (!string.IsNullOrEmpty(dataToSend))
			{
				// send data to client
				byte[] dataToSendToClient = Encoding.ASCII.GetBytes(dataToSend);
				return SendDataToClient(dataToSendToClient, dataToSendToClient.Length);
			}
			return true;
		}

		/// <summary>
		/// Sends client data to the client socket
		/// </summary>
		/// <param name="dataToSend"></param>
		public bool SendDataToClient(byte[] dataToSend, int bytesToSend)
		{
			// Bytes are added to responseBuffer and sent only while canSendDataToClient holds, so
			// a response held back goes out in one piece later. An inactive client socket or a
			// failed send aborts the session and returns false. In confirmation mode a timeout is
			// only logged, and the data still counts as sent.
			lock (this)
			{
				// append the received data to response
				if (dataToSend != null && bytesToSend > 0)
				{
					if (responseBuffer == null)
					{
						responseBuffer = new byte[bytesToSend];
						Buffer.BlockCopy(dataToSend, 0, responseBuffer, 0, bytesToSend);
					}
					else
					{
						int lOldSize = responseBuffer.Length;
						Array.Resize<byte>(ref responseBuffer, lOldSize + bytesToSend);
						Array.ConstrainedCopy(dataToSend, 0, responseBuffer, lOldSize, bytesToSend);

						Log.LogInfoID(LogLevel.Info,
							dialogID,
							"Updated response buffer to {0} bytes",
							responseBuffer.Length);
					}

				}

				if (this.canSendDataToClient && responseBuffer != null)
				{
					try
					{
						if (clientSocket == null || !clientSocket.IsSocketActive)
						{
							Log.LogInfoID(LogLevel._Error,
							  dialogID,
							  "ERROR: error sending data on client socket because is not active anymore. Session will be aborted");

							// abort the session
							this.AbortSession();
							return false;
						}


						Log.LogInfoID(LogLevel.Info,
						  dialogID,
						  "\tSending data to client...");

						Log.LogData2(dialogID, responseBuffer, responseBuffer.Length, "SEND_TO_CLIENT", this.IsDecryptedHttpsData);
						Exception e = null;

						bool dataSent = false;

						if (this.WaitforClientConfirmation())
						{
							// The event is reset before the send so the wait that follows ends
							// only on this send's confirmation or on the timeout.
							dataSentToClientEvent.Reset();
							dataSent = clientSocket.SendData(responseBuffer, responseBuffer.Length, this, ref e);

							if (dataSent == true)
							{
								if (dataSentToClientEvent.WaitOne(timeToWaitForClientConfirmation) == false) // Arbitrary timeout if the connection is lost in the meanwhile
								{
									Log.LogInfoID(LogLevel._Error,
							  				   dialogID,
							  				   "ERROR: timeout({0}) for waiting client to send confirmation exceeded", timeToWaitForClientConfirmation);
								}
							}
						}
						else
						{
							dataSent = clientSocket.SendData(responseBuffer, responseBuffer.Length, false, ref e);
						}

						if (dataSent == true)
						{
							bytesSentToClient += responseBuffer.Length;

							Log.LogInfoID(LogLevel.Info,
										  dialogID,
										  "!SENT {0} bytes on client socket. Total sent bytes so far {1}",
										  responseBuffer.Length, bytesSentToClient);
						}
						else
						{
							Log.LogInfoID(LogLevel._Error,
								dialogID,
								"ERROR: error sending data on client socket. Session will be aborted");

							// abort the session
							AbortSession();
							return false;
						}
					}
					catch (Exception eError)
					{
						Log.LogInfoID(LogLevel._Error,
							dialogID,
							"ERROR: unexpected error sending data to client {0}, {1}", eError.Message, eError.StackTrace);
						return false;
					}

					Log.LogInfoID(LogLevel.Info,
						dialogID,
						"\tData sent to client. Response buffer reset");
					// reset the buffer since all is sent
					responseBuffer = null;
				}
			}

			return true;
		}

		/// <summary>
		/// Encodes the message as UTF-8 and sends it through SendDataToServer; returns false if
		/// that fails or throws.
		/// </summary>
		protected bool SendRequestToserver(string message)
		{
			try
			{
				byte[] buf = Encoding.UTF8.GetBytes(message);

				if (this.IsDecryptedHttpsData)
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "Sending query to server: {0}, port {1}, query: {2} bytes of HTTPS data", requestDefinition.serverName, requestDefinition.serverPort, buf.Length);
				}
				else
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "Sending query to server: {0}, port {1}, query: {2}", requestDefinition.serverName, requestDefinition.serverPort, message);
				}

				return SendDataToServer(buf, buf.Length);
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error,
					dialogID,
					"ERROR: unexpected error sending STRING request {2} to server {0}, {1}",
					eError.Message,
					eError.StackTrace,
					message);
			}
			return false;
		}

		/// <summary>
		/// Concatenates two arrays, e.g. 3 and 2 bytes give 5 bytes with the second array starting
		/// at offset 3. Neither argument may be null.
		/// </summary>
		private static byte[] CombineBytesArrays(byte[] first, byte[] second)
		{
			byte[] ret = new byte[first.Length + second.Length];
			Buffer.BlockCopy(first, 0, ret, 0, first.Length);
			Buffer.BlockCopy(second, 0, ret, first.Length, second.Length);
			return ret;
		}

		/// <summary>
		/// Sends the prepared request after checking for a proxy loop. data null or zero length
		/// means the request is rebuilt from requestDefinition. A zero length on an HTTPS request
		/// without a chained proxy means the tunnel must be opened. FTP requests without a chained
		/// proxy are answered through the FTP dialog. A failed send gets a 502 page and closes the
		/// session.
		/// </summary>
		protected bool SendRequestToserver(byte[] data, int bytesToSend)
		{
			if (dialogMustClose)
				return false;

			// the query is hit from the proxy to the proxy - dead-loop, abort this session
			if (requestDefinition.serverPort == ProxyMonitor.proxyConfiguration.PortNumber
				&& ProxyAuthentication.IsHostLocal(requestDefinition.serverName))
			{
				// A request aimed at this proxy's own port on a local host would loop forever, so
				// the client gets a 404 and the session is aborted.
				Log.LogInfoID(LogLevel.Warning, dialogID, "WARNING: proxy loop attempt detected. Session will be aborted!");
				string response = "HTTP/1.0 404 NOT FOUND (Proxy loop detected)\r\n" +
					"Via: 1.1 LANDETRO WebMonitor Proxy\r\n" +
					"Proxy-agent: RenneDor/1.1\r\n" +
					"Connection: Close\r\n" +
					"Proxy-Connection: Close\r\n\r\n";
				byte[] dataToClient = Encoding.UTF8.GetBytes(response);
				this.SendDataToClient(dataToClient, dataToClient.Length);
				this.AbortSession();
				return false;
			}

			try
			{
				// if server is not the chained proxy, request it back
				// case 256635
				if (string.IsNullOrEmpty(ProxyMonitor.proxyConfiguration.ChainedProxyName) && requestDefinition.isHTTPSRequest
					&& bytesToSend == 0) // HTTPS get a connection request
				{
					Log.LogInfoID(LogLevel.Info,
						dialogID,
						"Opening SSL connection to: {0}, port {1}",
						requestDefinition.serverName,
						requestDefinition.serverPort);

					string response;

					// open connection, respond back with success

					if (ConnectToServer(requestDefinition.serverName, requestDefinition.serverPort, out response))
					{
						// In bridge mode the client connection is switched to TLS, with the 200
						// text passed along, and this dialog ends. In tunnel mode the 200 is sent
						// to the client and the dialog waits for the tunneled bytes.
						if (this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge)
						{
							this.clientSocket.EnableConnectionSecurity(string.Format("{0}:{1}",
																				requestDefinition.serverName,
																				this.serverSocket.remotePort),
																	response);
							this.StopDialog(true);
						}
						else
						{
							var responseBytes = Encoding.UTF8.GetBytes(response);

							if (!SendDataToClient(responseBytes, responseBytes.Length))
							{
								return false;
							}

							this.requestState = DialogState.WaitForMorePayload;
						}

						Log.LogInfoID(LogLevel.Info, dialogID, "HTTPS connection initiated. Waiting for data..");

						return true;
					}

					Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: could not connect to HTTPS server, aborting dialog");

					// On a failed connect, response holds either a certificate validation message
					// or the 502 page built by ConnectToServer, and it is sent before the session
					// closes.
					var buffer = Encoding.UTF8.GetBytes(response);
					// revert to answering the client 
					SendDataToClient(buffer, buffer.Length);

					this.StopDialogAndCloseSession();
					return false;
				}
				else if (string.IsNullOrEmpty(ProxyMonitor.proxyConfiguration.ChainedProxyName) && requestDefinition.isFtpRequest)
				{
					//open connection to ftp server and tranfer data
					Log.LogInfoID(LogLevel.Info,
						dialogID,
						"Opening FTP connection to: {0}, port {1}",
						requestDefinition.serverName,
						requestDefinition.serverPort);

					string responseError = "";

					if (ftpDialog.OpenFtpConnection("ftp://" + requestDefinition.serverName, ref responseError))
					{
						int ftpResultCode = 0;

						ftpDialog.GetFtpFileList(requestDefinition.httpQuery, out ftpResultCode);

						// the end of the Ftp transfer - close the communication
						if (ftpResultCode != 0)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "FTP data transfer ended. Closing the dialog..");

							thisIsTheLastRequestFromClient = true;

							this.StopDialog(true);

							return true;
						}
					}
					else
					{
						// check authentication / access rights
						if (responseError.IndexOf("(530") >= 0 || responseError.IndexOf("(331") >= 0)
						{
							string authenticationResponse = "";
							Boolean forcedClose = false;
							if (!FtpAutentificator.AuthenticateBasic(requestDefinition, ftpDialog, dialogID, out authenticationResponse, out forcedClose))
							{
								this.SendDataToClient(authenticationResponse);
								this.StopDialog(true);
							}
						}
						else
						{
							string response = string.Format("HTTP/1.1 404 Not Found\r\nProxy-agent: RenneDor/1.1\r\nContent-Type: text/html\r\nContent-Length: {0}\r\n\r\n{1}", responseError.Length, responseError);
							byte[] errorResponse = Encoding.UTF8.GetBytes(response);

							Log.LogInfoID(LogLevel.Warning, dialogID, "WARNING: FTP site not found. Answering to client and closing the dialog..");

							// send the response to client and close the dialog
							if (!SendDataToClient(errorResponse, errorResponse.Length))
							{
								return false;
							}

							StopDialogAndCloseSession();

							return true;
						}
					}
				}

				else
				{
					// create new server connection
					Log.LogInfoID(LogLevel.Info,
						dialogID,
						"Sending query to server: {0}, port {1}",
						requestDefinition.serverName,
						requestDefinition.serverPort);

					byte[] dataToSendToServer = data;
					int bytesToSendToServer = bytesToSend;

					// if not the case, rebuild the request, remove proxy headers and send it
					if (data == null || bytesToSend == 0)
					{
						dataToSendToServer = requestDefinition.RecomposeRequest();
						if (dataToSendToServer != null)
							bytesToSendToServer = dataToSendToServer.Length;
						if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "RECOMPOSED request : {0} bytes of HTTPS data", dataToSendToServer != null ? dataToSendToServer.Length : 0);
						}
						else
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "RECOMPOSED request : {0}", Encoding.UTF8.GetString(dataToSendToServer));
						}
					}

					// send it to server
					if (bytesToSendToServer > 0)
					{
						Exception serverConnectionException = null;
						if (!SendDataToServer(dataToSendToServer, bytesToSendToServer, ref serverConnectionException))
						{
							// The styled error page from the template is used when available;
							// otherwise this title is sent as plain text in the 502 body.
							string title = "LANDETRO WebMonitor Proxy error: The web server cannot be contacted (see below more information). Check the URL or retry the request later.";

							string errorString = null;

							if (serverConnectionException != null)
							{
								errorString = string.Format("The site \"{0}\" cannot be contacted",
									requestDefinition.serverName);
								errorString = this.GetDNSErrorMessageFromString(
									errorString,
									serverConnectionException.Message,
									"The IP of the web server cannot be found",
									true);
							}

							if (string.IsNullOrEmpty(errorString))
							{
								errorString = title;
							}


							byte[] dataPayload = Encoding.UTF8.GetBytes(errorString);
							string response = string.Format("HTTP/1.1 502 Proxy error (The IP of the web site cannot be found)\r\nProxy-agent: RenneDor/1.1\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {0}\r\n\r\n", dataPayload.Length);

							Log.LogInfoID(LogLevel._Error,
								dialogID,
								"WARNING: could not send the data to the server. Server not found. Ending this dialog.");

							// send the response to client and close the dialog
							byte[] errorResponse = CombineBytesArrays(Encoding.UTF8.GetBytes(response), dataPayload);

							if (!SendDataToClient(errorResponse, errorResponse.Length))
							{
								return false;
							}

							StopDialogAndCloseSession();

							return true;
						}
						// check to see if this is an ssl request and it's sent through a chained proxy
						else if (!string.IsNullOrEmpty(ProxyMonitor.proxyConfiguration.ChainedProxyName) && requestDefinition.isHTTPSRequest
							&& bytesToSend == 0) // HTTPS get a connection request
						{
							requestState = DialogState.WaitForMorePayload;

							Log.LogInfoID(LogLevel.Info, dialogID, "HTTPS connection initiated. Waiting for data..");

							return true;
						}
					}
				}

				return true;
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error,
					dialogID,
					"ERROR: unexpected error sending data to server {0}, {1}. Stoping this dialog", eError.Message, eError.StackTrace);
			}

			// fall-through to end dialog
			StopDialogAndCloseSession();
			return false;
		}

		/// <summary>
		/// Writes data coming from the web filter back to the client
		/// </summary>
		/// <param name="dialogID"></param>
		/// <param name="data"></param>
		/// <returns></returns>
		private bool WriteToClient(int dialogID, byte[] data)
		{
			bool result = true;

			if (data == null)
			{
				Log.LogInfoID(LogLevel._Error, dialogID.ToString(), "ERROR: NULL data received from WM to be written back to client");
				return false;
			}

			try
			{
				this.callEndSessionAfterCurrentCall = true;

				Log.LogInfoID(LogLevel.Info, dialogID.ToString(), "Session retreived, writing data back to client: {0} bytes", data.Length);
				Log.LogData2(dialogID.ToString(), data, data.Length, "WRITING_DATA_BACK_TO_CLIENT", this.IsDecryptedHttpsData);

				if (!this.SendDataToClient(data, data.Length))
				{
					result = false;
				}
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, dialogID.ToString(), "ERROR: unexpected error writing to client {0}, {1}", eError.Message, eError.StackTrace);
				result = false;
			}

			this.callEndSessionAfterCurrentCall = false;
			return result;
		}

		/// <summary>
		/// Ends the filter session: OnEndRequest, then OnLog with the traffic counters and the
		/// elapsed time, then OnEndSession. invokeISAPI is cleared even if the session never
		/// started, so no filter hook runs again for this dialog.
		/// </summary>
		protected void EndCurrentWebFilterSession()
		{
			Log.LogInfoID(LogLevel.Info, dialogID, "---ENDING current WEBFILTER SESSION..");

			lock (this)
			{
				if (this.sessionStarted && webFilter != null)
				{
					webFilter.OnEndRequest(this.globalDialogID);
					//send OnLog
					if (this.requestDefinition != null)
					{
						webFilter.OnLog(globalDialogID,  // nDialogID
										requestDefinition.remoteIp,  // szIP
										requestDefinition.userName,  // szUserName
										this.requestDefinition.serverName,  // szSite
										this.requestDefinition.method,  // method
										requestDefinition.httpQueryWithoutParams,  // szPath
										requestDefinition.httpQueryParams,  // szQuery
										responseDefinition != null ? responseDefinition.statusCode : 0,  // nHttpStatus
										0,                   //win32Status
										this.bytesSentToClient, //bytesSent
										this.bytesSentToServer, //bytesReceived
										(int)(DateTime.Now - this.timeOfSessionBeginning).TotalMilliseconds);   // accessTime							
					}

					webFilter.OnEndSession(this.globalDialogID);

					Log.LogInfoID(LogLevel.Info, dialogID, "---ENDING WEBFILTER SESSION DONE");
				}

				// this session is not supposed to be active anymore
				this.invokeISAPI = false;
			}
		}

		/// <summary>
		/// Sends the response headers from the plugin to this class
		/// </summary>
		/// <param name="sessionId"></param>
		/// <param name="status"></param>
		/// <param name="extraHeaders"></param>
		private void SendResponseHeaders(int sessionId, string status, string[] extraHeaders)
		{
			try
			{
				Log.LogInfo(LogLevel.Info, "Headers changed");
			}
			catch (Exception eError)
			{
				Log.LogInfo(LogLevel._Error, "ERROR: unexpected error sending response headers {0}, {1}", eError.Message, eError.StackTrace);
			}
		}

		/// <summary>
		/// Opens a connection to a remote host either through a chained proxy or directly
		/// </summary>
		/// <param name="server"></param>
		/// <param name="port"></param>
		/// <param name="responseMessage"></param>
		/// <returns></returns>
		public bool ConnectToServer(string server, int port, out string responseMessage)
		{
			responseMessage = null;

			this.TriggerOpeningConnection();

			if (serverSocket == null)
			{
				// HTTPS request received. ISAPI cannot be called so trafic must be unfiltered

				// server is connected directly

				if (this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Tunnel)
				{
					// Tunnel mode needs only a plain TCP connection, because the client and server
					// handle TLS between themselves.
					var connectionSettings = new ConnectionSettings()
					{
						HostName = server,
						Port = port,
						OwnerID = dialogID,
						DataReceived = new DataReceivedHandler(ProcessDataFromServer),
						DataSent = null,
						StartListening = true,
						SecureConnection = false
					};
					serverSocket = this.connectionPool.GetConnection(connectionSettings);
				}
				else
				{
					var sslServerSocket = this.OpenSslConnectionToServer(server, port);
					if (sslServerSocket.CertValidationErrorMessage != null)
					{
						responseMessage = sslServerSocket.CertValidationErrorMessage;
					}

					serverSocket = sslServerSocket;
				}

				if (serverSocket.IsListening)
				{
					responseMessage = "HTTP/1.1 200 Connection Established\r\n" +
										"Via: 1.1 LANDETRO WebMonitor Proxy\r\n" +
										"Proxy-agent: RenneDor/1.1\r\n" +
										"Connection: Keep-Alive\r\n" +
										"Proxy-Connection: Keep-Alive\r\n\r\n";

					return true;
				}
				else if (responseMessage == null)
				{
					string content = "<html>" +
					"<head><title>LANDETRO WebMonitor</title>" +
					"<meta http-equiv=Content-Type content=\"text/html; charset=utf-8\">" +
					"</head>" +
					"<body style=\"padding:50px 50px;\">" +
					"<h4 style=\"text-align: left;\">LANDETRO WebMonitor</h4>" +
					"<p style=\"text-align: center;\">" +
					"Unable to connect to remote host " + server + "." +
					"</p>" +
					"</body>" +
					"</html>";
					responseMessage =
						"HTTP/1.1 502 Proxy Error (Unable to connect to remote host.)\r\n" +
					"Via: 2.0 LANDETRO WebMonitor Proxy\r\n" +
					"Proxy-agent: RenneDor/2.0\r\n" +
					"Connection: close\r\n" +
					"Proxy-Connection: close\r\n" +
					"Content-Type: text/html\r\n" +
					"Content-Length: " + Encoding.UTF8.GetByteCount(content) + "\r\n\r\n" +
					content;
				}
			}

			return false;
		}

		/// <summary>
		/// Gets an SSL server connection from the pool. Domains on the shared SSL3 list use SSL3
		/// when it is enabled; all others use the configured protocols. An unexpected-EOF failure
		/// or a no-common-algorithm failure is retried once with SSL3, and success adds the domain
		/// to that list.
		/// </summary>
		protected SslProxySocket OpenSslConnectionToServer(string remoteServer, int port)
		{
			var connectionSettings = new ConnectionSettings()
			{
				HostName = remoteServer,
				Port = port,
				OwnerID = dialogID,
				DataReceived = new DataReceivedHandler(ProcessDataFromServer),
				DataSent = null,
				StartListening = true,
				SecureConnection = true,
				SslProtocol = SslProtocols.Ssl3
			};

			// SslProtocol.Ssl3 because the release of .net framework 4.5 broke Tls handshakes
			// and Ssl3 is considered unsecure
			// this is a hack ; default hadling of tls in not working is to disable tls3 globally via
			// registry

			SslProxySocket SSLServerSocket = null;

			const SslProtocols onlySsl3 = SslProtocols.Ssl3;
			// A bit test on the configured protocol flags: true only when the SSL3 flag is among
			// them.
			bool ssl3IsEnabled = (ProxyMonitor.proxyConfiguration.SslProtocolForRemoteServers & onlySsl3) == onlySsl3;

			if (ProxyMonitor.DomainsToConnectUsingSSL3.Contains(remoteServer) && (ssl3IsEnabled != false))
			{
				connectionSettings.SslProtocol = SslProtocols.Ssl3;
				SSLServerSocket = this.connectionPool.GetConnection(connectionSettings) as SslProxySocket;
			}

			// we are here if we are connecting successfully to a remote server for the first time (or after
			// successive fails)
			else
			{
				connectionSettings.SslProtocol = ProxyMonitor.proxyConfiguration.SslProtocolForRemoteServers;
				SSLServerSocket = this.connectionPool.GetConnection(connectionSettings) as SslProxySocket;
			}

			//try/retry with ssl 3.0 if the error is unexpected EOF
			if (SSLServerSocket != null && SSLServerSocket.constructorException != null)
			{
				if (ssl3IsEnabled)
				{
					if ((SSLServerSocket.constructorException is IOException &&
						 (SSLServerSocket.constructorException.Message.Equals(
							"Received an unexpected EOF or 0 bytes from the transport stream.", StringComparison.InvariantCultureIgnoreCase))) ||
						(SSLServerSocket.constructorException is AuthenticationException && SSLServerSocket.constructorException.InnerException != null &&
						 SSLServerSocket.constructorException.InnerException.Message.Equals("The client and server cannot communicate, because they do not possess a common algorithm", StringComparison.InvariantCultureIgnoreCase)))
					{
						connectionSettings.SslProtocol = SslProtocols.Ssl3;
						SSLServerSocket = this.connectionPool.GetConnection(connectionSettings) as SslProxySocket;

						// success, add it to the list of domains to which ssl3 must be used directly
						if (SSLServerSocket != null && SSLServerSocket.IsListening)
						{
							// The shared list is locked for both the add and the logging
							// enumeration, because other dialogs use it too.
							lock (ProxyMonitor.DomainsToConnectUsingSSL3)
							{
								if (!ProxyMonitor.DomainsToConnectUsingSSL3.Contains(remoteServer))
								{
									ProxyMonitor.DomainsToConnectUsingSSL3.Add(remoteServer);
								}
							}

							if (Log.IsInitialized)
							{
								// The full domain list is logged on a thread-pool thread, so
								// building the log line does not delay the connection.
								System.Threading.ThreadPool.QueueUserWorkItem((_) =>
								{
									System.Text.StringBuilder currBuilder = new System.Text.StringBuilder(ProxyMonitor.DomainsToConnectUsingSSL3.Count * 10);

									lock (ProxyMonitor.DomainsToConnectUsingSSL3)
									{
										foreach (var currDomain in ProxyMonitor.DomainsToConnectUsingSSL3)
										{
											currBuilder.Append(currDomain);
											currBuilder.Append(";");
										}
									}
									Log.LogInfoID(LogLevel.Info, this.dialogID, "Ssl3 will be used for {0}", currBuilder.ToString());
								});
							}
						}
					}
				}
			}

			return SSLServerSocket;
		}

		/// <summary>
		/// Aborts the wole session, disabling further communication on both channels
		/// </summary>
		protected void AbortSession()
		{
			Log.LogInfoID(LogLevel.Warning,
				this.dialogID,
				"WARNING:Aborting session..");

			// mark that the client will not be able to connect the next time
			this.sessionIsAborted = true;

			if (this.SessionAbort != null)
			{
				this.SessionAbort(this.dialogID);
			}
		}

		/// <summary>
		/// Fills the error page template's placeholders with the given texts, the current date, the
		/// machine name and a display value ("inherited" or "none" from displayTODO). Returns null
		/// when the template is empty or an exception occurs, and the caller then falls back to its
		/// plain title.
		/// </summary>
		protected string GetDNSErrorMessageFromString(string title, string details, string explanation, bool displayTODO)
		{
			try
			{
				string content = this.errorMessageWindow.GetContent(ProxyMonitor.userPagesPath);

				if (string.IsNullOrEmpty(content))
				{
					return null;
				}

				string message = content.Replace("%TITLE%", title);

				message = message.Replace("%DETAILS%", details);

				message = message.Replace("%EXPLANATION%", explanation);

				message = message.Replace("%DATE_TIME%", DateTime.Now.ToLongDateString());

				message = message.Replace("%SERVER%", Environment.MachineName);

				message = message.Replace("%DISPLAY_TYPE%", displayTODO ? "inherited" : "none");

				return message;
			}
			catch (Exception eError)
			{
				Log.LogInfoID(LogLevel._Error, "N/A", "ERROR: exception getting DNS error from template: {0}, {1}", eError.Message, eError.StackTrace);
			}

			return null;
		}

		#endregion
	}
}
