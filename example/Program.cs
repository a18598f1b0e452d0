// Example host: loads ItemMessagesProvider as the Lanralin Core would, and prints what it answers.
#region

using System;
using System.Configuration;
using System.Threading;
using System.Xml;
using Lanralin;
using Lanralin.Core;

#endregion

namespace ExampleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The core holds only the service address from the app config. If the key is missing,
            // the property is stored as null.
            CoreServer core = new CoreServer();
            core.SetCoreProperty("RssServiceUrl", ConfigurationManager.AppSettings["RssServiceUrl"]);
            // An argument like "ABC=629" stores the string "629" as ABC's issuer_num. An argument
            // without exactly one '=' stores nothing here.
            foreach (string arg in args)
            {
                string[] parts = arg.Split('=');
                if (parts.Length == 2)
                    core.SetData(parts[0], "issuer_num", parts[1]);
            }

            ILanralinDataProvider provider = new ItemMessagesProvider();
            provider.Initialize(core);
            XmlDocument doc = new XmlDocument();
            // Polls the status every 100 ms, up to 50 times (about 5 s), until RSSServerState
            // reads "Active". If it never does, the program carries on anyway.
            for (int i = 0; i < 50 && provider.GetStatus("", doc).GetAttribute("RSSServerState") != "Active"; i++)
                Thread.Sleep(100);
            Thread.Sleep(2000); // one poll, for the first data
            Console.WriteLine(provider.GetStatus("", doc).OuterXml);

            foreach (FieldInfo fi in provider.GetAllFields(""))
                Console.WriteLine("field {0}: {1}", fi.Symbol, fi.Caption);
            foreach (string arg in args)
            {
                // Every argument is queried, including those skipped above. The symbol is the text
                // before the first '=', or the whole argument if it has none.
                Item item = new Item { Symbol = arg.Split('=')[0] };
                object count = provider.GetData("", item, new Field { Symbol = "itemmesgscount" });
                object ids = provider.GetData("", item, new Field { Symbol = "itemmesgsids" });
                // The ids are joined with commas only when they come back as an int[]. Any other
                // answer, such as a CoreResult, is printed as it is.
                Console.WriteLine("{0}: itemmesgscount {1}, itemmesgsids {2}", item.Symbol, count,
                                  ids is int[] ? string.Join(",", (int[])ids) : ids);
            }

            provider.Close();
            // The status is printed again after Close, to show the state that Close leaves behind.
            Console.WriteLine(provider.GetStatus("", doc).OuterXml);
        }
    }
}
