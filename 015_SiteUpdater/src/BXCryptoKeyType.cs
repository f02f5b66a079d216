/*
 * Names three kinds of key material: encryption, validation and initialization vector.
 */
using System.Security.Cryptography;

namespace SiteUpdater
{
	internal enum BXCryptoKeyType
	{
		Encryption,
		Validation,
		IV
	}
}
