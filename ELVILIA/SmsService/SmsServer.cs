using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using ELVILIA;
using ELVILIA.HelperClasses;
using ELVILIA.SmsSessions;
using System.Windows.Forms;

namespace ELVILIA.SmsService
{
    /// <summary>
    /// The agent's event for an SMS that the client with this name sends.
    /// </summary>
    public delegate void OnSendSmsDelegate(string ClientName, SmsClass SmsMessage);

    /// <summary>
    /// The returned response is the answer to the incoming message.
    /// </summary>
    public delegate SmsResponseClass OnSmsReceivedDelegate(SmsClass SmsMessage);
}
