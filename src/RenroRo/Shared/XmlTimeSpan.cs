/*
 * Wraps a TimeSpan so that XmlSerializer stores it as element text through XmlConvert, as ISO 8601
 * duration text such as PT1H30M. The implicit operators let callers pass it wherever a TimeSpan is
 * used.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace RenroRo.Shared
{
    /// <summary>
    /// The form in which XmlSerializer writes and reads a TimeSpan (ISO 8601 duration text).
    /// </summary>
    public class XmlTimeSpan
    {
        private TimeSpan value;

        /// <summary>
        /// XmlSerializer needs this empty constructor to create the object before it sets Text.
        /// </summary>
        public XmlTimeSpan()
        {
        }

        public XmlTimeSpan(TimeSpan value)
        {
            this.value = value;
        }

        [XmlText]
        public string Text
        {
            get { return XmlConvert.ToString(value); }
            set { this.value = XmlConvert.ToTimeSpan(value); }
        }

        public static implicit operator TimeSpan(XmlTimeSpan span)
        {
            // A missing element, read as null, converts to TimeSpan.Zero.
            return span == null ? TimeSpan.Zero : span.value;
        }

        public static implicit operator XmlTimeSpan(TimeSpan span)
        {
            return new XmlTimeSpan(span);
        }
    }
}
