/*
 * Holds the five Zebra printer options as an XML-serializable value object, copies them from and
 * back into a ZebraPrinterAttachment, and reads and writes them as XML files. An instance built
 * from an attachment snapshots its current values, and LoadAllSettings pushes them back through
 * SetSetting. The class also acts as its own serializer, reached through the static Manager
 * property unless another implementation is assigned. Equality and hashing cover all five values,
 * so distinct instances with identical settings compare equal.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using ELBELIA.Melbevo.Attachments.Properties;
using ELBELIA.Devices;

namespace ELBELIA.Melbevo.Attachments
{
    [Serializable]
    [XmlRoot(ElementName = "ZebraPrinterSettings", Namespace = "urn:juniper:plugin:zebrasettings", IsNullable = false)]
    public class ZebraPrinterSettings : ISerializableSettings<ZebraPrinterSettings>
    {
        #region Fields

        // Default instance that represents the application defaults if none have been registered.  The "Defaults"
        // instance should never be null; initialize at first request.
        private static ZebraPrinterSettings _defaults;
        // Default instance of an implementation of "ISerializableSettings<T>" that used to serialize and deserialize
        // configuration settings.
        private static ISerializableSettings<ZebraPrinterSettings> _settings;

        #endregion

        #region Constructors

        /// <summary>
        /// Passing null gives the same values as Defaults: empty strings, one copy, and pre-plot
        /// printing off. XmlSerializer needs this parameterless constructor.
        /// </summary>
        public ZebraPrinterSettings() : this(null)
        {
            // Left Blank
        }

        public ZebraPrinterSettings(ZebraPrinterAttachment plugin)
        {
            if (plugin != null)
            {
                PrinterName = plugin.PrinterName;
                CopiesPerPlot = plugin.CopiesPerPlot;
                LabelTemplate = plugin.LabelTemplate;
                PrintFromDataIdName = plugin.PrintFromDataIdName;
                PrePlotPrint = plugin.PrePlotPrint;
            }
            else
            {
                PrinterName = string.Empty;
                CopiesPerPlot = 1;
                LabelTemplate = string.Empty;
                PrintFromDataIdName = string.Empty;
                PrePlotPrint = false;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// XmlSerializer leaves out CopiesPerPlot when it equals 1; on reading, a missing element
        /// keeps the constructor's value of 1.
        /// </summary>
        [System.ComponentModel.DefaultValue(1)]
        public int CopiesPerPlot { get; set; }

        public static ZebraPrinterSettings Defaults
        {
            // Created on first access and cached after that; the one shared instance has public
            // setters, so a change made through it is seen by every later caller.
            get { return _defaults ?? (_defaults = new ZebraPrinterSettings
            {
                PrinterName = string.Empty,
                CopiesPerPlot = 1,
                LabelTemplate = string.Empty,
                PrintFromDataIdName = string.Empty,
                PrePlotPrint = false,
            }); }
        }

        public string LabelTemplate { get; set; }

        // Gets/Sets the settings serializer. When none has been set, a new settings instance is returned, which
        // deserializes/serializes a settings instance to/from Xml.
        public static ISerializableSettings<ZebraPrinterSettings> Manager
        {
            // With no serializer assigned, each access builds a new instance to act as the XML
            // serializer, and that instance is not stored in _settings.
            get { return _settings ?? (new ZebraPrinterSettings()); }
            protected internal set { _settings = value; }
        }

        public bool PrePlotPrint { get; set; }

        public string PrinterName { get; set; }

        public string PrintFromDataIdName { get; set; }        

        #endregion

        #region Methods

        // Deserializes a settings instance from an Xml file at "filePath" and returns the deserialized settings
        // instance.
        public ZebraPrinterSettings Deserialize(string filePath)
        {
            // FileMode.Open throws if the file does not exist; FileShare.Read still lets other
            // readers open the file at the same time.
            using (Stream reader = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The root element must match the XmlRoot name and namespace declared on this
                // class, or deserialization throws.
                XmlSerializer serializer = new XmlSerializer(typeof(ZebraPrinterSettings));

                // Call the Deserialize method to restore the configuration settings stored in the XML file.
                return (ZebraPrinterSettings)serializer.Deserialize(reader);
            }
        }

        // Serializes the "settings" instance to an Xml file at "path".
        public void Serialize(string path, ZebraPrinterSettings settings)
        {
            // Null and empty paths both throw ArgumentNullException.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");

            // FileMode.Create truncates any existing file at the path.
            using (Stream writer = new FileStream(path, FileMode.Create))
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                // Binding the empty prefix to the settings namespace writes it as the default
                // xmlns, so elements carry no prefix.
                ns.Add("", "urn:juniper:plugin:zebrasettings");

                XmlSerializer serializer = new XmlSerializer(typeof(ZebraPrinterSettings));
                serializer.Serialize(writer, settings, ns);
            }
        }

        /// <summary>
        /// The static object.Equals handles nulls first (two nulls are equal, one null is not) and
        /// only then calls the override.
        /// </summary>
        public static bool operator ==(ZebraPrinterSettings left, ZebraPrinterSettings right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ZebraPrinterSettings left, ZebraPrinterSettings right)
        {
            return !Equals(left, right);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // The exact type check means a subclass instance never equals a base instance, even
            // when all five values match.
            if (obj.GetType() != this.GetType()) return false;
            return Equals((ZebraPrinterSettings)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes the same five values that Equals compares, with null strings counted as
                // 0. Unchecked lets the multiply by 397 wrap around instead of throwing. The
                // properties are mutable, so the hash changes whenever a setting changes.
                var hashCode = (PrinterName != null ? PrinterName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (LabelTemplate != null ? LabelTemplate.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (PrintFromDataIdName != null ? PrintFromDataIdName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ CopiesPerPlot;
                hashCode = (hashCode * 397) ^ PrePlotPrint.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Writes each value back into the plugin, passing true as the third argument every time.
        /// The PrePlotPrint key comes from ComponentContainer.GetPropertyName on this class's
        /// property rather than from a ZebraPrinterAttachment constant.
        /// </summary>
        public void LoadAllSettings(ZebraPrinterAttachment plugin)
        {
            plugin.SetSetting(ZebraPrinterAttachment.ZpaPrinterNamePropertyName, PrinterName, true);
            plugin.SetSetting(ZebraPrinterAttachment.ZpaCopiesPropertyName, CopiesPerPlot, true);
            plugin.SetSetting(ZebraPrinterAttachment.ZpaLabelTemplatePropertyName, LabelTemplate, true);
            plugin.SetSetting(ZebraPrinterAttachment.ZpaPrintEnabledFromDataPropertyName, PrintFromDataIdName, true);
            plugin.SetSetting(ComponentContainer.GetPropertyName(() => PrePlotPrint), PrePlotPrint, true);
        }

        /// <summary>
        /// Expects a non-null argument, which Equals(object) ensures. Static string.Equals treats
        /// two nulls as equal but null and "" as different, so a null PrinterName does not match an
        /// empty one.
        /// </summary>
        protected bool Equals(ZebraPrinterSettings other)
        {
            return string.Equals(PrinterName, other.PrinterName) && string.Equals(PrintFromDataIdName, other.PrintFromDataIdName) && string.Equals(LabelTemplate, other.LabelTemplate) && CopiesPerPlot == other.CopiesPerPlot && PrePlotPrint == other.PrePlotPrint;
        }

        #endregion
    }
}
