/*
 * Lazily creates a singleton that holds a WCF net.tcp client to an RSS message service and polls
 * it on a background thread, caching the latest result keyed by security symbol. Initialize stores
 * the core server and days-back value, then starts the thread. The thread reconnects whenever
 * State is not Active or the channel is not Opened. It fetches every 2 s and waits 60 s after a
 * connect or fetch failure. It ends for good on a protocol or action mismatch.
 * GetSymbolMessagesData reads the cache under a lock and merges a security's entry with its
 * issuer's entry. Stop aborts the thread and the channel.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Lanralin.Message;
using SCG = System.Collections.Generic;

namespace Lanralin.Core
{
    public class MessageServiceManager
    {
        private static MessageServiceManager m_Instance;

        public static MessageServiceManager Instance
        {
            get
            {
                // Created on first access; every later caller gets the same instance.
                if (m_Instance == null)
                {
                    m_Instance = new MessageServiceManager();
                }
                return m_Instance;
            }
        }

        public ICoreServer CoreServ { get; private set; }
        /// <summary>
        /// Written by the polling thread and Stop. Read by GetSymbolMessagesData and by the
        /// provider's status report.
        /// </summary>
        public AceMessagesManagerState State { get; private set; }

        private MessageServiceClient m_ServiceClient;
        private Thread m_UpdThread;
        private int m_DaysBack;

        public void Initialize(ICoreServer core, int daysBack)
        {
            CoreServ = core;
            m_DaysBack = daysBack;
            InitUpdateThread();
        }

        private void InitUpdateThread()
        {
            // Aborts any earlier polling thread before starting a new one, so repeated Initialize
            // calls leave one poller.
            if (m_UpdThread != null)
                m_UpdThread.Abort();

            m_UpdThread = new Thread(DoGetUpdates);
            // A background thread, so it does not keep the process alive on shutdown.
            m_UpdThread.IsBackground = true;
            m_UpdThread.Name = "AceMessagesManagerThread";
            m_UpdThread.Start();
        }

        private void DoGetUpdates()
        {
            int updateInterval = UpdateInterval;

            while (true)
            {
                // Reconnects on the first pass (State starts Disconnected) and after any failure
                // has set Disconnected or closed the channel.
                if (State != AceMessagesManagerState.Active || m_ServiceClient == null ||
                    m_ServiceClient.State != CommunicationState.Opened)
                {
                    State = AceMessagesManagerState.Disconnected;

                    // Aborts the old client before InitWcfService replaces it.
                    if (m_ServiceClient != null)
                        m_ServiceClient.Abort();

                    if (!InitWcfService())
                    {
                        Logger.WriteError("AceMessagesManager: fail to initialize RSS service");

                        // The event starts unsignalled and is never Set in this class, so this
                        // acts as a 60000 ms sleep before retrying.
                        m_DoGetUpdatesWait.WaitOne(m_OnErrorInterval);
                        continue;
                    }

                    State = AceMessagesManagerState.Active;
                    Logger.WriteInfo("AceMessagesManager: Initialized ok - state = {0}", State);
                }

                // Reset to 2000 ms each pass, so an earlier error wait is not reused.
                updateInterval = UpdateInterval;
                LanralinSecurityMessageResult results;
                try
                {
                    // The whole result replaces the cache; nothing is merged with the previous
                    // fetch.
                    results = m_ServiceClient.GetSecuritiesWithMessages(0, m_DaysBack);
                    UpdateItemsData(results);
                }
                catch (Exception e)
                {
                    Logger.WriteException(e, "AceMessagesManager: fail to get 'securities with message' list");
                    // A contract mismatch ends the loop and the thread. State stays NonFuctional,
                    // so lookups fail until Initialize starts a new thread.
                    if (e is ProtocolException || e is ActionNotSupportedException)
                    {
                        Logger.WriteError("AceMessagesManager: Client Server versions Not Match - stop getting data");
                        State = AceMessagesManagerState.NonFuctional;
                        break;
                    }

                    // Other failures mark Disconnected, so the next pass rebuilds the client after
                    // the 60 s wait.
                    State = AceMessagesManagerState.Disconnected;
                    updateInterval = m_OnErrorInterval;
                }

              
                try
                {
                    m_DoGetUpdatesWait.WaitOne(updateInterval);
                }
                catch (Exception ex)
                {
                    Logger.WriteException(ex);
                }
            }

        }

        public void Stop()
        {
            // Aborts the thread, then the client. State becomes Disconnected only if a client
            // exists.
            if (m_UpdThread != null)
                m_UpdThread.Abort();

            if (m_ServiceClient != null)
            {
                m_ServiceClient.Abort();
                State = AceMessagesManagerState.Disconnected;
            }
        }

        private int UpdateInterval = 2000;
        private int m_OnErrorInterval = 60000;
        private AutoResetEvent m_DoGetUpdatesWait = new AutoResetEvent(false);
        private string m_RssUrl = String.Empty;


        private bool InitWcfService()
        {
            // A missing or empty property returns false, and the loop retries after 60 s.
            m_RssUrl = CoreServ.GetCoreProperty("RssServiceUrl");

            if (string.IsNullOrEmpty(m_RssUrl))
                return false;

            string serviceUrl = "net.tcp://" + m_RssUrl + "/Lanralin/Rss/Mesg";

            EndpointAddress address;
            NetTcpBinding lanralinBinding;
            try
            {
                address = new EndpointAddress(serviceUrl);
                // No transport security and no reliable session. Buffer, message and string limits
                // are raised to Int32.MaxValue so large result sets are not rejected.
                lanralinBinding = new NetTcpBinding(SecurityMode.None, false) {MaxBufferSize = Int32.MaxValue, MaxReceivedMessageSize = Int32.MaxValue};
                lanralinBinding.ReaderQuotas.MaxStringContentLength = Int32.MaxValue;
                Logger.WriteInfo("Try open channel to LanralinRssServer: {0} ", address.Uri.AbsoluteUri);
                m_ServiceClient = new MessageServiceClient(lanralinBinding, address);

                foreach (OperationDescription oper in m_ServiceClient.Endpoint.Contract.Operations)
                {
                    // Raises the serializer's object-graph item limit for each contract operation.
                    oper.Behaviors.Find<DataContractSerializerOperationBehavior>().MaxItemsInObjectGraph = int.MaxValue;
                }
                // Any failure while building or opening the channel is logged and returns false.
                m_ServiceClient.Open();

                Logger.WriteInfo("Connected successfully");

                return true;
            }
            catch (Exception e)
            {
                Logger.WriteException(e, "Init Message Service: Failed to load Rss Service");
                return false;
            }
        }

        private void UpdateItemsData(LanralinSecurityMessageResult res)
        {
            // Swaps the cache under the same instance lock that GetMessagesData uses.
            lock (this)
            {
                m_LanralinSecurityMessageResult = res;
            }
        }

        private LanralinSecurityMessageResult m_LanralinSecurityMessageResult;

        public LanralinSeurityMessage GetSymbolMessagesData(string symbol, out string err)
        {
            // When not Active, returns null with a "!error!NAR!" error even if a cached result
            // exists.
            if (State != AceMessagesManagerState.Active)
            {
                err = String.Format(@"!error!NAR!{0}", "RSS Server not available");
                return null;
            }

            LanralinSeurityMessage result = GetMessagesData(symbol, out err);
            LanralinSeurityMessage issuerResult = null;
            // Asks the core server for the symbol's "issuer_num" field. Its string form is looked
            // up in the same dictionary, adding issuer-level messages to the security's own. The
            // issuer lookup error is ignored.
            object issuerNum = CoreServ.GetData(String.Empty, symbol, "issuer_num", null);
            if (issuerNum != null)
            {
                string issuerErr = null;
                issuerResult = GetMessagesData(issuerNum.ToString(), out issuerErr);
            }
            LanralinSeurityMessage mergedResult = MergeLanralinSecurityMessage(symbol, result, issuerResult);

            // Null when neither entry was found or their counts sum to 0.
            if (mergedResult == null)
            {
                err = CoreResult.NotFound.ToString();
                return null;
            }

            // The provider treats an empty err as success.
            err = String.Empty;
            return mergedResult;
        }

        private LanralinSeurityMessage GetMessagesData(string symbol, out string err)
        {
            lock (this)
            {
                LanralinSeurityMessage res;
                // The cache is null until the first successful fetch, which yields NotFound.
                if (m_LanralinSecurityMessageResult != null &&
                    m_LanralinSecurityMessageResult.SecuritysInfo != null &&
                    m_LanralinSecurityMessageResult.SecuritysInfo.TryGetValue(symbol, out res))
                {
                    err = null;
                    return res;
                }
            }

            // Reached when there is no cache, no SecuritysInfo or no entry for the key.
            err = CoreResult.NotFound.ToString();
            return null;
        }

        private static LanralinSeurityMessage MergeLanralinSecurityMessage(string symbol, LanralinSeurityMessage asm1,
                                                                 LanralinSeurityMessage asm2)
        {
            // Example: a security with Count 2 and ids [5,7] plus an issuer with Count 1 and ids
            // [9] gives Count 3 and ids [5,7,9]. Count is the sum of the Count properties, not the
            // length of the id list.
            if (asm1 == null && asm2 == null)
                return null;

            LanralinSeurityMessage result = new LanralinSeurityMessage();
            result.MessageIds = new SCG.List<int>();
            result.Symbol = symbol;
            int count = 0;

            if (asm1 != null)
            {
                count = count + asm1.Count;
                result.MessageIds.AddRange(asm1.MessageIds);
            }
            if (asm2 != null)
            {
                count = count + asm2.Count;
                result.MessageIds.AddRange(asm2.MessageIds);
            }

            result.Count = count;
            // A zero total is treated as no messages.
            return count > 0 ? result : null;
        }
    }

    public enum AceMessagesManagerState
    {
        /// <summary>
        /// Value 0 is the default, so a new manager starts Disconnected.
        /// </summary>
        Disconnected = 0,
        Active,
        NonFuctional,
    } ;
}
