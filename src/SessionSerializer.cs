/*
 * Reads and writes a Session as XML on caller-owned streams, reusing one XmlSerializer built for
 * the Session type.
 */
using System.IO;
using System.Xml.Serialization;
using Watermark.Models;

class SessionSerializer
{
	private readonly XmlSerializer _serializer;

	public SessionSerializer()
	{
		_serializer = new XmlSerializer (typeof (Session));
	}

	public Session ReadSession (Stream stream)
	{
		return _serializer.Deserialize (stream) as Session;
	}

	public void WriteSession (Session session, Stream stream)
	{
		_serializer.Serialize (stream, session);
	}
}
