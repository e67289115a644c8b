/*
 * Moves editor items through the Windows clipboard under a custom format name. Serialize writes
 * the collection as XML into a memory stream and puts it on the clipboard. Deserialize reads that
 * stream back with DTD processing off. CanDeserialize lets callers check for the format first.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Squared.Game.Serialization;
using System.Xml.Serialization;


namespace Labyrinth
{
    public class ClipboardItemCollection : StringValueDictionary<Object>
    {
        public const string FormatName = "Labyrinth.Editor.ClipboardItems";

        public ClipboardItemCollection()
        {
        }

        /// <summary>
        /// Each item is keyed by its zero-based position as a string, so a three-item array gives
        /// keys "0", "1" and "2" in array order.
        /// </summary>
        public ClipboardItemCollection(object[] items)
        {
            int i = 0;
            foreach (var item in items)
                this.Add((i++).ToString(), item);
        }

        public static bool CanDeserialize
        {
            get
            {
                return Clipboard.ContainsData(FormatName);
            }
        }

        public static ClipboardItemCollection Deserialize()
        {
            IDataObject clipboard = Clipboard.GetDataObject();
            // Null also comes back below when the XML root does not deserialize to this type,
            // because of the "as" cast.
            if (!clipboard.GetDataPresent(FormatName))
                return null;

            var serializer = new XmlSerializer(typeof(ClipboardItemCollection));
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            // The cast matches Serialize, which stores a MemoryStream; it is read from its start, since
            // the clipboard may hand back that same stream.
            var stream = (Stream)clipboard.GetData(FormatName);
            stream.Position = 0;
            using (var reader = XmlReader.Create(stream, settings))
                return serializer.Deserialize(reader) as ClipboardItemCollection;
        }

        public void Serialize()
        {
            Clipboard.Clear();

            MemoryStream stream = new MemoryStream();

            var serializer = new XmlSerializer(typeof(ClipboardItemCollection));
            serializer.Serialize(stream, this);

            var dataObject = new DataObject(FormatName, stream);
            // Passing true asks Windows to keep the data on the clipboard after this application
            // exits.
            Clipboard.SetDataObject(dataObject, true);
        }
    }
}
