/*
 * Runs SmsServiceClass end to end over IPC remoting, with the test process publishing
 * SmsPublishClass in the place of the agent. AgentFixture registers the server channel and
 * marshals the agent before it constructs Form1, whose SmsService registers the client
 * "Hello_World". Every test in the class shares that one fixture. The tests drive the agent's
 * Server2Client methods and check that replies, reports and the connected state cross over, and
 * that the name can be registered again after disposal. They sit in the "Publisher" collection, so
 * they never run alongside the SmsPublishClass tests, which use the same static client list.
 */
using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using ELVILIA.HelperClasses;
using ELVILIA.SmsService;
using Hello_World;
using Xunit;

namespace ELVILIA.Tests
{
    // The test process plays the SMS agent: it publishes SmsPublishClass at ipc://ObsaFen/ObsaFen.rem.
    // SmsServiceClass registers a channel named "ObsaFen", so one of them, Hello_World's, serves every test.
    public class AgentFixture : IDisposable
    {
        public readonly SmsPublishClass Agent = new SmsPublishClass();
        public Form1 HelloWorld;
        private readonly IpcChannel _Channel;

        public AgentFixture()
        {
            // Leases of a second stand for the default five minutes.
            LifetimeServices.LeaseTime = TimeSpan.FromSeconds(1);
            LifetimeServices.RenewOnCallTime = TimeSpan.FromSeconds(1);
            // Polling every 100 ms means an expired 1 s lease is acted on quickly, and the 2.5 s
            // idle test outlasts the lease more than twice.
            LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(100);
            BinaryServerFormatterSinkProvider serverProv = new BinaryServerFormatterSinkProvider();
            // Full type filtering lets the client hand its callback delegates and sink object
            // through this channel.
            serverProv.TypeFilterLevel = TypeFilterLevel.Full;
            Hashtable Properties = new Hashtable();
            // A distinct channel name keeps this channel from clashing with the "ObsaFen"-named
            // channel that the service registers, since remoting refuses a second channel under
            // the same name; clients reach the agent through the port name.
            Properties["name"] = "TestAgent";
            Properties["portName"] = "ObsaFen";
            _Channel = new IpcChannel(Properties, new BinaryClientFormatterSinkProvider(), serverProv);
            ChannelServices.RegisterChannel(_Channel, false);
            // Marshal publishes this exact instance, so the tests can call Agent directly and see
            // what the remote clients did to it.
            RemotingServices.Marshal(Agent, "ObsaFen.rem");
            // Form1 is built only after the agent is published, because constructing it registers
            // Hello_World with the agent.
            HelloWorld = new Form1();
        }

        public void Dispose()
        {
            // The service is disposed before the agent is disconnected, so it can still take its
            // name off the agent's list.
            HelloWorld.SmsService.Dispose();
            HelloWorld.Dispose();
            RemotingServices.Disconnect(Agent);
            ChannelServices.UnregisterChannel(_Channel);
        }
    }

    [Collection("Publisher")]
    public class SmsServiceClassTests : IClassFixture<AgentFixture>
    {
        private readonly AgentFixture _Fixture;
        private readonly SmsPublishClass _Agent;
        private readonly SmsServiceClass _Service;

        public SmsServiceClassTests(AgentFixture Fixture)
        {
            // The fixture itself is kept so that a test can swap in a new Form1, and later test
            // instances then pick up that form's service below.
            _Fixture = Fixture;
            _Agent = Fixture.Agent;
            _Service = Fixture.HelloWorld.SmsService;
        }

        [Fact]
        public void HelloWorldAnswersAnIncomingSmsWithYourResponse()
        {
            SmsClass sms = new SmsClass();
            sms.Number = "+15550001";
            sms.Body = "hello";

            // Hello_World is the only registered client, so "*" yields exactly one reply, tagged
            // with its name.
            SmsClass reply = Assert.Single(_Agent.Server2Client_SmsReceived("*", sms, true).ResponseMessages);

            Assert.Equal("Your Response", reply.Body);
            Assert.Equal("+15550001", reply.Number);
            Assert.Equal("Hello_World", reply.ClientName);
        }

        [Fact]
        public void HelloWorldAndTheAgentStillAnswerAfterAnIdleSpell()
        {
            // The agent reaches Hello_World's callback object by its URL, as it does from its own process.
            MarshalByRefObject sink = (MarshalByRefObject)SmsPublishClass._ClientList.Find(c => c.ClientName == "Hello_World").SmsReceivedDelegate.Target;
            // The delegate's target is the client's callback object, and a proxy built from its
            // URL on the "Hello_World" port takes the same remote route the agent would.
            CallbackSinkClass agentSide = (CallbackSinkClass)Activator.GetObject(typeof(CallbackSinkClass), "ipc://Hello_World/" + RemotingServices.GetObjectUri(sink));
            SmsClass sms = new SmsClass();
            sms.Number = "+15550001";
            // Sleeping 2.5 s outlasts the 1 s lease, so the calls below pass only if the callback
            // object and the agent both stay reachable after idling.
            Thread.Sleep(2500);

            Assert.Equal("Your Response", Assert.Single(agentSide.HandleSmsReceived(sms).ResponseMessages).Body);
            // This checks the opposite direction after the idle spell: client to agent.
            _Service.SendSms(sms);
        }

        [Fact]
        public void SendSmsReachesTheAgentUnderTheClientName()
        {
            string sent = null;
            OnSendSmsDelegate handler = delegate(string Name, SmsClass Sms) { sent = Name + ":" + Sms.Number + ":" + Sms.Body; };
            _Agent.OnClientSendSms += handler;
            SmsClass sms = new SmsClass();
            sms.Number = "+15550002";
            sms.Body = "hi";

            _Service.SendSms(sms);
            // The handler is removed at once because the agent is shared by every test in the
            // class.
            _Agent.OnClientSendSms -= handler;

            // The agent sees the sender as "Hello_World", the name the service registered under.
            Assert.Equal("Hello_World:+15550002:hi", sent);
        }

        [Fact]
        public void DeliveryReportReachesTheClientWithItsStatus()
        {
            DeliveryStatusEnum? status = null;
            _Service.OnDeliveryReportReceived += delegate(DeliveryReportClass Report) { status = Report.Status; };
            DeliveryReportClass report = new DeliveryReportClass();
            report.Status = DeliveryStatusEnum.Failed;

            // The test expects status to be set by the time this call returns.
            _Agent.Server2Client_DeliveryReportReceived("Hello_World", report, true);

            Assert.Equal(DeliveryStatusEnum.Failed, status);
        }

        [Fact]
        public void IsConnectedFollowsTheAgent()
        {
            _Agent.IsConnected = true;
            // The service's IsConnected tracks each change to the agent's flag, not a value
            // captured at registration.
            Assert.True(_Service.IsConnected);
            _Agent.IsConnected = false;
            Assert.False(_Service.IsConnected);
        }

        [Fact]
        public void HelloWorldCanStartAgainOnceTheFirstServiceIsDisposed()
        {
            // Disposing takes Hello_World off the agent's list, so a fresh service with the same
            // name can register and dispose in turn.
            _Service.Dispose();
            Assert.DoesNotContain(SmsPublishClass._ClientList, c => c.ClientName == "Hello_World");
            new SmsServiceClass("Hello_World").Dispose();

            // The fixture's form is replaced so that later tests and the fixture's Dispose work on
            // a live service, and building it registers Hello_World again.
            _Fixture.HelloWorld.Dispose();
            _Fixture.HelloWorld = new Form1();
            Assert.Contains(SmsPublishClass._ClientList, c => c.ClientName == "Hello_World");
        }

        [Fact]
        public void EmptySubscriberNameIsRefused()
        {
            // A whitespace-only name makes the constructor throw a plain Exception carrying this
            // message.
            Exception error = Assert.Throws<Exception>(() => new SmsServiceClass(" "));
            Assert.Equal("Error:Invalid SubscriberName", error.Message);
        }
    }
}
