/*
 * Describes a music source built from the attributes of a service XML element, and maps its type
 * string onto ServiceType.
 */
using System;
using Crestron.SimplSharp.CrestronXmlLinq;

namespace BluOs
{
    public class Service
    {
        public String Name;
        public String DisplayName;
        public String Icon;
        public ServiceType Type;

        /// <summary>
        /// Neither constructor sets these URL and notification fields, so they start out null.
        /// </summary>
        public String BackUrl;
        public String SkipUrl;
        public String LoveUrl;
        public String BanUrl;

        public String LoveNotification;
        public String BanNotification;

        public Service(XElement serviceData)
        {
            // The name, displayname and type attributes are required, because Attribute returns
            // null when one is absent and reading its Value then throws.
            this.Name = serviceData.Attribute("name").Value;
            this.DisplayName = serviceData.Attribute("displayname").Value;
            // For a service named KKbox, the display name replaces Name.
            if (this.Name == "KKbox")
                this.Name = this.DisplayName;


            // Services without an icon attribute get the library icon path.
            this.Icon = serviceData.Attribute("icon") != null ? serviceData.Attribute("icon").Value : "/images/LibraryIcon.png";


            // The match is case-sensitive, and any unknown type string becomes LocalMusic, so it
            // cannot be told apart from a real LocalMusic service.
            switch (serviceData.Attribute("type").Value)
            {
                case "LocalMusic":
                    this.Type = ServiceType.LocalMusic;
                    break;
                case "Alarms":
                    this.Type = ServiceType.Alarms;
                    break;
                case "RadioService":
                    this.Type = ServiceType.RadioService;
                    break;
                case "CloudService":
                    this.Type = ServiceType.CloudService;
                    break;
                case "AudioInputs":
                    this.Type = ServiceType.AudioInputs;
                    break;
                default:
                    this.Type = ServiceType.LocalMusic;
                    break;
            }
        }

        /// <summary>
        /// Only Name is set, so Type keeps its default of LocalMusic.
        /// </summary>
        public Service()
        {
            this.Name = string.Empty;
        }
    }

    public enum ServiceType
    {
        LocalMusic = 0,
        Alarms = 1,
        RadioService = 2,
        CloudService = 3,
        AudioInputs = 4
    }
}
