/*
 * Runs one client connection of a proxy. Bytes read from the client socket arrive in ProcessData,
 * which splits them into HTTP dialogs made by the factory. Each dialog is stored by id in
 * httpDialogs and appended to dialogQueue. Only the dialog at the head of the queue is allowed to
 * send, so responses go back in request order, and DialogEnded promotes the next dialog when the
 * head finishes. Server sockets handed back by dialogs are cached per host and offered to later
 * dialogs. StopSession tears everything down once; the lock on httpDialogs also guards
 * dialogQueue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

namespace RenneDor
{
    /// <summary>
    /// Created per accepted socket; the caller must call StartProcessingData before any client data
    /// is read.
    /// </summary>
    public class HTTPClientSession
    {
        protected HTTPDialogFactory webSessionFactory = null;
        public event OnSessionClosing SessionClosing;
        /// <summary>
        /// Set once by StopSession and never reset; ProcessData and StartProcessingData do nothing
        /// after it is set.
        /// </summary>
        protected bool sessionMustClose = false;
        public string ClientIP => clientSocket != null ? clientSocket.remoteIP : "";
        public int ClientPort => clientSocket.remotePort;
        public DateTime LastCompletedClientOperation => clientSocket.LastCompletedOperation;

        /// <summary>
        /// Set when a dialog ends asking to close the session; the session then stops as soon as
        /// httpDialogs becomes empty.
        /// </summary>
        protected bool lastRequestFromClientEncountered = false;
        /// <summary>
        /// A dialog whose request has not been fully received yet; the next bytes from the client
        /// go to it instead of to a new dialog.
        /// </summary>
        protected HTTPDialog lastDialogWithIncompleteRequest = null;

        protected ProxyAuthentication authenticator = null;

        /// <summary>
        /// Dialogs in the order their requests arrived; the first entry holds permission to send.
        /// Entries may outlive their httpDialogs entry until they reach the head.
        /// </summary>
        protected List<HTTPDialog> dialogQueue = null;
        /// <summary>
        /// Static, so dialog ids are numbered across all sessions of the process, not per session.
        /// </summary>
        protected static int dialogCounter = 0;

        protected ProxySocket clientSocket = null;

        /// <summary>
        /// Dialogs that have not ended, keyed by dialogID. The synchronized wrapper covers single
        /// calls, while compound check-and-change steps also lock it.
        /// </summary>
        protected Hashtable httpDialogs = null;

        /// <summary>
        /// Exists only when a chained proxy is configured; one per session, its output to the
        /// client is rebound to whichever dialog currently holds permission.
        /// </summary>
        protected HTTPChainedDialog chainedDialog = null;

        protected DateTime timeWhenTheLastDialogStarted = DateTime.Now;
        public Guid sessionID = Guid.Empty;
        /// <summary>
        /// Server sockets kept for reuse, keyed by the host string the dialogs report.
        /// </summary>
        protected Dictionary<string, ProxySocket> reusedServerSockets = new Dictionary<string, ProxySocket>();
        /// <summary>
        /// Raised by a dialog's Post10Sent event and consumed by the next two-byte check in
        /// IsCrlfToOmit.
        /// </summary>
        bool post10received = false;
        bool isTransparentMode = false;
        /// <summary>
        /// The client ProxySocket is wired to call ProcessData on received data and SendDataDone on
        /// completed sends.
        /// </summary>
        public HTTPClientSession(System.Net.Sockets.Socket proxySocket, bool isTransparentMode, HTTPDialogFactory webSessionFactory)
        {
            this.webSessionFactory = webSessionFactory;

            sessionID = System.Guid.NewGuid();

            httpDialogs = Hashtable.Synchronized(new Hashtable());
            dialogQueue = new List<HTTPDialog>();

            clientSocket = new ProxySocket(proxySocket, sessionID.ToString(), ProcessData, SendDataDone, false);

            authenticator = new ProxyAuthentication(sessionID.ToString(), clientSocket.remoteIP, isTransparentMode, ProxyMonitor.proxyConfiguration.ProxyInterface, ProxyMonitor.proxyConfiguration.TransparentProxyPort);
            // The chained dialog is built only when a chained proxy name is set and its port is
            // positive; it takes its own dialog id from the shared counter.
            if (!string.IsNullOrEmpty(ProxyMonitor.proxyConfiguration.ChainedProxyName) && ProxyMonitor.proxyConfiguration.ChainedProxyPort > 0) {
                chainedDialog = webSessionFactory.CreateChainedWebSession(null, sessionID.ToString(), GetDialogID(), authenticator, clientSocket, isTransparentMode);
                chainedDialog.SessionAbort += new OnAbortSessionHandle(SessionAbort);
            }
            this.isTransparentMode = isTransparentMode;
        }

        /// <summary>
        /// Interlocked.Increment returns the incremented value, so concurrent sessions never get
        /// the same id and the first id is 1.
        /// </summary>
        public static int GetDialogID() {
            return System.Threading.Interlocked.Increment(ref dialogCounter);
        }

        /// <summary>
        /// Transparent mode uses PeekForData and the other mode uses ListenForData.
        /// </summary>
        public void StartProcessingData() {
            if (!sessionMustClose) {
                if (isTransparentMode) {
                    clientSocket.PeekForData();
                } else {
                    clientSocket.ListenForData();
                }
            }
        }

        /// <summary>
        /// Builds a text listing of live dialogs for logging. Decrypted HTTPS dialogs are shown
        /// only as a label unless logging of decrypted data is enabled. On an exception it logs and
        /// returns whatever text was built so far.
        /// </summary>
        public string DumpActiveDialogs() {
            StringBuilder sb = new StringBuilder();
            try {
                lock (httpDialogs) {
                    foreach (HTTPDialog curDialog in httpDialogs.Values) {
                        if (curDialog.requestDefinition != null) {
                            if (curDialog.IsDecryptedHttpsData && !Log.DecyptedHTTPSDataLoggingEnabled) {
                                sb.AppendFormat("HTTPS dialog");
                            } else {
                                sb.AppendFormat("Query:{0}, IsHTTPS: {1}, is FTP: {2}@@@", curDialog.requestDefinition.httpQuery, curDialog.requestDefinition.isHTTPSRequest || curDialog.IsDecryptedHttpsData, curDialog.requestDefinition.isFtpRequest);
                            }
                        }
                    }
                }
            }
            catch (Exception e) {
                Log.LogInfoID(LogLevel._Error, sessionID.ToString(), "Exception dumping active dialogs {0}\r\n{1}", e.Message, e.StackTrace);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Grants send permission to one dialog. When a chained dialog exists, it is rebound to
        /// this dialog and reset first. The send methods are then called with no new data right
        /// after each flag is set. If the dialog already ended before it got permission, it is
        /// dropped and the grant passes on recursively. For example, with queue [B, C] where B has
        /// already ended, B is removed and C is granted.
        /// </summary>
        protected void SetDialogThatCanSendData(HTTPDialog dialog) {
            try {
                if (dialog == null) {
                    return;
                }
                lock (httpDialogs) {
                    Log.LogInfoID(LogLevel.Info, dialog.dialogID, "THIS dialog CAN SEND DATA to client and server");
                    if (chainedDialog != null) {
                        chainedDialog.sendDataToClientDelegate = dialog.ProcessDataFromServer;
                        chainedDialog.ResetDialog();

                        dialog.canSendDataToServer = true;
                        dialog.SendDataToServer(null, 0);
                    }
                    dialog.canSendDataToClient = true;
                    dialog.SendDataToClient(null, 0);

                    // DialogEnded leaves a dialog in the queue when it ended without permission;
                    // this is where such dialogs are cleaned up.
                    if (!httpDialogs.ContainsKey(dialog.dialogID)) {
                        Log.LogInfoID(LogLevel.Info, dialog.dialogID, "THIS dialog already ended, remove it from dialogs too and set the next dialog to send data to client");
                        dialogQueue.Remove(dialog);

                        if (dialogQueue.Count > 0) {
                            SetDialogThatCanSendData(dialogQueue[0]);
                        }
                    }
                }
            }
            catch (Exception x) {
                Log.LogInfoID(LogLevel._Error, dialog != null ? dialog.dialogID : sessionID.ToString(), "ERROR: unexpected error setting dialog that can send data {0}, {1}", x.Message, x.StackTrace);
            }
        }

        /// <summary>
        /// Handles one read from the client. A read can hold the end of an earlier request, one
        /// request, or several pipelined requests. The loop feeds each remainder to a dialog until
        /// nothing is left. A read of zero bytes means the client closed, so the session stops.
        /// </summary>
        public void ProcessData(byte[] data, int bytesReceived) {
            if (sessionMustClose) {
                return;
            }

            HTTPDialog dialog = null;

            byte[] leftData = null;
            byte[] currentData = data;
            int bytesToProcess = bytesReceived;
            Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "!RECEIVED message from client {0}:{1}. Length: {2}", clientSocket.remoteIP, clientSocket.remotePort, bytesReceived);

            if (bytesReceived == 0) {
                StopSession();
                return;
            }

            // A lone CRLF after a POST is dropped before it can start an empty dialog.
            if (IsCrlfToOmit(data, bytesReceived)) {
                return;
            }
            timeWhenTheLastDialogStarted = DateTime.Now;

            do {
                // Bytes continue an unfinished request if there is one; otherwise a new dialog is
                // created.
                dialog = lastDialogWithIncompleteRequest;

                if (dialog == null) {
                    dialog = webSessionFactory.CreateWebSession(clientSocket,
                                                                chainedDialog,
                                                                sessionID.ToString(),
                                                                GetDialogID(),
                                                                authenticator,
                                                                isTransparentMode);
                    dialog.DialogEnded += new OnDialogEndedHandle(DialogEnded);
                    dialog.SessionAbort += new OnAbortSessionHandle(SessionAbort);
                    dialog.ProxySupportRequested += new OnProxySupportRequestedHandler(ProxySupportRequested);
                    dialog.Post10Sent += dialog_Post10Sent;
                    dialog.OpeningConnection += dialog_OpeningConnection;

                    lock (httpDialogs) {
                        httpDialogs.Add(dialog.dialogID, dialog);
                        dialogQueue.Add(dialog);
                        Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "--Queue count is {0}, threadID {1}", dialogQueue.Count, System.Threading.Thread.CurrentThread.ManagedThreadId);
                        // Only the first queued dialog gets permission at once; later ones wait
                        // until every dialog ahead of them ends.
                        if (dialogQueue.Count == 1) {
                            SetDialogThatCanSendData(dialog);
                        }
                    }
                }

                // Returns true while the request is still incomplete; leftData receives any bytes
                // past the end of this request, or null if none remain.
                bool requestIncomplete = dialog.ProcessDataFromClient(currentData, bytesToProcess, out leftData);

                if (requestIncomplete) {
                    lock (httpDialogs) {
                        lastDialogWithIncompleteRequest = dialog;
                    }
                } else if (dialog == lastDialogWithIncompleteRequest) {
                    lastDialogWithIncompleteRequest = null;
                }

                currentData = leftData;

                if (currentData != null) {
                    bytesToProcess = currentData.Length;
                    // A remainder alongside a still-incomplete dialog is inconsistent; clearing it
                    // makes the remainder start a new dialog on the next pass.
                    if (lastDialogWithIncompleteRequest != null) {
                        Log.LogInfoID(LogLevel._Error, sessionID.ToString(), "ERROR: data remained after parsing but last dialog is not empty !!");
                        lock (httpDialogs) {
                            lastDialogWithIncompleteRequest = null;
                        }
                    }
                }

                // Stops the loop when the remainder is just the CRLF that follows a POST.
                if (this.IsCrlfToOmit(leftData, leftData != null ? leftData.Length : 0)) {
                    return;
                }

            }
            while (leftData != null);
        }

        /// <summary>
        /// Offers a cached server socket for hostWithPort to the dialog that is connecting. The
        /// socket is used only if it is still active and connected; a stale entry is removed so the
        /// dialog opens its own connection. With no entry nothing happens.
        /// </summary>
        void dialog_OpeningConnection(HTTPDialog senderDialog, string hostWithPort) {
            ProxySocket srvSocket;
            lock (reusedServerSockets) {
                if (reusedServerSockets.ContainsKey(hostWithPort)) {
                    srvSocket = reusedServerSockets[hostWithPort];
                    if (srvSocket.IsSocketActive && srvSocket.tcpClient.Connected) {
                        senderDialog.SetReusedServerSocket(srvSocket);
                    } else {//This socket is not active anymore
                        reusedServerSockets.Remove(hostWithPort);
                    }
                }
            }
        }

        /// <summary>
        /// True only when a POST event was seen and the data is exactly two bytes equal to CRLF.
        /// The flag is cleared on any two-byte check, so for example a two-byte "ab" clears it and
        /// returns false. Null or empty data returns false.
        /// </summary>
        private bool IsCrlfToOmit(byte[] data, int bytesReceived) {
            //Special case, if the user used 1.0 or 1.1 client it might send out after POST data a   single CRLF. We must omit this in our case because if many POST is sent then we 'll getan exception synchronizing multiplexed dialogs. this caused a bug
            if (post10received && bytesReceived == 2) {
                post10received = false;
                string dataStr = System.Text.Encoding.UTF8.GetString(data, 0, bytesReceived);
                if (dataStr.Equals("\r\n")) {
                    Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "CRLF received after POST sent by 1.0/1.1 client. Message will be ignored.");
                    return true;
                }
            }
            return false;
        }
        void dialog_Post10Sent(object sender, EventArgs e) {
            post10received = true;
        }


        /// <summary>
        /// Any dialog, including the chained one, can end the whole session through this handler.
        /// </summary>
        private void SessionAbort(string dialogID) {
            Log.LogInfoID(LogLevel.Warning, dialogID, "WARNING: ABORT SESSION requested from dialog {0}. This session will close.", dialogID);
            StopSession();
        }

        /// <summary>
        /// Removes an ended dialog and clears it as the pending incomplete request. The queue
        /// advances only if this dialog held permission; otherwise it stays queued until
        /// SetDialogThatCanSendData skips it. All handlers are detached so the dialog no longer
        /// calls back into the session.
        /// </summary>
        public void DialogEnded(string dialogID, bool closeSessionIfLastDialog) {
            if (closeSessionIfLastDialog) {
                lastRequestFromClientEncountered = true;
            }

            HTTPDialog dialog;
            lock (httpDialogs) {
                Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "--1");
                dialog = (HTTPDialog)httpDialogs[dialogID];
                if (dialog != null) {
                    if (lastDialogWithIncompleteRequest != null && lastDialogWithIncompleteRequest.dialogID.Equals(dialogID)) {
                        lastDialogWithIncompleteRequest = null;
                    }
                    Log.LogInfoID(LogLevel.Info, dialog.dialogID, "--removng itself from httpdialogs");
                    if (httpDialogs.ContainsKey(dialog.dialogID)) {
                        httpDialogs.Remove(dialog.dialogID);
                    }

                    Log.LogInfoID(LogLevel.Info, dialog.dialogID, "--2");
                    if (dialog.canSendDataToClient) {
                        Log.LogInfoID(LogLevel.Info, dialog.dialogID, "--2.1");
                        dialogQueue.Remove(dialog);

                        if (dialogQueue.Count > 0) {
                            Log.LogInfoID(LogLevel.Info, dialog.dialogID, "--2.2");
                            SetDialogThatCanSendData(dialogQueue[0]);
                        }
                    }
                    Log.LogInfoID(LogLevel.Info, dialog.dialogID, "--3");
                    dialog.DialogEnded -= new OnDialogEndedHandle(DialogEnded);
                    dialog.SessionAbort -= new OnAbortSessionHandle(SessionAbort);
                    dialog.ProxySupportRequested -= new OnProxySupportRequestedHandler(ProxySupportRequested);
                    dialog.Post10Sent -= dialog_Post10Sent;
                    dialog.OpeningConnection -= dialog_OpeningConnection;
                    Log.LogInfoID(LogLevel.Info, dialog.dialogID, "--4");
                }
            }

            // Both conditions are needed: a closing request alone does not stop the session while
            // other dialogs are still live.
            if (lastRequestFromClientEncountered && httpDialogs.Count == 0) {
                Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "All dialogs of this session are closed, closing the session too");
                StopSession();
            }
            else {
                Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "Active dialogs: {0}", this.DumpActiveDialogs());
            }
        }

        /// <summary>
        /// Keeps the first socket offered for a host; later sockets for the same host are not
        /// stored here and stay with their dialogs.
        /// </summary>
        protected void ProxySupportRequested(string host, ProxySocket serverSocket) {
            if (serverSocket != null) {
                lock (reusedServerSockets) {
                    if (!reusedServerSockets.ContainsKey(host)) {
                        reusedServerSockets.Add(host, serverSocket);
                        Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "Server socket is reused");
                    }
                }
            }
        }



        /// <summary>
        /// Double-checked under lock(this), so teardown runs once even when several threads call
        /// it. The flag is set first so new client data is ignored from then on.
        /// </summary>
        public void StopSession() {

            if (!sessionMustClose) {
                lock (this) {
                    if (!sessionMustClose) {
                        Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "~~~ENDING SESSION");
                        sessionMustClose = true;
                        try {
                            clientSocket.Close(true);
                            // Dialogs are copied under the lock and stopped outside it, so the
                            // lock is not held while dialog code runs and the live table is not
                            // enumerated while it can change.
                            List<HTTPDialog> dialogsToClose = new List<HTTPDialog>();

                            lock (httpDialogs) {
                                foreach (HTTPDialog dialog in httpDialogs.Values) {
                                    dialogsToClose.Add(dialog);
                                }
                            }

                            foreach (HTTPDialog dialog in dialogsToClose) {
                                dialog.StopDialog(false);
                                dialog.DialogEnded -= new OnDialogEndedHandle(DialogEnded);
                                dialog.SessionAbort -= new OnAbortSessionHandle(SessionAbort);
                                dialog.ProxySupportRequested -= new OnProxySupportRequestedHandler(ProxySupportRequested);
                                dialog.Post10Sent -= dialog_Post10Sent;
                                dialog.OpeningConnection -= dialog_OpeningConnection;
                            }

                            lock (httpDialogs) {
                                dialogQueue.Clear();
                                httpDialogs.Clear();
                            }

                            if (chainedDialog != null) {
                                chainedDialog.StopDialog(true);
                                chainedDialog.sendDataToClientDelegate = null;
                                chainedDialog.SessionAbort -= new OnAbortSessionHandle(SessionAbort);
                                chainedDialog = null;
                                Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "-- chained dialog released");
                            }

                            CloseReusedServerSockets();

                        }
                        catch (Exception x) {
                            Log.LogInfoID(LogLevel._Error, sessionID.ToString(), "!!! Error occured on stopping sesion: {0}\r\n{1}", x.Message, x.StackTrace);
                        }
                        Log.LogInfoID(LogLevel.Info, sessionID.ToString(), "Session stopped");
                        // Raised after teardown even if an exception was caught during it, so
                        // listeners always learn that the session is closing.
                        if (SessionClosing != null) {
                            SessionClosing(this);
                        }

                        if (authenticator != null) {
                            authenticator.UnInit();
                            authenticator = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Closes every cached server socket and empties the cache under its lock, so a concurrent
        /// dialog_OpeningConnection cannot hand out a socket that is being closed.
        /// </summary>
        private void CloseReusedServerSockets() {
            lock (reusedServerSockets) {
                foreach (KeyValuePair<string, ProxySocket> entry in reusedServerSockets) {
                    entry.Value.Close(false);
                }
                reusedServerSockets.Clear();
            }
        }

        /// <summary>
        /// Completion callback of the client socket: when the send state is a dialog, the byte
        /// count and owner id are passed back to it; any other state is ignored.
        /// </summary>
        public void SendDataDone(int bytesSent, string ownerID, bool isError, object state) {
            if (state != null) {
                if (state is HTTPDialog) {
                    HTTPDialog webSession = (HTTPDialog)state;
                    webSession.DataSentToClientConfirmation(bytesSent, ownerID);
                }
            }
        }
    }
}
