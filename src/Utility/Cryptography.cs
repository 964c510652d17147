using System;
using System.Security.Cryptography;
using System.Text;

namespace Quest.Licensing.Utility
{
	/// <summary>
	/// AES encryption of stored text, keyed by a key string
	/// </summary>
	internal static class Cryptography
	{
		/// <summary>
		/// Encrypt text to Base64
		/// </summary>
		/// <returns>True when the text was encrypted</returns>
		public static bool Encrypt(string text, string key, ref string result)
		{
			try
			{
				using (Aes aes = createAes(key))
				using (ICryptoTransform encryptor = aes.CreateEncryptor())
				{
					// The random IV leads the cipher text
					byte[] plain = Encoding.UTF8.GetBytes(text);
					byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
					byte[] data = new byte[aes.IV.Length + cipher.Length];
					aes.IV.CopyTo(data, 0);
					cipher.CopyTo(data, aes.IV.Length);
					result = Convert.ToBase64String(data);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Decrypt Base64 data written by Encrypt
		/// </summary>
		/// <returns>False when the data does not decrypt with the key</returns>
		public static bool Decrypt(string data, string key, ref string result)
		{
			try
			{
				byte[] bytes = Convert.FromBase64String(data);
				using (Aes aes = createAes(key))
				{
					// Split off the IV that leads the cipher text
					byte[] iv = new byte[aes.BlockSize / 8];
					Array.Copy(bytes, iv, iv.Length);
					aes.IV = iv;
					using (ICryptoTransform decryptor = aes.CreateDecryptor())
					{
						byte[] plain = decryptor.TransformFinalBlock(bytes, iv.Length, bytes.Length - iv.Length);
						result = Encoding.UTF8.GetString(plain);
					}
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// AES with a 256-bit key hashed from the key string
		/// </summary>
		private static Aes createAes(string key)
		{
			Aes aes = Aes.Create();
			using (SHA256 sha = SHA256.Create())
			{
				aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
			}
			return aes;
		}
	}
}
