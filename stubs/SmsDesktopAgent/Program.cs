// Stand-in for the SMS Desktop Agent, the separate program that drives the phone gateway. It is not
// that program and drives no phone: it publishes the library's own SmsPublishClass at
// ipc://ObsaFen/ObsaFen.rem and takes incoming SMS and delivery reports from standard input.
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ELVILIA.HelperClasses;
using ELVILIA.SmsService;

namespace SmsDesktopAgent
{
    static class Program
    {
        static void Main()
        {
            // Full, since clients hand the agent their callback delegates.
            BinaryServerFormatterSinkProvider serverProv = new BinaryServerFormatterSinkProvider();
            serverProv.TypeFilterLevel = TypeFilterLevel.Full;
            Hashtable Properties = new Hashtable();
            Properties["portName"] = "ObsaFen";
            ChannelServices.RegisterChannel(new IpcChannel(Properties, new BinaryClientFormatterSinkProvider(), serverProv), false);

            SmsPublishClass Publisher = new SmsPublishClass();
            Publisher.IsConnected = true;
            Publisher.OnClientConnected += delegate(string Name) { Console.WriteLine("connected: {0}", Name); };
            Publisher.OnClientDisconnected += delegate(string Name) { Console.WriteLine("disconnected: {0}", Name); };
            Publisher.OnClientSendSms += delegate(string Name, SmsClass Sms)
            {
                Console.WriteLine("sms from {0} to {1}: {2}", Name, Sms.Number, Sms.Body);
            };
            RemotingServices.Marshal(Publisher, "ObsaFen.rem");
            Console.WriteLine("SMS agent stand-in at ipc://ObsaFen/ObsaFen.rem");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                DeliveryStatusEnum status;
                if (words.Length == 3 && words[0] == "sms")
                {
                    SmsClass sms = new SmsClass();
                    sms.Number = words[1];
                    sms.Body = words[2];
                    foreach (SmsClass reply in Publisher.Server2Client_SmsReceived("*", sms, true).ResponseMessages)
                        Console.WriteLine("reply from {0} to {1}: {2}", reply.ClientName, reply.Number, reply.Body);
                }
                else if (words.Length == 3 && words[0] == "report" && Enum.TryParse(words[2], out status))
                {
                    DeliveryReportClass report = new DeliveryReportClass();
                    report.Status = status;
                    Publisher.Server2Client_DeliveryReportReceived(words[1], report, true);
                    Console.WriteLine("report {0} to {1}", status, words[1]);
                }
                else
                    Console.WriteLine("usage: sms NUMBER TEXT | report CLIENT Sent|Failed");
            }
            // No more input (started with no console): go on serving until stopped.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
