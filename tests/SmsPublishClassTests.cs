/*
 * Checks how SmsPublishClass routes SMS and delivery reports between in-process clients that are
 * registered with plain delegates instead of over remoting. Each test builds its own publisher,
 * but the client list is static, so Dispose removes clients "a" and "b" to leave the list empty
 * for the next test. Every registered client answers an SMS with one reply whose body names that
 * client and whose number echoes the sender. Each client also records the delivery reports it gets
 * as "name:status" strings in _Reports.
 */
using System;
using System.Collections.Generic;
using ELVILIA.HelperClasses;
using ELVILIA.SmsService;
using Xunit;

namespace ELVILIA.Tests
{
    // SmsPublishClass keeps its client list in a static field: these tests run one at a time.
    [CollectionDefinition("Publisher", DisableParallelization = true)]
    public class PublisherCollection { }

    [Collection("Publisher")]
    public class SmsPublishClassTests : IDisposable
    {
        private readonly SmsPublishClass _Publisher = new SmsPublishClass();
        private readonly List<string> _Reports = new List<string>();

        private bool Register(string Name, IsClientConnectedDelegate IsConnected)
        {
            return _Publisher.RegisterClient(Name, null,
                delegate(SmsClass sms)
                {
                    SmsResponseClass response = new SmsResponseClass();
                    SmsClass reply = new SmsClass();
                    reply.Number = sms.Number;
                    // The reply sets no ClientName, so any name tag in the results must come from
                    // the publisher.
                    reply.Body = "from " + Name;
                    response.AddResponseSms(reply);
                    return response;
                },
                delegate(DeliveryReportClass report) { _Reports.Add(Name + ":" + report.Status); },
                IsConnected);
        }

        public void Dispose()
        {
            _Publisher.DisposeClient("a");
            _Publisher.DisposeClient("b");
        }

        [Fact]
        public void SmsReachesClientsAndTheirRepliesComeBackTagged()
        {
            Register("a", () => true);
            Register("b", () => true);
            SmsClass sms = new SmsClass();
            sms.Number = "+15550001";

            // With "*" and true both clients are asked, in registration order, and a's reply comes
            // back as "a:from a:+15550001".
            List<SmsClass> all = _Publisher.Server2Client_SmsReceived("*", sms, true).ResponseMessages;
            Assert.Equal(new[] { "a:from a:+15550001", "b:from b:+15550001" },
                all.ConvertAll(r => r.ClientName + ":" + r.Body + ":" + r.Number));

            // Naming "a" with false leaves a out, so only b's reply comes back.
            List<SmsClass> others = _Publisher.Server2Client_SmsReceived("a", sms, false).ResponseMessages;
            Assert.Equal("b", Assert.Single(others).ClientName);
        }

        [Fact]
        public void RegisterClientRefusesALiveNameAndReplacesADeadOne()
        {
            Assert.True(Register("a", () => true));
            Assert.False(Register("a", () => true));

            // b's IsConnected delegate throws, so the test expects the name to count as free, and
            // the next Register replaces the entry instead of adding a second b.
            Assert.True(Register("b", delegate { throw new InvalidOperationException("gone"); }));
            Assert.True(Register("b", () => true));
            Assert.Single(SmsPublishClass._ClientList, c => c.ClientName == "b");

            // DisposeClient returns true only while the name is registered, and after that an SMS
            // aimed at b gets no replies.
            Assert.True(_Publisher.DisposeClient("b"));
            Assert.False(_Publisher.DisposeClient("b"));
            Assert.Empty(_Publisher.Server2Client_SmsReceived("b", new SmsClass(), true).ResponseMessages);
        }

        [Fact]
        public void DeliveryReportReachesOnlyTheNamedClient()
        {
            Register("a", () => true);
            Register("b", () => true);
            DeliveryReportClass report = new DeliveryReportClass();
            report.Status = DeliveryStatusEnum.Failed;

            // Only b's report delegate should run, so _Reports ends up with a single entry.
            _Publisher.Server2Client_DeliveryReportReceived("b", report, true);

            Assert.Equal(new[] { "b:Failed" }, _Reports);
        }
    }
}
