/*
 * Callback signatures exchanged between publisher and clients: text with sender name, a connection
 * name, a delivery report, and a liveness probe that must return without throwing.
 */
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Windows.Forms;
using ELVILIA.HelperClasses;
namespace ELVILIA.SmsService
{
    public delegate void OnSendMessageDelegate( string ClientName, string Message );

    public delegate void OnMessageReceivedDelegate(string message);

    public delegate void OnConnectedDelegate(string name);

    public delegate void OnDeliveryReportDelegate(DeliveryReportClass DeliveryReport);
    
    public delegate bool IsClientConnectedDelegate();
    
}
