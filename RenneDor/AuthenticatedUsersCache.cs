namespace RenneDor
{
    using RenneDorCommons;
    using Stubs;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Remembers the user, domain and token of each authenticated client IP and forgets an IP
    /// after the given time without a request from it. The cache keeps its own copy of each token
    /// and hands out copies that the caller closes.
    /// </summary>
    public class AuthenticatedUsersCache
    {
        private class Client
        {
            public string User;
            public string Domain;
            public IntPtr Token;
            public DateTime LastSeen;
        }

        private readonly Dictionary<string, Client> clients = new Dictionary<string, Client>();
        private readonly TimeSpan inactivity;
        private readonly ITimer timer;
        private readonly ITimeProvider timeProvider;

        public AuthenticatedUsersCache(TimeSpan inactivity)
            : this(inactivity, new TimersTimer(), new SystemTimeProvider())
        {
        }

        internal AuthenticatedUsersCache(TimeSpan inactivity, ITimer timer, ITimeProvider timeProvider)
        {
            this.inactivity = inactivity;
            this.timer = timer;
            this.timeProvider = timeProvider;

            timer.Interval = Math.Max(1000, inactivity.TotalMilliseconds);
            timer.AutoReset = true;
            timer.ElapsedHandler += RemoveInactiveClients;
            timer.Start();
        }

        public bool IsAuthenticated(string ip)
        {
            lock (clients)
                return Find(ip) != null;
        }

        public bool GetAuthenticatedClient(string ip, out string user, out string domain, out IntPtr token)
        {
            lock (clients)
            {
                Client client = Find(ip);
                user = client != null ? client.User : "";
                domain = client != null ? client.Domain : "";
                token = client != null ? WindowsLogon.DuplicateHandle(client.Token) : IntPtr.Zero;
                return client != null;
            }
        }

        public void AddAuthenticatedClient(string ip, string user, string domain, IntPtr token)
        {
            lock (clients)
            {
                Remove(ip);
                clients[ip] = new Client { User = user, Domain = domain, Token = WindowsLogon.DuplicateHandle(token), LastSeen = timeProvider.GetCurrentTime() };
            }
            Log.LogInfo(LogLevel.Info, "Authenticated users cache: {0}\\{1} remembered for {2}", domain, user, ip);
        }

        public void Terminate()
        {
            timer.Stop();
            if (timer is IDisposable)
                ((IDisposable)timer).Dispose();

            lock (clients)
            {
                foreach (string ip in new List<string>(clients.Keys))
                    Remove(ip);
            }
        }

        // the client of that IP when it is remembered and still active, its last activity now
        private Client Find(string ip)
        {
            Client client;
            if (ip == null || !clients.TryGetValue(ip, out client))
                return null;

            DateTime now = timeProvider.GetCurrentTime();
            if (now - client.LastSeen > inactivity)
            {
                Remove(ip);
                return null;
            }

            client.LastSeen = now;
            return client;
        }

        private void Remove(string ip)
        {
            Client client;
            if (clients.TryGetValue(ip, out client))
            {
                NativeApiHelpers.CloseHandle(client.Token);
                clients.Remove(ip);
            }
        }

        private void RemoveInactiveClients()
        {
            lock (clients)
            {
                DateTime now = timeProvider.GetCurrentTime();
                foreach (KeyValuePair<string, Client> client in new List<KeyValuePair<string, Client>>(clients))
                {
                    if (now - client.Value.LastSeen > inactivity)
                    {
                        Log.LogInfo(LogLevel.Info, "Authenticated users cache: {0} forgotten after {1} of inactivity", client.Key, inactivity);
                        Remove(client.Key);
                    }
                }
            }
        }
    }
}
