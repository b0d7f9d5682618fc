/*
 * Checks the SmsSessions collection and SmsSession on their own, without remoting. The first test
 * shows that a session is found by name and by contact number until its TimeInterval, in seconds,
 * runs out. After that, lookups and Count drop the session and its name can be reused. The second
 * test checks that CallSessionDelegate hands SessionUserData and the SMS to the attached delegate,
 * and that a copied session keeps both.
 */
using System;
using System.Threading;
using ELVILIA.HelperClasses;
using ELVILIA.SmsSessions;
using Xunit;

namespace ELVILIA.Tests
{
    public class SmsSessionsTests
    {
        private static SmsSession NewSession(string Name, string Mobile, double Seconds)
        {
            SmsSession session = new SmsSession();
            session.SessionName = Name;
            session.TimeInterval = Seconds;
            session.SessionContacts.Add(new SmsSessionContact(Mobile));
            return session;
        }

        [Fact]
        public void SessionIsFoundWhileItLastsAndDroppedAfter()
        {
            SmsSessions.SmsSessions sessions = new SmsSessions.SmsSessions();
            SmsSession session = NewSession("menu", "+15550001", 0.5);
            sessions.Add(session);

            Assert.Same(session, sessions["menu"]);
            Assert.Same(session, Assert.Single(sessions[new SmsSessionContact("+15550001")]));
            Assert.Empty(sessions[new SmsSessionContact("+15550002")]);
            Assert.Equal(1, sessions.Count);
            // A second session under a live name is refused with an Exception.
            Assert.Throws<Exception>(() => sessions.Add(NewSession("menu", "+15550002", 60)));

            // 700 ms outlasts the 0.5 s TimeInterval, so the session has expired.
            Thread.Sleep(700);
            Assert.Null(sessions["menu"]);
            Assert.Empty(sessions[new SmsSessionContact("+15550001")]);
            Assert.Equal(0, sessions.Count);
            sessions.Add(NewSession("menu", "+15550002", 60));
            Assert.Equal(1, sessions.Count);
        }

        [Fact]
        public void CallSessionDelegateHandsUserDataAndSmsToTheDelegate()
        {
            SmsSession session = NewSession("menu", "+15550001", 60);
            // With no delegate attached, CallSessionDelegate returns null.
            Assert.Null(session.CallSessionDelegate(new SmsClass()));

            session.SessionUserData = 3;
            SmsClass incoming = new SmsClass();
            incoming.Body = "hello";
            session.AttachSessionDelegate(delegate(object data, SmsClass sms)
            {
                SmsResponseClass response = new SmsResponseClass();
                SmsClass reply = new SmsClass();
                // data is the SessionUserData 3, so "hello" becomes "hello3".
                reply.Body = sms.Body + (int)data;
                response.AddResponseSms(reply);
                return response;
            });

            Assert.Equal("hello3", session.CallSessionDelegate(incoming).ResponseMessages[0].Body);

            // The copy keeps the delegate and user data and starts out not deleted.
            SmsSession copy = new SmsSession(session);
            Assert.False(copy.IsDeleted);
            Assert.Equal("hello3", copy.CallSessionDelegate(incoming).ResponseMessages[0].Body);
        }
    }
}
