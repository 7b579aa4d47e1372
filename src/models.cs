/*
 * Plain data classes filled by JavaScriptSerializer from messages the page posts or from stored
 * JSON. Public fields map by name to JSON keys, so renaming a field changes what the page must
 * send.
 */
using System;
using System.Resources;
using System.Runtime.Serialization.Formatters.Binary;
using static System.TimeZoneInfo;

namespace drarotix.app
{
    class Models
    {
        public Models() { }
    }

    public class Rules
    {
        public string name;
        public int datapath;
        public string[] items;
    }

    public class RuleInfo
    {
        public string version;
        public string product;
        public DateTime update_at;
        public string hub_id;
        public Rules[] rules;
    }


    public class SetRuleRaw
    {
        public string action;
        public string rules;
    }

    public class SetRuleObj
    {
        public string action;
        public RuleInfo rules;
    }

    /// <summary>
    /// Filled from the whole "register" message; username is split at '@' into user and hub.
    /// </summary>
    public class VpnProfile
    {
        public string action;
        public string host;
        public string username;
        public string password;
        public string session;
        public string ovpn;
        public string ca;
        public string proto;
        public int port;
    }

    public class ConnectObj
    {
        public string action;
        public string username;
        public string password;
    }

    /// <summary>
    /// Serialized to JSON and DPAPI-protected before it is written to the registry; missing keys
    /// keep the empty-string defaults rather than null.
    /// </summary>
    [Serializable]
    public class CorCredential
    {
        public string action = string.Empty;
        public string account = string.Empty;
        public string username = string.Empty;
        public string password = string.Empty;
        public string session = string.Empty;
        public string callbackData = string.Empty;
    }

    [Serializable]
    public class GlobalSettings
    {
        /// <summary>
        /// Copied to VPNMgr.Reconnect when a globalsettings message arrives.
        /// </summary>
        public bool reconnect;
    }

    [Serializable]
    public class DeviceInfo
    {
        public string device_id;
        public string name;
        public string os_name;
        public string os_version;
    }
} 
