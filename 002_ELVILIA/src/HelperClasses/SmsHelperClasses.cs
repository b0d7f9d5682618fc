using System;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Windows.Forms;

namespace ELVILIA.HelperClasses
{
    #region process_exec

    internal struct PROCESS_INFORMATION
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public Int32 dwProcessID;
        public Int32 dwThreadID;
    }
    
    #endregion
    #region common_enum
    public enum MessageTypeEnum
    {
        Sms, Command, DeliveryReport, UnKnown
    }
    public enum CommandTypeEnum
    {
        StartFilter, StopFilter, CloseApplication, SetValue, GetInboxMessage
    }
    public enum DeliveryStatusEnum
    {
        Sent,Failed
    }
    public enum ResponseClassEnum
    {
        Multiple, Single, Ignore
    }
    public enum ResponseSessionStateEnum
    {
        Reset, Delete, Ignore, Error
    }
    public enum Delim
    {
        Field = 1, Packet = 2
    }
    public enum Constants
    {
        MaxMessageLength = 4 * 1024//in bytes=4kb
    }
    #endregion
}
