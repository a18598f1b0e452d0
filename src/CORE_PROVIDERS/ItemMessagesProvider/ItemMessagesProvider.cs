/*
 * Serves two per-item fields, a message count and a list of message ids, to a host server, reading
 * them from the cache that the MessageServiceManager singleton keeps. Initialize defines the
 * fields and starts the manager with a days-back value from app config. Close stops the manager.
 * GetData checks its input and lowercases the field symbol before lookup. It then asks the manager
 * for the merged messages of the item's symbol and maps every failure to a CoreResult code. The
 * item-info, attribute, login and notification members return null or do nothing.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Xml;
using Lanralin;
using Lanralin.Misc;
using Lanralin.Message;

#endregion

namespace Lanralin.Core
{
    public class ItemMessagesProvider : ILanralinDataProvider, ICoreNotify
    {
        //---------------------------------------------------------------------
        private string m_Name = "ItemMessagesProvider";

        /// <summary>
        /// Field definitions keyed by lowercased symbol. Initialize fills them and GetData,
        /// GetFieldInfo and GetAllFields read them.
        /// </summary>
        private Dictionary<string, FieldInfo> m_Fields = new Dictionary<string, FieldInfo>();

        public ItemMessagesProvider()
        {
        }

        #region ICoreBase Implementation

        public string GetName()
        {
            return m_Name;
        }

        public XmlElement GetStatus(string userId, XmlDocument doc)
        {
            // Reports the manager's connection state (Disconnected, Active or NonFuctional) as an
            // attribute on an element named after this provider.
            string state = MessageServiceManager.Instance.State.ToString();
            XmlElement elem = doc.CreateElement(GetName());
            elem.SetAttribute("RSSServerState", state);

            return elem;
        }

        public bool Initialize(ICoreServer server)
        {
            // The count is formatted with the "0" pattern. The id list is defined as internal.
            Formatter intFormatter = new Formatter("0");
            DefineField("itemmesgscount", "מספר הודעות לנייר", typeof(int), intFormatter, false);
            DefineField("itemmesgsids", "רשימת מזהה הודעות לנייר", typeof(string), new Formatter(), true);

            // Falls back to 0 when the setting is absent. The manager passes this value on every
            // GetSecuritiesWithMessages call.
            int daysBack = Lanralin.Misc.Misc.GetAppConfigInt("userSettings/Lanralin.Core.Properties.Settings", "MessagesDaysBack", 0);

            // Starts the manager's background polling thread, so data appears only after its first
            // successful fetch.
            MessageServiceManager.Instance.Initialize(server, daysBack);

            return true;
        }

        private FieldInfo DefineField(string symbol, string caption, Type dataType, Formatter formatter,
                                      bool isInternal)
        {
            // A symbol that is empty or already defined throws. A second Initialize on the same
            // instance therefore fails at the first DefineField.
            if (string.IsNullOrEmpty(symbol) || m_Fields.ContainsKey(symbol))
                throw new Exception(m_Name + ": Symbol already exist");

            symbol = symbol.ToLower();

            string desc = "";
            FieldInfo fi = new FieldInfo(symbol, desc, caption, null, m_Name, dataType, formatter, null, isInternal);

            m_Fields.Add(fi.Symbol, fi);
            return fi;
        }

        public bool SupportParmLess
        {
            get { return true; }
        }

        public object GetData(string userId, Item item, Field f, Context context = null)
        {
            //---------------------
            // Validate input values
            if (item == null || string.IsNullOrEmpty(item.Symbol) || f == null || string.IsNullOrEmpty(f.Symbol))
                return CoreResult.InvalidParameters;
            //----------------------------------------
            // Validate field
            string fieldSymbol = f.Symbol.ToLower();
            // Lowercasing makes field lookup case-insensitive, so "ItemMesgsCount" matches
            // "itemmesgscount".
            if (!m_Fields.ContainsKey(fieldSymbol))
                return CoreResult.NotFound;

            string err;
            // Merges the messages for the item's own symbol with those of its issuer. err is
            // non-empty when the manager is not Active or nothing was found.
            LanralinSeurityMessage securityMessages = MessageServiceManager.Instance.GetSymbolMessagesData(item.Symbol, out err);
            if (string.IsNullOrEmpty(err) && securityMessages != null)
            {
                switch (fieldSymbol)
                {
                    case "itemmesgscount":
                        return securityMessages.Count;
                    case "itemmesgsids":
                        // Returned as an int array built from the merged id list.
                        return securityMessages.MessageIds.ToArray();
                }
            }

            // Any manager error, including "not connected" and "no messages", is reported as
            // NotAvailable rather than the manager's error text.
            return CoreResult.NotAvailable;
        }

        public object GetFieldInfo(string userId, Field f)
        {
            FieldInfo fi;
            // Returns null for a null field, an empty symbol or a symbol that was never defined.
            if (f == null || string.IsNullOrEmpty(f.Symbol) || !m_Fields.TryGetValue(f.Symbol.ToLower(), out fi))
                return null;

            return fi;
        }

        public FieldInfoList GetAllFields(string userId)
        {
            FieldInfoList l = new FieldInfoList();
            // Includes the internal id field along with the count field.
            l.AddRange(m_Fields.Values.ToArray());
            return l;
        }

        public ItemInfo GetItemInfo(string userId, string symbol)
        {
            return null;
        }

        public ItemInfoList GetAllItems(String userId)
        {
            return null;
        }

        public void OnUserLogin(string user, string software, string version)
        {
        }

        public void OnUserLogoff(string user, string token)
        {
        }

        public string GetAttribute()
        {
            return null;
        }

        public void Close()
        {
            // Aborts the polling thread and the service channel.
            MessageServiceManager.Instance.Stop();
            return;
        }

        public void OnNotification(string msg)
        {
        }

        #endregion
    }
}
