/*
 * Relays browser requests through a configured upstream (chained) proxy and relays the upstream's
 * answers back to the browser, one request at a time per dialog. Browser bytes enter through
 * ProcessDataFromClient, which collects them in cachedData until the request headers parse.
 * PrepareRequest then rewrites the headers, and SendRequestToserver and SendDataToServer open or
 * reuse the upstream socket and write the request. Upstream bytes come back through
 * ProcessDataFromServer, which every socket here is built with as its receive callback. That
 * method parses response headers, answers 407 challenges through ChainedAuthenticator, upgrades a
 * tunnelled CONNECT to TLS in bridge mode, and forwards each chunk through
 * sendDataToClientDelegate. The two sides share requestState/responseState, cachedData,
 * serverSocket and the canSendDataToServer hold, and the code locks on this around the shared
 * buffers and socket writes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Security.Authentication;
using System.Security.Principal;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace RenneDor
{
	/// <summary>
	/// This class represents the model for a dialog between RenneDor and a chained proxy, if one is configured
	/// The dialog opens a chained socket in order to forward the requests of proxied browser to designated chained proxy
	/// </summary>
	public class HTTPChainedDialog : HTTPDialog
	{
		/// <summary>
		/// Handler to a method used to send data to proxied browser
		/// </summary>
		public OnSendingDataToClient sendDataToClientDelegate;

		/// <summary>
        /// Object handling authentication challenge for requests
		/// </summary>
		protected ChainedAuthenticator chainedAuthenticator;

		/// <summary>
		/// If a HTTPS request is discovered and the content decryption bridge is used to capture this dat, this variable stores
		/// the size of the data that was received (and still unsent to the remote HTTPS) server.
		/// This is used to compute exactly how many data to strip from the front of response, because the response will have a prologue (due to the fact
		/// we use bridge mode) that needsto be removed from the end
		/// </summary>
		protected int bytesReceivedFromClientButNotSentToServer;

		//Indicates if this dialog stops receiving data from client socket and passes this responsability to another dialog (e.g. https processing)
		protected volatile bool receivingBridgeConnectResponse;
		/// <summary>
		/// Copy of the first CONNECT request sent in bridge mode. It is filled only while still
		/// null, so later sends never overwrite it. ReopenSslConnectionToServer replays it to build
		/// a second tunnel.
		/// </summary>
		private byte[] connectRequestData;

		/// <summary>
		/// Indicates if content of HTTPs data was decrypted on this dialog
		/// </summary>
		public override bool IsDecryptedHttpsData
		{
			// The value latches: once the server socket has reported a secured connection, the
			// getter keeps returning true even after serverSocket is closed and nulled.
			get
			{
				if (!isDecryptedHttpsData && serverSocket != null && serverSocket.IsConnectionSecured)
				{
					isDecryptedHttpsData = true;
				}

				return isDecryptedHttpsData;
			}
		}

		//This boolean control the flow of the dialog = if ignoring the data from server is required (f.e while re-athenticating)
		protected bool keepMessageBodyData = true;
		protected bool sendExpectationToClientIfEncoutered = true;
		/// <summary>
		/// Set true when a send reuses an existing upstream socket and false when a new one is
		/// opened. It lets ProcessDataFromServer resend the current request once if a reused
		/// connection closes before any answer arrives.
		/// </summary>
		protected bool resendIfClosed;

		/// <summary>
		/// Initializes a dialog when no server socket is available
		/// </summary>
		/// <param name="_onEndingDialogDelegate"></param>
		/// <param name="_sessionID"></param>
		/// <param name="_globaldialogID"></param>
		/// <param name="_authenticator"></param>
		/// <param name="clientSocket"></param>
		/// <param name="connectionPool"></param>
		public HTTPChainedDialog(OnEndingDialog _onEndingDialogDelegate, string _sessionID, int _globaldialogID,
			ProxyAuthentication _authenticator, ProxySocket clientSocket, ConnectionPool connectionPool, ErrorMessageWindow errorMessageWindow, 
			bool isTransparentMode)
			:
			base (clientSocket, null, _sessionID, _globaldialogID, _authenticator, connectionPool, errorMessageWindow, isTransparentMode)
		{
			
			// Sending starts enabled. It is turned off only while a 407 challenge is being
			// answered, and during that time SendDataToServer drops non-forced sends.
			this.canSendDataToServer = true;
			this.clientRemoteIP = clientSocket.remoteIP;
			// Tag used in every log line of this dialog, e.g. session "S1" with global id 7 gives
			// "S1#7".
			this.dialogID = sessionID + "#" + globalDialogID.ToString();
		}

		/// <summary>
		/// Sends the response to client
		/// </summary>
		/// <param name="dataToSend"></param>
		/// <param name="bytesToSend"></param>
		public bool SendDataToClient(byte[] dataToSend, int bytesToSend)
		{
			// Returns false when no delegate is attached or the delegate throws. bytesSentToClient
			// grows only after the delegate has returned.
			try
			{
				Log.LogInfoID(LogLevel.Info, dialogID, "\tSending data to client dialog...");

				Log.LogData2(dialogID, dataToSend, bytesToSend, "CHAINED_SEND_TO_CLIENT_DIALOG", this.IsDecryptedHttpsData);
				if (this.sendDataToClientDelegate != null)
				{
					sendDataToClientDelegate(dataToSend, bytesToSend);
					this.bytesSentToClient += bytesToSend;
					Log.LogInfoID(LogLevel.Info, dialogID, "!SENT {0} bytes on client socket. Total sent bytes so far {1}", bytesToSend, bytesSentToClient);
				}
				else
				{
					Log.LogInfoID(LogLevel.Warning, dialogID, "!Could not SENT {0} bytes on client socket. Null handler in SendDataToClient", bytesToSend);
					return false;
				}
			}
			catch (Exception ex)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error sending data to client {0}", ex);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Stops this dialog
		/// </summary>
		public void StopDialog(bool closeChainedSocket)
		{
			// dialogMustClose makes this idempotent: a second call does nothing, and it also makes
			// SendDataToServer and ProcessDataFromClient refuse further work.
			try
			{
				if (!dialogMustClose)
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "---ENDING CHAINED dialog");

					dialogMustClose = true;


					//DO NOT stop the listening thread on the other socket, because the other socket must be alive to receive data from server
					//and deliver to client.
					
					//Close the chained socket, so the other threads listening on it will be stopped
					if (closeChainedSocket && serverSocket != null)
					{
						// Nulling the field after Close lets the null checks elsewhere see that no
						// upstream connection remains.
						serverSocket.Close(false);
						serverSocket = null;
						Log.LogInfoID(LogLevel.Info, dialogID, "---CHAINED socket closed");
					}

					//Close the authenticator object;
					if (chainedAuthenticator != null)
					{
						// The authenticator is dropped, so a later 407 on this object would build
						// a fresh ChainedAuthenticator.
						chainedAuthenticator.Close();
						chainedAuthenticator = null;
					}

					//Force stop the client thread - sending null as data will make the the thread to exit
					if (sendDataToClientDelegate != null)
					{
						// A null buffer with zero length is the signal that makes the client-side
						// receive thread exit.
						sendDataToClientDelegate(null, 0);
					}

				}
			}
			catch (Exception ex)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error stopping the CHAINED dialog {0}", ex);
			}
		}

		/// <summary>
		/// Resets this dialogs, preparing it for a new request
		/// </summary>
		public void ResetDialog()
		{
			//Reset the dialogs status
			this.dialogMustClose = false;
			// Only per-request state is cleared. serverSocket, cachedData, chainedAuthenticator,
			// canSendDataToServer, connectRequestData and the bridge flag are kept, so the same
			// upstream connection can carry the next request.
			this.requestBuffer = null;
			this.responseBuffer = null;
			this.bytesSentToClient = 0;
			this.bytesSentToServer = 0;
			this.responseDefinition = null;
			this.requestDefinition = null;
			this.requestState = DialogState.Inactive;
			this.responseState = DialogState.Inactive;
			this.sendExpectationToClientIfEncoutered = true;
			this.keepMessageBodyData = true;
			Log.LogInfoID(LogLevel.Info, dialogID, "CHAINED dialog was reset");
		}

		/// <summary>
		/// Stops the diaog and schedules the session to be aborted
		/// </summary>
		public void StopDialogAndCloseSession()
		{
			// The dialog is stopped with the upstream socket closed first, and only then is the
			// session aborted.
			StopDialog(true);
			this.AbortSession();
		}

		/// <summary>
		/// Processes the data received from the server socket
		/// </summary>
		/// <param name="data"></param>
		/// <param name="bytesReceived"></param>
		public void ProcessDataFromServer( byte[] data, int bytesReceived)
		{
			
			// Receive callback for the upstream socket. It runs once per packet, accumulating
			// header bytes, handling challenges and TLS upgrades, and forwarding every received
			// byte to the browser. Any exception is logged and swallowed, leaving the dialog state
			// as it was.
			try
			{
				Log.LogInfoID(LogLevel.Info, dialogID, "!_CHAINED_RECEIVED {0} bytes from SERVER", bytesReceived);				
				byte[] dataToProceess = null;
				int bytesToProcess = 0;
				byte[] originalData = data;
				int originalBytesReceived = bytesReceived;
				
				//If we received invalid 0 bytes, this is not a valid case, data could not be read. Just close the dialog and session.
				if (bytesReceived <= 0 || data == null)
				{
					// A parent that closes its connection once an answer is complete (HTTP/1.0, tinyproxy) does not
					// end the client's session: the next request opens a new connection, and a request already
					// sent on the closing connection is sent again on a new one
					if (cachedData == null && responseDefinition == null && serverSocket != null && (requestDefinition == null || resendIfClosed))
					{
						// Reached on a zero-length or null read when no response has started, the
						// socket is still set, and either no request is pending or the request
						// went out on a reused connection. The dead socket is closed under the
						// lock, so the next send opens a new one.
						lock (this) { serverSocket.Close(false); serverSocket = null; }
						Log.LogInfoID(LogLevel.Info, dialogID, "Chained proxy closed its connection between requests");
						if (requestDefinition != null)
						{
							// The flag is cleared before resending, so if the fresh connection
							// also closes early the session ends instead of resending again.
							resendIfClosed = false;
							byte[] requestAgain = requestDefinition.RecomposeRequest();
							// forceSend is true so a pending-authentication hold cannot drop the
							// resend. Because serverSocket is null, SendDataToServer opens a new
							// connection.
							SendDataToServer(ref requestAgain, requestAgain.Length, true);
						}
						return;
					}
					Log.LogInfoID(LogLevel.Info, dialogID, "ENDING CHAINED REQUEST - received 0 bytes from server");
					// Any other empty read ends both the dialog and the session: for example one
					// in the middle of a response, or one on a connection opened just for a
					// resend.
					this.StopDialogAndCloseSession();
					return;
				}

				// By default the whole packet is both forwarded and counted as body. The header
				// branch below replaces both once headers are first parsed.
				dataToProceess= data;
				bytesToProcess = bytesReceived;
				
				Log.LogData2(this.dialogID, data, originalBytesReceived, "_CHAINED_REC_" + EndPointType.Server, this.IsDecryptedHttpsData);
#region dataProcessing
				// Header handling runs unless a response body is already being counted. In
				// WaitForMorePayload the packet goes straight to the completeness check.
				if (responseState != DialogState.WaitForMorePayload)
				{
					//Browser response was not complete after processing the first packet, wait for response to complete
					if (cachedData == null)
					{
						// Partial headers accumulate and the whole buffer is reparsed each time.
						// For example, 300 bytes and then 200 bytes give a 500-byte cachedData
						// that is parsed from its start.
						cachedData = new byte[bytesReceived];
						Array.ConstrainedCopy( data, 0, cachedData, 0, bytesReceived);
					}
					else
					{
						//Append the received buffer to the cached buffer
						int oldCachedDataLen = cachedData.Length;
						Array.Resize(ref cachedData, oldCachedDataLen + bytesReceived);
						Array.ConstrainedCopy( data, 0, cachedData, oldCachedDataLen, bytesReceived);
					}



					//If requestDefinition is null, this means the request was known to meet all conditions defined in rules, so do not process response
					if (requestDefinition == null)
					{
						// Without a parsed request, the bytes stay in cachedData and nothing is
						// forwarded to the browser.
						return;
					}
					// The request's cache options are passed to the parser. A null result means
					// the buffer cannot be parsed as a response.
					responseDefinition = HTTPParser2.ParseResponse(cachedData, cachedData.Length, this.IsDecryptedHttpsData, this.requestDefinition.requestCacheOptions);
					if (responseDefinition == null)
					{
						// Decrypted HTTPS content is logged only by size unless decrypted-data
						// logging is switched on.
						if (this.IsDecryptedHttpsData && ! Log.DecyptedHTTPSDataLoggingEnabled)
						{
							Log.LogInfoID(LogLevel._Error, dialogID,
							              "Fail to parse the response data. Closing the dialog. Data: {0} bytes of HTTPS data.",
							              cachedData == null ? "is null" : cachedData.Length.ToString());
						}
						else
						{
							Log.LogInfoID(LogLevel._Error, dialogID,
							              "Fail to parse the response data. Closing the dialog. Data: {0}",
							              cachedData == null ? "is null" : Encoding.UTF8.GetString(cachedData));
						}
						// An unparsable response ends the dialog and the whole session.
						this.StopDialogAndCloseSession();
						return;
					}
					// The headers are not yet complete: cachedData is kept and nothing is
					// forwarded until a later packet completes them.
					if (responseDefinition.isMessageBodyFound == false)
					{
						//Request was not complete
						responseState = DialogState.WaitForMoreHeaders;

						if (receivingBridgeConnectResponse)
						{
							SslProxySocket sslSocket = this.serverSocket as SslProxySocket;
							if (sslSocket != null)
							{
								// While waiting for the CONNECT answer, the SSL socket is asked to
								// start another clear-text receive so that the rest of the headers
								// reach this method.
								sslSocket.BeginReceiveDataInClear();
							}
						}
						return;
					}
					//The whole cached response is delivered to the client
					originalData = cachedData;
					originalBytesReceived = originalData.Length;
					cachedData = null;//But forget about the cached data
					
					//find message boey
					dataToProceess = responseDefinition.messageBody;
					bytesToProcess = dataToProceess != null? dataToProceess.Length : 0;
					this.bytesOfPayloadDataProcessedSoFarFromServer = 0;

					// A 407 from the upstream is handled here only when authentication is
					// configured. Otherwise it is forwarded to the browser like any other
					// response.
					if (responseDefinition.statusCode == (int) HttpStatusCode.ProxyAuthenticationRequired && 
						ProxyMonitor.proxyConfiguration.AuthenticationType != AuthenticationType.None)
					{
						//just sent a proxy authentication request from the chained proxy - process this request before connecting with the client
						this.canSendDataToServer = false; //Hold the data comming from client until authentication process is over

						// The authenticator is created on the first challenge and then reused. Its
						// Reset is called once a non-100 answer ends the hold.
						if (chainedAuthenticator == null)
						{
							chainedAuthenticator = new ChainedAuthenticator(dialogID, this.authenticator);
						}


						string responseToClient;
						// When the authenticator accepts the challenge, the request may be resent.
						// When it declines, or nothing can be resent, any responseToClient text is
						// sent to the browser and the session is aborted.
						if (chainedAuthenticator.PrepareRequestFromResponse(requestDefinition, responseDefinition, out responseToClient))
						{
							// The close headers are tested with EndsWith, so a value such as
							// "keep-alive, close" also counts. The closed socket is dropped so
							// that the resend opens a new connection.
							if (responseDefinition.headers.ContainsKey("Connection") && (responseDefinition.headers["Connection"]).EndsWith("close", StringComparison.InvariantCultureIgnoreCase) ||
									responseDefinition.headers.ContainsKey("Proxy-Connection") && (responseDefinition.headers["Proxy-Connection"]).EndsWith("close", StringComparison.InvariantCultureIgnoreCase))
							{
								//The server socket was closed by server, so close it here and re-open it on data to be sent
								serverSocket.Close(false);
								serverSocket = null;
							}
							byte[] dataToBeReSent = null; ;

							
							//if the original request was already received by client, then re-assemble it and send it (again) to the chained server
							if (requestState == DialogState.Complete || requestDefinition.isFtpRequest || requestDefinition.isHTTPSRequest)
							{
                                try
                                {
                                    // Monitor is reentrant, so SendDataToServer can take the same
                                    // lock inside. The return inside the try still releases the
                                    // lock through finally.
                                    Monitor.Enter(this);

                                    dataToBeReSent = requestDefinition.RecomposeRequest();
                                    
                              
                                    Log.LogInfoID(LogLevel.Info, dialogID, "Prepare to send data from chained {0} bytes", dataToBeReSent == null ? 0 : dataToBeReSent.Length);
                                    if (dataToBeReSent != null)
                                    {
                                        // forceSend must be true here, because canSendDataToServer
                                        // was just turned off and a normal send would be dropped.
                                        SendDataToServer(ref dataToBeReSent, dataToBeReSent.Length, true);
                                        return;
                                    }
                                }
                                finally
                                {
                                    Monitor.Exit(this);
                                }
							}
						}


						//Put this dialog back into accepting mode

						if (!String.IsNullOrEmpty(responseToClient))
						{
							// The authenticator's reply text is encoded as ASCII before it reaches
							// the browser delegate.
							byte []dataToClient= Encoding.ASCII.GetBytes(responseToClient);
							this.sendDataToClientDelegate(dataToClient, dataToClient.Length);
						}
						
						Log.LogInfoID(LogLevel.Info, dialogID, "Request state before aborting: {0}", requestState);
                        // Reached when the authenticator declined or no resend took place. The
                        // session ends after the browser has been given any reply.
                        this.AbortSession();
						return;
					}

					// A 200 answer to a bridged CONNECT turns the tunnel into a TLS connection to
					// the final server. Later traffic on it is read decrypted.
					if (receivingBridgeConnectResponse == true && responseDefinition.statusCode == 200)
					{
						//we captured a HTTPS response - turn this socket into an SSL one and authenticate to final remote server
						//the decryption bridge will capture any request/response coming later on this socket
						SslProxySocket sslSocket = this.serverSocket as SslProxySocket;
						Exception enableSSLEx = null;
						// Tests the SSL3 bit in the configured protocol flags.
						bool sll3Enabled = (ProxyMonitor.proxyConfiguration.SslProtocolForRemoteServers & SslProtocols.Ssl3) == SslProtocols.Ssl3;
						if (sslSocket != null)
						{
							// Hosts already known to need SSL3 go straight to SSL3, but only if
							// SSL3 is enabled in the configuration. All other hosts use the
							// configured protocol set.
							if (ProxyMonitor.DomainsToConnectUsingSSL3 != null
								&& ProxyMonitor.DomainsToConnectUsingSSL3.Contains(sslSocket.RemoteServerAddress)
								&& sll3Enabled == true)
							{
								sslSocket.EnableConnectionSecurity(SslProtocols.Ssl3, ref enableSSLEx);
							}
							else
							{
								sslSocket.EnableConnectionSecurity(ProxyMonitor.proxyConfiguration.SslProtocolForRemoteServers, ref enableSSLEx);
							}
						}
						string responseToClient = null;
						if (enableSSLEx != null)
						{
							// Two handshake failures, an unexpected EOF IOException and an
							// AuthenticationException whose inner error reports no common
							// algorithm, are recognised by exact (case-insensitive) message text.
							// They are treated as a protocol mismatch that may be retried with
							// SSL3.
							if ((enableSSLEx is IOException && enableSSLEx.Message.Equals("Received an unexpected EOF or 0 bytes from the transport stream.",
								StringComparison.InvariantCultureIgnoreCase))
								||
								(enableSSLEx is AuthenticationException && enableSSLEx.InnerException != null &&
									enableSSLEx.InnerException.Message.Equals("The client and server cannot communicate, because they do not possess a common algorithm", 
									StringComparison.InvariantCultureIgnoreCase))
								)
							{
								if (sll3Enabled)
								{
									Log.LogInfoID(LogLevel.Info, dialogID, "Try opening a new connection using SSL3.");
									// The failed socket is closed before
									// ReopenSslConnectionToServer replays the saved CONNECT over a
									// new connection. The out argument writes the new socket
									// straight into the field.
									this.serverSocket.Close(false);
									this.serverSocket = null;
									this.ReopenSslConnectionToServer(out this.serverSocket, SslProtocols.Ssl3, ref enableSSLEx);
									sslSocket = this.serverSocket as SslProxySocket;
									if (sslSocket != null)
									{
										// The host is recorded only when the reopened socket is
										// working or transparent authentication is configured.
										if ((sslSocket.IsListening || ProxyMonitor.proxyConfiguration.AuthenticationType == AuthenticationType.Transparent)
											&& ProxyMonitor.DomainsToConnectUsingSSL3 != null)
										{
											//just mark this domain as being known to support ssl3
                                            try
                                            {
                                                // The list is shared by all dialogs, so it is
                                                // locked. The Contains check keeps each host in it
                                                // once.
                                                Monitor.Enter(ProxyMonitor.DomainsToConnectUsingSSL3);
                                            
										        if (!ProxyMonitor.DomainsToConnectUsingSSL3.Contains(sslSocket.RemoteServerAddress))
										        {
											        ProxyMonitor.DomainsToConnectUsingSSL3.Add(sslSocket.RemoteServerAddress);
										        }
                                            }
                                            finally
                                            {
                                                Monitor.Exit(ProxyMonitor.DomainsToConnectUsingSSL3);
                                            }
											if (Log.IsInitialized)
											{
													// The list is printed on a thread-pool thread and
													// under its lock, so enumeration cannot overlap
													// another dialog's Add. The StringBuilder starts at
													// ten characters per host.
													WaitCallback printSsl3Domains = new WaitCallback(delegate(object param)
													{
														StringBuilder sb = new StringBuilder(ProxyMonitor.DomainsToConnectUsingSSL3.Count * 10);
														lock (ProxyMonitor.DomainsToConnectUsingSSL3)
														{
															foreach (String domain in ProxyMonitor.DomainsToConnectUsingSSL3)
															{
																sb.Append(domain);
																sb.Append(";");
															}
														}
														Log.LogInfoID(LogLevel.Info, dialogID, "Ssl3 will be used for {0}", sb.ToString());
													});
													ThreadPool.QueueUserWorkItem(printSsl3Domains);
											}
										}
									}
								}//if (sll3Enabled)
								else
								{
									// Without SSL3 as a fallback, a 502 answer with an HTML body
									// naming the HTML-encoded host is prepared, and the session
									// ends below.
									responseToClient = 
										"<html><head><title>LANDETRO WebMonitor</title><meta http-equiv=Content-Type content=\"text/html; charset=utf-8\"></head><body style=\"padding:50px 50px;\"><h4 style=\"text-align: left;\">LANDETRO WebMonitor</h4><p style=\"text-align: center;\">Unable to connect to remote host " + WebUtility.HtmlEncode(sslSocket.RemoteServerAddress) + ".</p></body></html>";

									//Send an error message to client, so it will not receive an empty response
									responseToClient = string.Format(
										"HTTP/1.1 502 Proxy Error (Unable to connect to remote host.)\r\nVia: 2.0 LANDETRO WebMonitor Proxy\r\nProxy-agent: RenneDor/2.0\r\nConnection: close\r\nProxy-Connection: close\r\nContent-Type: text/html\r\nContent-Length: {0}\r\n\r\n{1}",
										System.Text.Encoding.UTF8.GetByteCount(responseToClient), responseToClient);
								}
							}
						}
						// If the TLS step left the socket not listening, the browser gets either
						// the prepared 502 or the socket's certificate-validation message, and the
						// session ends. With neither message available, the response is forwarded
						// as usual.
						if (this.serverSocket.IsListening == false )
						{
							if (responseToClient == null) 
							{
								if (sslSocket != null) 
								{
									responseToClient = sslSocket.CertValidationErrorMessage;
								}
							}
							if (responseToClient != null) {
								byte[] dataToClient = Encoding.ASCII.GetBytes(responseToClient);
								this.sendDataToClientDelegate(dataToClient, dataToClient.Length);
								//and abort session
								this.AbortSession();
								return;
							}
						}
					}
					
					//If waiting for authentication challenge, inform chained authenticator to send the response
					//to browser. For chained response, every response received from server must be re-directed to browser
					if (this.canSendDataToServer == false && responseDefinition.statusCode != (int) HttpStatusCode.Continue)
					{
                        // The first non-100 response after a challenge ends the hold: the
                        // authenticator is reset, sending is allowed again, and browser bytes
                        // queued in requestBuffer are flushed.
                        try
                        {
                            Monitor.Enter(this);

						    if (chainedAuthenticator != null)
						    {
							    this.chainedAuthenticator.Reset();
                            }

					        // Turning keepMessageBodyData off means later request body packets are
					        // no longer appended to requestDefinition.messageBody in
					        // ProcessDataFromClient. ResetDialog turns it back on.
					        this.canSendDataToServer = true; //ok to send data to server socket now
    				        
					        //Stop ignoring the data from server - send it to browser
					        this.keepMessageBodyData = false;

					        //Send any remaining data from browser
					        if (this.requestBuffer != null && this.requestBuffer.Length > 0)
					        {
						        Log.LogInfoID(LogLevel.Info, dialogID, "Sending unsent {0} bytes to server..", this.requestBuffer.Length);
						        // The buffered bytes are force-sent, and the field is nulled
						        // afterwards so they are never sent twice.
						        SendDataToServer(ref this.requestBuffer, requestBuffer.Length, true);
						        this.requestBuffer = null;
					        }
                        }
                        finally
                        {
                            Monitor.Exit(this);
                        }
					}
				}//endif responseState != DialogState.WaitForMorePayload
				
				{
					//if server is still connected to this chained dialog
					if (canSendDataToServer)
					{
						// A 100 Continue is an interim answer. The parsed response is dropped so
						// the next packet is parsed as fresh headers, but the 100 itself is still
						// forwarded to the browser below.
						if (this.responseDefinition.statusCode == (int) HttpStatusCode.Continue)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "\tCode 100 encountered, the response will be reset");
							this.responseDefinition = null;
							this.bytesOfPayloadDataProcessedSoFarFromServer = 0;
							this.responseState = DialogState.Inactive;
						}
						else
						{
							// Completeness is judged on the body bytes only. An answer to a
							// bridged CONNECT counts as complete as soon as its headers are in.
							if (CheckForServerResponseComplete(dataToProceess, bytesToProcess) == true || receivingBridgeConnectResponse)
							{
								//Response is complete , process according to different actions like (check content rule and so on)
								responseState = DialogState.Complete;

								// A request that asked to close marks this as the client's last
								// request. The session then ends after the answer has been
								// delivered.
								if (requestDefinition.headers.ContainsKey("Proxy-Connection") && (requestDefinition.headers["Proxy-Connection"]).Equals("close", StringComparison.InvariantCultureIgnoreCase ) ||
									(requestDefinition.headers.ContainsKey("Connection") && requestDefinition.headers["Connection"].Equals("close", StringComparison.InvariantCultureIgnoreCase)))
								{
									Log.LogInfoID(LogLevel.Info, dialogID, "Client signaled connection close. Session will terminate once data is sent back to client");
									thisIsTheLastRequestFromClient = true;
								}
								

								// Unlike the 407 check above, this comparison requires the header
								// value to equal "close" exactly, ignoring case.
								if (responseDefinition.headers.ContainsKey("Proxy-Connection") && (responseDefinition.headers["Proxy-Connection"]).Equals("close", StringComparison.InvariantCultureIgnoreCase ) ||
									(responseDefinition.headers.ContainsKey("Connection") && responseDefinition.headers["Connection"].Equals("close", StringComparison.InvariantCultureIgnoreCase)))
								{

									// A close on the CONNECT answer does not end the session,
									// because the tunnel carries the next requests.
									if (this.receivingBridgeConnectResponse == false) 
									{
										Log.LogInfoID(LogLevel.Info, dialogID, "Server/proxy signaled connection close. Session will terminate");
										thisIsTheLastRequestFromClient = true;
									}
								}



								if (receivingBridgeConnectResponse)
								{
									//This HTTPChainDialog was a "passthrough" dialog, the next request to proceeds will be carried over a new decrypted HTTPS dialog
									receivingBridgeConnectResponse = false;
									// Lets the client socket resume its receive cycle, which
									// SendDataToServer stopped when the CONNECT was sent.
									this.clientSocket.stopListeningCycle = false;
								}
							}
							else
							{
								// More body bytes are expected, so the next packet skips header
								// parsing.
								responseState = DialogState.WaitForMorePayload;
							}
						}
					}
					
					//When on micsoft connectivity test, where the browser issues a request for "/" then a connect request, the
					//server could respond with a 100 response, but this is not a terminal response, so do not
					//reset the request
					if (responseState == DialogState.Complete)
					{
						// The dialog is reset before the last bytes are forwarded. Its state is
						// therefore already clear when the browser, having its answer, sends the
						// next request.
						this.ResetDialog();
						this.SendDataToClient(originalData, originalBytesReceived);
					}
					else
					{
						this.SendDataToClient(originalData, originalBytesReceived);
					}
				}
#endregion


			}
			catch (Exception ex)
			{
				// Errors are only logged. The dialog and session are left as they were.
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error processing data from server: {0}", ex);
			}

		}


		/// <summary>
		/// Copies the data to a buffer
		/// </summary>
		/// <param name="buffer"></param>
		/// <param name="data"></param>
		/// <param name="bytesToAdd"></param>
		/// <returns></returns>
		protected bool AddDataToBuffer(ref byte[] buffer, byte[] data, int bytesToAdd)
		{
			// A null or empty addition leaves buffer unchanged and counts as success. Any
			// exception is logged and reported as false.
			try
			{
                if (data == null || bytesToAdd == 0)
                {
                    return true;
                }
                
                try
                {
                    Monitor.Enter(this);

				    if (buffer == null)
				    {
					    // For a new buffer the whole data array is copied, so this branch expects
					    // data.Length to equal bytesToAdd.
					    buffer = new byte[bytesToAdd];
					    data.CopyTo(buffer, 0);
				    }
				    else
				    {
					    int offset = buffer.Length;
					    // Example: a 100-byte buffer plus 50 new bytes grows to 150, with the new
					    // bytes starting at offset 100.
					    Array.Resize(ref buffer, offset +  bytesToAdd);
					    Buffer.BlockCopy(data, 0, buffer, offset, bytesToAdd);
				    }

                    Log.LogInfoID(LogLevel.Info, dialogID, "Updated buffer to {0} bytes", buffer.Length);
                }
                finally
                {
                    Monitor.Exit(this);
                }
				
			}
			catch (Exception ex)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error adding data to request buffer: {0}", ex);
				return false;
			}

            return true;
		}

		/// <summary>
		/// Used to forward the data received from browser to the remote computer.
		/// The data is transparently forwarded to the server, once the data needs to be changed (f.e. proxy authentication) the sutible object will take over.
		/// </summary>
		///
		public bool ProcessDataFromClient(byte[] data, int bytesReceived, out byte[] remainingData)
		{//remainingData > 0 when data merged for diffrent HTTPChainedDialogs;
			
			// Returns true while more of the request is expected: missing headers or a body still
			// arriving. When bytes after this request belong to a new one, they are returned in
			// remainingData for another dialog to handle.
			remainingData = null;
			if (dialogMustClose)
            {
				return false;
            }

			byte[] originalData = data;
			int originalBytesReceived = bytesReceived;

			bool tunnelPayloadWasReceived = false;

			bool returnOut = false;
			RequestParseResult badRequestReason;
			try
			{
				#region logging the original request
				// Decrypted HTTPS content is logged only by size unless decrypted-data logging is
				// switched on.
				if (IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "Chained received from client: {0} bytes of HTTPS data",
					              bytesReceived);
				}
				else
				{
					Log.LogInfoID(LogLevel.Info, dialogID, "Chained received from client: {0}",
					              Encoding.UTF8.GetString(data, 0, bytesReceived));
				}

				Log.LogData2(this.dialogID, data, bytesReceived, "CHAINED_RECV_FROM_CLIENT", this.IsDecryptedHttpsData);
				#endregion

				// Continuation of a request whose headers were already handled: the body bytes are
				// collected and then forwarded raw further down.
				if (requestState == DialogState.WaitForMorePayload && requestDefinition != null)
				{
					//We are in the middle of parsing the requests, just append the received buffer to the chached buffer

                    try
                    {
                        Monitor.Enter(this);

					    // The body is collected only until a challenge ends. After that, packets
					    // are only forwarded.
					    if (keepMessageBodyData)
					    {
						    AddDataToBuffer(ref requestDefinition.messageBody, data, bytesReceived);
						    bytesReceivedFromClientButNotSentToServer += bytesReceived;
					    }

                    }
                    finally
                    {
                        Monitor.Exit(this);
                    }
												

					// In bridge mode any HTTPS payload completes the request at once. Otherwise
					// the raw packet is checked against the Content-Length or chunk framing.
					if ((requestDefinition.isHTTPSRequest && this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge) ||
					    this.CheckForClientResponseComplete(originalData, originalBytesReceived, out remainingData))
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "!Request is complete. The last chunk of payload was received");
						requestState = DialogState.Complete;
					}
					else
					{
						if (!requestDefinition.isMessageChunked)
						{
							Log.LogInfoID(LogLevel.Info, dialogID, "Payload incomplete - expecting length: {0}, processed so far {1}",
							              requestDefinition.contentLength, requestDefinition.bytesOfPayloadDataProcessedSoFar);
						}
						else
						{
							Log.LogInfoID(LogLevel.Info,
							              dialogID,
							              "Payload incomplete - expecting more chunked data, processed so far {0}",	              
							              requestDefinition.bytesOfPayloadDataProcessedSoFar);
						}

					}
				}
				else
				{
					// A request that starts after this one completed is not handled here. The
					// dialog stops and hands the bytes back through remainingData.
					if (requestState == DialogState.Complete)
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "New request detected on this dialog, closing this dialog and passing this request to another one");
						//a new request detected on this chained dialog and is another dialog
						if (this.serverSocket.IsConnectionSecured && this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge)
						{
                            //Do not close connected SSL socket now, because the dialog could still be finishing. The C# library does not allow two threads to send
                            //data to the same SslStream. So wait for the response from remote HTTPS server, then redirect it.
							StopDialog(false);
						}
						else
						{
							StopDialog(true);
						}

						// The returned buffer is a copy, sized to the bytes actually received.
						remainingData = new byte[bytesReceived];
						Buffer.BlockCopy(data, 0, remainingData, 0, bytesReceived);
                        return false;
					}
					else
					{
						//This is a new request
						#region update the cacheData
						if (cachedData == null)
						{
							// Header bytes accumulate across packets and are reparsed from the
							// start each time.
							cachedData = new byte[bytesReceived];
							Array.ConstrainedCopy( data, 0, cachedData, 0, bytesReceived);
						}
						else
						{
							//Append the received buffer to the cached buffer
							int oldCachedDataLen = cachedData.Length;
							Array.Resize(ref cachedData, oldCachedDataLen + bytesReceived);
							Array.ConstrainedCopy( data, 0, cachedData, oldCachedDataLen, bytesReceived);
						}

						#endregion

						#region request  parse
						// The parser also splits off any bytes beyond this request into
						// remainingData. The flag passed says whether the upstream socket is an
						// SSL socket.
						requestDefinition = HTTPParser2.ParseRequest(cachedData, cachedData.Length, out remainingData, this.serverSocket is SslProxySocket, out  badRequestReason);
						
						// A malformed URL is refused with 403 and Connection: close, and the
						// dialog stops. The session itself is not aborted on this path.
						if (badRequestReason == RequestParseResult.URLNotValid)
						{
							const string responseSentToClient = "HTTP/1.1 403 Forbidden\r\nVia: 1.1 LandeTro WebMonitor Proxy\r\nPragma: no cache\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\nThe request is not properly formatted";
							this.SendDataToClient(responseSentToClient);
							this.StopDialog(true);
							Log.LogInfoID(LogLevel.Info, dialogID,
							              "The request line was not properly formatted, and was refused with 400 response code.");
                            return false;
						}
						else
						{
							// A method the parser rejects is refused with 405 and the dialog
							// stops.
							if (badRequestReason == RequestParseResult.MethodNotAllowed)
							{
								const string responseSentToClient =
									"HTTP/1.1 405 Method Not Allowed\r\nVia: 1.1 LandeTro WebMonitor Proxy\r\nPragma: no-cahe\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\nThe method was not accepted by the proxy. The administrator of the network could correctly guide you to access the desired page.";
								this.SendDataToClient(responseSentToClient);
								this.StopDialog(true);
								Log.LogInfoID(LogLevel.Info, dialogID, "The method was not accepted by the proxy.");
                                return false;
							}
							else
							{
								// A bad request or an unknown parse error gets 400 and the dialog
								// stops.
								if (badRequestReason == RequestParseResult.BadRequest || badRequestReason == RequestParseResult.UnknownError )
								{
									const string responseSentToClient =
										"HTTP/1.1 400 Bad Request\r\nVia: 1.1 LandeTroWebMonitor Proxy\r\nPragma: no-cahe\r\nCache-Control: no-cache\r\nConnection: close\r\n\r\nThe request could not be understood by the proxy.";
									this.SendDataToClient(responseSentToClient);
									this.StopDialog(true);
									Log.LogInfoID(LogLevel.Info, dialogID, "The request could not be understood.");
                                    return false;
								}
								else
								{
									// Neither a request nor an error came back: the dialog stops
									// and the collected bytes are thrown away.
									if (requestDefinition == null)
									{
										this.StopDialog(true);
										Log.LogInfoID(LogLevel.Warning, dialogID,
										              "WARNING: Discarded extra data of length {0} - waiting for valid HTTP request",
										              cachedData.Length);
										cachedData = null;

                                        return false;
									}
								}
							}
						}
						#endregion

						// Headers are incomplete. requestDefinition is cleared so that the next
						// packet re-enters the new-request branch, which appends to cachedData and
						// parses again.
						if (requestDefinition.isMessageBodyFound == false)
						{
							//Request was not complete
							Log.LogInfoID(LogLevel.Info, dialogID, "Waiting for more headers - request is incomplete");
							requestDefinition = null;
							requestState = DialogState.WaitForMoreHeaders;
                            return true;
						}
						else
						{
							//Resize the array to the exact size and then apply the response's main processing
							data = cachedData;
							bytesReceived = data.Length;
							cachedData = null;//But forget about the cached data
							requestState = DialogState.HeadersComplete;//remaining to check for any payload data

							// returnOut sends the request through PrepareRequest and
							// SendRequestToserver, which rebuild it from requestDefinition instead
							// of forwarding the raw bytes.
							returnOut = true;//continued this Chained dialog

							// Bytes beyond this request mean its body must already be whole, so it
							// is marked complete.
							if (remainingData != null && remainingData.Length > 0)
							{
								if (IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
								{
									Log.LogInfoID(LogLevel.Info, dialogID, "Request is complete. Found remaining {0} bytes of HTTPS data",
									              remainingData.Length);
								}
								else
								{
									Log.LogInfoID(LogLevel.Info, dialogID, "Request is complete. Found remaining data {0}, Len: {1}",
									              Encoding.UTF8.GetString(remainingData, 0, remainingData.Length),
									              remainingData.Length);
								}

								requestState = DialogState.Complete;
							}
							else // Now have bytes
							{
								//After a request is received, check  to see if the message body is complete - this means reframing it
								if (!CheckForClientResponseComplete(requestDefinition.messageBody, requestDefinition.messageBody != null ? requestDefinition.messageBody.Length : 0, out remainingData))
								{
									if (!requestDefinition.isMessageChunked)
									{
										Log.LogInfoID(LogLevel.Info, dialogID, "Payload incomplete in request - expecting length: {0}, processed so far {1}",
										              requestDefinition.contentLength, requestDefinition.bytesOfPayloadDataProcessedSoFar);
									}
									else
									{
										Log.LogInfoID(LogLevel.Info, dialogID, "Payload incomplete in request - expecting more chunked data, processed so far {0}",
										              requestDefinition.bytesOfPayloadDataProcessedSoFar);
									}

									requestState = DialogState.WaitForMorePayload;
									// Remembered so that the state can be put back to
									// WaitForMorePayload after sending. A bridged CONNECT send
									// sets the state to Complete.
									tunnelPayloadWasReceived = true;
								}
								else
								{
									// The whole request, body included, arrived in one go.
									Log.LogInfoID(LogLevel.Info, dialogID, "Request is complete");
									//Send and recompose the request again
									data = requestDefinition.RecomposeRequest();
									bytesReceived = data.Length;
									requestState = DialogState.Complete;
								}
							}
						}
					}
				}
				if (returnOut)
				{
					//if returnOut => requestDefinition != null
					PrepareRequest();
					SendRequestToserver(null, 0);
				}
				else
				{
					bool isRecomposed = false;
					// During an authentication hold, a request that has just completed is rebuilt
					// in full and force-sent. Any other packet goes out raw and is silently
					// dropped while the hold lasts.
					if (requestState == DialogState.Complete && canSendDataToServer == false)
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "Sending recomposed request DIRECTLY to server", requestDefinition.isHTTPSRequest ? "HTTPS" : "HTTP");
						data = requestDefinition.RecomposeRequest();
						bytesReceived = data.Length;
						isRecomposed = true;
					}
					else
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "Sending {0} traffic DIRECTLY to server",
						              requestDefinition.isHTTPSRequest ? "HTTPS" : "HTTP");
					}
					if (!SendDataToServer(ref data, bytesReceived, isRecomposed))
					{
						Log.LogInfoID(LogLevel._Error,
						              dialogID,
						              "ERROR seding {0} data to server, connection broken",
						              requestDefinition.isHTTPSRequest ? "HTTPS" : "HTTP");
						// A failed forward ends both the dialog and the session.
						this.StopDialogAndCloseSession();
					}

				}

				if (tunnelPayloadWasReceived)
				{
					this.requestState = DialogState.WaitForMorePayload;
				}

				// The method reports true only while body bytes are still expected.
				returnOut = (this.requestState == DialogState.WaitForMorePayload);
                return returnOut;
			}
			catch (Exception ex)
			{
				// Any exception ends processing with false and no remaining data.
				Log.LogInfo(LogLevel._Error, "ERROR: unexpected error processing data from client {0}, {1}", ex, this.dialogID);
				remainingData = null;
			}
			return false;
		}



		/// <summary>
		/// Sends the data to remote server
		/// </summary>
		/// <param name="dataToSend"></param>
		/// <param name="bytesToSend"></param>
		public bool SendDataToServer(ref byte[] dataToSend, int bytesToSend, bool forceSend //data cached in chained authenticator has to be sent despite
            //fact Chained thread is on hold while waiting for server authentication process to be completed
			)
		{
            // Shorthand that drops the exception detail of the full overload.
            Exception ex = null;
            return SendDataToServer(ref dataToSend, bytesToSend, forceSend, ref ex);
        }


		#region CONNECT processing
        /// <summary>
        /// Reads clear text from the tunnel synchronously until the response headers are complete.
        /// It returns null if the connection ends or the bytes cannot be parsed. It needs
        /// requestDefinition for its cache options.
        /// </summary>
        public HTTPResponseInfo2 ReadResponseCompleteHeaders(SslProxySocket sslSocket)
        {
            HTTPResponseInfo2 respInfo = null;
            byte[] sslResponse = null;
            do
            {
                byte[] dataFromServerInClear = sslSocket.ReceiveDataInClear();

                // no data means the connection was closed, so headers that are still incomplete never end
                if (dataFromServerInClear == null || dataFromServerInClear.Length == 0)
                {
                    // Setting null ends the loop, so the caller sees no response.
                    respInfo = null;
                }
                else
                {
                    #region update cache
                    if (sslResponse == null)
                    {
                        sslResponse = new byte[dataFromServerInClear.Length];
                        Array.ConstrainedCopy(dataFromServerInClear, 0, sslResponse, 0, dataFromServerInClear.Length);
                    }
                    else
                    {
                        //Append the received buffer to the cached buffer
                        int oldCachedDataLen = sslResponse.Length;
                        Array.Resize(ref sslResponse, oldCachedDataLen + dataFromServerInClear.Length);
                        Array.ConstrainedCopy(dataFromServerInClear, 0, sslResponse, oldCachedDataLen, dataFromServerInClear.Length);
                    }
                    #endregion

                    // The whole accumulated buffer is reparsed after every read.
                    respInfo = HTTPParser2.ParseResponse(sslResponse, sslResponse.Length, this.IsDecryptedHttpsData, requestDefinition.requestCacheOptions);
                }
            }
            while (respInfo != null && respInfo.isMessageBodyFound == false);

            Log.LogData2(this.dialogID, sslResponse, sslResponse != null ? sslResponse.Length : 0, "##### _CHAINED_REC_" + EndPointType.Server, this.IsDecryptedHttpsData);


            return respInfo;
        }


        /// <summary>
        /// Opens a new tunnel through the chained proxy by replaying connectRequestData, answers
        /// any 407 challenges, and on a 200 starts TLS with the given protocol. The out socket is
        /// assigned at once, so a caller passing its own field sees the new socket even when the
        /// method returns false.
        /// </summary>
        public bool ReopenSslConnectionToServer(out ProxySocket serverSocket, SslProtocols protocol, ref Exception exception)
        {
            //reopen the SSL connection
            serverSocket = new SslProxySocket(requestDefinition.serverName, requestDefinition.serverPort.ToString(),
                        ProxyMonitor.proxyConfiguration.ChainedProxyName, ProxyMonitor.proxyConfiguration.ChainedProxyPort,
                        this.dialogID, ProcessDataFromServer, null);
                SslProxySocket chainedSslSocket = serverSocket as SslProxySocket;


                // Requires that an earlier bridged send stored the CONNECT request.
                chainedSslSocket.SendDataInClear(connectRequestData, connectRequestData.Length);
                string dataIdTag = string.Format("##### CHAINED_SEND_TO_SERVER_{0}_from_port_{1}", chainedSslSocket.remoteIP, chainedSslSocket.localEP.Port);
                Log.LogData2(this.dialogID, connectRequestData, connectRequestData.Length, dataIdTag, this.IsDecryptedHttpsData);

                //read the response
                HTTPResponseInfo2 bridgeConnResponse = null;
                {
                    
                    RequestParseResult badReq;
                    byte[] _remainingData;
                    // The saved CONNECT is parsed into a request object that the authenticator can
                    // change and recompose.
                    HTTPRequestInfo2 originalCONNECTRequest = HTTPParser2.ParseRequest(connectRequestData,
                        connectRequestData.Length, out _remainingData, true, out badReq);


                    bridgeConnResponse = 
                        ReadResponseCompleteHeaders(chainedSslSocket);

                    #region authenticate if needed
                    {
                        // Any earlier challenge state is cleared before this new handshake.
                        if (chainedAuthenticator != null)
                        {
                            chainedAuthenticator.Reset();
                        }

                        // Repeats while the proxy keeps answering 407. When the authenticator
                        // declines, nothing is sent and the next read waits on the same socket.
                        while (bridgeConnResponse != null && bridgeConnResponse.statusCode == (int)HttpStatusCode.ProxyAuthenticationRequired &&
                            ProxyMonitor.proxyConfiguration.AuthenticationType != AuthenticationType.None)
                        {
                            if (chainedAuthenticator == null)
                            {
                                chainedAuthenticator = new ChainedAuthenticator(dialogID, this.authenticator);
                            }

                            string responseToClient;
                            if (chainedAuthenticator.PrepareRequestFromResponse(originalCONNECTRequest, bridgeConnResponse, out responseToClient))
                            {
                                if (bridgeConnResponse.headers.ContainsKey("Connection") && (bridgeConnResponse.headers["Connection"]).EndsWith("close", StringComparison.InvariantCultureIgnoreCase) ||
                                    bridgeConnResponse.headers.ContainsKey("Proxy-Connection") && (bridgeConnResponse.headers["Proxy-Connection"]).EndsWith("close", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    //The server socket was closed by server, so close it here and re-open it
                                    chainedSslSocket.Close(false);
                                    // The proxy announced close, so a new tunnel socket replaces
                                    // the old one and the out parameter follows it.
                                    chainedSslSocket = new SslProxySocket(requestDefinition.serverName, requestDefinition.serverPort.ToString(),
                                        ProxyMonitor.proxyConfiguration.ChainedProxyName, ProxyMonitor.proxyConfiguration.ChainedProxyPort,
                                        this.dialogID, ProcessDataFromServer, null);
                                    serverSocket = chainedSslSocket;
                                }

                                //now re-assemble the original request
                                byte[] reComposedRequest = originalCONNECTRequest.RecomposeRequest();
                                // A failed send of the credentialed CONNECT abandons the reopen.
                                if (!chainedSslSocket.SendDataInClear(reComposedRequest, reComposedRequest.Length))
                                {
                                    Log.LogInfoID(LogLevel.Info, dialogID, "Opening new connection in chained dialog failed with protocol {0}", protocol.ToString());
                                    return false;
                                }
                                Log.LogData2(this.dialogID, reComposedRequest, reComposedRequest.Length, dataIdTag, this.IsDecryptedHttpsData);

                            }


                            bridgeConnResponse = ReadResponseCompleteHeaders(chainedSslSocket);

                        }

                        // The authenticator is left reset for the next challenge.
                        if (chainedAuthenticator != null)
                        {
                            chainedAuthenticator.Reset();
                        }

                    }
                    #endregion
                    



                }

                // Only a 200 from the proxy leads to TLS. Any other status, or no answer, fails
                // the reopen.
                if (bridgeConnResponse != null && bridgeConnResponse.statusCode == (int)HttpStatusCode.OK)
                {
                    chainedSslSocket.EnableConnectionSecurity(protocol, ref exception);
                    // A socket that stops listening after the handshake means the TLS setup
                    // failed. exception carries the cause.
                    if (chainedSslSocket.IsListening == false)
                        return false;

                    serverSocket = chainedSslSocket;

                    Log.LogInfoID(LogLevel.Info, dialogID, "New connection created succesfully in chained dialog with protocol {0}", protocol.ToString());
                    return true;
                }
                else
                {
                    Log.LogInfoID(LogLevel.Info, dialogID, "Opening new connection in chained dialog failed with protocol {0}", protocol.ToString());
                    return false;   //ssl connection could not be established, just close this dialog
                }
        }


        /// <summary>
        /// A send is dropped but reported as success during an authentication hold unless forceSend
        /// is set. The hold is checked before the close flag. The upstream socket is opened lazily,
        /// and all writes happen under the lock on this.
        /// </summary>
        public bool SendDataToServer(ref byte[] dataToSend, int bytesToSend, bool forceSend, //data cached in chained authenticator has to be sent despite
                                                    //fact Chained thread is on hold while waiting for server authentication process to be completed
                                                    ref Exception ex
            )
        {
            //When a new request is being sent while a chained dialog and authenticator are still open and operational
            if (canSendDataToServer == false && forceSend == false)
            {
                Log.LogInfoID(LogLevel.Info, dialogID, "Hold for the moment sending data on server socket. Authentication pending..");
                return true;
            }

            if (dialogMustClose)
            {
                return false;
            }

            try
            {
                Monitor.Enter(this);

                // With no socket, one is opened: an SslProxySocket through the chained proxy to
                // the target host for bridged HTTPS, or a plain ProxySocket to the chained proxy
                // otherwise. Only the plain socket is checked for a failed connect here.
                if (this.serverSocket == null)
                {
                    resendIfClosed = false;
                    //server socket may be null when explicitly disconnected. Open a new socket.
                    if (requestDefinition.isHTTPSRequest &&
                        this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge)
                    {
                        serverSocket = new SslProxySocket(requestDefinition.serverName, requestDefinition.serverPort.ToString(),
                            ProxyMonitor.proxyConfiguration.ChainedProxyName, ProxyMonitor.proxyConfiguration.ChainedProxyPort,
                            this.dialogID, ProcessDataFromServer, null);
                        
                        //not required because the pool of connections must be deactivated when chained to another 
                        //proxy
                    }
                    else
                    {
                        serverSocket = new ProxySocket(ProxyMonitor.proxyConfiguration.ChainedProxyName,
                                    ProxyMonitor.proxyConfiguration.ChainedProxyPort,
                                    this.dialogID, ProcessDataFromServer, null, true);
                        if (serverSocket.IsListening == false)
                        {
                            ex = serverSocket.constructorException;
                            Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: server socket is not listening, aborting dialog");
                            return false;
                        }
                    }
                }
                else
                {
                    // A reused socket may turn out closed. The flag lets ProcessDataFromServer
                    // resend once.
                    Log.LogInfoID(LogLevel.Info, dialogID, "serverSocket REUSED IN CHAINED DIALOG");
                    resendIfClosed = true;
                }

                // With no data, the call only makes sure a socket exists.
                if (dataToSend != null && bytesToSend != 0) 
                {
				    string dataIdTag = string.Format("CHAINED_SEND_TO_SERVER_{0}_from_port_{1}", serverSocket.remoteIP, serverSocket.localEP.Port);
					Log.LogData2(this.dialogID, dataToSend, bytesToSend, dataIdTag, this.IsDecryptedHttpsData);

				    Exception sendEx = null;
				    // In bridge mode the data is the CONNECT request. It goes out in clear, an
				    // asynchronous receive is started for the answer, and the client side stops
				    // listening until ProcessDataFromServer handles the answer.
				    if (requestDefinition.isHTTPSRequest && this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge)
				    {
					    SslProxySocket chainedSocket = (SslProxySocket) this.serverSocket;

					    //keep the CONNECT request, so the connection can be re-opened later
					    if (connectRequestData == null)
					    {
						    // Stored only the first time, so ReopenSslConnectionToServer always
						    // replays the original CONNECT.
						    connectRequestData = new byte[bytesToSend];
						    Array.Copy(dataToSend, connectRequestData, bytesToSend);
					    }


						if (chainedSocket.SendDataInClear(dataToSend, bytesToSend) == false)
					    {
						    Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: error sending CONNECT on server socket. Dialog and session will be aborted");
						    StopDialogAndCloseSession();
						    return false;
					    }
					    //init Read thread for bringing BridgeConnectResponse
					    chainedSocket.BeginReceiveDataInClear();

					    //the chained dialog will not receive anymore data
					    receivingBridgeConnectResponse = true;
					    // Cleared again in ProcessDataFromServer once the CONNECT answer is
					    // complete.
					    this.clientSocket.stopListeningCycle = true;

					    Log.LogInfoID(LogLevel.Info, dialogID, "ChainedDialog: SENT CONNECT on server socket.");
					    // The CONNECT is the whole request, so the request counts as complete once
					    // it is sent.
					    this.requestState = DialogState.Complete;
				    }
				    else
				    {
					    if (serverSocket.SendData(dataToSend, bytesToSend, false, ref sendEx) == false)
					    {
						    Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: error sending data on server socket. Dialog and session will be aborted");
						    StopDialogAndCloseSession();
						    return false;
					    }

						// bytesSentToServer counts only non-bridged sends.
						this.bytesSentToServer += bytesToSend;

						Log.LogInfoID(LogLevel.Info, dialogID, "!SENT {0} bytes on server socket. Total sent bytes so far {1}", bytesToSend, bytesSentToServer);                 
				    }
                }
            }
            finally
            {
                Monitor.Exit(this);
            }

		    return true;
        }

        #endregion
        
        /// <summary>
		/// Once authentication credentials if requested, this methods builds the request to send to the chained server
		/// </summary>
		/// <returns></returns>
		protected bool SendRequestToserver(byte[] data, int bytesToSend)
		{
			// Sends data, or, when given none, the request rebuilt from requestDefinition. If the
			// chained proxy cannot be reached, the browser gets a 502 and the session ends.
			if (dialogMustClose)
            {
				return false;
            }

			//Log here the request text
			try
			{
				Log.LogInfoID(LogLevel.Info, dialogID, "Sending query to chained server: {0}, port {1}", ProxyMonitor.proxyConfiguration.ChainedProxyName,
				              ProxyMonitor.proxyConfiguration.ChainedProxyPort);

				byte[] dataToSend = data;
				int dsLen = bytesToSend;

				// A null or empty call rebuilds the request from requestDefinition, which
				// ProcessDataFromClient relies on.
				if (data == null || bytesToSend == 0)
				{
					dataToSend = requestDefinition.RecomposeRequest();
					if (dataToSend != null)
					{
						dsLen = dataToSend.Length;
					}

					if (this.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled)
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "RECOMPOSED request : {0} bytes of HTTPS data", dataToSend != null ? dataToSend.Length : 0);
					}
					else
					{
						Log.LogInfoID(LogLevel.Info, dialogID, "RECOMPOSED request : {0}", Encoding.UTF8.GetString(dataToSend));
					}
				}
				if (dsLen > 0  )
				{
					Exception sendEx = null;
					// This is not forced, so during an authentication hold the call returns true
					// without sending anything.
					if (!SendDataToServer(ref dataToSend, dsLen, false, ref sendEx))
					{
						string responseSentToClient;
						responseSentToClient =
							string.Format("LANDETRO WebMonitor Proxy error: chained proxy cannot be contacted.{0}",
							              sendEx != null ? " Reason: " + sendEx.Message : "");

						string message  = null;
						// When the exception is known, the message is built from the proxy name
						// and the exception text. If that yields nothing, the plain error text is
						// used instead.
						if (sendEx != null)
						{
							message = string.Format("Chained proxy \"{0}\" cannot be contacted",
													ProxyMonitor.proxyConfiguration.ChainedProxyName);
							message = GetDNSErrorMessageFromString(message, sendEx.Message,
													"The chained proxy cannot be contacted. See below more information about the cause of the error", false);
						}


					    if (String.IsNullOrEmpty(message))
					    {
							message = responseSentToClient;
					    }
						
						// Content-Length adds 2 for the CRLF written after the message. For
						// example, a 40-byte message is announced as 42.
						responseSentToClient =
						string.Format(
							"HTTP/1.1 502 Proxy error (Chained proxy {2} cannot be contacted)\r\nProxy-agent: RenneDor/1.1\r\nContent-Type: text/html\r\nConnection: close\r\nProxy-Connection: close\r\nContent-Length: {0}\r\n\r\n{1}\r\n",
							Encoding.UTF8.GetByteCount(message) + 2, message, ProxyMonitor.proxyConfiguration.ChainedProxyName);

					    byte[] responseBuffer = System.Text.Encoding.UTF8.GetBytes(responseSentToClient);
						Log.LogInfoID(LogLevel._Error, dialogID,
						              "WARNING: could not send the data to the server - {0}. Server not found. Ending this dialog.",
						              sendEx != null ? sendEx.ToString() : "");
						// The base class send is used with the client-send flag set first, not the
						// delegate. A failed send returns false without closing the session.
						canSendDataToClient = true;
						if (!base.SendDataToClient(responseBuffer, responseBuffer.Length))
						{
							return false;
						}
                            
						this.StopDialogAndCloseSession();
						return true;
					}

					// After the CONNECT has been sent in bridge mode, the request waits for the
					// proxy's 200 answer before tunnelled bytes follow.
					if (requestDefinition != null && requestDefinition.isHTTPSRequest && bytesToSend == 0 &&
					    this.CheckHttpsDataTransferMode == HttpsDataTransferMode.Bridge)
					{
						//httpdialog sent CONNECT request to server - now wait for the 200 connected response to tunnel the HTTPS data in clear
						requestState = DialogState.WaitForMorePayload;
						Log.LogInfoID(LogLevel.Info, dialogID, "HTTPS request was send to server through tunnel. Waiting for data..");
					}
				}

				return true;
			}
			catch (Exception ex)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error sending data to chained server {0}. Stoping this dialog", ex);
			}

			// Reached only after an exception: the dialog and session end.
			StopDialogAndCloseSession();
			return false;
		}

		/// <summary>
		/// Prepares the request for re-directi
		/// </summary>
		/// <returns></returns>
		protected bool PrepareRequest()
		{
			// Marks the request as prepared and rewrites it for the upstream hop. It returns false
			// when the dialog is closing or an exception occurs.
			if (dialogMustClose)
            {
				return false;
            }
			//Log here the request text
			try
			{
				requestDefinition.isRequestPrepared = true;

				Log.LogInfoID(LogLevel.Info, dialogID, "\tCHAINED Request state: {0}, payload bytes processed so far {1}, expected payload bytes {2} Preparing request...", requestState, requestDefinition.bytesOfPayloadDataProcessedSoFar, requestDefinition.isMessageChunked ? "chunked length" : requestDefinition.contentLength.ToString());

				// With authentication configured, the browser's Proxy-Authorization header is
				// passed to ChangeOrRemoveHeader with no replacement name or value.
				if (ProxyMonitor.proxyConfiguration.AuthenticationType != AuthenticationType.None)
				{
					//authentication will forward the headers to be added or strip from the header - this applies to proxy dialogue
					requestDefinition.ChangeOrRemoveHeader("Proxy-Authorization", null, null);
				}

				// The upstream always receives an HTTP/1.1 request line, whatever version the
				// browser used.
				requestDefinition.httpVersion = "HTTP/1.1";

				if (ProxyMonitor.proxyConfiguration.SetProxyHTTPHeaders)	
				{
					// The Via header gains this proxy's entry. An existing value is kept, with
					// this proxy's entry appended after a comma.
					string viaValue = "1.1 LANDETRO WebMonitor Proxy";// data to be added to http headers
					if (requestDefinition.headers.ContainsKey("Via"))			
					{
						viaValue = string.Format("{0}, {1}", requestDefinition.headers["Via"], viaValue);
					}

					requestDefinition.ChangeOrRemoveHeader("Via", "Via", viaValue);			
				}
				

				#region FTP handling
				// The FTP dialog is created and its event subscribed only once per dialog. Its
				// credentials are processed for every FTP request.
				if (requestDefinition.isFtpRequest)
				{
					if (this.ftpDialog == null)
					{
						ftpDialog = new FTPDialog(this.dialogID);
						this.ftpDialog.SendFTPDataToClient += this.SendFTPDataToClient;
					}

					ftpDialog.ProcessFTPCredentials(requestDefinition);
				}
				#endregion

				return true;
			}
			catch (Exception ex)
			{
				Log.LogInfoID(LogLevel._Error, dialogID, "ERROR: unexpected error checking the query type {0}", ex);
			}

			return false;
		}
	}
}
