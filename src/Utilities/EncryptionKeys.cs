using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace PelriVik.Utilities
{
	/// <summary>
	/// The encryption keys.
	/// </summary>
	[Serializable]
	public class EncryptionKeys
	{
		#region statics

		/// <summary>
		/// The file is read once, on first access. Later changes to Keys.dat are not seen by this
		/// process.
		/// </summary>
		[NonSerialized]
		private static Lazy<EncryptionKeys> _instance = new Lazy<EncryptionKeys>(() => Load());
		/// <summary>
		/// The encryption keys instance.
		/// </summary>
		public static EncryptionKeys Instance { get => _instance.Value; }

		/// <summary>
		/// The path resolves against the application base directory, not the current working
		/// directory.
		/// </summary>
		[NonSerialized]
		private static Lazy<string> _keyFilePath = new Lazy<string>(() => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ENCRYPTION_KEYS_FILE_NAME));
		/// <summary>
		/// Gets the path of the key file.
		/// </summary>
		public static string KeyFilePath { get => _keyFilePath.Value; }

		/// <summary>
		/// The encryption key file name.
		/// </summary>
		public const string ENCRYPTION_KEYS_FILE_NAME = "Keys.dat";

		#endregion

		private object _symetricalKeyDictionaryLock = new object();
		private Dictionary<string, Dictionary<SymetricalCryptographyTypes, Dictionary<int, byte[]>>> _symetricalKeyDictionary;

		/// <summary>
		/// default constructor.
		/// </summary>
		private EncryptionKeys()
		{
			// Key names compare case-insensitively, so "Name" and "name" share an entry.
			_symetricalKeyDictionary = new Dictionary<string, Dictionary<SymetricalCryptographyTypes, Dictionary<int, byte[]>>>(StringComparer.OrdinalIgnoreCase);
		}

		private static EncryptionKeys Load()
		{
			if (File.Exists(KeyFilePath))
			{
				BinaryFormatter binaryFormatter = new BinaryFormatter();

				using (FileStream stream = File.OpenRead(KeyFilePath))
				{
					// A file holding another type falls through to an empty instance. A corrupt
					// file throws from Deserialize instead.
					if (binaryFormatter.Deserialize(stream) is EncryptionKeys encryptionKeys)
						return encryptionKeys;
				}
			}

			return new EncryptionKeys();
		}

		#region Saving

		/// <summary>
		/// Saves the key file.
		/// </summary>
		public void Save()
		{
			// File.Create replaces any existing file completely.
			using (FileStream stream = File.Create(KeyFilePath))
			{
				BinaryFormatter binaryFormatter = new BinaryFormatter();
				binaryFormatter.Serialize(stream, this);
			}
		}

		/// <summary>
		/// Gets the path to where the keys will be saved.
		/// </summary>
		/// <returns></returns>
		internal string GetPathToFile()
		{
			return KeyFilePath;
		}
		#endregion
	}
}
