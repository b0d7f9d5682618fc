/*
 * Connects a desktop client to a separately running SMS agent over .NET Remoting IPC and fans
 * agent events out to registered clients. SmsPublishClass is the object reached at a fixed IPC
 * URL; it keeps one static list of clients with callback delegates and raises events when clients
 * send or connect. SmsServiceClass starts the agent if needed, opens its own channel, gets a
 * proxy, and registers delegates bound to a CallbackSinkClass, which forwards callbacks to
 * SmsServiceClass's events. Sending works only after construction succeeds, and Dispose removes
 * the client entry and releases the channel.
 */
using System;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters;
using System.Collections;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Threading;
using System.Collections.Generic;
using ELVILIA.HelperClasses;

namespace ELVILIA.SmsService
{
    public class SmsPublishClass: MarshalByRefObject
    {
        private static string _ServerName = null;
        #region callback_list
        /// <summary>
        /// One registered client: its name plus the delegates the publisher calls to reach it. The
        /// delegates stay null when the client was added through the name-only RegisterClient.
        /// </summary>
        public class ClientClass
        {
            private string _ClientName = "";
            private OnMessageReceivedDelegate _ServerToClientMessage = null;
            private OnSmsReceivedDelegate _ServerToClientSms = null;
            private OnDeliveryReportDelegate _ServerToClientDeliveryReport = null;
            private IsClientConnectedDelegate _ServerToClientIsConnected = null;
            public ClientClass() { }
            public ClientClass(
                string __ClientName
                ,OnMessageReceivedDelegate __HostToClientMessage
                ,OnSmsReceivedDelegate __HostToClientSms
                ,OnDeliveryReportDelegate __HostToClientDeliveryReport
                ,IsClientConnectedDelegate __HostToClientIsConnected)
            {
                this._ClientName = __ClientName;
                this._ServerToClientMessage = __HostToClientMessage;
                this._ServerToClientDeliveryReport = __HostToClientDeliveryReport;
                this._ServerToClientSms = __HostToClientSms;
                this._ServerToClientIsConnected = __HostToClientIsConnected;
            }
            public string ClientName { get { return _ClientName; } set { _ClientName = value; } }
            public OnSmsReceivedDelegate SmsReceivedDelegate { get { return _ServerToClientSms; } set { _ServerToClientSms = value; } }
            public OnMessageReceivedDelegate MessageReceivedDelegate { get { return _ServerToClientMessage; } set { _ServerToClientMessage = value; } }
            public OnDeliveryReportDelegate DeliveryReportDelegate { get { return _ServerToClientDeliveryReport; } set { _ServerToClientDeliveryReport = value; } }
            public IsClientConnectedDelegate IsClientConnected { get { return _ServerToClientIsConnected; } set { _ServerToClientIsConnected = value; } }
        }

        /// <summary>
        /// Static, so every SmsPublishClass instance in the process shares this flag and the client
        /// list, whichever instance a remote call reaches.
        /// </summary>
        public static bool _IsConnected = false;
        /// <summary>
        /// Names are unique here as long as calls do not overlap: both RegisterClient overloads
        /// refuse a name that is already present and live.
        /// </summary>
        public static List<ClientClass> _ClientList = new List<ClientClass>();
        #endregion

        #region event_list
        /// <summary>
        /// Raised by the Client2Server methods; the handlers run in the process hosting this
        /// object.
        /// </summary>
        public event OnSendMessageDelegate OnClientSendMessage;
        public event OnSendSmsDelegate OnClientSendSms;
        public event OnConnectedDelegate OnClientConnected;
        public event OnConnectedDelegate OnClientDisconnected;
        #endregion

        #region property_list
        public bool IsConnected { get { return _IsConnected; } set { _IsConnected = value; } }
        #endregion

        public SmsPublishClass()
        {
        }

        // No lease: the object stays reachable however long the clients stay idle.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public string ServerName { get { return _ServerName; } }

        #region Server_Subscriber_Client_Feeds
        /// <summary>
        /// This and the three methods below raise the matching event when a client pushes a
        /// message, an SMS or a connect or disconnect notice; with no subscriber the call does
        /// nothing.
        /// </summary>
        public void Client2Server_SendMessage(string ClientName, string Message)
        {
            if (OnClientSendMessage != null )
                if( OnClientSendMessage.GetInvocationList().Length > 0 )
                OnClientSendMessage( ClientName, Message );
        }
        public void Client2Server_SendSms(string ClientName, ELVILIA.HelperClasses.SmsClass Message)
        {
            if (OnClientSendSms != null )
                if( OnClientSendSms.GetInvocationList().Length > 0 )
                OnClientSendSms( ClientName, Message );
        }
        public void Client2Server_Connected(string ClientName)
        {
            if (OnClientConnected != null )
                if( OnClientConnected.GetInvocationList().Length > 0 )
                OnClientConnected( ClientName );
        }
        public void Client2Server_Disconnected(string ClientName)
        {
            if (OnClientDisconnected != null )
                if( OnClientDisconnected.GetInvocationList().Length > 0 )
                OnClientDisconnected( ClientName );
        }
        #endregion

        #region Client_Server_Subscriber
        /// <summary>
        /// Adds an entry without callbacks, which the Server2Client fan-out skips; false if the
        /// name is already listed. Having no liveness probe, such an entry is treated as stale and
        /// replaced by the other overload.
        /// </summary>
        public bool RegisterClient(string ClientName)
        {
            for (int i = 0; i < _ClientList.Count; i++)
            {
                if (_ClientList[i].ClientName == ClientName)
                    return false;
            }
            ClientClass NewClient = new ClientClass();
            NewClient.ClientName = ClientName;
            _ClientList.Add(NewClient);
            return true;
        }
        public bool RegisterClient(string __ClientName
            , OnMessageReceivedDelegate __HostToClientMessage
                , OnSmsReceivedDelegate __HostToClientSms
                , OnDeliveryReportDelegate __HostToClientDeliveryReport
            , IsClientConnectedDelegate __HostToClientIsConnected)
        {
            ClientClass NewClient = null;
            for (int i = 0; i < _ClientList.Count; i++)
            {
                NewClient = _ClientList[i];
                if (NewClient.ClientName == __ClientName)
                {
                    try
                    {
                        // Only the absence of an exception counts as alive; the returned bool is
                        // ignored. A call that throws, including on a null probe delegate, marks
                        // the entry stale.
                        NewClient.IsClientConnected();
                        return false;
                    }
                    catch
                    {
                        DisposeClient(NewClient.ClientName);
                        // DisposeClient shifted the later entries down one place, so step back and
                        // re-examine this index.
                        i--; 
                    }
                }
            }
            NewClient = new ClientClass(__ClientName
                , __HostToClientMessage
                , __HostToClientSms
                , __HostToClientDeliveryReport
                , __HostToClientIsConnected);
            _ClientList.Add(NewClient);
            return true;

        }
        /// <summary>
        /// Removes the first entry with this exact name; a null or blank name returns false without
        /// searching.
        /// </summary>
        public bool DisposeClient(string ClientName)
        {
            if (ClientName == null || ClientName.Trim().Length == 0)
                return false;
            for (int i = 0; i < _ClientList.Count; i++)
            {
                if (_ClientList[i].ClientName == ClientName)
                {
                    _ClientList[i].DeliveryReportDelegate = null;
                    _ClientList[i].MessageReceivedDelegate = null;
                    _ClientList[i].SmsReceivedDelegate = null;
                    _ClientList.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// This and the two methods below replace one callback of an already registered client;
        /// each returns false when no entry has that name.
        /// </summary>
        public bool RegisterSmsDelegate(string ClientName, OnSmsReceivedDelegate del)
        {
            for (int i = 0; i < _ClientList.Count; i++)
            {
                ClientClass Client = _ClientList[i];
                if (Client.ClientName == ClientName)
                {
                    Client.SmsReceivedDelegate = del;
                    return true;
                }
            }
            return false;
        }
        public bool RegisterMessageDelegate(string ClientName, OnMessageReceivedDelegate del)
        {
            for (int i = 0; i < _ClientList.Count; i++)
            {
                try
                {
                    ClientClass Client = _ClientList[i];
                    if (Client.ClientName == ClientName)
                    {
                        Client.MessageReceivedDelegate = del;
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }
        public bool RegisterDeliveryReportDelegate(string ClientName, OnDeliveryReportDelegate del)
        {
            for (int i = 0; i < _ClientList.Count; i++)
            {
                try
                {
                    ClientClass Client = _ClientList[i];
                    if (Client.ClientName == ClientName)
                    {
                        Client.DeliveryReportDelegate = del;
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }
        /// <summary>
        /// Probes every client that has a liveness delegate and removes each one whose probe
        /// throws; clients without a probe are kept and do not affect the result. Returns false if
        /// at least one client was removed, otherwise true, including for an empty list.
        /// </summary>
        public bool IsClientConnected()
        {
            bool AllConnected = true;
            for (int i = 0; i < _ClientList.Count; i++)
            {
                ClientClass Client = _ClientList[i];
                if (Client.IsClientConnected != null)
                {
                    try
                    {
                        Client.IsClientConnected();
                    }
                    catch
                    {
                        DisposeClient(Client.ClientName);
                        // Compensate for the removal so the entry that moved into this index is
                        // probed next.
                        i--;
                        AllConnected = false;
                    }
                }
            }
            return AllConnected;
        }

        /// <summary>
        /// Fans an incoming SMS out to clients and gathers their replies. IncludeClient true
        /// targets the named client, or all clients when the name is "*"; false targets every
        /// client except the named one. With clients A, B, C, ("B", msg, false) calls A and C,
        /// while ("B", msg, true) calls only B. A client that throws is skipped, so it does not
        /// stop delivery to the rest.
        /// </summary>
        public ELVILIA.HelperClasses.SmsResponseClass Server2Client_SmsReceived(string ClientName, ELVILIA.HelperClasses.SmsClass Message, bool IncludeClient)
        {
            ELVILIA.HelperClasses.SmsResponseClass ResponseCollection = new ELVILIA.HelperClasses.SmsResponseClass();
            for (int i = 0; i < _ClientList.Count; i++)
            {
                ClientClass Client = _ClientList[i];
                ELVILIA.HelperClasses.SmsResponseClass Response = null;
                try
                {
                    if (IncludeClient)
                    {
                        if ((Client.ClientName == ClientName || ClientName == "*") && Client.SmsReceivedDelegate != null)
                        {
                            // Each target gets a fresh SmsClass built from the message's fields
                            // rather than the caller's instance.
                            Response = Client.SmsReceivedDelegate(new ELVILIA.HelperClasses.SmsClass(Message));
                            if (Response != null)
                            {
                                for (int j = 0; j < Response.ResponseMessages.Count; j++)
                                {
                                    // Stamp the replying client's name so the caller can tell
                                    // which client produced each reply.
                                    Response.ResponseMessages[j].ClientName = Client.ClientName;
                                    ResponseCollection.AddResponseSms(Response.ResponseMessages[j]);
                                }
                            }
                        }
                    }
                    else
                    {
                        if (Client.ClientName != ClientName && Client.SmsReceivedDelegate != null)
                        {
                            Response = Client.SmsReceivedDelegate(new ELVILIA.HelperClasses.SmsClass(Message));
                            if (Response != null)
                            {
                                for (int j = 0; j < Response.ResponseMessages.Count; j++)
                                {
                                    Response.ResponseMessages[j].ClientName = Client.ClientName;
                                    ResponseCollection.AddResponseSms(Response.ResponseMessages[j]);
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            return ResponseCollection;
        }
        /// <summary>
        /// Same targeting rules as Server2Client_SmsReceived; each target receives its own copy of
        /// the report, and a failing client is skipped.
        /// </summary>
        public void Server2Client_DeliveryReportReceived(string ClientName, ELVILIA.HelperClasses.DeliveryReportClass Report, bool IncludeClient)
        {
            for (int i = 0; i < _ClientList.Count; i++)
            {
                ClientClass Client = _ClientList[i];
                try
                {
                    if (IncludeClient)
                    {
                        if ((Client.ClientName == ClientName || ClientName == "*") && Client.DeliveryReportDelegate != null)
                            Client.DeliveryReportDelegate(new ELVILIA.HelperClasses.DeliveryReportClass(Report));
                    }
                    else
                    {
                        if (Client.ClientName != ClientName && Client.DeliveryReportDelegate != null)
                            Client.DeliveryReportDelegate(new ELVILIA.HelperClasses.DeliveryReportClass(Report));
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Same targeting rules for plain text, passed to each target unchanged.
        /// </summary>
        public void Server2Client_MessageReceived(string ClientName, string Message, bool IncludeClient)
        {
            for (int i = 0; i < _ClientList.Count; i++)
            {
                ClientClass Client = _ClientList[i];
                try
                {
                    if (IncludeClient)
                    {
                        if ((Client.ClientName == ClientName || ClientName == "*") && Client.MessageReceivedDelegate != null)
                            Client.MessageReceivedDelegate(Message);
                    }
                    else
                    {
                        if (Client.ClientName != ClientName && Client.MessageReceivedDelegate != null)
                            Client.MessageReceivedDelegate(Message);
                    }
                }
                catch
                {
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Client-side object the agent calls back through. The delegates given to RegisterClient are
    /// bound to its Handle methods, so invoking them in the agent crosses back into the client
    /// process and raises these events, which SmsServiceClass handles.
    /// </summary>
    public class CallbackSinkClass : MarshalByRefObject
    {
        #region events
        public event OnMessageReceivedDelegate OnMessageReceived;
        public event OnSmsReceivedDelegate OnSmsReceived;
        public event OnDeliveryReportDelegate OnDeliveryReportReceived;
        public event IsClientConnectedDelegate IsClientConnected;
        #endregion

        public CallbackSinkClass()
        {
        }

        // No lease: the agent can call back however long the client stays idle.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region oneway methods
        //the callback method
        [OneWay()]
        public void HandleMessageReceived(string Message)
        {
            // Marked OneWay, so the agent does not wait for this call and sees no exception it
            // raises.
            if (OnMessageReceived != null)
                OnMessageReceived(Message);
        }
        #endregion

        /// <summary>
        /// Returns whatever the SmsServiceClass handler produces; null when nothing is subscribed,
        /// which the publisher treats as no replies.
        /// </summary>
        public ELVILIA.HelperClasses.SmsResponseClass HandleSmsReceived(ELVILIA.HelperClasses.SmsClass Message)
        {
            if (OnSmsReceived != null)
                return OnSmsReceived(Message);
            return null;
        }
        
        public void HandleDeliveryReportReceived(ELVILIA.HelperClasses.DeliveryReportClass Report)
        {
            if (OnDeliveryReportReceived != null)
                OnDeliveryReportReceived(Report);
        }

        /// <summary>
        /// Without a handler this returns false instead of throwing; the agent's probes look only
        /// for exceptions, so the client still counts as connected.
        /// </summary>
        public bool HandleIsClientConnected()
        {
            if (IsClientConnected != null)
                return IsClientConnected();
            return false;
        }
    }
    

    /// <summary>
    /// Client side of the connection: one instance per subscriber name, holding the IPC channel,
    /// the publisher proxy and the callback sink for its lifetime.
    /// </summary>
    public class SmsServiceClass : IDisposable
    {
        private string _SubscriberName = "";
        private IpcChannel ipcChannel = null;
        private SmsPublishClass Publisher = null;
        private CallbackSinkClass CallBackSink = null;

        internal event OnMessageReceivedDelegate OnMessageReceived;
        public event OnSmsReceivedDelegate OnSmsReceived;
        public event OnDeliveryReportDelegate OnDeliveryReportReceived;

        /// <summary>
        /// Reads the agent-side static flag through the proxy, so each read is a remote call.
        /// </summary>
        public bool IsConnected { get { if (Publisher != null) return Publisher.IsConnected; return false; } }
        public string SubscriberName { get { return _SubscriberName; } }

        /// <summary>
        /// The agent is started before any proxy is used, and the channel is registered before any
        /// remote call because it carries both the calls to the agent and the agent's callbacks to
        /// the sink. A blank or null name, or any failure, throws, so no half-built instance is
        /// returned.
        /// </summary>
        public SmsServiceClass(string SubscriberName)
        {
            if (SubscriberName != null && SubscriberName.Trim().Length != 0)
            {
                Process p = null;
                string ProcessFullPath = null;
                string WorkingDir = null;
                // The agent's path and working directory come from the local machine registry;
                // without a path no start is attempted and the connection below still goes ahead.
                RegistryKey rk = global::Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\DORROVIK India\SmsDesktopAgent");
                if (rk != null)
                {
                    ProcessFullPath = (string)rk.GetValue("applicationpath", String.Empty);
                    WorkingDir = (string)rk.GetValue("workingdirectory", String.Empty);
                }
                if (!String.IsNullOrEmpty(ProcessFullPath))
                {
                    Process[] processList = Process.GetProcesses();
                    bool processfound = false;
                    foreach (Process thisProcess in processList)
                    {
                        // Matching is by process name only, so any running process with this name
                        // counts as the agent.
                        if (thisProcess.ProcessName == "SmsDesktopAgent")
                        {
                            processfound = true;
                            break;
                        }
                    }
                    if (!processfound)
                    {
                        p = new Process();
                        p.StartInfo.FileName = ProcessFullPath;
                        p.StartInfo.WorkingDirectory = WorkingDir;
                        p.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
                        p.Start();
                        // After starting, wait for the agent's message loop, pump this thread's
                        // messages, then give the agent five seconds to publish its remoting
                        // endpoint before the proxy is used.
                        p.WaitForInputIdle();
                        p.Dispose();
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(5000);
                    }
                }

                _SubscriberName = SubscriberName;
                // Type filtering on the server formatter is Low, the same level set in the channel
                // properties below.
                var serverProv = new BinaryServerFormatterSinkProvider();
                serverProv.TypeFilterLevel = TypeFilterLevel.Low;
                var clientProv = new BinaryClientFormatterSinkProvider();

                Hashtable Properties = new Hashtable();
                Properties["name"] = "ObsaFen";
                // The subscriber name becomes this process's IPC port name, which is where the
                // agent's callbacks to this instance arrive.
                Properties["portName"] = SubscriberName;
                // -1 disables the call, socket-cache and connection timeouts, so a remote call can
                // wait indefinitely for the agent.
                Properties["timeout"] = "-1";
                Properties["socketCacheTimeout"] = "-1";
                Properties["connectionTimeout"] = "-1";
                Properties["exclusiveAddressUse"] = false;
                Properties["typeFilterLevel"] = "Low";
                ipcChannel = new IpcChannel(Properties, clientProv, serverProv);

                ChannelServices.RegisterChannel(ipcChannel, false);
                // An unreachable agent surfaces as an exception from the first remote call,
                // RegisterClient, inside the try below.
                Publisher = (SmsPublishClass)Activator.GetObject(typeof(SmsPublishClass)
                    , @"ipc://ObsaFen/ObsaFen.rem");
                if (Publisher == null)
                {
                    if (ipcChannel != null)
                        ChannelServices.UnregisterChannel(ipcChannel);
                    throw new Exception("Error:Failed to communicate with Sms Server Desktop Agent");
                }

                
                CallBackSink = new CallbackSinkClass();
                CallBackSink.OnDeliveryReportReceived += new OnDeliveryReportDelegate(CallBackSink_OnDeliveryReportReceived);
                CallBackSink.OnMessageReceived += new OnMessageReceivedDelegate(CallBackSink_OnMessageReceived);
                CallBackSink.OnSmsReceived += new OnSmsReceivedDelegate(CallBackSink_OnSmsReceived);
                CallBackSink.IsClientConnected += new IsClientConnectedDelegate(CallBackSink_IsClientConnected);
                try
                {
                    // The delegates are bound to the sink, a MarshalByRefObject the agent can call
                    // back into. False means a live client already holds the name and is turned
                    // into an exception here.
                    if (!Publisher.RegisterClient(_SubscriberName
                            , new OnMessageReceivedDelegate(CallBackSink.HandleMessageReceived)
                            , new OnSmsReceivedDelegate(CallBackSink.HandleSmsReceived)
                            , new OnDeliveryReportDelegate(CallBackSink.HandleDeliveryReportReceived)
                            , new IsClientConnectedDelegate(CallBackSink.HandleIsClientConnected)))
                        throw new Exception("Error:Unable to register service name");
                    Publisher.Client2Server_Connected(SubscriberName);
                }
                catch (Exception)
                {
                    // Every failure, including a duplicate name, ends in this one message after
                    // the channel is released; the original exception is not passed on.
                    CallBackSink = null;
                    if (ipcChannel != null)
                        ChannelServices.UnregisterChannel(ipcChannel);
                    Publisher = null;
                    throw new Exception("Error:Please restart the Sms Desktop Agent or refresh the Client List");
                }
            }
            else
            {
                if (ipcChannel != null)
                    ChannelServices.UnregisterChannel(ipcChannel);
                throw new Exception("Error:Invalid SubscriberName");
            }
        }
        
        /// <summary>
        /// Answers the agent's liveness probe; reaching this method at all is what proves the
        /// client is alive.
        /// </summary>
        private bool CallBackSink_IsClientConnected()
        {
            return true;
        }

        /// <summary>
        /// Hands the subscriber's reply collection back to the agent; null when nothing subscribes.
        /// </summary>
        private ELVILIA.HelperClasses.SmsResponseClass CallBackSink_OnSmsReceived(ELVILIA.HelperClasses.SmsClass SmsMessage)
        {
            if (OnSmsReceived != null)
                return OnSmsReceived(SmsMessage);
            return null;
        }

        private void CallBackSink_OnMessageReceived(string Message)
        {
            if (OnMessageReceived != null)
                OnMessageReceived(Message);
        }

        private void CallBackSink_OnDeliveryReportReceived(ELVILIA.HelperClasses.DeliveryReportClass DeliveryReport)
        {
            if (OnDeliveryReportReceived != null)
                OnDeliveryReportReceived(DeliveryReport);
        }

        /// <summary>
        /// Sends a copy tagged with this subscriber's name; does nothing without a publisher proxy.
        /// </summary>
        public void SendSms(ELVILIA.HelperClasses.SmsClass Message)
        {
            if(Publisher!=null)
                Publisher.Client2Server_SendSms(_SubscriberName, new ELVILIA.HelperClasses.SmsClass(Message));
        }
        internal void SendMessage(string Message)
        {
            if (Publisher != null)
                Publisher.Client2Server_SendMessage(_SubscriberName, Message);
        }


        /// <summary>
        /// Makes an undisposed instance still leave the agent's client list when it is collected.
        /// </summary>
        ~SmsServiceClass()
        {
            Dispose();
        }

        // Leaves the agent's client list and releases the channel, so that a new instance can take its place.
        public void Dispose()
        {
            // Suppress first so a direct Dispose is not repeated by the finalizer. Errors are
            // swallowed because the agent may already be gone and a finalizer must not throw.
            GC.SuppressFinalize(this);
            try
            {
                if (Publisher != null)
                {
                    // The entry is removed before the disconnect is announced, so
                    // OnClientDisconnected handlers see the client already gone from the list.
                    Publisher.DisposeClient(_SubscriberName);
                    Publisher.Client2Server_Disconnected(_SubscriberName);
                }
                if (ipcChannel != null)
                    ChannelServices.UnregisterChannel(ipcChannel);
            }
            catch
            {
            }
        }
    }
}
