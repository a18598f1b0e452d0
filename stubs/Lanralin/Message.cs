// Stand-in for the Lanralin RSS server's WCF contract and its client, as the provider calls them.
#region

using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

#endregion

namespace Lanralin.Message
{
    [ServiceContract]
    public interface IMessageService
    {
        // DataContractFormat: under Mono, the operation has no DataContractSerializerOperationBehavior without it.
        [OperationContract, DataContractFormat]
        LanralinSecurityMessageResult GetSecuritiesWithMessages(int fromMessageId, int daysBack);
    }

    public class MessageServiceClient : ClientBase<IMessageService>, IMessageService
    {
        public MessageServiceClient(Binding binding, EndpointAddress address) : base(binding, address)
        {
        }

        public LanralinSecurityMessageResult GetSecuritiesWithMessages(int fromMessageId, int daysBack)
        {
            return Channel.GetSecuritiesWithMessages(fromMessageId, daysBack);
        }
    }

    [DataContract]
    public class LanralinSecurityMessageResult
    {
        [DataMember]
        public Dictionary<string, LanralinSeurityMessage> SecuritysInfo { get; set; }
    }

    [DataContract]
    public class LanralinSeurityMessage
    {
        [DataMember]
        public string Symbol { get; set; }

        [DataMember]
        public int Count { get; set; }

        [DataMember]
        public List<int> MessageIds { get; set; }
    }
}
