using System;
using System.Globalization;
using System.Xml;

namespace Jalvaro.LiveReporting
{
    public static class XmlUtil
    {
        /// <summary>
        /// Null or empty values add no element and return null, so callers must allow a null
        /// result.
        /// </summary>
        public static XmlText AddSubElement(XmlDocument xmlDoc, XmlNode parentNode, string name, string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;

            XmlElement subNode = xmlDoc.CreateElement(name);
            XmlText e = xmlDoc.CreateTextNode(value);
            subNode.AppendChild(e);
            parentNode.AppendChild(subNode);
            return e;
        }

        /// <summary>
        /// -1 marks "no value" and adds no element.
        /// </summary>
        public static XmlText AddSubElement(XmlDocument xmlDoc, XmlNode parentNode, string name, int value)
        {
            if (value != -1)
                return AddSubElement(xmlDoc, parentNode, name, value.ToString(CultureInfo.InvariantCulture));
            else
                return null;
        }

        public static XmlText AddSubElement(XmlDocument xmlDoc, XmlNode parentNode, string name, uint value)
        {
            return AddSubElement(xmlDoc, parentNode, name, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Formats with the installed UI culture, unlike the int and uint overloads, which use the
        /// invariant culture.
        /// </summary>
        public static XmlText AddSubElement(XmlDocument xmlDoc, XmlNode parentNode, string name, long value)
        {
            return AddSubElement(xmlDoc, parentNode, name, value.ToString(CultureInfo.InstalledUICulture));
        }

        /// <summary>
        /// Converts to local time first and writes a month-first, 24-hour format, for example
        /// "03/07/2024 14:05:09".
        /// </summary>
        public static XmlText AddSubElement(XmlDocument xmlDoc, XmlNode parentNode, string name, DateTime value)
        {
            return AddSubElement(xmlDoc, parentNode, name, value.ToLocalTime().ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
        }

        public static XmlText AddSubElement(XmlDocument xmlDoc, XmlNode parentNode, string name, bool value)
        {
            // Booleans are written as "1" or "0".
            return AddSubElement(xmlDoc, parentNode, name, value?"1":"0");
        }

        /// <summary>
        /// Read an enum value from the XmlNode at the specified path. If the path or value is invalid then return the default value provided
        /// </summary>
        /// <typeparam name="T">The enum type</typeparam>
        /// <param name="parentNode">The XmlNode to search</param>
        /// <param name="pathName">The path (XPath) under this parent to locate the enum value</param>
        /// <param name="defaultValue">The value to return if the node and value are invalid</param>
        /// <returns></returns>
        public static T NodeEnumValue<T>(XmlNode parentNode, string pathName, T defaultValue) where T : struct, IComparable
        {
            XmlNode node= parentNode.SelectSingleNode(pathName);
            if(node != null)
            {
                if(typeof(T).IsEnum)
                {
                    // Enum names are matched ignoring case. A type that is not an enum always gets
                    // the default.
                    if (Enum.TryParse(node.InnerText, true, out T value))
                    {
                        return value;
                    }
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// Read an int value from an XmlNode at the given path
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="pathName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int NodeValue(XmlNode parentNode, string pathName, int defaultValue)
        {
            XmlNode node = parentNode.SelectSingleNode(pathName);
            if (node != null)
            {
                    // The default is only used when the node is missing. A node whose text is not
                    // numeric makes Convert throw instead.
                    return Convert.ToInt32(node.InnerText);
            }

            return defaultValue;
        }

        /// <summary>
        /// Read a string value from an XmlNode at the given path
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="pathName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static string NodeValue(XmlNode parentNode, string pathName, string defaultValue)
        {
            XmlNode node = parentNode.SelectSingleNode(pathName);
            if (node != null)
            {
                return node.InnerText;
            }

            return defaultValue;
        }

        /// <summary>
        /// Read a DateTime value from an XmlNode at the given path
        /// </summary>
        /// <param name="parentNode"></param>
        /// <param name="pathName"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static DateTime NodeValue(XmlNode parentNode, string pathName, DateTime defaultValue)
        {
            XmlNode node = parentNode.SelectSingleNode(pathName);
            if (node != null)
            {
                // Text without a zone is local time, as AddSubElement writes it; text with one is
                // converted to local time. Text that cannot be parsed throws instead of returning
                // the default.
                return DateTime.Parse(node.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal).ToLocalTime();
            }

            return defaultValue;
        }
    }
}
