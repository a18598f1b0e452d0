// Stand-in for the Lanralin Core server's plug-in API: the types that the core hands a data
// provider, and CoreServer, a plain in-memory stand-in of the core itself.
#region

using System;
using System.Collections.Generic;
using System.Xml;

#endregion

namespace Lanralin
{
    public interface ICoreServer
    {
        string GetCoreProperty(string name);
        object GetData(string userId, string symbol, string fieldSymbol, Context context);
    }

    public interface ILanralinDataProvider
    {
        string GetName();
        XmlElement GetStatus(string userId, XmlDocument doc);
        bool Initialize(ICoreServer server);
        bool SupportParmLess { get; }
        object GetData(string userId, Item item, Field f, Context context = null);
        object GetFieldInfo(string userId, Field f);
        FieldInfoList GetAllFields(string userId);
        ItemInfo GetItemInfo(string userId, string symbol);
        ItemInfoList GetAllItems(string userId);
        void OnUserLogin(string user, string software, string version);
        void OnUserLogoff(string user, string token);
        string GetAttribute();
        void Close();
    }

    public interface ICoreNotify
    {
        void OnNotification(string msg);
    }

    public class Item
    {
        public string Symbol { get; set; }
    }

    public class Field
    {
        public string Symbol { get; set; }
    }

    public class Context
    {
    }

    public class ItemInfo
    {
    }

    public class ItemInfoList : List<ItemInfo>
    {
    }

    public class FieldInfo
    {
        public FieldInfo(string symbol, string description, string caption, object category, string provider,
                         Type dataType, Formatter formatter, object defaultValue, bool isInternal)
        {
            Symbol = symbol;
            Caption = caption;
            DataType = dataType;
        }

        public string Symbol { get; private set; }
        public string Caption { get; private set; }
        public Type DataType { get; private set; }
    }

    public class FieldInfoList : List<FieldInfo>
    {
    }

    public class Formatter
    {
        private string m_Format;

        public Formatter(string format = null)
        {
            m_Format = format;
        }
    }

    public enum CoreResult
    {
        InvalidParameters,
        NotFound,
        NotAvailable,
    }

    public static class Logger
    {
        public static void WriteInfo(string format, params object[] args)
        {
            Console.WriteLine("INFO " + format, args);
        }

        public static void WriteError(string message)
        {
            Console.WriteLine("ERROR " + message);
        }

        public static void WriteException(Exception e, string message = null)
        {
            Console.WriteLine("ERROR {0}{1}: {2}", message == null ? "" : message + " - ", e.GetType().Name, e.Message);
        }
    }

    public class CoreServer : ICoreServer
    {
        private Dictionary<string, string> m_Properties = new Dictionary<string, string>();
        private Dictionary<string, object> m_Data = new Dictionary<string, object>();

        public void SetCoreProperty(string name, string value)
        {
            m_Properties[name] = value;
        }

        public string GetCoreProperty(string name)
        {
            string value;
            return m_Properties.TryGetValue(name, out value) ? value : null;
        }

        public void SetData(string symbol, string fieldSymbol, object value)
        {
            m_Data[symbol + "|" + fieldSymbol] = value;
        }

        public object GetData(string userId, string symbol, string fieldSymbol, Context context)
        {
            object value;
            return m_Data.TryGetValue(symbol + "|" + fieldSymbol, out value) ? value : null;
        }
    }
}
