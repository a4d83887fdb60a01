/*
 * Holds one appliance's connection settings: name, enabled flag, port, address and an encrypted
 * passphrase. Load and Save move the first four through XML attributes, while the encrypted
 * passphrase is kept in DCA_Registry under a key built from the name. PassphrasePlaintext converts
 * through Crypt_help, so only the encrypted form is ever stored.
 */
using System;
using System.Xml;

namespace LibDcAgent
{
    public class ApplianceConfig : ICloneable
    {

        private string _name;
        private bool _enabled;
        private int _port;
        private string _passphraseEncrypted;
        private string _address;

        public ApplianceConfig()
        {
            _port = 26267; // switching to this port for v3 appliances.
            _name = "Default";

        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }
        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }
        public string PassphraseEncrypted
        {
            get { return _passphraseEncrypted; }
            set { _passphraseEncrypted = value; }
        }
        public string Address
        {
            get { return _address; }
            set { _address = value; }
        }

        /// <summary>
        /// Copies all five fields onto a fresh instance, overwriting the constructor's default port
        /// and name.
        /// </summary>
        public object Clone()
        {
            ApplianceConfig ret = new ApplianceConfig();
            ret._address = _address;
            ret._passphraseEncrypted = _passphraseEncrypted;
            ret._enabled = _enabled;
            ret._name = _name;
            ret._port = _port;
            return ret;
        }

        /// <summary>
        /// Get or Set an appliance passphrase. When set, internally stores in encrypted form.
        /// </summary>
        public string PassphrasePlaintext
        {
            // Decrypts the stored value on every read; nothing is cached in plaintext.
            get
            {
                Crypt_help ch = new Crypt_help();
                return ch.Decrypt(_passphraseEncrypted);
            }
            set
            {
                Crypt_help ch = new Crypt_help();
                _passphraseEncrypted = ch.Encrypt(value);
            }
        }


        public void Load(XmlElement el)
        {
            // The name must be read before the registry lookup, because it forms the key; for the
            // name "A" the key is "filter_A_pass". A missing attribute makes its indexer return
            // null, so .Value throws.
            _name = el.Attributes["name"].Value;
            _enabled = Convert.ToBoolean(el.Attributes["enabled"].Value);
            _port = Convert.ToInt32(el.Attributes["port"].Value);
            _address = el.Attributes["addr"].Value;

            _passphraseEncrypted = DCA_Registry.Read("filter_" + _name + "_pass");
        }

        /// <summary>
        /// Save the object's fields to a passed XmlElement
        /// </summary>
        /// <param name="el"></param>
        public void Save(XmlElement el)
        {
            el.SetAttribute("name", _name);
            el.SetAttribute("enabled", _enabled.ToString());
            el.SetAttribute("port", _port.ToString());
            el.SetAttribute("addr", _address);
            // The key uses the current name, so renaming and then saving writes the passphrase
            // under the new key.
            DCA_Registry.Write("filter_" + _name + "_pass", _passphraseEncrypted);

        }
    }
}
