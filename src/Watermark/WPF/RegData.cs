/*
 * Holds registration email, code and PC name, saving and loading them as XML through
 * XmlSerializer.
 */
using System.IO;
using System.Xml.Serialization;

namespace Watermark.WPF
{
	public class RegData
	{
		public string RegEmail;
		public string RegCode;
		public string RegPCName;

		/// <summary>
		/// Returns false instead of throwing when writing fails.
		/// </summary>
		public bool Save(string FName)
		{
			var xs = new XmlSerializer(typeof(RegData));
			try
			{
				var xw = new StreamWriter(FName);
				xs.Serialize(xw, this);
				xw.Close();
				return true;
			}
			catch
			{
				return false;
			}
		}

		public static RegData Load(string FName)
		{
			var xs = new XmlSerializer(typeof(RegData));

			try
			{
				var xr = new StreamReader(FName);
				var dat = (RegData)xs.Deserialize(xr);
				xr.Close();
				return dat;
			}
			catch
			{

				// Any failure, including a missing file, gives an empty RegData with null fields.
				return new RegData();
			}

		}
	}
}
