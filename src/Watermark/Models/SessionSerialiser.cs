/*
 * Reads and writes a Session as XML through one XmlSerializer, built once for each instance.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Watermark.Models
{
    class SessionSerialiser
    {
        private readonly XmlSerializer _szr;

        public SessionSerialiser()
        {
            _szr = new XmlSerializer(typeof(Session));
        }

        public Session Deserialise(Stream sourceStream)
        {
            // DTDs are refused and no resolver is set, so a loaded file cannot pull in external
            // resources or expand entity definitions.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(sourceStream, settings))
            {
                return _szr.Deserialize(reader) as Session;
            }
        }

        /// <summary>
        /// Writes to the stream without closing it; the caller owns the stream, as it does in
        /// Deserialise.
        /// </summary>
        public void Serialise(Session session, Stream targetStream)
        {
            _szr.Serialize(targetStream, session);
        }
    }
}
