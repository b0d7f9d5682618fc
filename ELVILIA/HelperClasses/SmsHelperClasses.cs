/*
 * Shared data types passed between the SMS agent and its clients. SmsClass, SmsResponseClass and
 * DeliveryReportClass are marked Serializable, so remoting copies them by value across the process
 * boundary. Their copy constructors give each receiver its own instance. The enums name message,
 * command, delivery and session states, and PROCESS_INFORMATION mirrors the Win32 structure of
 * that name.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Windows.Forms;

namespace ELVILIA.HelperClasses
{
    #region process_exec

    /// <summary>
    /// Field order and sizes must match the native PROCESS_INFORMATION layout for interop.
    /// </summary>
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
        Sent,Failed,Delivered = Sent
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
    #region sms_classes
    [Serializable]
    public class SmsClass
    {
        private string _Body = "";
        private string _Number = "";
        private string _ClientName = "";
        public SmsClass() { }
        /// <summary>
        /// Copies the three strings, so the new instance shares no state with the source.
        /// </summary>
        public SmsClass(SmsClass Sms)
        {
            this._Body = Sms.Body;
            this._Number = Sms.Number;
            this._ClientName = Sms.ClientName;
        }
        public string Body { get { return _Body; } set { _Body = value; } }
        public string Number { get { return _Number; } set { _Number = value; } }
        public string ClientName { get { return _ClientName; } set { _ClientName = value; } }
    }
    [Serializable]
    public class SmsResponseClass
    {
        /// <summary>
        /// The list is exposed directly through ResponseMessages, so callers such as the publisher
        /// edit its items in place.
        /// </summary>
        private List<SmsClass> _ResponseMessages = new List<SmsClass>();
        public void AddResponseSms(SmsClass Sms)
        {
            _ResponseMessages.Add(Sms);
        }
        public List<SmsClass> ResponseMessages { get { return _ResponseMessages; } }
    }
    [Serializable]
    public class DeliveryReportClass
    {
        private DeliveryStatusEnum _Status;
        public DeliveryReportClass() { }
        /// <summary>
        /// Copies only the status, which is the whole state of a report.
        /// </summary>
        public DeliveryReportClass(DeliveryReportClass Report)
        {
            this._Status = Report.Status;
        }
        public DeliveryStatusEnum Status { get { return _Status; } set { _Status = value; } }
    }
    #endregion
}
