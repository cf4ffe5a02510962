using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PelriVik.Utilities
{
	/// <summary>
	/// Encapsulates symmetrical and asymmetrical encryption, hashing
	/// and key generation helpers.
	/// </summary>
	public class EncryptionHelper
	{
		#region Constructor
		public EncryptionHelper()
		{

		}
		#endregion

		#region Properties

		/// <summary>
		/// Every string conversion in this class goes through this encoding, including the RSA XML
		/// keys. Data written under one encoding reads back differently under another.
		/// </summary>
		private Encoding _defaultEncoding = Encoding.Default;
		/// <summary>
		/// Gets or sets the Default encoder used to convert
		/// strings to byte arrays.	Defaults to the system default encoding.
		/// </summary>
		public Encoding DefaultEncoding
		{
			get
			{
				return _defaultEncoding;
			}
			set
			{
				_defaultEncoding = value;
			}
		}

		#endregion

		#region Methods

		#region Symetrical Encryption

		#region Symetrical Encryption - Array Conversion Helpers
		/// <summary>
		/// Decrypts string cipher text.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public string DecryptString(byte[] key, byte[] value, SymetricalCryptographyTypes type)
		{
			return _defaultEncoding.GetString(DecryptByteArray(key, value, type));
		}
		/// <summary>
		/// Encrypts to byte arrary.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public byte[] EncryptString(byte[] key, string value, SymetricalCryptographyTypes type)
		{
			return EncryptByteArray(key, _defaultEncoding.GetBytes(value), type);
		}
		#endregion

		/// <summary>
		/// Encrypts the byte array.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public byte[] EncryptByteArray(byte[] key, byte[] value, SymetricalCryptographyTypes type)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			else if (value == null)
				throw new ArgumentNullException("value");

			// This is null for a type the factory does not list, so the next line would throw
			// NullReferenceException.
			SymmetricAlgorithm encryptionAlgorithm = EncryptionHelper.CreateSymmetricAlgorithm(type);
			encryptionAlgorithm.GenerateIV();
			// KeySize is in bits. For Aes (256 bits by default), the salt and the derived key are
			// both 32 bytes.
			int passLength = encryptionAlgorithm.KeySize / 8;
			// A fresh salt and IV on every call mean the same input never encrypts to the same
			// output.
			byte[] salt = EncryptionHelper.GenerateRandomBytes(passLength);
			// Decryption must repeat this derivation with the same salt and IV, so both are
			// appended to the output.
			encryptionAlgorithm.Key = EncryptionHelper.SaltPassword(key, salt, encryptionAlgorithm.IV, passLength);

			MemoryStream encryptedStream = new MemoryStream();

			using (CryptoStream encStream = new CryptoStream(encryptedStream, encryptionAlgorithm.CreateEncryptor(), CryptoStreamMode.Write))
			{

				encStream.Write(value, 0, value.Length);
				// Closing flushes the final padded block, so ToArray must come after Close.
				encStream.Close();


				byte[] encryptedBytes = encryptedStream.ToArray();

				// The output layout is ciphertext, then IV, then salt. For Aes, 20 input bytes
				// give 32 + 16 + 32 = 80 bytes. DecryptByteArray reads from the end, so this order
				// must not change.
				byte[] returnValue = new byte[encryptedBytes.Length + encryptionAlgorithm.IV.Length + salt.Length];

				//copy encrypted value into return value
				encryptedBytes.CopyTo(returnValue, 0);

				//copy IV into return value
				Array.Copy(encryptionAlgorithm.IV, 0, returnValue, encryptedBytes.Length, encryptionAlgorithm.IV.Length);

				//copy salt into return value
				Array.Copy(salt, 0, returnValue, encryptedBytes.Length + encryptionAlgorithm.IV.Length, salt.Length);

				return returnValue;
			}
		}

		/// <summary>
		/// Decrypts byte array.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public byte[] DecryptByteArray(byte[] key, byte[] value, SymetricalCryptographyTypes type)
		{
			if (key == null)
				throw new ArgumentNullException("key");
			else if (value == null)
				throw new ArgumentNullException("value");

			SymmetricAlgorithm decryptionAlgorithm = EncryptionHelper.CreateSymmetricAlgorithm(type);
			int passLength = decryptionAlgorithm.KeySize / 8;
			// The IV length comes from a fresh algorithm of the same type, which matches the IV
			// length used when encrypting.
			byte[] IV = new byte[decryptionAlgorithm.IV.Length];
			byte[] salt = new byte[passLength];

			// IV and salt are cut from the tail, so type must match the type used to encrypt. A
			// value shorter than IV plus salt gives a negative offset and Array.Copy throws.
			Array.Copy(value, (value.Length - (IV.Length + passLength)), IV, 0, IV.Length);
			Array.Copy(value, (value.Length - passLength), salt, 0, passLength);

			decryptionAlgorithm.IV = IV;
			decryptionAlgorithm.Key = EncryptionHelper.SaltPassword(key, salt, IV, passLength);

			MemoryStream decryptedStream = new MemoryStream();

			using (CryptoStream decStream = new CryptoStream(decryptedStream, decryptionAlgorithm.CreateDecryptor(), CryptoStreamMode.Write))
			{
				// Only the ciphertext prefix is fed to the decryptor. A wrong key or type usually
				// fails with a CryptographicException when padding is checked on Close.
				decStream.Write(value, 0, value.Length - (IV.Length + passLength));
				decStream.Close();

				return decryptedStream.ToArray();
			}
		}

		#endregion

		#region Asymetric Encryption

		#region Symetrical Encryption - Array Conversion Helpers
		/// <summary>
		/// Decrypts string using private key
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public string DecryptString(byte[] publickey, byte[] privateKey, byte[] value, AsymetricalCryptographyTypes type)
		{
			return _defaultEncoding.GetString(DecryptByteArray(publickey, privateKey, value, type));
		}
		/// <summary>
		/// Encrypts to byte arrary.
		/// </summary>
		/// <param name="key">The key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public byte[] EncryptString(byte[] key, string value, AsymetricalCryptographyTypes type)
		{
			return EncryptByteArray(key, _defaultEncoding.GetBytes(value), type);
		}
		#endregion

		/// <summary>
		/// Values longer than this are rejected before any provider is created.
		/// </summary>
		private const int RSA_MAX_BLOCKSIZE = 117;

		/// <summary>
		/// Encrypts the byte array.
		/// </summary>
		/// <param name="key">The public key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public byte[] EncryptByteArray(byte[] key, byte[] value, AsymetricalCryptographyTypes type)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			else if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			if (value.Length > RSA_MAX_BLOCKSIZE)
			{
				throw new ArgumentOutOfRangeException("value", "Encryption value exceeded the maximum RSA block size (" + RSA_MAX_BLOCKSIZE.ToString() + ")");
			}

			//This encryption service only supports RSA 
			RSACryptoServiceProvider encryptionSP = new RSACryptoServiceProvider();

			try
			{
				// The key is the XML text from GenerateRSAKey, decoded with the same encoding.
				// Public-only XML is enough to encrypt.
				encryptionSP.FromXmlString(_defaultEncoding.GetString(key));

				// Passing false selects PKCS#1 v1.5 padding. DecryptByteArray also passes false,
				// and the two must stay in step.
				return encryptionSP.Encrypt(value, false);
			}
			finally
			{
				// Clear runs even when key parsing or encryption throws.
				encryptionSP.Clear();
			}
		}

		/// <summary>
		/// Decrypts byte array using asymetric private key
		/// </summary>
		/// <param name="key">The private key.</param>
		/// <param name="value">The value.</param>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public byte[] DecryptByteArray(byte[] publickey, byte[] privateKey, byte[] value, AsymetricalCryptographyTypes type)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}
			else if (privateKey == null)
			{
				throw new ArgumentNullException("privateKey");
			}

			RSACryptoServiceProvider encryptionSP = new RSACryptoServiceProvider();
			try
			{
				// This needs the XML exported with private parameters; public-only XML makes
				// Decrypt throw.
				encryptionSP.FromXmlString(_defaultEncoding.GetString(privateKey));
				return encryptionSP.Decrypt(value, false);
			}
			finally
			{
				encryptionSP.Clear();
			}
		}

		#endregion

		#region Hashing

		/// <summary>
		/// Hashes the string using default encodidng
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns></returns>
		public byte[] HashString(string value, HashCryptographyTypes type)
		{
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			// This stays null for a type the switch does not list, and ComputeHash then throws
			// NullReferenceException.
			HashAlgorithm hasher = null;

			switch (type)
			{
				case HashCryptographyTypes.MD5:
					hasher = new MD5CryptoServiceProvider();
					break;

				case HashCryptographyTypes.SHA1:
					hasher = new SHA1CryptoServiceProvider();
					break;

				case HashCryptographyTypes.SHA256:
					hasher = new SHA256Managed();
					break;

				case HashCryptographyTypes.SHA384:
					hasher = new SHA384Managed();
					break;

				case HashCryptographyTypes.SHA512:
					hasher = new SHA512Managed();
					break;
			}

			// Output lengths are 16, 20, 32, 48 and 64 bytes for MD5 through SHA512. The result
			// depends on DefaultEncoding.
			return hasher.ComputeHash(_defaultEncoding.GetBytes(value));

		}

		#endregion

		#region GenerateKey
		/// <summary>
		/// Generates the key.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <returns></returns>
		public byte[] GenerateKey(SymetricalCryptographyTypes type)
		{
			SymmetricAlgorithm encryptionAlgorithm = EncryptionHelper.CreateSymmetricAlgorithm(type);
			// The key has the algorithm's default size. EncryptByteArray accepts any key length
			// because it derives the real key from it.
			encryptionAlgorithm.GenerateKey();

			return encryptionAlgorithm.Key;
		}

		/// <summary>
		/// Generates the RSA key.
		/// </summary>
		/// <returns></returns>
		public EncryptionKeyPair GenerateRSAKey()
		{
			// Each call creates a new provider and so a new key pair.
			using RSACryptoServiceProvider provider = new RSACryptoServiceProvider();

			EncryptionKeyPair pair = new EncryptionKeyPair();

			pair.PublicKey = _defaultEncoding.GetBytes(provider.ToXmlString(false));
			// The private XML also carries the public parameters, so it alone can rebuild the full
			// key.
			pair.PrivateKey = _defaultEncoding.GetBytes(provider.ToXmlString(true));

			return pair;
		}
		#endregion

		#region Helper Methods

		/// <summary>
		/// The first 8 IV bytes are passed to CryptDeriveKey, so the IV must be at least 8 bytes.
		/// The result is always passLength bytes, so it fits the algorithm's Key setter.
		/// </summary>
		private static byte[] SaltPassword(byte[] password, byte[] salt, byte[] IV, int passLength)
		{
			byte[] ivPrefix = new byte[8];
			Array.Copy(IV, ivPrefix, ivPrefix.Length);

			PasswordDeriveBytes derive = new PasswordDeriveBytes(password, salt);
			byte[] dKey = derive.CryptDeriveKey("TripleDES", "SHA1",   //use TripleDES to make sure the result is long enough
															192, ivPrefix);

			byte[] returnValue = new byte[passLength];
			if (dKey.Length >= passLength)
				Array.Copy(dKey, returnValue, passLength);
			else
				Array.Copy(dKey, returnValue, dKey.Length);

			return returnValue;

		}

		private static byte[] GenerateRandomBytes(int count)
		{
			byte[] returnValue = new byte[count];

			RNGCryptoServiceProvider random = new RNGCryptoServiceProvider();
			random.GetBytes(returnValue);

			return returnValue;
		}

		/// <summary>
		/// This returns null for any value not matched below.
		/// </summary>
		private static SymmetricAlgorithm CreateSymmetricAlgorithm(SymetricalCryptographyTypes type)
		{
			SymmetricAlgorithm retVal = null;

			switch (type)
			{
				case SymetricalCryptographyTypes.DES:
					retVal = DES.Create();
					break;

				case SymetricalCryptographyTypes.RC2:
					retVal = RC2.Create();
					break;
				case SymetricalCryptographyTypes.Rijndael:
					retVal = Rijndael.Create();
					break;
				case SymetricalCryptographyTypes.TripleDES:
					retVal = TripleDES.Create();
					break;
				case SymetricalCryptographyTypes.Aes:
					retVal = Aes.Create();
					break;
			}

			return retVal;
		}

		/// <summary>
		/// Serializes bytes array to string
		/// </summary>
		/// <param name="bytes"></param>
		/// <returns></returns>
		public static string BytesArray2String(byte[] bytes)
		{
			// Null and empty both give an empty string. Bytes are decimal and comma separated, so
			// {1, 255} becomes "1,255".
			if (bytes == null || bytes.Length == 0) return string.Empty;

			StringBuilder sb = new StringBuilder();

			sb.Append(bytes[0].ToString());
			for (int i = 1; i < bytes.Length; i++)
			{
				sb.Append(",");
				sb.Append(bytes[i].ToString());
			}

			return sb.ToString();
		}
		#endregion



		#endregion
	}
}
