// Stand-in for Windows Installer's managed API (the real one needs msi.dll, which only Windows
// has): just the members that the custom actions call. A Session holds the properties that its
// host gives it, and records the messages and the properties that an action sets.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success,
        UserExit,
        Failure
    }

    /// <summary>
    /// Message kinds, with Windows Installer's values; the low bits are left for the icon and
    /// button flags that a caller ORs in.
    /// </summary>
    public enum InstallMessage
    {
        Error = 0x02000000,
        Warning = 0x03000000,
        ActionData = 0x09000000
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Record : IDisposable
    {
        private readonly string[] fields;

        public Record() : this(0)
        {
        }

        public Record(int fieldCount)
        {
            fields = new string[fieldCount + 1];
        }

        /// <summary>Field 0, the template of the message.</summary>
        public string FormatString
        {
            get { return fields[0]; }
            set { fields[0] = value; }
        }

        public void SetString(int field, string value)
        {
            fields[field] = value;
        }

        public void Dispose()
        {
        }
    }

    public class CustomActionData
    {
        private readonly string data;

        public CustomActionData(string data)
        {
            this.data = data;
        }

        public override string ToString()
        {
            return data;
        }
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties;

        public Session(IDictionary<string, string> properties)
        {
            this.properties = new Dictionary<string, string>(properties);
        }

        /// <summary>Properties in the order the action set them.</summary>
        public List<KeyValuePair<string, string>> SetProperties { get; } = new List<KeyValuePair<string, string>>();

        /// <summary>Messages as their kind, without the icon and button bits, and their text.</summary>
        public List<KeyValuePair<InstallMessage, string>> Messages { get; } = new List<KeyValuePair<InstallMessage, string>>();

        /// <summary>An unset property reads as an empty string, as in Windows Installer.</summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set
            {
                properties[property] = value;
                SetProperties.Add(new KeyValuePair<string, string>(property, value));
            }
        }

        public CustomActionData CustomActionData
        {
            get { return new CustomActionData(this["CustomActionData"]); }
        }

        public void Message(InstallMessage messageType, Record record)
        {
            Messages.Add(new KeyValuePair<InstallMessage, string>((InstallMessage)((int)messageType & unchecked((int)0xFF000000)), record.FormatString));
        }
    }
}
