using Xunit;

namespace ProxyEngine.Tests
{
    public class PlainProxyTests
    {
        [Fact]
        public void GetThroughTheProxyReachesTheOrigin()
        {
            using (var origin = new Origin("hello"))
            using (var proxy = new ProxyProcess())
            {
                string[] answers = Loopback.Send(proxy.Port, "GET http://127.0.0.1:" + origin.Port + "/a HTTP/1.1\r\nHost: 127.0.0.1:" + origin.Port + "\r\n\r\n");
                Assert.Contains("hello", answers[0]);
            }
        }
    }
}
