/*
 * Encrypts text to hex and decrypts it back with AES, keyed by hashing the AESKey app setting, and
 * offers an MD5 hex digest helper. The constructor reads and hashes the setting once. Each call
 * then builds a new cipher from that key and a fixed IV, so AES instances sharing the setting can
 * decrypt each other's output. The _iAES interface, tagged with a COM Guid, exposes only
 * decryptHex.
 */
using System;
using System.Web.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace AlneVia
{
	/// <summary>
	/// Summary description for _iAES.
	/// </summary>
	[Guid("B4E80763-05DD-4425-B1A5-5A76859AA92E")]
	public interface _iAES
	{
		string  decryptHex( string hexString );	
	}
}

namespace AlneVia
{
	/// <summary>
	/// AES (CBC, PKCS7) of text to hex and back; the key is the AESKey setting of the application's configuration.
	/// </summary>
	public class AES : _iAES
	{
		/// <summary>
		/// SHA-256 of the setting gives 32 bytes, so the cipher is AES-256 whatever the setting's
		/// length.
		/// </summary>
		private readonly byte[] key;

		public AES()
		{
			string lcKey = System.Configuration.ConfigurationManager.AppSettings["AESKey"];
			if (String.IsNullOrEmpty(lcKey))
				throw new System.Configuration.ConfigurationErrorsException("AES: the AESKey setting is missing");
			key = SHA256.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(lcKey));
		}

		private SymmetricAlgorithm Cipher()
		{
			Aes aes = Aes.Create();
			aes.Key = key;
			// The IV is fixed rather than stored with the data, so decryptHex rebuilds the same
			// cipher encryptToHex used.
			aes.IV = new byte[16];
			return aes;
		}

		public string encryptToHex( string plainText )
		{
			byte[] data = System.Text.Encoding.UTF8.GetBytes(plainText ?? "");
			using (SymmetricAlgorithm aes = Cipher())
				data = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
			// "0A-FF" becomes "0AFF", two uppercase hex digits per byte; an empty input pads to
			// one 16-byte block, so it gives 32 digits.
			return BitConverter.ToString(data).Replace("-", "");
		}

		public string decryptHex( string hexString )
		{
			// Integer halving means the last character of an odd-length string is ignored.
			byte[] data = new byte[hexString.Length / 2];
			for (int c = 0; c < data.Length; c++)
				data[c] = Convert.ToByte(hexString.Substring(c * 2, 2), 16);
			using (SymmetricAlgorithm aes = Cipher())
				data = aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
			return System.Text.Encoding.UTF8.GetString(data);
		}
	}

	public class Util
	{
		public static string getMD5Hash( string text )
		{
			return FormsAuthentication.HashPasswordForStoringInConfigFile(text, "MD5");
		}
	}
}
