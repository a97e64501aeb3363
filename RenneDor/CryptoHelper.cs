using System;
using System.Threading;
using System.IO;
using System.Net.Sockets;
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;

namespace RenneDor
{
    public class CryptoHelper
    {
        /// <summary>
        /// Size of the buffer that is filled from the SslStream and passed
        /// to the decrypted data handler
        /// </summary>
        public const int RECEIVING_BUFFER_SIZE = 8192;

        SslStream sslstream;

        ClientInputWrapperStream inputwrapper;
        bool clientCertificateRequired;
        byte[] connectResponseMessage = null;
        DataReceivedHandler decryptedDataHandler;
        public CryptoHelper(EncryptedDataHandler encryptedDataHandler,
            DataReceivedHandler decryptedDataHandler,
            byte[] connectResponseMessage,
            string ownerID)
            : this(SslProtocols.Tls12,
            encryptedDataHandler,
            decryptedDataHandler,
            connectResponseMessage,
            ownerID)
        {
        }
        //by default SslProtocols.Tls12 is used.
        //A different value can be passed through the constructor.
        SslProtocols enableSslProtocols = SslProtocols.Tls12;
        string ownerID = "";

        /// <param name="encryptedDataHandler">Callback for the encrypted data.
        ///     The SslStream does not give access to the encrypted data, so it is placed
        ///     on top of a wrapper stream. Whatever the SslStream writes to the wrapper
        ///     stream is passed to this callback.
        /// 
        /// Se the EncryptedDataHandler delegate definition for explanation on the returned 
        /// parameter.</param>
        /// <param name="decryptedDataHandler">Callback that receives the decrypted data
        /// read from the SslStream.</param>
        public CryptoHelper(SslProtocols SslProtocol,
            EncryptedDataHandler encryptedDataHandler,
            DataReceivedHandler decryptedDataHandler,
            byte[] connectResponseMessage,
            string ownerID)
        {
            
            if (encryptedDataHandler == null)
            {
                throw new ArgumentNullException("encryptedDataHandler", "Specify a non-null argument for data handler " + ownerID);
            }

            inputwrapper = new ClientInputWrapperStream(encryptedDataHandler);
            if (decryptedDataHandler == null)
            {
                throw new ArgumentNullException("decryptedDataHandler", "Specify a non-null argument for data handler " + ownerID);
            }
            this.decryptedDataHandler = decryptedDataHandler;

            this.enableSslProtocols = SslProtocol;

            this.connectResponseMessage = connectResponseMessage;
            this.ownerID = ownerID;
            sslstream = new SslStream(inputwrapper);

        }

        public void StartDecryptionThread(object serverCertificateOrCacheCopyKey)
        {
            Thread dataDecryptionThread = new Thread(new ParameterizedThreadStart(DataDecryptor));
            dataDecryptionThread.IsBackground = true;
            dataDecryptionThread.Start(serverCertificateOrCacheCopyKey);
            SentConnectSuccessMessage();
        }

        public void StopDecryptionThread()
        {
            DecryptAndSendToProcessing(null, 0);
        }

        public void SentConnectSuccessMessage()
        {
            if ( connectResponseMessage != null)
            {
                inputwrapper.Write(connectResponseMessage, 0, connectResponseMessage.Length);
            }
        }
        /// <summary>
        /// Authenticates as server and then reads decrypted data from the SslStream
        /// </summary>
        /// <param name="serverCertificateOrCacheKey">The server certificate, or the address used to look it up</param>
        private void DataDecryptor(object serverCertificateOrCacheKey)
        {
            X509Certificate serverCertificate = null;
            try
            {
                if (serverCertificateOrCacheKey is X509Certificate)
                {
                    serverCertificate = (X509Certificate)serverCertificateOrCacheKey;
                }
                else
                {
                   serverCertificate = LandeTroCertificateManager.CertificateManager.GetCertificateForAddress(serverCertificateOrCacheKey.ToString());
                }

                sslstream.AuthenticateAsServer(serverCertificate, clientCertificateRequired, this.enableSslProtocols, true);
                Log.LogInfoID(LogLevel.Info, ownerID, "DataDecryptor: Client connection Ssl authentication succedded.  Ssl Protocol: {0}, HashAlgorithm {1}, HashStrength {2}", sslstream.SslProtocol, sslstream.HashAlgorithm, ProxySocket.HashStrengthOf(sslstream));
            }
            catch (Win32Exception wex)
            {
                if (wex.InnerException == null)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "DataDecryptor: Authentication failed with message: {0}. Native Error Code {1}. Stack Trace: {2}. Closing the connection", wex.Message, wex.NativeErrorCode, wex.StackTrace);
                }
                else
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "DataDecryptor: Authentication failed with message: {0}. Native Error Code {1}. Stack Trace: {2}. Inner Exception: {3}. Closing the connection", wex.Message, wex.NativeErrorCode, wex.StackTrace, wex.InnerException.Message);
                }
                if (serverCertificateOrCacheKey is string)
                {
                    LandeTroCertificateManager.CertificateManager.RemoveCertificateForAddress(serverCertificateOrCacheKey.ToString());
                }
                sslstream.Close();
                TriggerSessionStop();
                return;
            }
            catch (Exception ex)
            {
                if (ex.InnerException == null )
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "DataDecryptor: Authentication failed with message: {0}. Closing the connection.", ex.Message);
                }
                else
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "DataDecryptor: Authentication failed with message: {0}. Inner Exception: {1}. Closing the connection", ex.Message, ex.InnerException.Message);
                }
                if (ex.InnerException != null && ex.InnerException.Message.Equals("An unknown error occurred while processing the certificate", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (serverCertificateOrCacheKey is string)
                    {
                        LandeTroCertificateManager.CertificateManager.RemoveCertificateForAddress(serverCertificateOrCacheKey.ToString());
                    }
                }

                sslstream.Close();
                TriggerSessionStop();
                return;
            }



            try
            {
                int bytesRead = 0;
                do
                {
                    bytesRead = 0;
                    byte[] decryptedBuffer = new byte[RECEIVING_BUFFER_SIZE];
                    bytesRead = sslstream.Read(decryptedBuffer, 0, RECEIVING_BUFFER_SIZE);
                    
                    if (decryptedDataHandler != null)
                    {
                        decryptedDataHandler(decryptedBuffer, bytesRead);
                    }
                    else
                    {
                        Log.LogInfoID(LogLevel.Info, ownerID, "DataDecryptor: NULL decrypted data handler");
                    }

                } while (bytesRead > 0);
                Log.LogInfoID(LogLevel.Info, ownerID, "DataDecryptor: Shutting down, close notification received");
            }
            catch (Exception ex)
            {
                if (ex.InnerException == null)
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "DataDecryptor: Reading from sslstream failed with message: {0}. Closing the connection", ex.Message);
                }
                else
                {
                    Log.LogInfoID(LogLevel.Warning, ownerID, "DataDecryptor: Reading from sslstream failed with message: {0}. Inner Exception: {1}. Closing the connection", ex.Message, ex.InnerException.Message);
                }
                TriggerSessionStop();
            }
            finally
            {
                sslstream.Close();
            }

        }
        public bool EncryptAndSendToSocket(byte[] data, int length, ref Exception e)
        {
            try
            {
                sslstream.Write(data, 0, length);
                return true;
            }
            catch (Exception ex)
            {
                e = ex;
                return false;
            }
        }
        public void DecryptAndSendToProcessing(byte[] data, int length)
        {
            inputwrapper.StoreIntoBuffer(data, length);
        }








        public void ResetOwner(string ownerID, DataReceivedHandler ownerDataReceivedHandler)
        {
            this.ownerID = ownerID;
            this.decryptedDataHandler = ownerDataReceivedHandler;
        }

        public void TriggerSessionStop()
        {
            decryptedDataHandler(new byte[1], 0);
        }

    }
    /// <summary>
    /// Class used as wrapper of the incoming client ssl stream (there might be others)
    /// used to address incoming Ssl stream from the client.
    /// 
    /// The class implements the necessary methods from the stream that are
    /// required to perform the authentication or to read encrypted 
    /// parts of the request or respose stream.
    /// </summary>
    class ClientInputWrapperStream : Stream
    {

        byte[] streamBuffer;


        EncryptedDataHandler encryptedDataHandler;




        bool closeMessageReceived;

        



        object streamBufferLocker = new object();
        int readTimeout = 3725;
        /// <summary>
        /// 
        /// </summary>
        /// <param name="encryptedDataHandler">Callback delegate called whenever
        /// something has to be written to the stream</param>
        public ClientInputWrapperStream(EncryptedDataHandler encryptedDataHandler)
        {
            this.encryptedDataHandler = encryptedDataHandler;
        }
        public override bool CanRead
        {
            get { return true; }
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override bool CanWrite
        {
            get { return true; }
        }

        public override void Flush()
        {
            return;
        }

        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        public override long Position
        {
            get
            {
                throw new NotSupportedException();
            }
            set
            {

                throw new NotSupportedException();
            }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Waits until encrypted data has been stored, the close message has been
        /// received or the wait times out, then hands the buffered data to the reader
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns>The number of bytes copied, 0 on close or timeout</returns>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int bytesRead;
            int timeout = 0;
            while ((streamBuffer == null  || streamBuffer.Length == 0) && !closeMessageReceived && timeout < readTimeout)
            {
                timeout++;
                if (timeout < 50)
                {
                    Thread.Sleep(40);
                }
                else
                {
                    Thread.Sleep(80);
                }
            }

            if (timeout >= readTimeout)
            {
                return 0;
            }

            if (closeMessageReceived)
            {
                if (streamBuffer == null || streamBuffer != null && streamBuffer.Length == 0)
                {
                    return 0;
                }
            }

            lock (streamBufferLocker)
            {
                bytesRead = streamBuffer.Length < count ? streamBuffer.Length : count;
                Buffer.BlockCopy(streamBuffer, 0, buffer, offset, bytesRead);
                if (streamBuffer.Length == bytesRead)
                {
                    streamBuffer = null;
                }
                else
                {
                    byte[] newStream = new byte[streamBuffer.Length - bytesRead];
                    Buffer.BlockCopy(streamBuffer, bytesRead, newStream, 0, streamBuffer.Length - bytesRead);
                    streamBuffer = newStream;
                }
            }
            return bytesRead;
        }

        /// <summary>
        /// Receives the encrypted data written by the SslStream and passes a copy
        /// of it to the encrypted data handler
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            if (encryptedDataHandler != null)
            {
                Exception ex = null;
                byte[] data = new byte[count];
                Buffer.BlockCopy(buffer, offset, data, 0, count);
                if (!encryptedDataHandler(data, data.Length, false, ref ex))
                {
                    throw new IOException("The encrypted data could not be sent", ex);
                }
            }
        }
        public void StoreIntoBuffer(byte[] data, int bytesRead)
        {
            if (bytesRead == 0)
            {
                closeMessageReceived = true;
                return;
            }


            lock (streamBufferLocker)
            {

                if (streamBuffer != null)
                {
                    Array.Resize<byte>(ref streamBuffer, streamBuffer.Length + bytesRead);
                    Buffer.BlockCopy(data, 0, streamBuffer, streamBuffer.Length - bytesRead, bytesRead);
                }
                else
                {
                    streamBuffer = new byte[bytesRead];
                    Buffer.BlockCopy(data, 0, streamBuffer, 0, bytesRead);

                }

            }
        }










    }
}
