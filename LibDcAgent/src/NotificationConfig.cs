using System;
using System.Xml;

namespace LibDcAgent
{
    /// <summary>
    /// This class defines the email notification function's configuration data.
    /// </summary>
    public class NotificationConfig : ICloneable
    {

        private string _recipient;
        private bool _enabled;
        private int _port;
        private string _serverAddr;
        private string _senderAddr;

        /// <summary>
        /// Save the recipient email address string.
        /// </summary>
        public string Recipient
        {
            get { return _recipient; }
            set { _recipient = value; }
        }

        /// <summary>
        /// Use email notification.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// email server (i.e. SMTP) listening port. Usually 25
        /// </summary>
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
        /// <summary>
        /// mail server address
        /// </summary>
        public string ServerAddress
        {
            get { return _serverAddr; }
            set { _serverAddr = value; }
        }
        /// <summary>
        /// email sender email address.
        /// </summary>
        public string SenderAddress
        {
            get { return _senderAddr; }
            set { _senderAddr = value; }
        }


        /// <summary>
        /// These defaults apply until Load runs. The sender default also survives a Load whose XML
        /// has no sender attribute.
        /// </summary>
        public NotificationConfig()
        {
            _port = 25;
            _serverAddr = "localhost";
            _enabled = false;
            _recipient = "nobody@localhost";
            _senderAddr = "dcagent_service@localhost";

        }

        /// <summary>
        /// XML adapter - load configuration through XML
        /// </summary>
        /// <param name="el"></param>
        public void Load(XmlElement el)
        {
            // An <email> child is required. Without it el2 is null and the next line throws.
            XmlElement el2 = el.SelectSingleNode("email") as XmlElement;

            Port = Convert.ToInt32(el2.Attributes["port"].Value);
            ServerAddress = el2.Attributes["server"].Value;
            // Convert.ToBoolean accepts "True" or "False" in any case, which matches what Save
            // writes.
            Enabled = Convert.ToBoolean(el2.Attributes["enabled"].Value);

            XmlElement el3 = el2.SelectSingleNode("recipient") as XmlElement;
            Recipient = el3.InnerText;

            // Sender is optional. When it is absent, the current SenderAddress is kept.
            if (el2.HasAttribute("sender"))
                 SenderAddress = el2.Attributes["sender"].Value;

        }
        /// <summary>
        /// XML adapter - save configuration as XML.
        /// </summary>
        /// <param name="el"></param>
        public void Save(XmlElement el)
        {
            // Clears the old content of el first, so repeated saves leave a single <email> child.
            el.RemoveAll();
            XmlElement el2 = el.OwnerDocument.CreateElement("email");
            // The type attribute is written but never read back by Load.
            el2.SetAttribute("type", "smtp");
            el2.SetAttribute("server", ServerAddress);
            el2.SetAttribute("port", Port.ToString());
            el2.SetAttribute("enabled", Enabled.ToString());
            el2.SetAttribute("sender", SenderAddress);

            el.AppendChild(el2);
            XmlElement el3 = el.OwnerDocument.CreateElement("recipient");
            el3.InnerText = Recipient;
            el2.AppendChild(el3);
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
