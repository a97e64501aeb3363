/*
 * Opens a TCP listening socket on one IPv4 address and port, accepts connections on a background
 * thread, and hands each accepted socket to SessionBegins subscribers along with the
 * transparent-mode flag set at construction. If every bind attempt fails, the constructor leaves
 * connectionSocket null, and StartListening then returns false. StopListening sets stopListener
 * and closes the socket, and the Accept failure that follows ends the listening thread. An Accept
 * failure while that flag is still clear starts a replacement thread on the same socket.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using RenneDorCommons;
using CommonDefinitions;

namespace RenneDor
{

    public class MasterListener
    {
        /// <summary>
        /// Null after a failed construction; StartListening checks this before starting a thread.
        /// </summary>
        protected Socket connectionSocket = null;
        protected Thread listeningThread = null;
        protected bool isTransparentMode = false;
        /// <summary>
        /// Read by the listening thread to tell a requested stop from an unexpected Accept failure.
        /// </summary>
        protected bool stopListener = false;

        public event SessionBeginsHandler SessionBegins;

        /// <summary>
        /// Makes up to eleven attempts: after the first, the post-decrement check passes for
        /// maxTries values 10 down to 1. Every attempt, successful or not, is followed by a
        /// one-second sleep, so construction takes at least a second.
        /// </summary>
        public MasterListener(System.Net.IPAddress ip, int masterPort, bool isTransparentMode)
	    {
            int maxTries = 10;
            string lastError = "";
            do
            {
                try
                {
                    this.isTransparentMode = isTransparentMode;

                    connectionSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                    connectionSocket.LingerState = new LingerOption(false, 0);
                    connectionSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                    connectionSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                    connectionSocket.NoDelay = false;

                    IPEndPoint endp = new IPEndPoint(ip, masterPort);
                    connectionSocket.Bind(endp);
                    connectionSocket.Listen(100);
                }
                catch (Exception ex)
                {
                    // Only the last failure's message is kept, and it is logged only if all
                    // attempts fail.
                    lastError = string.Format("ERROR: exception creating master listening socket on {2}:{3}, error {0}, {1}", ex.Message, ex.StackTrace, ip.ToString(), masterPort.ToString());
                    if (connectionSocket != null)
                    {
                        connectionSocket.Close();
                    }
                    // Resetting to null is what keeps the do-while retrying.
                    connectionSocket = null;
                }

                System.Threading.Thread.Sleep(1000);
            }
            while (maxTries-- > 0 && null == connectionSocket);

            if (null == connectionSocket)
            {
                Log.LogInfo(LogLevel._Error, lastError);
            }
	    }

        public bool StartListening()
        {
            if (null == connectionSocket)
            {
                return false;
            }

            // Each call starts a new thread on the same socket; ListenForConnections calls this to
            // replace itself after an unexpected Accept failure.
            listeningThread = new Thread(ListenForConnections);
            listeningThread.Start();
            return true;
        }

        public void StopListening()
        {
            // Set before the socket is closed, so that the Accept exception this causes is read as
            // a requested stop rather than a failure to recover from.
            stopListener = true;
            Log.LogInfo(LogLevel.Info, "1.1");

            if (connectionSocket != null)
            {
                if (connectionSocket.Connected)
                {
                    Log.LogInfo(LogLevel.Info, "1.1.1");
                    // Shutdown errors are ignored so that Close below still runs.
                    try
                    {
                        Log.LogInfo(LogLevel.Info, "1.1.2");
                        connectionSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch (Exception)
                    {
                    }
                }

                connectionSocket.Close();
            }

            Log.LogInfo(LogLevel.Info, "2.1");
        }

        protected void ListenForConnections()
        {
            try
            {
                while (!stopListener)
                {
                    // Blocks until a client connects, and throws once StopListening closes the
                    // socket; that exception is how the loop ends when the flag is set while
                    // Accept is waiting.
                    Socket acceptedSocketConnection = connectionSocket.Accept();
                    if (acceptedSocketConnection != null)
                    {
                        acceptedSocketConnection.LingerState = new LingerOption(false, 0);
                        acceptedSocketConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontLinger, true);
                        acceptedSocketConnection.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                        acceptedSocketConnection.LingerState = new LingerOption(false, 0);
                        acceptedSocketConnection.NoDelay = false;

                        Log.LogInfo(LogLevel.Info, "Accepted new connection from {0} ", acceptedSocketConnection.RemoteEndPoint.ToString());

                        try
                        {
                            // After a successful raise the accepted socket belongs to the
                            // handlers. It is closed here only when nobody subscribed or a handler
                            // threw, and the loop keeps accepting in both cases.
                            if (SessionBegins != null)
                            {
                                SessionBegins(acceptedSocketConnection, isTransparentMode);
                            }
                            else
                            {
                                acceptedSocketConnection.Close();
                            }
                        }
                        catch (Exception e)
                        {
                            Log.LogInfo(LogLevel._Error, "ERROR: exception raising session begin event {0}, {1} ", e.Message, e.StackTrace);
                            acceptedSocketConnection.Close();
                        }
                    }
                }
            }
            catch (Exception)
            {
				// the socket accept fails when you call Stop Proxy; while it is meant to run, a new thread listens on
                if (!stopListener)
                {
                    // The replacement thread takes over accepting; this thread then falls through
                    // to the log line and ends.
                    StartListening();
                }
            }

            Log.LogInfo(LogLevel.Info, "Listening thread ended");
        }
    }
}
