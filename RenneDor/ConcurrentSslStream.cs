namespace RenneDor
{
    using System;
    using System.IO;
    using System.Net.Security;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// An SslStream on which a BeginWrite may run while a BeginRead waits, as the sockets here do.
    /// Mono 6.8's SslStream leaves Begin/End to Stream, which runs one of them at a time, so a write
    /// waits forever behind the pending read (mono/mono#18865). Its own ReadAsync/WriteAsync run in
    /// parallel, so Begin/End are made from them (where SslStream has none, Stream's Begin/End stay).
    /// </summary>
    public class ConcurrentSslStream : SslStream
    {
        private static readonly bool sslStreamHasReadAsync = typeof(SslStream).GetMethod("ReadAsync", new Type[] { typeof(byte[]), typeof(int), typeof(int), typeof(CancellationToken) }).DeclaringType == typeof(SslStream);

        public ConcurrentSslStream(Stream innerStream)
            : base(innerStream)
        {
        }

        public ConcurrentSslStream(Stream innerStream, bool leaveInnerStreamOpen, RemoteCertificateValidationCallback validationCallback, LocalCertificateSelectionCallback selectionCallback)
            : base(innerStream, leaveInnerStreamOpen, validationCallback, selectionCallback)
        {
        }

        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            if (!sslStreamHasReadAsync)
                return base.BeginRead(buffer, offset, count, callback, state);
            return ToAsyncResult(ReadAsync(buffer, offset, count, CancellationToken.None), callback, state);
        }

        public override int EndRead(IAsyncResult asyncResult)
        {
            if (!sslStreamHasReadAsync)
                return base.EndRead(asyncResult);
            return ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            if (!sslStreamHasReadAsync)
                return base.BeginWrite(buffer, offset, count, callback, state);
            return ToAsyncResult(WriteAsync(buffer, offset, count, CancellationToken.None).ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }, TaskScheduler.Default), callback, state);
        }

        public override void EndWrite(IAsyncResult asyncResult)
        {
            if (!sslStreamHasReadAsync)
            {
                base.EndWrite(asyncResult);
                return;
            }
            ((Task<int>)asyncResult).GetAwaiter().GetResult();
        }

        // The IAsyncResult carries the caller's state, and the callback runs once the task is done.
        private static IAsyncResult ToAsyncResult(Task<int> task, AsyncCallback callback, object state)
        {
            TaskCompletionSource<int> result = new TaskCompletionSource<int>(state);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    result.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled)
                    result.TrySetCanceled();
                else
                    result.TrySetResult(t.Result);
                if (callback != null)
                    callback(result.Task);
            }, TaskScheduler.Default);
            return result.Task;
        }
    }
}
