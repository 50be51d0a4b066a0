using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

public static class BuildInfo
{
    [DataContract]
    private class BuildInfoData
    {
        [DataMember]
        public DateTime TimeStamp { get; set; }
    }

    /// <summary>
    /// Parsed once on first access of TimeStampUtc; if the factory throws, Lazy caches the
    /// exception and rethrows it on every later access.
    /// </summary>
    private static readonly Lazy<BuildInfoData> _data = new Lazy<BuildInfoData>(BuildInfoDataFactory);

    private static BuildInfoData BuildInfoDataFactory()
    {
        var assembly = typeof(BuildInfo).GetTypeInfo().Assembly;
        var resourceStream = assembly.GetManifestResourceStream("BuildInfo.json");

        // Positions the stream at the first '{' so any leading byte-order mark does not reach the
        // JSON serializer.
        resourceStream.SkipBOM();

        var settings = new DataContractJsonSerializerSettings
        {
            DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
        };

        var serializer = new DataContractJsonSerializer(typeof(BuildInfoData), settings);
        return serializer.ReadObject(resourceStream) as BuildInfoData;
    }

    private static void SkipBOM(this Stream stream)
    {
        for (;;)
        {
            var b = stream.ReadByte();
            // No '{' anywhere: rewind to the start and let the serializer report the bad content.
            if (b == -1)
            {
                stream.Seek(0, SeekOrigin.Begin);
                break;
            }
            // Every BOM byte listed below differs from 0x7B, so scanning for '{' also skips any
            // BOM.
            if (b == '{')
            {
                // Back off one byte so start of real char is the '{'
                stream.Seek(-1, SeekOrigin.Current);
                break;
            }
            // otherwise just keep seeking...
        }
        // UTF-8 BOM = 0xEF, 0xBB, 0xBF
        // UTF-32 LE BOM = 0xFF, 0xFE, 0x00, 0x00
        // UTF-32 BE BOM = 0x00, 0x00, 0xFE, 0xFF
        // UTF-16 LE BOM = 0xFF, 0xFE
        // so can really only skip until we find the { character (0x7B)
    }


    public static DateTime TimeStampUtc => _data.Value.TimeStamp;
}
