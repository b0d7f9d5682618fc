/*
 * Keeps named SMS conversation sessions that expire after a set number of seconds. SmsSession
 * records a start time and interval, reports itself deleted once the interval has passed, and
 * ResetTimer restarts it. SmsSessions purges expired sessions lazily: the lookups and Count remove
 * each expired session they reach, so expired ones stay in the list until read. Sessions match
 * contacts by mobile number, and a session's attached delegate receives its user data and an
 * incoming SMS to produce replies.
 */
using System;
using System.Collections.Generic;

namespace ELVILIA.SmsSessions
{
    public class SmsSessions
    {
        /// <summary>
        /// May still hold expired sessions until a lookup or Count reaches them.
        /// </summary>
        private List<SmsSession> _SmsSessionList;

        public SmsSessions()
        {
            _SmsSessionList = new List<SmsSession>();
        }
        /// <summary>
        /// Returns the first session with this name, or null. An expired match is removed and
        /// reported as null, so a later Add with that name succeeds.
        /// </summary>
        public SmsSession this[string SessionName]
        {
            get
            {
                int i = 0;
                while (i < _SmsSessionList.Count)
                {
                    if (_SmsSessionList[i].SessionName == SessionName)
                    {
                        if (_SmsSessionList[i].IsDeleted)
                        {
                            _SmsSessionList.RemoveAt(i);
                            return null;
                        }
                        return _SmsSessionList[i];
                    }
                    i++;
                }
                return null;
            }
        }
        /// <summary>
        /// An index outside the list throws ArgumentOutOfRangeException. An expired session is
        /// removed and null returned, which shifts every later index down by one, so loops over
        /// these indexes must allow for nulls and a shrinking list.
        /// </summary>
        public SmsSession this[int Index]
        {
            get
            {
                if (_SmsSessionList[Index].IsDeleted)
                {
                    _SmsSessionList.RemoveAt(Index);
                    return null;
                }
                else
                    return _SmsSessionList[Index];
            }
        }
        /// <summary>
        /// Collects the live sessions holding a contact with the same mobile number, purging
        /// expired ones it meets; an empty list when none match.
        /// </summary>
        public List<SmsSession> this[SmsSessionContact Contact]
        {
            get
            {
                List<SmsSession> List = new List<SmsSession>();
                for (int i = 0; i < _SmsSessionList.Count; i++)
                {
                    if (_SmsSessionList[i].Contains(Contact))
                    {
                        if (_SmsSessionList[i].IsDeleted)
                            _SmsSessionList.RemoveAt(i--);
                        else
                            List.Add(_SmsSessionList[i]);
                    }
                }
                return List;
            }
        }
        /// <summary>
        /// Purges every expired session and returns how many remain. After RemoveAt(i--) the
        /// following i++ brings the index back, so the shifted entry is checked; when the loop
        /// ends, i equals the purged list's length.
        /// </summary>
        public int Count
        {
            get
            {
                int i = 0;
                while (i < _SmsSessionList.Count)
                {
                    if (_SmsSessionList[i].IsDeleted)
                        _SmsSessionList.RemoveAt(i--);
                    i++;
                }
                return i;
            }
        }
        /// <summary>
        /// The name lookup first purges an expired session of that name, so it can be replaced; a
        /// live one with the same name makes Add throw.
        /// </summary>
        public void Add(SmsSession SmsSessionItem)
        {
            if(this[SmsSessionItem.SessionName]==null)
            _SmsSessionList.Add(SmsSessionItem);
            else
                throw new Exception(string.Format("Error:Session with SessioName:{0} already exist"
                    , SmsSessionItem.SessionName));
        }
        /// <summary>
        /// Removes by reference, not by name; no effect if the item is not in the list.
        /// </summary>
        public void Remove(SmsSession SmsSessionItem)
        {
            _SmsSessionList.Remove(SmsSessionItem);
        }
        /// <summary>
        /// Removes the first session with this name whether or not it has expired.
        /// </summary>
        public void Remove(string SessionName)
        {
            int i = 0;
            while (i < _SmsSessionList.Count)
            {
                if (_SmsSessionList[i].SessionName == SessionName)
                {
                    _SmsSessionList.RemoveAt(i);
                    return;
                }
                i++;
            }
        }
    }

    /// <summary>
    /// One conversation: contacts, user data, a reply delegate and an expiry clock measured from
    /// construction or the last ResetTimer.
    /// </summary>
    public class SmsSession
    {
        private string _sessionName;
        private List<SmsSessionContact> _SmsSessionContacts;
        private DateTime _sessionStartTime;
        private bool _isDeleted;
        /// <summary>
        /// Seconds. Left at 0, a new session is already expired at its first IsDeleted check,
        /// because the elapsed time is at least 0.
        /// </summary>
        private double _timeInterval;
        private object _sessionData;
        private SmsSessionDelegate SessionDelegate;
        
        public SmsSession()
        {
            _sessionName = null;
            _SmsSessionContacts = new List<SmsSessionContact>();
            _sessionStartTime = DateTime.Now;
            _isDeleted = false;
            SessionDelegate = null;
        }
        /// <summary>
        /// The contact list is a new List, but the contacts, the user data object and the delegate
        /// are shared with the source.
        /// </summary>
        public SmsSession(SmsSession SessionItem)
        {
            _sessionName = SessionItem.SessionName;
            _SmsSessionContacts = new List<SmsSessionContact>(SessionItem.SessionContacts);
            _sessionStartTime = SessionItem.SessionStartTime;
            _isDeleted = SessionItem.IsDeleted;
            _timeInterval = SessionItem.TimeInterval;
            _sessionData = SessionItem.SessionUserData;
            SessionDelegate = SessionItem.SessionDelegate;
        }
        public void AttachSessionDelegate(SmsSessionDelegate FunctionName)
        {
            // Wraps the passed delegate in a new one; only one is kept, so a second call replaces
            // the first.
            SessionDelegate = new SmsSessionDelegate(FunctionName);
        }
        /// <summary>
        /// The stored user data is passed along with each SMS; null when no delegate is attached.
        /// </summary>
        public ELVILIA.HelperClasses.SmsResponseClass CallSessionDelegate(ELVILIA.HelperClasses.SmsClass SmsItem)
        {
            if (SessionDelegate != null)
                return SessionDelegate(_sessionData, SmsItem);
            else
                return null;
        }

        /// <summary>
        /// Matches on Mobile by exact string comparison; the contact name is ignored.
        /// </summary>
        public bool Contains(SmsSessionContact ContactItem)
        {
            for (int i = 0; i < _SmsSessionContacts.Count; i++)
            {
                if (_SmsSessionContacts[i].Mobile == ContactItem.Mobile)
                    return true;
            }
            return false;
        }

        public object SessionUserData
        {
            get
            {
                return _sessionData;
            }
            set
            {
                _sessionData = value;
            }
        }

        /// <summary>
        /// Expiry is worked out on read: once the elapsed seconds reach TimeInterval the flag
        /// latches true and stays so until ResetTimer.
        /// </summary>
        public bool IsDeleted
        {
            get
            {
                if (!_isDeleted)
                {
                    TimeSpan Span = DateTime.Now - _sessionStartTime;
                    if (Span.TotalSeconds >= _timeInterval)
                        _isDeleted = true;
                }
                return _isDeleted;
            }
        }
        public string SessionName
        {
            get
            {
                return _sessionName;
            }
            set
            {
                _sessionName = value;
            }
        }
        /// <summary>
        /// Restarts the clock and revives an expired session, provided an SmsSessions lookup has
        /// not already removed it from its list.
        /// </summary>
        public void ResetTimer()
        {
            _sessionStartTime = DateTime.Now;
            _isDeleted = false;
        }
        public double TimeInterval
        {
            get
            {
                return _timeInterval;
            }
            set
            {
                _timeInterval = value;
            }
        }
        /// <summary>
        /// Seconds remaining, or -1 once expired. With interval 60 and a start 45 s ago it gives
        /// 15; at 60 s the session is marked deleted and -1 is returned.
        /// </summary>
        public double TimeLeft
        {
            get
            {
                if (!_isDeleted)
                {
                    TimeSpan Span = DateTime.Now - _sessionStartTime;
                    if (Span.TotalSeconds >= _timeInterval)
                        _isDeleted = true;
                    else
                        return (_timeInterval - Span.TotalSeconds);
                }
                return -1;
            }
        }
        /// <summary>
        /// Returns the live list, so changes made through it affect Contains directly.
        /// </summary>
        public List<SmsSessionContact> SessionContacts
        {
            get
            {
                return _SmsSessionContacts;
            }
        }
        public DateTime SessionStartTime
        {
            get
            {
                return _sessionStartTime;
            }
        }
    }

    public class SmsSessionContact
    {
        private string _name;
        private string _mobile;

        public SmsSessionContact()
        {
            _name = "";
            _mobile = "";
        }
        public SmsSessionContact(SmsSessionContact ContactItem)
        {
            _name = ContactItem.Name;
            _mobile = ContactItem.Mobile;
        }
        public SmsSessionContact(string ContactName, string ContactMobile)
        {
            _name = ContactName;
            _mobile = ContactMobile;
        }
        public SmsSessionContact(string ContactMobile)
        {
            _name = "";
            _mobile = ContactMobile;
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public string Mobile
        {
            get { return _mobile; }
            set { _mobile = value; }
        }

        /// <summary>
        /// Formats as name&lt;mobile&gt;, e.g. "A&lt;123&gt;"; the name part is empty for contacts
        /// built from a mobile number alone.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}<{1}>",_name,_mobile);
        }
    }
}
