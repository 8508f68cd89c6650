// The web reference to the push service Mp.asmx: only what Functions.Push calls.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace pelreRex.Push
{
    [WebServiceBinding(Name = "MPSoap", Namespace = "http://tempuri.org/")]
    public class MP : SoapHttpClientProtocol
    {
        public MP()
        {
            // The endpoint is read from the pelreRex_Push_MP setting each time an MP is
            // constructed.
            this.Url = global::pelreRex.Properties.Settings.Default.pelreRex_Push_MP;
        }

        [SoapDocumentMethod("http://tempuri.org/SendPushMsgMulti", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SendPushMsgMulti(string AppName, doNotification[] Notifications)
        {
            // Invoke blocks until the response arrives and throws on a SOAP fault or HTTP error.
            this.Invoke("SendPushMsgMulti", new object[] { AppName, Notifications });
        }

        public void SendPushMsgMultiAsync(string AppName, doNotification[] Notifications)
        {
            // Returns without waiting; the outcome is passed to OnSendPushMsgMultiCompleted when
            // the call completes.
            this.InvokeAsync("SendPushMsgMulti", new object[] { AppName, Notifications }, OnSendPushMsgMultiCompleted, null);
        }

        private void OnSendPushMsgMultiCompleted(object arg)
        {
        }
    }

    /// <summary>
    /// Each notification is serialized in the service's XML namespace with its six properties as
    /// child elements, all as text, even TranID and UserID.
    /// </summary>
    [XmlType(Namespace = "http://tempuri.org/")]
    public class doNotification
    {
        public string Token { get; set; }
        public string Flag { get; set; }
        public string Message { get; set; }
        public string TranID { get; set; }
        public string Type { get; set; }
        public string UserID { get; set; }
    }
}
