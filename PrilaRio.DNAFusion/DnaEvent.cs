using System;
using System.Xml;
using Jalvaro.LiveReporting;

namespace PrilaRio.DNAFusion
{
    /// <summary>
    /// One event for the access-control system, sent as XML through the event queue.
    /// </summary>
    public class DnaEvent
    {
        public string Address { get; set; }
        public int EventIndex { get; set; }
        public DateTime EventTime { get; set; }
        public string HardwareDescription { get; set; }
        public int Source { get; set; }
        public string SourceName { get; set; }
        public string Description { get; set; }
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public int UserId { get; set; }
        public long CardNumber { get; set; }

        /// <summary>
        /// The event as a DNAEvent element with one child per value. Empty strings add no
        /// element. Without a document a new one is used.
        /// </summary>
        public string AsXml(XmlDocument xmlDoc)
        {
            var doc = xmlDoc ?? new XmlDocument();
            XmlNode node = doc.CreateElement("DNAEvent");
            XmlUtil.AddSubElement(doc, node, "Address", Address);
            XmlUtil.AddSubElement(doc, node, "EventIndex", EventIndex);
            XmlUtil.AddSubElement(doc, node, "EventTime", EventTime);
            XmlUtil.AddSubElement(doc, node, "HardwareDescription", HardwareDescription);
            XmlUtil.AddSubElement(doc, node, "Source", Source);
            XmlUtil.AddSubElement(doc, node, "SourceName", SourceName);
            XmlUtil.AddSubElement(doc, node, "Description", Description);
            XmlUtil.AddSubElement(doc, node, "LastName", LastName);
            XmlUtil.AddSubElement(doc, node, "FirstName", FirstName);
            XmlUtil.AddSubElement(doc, node, "UserId", UserId);
            XmlUtil.AddSubElement(doc, node, "CardNumber", CardNumber);
            return node.OuterXml;
        }
    }
}
