/*
 * Keeps the state of one user's logon session on one workstation: who is logged on, from which
 * address, when, which source last updated the record, the last error code and a quality score.
 * SetLogin and SetLogoff move the record between its logged-in and logged-off states, and each
 * stamps UTC times and the update source. SetError records a failure. CopyTo, Clone and the
 * explicit IEquatable Equals all work on the same thirteen fields, and equality ignores
 * AppReference. TraceData1, FormatCN, FormatSE and the IDebug Dump turn the state into text.
 */
using System;
using System.Collections.Generic;
using static LibDcAgent.DCHelp;

namespace LibDcAgent
{
    /// <summary>
    /// This class represents information about a single session for 1 user/device
    /// </summary>
    [Serializable]
    public class Session :
        ICloneable,
        IEquatable<Session>,
        IDebug
    {
        /// <summary>
        /// Starting value of _quality for every new instance, including the target that Clone
        /// builds before CopyTo overwrites it.
        /// </summary>
        public const int DEFAULT_QUALITY = 70;
        public const int SWE_QUALITY = 35;

        private string _id;
        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }

        private string _username;
        public string Username
        {
            get { return _username; }
            set { _username = value; }
        }

        private string _workstationName;
        public string WorkstationName
        {
            get { return _workstationName; }
            set { _workstationName = value; }
        }

        private string _domain;
        public string Domain
        {
            get { return _domain; }
            set { _domain = value; }
        }

        private string _ipAddress;
        public string IpAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        /// <summary>
        /// A new instance holds DateTime.MinValue here, and SetLogoff puts that value back.
        /// </summary>
        private DateTime _loginTime;
        public DateTime LoginTime
        {
            get { return _loginTime; }
            set { _loginTime = value; }
        }

        private bool _loggedIn;
        public bool LoggedIn
        {
            get { return _loggedIn; }
            set { _loggedIn = value; }
        }

        private DateTime _lastUpdate;
        public DateTime LastUpdate
        {
            get { return _lastUpdate; }
            set { _lastUpdate = value; }
        }

        private UpdateSourceType _updateSource;
        public UpdateSourceType UpdateSource
        {
            get { return _updateSource; }
            set { _updateSource = value; }
        }

        private DateTime _lastStatusVerify;
        public DateTime LastStatusVerify
        {
            get { return _lastStatusVerify; }
            set { _lastStatusVerify = value; }
        }

        private LogonEventType _loginType;
        public LogonEventType LoginType
        {
            get { return _loginType; }
            set { _loginType = value; }
        }

        /// <summary>
        /// Read-only from outside; it changes only through the SetError overloads, ResetError,
        /// SetLogin and SetLogoff, and the last three set it to null.
        /// </summary>
        private string _lastErrcode;
        public string LastErrorCode
        {
            get { return _lastErrcode; }
        }

        /// <summary>
        /// Besides storing the code, this overload stamps the source and LastUpdate with the
        /// current UTC time.
        /// </summary>
        public void SetError(ErrorCode.Session code, UpdateSourceType updateSource)
        {
            _lastErrcode = ErrorCode.MakeSessionErrorCode(code);
            _updateSource = updateSource;
            _lastUpdate = DateTime.UtcNow;
        }
        /// <summary>
        /// Unlike the overload above, this one replaces only the code and leaves LastUpdate and
        /// UpdateSource as they were.
        /// </summary>
        public void SetError(string errCode)
        {
            _lastErrcode = errCode;
        }

        public void ResetError()
        {
            _lastErrcode = null;
        }

        /// <summary>
        /// Unknown is 0, so it is the UpdateSource of a newly constructed session.
        /// </summary>
        public enum UpdateSourceType
        {
            Unknown = 0,
            EventLog,
            Probe_WMI,
            Probe_NWKSTA,
            SWE,
            AutoLogoff,
            Discovery
        }

        private int _quality = DEFAULT_QUALITY;
        public int Quality
        {
            get { return _quality; }
            set { _quality = value; }
        }

        public string FullUser
        {
            get
            {
                return _domain + "\\" + _username;
            }
        }

        private object _appReference;
        public object AppReference
        {
            get { return _appReference; }
            set { _appReference = value; }
        }

        /// <summary>
        /// Builds a one-line trace. 'Z' is not a .NET custom format specifier, so it is printed
        /// literally after each time. A null error code formats as an empty string.
        /// </summary>
        public string TraceData1()
        {
            string template =
                "U:{0}\\{1} . IP:{2} . W:{3} . LU:{4} . LG:{5} . S:{6} . E:{7} . {8} . V:{9} . Q{10}";

            return string.Format(template,
                _domain,
                _username,
                _ipAddress,
                _workstationName,
                _lastUpdate.ToString("MM/dd HH:mm:ss Z"),
                _loginTime.ToString("MM/dd HH:mm:ss Z"),
                _updateSource,
                _lastErrcode,
                _loggedIn ? "LOGIN" : "LOGOFF",
                _lastStatusVerify.ToString("MM/dd HH:mm:ss Z"),
                _quality);
        }

        /// <summary>
        /// Clears identity to empty strings, not null. WorkstationName, IpAddress and Quality are
        /// left untouched, so the record stays bound to its device and address.
        /// </summary>
        public void SetLogoff(UpdateSourceType updateSource)
        {
            Username = "";
            LoginTime = DateTime.MinValue;
            // The chained assignment reads UtcNow once, so both timestamps hold the same value.
            LastStatusVerify = LastUpdate = DateTime.UtcNow;
            UpdateSource = updateSource;
            _lastErrcode = null;
            Domain = "";
            ID = "";
            LoginType = LogonEventType.Unknown;
            LoggedIn = false;
        }

        public void SetLogin(string login, UpdateSourceType updateSource)
        {
            // A login without a backslash gives one part, which becomes the username with an empty
            // domain. "a\b\c" gives Domain "a" and Username "b", and "c" is dropped. A null login
            // throws here.
            string[] parts = login.Split(new char[] { '\\' });
            if( parts.Length > 1 )
            {
                Username = parts[1];
                Domain = parts[0];
            }
            else
            {
                Username = parts[0];
                Domain = "";
            }
            // A single UtcNow read, so LoginTime, LastUpdate and LastStatusVerify are identical
            // right after a login.
            LastStatusVerify = LastUpdate = LoginTime = DateTime.UtcNow;
            LoginType = LogonEventType.Interactive;
            LoggedIn = true;
            // Every call gives a new ID, so logging in again produces a session that the explicit
            // Equals treats as different.
            ID = "!" + Guid.NewGuid().ToString();
            UpdateSource = updateSource;
            _lastErrcode = null;
        }

        public string FormatCN()
        {
            return SessionFormatter.FormatCN(this);
        }
        public string FormatSE()
        {
            return SessionFormatter.FormatSE(this);
        }

        #region ICloneable Members

        /// <summary>
        /// The new instance starts with default values, and CopyTo then overwrites the copied
        /// fields.
        /// </summary>
        public object Clone()
        {
            Session target = new Session();
            this.CopyTo(target);
            return target;
        }

        #endregion

        #region IEquatable<Session> Members

        /// <summary>
        /// An explicit implementation, so it runs only through an IEquatable&lt;Session&gt;
        /// reference. A call on a Session-typed variable binds to object.Equals, which compares
        /// references. String fields compare by value, and AppReference is not compared.
        /// </summary>
        bool IEquatable<Session>.Equals(Session other)
        {
            if (object.ReferenceEquals(this, other)) return true;
            if (object.ReferenceEquals(other, null)) return false;

            if (_ipAddress != other._ipAddress)
                return false;
            if (_username != other._username)
                return false;
            if (_lastStatusVerify != other._lastStatusVerify)
                return false;
            if (_lastUpdate != other._lastUpdate)
                return false;
            if (_loggedIn != other._loggedIn)
                return false;
            if (_lastErrcode != other._lastErrcode)
                return false;
            if (_domain != other._domain)
                return false;
            if (_id != other._id)
                return false;
            if (_quality != other._quality)
                return false;
            if (_loginTime != other._loginTime)
                return false;
            if (_loginType != other._loginType)
                return false;
            if (_updateSource != other._updateSource)
                return false;
            if (_workstationName != other._workstationName)
                return false;
            return true;
        }

        #endregion

        /// <summary>
        /// Strings and value fields are assigned directly. AppReference is copied only when it
        /// implements ICloneable, using its own Clone. Otherwise the target keeps whatever
        /// AppReference it already had.
        /// </summary>
        public void CopyTo(Session target)
        {
            target._domain = this._domain;
            target._id = this._id;
            target._ipAddress = this._ipAddress;
            target._lastUpdate = this._lastUpdate;
            target._loggedIn = this._loggedIn;
            target._loginTime = this._loginTime;
            target._loginType = this._loginType;
            target._username = this._username;
            target._workstationName = this._workstationName;
            target._updateSource = this._updateSource;
            target._lastErrcode = this._lastErrcode;
            target._lastStatusVerify = this._lastStatusVerify;
            target._quality = this._quality;
            if (_appReference != null && _appReference is ICloneable)
            {
                target._appReference = ((ICloneable)_appReference).Clone();
            }
        }

        #region IDebug Members

        /// <summary>
        /// Starts from the FormatSE text and appends the app reference's own dump only when that
        /// object also implements IDebug.
        /// </summary>
        string IDebug.Dump()
        {
            string dump = FormatSE();
            if( AppReference is IDebug )
            {
                dump += " APPREF: " + ((IDebug)AppReference).Dump();
            }
            return dump;
        }

        void IDebug.Stub(string param)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
