/*
 * Holds a password as a SecureString and converts it to and from a plain string through Data.
 * EncodeBase64 encrypts that string with Triple DES under a fixed key and returns Base64.
 * DecodeBase64 reverses this and returns the text without touching Password.
 */
#region Using Statements

using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

#endregion

namespace ObteZo.Framework
{
	public sealed class Passphrase
	{
		#region Constructors

		[SecurityCritical]
		public Passphrase()
		{
		}

		[SecurityCritical]
		public Passphrase(SecureString xiPassword)
		{
			Password = xiPassword;
		}

		#endregion

		#region Properties

		public SecureString Password { get; private set; }

		public string Data
		{
			[SecurityCritical]
			get
			{
				string result = string.Empty;

				if (null != Password)
				{
					// Reads from a copy so the stored Password is left as is, and ZeroFreeBSTR
					// clears the unmanaged buffer even if the conversion throws.
					using (SecureString secure = Password.Copy())
					{
						IntPtr instance = Marshal.SecureStringToBSTR(secure);

						try
						{
							result = Marshal.PtrToStringBSTR(instance);
						}
						finally
						{
							Marshal.ZeroFreeBSTR(instance);
						}
					}
				}

				return result;
			}
			[SecurityCritical]
			set
			{
				if (ReferenceEquals(value, null))
				{
					value = string.Empty;
				}

				using (SecureString passwordSecure = new SecureString())
				{
					for (int i = 0; i < value.Length; i++)
					{
						passwordSecure.AppendChar(value[i]);
					}

					try
					{
						// The built string is disposed when the using block ends, so a read-only
						// copy is kept; on CryptographicException Password is cleared before
						// rethrowing.
						Password = passwordSecure.Copy();
						Password.MakeReadOnly();
					}
					catch (CryptographicException)
					{
						Password = null;
						throw;
					}
				}
			}
		}

		#endregion

		#region Methods

		[SecurityCritical]
		public string EncodeBase64()
		{
			string result = string.Empty;

			TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
			DES.Key = kTripleDESKey;
			DES.Mode = CipherMode.ECB;
			// PKCS7 pads to the next 8-byte block: a 5-byte plaintext becomes 8 bytes, or 12
			// Base64 characters, and an 8-byte one gets a full extra block, giving 16.
			DES.Padding = PaddingMode.PKCS7;
			ICryptoTransform DESEncrypt = DES.CreateEncryptor();
			string plaintext = Data;

			// Convert the plaintext string to a byte array.
			byte[] plaintextBytes = Encoding.UTF8.GetBytes(plaintext);

			byte[] encryptedBytes = DESEncrypt.TransformFinalBlock(plaintextBytes, 0, plaintextBytes.Length);
			DES.Clear();

			// Convert the encrypted stream to a printable string.
			result = Convert.ToBase64String(encryptedBytes, 0, encryptedBytes.Length);
			return result;
		}

		[SecurityCritical]
		public string DecodeBase64(string xiBase64Encoded)
		{
			TripleDESCryptoServiceProvider DES = new TripleDESCryptoServiceProvider();
			DES.Key = kTripleDESKey;
			DES.Mode = CipherMode.ECB;
			DES.Padding = PaddingMode.PKCS7;
			ICryptoTransform DESDecrypt = DES.CreateDecryptor();

			// Grab encrypted bytes.
			byte[] encryptedBytes = Convert.FromBase64String(xiBase64Encoded);

			// Decrypt the bytes.
			byte[] decryptedBytes = DESDecrypt.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
			DES.Clear();

			return Encoding.UTF8.GetString(decryptedBytes);
		}

		[SecurityCritical]
		public override string ToString()
		{
			return Data;
		}

		#endregion

		#region Fields

		/// <summary>
		/// Triple DES accepts 16- or 24-byte keys, and ASCII encoding yields one byte per
		/// character.
		/// </summary>
		private static readonly byte[] kTripleDESKey = Encoding.ASCII.GetBytes("REPLACE-WITH-24-BYTE-KEY");

		#endregion
	}
}
