/*
 * Converts one XML live message into a DnaEvent. The constructor parses the text, takes the first
 * non-declaration node as the root and the root's first child as the event element, and stores any
 * parse error in ErrorMessage instead of throwing. Callers check IsValidEvent and IsEventTracked
 * before calling Event. Event fills the common fields and looks up the event index in the shared
 * JalvaroEventMap, using the element name and a qualifier attribute that depends on the type. It
 * may also query the database for keycard and card-format data. Attribute and HasAttribute read
 * from the event element unless another node is passed in.
 */
using PrilaRio.DNAFusion;
using System;
using System.Xml;
using System.Linq;

using SettingsData = PrilaRio.Data.Jalvaro_Settings;
using System.Text;
using System.Globalization;

namespace Jalvaro.LiveReporting
{
    public class XmlToDnaEvent
    {
        /// <summary>
        /// Empty unless the constructor caught an exception, in which case it holds that
        /// exception's message.
        /// </summary>
        public string ErrorMessage = "";
        /// <summary>
        /// Static, so the table is built once and shared by every instance; Event only reads from
        /// it.
        /// </summary>
        private static readonly JalvaroEventMap _eventMap = new JalvaroEventMap();

        /// <summary>
        /// IsEventTracked compares element names against these without regard to case, and Event's
        /// switch has a branch for each of them.
        /// </summary>
        readonly string[] ValidMessageTypes = new string[]{
            "Acccess",
            "Allocation",
            "Availability",
            "FailedAllocation",
            "ForwardCredentialViolation"
        };

        private int _interfaceId;
        private XmlDocument _xml;
        private readonly XmlNode _rootNode;
        private readonly XmlNode _evtNode;
        private readonly Action<string> _logger;

        public XmlToDnaEvent(int interfaceId, string xml, Action<string> logger = null)
        {
            try
            {
                _interfaceId = interfaceId;  // Tell us which integration is generating the event
                _logger = logger;

                _xml = new XmlDocument();
                // Malformed XML throws here, and the catch leaves _rootNode and _evtNode null, so
                // IsValidEvent returns false.
                _xml.LoadXml(xml);
                _rootNode = RootNode(_xml);
                if (_rootNode != null)
                {
                    // The root's first child is taken as the event element; if the root has no
                    // children, the indexer gives null.
                    _evtNode = _rootNode.ChildNodes[0];
                }
            }
            catch (Exception e)
            {
                ErrorMessage = e.Message;
            }
        }

        public bool IsValidEvent()
        {
            return _xml != null && _rootNode != null && _evtNode != null;
        }

        public bool IsEventTracked()
        {
            // IsValidEvent must be true first, because _evtNode is dereferenced here.
            return ValidMessageTypes.Contains(_evtNode.Name, StringComparer.OrdinalIgnoreCase);
        }

        public DnaEvent Event()
        {
            // Repeats both checks so that a direct call on a rejected message returns null instead
            // of throwing.
            if(!IsValidEvent() || !IsEventTracked())
            {
                return null;
            }

            var dnaEvent = new DnaEvent();

            // Parse the Date/Time and set in event
            dnaEvent.EventTime = EventDateTime();
            dnaEvent.LastName = Attribute("lastname");
            dnaEvent.FirstName = Attribute("firstname");
            // Address starts as tid. The Acccess, Availability, Allocation and FailedAllocation
            // branches replace it with the interface id, and ForwardCredentialViolation replaces
            // it when ViolationData is present.
            dnaEvent.Address = Attribute("tid");

            if (HasAttribute("personalNo"))
            {
                ParseUserID(Attribute("personalNo"), out var userId, out var keycardId);
                dnaEvent.UserId = userId;

                // A keycard id of 0 means the key had the wrong length or its last seven digits
                // were zero, so no lookup is made.
                if (keycardId > 0)
                {
                    // Get facility code and card number from keycardid
                    using (var su = Dna.DNAFusionDB())
                    {
                        // CardNumber stays unset when no keycard row matches.
                        var keycard = su.Keycards.FirstOrDefault(r => r.KeyCardID == keycardId);
                        if (keycard != null)
                        {
                            dnaEvent.CardNumber = Convert.ToInt64(keycard.KeyNumber);
                        }
                    }
                }
            }

            // The switch uses the lower-cased name, but EventIndex receives the name as given and
            // matches it case-sensitively. Only exact spellings such as "Acccess" find their
            // index; any other casing gives 0.
            switch (_evtNode.Name.ToLower())
            {
                case "acccess":
                    // A missing action attribute reads as empty, which falls back to the type's
                    // "all" index.
                    var state = Attribute("action");
                    dnaEvent.EventIndex = _eventMap.EventIndex(_evtNode.Name, state);
                    dnaEvent.Address = $"ID{_interfaceId}"; // Associate the event with this integration id for errors with others
                    dnaEvent.HardwareDescription = $"From: {Attribute("from")} To: {Attribute("to")} ({_rootNode.Name})";
                    break;

                case "availability":
                    state = Attribute("state");
                    dnaEvent.EventIndex = _eventMap.EventIndex(_evtNode.Name, state);
                    dnaEvent.Address = $"ID{_interfaceId}"; // Associate the event with this integration id for errors with others
                    dnaEvent.HardwareDescription = $"Car: {Attribute("car")}";
                    if(HasAttribute("som_code"))
                    {
                        dnaEvent.HardwareDescription += $" SOM Code: {Attribute("som_code")}, SOM Name: {Attribute("som_name")}";
                    }
                    break;

                case "allocation":
                    // Every Allocation message maps to the "all" index, so no qualifier attribute
                    // is read.
                    dnaEvent.EventIndex = _eventMap.EventIndex(_evtNode.Name, "all");
                    dnaEvent.Address = $"ID{_interfaceId}"; // Associate the event with this integration id for errors with others
                    dnaEvent.HardwareDescription = $"Start: {Attribute("start")} Dest: {Attribute("dest")} ({_rootNode.Name})";
                    break;

                case "failedallocation":
                    // The type attribute selects the failure index; values with no entry fall back
                    // to 1959.
                    dnaEvent.EventIndex = _eventMap.EventIndex(_evtNode.Name, Attribute("type"));
                    dnaEvent.Address = $"ID{_interfaceId}"; // Associate the event with this integration id for errors with others
                    var sb = new StringBuilder();
                    sb.Append("Tid: " + Attribute("tid"));
                    if(HasAttribute("zone")) {
                        sb.Append("Zone=" + Attribute("zone") + " ");
                    }
                    if(HasAttribute("floor")) {
                        sb.Append("Floor=" + Attribute("floor") + " ");
                    }
                    if(HasAttribute("reason")) {
                        sb.Append("Reason=" + Attribute("reason") + " ");
                    }
                    if(HasAttribute("userid")) {
                        sb.Append("User ID=" + Attribute("userid") + " ");
                    }

                    dnaEvent.HardwareDescription = sb.ToString();

                    sb.Clear();
                    // Description is built separately from HardwareDescription by reusing the
                    // cleared builder.
                    if (HasAttribute("cardType"))
                    {
                        sb.Append("Card Type=" + Attribute("cardType") + " ");
                    }
                    if (HasAttribute("cardNumber"))
                    {
                        sb.Append("Card=" + Attribute("cardNumber") + " ");
                    }

                    // Decoding runs only when both attributes exist and cardType equals "Generic
                    // Wiegand", case included.
                    if(HasAttribute("cardType") && HasAttribute("cardNumber") && string.Compare(Attribute("cardType"), "Generic Wiegand") == 0)
                    {
                        // The bit count is held in the low byte of the hex card number
                        var cardNumber = UInt64.Parse(Attribute("cardNumber"), NumberStyles.HexNumber);
                        var bitCount = (int)cardNumber & 0xff;
                        // The card bits sit at the top of the 64-bit value, and shifting right by
                        // 64 - bitCount keeps only them. For a value whose low byte is 0x1A,
                        // bitCount is 26 and the shift is 38, leaving the top 26 bits.
                        var cardData = cardNumber >> (64 - bitCount);

                        // Only 26-bit and 35-bit cards map to a credential type; other lengths
                        // keep whatever CardNumber the keycard lookup set.
                        int cardFormatType = 0;
                        switch(bitCount)
                        {
                            case 26: cardFormatType = 1010; break;     // Standard 26 bit
                            case 35: cardFormatType = 1050; break;
                        }

                        if (cardFormatType > 0)
                        {
                            // We have a card type we know how to decode. Find it
                            using (var dna = Dna.DNAFusionDB())
                            {
                                var cardFormat = dna.ExtCardFormats.FirstOrDefault(r => r.CredentialType == cardFormatType);
                                if(cardFormat != null)
                                {
                                    // Now decode the card format per the format
                                    var encoder = new CardEncoder(cardFormat.CardMask, cardFormat.ParityMask1, cardFormat.ParityMask2, cardFormat.ParityMask3);
                                    // Only the decoded number is used; the second output is
                                    // discarded.
                                    encoder.Decode(cardData, out var decodedNumber, out var _);
                                    // Overrides any CardNumber taken from the keycard lookup
                                    // above.
                                    dnaEvent.CardNumber = (long)decodedNumber;
                                }
                            }
                        }
                    }
                    dnaEvent.Description = sb.ToString();
                    break;

                case "forwardcredentialviolation":
                    dnaEvent.EventIndex = _eventMap.EventIndex(_evtNode.Name, "all");
                    if (_evtNode.HasChildNodes)
                    {
                        // ViolationData must be a direct child element. Without it, the event
                        // keeps the tid address and gets no hardware description.
                        var vioData = _evtNode.SelectSingleNode("ViolationData");
                        if (vioData != null)
                        {
                            // Attribute names are case-sensitive, so this reads "TID" from
                            // ViolationData, not the "tid" read earlier from the event element.
                            dnaEvent.Address = Attribute("TID", vioData);       // Yes, we can use "TID" if we want for the reader
                            StringBuilder desc = new StringBuilder();
                            if (HasAttribute("zone", vioData)) {
                                desc.Append("Zone=" + Attribute("zone", vioData) + " ");
                            }
                            if(HasAttribute("floor", vioData)) {
                                desc.Append("Floor=" + Attribute("floor", vioData) + " ");
                            }
                            // fwdCredType is read from the event element itself, not from
                            // ViolationData.
                            if(HasAttribute("fwdCredType")) {
                                desc.Append("CredType=" + Attribute("fwdCredType") + " ");
                            }

                            dnaEvent.HardwareDescription = desc.ToString();
                        }
                    }

                    break;

                default: break;
            }

            return dnaEvent;
        }

        /// <summary>
        /// Only a 14-character key is split: the first seven characters give the user id and the
        /// last seven the keycard id, so "00012340000567" gives 1234 and 567. Any other length
        /// yields 0 and 0, and non-digit characters make Convert.ToInt32 throw.
        /// </summary>
        private void ParseUserID(string key, out int userId, out int keycardID)
        {
            userId = 0;
            keycardID = 0;

            if (key.Length == 14)
            {
                userId = Convert.ToInt32(key.Substring(0, 7));
                keycardID = Convert.ToInt32(key.Substring(7));
            }
        }

        private bool HasAttribute(string attr, XmlNode node = null)
        {
            if (node == null)
            {
                node = _evtNode;
            }
            // Non-element nodes have no attribute collection, so both checks are needed.
            return node.Attributes != null && node.Attributes[attr] != null;
        }

        /// <summary>
        /// Falls back to the current time unless both date and time attributes exist and, joined
        /// with a space, parse under the current culture. A value without a zone is taken as local
        /// time, and a failed parse is reported through the optional logger.
        /// </summary>
        private DateTime EventDateTime()
        {
            DateTime dt = DateTime.Now;
            if (HasAttribute("date") && HasAttribute("time"))
            {
                var str = _evtNode.Attributes["date"].Value + " " + _evtNode.Attributes["time"].Value;
                if (!DateTime.TryParse(str, null, DateTimeStyles.AssumeLocal, out dt))
                {
                    dt = DateTime.Now;
                    if (_logger != null) {
                        _logger($"Error parsing date: {str}");
                    }
                }
            }
            return dt;
        }

        private string Attribute(string attr, XmlNode node = null)
        {
            if (node == null)
            {
                node = _evtNode;
            }

            // A missing attribute reads as an empty string, never null.
            string s = "";
            if (HasAttribute(attr, node))
            {
                s = node.Attributes[attr].Value;
            }

            return s;
        }

        /// <summary>
        /// Gives the first document child that is not the XML declaration, or null for a document
        /// with no children.
        /// </summary>
        private XmlNode RootNode(XmlDocument doc)
        {
            XmlNode root = null;

            if (doc.HasChildNodes)
            {
                foreach (XmlNode child in doc.ChildNodes)
                {
                    if (child is XmlDeclaration == false)
                    {
                        root = child;
                        break;
                    }
                }
            }
            return root;
        }
    }
}
