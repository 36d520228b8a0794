using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Reads and writes the OpenSSH private key container and dispatches the key body by key type name.
/// </summary>
internal class OpenSshKeyCodec
{
public const string KdfBcryptName = "bcrypt";
public const string CipherNone = "none";
public const string KdfNone = "none";

private readonly Dictionary<string, IKeyParser> keyParsers = new Dictionary<string, IKeyParser>();

public OpenSshKeyCodec()
{
keyParsers.Add(StringLookup.GetString(22374), new DsaKeyFormat());
keyParsers.Add(StringLookup.GetString(22367), new RsaKeyFormat());
keyParsers.Add(StringLookup.GetString(22495), new EdKeyFormat());
EcKeyFormat ecFormat = new EcKeyFormat();
keyParsers.Add(StringLookup.GetString(22483), ecFormat);
// One EC parser instance serves three type names. Add throws if a name is registered twice.
keyParsers.Add(StringLookup.GetString(22527), ecFormat);
keyParsers.Add(StringLookup.GetString(22507), ecFormat);
}

// Methods
public PrivateKeyInfo ImportPrivateKey(byte[] data, string password)
{
BinaryBuffer reader = new BinaryBuffer(data);
// The magic is read as a zero-terminated string before any length-prefixed field.
string magic = reader.ReadCString();
if (magic != StringLookup.GetString(79554))
{
throw new CryptographicException(StringLookup.GetString(79603));
}
string cipherName = reader.ReadBlockString();
bool counterMode = cipherName == StringLookup.GetString(21149);
SymmetricCryptoSettings cipher = null;
if (counterMode)
{
// For counter mode, AES-256 in ECB mode without padding only acts as the block function for the
// keystream transform. That is why an encryptor is also used to decrypt.
cipher = new SymmetricCryptoSettings(SymmetricKeyAlgorithmId.AES)
{
KeySize = 0x100,
Mode = CipherMode.ECB,
Padding = PaddingMode.None
};
}
else
{
cipher = SymmetricCryptoSettings.CreateFromName(cipherName);
}
try
{
string kdfName = reader.ReadBlockString();
byte[] kdfOptions = reader.ReadBlock();
System.Security.Cryptography.DeriveBytes deriveBytes = OpenSshKeyCodec.CreateDeriveBytes(password, kdfName, kdfOptions, cipher);
int count = reader.ReadInt32BigEndian();
// Only containers holding exactly one key are accepted.
if (count != 1)
{
throw new CryptographicException(StringLookup.GetString(79514));
}
// The public blob is skipped; the key is rebuilt entirely from the decrypted private section.
reader.SkipBlock();
byte[] byteArray = reader.ReadBlock();
// Key bytes are taken before IV bytes from the same stream, mirroring EncryptPrivateData. If the
// KDF is not used, both stay null.
byte[] key = deriveBytes != null ? deriveBytes.GetBytes(cipher.KeySize / 8) : null;
byte[] iv = deriveBytes != null ? deriveBytes.GetBytes(cipher.BlockSize / 8) : null;
if (counterMode)
{
cipher.SetKey(key);
BufferedKeystreamTransform transform = new BufferedKeystreamTransform(cipher.CreateEncryptor(), iv);
byte[] array = new byte[byteArray.Length];
int num = transform.TransformBlock(byteArray, 0, byteArray.Length, array, 0);
if (num != byteArray.Length)
{
throw new InvalidOperationException();
}
byteArray = array;
}
else
{
byteArray = PrivateKeyInfo.Decrypt(byteArray, key, iv, cipher);
}
BinaryBuffer privateReader = new BinaryBuffer(byteArray);
PrivateKeyInfo result = this.ReadPrivateKey(privateReader);
return (result);
}
finally
{
if (cipher != null)
{
((IDisposable)(cipher)).Dispose();
}
}
}

public byte[] ExportPrivateKey(PrivateKeyInfo key, string password)
{
return (ExportPrivateKeyWithCipher(key, password, StringLookup.GetString(21138)));
}

public byte[] ExportPrivateKeyWithCipher(PrivateKeyInfo key, string password, string cipherName)
{
if (cipherName == null)
{
cipherName = StringLookup.GetString(27622);
}
BinaryBuffer writer = new BinaryBuffer();
writer.WriteCString(StringLookup.GetString(79554));
// Encryption happens only for a non-null, non-empty password.
bool encrypt = password != null ? ((password != "") ? true : false) : false;
// The lookup string written as cipher and KDF name for unencrypted output cannot be used as a
// cipher when a password is given.
if ((encrypt) && (cipherName == StringLookup.GetString(27622)))
{
throw new ArgumentException(StringLookup.GetString(79551));
}
IKeyParser parser;
if (!(keyParsers.TryGetValue(key.SshKeyType, out parser)))
{
throw new NotSupportedException(StringLookup.GetString(79683) + key.SshKeyType + StringLookup.GetString(79739));
}
KeyParts parts = parser.GetKeyParts(key);
SymmetricCryptoSettings cipher = encrypt ? SymmetricCryptoSettings.CreateFromName(cipherName) : null;
try
{
writer.WriteString(encrypt ? cipher.DisplayName : StringLookup.GetString(27622));
writer.WriteString(encrypt ? StringLookup.GetString(79720) : StringLookup.GetString(27622));

// Unencrypted private sections are padded to 8 bytes.
int blockSize = cipher != null ? cipher.BlockSize : 8;
byte[] privateBlock = this.BuildPrivateBlock(parts.PrivateData, key.SshKeyType, blockSize);
byte[] kdfOptions;
byte[] encryptedBlock;
this.EncryptPrivateData(privateBlock, cipher, password, out encryptedBlock, out kdfOptions);
// Field order after the names: KDF options, key count 1, public blob, private section.
// ImportPrivateKey reads them in this order.
writer.WriteBlock(kdfOptions);
writer.WriteInt32BigEndian(1);
writer.WriteBlock(parts.PublicKey);
writer.WriteBlock(encryptedBlock);
}
finally
{
if (cipher != null)
{
((IDisposable)(cipher)).Dispose();
}
}
byte[] array = writer.ToArray();
// The Base64 is unbroken, with no line breaks, between the two lookup strings.
string text2 = Convert.ToBase64String(array);
StringBuilder text = new StringBuilder();
text.Append(StringLookup.GetString(79713));
text.Append(text2);
text.Append(StringLookup.GetString(79676));
return TextEncodings.AsciiEncoding.GetBytes((text).ToString());
}

private static Pkcs12KeyDerivation CreateKeyDerivation(string password, byte[] salt, int rounds, SymmetricCryptoSettings cipher)
{
int keyLength = cipher.KeySize / 8;
int ivLength = cipher.BlockSize / 8;
// Requests key and IV lengths together; AES-256-CBC asks for 32 + 16 = 48 bytes.
return new Pkcs12KeyDerivation(password, salt, rounds, keyLength + ivLength);
}

private static DeriveBytes CreateDeriveBytes(string password, string kdfName, byte[] kdfOptions, SymmetricCryptoSettings cipher)
{
// A null or unrecognised KDF name ends in NotSupportedException.
if (kdfName != null)
{
if (kdfName == StringLookup.GetString(27622))
{
return null;
}
if (kdfName == StringLookup.GetString(79720))
{
// KDF options hold a length-prefixed salt followed by a big-endian round count.
BinaryBuffer options = new BinaryBuffer(kdfOptions);
byte[] salt = options.ReadBlock();
int rounds = options.ReadInt32BigEndian();
return CreateKeyDerivation(password, salt, rounds, cipher);
}
}
throw new NotSupportedException(StringUtilities.Format(StringLookup.GetString(79832), new object[] { kdfName }));
}

private void EncryptPrivateData(byte[] data, SymmetricCryptoSettings cipher, string password, out byte[] encrypted, out byte[] kdfOptions)
{
if (cipher == null)
{
kdfOptions = new byte[0];
encrypted = data;
return;
}
// Each export gets a fresh 128-byte random salt and uses 16 rounds, both recorded in the KDF
// options.
byte[] salt = FeatureFlags2.GetRandomBytes(128);
Pkcs12KeyDerivation derivation = CreateKeyDerivation(password, salt, 16, cipher);
BinaryBuffer options = new BinaryBuffer();
options.WriteBlock(derivation.Salt);
options.WriteInt32BigEndian(derivation.IterationCount);

kdfOptions = options.ToArray();
byte[] key = derivation.GetBytes(cipher.KeySize / 8);
byte[] iv = derivation.GetBytes(cipher.BlockSize / 8);
encrypted = PrivateKeyInfo.Encrypt(data, key, iv, cipher);
}

private PrivateKeyInfo ReadPrivateKey(BinaryBuffer reader)
{
int check1 = reader.ReadInt32BigEndian();
int check2 = reader.ReadInt32BigEndian();

// The two check words are written equal, so a mismatch means the decrypted bytes are wrong,
// typically from a wrong password.
if (check1 != check2)
{
throw new CryptographicException(StringLookup.GetString(79850));
}
string keyType = reader.ReadBlockString();

IKeyParser parser;
if (!(keyParsers.TryGetValue(keyType, out parser)))
{
throw new NotSupportedException(StringLookup.GetString(79683) + keyType + StringLookup.GetString(79765));
}
PrivateKeyInfo result = parser.DecodePrivateKey(reader, keyType);
return result;
}

private byte[] BuildPrivateBlock(byte[] privateData, string keyType, int blockSize)
{
BinaryBuffer buffer = new BinaryBuffer();
// A single random value is written twice, so the import-side check can compare them.
uint checkValue = ByteUtils.ReadUInt32BigEndian(FeatureFlags2.GetRandomBytes(4), 0);
buffer.WriteUInt32BigEndian(checkValue);
buffer.WriteUInt32BigEndian(checkValue);
buffer.WriteString(keyType);
buffer.WriteBytes(privateData);
buffer.WriteBlock(new byte[0]);
byte padding = 0;
// Pads with 1, 2, 3 and so on: 45 bytes with block size 16 gets 1, 2, 3 to reach 48.
while (buffer.Length % blockSize > 0)
{
buffer.WriteByte(padding += 1);
}
return buffer.ToArray();
}
}
