#region Disclaimers

//===============================================================
// The IP filter is designed to keep us from using the appliance for the wrong network
// if that network is NATed, or if the appliance is on the wrong network, which can happen
// with DHCP.
//
// This code can filter based on range of addresses, or subnet mask'able IP addresses.
//
// Could use System.Net.IPAddress class , but the address manipulation is simple enough that a lot of that
// class is overkill. 
//
#endregion

#region Includes and Namespaces
using System;
using System.Xml;
#endregion


namespace LibDcAgent
{

    /// <summary>
    /// IpFilter is the netmask or IP Range filter to see if this is the correct network device to the LDAP server.
    /// </summary>
    public class IpFilter : ICloneable
    {

        #region Fields
        /// <summary>
        /// The address and mask are also cached as 32-bit values, refreshed only by the Address and
        /// Netmask setters. Range bounds stay strings and are compared on every test.
        /// </summary>
        FilterTypeEnum _type;
        string _netmask;
        uint _xnetmask; // binary netmask
        string _address;
        uint _xaddress; // address
        string _ipLower;
        string _ipUpper;
        #endregion

        public enum FilterTypeEnum { Netmask = 0, Range = 1 };

        #region Properties
        
        /// <summary>
        /// the type of filter is determined by its use regardless of what is in these fields.
        /// </summary>
        public FilterTypeEnum FilterType
        {
            get { return _type; }
            set { _type = value; }
        }

        // faster to convert this from strings into ints than every time we test.

        /// <summary>
        /// The IP address used with the subnetmask
        /// </summary>
        public string Address
        {
            get { return _address; }
            set
            {
                _address = value;
                // Conversion happens on every set, so code that assigns _address directly would
                // leave _xaddress stale.
                _xaddress = IP_Help.btoul32(IP_Help.IPV4_ToBin(_address));
            }
        }

        /// <summary>
        /// The netmask (subnet mask)
        /// </summary>
        public string Netmask
        {
            get { return _netmask; }
            set
            {
                _netmask = value;
                _xnetmask = IP_Help.btoul32(IP_Help.IPV4_ToBin(_netmask));
            }
        }

        /// <summary>
        /// The lowest IP address in the filter range.
        /// </summary>
        public string IpLower
        {
            get { return _ipLower; }
            set
            {
                _ipLower = value;
            }
        }

        /// <summary>
        /// The highest IP address in the filter range.
        /// </summary>
        public string IpUpper
        {
            get { return _ipUpper; }
            set { _ipUpper = value; }
        }

        #endregion

        #region Public methods
        /// <summary>
        /// XML adapter - load configuration data from XML
        /// </summary>
        /// <param name="el"></param>
        public void Load(XmlElement el)
        {
            // Any type other than exactly "Netmask" loads as Range, including a misspelling. A
            // missing type attribute throws NullReferenceException.
            _type = (el.Attributes["type"].Value == "Netmask") ? FilterTypeEnum.Netmask : FilterTypeEnum.Range;
            // Only the pair for the chosen type is read. The other pair keeps whatever it held
            // before.
            if (_type == FilterTypeEnum.Netmask)
            {
                // Assigned through the properties so the cached binary forms stay in step.
                Netmask = el.Attributes["netmask"].Value;
                Address = el.Attributes["address"].Value;
            }
            else
            {
                IpLower = el.Attributes["lower"].Value;
                IpUpper = el.Attributes["upper"].Value;
            }
        }

        /// <summary>
        /// XML adapter - save configuration data to an XML element.
        /// </summary>
        /// <param name="el"></param>
        public void Save(XmlElement el)
        {
            // Writes the enum name, "Netmask" or "Range", which Load reads back.
            el.SetAttribute("type", _type.ToString());
            if (_type == FilterTypeEnum.Netmask)
            {
                el.SetAttribute("netmask", _netmask);
                el.SetAttribute("address", _address);
            }
            else
            {
                el.SetAttribute("lower", _ipLower);
                el.SetAttribute("upper", _ipUpper);
            }
        }

        /// <summary>
        /// Convert filter spec to a string form.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            string ret = _type.ToString();
            if (_type == FilterTypeEnum.Netmask)
            {
                ret += string.Format(" address:{0}, subnet mask:{1}", _address, _netmask);
            }
            else
            {
                ret += string.Format(" {0} to {1}", _ipLower, _ipUpper);
            }
            return ret;
        }

        /// <summary>
        /// Clone this instance of the class.
        /// </summary>
        /// <returns></returns>
        public object Clone()
        {
            // A shallow copy gives an independent filter, since every field is an enum, a uint or
            // an immutable string.
            return MemberwiseClone();
        }

        /// <summary>
        /// For this filter's IP information test if the given IP address passes the filter.
        /// </summary>
        /// <param name="ipAddr"></param>
        /// <returns>True if the address passes this filter.</returns>
        public bool TestAddress(string ipAddr)
        {
            if (_type == FilterTypeEnum.Range)
            {
                // make sure the given is in the range LOWESTIP <= address <= MaxIP
                // Returns: 
                // 1 if op1 > op2
                // 0 if op1 = op2
                // -1 if op1 < op2
                if (IP_Help.CompareIpAddress(_ipLower, ipAddr) <= 0)
                {
                    if (IP_Help.CompareIpAddress(_ipUpper, ipAddr) >= 0)
                    {
                        return true;
                    }
                }
            }
            else if (_type == FilterTypeEnum.Netmask)
            {
                // (1000-1111) & (1100-1111) == 1000 == 1000
                return IP_Help.TestSubnet(IP_Help.btoul32(IP_Help.IPV4_ToBin(ipAddr)), _xaddress, _xnetmask);
            }
            // Reached when a Range test falls outside the bounds.
            return false;

        }

        #endregion

    }
}
