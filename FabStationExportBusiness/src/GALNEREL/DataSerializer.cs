/*
 * Reads and writes objects of any type as XML files, reporting success as a bool rather than
 * throwing. Each type gets one cached serializer through a nested generic static class. The reader
 * and writer settings are built once in the static constructor. Load and Save keep no state
 * between calls.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace GALNEREL
{
    public class DataSerializer
    {
        #region Fileds
        /// <summary>
        /// The runtime initialises Instance once per closed TItem on first use, so repeated calls
        /// for the same type reuse one serializer.
        /// </summary>
        private static class XmlSerializer<TItem>
        {
            public static readonly System.Xml.Serialization.XmlSerializer Instance = new System.Xml.Serialization.XmlSerializer(typeof(TItem));
        }
        private static readonly XmlWriterSettings XmlWriterSettings;
        private static readonly XmlReaderSettings XmlReaderSettings;
        #endregion
        #region Ctors
        static DataSerializer()
        {
            // Entitize writes newline characters in text as character entities so they are kept
            // when read back.
            XmlWriterSettings = new XmlWriterSettings { Indent = true, IndentChars = "  ", NewLineHandling = NewLineHandling.Entitize };
            XmlReaderSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                IgnoreProcessingInstructions = true,
                ValidationType = ValidationType.None,
                ValidationFlags = XmlSchemaValidationFlags.None
            };
        }
        #endregion
        #region Load/Save
        public static bool Load<TItem>(string path, out TItem item)
        {
            try
            {
                using (var fileStream = File.OpenRead(path))
                {
                    using (var xmlReader = XmlReader.Create(fileStream, XmlReaderSettings))
                    {
                        var result = XmlSerializer<TItem>.Instance.Deserialize(xmlReader);
                        // Deserialize returns object; a null result fails the type test, giving
                        // default and false.
                        item = result is TItem ? (TItem)result : default(TItem);
                        return result is TItem;
                    }
                }
            }
            catch
            {
                // A missing file, malformed XML or a serializer error all end here with default
                // and false.
                item = default(TItem);
                return false;
            }
        }
        public static bool Save<TItem>(string path, TItem item)
        {
            try
            {
                // File.Create truncates an existing file, so a failed serialize can leave it
                // partial while returning false.
                using (var fileStream = File.Create(path))
                {
                    using (var xmlWriter = XmlWriter.Create(fileStream, XmlWriterSettings))
                    {
                        XmlSerializer<TItem>.Instance.Serialize(xmlWriter, item);
                        return true;
                    }
                }
            }
            catch(Exception)
            {
                return false;
            }
        }
        #endregion
    }
}
