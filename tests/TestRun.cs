namespace XMScrobbler.Tests {
    using System.Net;
    using System.Net.Sockets;
    using StandIn;

    // What the program does once at its start, done once for the whole test run, with the
    // stand-in server started on a free loopback port as the HTTP proxy.
    public static class TestRun {
        public static readonly StandInServer Server;

        static TestRun() {
            XMRadio.InitBlockedText();
            SiriusXmChannel.InitChannelDictionary();

            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Server = StandInServer.Start(port);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port + "/");
        }

        public static void Start() { }
    }
}
