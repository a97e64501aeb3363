// Stand-in for the product's other program that serves ipc://WebMonChannel: it hosts the types
// ProxyMonitor activates there (ChainedNegotiateAuthenticatorWrapper, WPADSetup) until Ctrl+C.
// Arguments: [user [password [domain]]], the default credentials of the chained NTLM client.
using System;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using RenneDor;

static class WebMonChannelHost
{
    static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            ChainedNegotiateAuthenticatorWrapper.DefaultCredentials = new NetworkCredential(args[0], args.Length > 1 ? args[1] : "", args.Length > 2 ? args[2] : Environment.MachineName);
        }
        // Under Mono the channel is a Unix socket in the temp folder, which a host that was killed leaves behind.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
        {
            File.Delete(Path.Combine(Path.GetTempPath(), "WebMonChannel"));
        }
        ChannelServices.RegisterChannel(new IpcChannel("WebMonChannel"), false);
        RemotingConfiguration.RegisterActivatedServiceType(typeof(ChainedNegotiateAuthenticatorWrapper));
        RemotingConfiguration.RegisterActivatedServiceType(typeof(WPADSetup));
        Console.WriteLine("WebMonChannel stand-in listening");
        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
    }
}
