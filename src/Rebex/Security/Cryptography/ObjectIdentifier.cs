using System;
using System.Text;
using System.Runtime.CompilerServices;

namespace Rebex.Security.Cryptography
{
// Represents OID (as a public class).
public sealed class ObjectIdentifier
{
// Methods
internal ObjectIdentifier()
{
}

/// <summary>
/// Copies both the value and the friendly name.
/// </summary>
public ObjectIdentifier(ObjectIdentifier other)
{
if (other == null)
{
throw new ArgumentNullException(StringLookup.GetString(95754));
}
this._oid = other._oid;
this._friendlyName = other._friendlyName;
}

public ObjectIdentifier(string oid) : this(oid, null)
{
}

/// <summary>
/// Unlike the string constructor, the conversion rejects null instead of producing an empty
/// identifier.
/// </summary>
public static implicit operator ObjectIdentifier(string oid)
{
if (oid == null)
{
throw new ArgumentNullException(StringLookup.GetString(95754));
}
return new ObjectIdentifier(oid);
}

public static ObjectIdentifier DecodeFrom(byte[] data)
{
return Asn1Oid.Decode(data).Oid;
}

internal ObjectIdentifier(string oid, string friendlyName)
{
// Null or empty input yields empty value and name and skips validation.
if ((oid == null) || (oid.Length == 0))
{
this._oid = "";
this._friendlyName = "";
return;
}
// The value is checked before any field is set.
ObjectIdentifier.Validate(oid);
this.Initialize(oid, friendlyName);
}

internal void Initialize(string oid, string friendlyName)
{
this._oid = oid;
if ((friendlyName == null) || (friendlyName.Length == 0))
{
// Without a given friendly name, the lookup result is used, falling back to the value itself.
this._friendlyName = ObjectIdentifier.GetFriendlyName(oid);
if (this._friendlyName == null)
{
this._friendlyName = oid;
}
}
else
{
this._friendlyName = friendlyName;
}
}

// Properties
public string Value
{
get
{
return this._oid;
}
}

// Methods
public byte[] GetBytes()
{
return this.Encode(false);
}

public byte[] Encode(bool derEncoded)
{
// false returns only the encoded OID content; true returns the full DER encoding.
if (!derEncoded)
{
return (Asn1Oid.EncodeOid(this._oid));
}
return (DerWriter.Encode(new Asn1Oid(this._oid)));
}

private static void Validate(string oid)
{
// Validation is an encoding attempt whose result is discarded.
Asn1Oid.EncodeOid(oid);
}

public override string ToString()
{
return (this._oid);
}

private static string GetFriendlyName(string oid)
{
return (oid);
}

// Fields
private string _oid;
private string _friendlyName;
}
}
