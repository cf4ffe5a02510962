using System;

namespace PelriVik.Utilities
{
	/// <summary>
	/// A Key Pair that contains a public and private key that
	/// corrosponds with RSA encryption.
	/// </summary>
	[Serializable]
	public class EncryptionKeyPair
	{
		/// <summary>
		/// Both keys hold RSA XML text encoded with EncryptionHelper.DefaultEncoding, as
		/// GenerateRSAKey fills them.
		/// </summary>
		private byte[] publicKey;
		/// <summary>
		/// Gets or sets the public key.
		/// </summary>
		/// <value>The public key.</value>
		public byte[] PublicKey
		{
			get { return publicKey; }
			set { publicKey = value; }
		}
		private byte[] _privateKey;
		/// <summary>
		/// Gets or sets the private key.
		/// </summary>
		/// <value>The private key.</value>
		public byte[] PrivateKey
		{
			get { return _privateKey; }
			set { _privateKey = value; }
		}

	}
}
