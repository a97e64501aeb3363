using System.IO;
using Xunit;

namespace ProxyEngine.Tests
{
    public class ProxyMonitorTests
    {
        [Fact]
        public void StartListensAndWritesItsLogs()
        {
            using (var proxy = new ProxyProcess())
            {
                Assert.True(File.Exists(Path.Combine(proxy.Folder, "Logs", "logs.txt")));
                Assert.True(File.Exists(Path.Combine(proxy.Folder, "Logs", "errorLogs.txt")));
                // This text shows the program has started and is writing to logs.txt.
                Assert.Contains("Checking file", proxy.Log());
            }
        }

        [Fact]
        public void ChangedConfigurationRestartsOnTheNewPort()
        {
            using (var proxy = new ProxyProcess())
            {
                int newPort = Loopback.FreePort();
                proxy.WriteConfiguration("", newPort);
                // Waits for the new port first, then for the old port to stop answering.
                Loopback.WaitForPort(newPort);
                Loopback.WaitForPort(proxy.Port, false);
            }
        }

        [Fact]
        public void SwitchFileTurnsTheDataLogOn()
        {
            using (var proxy = new ProxyProcess())
            {
                Loopback.Send(proxy.Port, "GET http://127.0.0.1:1/before HTTP/1.1\r\n\r\n");
                File.WriteAllText(Path.Combine(proxy.Folder, "logdata.on"), "");
                // Gives the program time to see the switch file.
                System.Threading.Thread.Sleep(1000);
                Loopback.Send(proxy.Port, "GET http://127.0.0.1:1/after HTTP/1.1\r\n\r\n");
                string data = proxy.Log("datalogs2.txt");
                Assert.Contains("/after", data);
                // Only requests made after the switch are logged.
                Assert.DoesNotContain("/before", data);
            }
        }
    }
}
