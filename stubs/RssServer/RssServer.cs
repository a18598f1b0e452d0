// Stand-in for the Lanralin RSS server: hosts IMessageService over net.tcp and answers from a messages file,
// one message a line: id,yyyy-MM-dd,symbol (a security's symbol or an issuer's number).
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceModel;
using System.Threading;
using Lanralin.Message;

#endregion

namespace Lanralin.Rss
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class RssServer : IMessageService
    {
        private string m_MessagesFile;

        public RssServer(string messagesFile)
        {
            m_MessagesFile = messagesFile;
        }

        public static ServiceHost Open(string address, string messagesFile)
        {
            ServiceHost host = new ServiceHost(new RssServer(messagesFile));
            host.AddServiceEndpoint(typeof(IMessageService), new NetTcpBinding(SecurityMode.None, false),
                                    "net.tcp://" + address + "/Lanralin/Rss/Mesg");
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            ServiceHost host = Open(args[0], args[1]);
            Console.WriteLine("RSS server stand-in at {0}", host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        public LanralinSecurityMessageResult GetSecuritiesWithMessages(int fromMessageId, int daysBack)
        {
            DateTime oldest = DateTime.Today.AddDays(-daysBack);
            Dictionary<string, LanralinSeurityMessage> info = new Dictionary<string, LanralinSeurityMessage>();
            foreach (string line in File.ReadAllLines(m_MessagesFile))
            {
                string[] parts = line.Trim().Split(',');
                if (parts.Length != 3)
                    continue;

                int id = int.Parse(parts[0]);
                if (id <= fromMessageId || DateTime.ParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture) < oldest)
                    continue;

                LanralinSeurityMessage mesg;
                if (!info.TryGetValue(parts[2], out mesg))
                    info[parts[2]] = mesg = new LanralinSeurityMessage { Symbol = parts[2], MessageIds = new List<int>() };
                mesg.MessageIds.Add(id);
                mesg.Count++;
            }

            return new LanralinSecurityMessageResult { SecuritysInfo = info };
        }
    }
}
