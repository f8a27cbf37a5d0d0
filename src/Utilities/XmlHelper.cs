using System;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace Utilities
{
    /// <summary>
    /// Provides XML helper methods including XML serialization and deserialization.
    /// </summary>
    public static class XmlHelper
    {
        //************************************************
        //            XML Serialization and Deserialization
        //************************************************

        /// <summary>
        /// Returns a deserialized object from a file.
        /// </summary>
        /// <typeparam name="T">Type of the returned object.</typeparam>
        /// <param name="path">The path of the file to read.</param>
        /// <returns>Deserialized object.</returns>
        public static T XmlDeserializeFromFile<T>(string path)
        {
            var serializer = new XmlSerializer(typeof(T));
            // StreamReader takes the encoding from a byte order mark and otherwise reads UTF-8.
            using (TextReader reader = new StreamReader(path))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        /// <summary>
        /// Writes a serialized XML file from an object.
        /// </summary>
        /// <typeparam name="T">Type of the object to serialize.</typeparam>
        /// <param name="path">The path of the file to write.</param>
        /// <param name="obj">Object to serialize.</param>
        public static void XmlSerializeToFile<T>(string path, T obj)
        {
            var serializer = new XmlSerializer(typeof(T));
            // false overwrites an existing file instead of appending. Encoding.UTF8 writes a byte
            // order mark before the XML.
            using (var xmlWriter = new StreamWriter(path, false, Encoding.UTF8))
            {
                serializer.Serialize(xmlWriter, obj);
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Writes a serialized XML file from an object.
        /// </summary>
        /// <typeparam name="T">Type of the object to serialize.</typeparam>
        /// <param name="path">The path of the file to write.</param>
        /// <param name="obj">Object to serialize.</param>
        /// <param name="encoding">The encoding used when writing to the output file.</param>
        public static void XmlSerializeToFile<T>(string path, T obj, Encoding encoding)
        {
            var serializer = new XmlSerializer(typeof(T));
            // false overwrites an existing file instead of appending. Whether a byte order mark is
            // written depends on the encoding passed in.
            using (var xmlWriter = new StreamWriter(path, false, encoding))
            {
                serializer.Serialize(xmlWriter, obj);
                xmlWriter.Close();
            }
        }

        /// <summary>
        /// Returns a deserialized object from an XML string.
        /// </summary>
        /// <typeparam name="T">Type of the returned object.</typeparam>
        /// <param name="xmlString">String that contains the XML.</param>
        /// <returns>Deserialized object.</returns>
        public static T XmlDeserializeFromString<T>(string xmlString)
        {
            object obj = null;
            var serializer = new XmlSerializer(typeof(T));

            using (var sr = new System.IO.StringReader(xmlString))
            {
                using (var xmlReader = new XmlTextReader(sr))
                {
                    // With no resolver, DTD and external entity references in the string are not
                    // fetched while reading.
                    xmlReader.XmlResolver = null;
                    obj = serializer.Deserialize(xmlReader);
                    xmlReader.Close();
                }
                sr.Close();
            }

            return (T)obj;
        }
        
        /// <summary>
        /// Returns the XML serialized from the specified object as String.
        /// </summary>
        /// <typeparam name="T">Type of the object to serialize.</typeparam>
        /// <param name="obj">Object to serialize.</param>
        /// <returns>XML string unicode encoded.</returns>
        public static string XmlSerializeToString<T>(T obj)
        {
            string xmlString = null;

            var serializer = new XmlSerializer(typeof(T));

            using (var ms = new MemoryStream())
            {
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.Encoding = Encoding.UTF8;

                using (var xmlWriter = XmlWriter.Create(ms, settings))
                {
                    serializer.Serialize(xmlWriter, obj);
                    xmlWriter.Close();
                }

                ms.Close();
                // GetBuffer returns the whole internal buffer, including unused bytes past the
                // written length, and the UTF-8 setting puts a byte order mark before the XML. The
                // two Substring calls drop both: everything before the first '<' and after the
                // last '>'.
                xmlString = Encoding.UTF8.GetString(ms.GetBuffer());
                xmlString = xmlString.Substring(xmlString.IndexOf('<'));
                xmlString = xmlString.Substring(0, xmlString.LastIndexOf('>') + 1);
            }

            return xmlString;
        }
    }
}
