/*
 * Holds one queue entry parsed from a song XML element, with title and artist kept as
 * SimplSharpString.
 */
using Crestron.SimplSharp;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace BluOs
{
    public class QueueListItem
    {
        public SimplSharpString Title;
        public SimplSharpString Artist;
        public string Id;
        public string Service;

        /// <summary>
        /// Id stays null here.
        /// </summary>
        public QueueListItem()
        {
            this.Title = string.Empty;
            this.Artist = string.Empty;
            this.Service = string.Empty;
        }
        public QueueListItem(XElement data)
        {
            this.Title = data.Element("title") != null ? data.Element("title").Value : string.Empty;
            // The artist text comes from the "art" child element.
            this.Artist = data.Element("art") != null ? data.Element("art").Value : string.Empty;
            this.Service = data.Attribute("service") != null ? data.Attribute("service").Value : string.Empty;
            // Id is left null when the attribute is missing, while the other fields fall back to
            // empty strings.
            if (data.Attribute("id") != null)
            {
                Id = data.Attribute("id").Value;
            }
        }
    }

}
