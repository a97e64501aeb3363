using Xunit;

namespace ProxyEngine.Tests
{
    public class WpadTests
    {
        const string Wpad = "<UseWPADService>true</UseWPADService><UseProxyAsIP>true</UseProxyAsIP>";

        [Fact]
        public void WpadFileNamesTheProxyAndFollowsAReload()
        {
            using (var proxy = new ProxyProcess(Wpad))
            {
                Loopback.WaitForPort(80);
                Assert.Contains("return \"PROXY 127.0.0.1:" + proxy.Port + "\";", Loopback.Curl("http://127.0.0.1/wpad.dat"));

                int newPort = Loopback.FreePort();
                proxy.WriteConfiguration(Wpad, newPort);
                Loopback.WaitForPort(newPort);
                Loopback.WaitForPort(80);
                Assert.Contains("PROXY 127.0.0.1:" + newPort, Loopback.Curl("http://127.0.0.1/wpad.dat"));
            }
        }

        [Fact]
        public void StoppingTheProxyFreesTheWpadPort()
        {
            using (new ProxyProcess(Wpad))
                Loopback.WaitForPort(80);
            Loopback.WaitForPort(80, false);
            using (var proxy = new ProxyProcess(Wpad))
            {
                Loopback.WaitForPort(80);
                Assert.Contains("PROXY 127.0.0.1:" + proxy.Port, Loopback.Curl("http://127.0.0.1/wpad.dat"));
            }
        }
    }
}
