using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LibDcAgent
{
	/// <summary>
	/// AES (Rijndael, 256-bit key) of text with a key derived from a pass phrase and the given
	/// init vector; the cipher text is Base64.
	/// </summary>
	public class RijndaelEnhanced
	{
		ICryptoTransform _encryptor;
		ICryptoTransform _decryptor;

		public RijndaelEnhanced(string passPhrase, string initVector)
		{
			byte[] salt = Encoding.ASCII.GetBytes(initVector);
			byte[] key = new Rfc2898DeriveBytes(passPhrase, salt, 1000).GetBytes(32);
			RijndaelManaged cipher = new RijndaelManaged();
			cipher.Mode = CipherMode.CBC;
			cipher.Padding = PaddingMode.PKCS7;
			byte[] iv = new byte[16];
			Array.Copy(salt, iv, Math.Min(salt.Length, iv.Length));
			_encryptor = cipher.CreateEncryptor(key, iv);
			_decryptor = cipher.CreateDecryptor(key, iv);
		}

		public string Encrypt(string plainText)
		{
			byte[] data = Encoding.UTF8.GetBytes(plainText);
			return Convert.ToBase64String(_encryptor.TransformFinalBlock(data, 0, data.Length));
		}

		public string Decrypt(string cipherText)
		{
			byte[] data = Convert.FromBase64String(cipherText);
			return Encoding.UTF8.GetString(_decryptor.TransformFinalBlock(data, 0, data.Length));
		}
	}
}
