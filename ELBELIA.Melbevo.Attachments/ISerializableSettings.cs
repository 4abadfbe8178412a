namespace ELBELIA.Melbevo.Attachments
{
    /// <summary>
    /// Lets the XML storage be swapped for another implementation through
    /// ZebraPrinterSettings.Manager.
    /// </summary>
    public interface ISerializableSettings<T>
    {
        // Deserializes a settings instance from an Xml file at "filePath" and returns the deserialized settings
        // instance.
        T Deserialize(string filePath);

        // Serializes the "settings" instance to an Xml file at "path".
        void Serialize(string path, T settings);
    }
}
