/*
 * Runs an HTTP proxy whose settings come from a registry key and from a configuration file that is
 * watched for changes. The constructor reads the registry, resolves the data, user-page and log
 * folders, and sets up two file watchers. It then calls both watcher handlers once directly, so
 * the first configuration load goes through the same path as later edits. A config change is
 * applied only when the file's hash differs from the last one applied; the proxy is then stopped
 * with Inactivate and rebuilt with Run. Run creates the listeners, the session collector thread,
 * the authentication caches and the WPAD service, and Inactivate tears them down. Accepted sockets
 * become sessions held in a shared table until they close or sit idle too long.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace RenneDor
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.Remoting;
    using System.Runtime.Remoting.Channels;
    using System.Runtime.Remoting.Channels.Ipc;
    using System.Security.Cryptography;
    using System.Text;
    using System.Threading;
    using LandeTroCertificateManager;
    using LandeTroCache;
    using Microsoft.Win32;

    public class ProxyMonitor
    {
        /// <summary>
        /// Built once for the whole process; filtering is on unless the ProxyMonitorDisableFilter
        /// setting is true, and Stop disposes it.
        /// </summary>
        public static WebFilterInterface webFilter = new WebFilterInterface(!ProxyEngine.Properties.Settings.Default.ProxyMonitorDisableFilter);
        /// <summary>
        /// Assigned by Run from the deserialized file; if a later deserialization throws, the
        /// assignment is skipped and the previous settings stay in use.
        /// </summary>
        public static ProxyConfiguration proxyConfiguration = null;
        /// <summary>
        /// Created by Run only for NEGOTIATE authentication when
        /// SocketOrientedAuthenticationRequested is false; Inactivate terminates it and sets it
        /// back to null.
        /// </summary>
        public static AuthenticatedUsersCache AuthenticatedUsersCache = null;
        /// <summary>
        /// Created by Run whenever transparent authentication is enabled, whatever the
        /// authentication type; cleared by Inactivate like the cache above.
        /// </summary>
        public static AuthenticatedUsersCache TransparentProxyAuthenticatedUsersCache = null;
        /// <summary>
        /// Defaults to true; a registry value SocketOrientedAuthentication of 0 or less turns it
        /// off, which is what makes Run create AuthenticatedUsersCache.
        /// </summary>
        public static bool SocketOrientedAuthenticationRequested = true;
        /// <summary>
        /// Set to an absolute folder by the constructor and handed to the error message window's
        /// watcher.
        /// </summary>
        public static string userPagesPath = "";
        public static List<string> DomainsToConnectUsingSSL3 = new List<string>();

        /// <summary>
        /// Number of attempts GetConfigFileMD5 makes to read the file; only an IOException on the
        /// last attempt is logged.
        /// </summary>
        private const short maximumLoadRetries = 5;

        protected readonly string CONFIG_FILE_NAME = ProxyEngine.Properties.Settings.Default.ProxyMonitorConfigurationFileName;
        protected readonly string LOG_DATA_FILE_NAME = ProxyEngine.Properties.Settings.Default.ProxyMonitorLogDataFileName;
        /// <summary>
        /// A session whose last completed client operation is older than this is stopped by
        /// SessionGarbageCollector.
        /// </summary>
        protected readonly TimeSpan CLIENT_SESSION_TIMEOUT = ProxyEngine.Properties.Settings.Default.ProxyMonitorClientSessionTimeout;

        protected HTTPClientSessionFactory sessionFactory;
        /// <summary>
        /// Keys are session IDs and values are HTTPClientSession objects; enumeration still takes
        /// lock(sessionList), because the synchronized wrapper does not guard enumeration.
        /// </summary>
        protected Hashtable sessionList;         // Hash of all the sessions that are in process
        protected MasterListener masterHTTPListener;
        protected MasterListener masterTransparentHTTPListener;
        protected MasterListener masterHTTPListenerLocal; // This is a special instance for localhost 
        protected FileSystemWatcher configChangeDetector;
        protected FileSystemWatcher logDataChangeDetector;
        /// <summary>
        /// Either a WPADWrapper or, if creating that throws, a WPADSetup; null while the proxy is
        /// inactive.
        /// </summary>
        protected WPADSetup wpadServer;

        protected IpcChannel remotingChannel;
        /// <summary>
        /// Taken from the "debug" registry value; when above 0, Run passes the log folder to the
        /// certificate manager.
        /// </summary>
        protected int debugValue=0;

        /// <summary>
        /// Zero means no forced value; it is set only from a positive MaxPacketsOnPipe registry
        /// value.
        /// </summary>
        internal static int maxNumberOfPacketsOnPipeDefined = 0;
        /// <summary>
        /// The collector thread; Run starts one only while this is null, and Inactivate aborts it
        /// and clears it.
        /// </summary>
        protected Thread gcThread = null;
        protected Thread logActivator = null;

        /// <summary>
        /// Hash string of the config file content last applied; it starts empty, so the first
        /// readable file always counts as a change.
        /// </summary>
        protected string configMD5 = "";
        protected string configFilePath = "";
        protected string logPath = "";

        /// <summary>
        /// Reads the settings, then triggers the first configuration load by calling the change
        /// handler with null arguments.
        /// </summary>
        public ProxyMonitor(HTTPClientSessionFactory sessionFactory, ErrorMessageWindow errorMessageWindow)
        {
            this.sessionFactory = sessionFactory;

            int minWorkerThreads, minCompletionPortThreads;
            ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
            // Keeps the worker minimum and raises the completion port minimum to 100; the second
            // GetMinThreads reads back the values for the log line.
            bool retval = ThreadPool.SetMinThreads(minWorkerThreads, 100);
            ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
            Log.LogInfo(LogLevel.Info,"SetMinThreads returned {0}. Min worker threads {1} and completion port threads {2}",retval, minWorkerThreads, minCompletionPortThreads);

            sessionList = Hashtable.Synchronized(new Hashtable());
            configChangeDetector = new FileSystemWatcher();
            logDataChangeDetector = new FileSystemWatcher();

            // Set the Channel for comunications
            //
            remotingChannel = new IpcChannel();
           // Registers an IPC client channel with security off, which the client-activated types
           // registered below rely on.
           System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(remotingChannel,false);

            //
            //  Set the service type for Activation
            RemotingConfiguration.RegisterActivatedClientType(typeof(ChainedNegotiateAuthenticatorWrapper),
                @"ipc://WebMonChannel");
            // Registers both types for client activation at the IPC URL, so constructing them with
            // new is routed through remoting to that endpoint.
            RemotingConfiguration.RegisterActivatedClientType(typeof(WPADSetup),
                @"ipc://WebMonChannel");

            string runnningPath = "";
            try
            {
                // A missing key throws into the catch below, so every registry-driven field keeps
                // its default and runnningPath stays empty, which selects the current directory.
                RegistryKey productKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\LANDETRO\WebMonitor");

                if (productKey == null)
                    throw new Win32Exception();

                // Missing string values come back as null; a null running path is handled by the
                // IsNullOrEmpty check below.
                runnningPath = (string) productKey.GetValue("Path");
                logPath = (string) productKey.GetValue("logdir");
                // The casts expect DWORD values. A missing "debug" value leaves it at 0.
                debugValue = (int) productKey.GetValue("debug", debugValue);
                
                // A positive value is a delay in minutes before extended logging starts, e.g. 10
                // makes ActivateLog sleep 10 * 60000 = 600000 ms; zero or a negative value turns
                // it on at once.
                object objExtendedLogging = productKey.GetValue("extendedlogging");
                if (objExtendedLogging != null)
                {
                    var timeToActivateLogging = (int)objExtendedLogging;
                    if (timeToActivateLogging > 0)
                    {
                        logActivator = new Thread(ActivateLog);
                        logActivator.Start(timeToActivateLogging);
                    }
                    else
                    {
                        Log.SetExtendedLogging(true);
                    }
                }
                object objSocketOrientedAuthentication = productKey.GetValue("SocketOrientedAuthentication");
                if (objSocketOrientedAuthentication != null)
                {
                    var socketOrientedAuthentication = (int) objSocketOrientedAuthentication;

                    // For example a value of 0 gives false, and Run then logs the optimized
                    // feature as active and builds the authenticated users cache.
                    SocketOrientedAuthenticationRequested = socketOrientedAuthentication > 0? true: false;
                }

                // If this reg entry exists, there is an undocumented option that forces the MaxPacketsOnPipe to any value.
                object objMaxPacketsOnPipe = productKey.GetValue("MaxPacketsOnPipe");
                Log.LogInfo(LogLevel.Info,"Checking MaxPacketsOnPipe ...");
                if (objMaxPacketsOnPipe != null)
                {
                    var maxPacketsOnPipe = (int) objMaxPacketsOnPipe;
                    if (maxPacketsOnPipe > 0)
                    {
                        maxNumberOfPacketsOnPipeDefined = maxPacketsOnPipe;
                        Log.LogInfo(LogLevel.Info, "MaxPacketsOnPipe = " + maxPacketsOnPipe);
                    }
                }

                // Reached only when every read above succeeded.
                productKey.Close();
            }
            catch (Exception ex)
            {
                // Any failure here, the missing key included, is only logged; construction goes on
                // with default values.
                Log.LogInfo(LogLevel.Error,"ERROR unexpected error opening the Webmon registry key {0}, {1}",ex.Message,ex.StackTrace);
            }
            // This is still relative to the data folder; one of the branches below makes it
            // absolute.
            configFilePath = Path.Combine(Constants.DataFolder, this.CONFIG_FILE_NAME);

            userPagesPath = Path.Combine(Constants.WebUIFolder, Constants.UserPagesFolder);

            // Without a Path registry value, the config, user pages and log-data watcher all
            // resolve under the process's current directory.
            if (String.IsNullOrEmpty(runnningPath))
            {
                configChangeDetector.Path = Path.Combine(Environment.CurrentDirectory, Constants.DataFolder);
                configFilePath = Path.Combine(System.Environment.CurrentDirectory, configFilePath);
                userPagesPath = Path.Combine(System.Environment.CurrentDirectory, userPagesPath);
                // This folder is also used by Run as the base for the default HttpCache folder and
                // as the WPAD folder.
                logDataChangeDetector.Path = System.Environment.CurrentDirectory + Path.DirectorySeparatorChar;
            }
            else
            {
                configChangeDetector.Path = Path.Combine(runnningPath,Constants.DataFolder);
                configFilePath = Path.Combine(runnningPath, configFilePath);
                userPagesPath = Path.Combine(runnningPath, userPagesPath);
                logDataChangeDetector.Path = runnningPath;
                Log.LogInfo(LogLevel.Info,"Got running path {0}",runnningPath);
            }

            errorMessageWindow.InitializeWatcher(userPagesPath);

            Log.LogInfo(LogLevel.Info,"Current config dir {0}",configChangeDetector.Path);

            // Only Changed is handled; one save can raise several events, and the handler uses the
            // content hash so repeated events don't restart the proxy.
            configChangeDetector.Filter = this.CONFIG_FILE_NAME;
            configChangeDetector.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            configChangeDetector.Changed += configChangeDetector_Changed;
            configChangeDetector.EnableRaisingEvents = true;

            // The data log is on while the file named by the ProxyMonitorLogDataFileName setting
            // stands in the running folder.
            logDataChangeDetector.Filter = this.LOG_DATA_FILE_NAME;
            // Only creation and deletion matter, because the handler checks only whether the file
            // exists.
            logDataChangeDetector.Created += logDataChangeDetector_Changed;
            logDataChangeDetector.Deleted += logDataChangeDetector_Changed;
            logDataChangeDetector.EnableRaisingEvents = true;
            // Called directly once so the data-log flag matches the folder before any event
            // arrives; the handler ignores its arguments.
            logDataChangeDetector_Changed(null, null);

            // Performs the first load: configMD5 is empty, so any readable file leads to Run, and
            // Inactivate returns at once because no listener exists yet.
            configChangeDetector_Changed(null, null);
            Log.LogInfoID(LogLevel.Info, "", "ProxyMonitor created");
        }

        /// <summary>
        /// Runs on its own thread, sleeping the given number of minutes before it enables extended
        /// logging.
        /// </summary>
        private void ActivateLog(object delayTime)
        {
            var time = (int)delayTime;
            Thread.Sleep(time * 60000);
            Log.SetExtendedLogging(true);
            logActivator.Abort();
            logActivator = null;
        }

        /// <summary>
        /// Every 2 seconds, collects sessions idle longer than CLIENT_SESSION_TIMEOUT under the
        /// table lock, then stops them after releasing it. Because of this, any removal through
        /// HTTPSessionEnds cannot change the table while it is being enumerated.
        /// </summary>
        private void SessionGarbageCollector()
        {
            Log.LogInfo(LogLevel.Info,"Starting the collecting thread");
            try
            {
                while (true)
                {
                    var liberateList = new List<HTTPClientSession>();
                    lock (sessionList)
                    {
                        // Any client completed command before timeout hour?
                        foreach (HTTPClientSession session in sessionList.Values)
                        {
                            // For example, with a 10 minute timeout, a session whose last
                            // completed operation was 11 minutes ago is collected and one at 9
                            // minutes is kept.
                            if (session != null && (DateTime.Now - session.LastCompletedClientOperation > CLIENT_SESSION_TIMEOUT))
                            {
                                Log.LogInfo(LogLevel.Info,"Collecting session {0}..",session.sessionID);
                                liberateList.Add(session);
                            }
                        }
                    }

                    //Stop the Session
                    foreach (HTTPClientSession session in liberateList)
                    {
                        session.StopSession();
                    }

                    // Because of this 2 second period, a session can outlive the timeout by about
                    // 2 seconds.
                    System.Threading.Thread.Sleep(2000);
                }
            }
            catch (Exception e)
            {
                // Inactivate's Abort ends the loop through ThreadAbortException; any other
                // exception also ends it, and Run starts a new collector only after Inactivate has
                // set gcThread to null.
                if (e.GetType() == typeof(ThreadAbortException))
                {
                    Log.LogInfo(LogLevel.Info,"Stopping the collecting thread");
                }
                else
                {
                    Log.LogInfo(LogLevel.Error,"Unexpected error checking sessions to remove {0}" , e.Message);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when the file could not be read; the change handler treats empty
        /// as "keep the current configuration". An IOException waits 50 ms and retries, up to 5
        /// attempts in total; any other exception stops retrying at once.
        /// </summary>
        private string GetConfigFileMD5()
        {
            string configFileMD5 = string.Empty;
            byte[] content = null;
            bool shouldRetryLoad = true;
            var retriesCount = 0;
            bool loadSucceeded = false;

            // Ends either when a load succeeds or when TryLoadConfigFileContent clears
            // shouldRetryLoad after a non-IO error.
            while ((retriesCount < ProxyMonitor.maximumLoadRetries) && (shouldRetryLoad == true))
            {
                retriesCount++;

                //Attempt to load the configuration file content
                if ((loadSucceeded = TryLoadConfigFileContent((short) retriesCount, ref shouldRetryLoad, ref content)) == true)
                {
                    break;
                }
            }

            if (loadSucceeded == true)
            {
                var md5Provider = new MD5CryptoServiceProvider();
                byte[] md5Hash = md5Provider.ComputeHash(content);
                // The hash bytes become a string only so they can be compared with configMD5 in
                // the change handler.
                configFileMD5 = Encoding.UTF8.GetString(md5Hash);
            }

            return configFileMD5;
        }

        /// <summary>
        /// Fills content and returns true on success; shouldRetryLoad tells the caller whether
        /// another attempt makes sense.
        /// </summary>
        private bool TryLoadConfigFileContent(short retryCount, ref bool shouldRetryLoad, ref byte[] content)
        {
            try
            {
                // Opening with FileShare.Read fails with an IOException while another process
                // holds the file open for writing, which is the case the retry loop waits out.
                using (var file = new FileStream(configFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // The whole file is read and hashed.
                    content = new byte[file.Length];
                    file.Read(content, 0, content.Length);
                    shouldRetryLoad = false;
                }
            }
            catch (IOException ioException)
            {
                Thread.Sleep(50);
                shouldRetryLoad = true;
                // Only the final attempt's IOException is logged, so short-lived locks during a
                // save leave no error in the log.
                if (retryCount == ProxyMonitor.maximumLoadRetries)
                    Log.LogInfo(LogLevel.Error,"IOException while loading proxy configuration file: {0}", ioException);
                return false;
            }
            catch (Exception exception)
            {
                // Errors that are not IOException, such as UnauthorizedAccessException, are not
                // retried.
                shouldRetryLoad = false;
                Log.LogInfo(LogLevel.Error,"Error while loading proxy configuration file: {0}", exception);
                return false;
            }

            return true;
        }

        private void logDataChangeDetector_Changed(object sender, FileSystemEventArgs e)
        {
            // Only the file's presence matters; its content is never read.
            Log.enableLogData = File.Exists(Path.Combine(logDataChangeDetector.Path, this.LOG_DATA_FILE_NAME));
            Log.LogInfo(LogLevel.Info, "Data logging is {0}", Log.enableLogData ? "on" : "off");
        }

        // When the config file has changed, reset the server
        private void configChangeDetector_Changed(object sender, FileSystemEventArgs e)
        {
            // e is null when the constructor calls this directly, so the change type is logged as
            // empty.
            Log.LogInfo(LogLevel.Info,"Change in config detected...{0}",e!=null?e.ChangeType.ToString() : "");
            string newMD5;
            // Serializes overlapping watcher events and shares its lock with Inactivate, which
            // takes the same lock again on this thread.
            lock (this)
            {
                try
                {
                    newMD5 = this.GetConfigFileMD5();

                    // An empty hash means the file couldn't be read, and an equal hash means the
                    // content is unchanged; in both cases the running configuration stays.
                    if ((newMD5 != string.Empty) && (newMD5 != configMD5))
                    {
                        Log.LogInfo(LogLevel.Info,"Resetting configuration...");

                        Inactivate();

                        // Run binds the listeners again only after this half-second pause
                        // following the stop.
                        Thread.Sleep(500);
                        
                        Log.LogInfo(LogLevel.Info, "Proxy stopped");

                        // The hash is stored before Run, so if Run fails on this content, further
                        // events for the same content are ignored until the file actually changes.
                        this.configMD5 = newMD5;
                        Log.LogInfo(LogLevel.Info, "1");
                        this.Run();
                        Log.LogInfo(LogLevel.Info, "Proxy restarted");
                    }
                }
                catch (Exception ex)
                {
                    Log.LogInfo(LogLevel.Error,"WARNING: error processing config file  {0}, {1}",ex.Message,ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Loads the configuration and starts every component it enables; returns false when no
        /// configuration is available or an unexpected error occurs.
        /// </summary>
        protected bool Run()
        {
            FileStream configFileStream = null;

            try
            {
                Log.LogInfo(LogLevel.Info,"Checking file {0}", configFilePath);

                try
                {
                    proxyConfiguration = ProxyConfiguration.DeserializeConfiguration(configFilePath);
                }
                catch (Exception e)
                {
                    Log.LogInfo(LogLevel.Error,"ERROR: unexpected error reading new settings from file" +
                        " and Proxy will use the previous settings. Error info: {0}, {1}",e.Message,e.StackTrace);
                }

                    // This is null only if no configuration has ever loaded, or if the
                    // deserializer returned null.
                    if (proxyConfiguration == null)
                    {
                        Log.LogInfo(LogLevel.Error,"ERROR: Configuration cannot be read. Proxy cannot start - waiting for valid data to be available in the configuration file");
                        return false;
                    }

                    // With no cache path configured, the cache goes into an HttpCache folder under
                    // the running folder.
                    if (string.IsNullOrEmpty(proxyConfiguration.ProxyCachePath))
                        proxyConfiguration.ProxyCachePath = Path.Combine(logDataChangeDetector.Path, "HttpCache");

                    if (proxyConfiguration.IsCacheActive)
                    {
                        // The cache socket is closed before new settings are applied, so a restart
                        // doesn't keep the previous cache configuration.
                        CacheSocket.CloseSocket();
                        CacheSocket.SetConfiguration(proxyConfiguration.ProxyCachePath, proxyConfiguration.MaxCacheSizeKb, proxyConfiguration.CacheWhiteList);
                    }

                    // The certificate manager is needed only for HTTPS inspection or transparent
                    // authentication, and is initialized with the configured CA certificate.
                    if (proxyConfiguration.EnableHTTPSInspection || proxyConfiguration.IsTransparentAuthEnabled)
                    {
                        // When the debug registry value is set, the certificate manager also writes its own log file
                        if (debugValue > 0)
                        {
                            LandeTroCertificateManager.CertificateManager.Initialize(proxyConfiguration.RawCACertificate, new LandeTroCertificateManager.CryptoAPIUtility(), new LandeTroCertificateManager.InMemoryCache(), logPath, "certmngrlog.txt");
                        }
                        else
                            LandeTroCertificateManager.CertificateManager.Initialize(proxyConfiguration.RawCACertificate, new LandeTroCertificateManager.CryptoAPIUtility(), new LandeTroCertificateManager.InMemoryCache());
                    }

                    // Inactivate clears gcThread, so each stop and run cycle gets exactly one
                    // collector.
                    if (gcThread == null)
                    {
                        gcThread = new Thread(SessionGarbageCollector);
                        gcThread.Start();
                    }

                    if (proxyConfiguration.AuthenticationType == AuthenticationType.NEGOTIATE
                        || proxyConfiguration.TransparentAuthenticationType == AuthenticationType.NEGOTIATE)
                    {
                        Log.LogInfo(LogLevel.Info,"Nego auth");
                        NegotiateAuthenticator.InitializeAuthenticator();
                        if (SocketOrientedAuthenticationRequested == true)
                            Log.LogInfo(LogLevel.Info, "Optimized authentication feature INACTIVE");
                        else
                        {
                            Log.LogInfo(LogLevel.Info, "Optimized authentication feature ACTIVE");
                            // The seconds value is turned into ticks, e.g. 300 *
                            // TimeSpan.TicksPerSecond (10,000,000) gives a 5 minute inactivity
                            // period.
                            AuthenticatedUsersCache = new AuthenticatedUsersCache(new TimeSpan(proxyConfiguration.AuthenticationCacheInactiveUsersRemovalSec * TimeSpan.TicksPerSecond));
                        }
                    }

                    if (proxyConfiguration.IsTransparentAuthEnabled)
                    {
                            TransparentProxyAuthenticatedUsersCache = new AuthenticatedUsersCache(new TimeSpan(proxyConfiguration.AuthenticationCacheInactiveUsersRemovalSec * TimeSpan.TicksPerSecond));
                    }

                    Log.LogInfo(LogLevel.Info,"Authentication type is {0}", proxyConfiguration.AuthenticationType);
                    Log.LogInfo(LogLevel.Info, "Transparent Authentication type is {0}", proxyConfiguration.TransparentAuthenticationType);

                    Log.LogInfo(LogLevel.Info,"WaitForClientConfirmationBeforeSendingMoreData is {0}, Timeout = {1}", ProxyEngine.Properties.Settings.Default.waitForClientConfirmationBeforeSendingMoreData,
                        ProxyEngine.Properties.Settings.Default.timeToWaitForClientConfirmationBeforeSendingMoreData);

                    // StartListeners creates only listeners that are null, and after Inactivate
                    // all of them are.
                    StartListeners(proxyConfiguration);

                    // Setup the WPAD service
                    if (proxyConfiguration.UseWPADService)
                    {
                        // Inactivate sets wpadServer to null, so a restart normally builds a new
                        // one; otherwise only its port is updated.
                        if (wpadServer == null)
                        {
                            // An empty log path falls back to the drive root, and trailing
                            // backslashes are trimmed, e.g. "C:\Logs\" becomes "C:\Logs".
                            if (logPath.Length == 0)
                                logPath = @"C:";
                            logPath = logPath.TrimEnd('\\');
                            try
                            {
                                // When Log is not initialized, an empty log folder is passed so
                                // the WPAD service writes no log of its own.
                                wpadServer = ( !Log.IsInitialized) ? new WPADWrapper(proxyConfiguration.PortNumber, proxyConfiguration.UseProxyAsIP, logDataChangeDetector.Path, "") : new WPADWrapper(proxyConfiguration.PortNumber, proxyConfiguration.UseProxyAsIP, logDataChangeDetector.Path, logPath);
                            }
                            catch (Exception e)
                            {
                                Log.LogInfo(LogLevel.Warning, "ERROR: cannot start remoting WPAD service, creating local one. Error: {0}",e.Message);
                                wpadServer = new WPADSetup(proxyConfiguration.PortNumber, proxyConfiguration.UseProxyAsIP, logDataChangeDetector.Path, logPath);
                            }
                        }
                        else
                            wpadServer.localPort = proxyConfiguration.PortNumber;
                    }

                    Log.LogInfo(LogLevel.Info,"Successfully reset config");
            }
            catch (Exception exc)
            {
                Log.LogInfo(LogLevel.Error,"ERROR: unexpected error resetting config from file {0}, {1}",exc.Message,exc.StackTrace);
                if (configFileStream != null)
                    configFileStream.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts the main listener, the transparent listener when enabled, and a loopback
        /// listener; each one is created only if its field is null.
        /// </summary>
        private void StartListeners(ProxyConfiguration configuration)
        {

            IPAddress listenerIP;
            // A ProxyInterface that isn't an IP literal, an empty one included, makes the
            // listeners bind to every interface.
            listenerIP = IPAddress.TryParse(configuration.ProxyInterface, out listenerIP)
                ? listenerIP
                : IPAddress.Any;

            if (masterHTTPListener == null)
            {
                masterHTTPListener = new MasterListener(listenerIP , configuration.PortNumber, false);
                masterHTTPListener.SessionBegins += OnHTTPSessionBegins;

                // A failure to listen is only logged; Run still reports success.
                if (!masterHTTPListener.StartListening())
                {
                    Log.LogInfo(LogLevel.Error,"ERROR: error starting listening on HTTP listener ");
                }
            }

            if ((masterTransparentHTTPListener == null) && (configuration.IsTransparentProxyActive))
            {
                masterTransparentHTTPListener = new MasterListener(listenerIP, configuration.TransparentProxyPort, true);
                masterTransparentHTTPListener.SessionBegins += OnHTTPSessionBegins;

                if (!masterTransparentHTTPListener.StartListening())
                {
                    Log.LogInfo(LogLevel.Error,"ERROR: error starting listening on Transparent HTTP listener ");
                }
            }

            if (masterHTTPListenerLocal == null)
            {
                if (configuration.ProxyInterface != "127.0.0.1" && configuration.ProxyInterface != "0.0.0.0")
                {
                    masterHTTPListenerLocal = new MasterListener(IPAddress.Loopback, configuration.PortNumber, false);
                    Log.LogInfoID(LogLevel.Info, "MONITOR", "Created LOCAL listener for 127.0.0.1:{0}", configuration.PortNumber);
                }

                if (masterHTTPListenerLocal != null)
                {
                    masterHTTPListenerLocal.SessionBegins += OnHTTPSessionBegins;

                    if (!masterHTTPListenerLocal.StartListening())
                    {
                        Log.LogInfo(LogLevel.Error,"ERROR: error starting listening on HTTP listener LOCAL");
                    }
                }
            }
        }

        /// <summary>
        /// Handler for a session's SessionClosing event: removes the session by ID and unsubscribes
        /// itself; any other argument only leads to the count being logged.
        /// </summary>
        protected void HTTPSessionEnds(object session)
        {
            if (session != null && session is HTTPClientSession)
            {
                var thisSession = session as HTTPClientSession;

                lock (sessionList)
                {
                    sessionList.Remove(thisSession.sessionID);
                }

                thisSession.SessionClosing -= HTTPSessionEnds;
            }

            Log.LogInfo(LogLevel.Info,"Number of sessions remaining in the main list: {0}" , sessionList.Count);
        }

        /// <summary>
        /// Called for each accepted socket. The session is added to the table and subscribed before
        /// StartProcessingData, so a session that closes at once still finds its entry to remove; a
        /// duplicate session ID makes Hashtable.Add throw.
        /// </summary>
        protected void OnHTTPSessionBegins(Socket socket, bool isTransparentMode)
        {
            HTTPClientSession thisSession = sessionFactory.CreateSession(socket, isTransparentMode);

            lock (sessionList)
            {
                sessionList.Add(thisSession.sessionID, thisSession);
            }

            thisSession.SessionClosing += HTTPSessionEnds;
            thisSession.StartProcessingData();
            Log.LogInfo(LogLevel.Info,"Number of sessions in the main list: {0}" ,sessionList.Count);
        }

        // When called, ALL active session are terminated asynchronously - all open sockets are closed
        protected void StopAllSessions()
        {
            // The table is copied under the lock and the sessions are stopped outside it, so
            // removals triggered by stopping don't change the table during enumeration.
            List<HTTPClientSession> liberateList = new List<HTTPClientSession>();

            lock (sessionList)
            {
                foreach (HTTPClientSession hc in sessionList.Values)
                {
                    liberateList.Add(hc);
                }
            }

            foreach (HTTPClientSession hc in liberateList)
            {
                hc.StopSession();
            }

            liberateList.Clear();
        }

        /// <summary>
        /// Does nothing when no main listener exists, so calling it repeatedly or before the first
        /// Run is harmless. Listeners stop before the sessions do, so no new session arrives while
        /// the existing ones are being stopped.
        /// </summary>
        public void Inactivate() // This function cuts all active socket communications - resets to default
        {
            lock (this)
            {
                if (masterHTTPListener == null)
                    return;

                Log.LogInfo(LogLevel.Info,"Stopping proxy...");

                if (wpadServer != null)
                {
                    try
                    {
                        wpadServer.StopProcessingMessages();
                    }
                    catch (Exception e)
                    {
                        Log.LogInfo(LogLevel.Warning,"ERROR: Cannot stop wpad server: {0}", e.Message);
                    }
                    wpadServer = null;
                }
                Log.LogInfo(LogLevel.Info,"Stopped WPAD server, stopping http engine...");

                StopListeners();

                if (gcThread != null)
                {
                    gcThread.Abort();
                    gcThread = null;
                }

                if (AuthenticatedUsersCache!=null)
                {
                    AuthenticatedUsersCache.Terminate();
                    AuthenticatedUsersCache = null;
                }
                if (TransparentProxyAuthenticatedUsersCache != null)
                {
                    TransparentProxyAuthenticatedUsersCache.Terminate();
                    TransparentProxyAuthenticatedUsersCache = null;
                }

                // A main listener exists only after Run has loaded a configuration, so
                // proxyConfiguration is set at this point.
                if (proxyConfiguration.IsCacheActive)
                    CacheSocket.CloseSocket();

                StopAllSessions();

                CertificateManager.ClearCache();
                
                Log.LogInfo(LogLevel.Info,"Stopped HTTP engine");
                // Forces a full collection, then waits a second before logging how many sessions
                // are still in the table, since sessions stop asynchronously.
                GC.Collect(2);
                System.Threading.Thread.Sleep(1000);
                Log.LogInfo(LogLevel.Info,"..Still Running sessions: {0}",sessionList.Count);
            }
        }

        /// <summary>
        /// Expects masterHTTPListener to be non-null, which Inactivate checks before calling this.
        /// </summary>
        private void StopListeners()
        {
            masterHTTPListener.StopListening();
            masterHTTPListener = null;

            if (masterTransparentHTTPListener != null)
            {
                masterTransparentHTTPListener.StopListening();
                masterTransparentHTTPListener = null;
            }

            if (masterHTTPListenerLocal != null)
            {
                masterHTTPListenerLocal.StopListening();
                masterHTTPListenerLocal = null;
            }
        }

        /// <summary>
        /// Config events are disabled first so a file change cannot restart the proxy during or
        /// after shutdown; the static web filter is disposed last.
        /// </summary>
        public void Stop()
        {
            configChangeDetector.EnableRaisingEvents = false;
            Inactivate();
            ProxyMonitor.webFilter.Dispose();
            Log.LogInfo(LogLevel.Info,"Proxy completly terminated.");
        }
    }
}
