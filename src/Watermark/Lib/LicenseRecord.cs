/*
 * Holds a license key and a hex payload, checks the payload's ECDSA signature against a
 * caller-supplied public key, and stores both in a file XORed with a key derived from the Windows
 * volume serial number. LoadFromFile undoes the XOR and splits the text into key and payload.
 * CreateRecord then parses the version and calls Verify, which checks the signature over
 * ComputeFingerprint's hash and reports the outcome through a callback. SaveProtected writes the
 * format LoadFromFile reads, so a file only decodes where GetVolumeSerial yields the same string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Encoders;
using Environment = System.Environment;

internal class LicenseRecord
{
	public string LicenseKey { get; set; }

	public string Version { get; set; }

	public string Payload { get; private set; }

	/// <summary>
	/// The signed message is the SHA-256 of key and Version formatted together, so changing either
	/// one invalidates the signature. Encoding.ASCII turns any non-ASCII character in the key into
	/// '?'.
	/// </summary>
	public byte[] ComputeFingerprint()
	{
		return HashBytes(
			CreateSha256(),
			GetBytes(GetAsciiEncoding(),
				FormatString(ModuleContainer.at<string>(2363401489u), this.LicenseKey,
					this.Version)));
	}

	[DllImport("Kernel32.dll", EntryPoint = "GetVolumeInformation", CharSet = CharSet.Auto, SetLastError = true)]
	private static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
		out uint volumeSerialNumber, out uint maximumComponentLength,
		out LicenseRecord.FileSystemFlags fileSystemFlags, StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

	/// <summary>
	/// The first four payload characters are the version in hex; for example "000A" parses to 10
	/// before formatting. Any exception, including one thrown by the callback, makes this return
	/// null. Otherwise the record is returned, so a rejected signature gives null only when the
	/// callback throws, as LoadContext.ValidateResult does.
	/// </summary>
	public static LicenseRecord CreateRecord(string licenseKey, string payload,
		Func<string> func, Action<LicenseRecord> action)
	{
		LicenseRecord result;
		try
		{
			var record = new LicenseRecord
			{
				LicenseKey = licenseKey,
				Version =
					int.Parse(SliceString(payload, 0, 4), NumberStyles.HexNumber).ToString(ModuleContainer.at<string>(3382592300u)),
				Payload = payload
			};
			record.Verify(func(), action);
			result = record;
		}
		catch
		{
			result = null;
		}

		return result;
	}

	public static LicenseRecord LoadFromFile(string path, Func<string> func)
	{
		// The context keeps the split parts so the callback can put both in its exception message.
		var context = new LicenseRecord.LoadContext();
		if (!FileExists(path))
		{
			return null;
		}

		var array = ReadFileBytes(path);
		var array2 = GetBytes(GetUtf8Encoding(), GetVolumeSerial());
		// XOR with the repeating volume key: byte i uses key byte i mod key length. For example,
		// with a 9-byte key, byte 10 uses key byte 1. The loop in SaveProtected applies the same
		// operation, so each reverses the other.
		for (var i = 0; i < array.Length; i++)
		{
			array[i] ^= array2[i % array2.Length];
		}

		context.parts = SplitLines(DecodeString(GetUtf8Encoding(), array), new char[]
		{
			'\n'
		});
		// Exactly one newline is expected. Text decoded with another machine's key, or holding
		// extra lines, usually fails this check and returns null.
		if (context.parts.Length != 2)
		{
			return null;
		}

		return LicenseRecord.CreateRecord(context.parts[0],
			context.parts[1], func,
			new Action<LicenseRecord>(context.ValidateResult));
	}

	public void SaveProtected(string path)
	{
		var array = GetBytes(GetUtf8Encoding(),
			FormatString(ModuleContainer.ap<string>(1010038066u), this.LicenseKey,
				this.Payload));
		var array2 = GetBytes(GetUtf8Encoding(), GetVolumeSerial());
		// Same XOR as in LoadFromFile, so the written file reads back only where the volume key
		// matches.
		for (var i = 0; i < array.Length; i++)
		{
			array[i] ^= array2[i % array2.Length];
		}

		WriteFileBytes(path, array);
	}

	/// <summary>
	/// After the four version characters, two hex characters give the length L of r, the next L hex
	/// characters are r, and the rest is s. For example, "0001"+"02"+"1F"+"A3" gives version 1, r =
	/// 0x1F and s = 0xA3. Parse, key or callback errors fall into the catch, which reports null.
	/// </summary>
	public void Verify(string publicKey, Action<LicenseRecord> action)
	{
		byte length = 0;
		BigInteger serial = null;
		BigInteger serial2 = null;
		try
		{
			// The k calculator is used only when signing; verification needs just the public key.
			ECDsaSigner signer = CreateSigner(CreateKCalculator(CreateDigest()));
			InitSigner(signer, false,
				CreatePublicKey(DecodeBase64(publicKey)));
			var array = this.ComputeFingerprint();
			length = byte.Parse(
				SliceString(this.Payload, 4, 2),
				NumberStyles.HexNumber);
			serial = ParseBigInteger(
				SliceString(this.Payload, 6, length), 16);
			serial2 = ParseBigInteger(
				SliceFrom(this.Payload, 6 + length), 16);
			action.Invoke(
				CheckSignature(signer, array, serial, serial2)
					? this
					: null);
		}
		catch
		{
			action.Invoke(null);
		}
	}

	public string ComputePayloadHash()
	{
		// Returns null for a null or empty payload. Otherwise it returns the SHA-1 of the UTF-8
		// payload as uppercase hex, with one substring removed from BitConverter's dash-separated
		// output.
		if (IsEmpty(this.Payload))
		{
			return null;
		}

		SHA1 sHA = CreateSha1();
		string result;
		try
		{
			result = ReplaceText(
				ToUpperCase(
					ToHexString(HashBytes(sHA,
						GetBytes(GetUtf8Encoding(), this.Payload)))),
				ModuleContainer.ap<string>(852101659u), string.Empty);
		}
		finally
		{
			if (sHA != null)
			{
				DisposeResource(sHA);
			}
		}

		return result;
	}

	private static string GetVolumeSerial()
	{
		// Reads the serial number of the volume that holds the Windows folder. If the call fails,
		// a fixed fallback string is returned instead, and saving and loading then share that key.
		var root = GetRootDirectory(GetSpecialFolderPath(Environment.SpecialFolder.Windows));
		var volumeName = CreateStringBuilder(261);
		var fileSystemName = CreateStringBuilder(261);
		long high;
		long low;
		uint serialNumber;
		uint maxComponentLength;
		LicenseRecord.FileSystemFlags flags;
		if (!LicenseRecord.GetVolumeInformation(root, volumeName, GetCapacity(volumeName),
			    out serialNumber, out maxComponentLength, out flags, fileSystemName,
			    GetCapacity(fileSystemName)))
		{
			return ModuleContainer.ao<string>(86700212u);
		}

		// Splits the 32-bit serial into 16-bit halves, each padded to four characters. For
		// example, 0x12345678 gives high 0x1234 and low 0x5678.
		high = serialNumber / 65536L;
		low = serialNumber - high * 65536L;
		return string.Format(ModuleContainer.ao<string>(2137841079u),
			high.ToString(ModuleContainer.ao<string>(604506311u)).PadLeft(4, '0'),
			low.ToString(ModuleContainer.ar<string>(1996813150u)).PadLeft(4, '0'));
	}

	internal static SHA256 CreateSha256()
	{
		return SHA256.Create();
	}

	internal static Encoding GetAsciiEncoding()
	{
		return Encoding.ASCII;
	}

	internal static string FormatString(string format, object arg0, object arg1)
	{
		return string.Format(format, arg0, arg1);
	}

	internal static byte[] GetBytes(Encoding encoding, string text)
	{
		return encoding.GetBytes(text);
	}

	internal static byte[] HashBytes(HashAlgorithm algorithm, byte[] data)
	{
		return algorithm.ComputeHash(data);
	}

	internal static string SliceString(string text, int startIndex, int length)
	{
		return text.Substring(startIndex, length);
	}

	internal static bool FileExists(string path)
	{
		return File.Exists(path);
	}

	internal static byte[] ReadFileBytes(string path)
	{
		return File.ReadAllBytes(path);
	}

	internal static Encoding GetUtf8Encoding()
	{
		return Encoding.UTF8;
	}

	internal static string DecodeString(Encoding encoding, byte[] data)
	{
		return encoding.GetString(data);
	}

	internal static string[] SplitLines(string text, char[] separators)
	{
		return text.Split(separators);
	}

	internal static void WriteFileBytes(string path, byte[] data)
	{
		File.WriteAllBytes(path, data);
	}

	internal static Sha256Digest CreateDigest()
	{
		return new Sha256Digest();
	}

	internal static HMacDsaKCalculator CreateKCalculator(IDigest digest)
	{
		return new HMacDsaKCalculator(digest);
	}

	internal static ECDsaSigner CreateSigner(IDsaKCalculator calculator)
	{
		return new ECDsaSigner(calculator);
	}

	internal static byte[] DecodeBase64(string text)
	{
		return Base64.Decode(text);
	}

	internal static AsymmetricKeyParameter CreatePublicKey(byte[] data)
	{
		return PublicKeyFactory.CreateKey(data);
	}

	internal static void InitSigner(ECDsaSigner signer, bool forSigning, ICipherParameters parameters)
	{
		signer.Init(forSigning, parameters);
	}

	internal static BigInteger ParseBigInteger(string text, int radix)
	{
		return new BigInteger(text, radix);
	}

	internal static string SliceFrom(string text, int startIndex)
	{
		return text.Substring(startIndex);
	}

	internal static bool CheckSignature(ECDsaSigner signer, byte[] message, BigInteger r, BigInteger s)
	{
		return signer.VerifySignature(message, r, s);
	}

	internal static bool IsEmpty(string text)
	{
		return string.IsNullOrEmpty(text);
	}

	internal static SHA1 CreateSha1()
	{
		return SHA1.Create();
	}

	internal static string ToHexString(byte[] data)
	{
		return BitConverter.ToString(data);
	}

	internal static string ToUpperCase(string text)
	{
		return text.ToUpper();
	}

	internal static string ReplaceText(string text, string oldValue, string newValue)
	{
		return text.Replace(oldValue, newValue);
	}

	internal static void DisposeResource(IDisposable resource)
	{
		resource.Dispose();
	}

	internal static string GetSpecialFolderPath(Environment.SpecialFolder folder)
	{
		return Environment.GetFolderPath(folder);
	}

	internal static string GetRootDirectory(string path)
	{
		return Directory.GetDirectoryRoot(path);
	}

	internal static StringBuilder CreateStringBuilder(int capacity)
	{
		return new StringBuilder(capacity);
	}

	internal static int GetCapacity(StringBuilder builder)
	{
		return builder.Capacity;
	}

	[Flags]
	public enum FileSystemFlags : uint
	{
		CaseSensitiveSearch = 1u,
		CasePreservedNames = 2u,
		UnicodeOnDisk = 4u,
		PersistentACLS = 8u,
		FileCompression = 16u,
		VolumeQuotas = 32u,
		SupportsSparseFiles = 64u,
		SupportsReparsePoints = 128u,
		VolumeIsCompressed = 32768u,
		SupportsObjectIDs = 65536u,
		SupportsEncryption = 131072u,
		NamedStreams = 262144u,
		ReadOnlyVolume = 524288u,
		SequentialWriteOnce = 1048576u,
		SupportsTransactions = 2097152u
	}

	private sealed class LoadContext
	{
		public string[] parts;

		/// <summary>
		/// Throws when verification reported null. Called from Verify's try, it runs again from the
		/// catch, and the second throw reaches CreateRecord, which returns null.
		/// </summary>
		internal void ValidateResult(LicenseRecord record)
		{
			if (record == null)
			{
				throw CreateInvalidOperation(FormatMessage(
					ModuleContainer.aq<string>(1486575878u),
					this.parts[0],
					this.parts[1]));
			}
		}

		internal static string FormatMessage(string format, object arg0, object arg1)
		{
			return string.Format(format, arg0, arg1);
		}

		internal static InvalidOperationException CreateInvalidOperation(string message)
		{
			return new InvalidOperationException(message);
		}
	}
}
