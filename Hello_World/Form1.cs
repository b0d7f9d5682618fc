/*
 * Creates an SMS service object when the form is built and subscribes two handlers: incoming
 * messages get an automatic reply to the sender's number, and delivery reports are checked for
 * delivered status. If setup throws, the error is shown and the application exits.
 */
using System;
using System.Windows.Forms;
using ELVILIA.HelperClasses;

namespace Hello_World
{
    public partial class Form1 : Form
    {
        public ELVILIA.SmsService.SmsServiceClass SmsService = null;

        public Form1()
        {
            InitializeComponent();
            try
            {
                SmsService = new ELVILIA.SmsService.SmsServiceClass("Hello_World");
                SmsService.OnDeliveryReportReceived += new ELVILIA.SmsService.OnDeliveryReportDelegate(SmsService_OnDeliveryReportReceived);
                SmsService.OnSmsReceived += new ELVILIA.SmsService.OnSmsReceivedDelegate(SmsService_OnSmsReceived);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); Application.Exit(); }
        }

        SmsResponseClass SmsService_OnSmsReceived(SmsClass SmsMessage)
        {
            SmsResponseClass smsResponse = new SmsResponseClass();
            SmsClass sms = new SmsClass();
            sms.Body = "Your Response";
            // The reply goes back to the number the incoming message came from.
            sms.Number = SmsMessage.Number;
            smsResponse.AddResponseSms(sms);
            return smsResponse;
        }

        void SmsService_OnDeliveryReportReceived(DeliveryReportClass DeliveryReport)
        {
            // Only Delivered is singled out; every other status takes the else branch.
            if (DeliveryReport.Status == DeliveryStatusEnum.Delivered)
            {
                // message delivered
            }
            else
            {
                // message wasn't delivered!!
            }
        }
    }
}
