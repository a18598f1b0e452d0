/*
 * Tests ItemMessagesProvider against an in-memory CoreServer and a real net.tcp message service
 * that answers from a temporary messages file. xUnit builds a new instance of the class for each
 * test, so every test starts with a fresh core, provider and file, and Dispose cleans them up.
 * StartWithRssServer writes the file, opens the service on a free local port, hands that address
 * to the core and only then initializes the provider. The two tests that call Initialize directly
 * set no address at all. Answers arrive from background polling, so assertions on them go through
 * WaitFor.
 */
#region

using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using System.Xml;
using Lanralin;
using Lanralin.Core;
using Lanralin.Rss;
using Xunit;

#endregion

namespace ItemMessagesProvider.Tests
{
    // MessageServiceManager is one per process: every test that starts it stays in this class.
    public class ItemMessagesProviderTests : IDisposable
    {
        private CoreServer m_Core = new CoreServer();
        private Lanralin.Core.ItemMessagesProvider m_Provider = new Lanralin.Core.ItemMessagesProvider();
        private ServiceHost m_RssHost;
        private string m_MessagesFile = Path.GetTempFileName();
        /// <summary>
        /// Each "TODAY" placeholder in a test's messages is replaced with this date, so every
        /// message carries the current date.
        /// </summary>
        private static string Today = DateTime.Today.ToString("yyyy-MM-dd");

        public void Dispose()
        {
            m_Provider.Close();
            // The host is null in tests that never start the message service. Abort shuts it down
            // at once instead of waiting for open sessions.
            if (m_RssHost != null)
                m_RssHost.Abort();
            File.Delete(m_MessagesFile);
        }

        private void StartWithRssServer(string messages)
        {
            File.WriteAllText(m_MessagesFile, messages.Replace("TODAY", Today));
            // A listener on port 0 makes the system pick a free port. It is stopped right away so
            // the service host can bind that same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string address = "localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            m_RssHost = RssServer.Open(address, m_MessagesFile);
            // The core gets only host:port. RssServer.Open builds the full net.tcp URL with its
            // path from this string.
            m_Core.SetCoreProperty("RssServiceUrl", address);
            m_Provider.Initialize(m_Core);
            // If Active is never reached within WaitFor's limit, the test fails and reports the
            // last state it saw.
            Assert.True(WaitFor(() => State() == "Active"), "state " + State());
        }

        private string State()
        {
            return m_Provider.GetStatus("", new XmlDocument()).GetAttribute("RSSServerState");
        }

        private object Get(string symbol, string field)
        {
            return m_Provider.GetData("", new Item { Symbol = symbol }, new Field { Symbol = field });
        }

        /// <summary>
        /// The condition is checked up to 100 times, 100 ms apart (about 10 s). It is then
        /// evaluated once more, so a condition that turns true during the last sleep still passes.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public void InitializeDefinesTheTwoFields()
        {
            m_Provider.Initialize(m_Core);

            // Assert.Equal compares the sequences in order, so the provider must list count first
            // and ids second.
            Assert.Equal(new[] { "itemmesgscount", "itemmesgsids" }, m_Provider.GetAllFields("").ConvertAll(fi => fi.Symbol));
            Assert.Equal(typeof(int), ((FieldInfo)m_Provider.GetFieldInfo("", new Field { Symbol = "itemmesgscount" })).DataType);
            // The field is asked for in mixed case, so lookup by symbol is expected to ignore
            // case.
            Assert.Equal(typeof(string), ((FieldInfo)m_Provider.GetFieldInfo("", new Field { Symbol = "ItemMesgsIds" })).DataType);
            Assert.Null(m_Provider.GetFieldInfo("", new Field { Symbol = "nosuchfield" }));
        }

        [Fact]
        public void GetDataRejectsBadRequestsAndAnswersNotAvailableWithoutRssServer()
        {
            m_Provider.Initialize(m_Core);

            // A missing item or field symbol should give InvalidParameters. An unknown field
            // should give NotFound, and a known field with no service behind it should give
            // NotAvailable.
            Assert.Equal(CoreResult.InvalidParameters, m_Provider.GetData("", new Item(), new Field { Symbol = "itemmesgscount" }));
            Assert.Equal(CoreResult.InvalidParameters, m_Provider.GetData("", new Item { Symbol = "TEVA" }, new Field()));
            Assert.Equal(CoreResult.NotFound, Get("TEVA", "nosuchfield"));
            Assert.Equal(CoreResult.NotAvailable, Get("TEVA", "itemmesgscount"));
            Assert.Equal("Disconnected", State());
        }

        [Fact]
        public void GetDataMergesItemAndIssuerMessagesAndFollowsTheFile()
        {
            // Worked case: the item's issuer_num is 629. Message 1 names the item, message 2 names
            // 629 and message 3 names another symbol. The item should count 2 with ids 1,2, the
            // other symbol should count 1, and a symbol with no messages should give NotAvailable
            // rather than 0.
            m_Core.SetData("TEVA", "issuer_num", 629);
            StartWithRssServer("1,TODAY,TEVA\n2,TODAY,629\n3,TODAY,LUMI\n");

            Assert.True(WaitFor(() => Equals(Get("TEVA", "itemmesgscount"), 2)));
            Assert.Equal(new[] { 1, 2 }, Get("TEVA", "itemmesgsids"));
            Assert.Equal(1, Get("LUMI", "itemmesgscount"));
            Assert.Equal(CoreResult.NotAvailable, Get("POLI", "itemmesgscount"));

            // Message 4 for issuer 629 is appended while everything runs. A later poll must raise
            // the count to 3 with ids 1,2,4 in that order.
            File.AppendAllText(m_MessagesFile, "4," + Today + ",629\n");
            Assert.True(WaitFor(() => Equals(Get("TEVA", "itemmesgscount"), 3)));
            Assert.Equal(new[] { 1, 2, 4 }, Get("TEVA", "itemmesgsids"));
        }

        [Fact]
        public void CloseDisconnects()
        {
            StartWithRssServer("1,TODAY,TEVA\n");
            Assert.True(WaitFor(() => Equals(Get("TEVA", "itemmesgscount"), 1)));

            // Dispose calls Close again after this, so a second Close must not throw.
            m_Provider.Close();

            Assert.Equal("Disconnected", State());
            Assert.Equal(CoreResult.NotAvailable, Get("TEVA", "itemmesgscount"));
        }
    }
}
