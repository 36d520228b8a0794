/*
 * Wraps .NET asymmetric algorithm objects behind the library's shared key interfaces, so callers
 * can sign, verify, agree keys, export keys and look up CSP containers without knowing the
 * concrete provider. Create tries the RSA/DSA adapter first and falls back to a CNG elliptic-curve
 * adapter only when FeatureFlags2.IsCngAvailable is set. CngEcKeyAdapter wraps ECDsaCng or
 * ECDiffieHellmanCng and builds ECDH key agreements through the nested EcdhKeyAgreement.
 * AlgorithmKeyFactory turns a curve algorithm name into new, imported private or imported public
 * CNG keys. The ownsAlgorithm flag passed at creation decides whether ReleaseNativeHandles clears
 * the wrapped algorithm.
 */
using System; using System.IO; using System.Runtime.CompilerServices; using System.Security.Cryptography; using Rebex.Security.Cryptography;using Rebex.Security.Cryptography.Pkcs;internal abstract class AsymmetricKeyAdapter:CryptoKeyBase,IKeyAlgorithm,IKeyCipher,ISignatureAlgorithm,IKeyExporter{protected readonly AsymmetricAlgorithm WrappedAlgorithm;private readonly bool ownsAlgorithm;public abstract AsymmetricKeyAlgorithmId Algorithm{get;}public abstract string AlgorithmName{get;}string IKeyAlgorithm.Name{get{return AlgorithmName;}}AsymmetricKeyAlgorithmId IKeyAlgorithm.AlgorithmId{get{return Algorithm;}}public int
KeySize{get{return WrappedAlgorithm.KeySize;}}protected AsymmetricKeyAdapter(AsymmetricAlgorithm algorithm,bool ownsAlgorithm){WrappedAlgorithm=algorithm;this.ownsAlgorithm=ownsAlgorithm;}public static AsymmetricKeyAdapter Create(AsymmetricAlgorithm algorithm,bool ownsAlgorithm){RsaDsaKeyAlgorithm rsaDsa=RsaDsaKeyAlgorithm.Create2(algorithm,ownsAlgorithm);if(rsaDsa!=null)return rsaDsa;if(FeatureFlags2.IsCngAvailable){AsymmetricKeyAdapter cng=CreateCngAdapter(algorithm,ownsAlgorithm);if(cng!=null)return cng;}return null;}
/// <summary>
/// CNG types are referenced only inside this separate non-inlined method, so they are resolved only
/// when it actually runs, which Create allows only after the CNG availability check. CreateRequired
/// below turns Create's null result for an unrecognised algorithm into a CryptographicException.
/// </summary>
[MethodImpl(MethodImplOptions.NoInlining)]private static CngEcKeyAdapter CreateCngAdapter(AsymmetricAlgorithm algorithm,bool ownsAlgorithm){return CngEcKeyAdapter.FromWrapped(algorithm,ownsAlgorithm);}public static AsymmetricKeyAdapter CreateRequired(AsymmetricAlgorithm algorithm,bool ownsAlgorithm){AsymmetricKeyAdapter adapter=Create(algorithm,ownsAlgorithm);if(adapter==null)throw new CryptographicException("Unsupportedasymmetricalgorithm");
// Base defaults refuse every operation: the Can* checks return false and the action methods throw
// CryptographicException. Subclasses override only what their key supports. For example, an ECDH
// CngEcKeyAdapter still reaches these throwing Sign and VerifyHash bodies.
return adapter;}public override bool CanHandleRequest(HashSpec spec){return false;}public virtual byte[] Encrypt(byte[]data,HashSpec spec){throw new CryptographicException("Key'salgorithmdoesn'tsupportencryption");}public override byte[]
Decrypt(byte[]data,HashSpec spec){throw new CryptographicException("Key'salgorithmdoesn'tsupportdecryption");}public override bool CanHandleSignature(SignatureSpec spec){return false;}public override byte[]
Sign(byte[]hash,SignatureSpec spec){throw new CryptographicException("Key'salgorithmdoesn'tsupportsigning");}public virtual bool VerifyHash(byte[]hash,byte[]signature,SignatureSpec spec){throw new
CryptographicException("Key'salgorithmdoesn'tsupportverification");}protected override void ReleaseNativeHandles(){if(ownsAlgorithm)WrappedAlgorithm.Clear();}public virtual PublicKeyInfo ExportPublicKey(){throw new
CryptographicException("Unsupportedasymmetricalgorithm");}public override PrivateKeyInfo GetPrivateKeyInfo(bool forceExport){throw new CryptographicException("Unsupportedasymmetricalgorithm");}
/// <summary>
/// ToCspParameters returns null when there is no container info or the container has no name.
/// Otherwise it copies provider name, type, container and key number, and sets UseExistingKey, so
/// opening a provider with the result attaches to the stored key instead of generating one. The
/// machine-store flag is added only when the container lives in the machine store.
/// </summary>
public override CspParameters GetCspParameters(){return null;}protected static CspParameters ToCspParameters(CspKeyContainerInfo info){if(info==null)return null;if(info.KeyContainerName==null)return null;CspParameters
parameters=new CspParameters();parameters.ProviderName=info.ProviderName;parameters.ProviderType=info.ProviderType;parameters.KeyContainerName=info.KeyContainerName;parameters.KeyNumber=(int)info.KeyNumber;parameters.Flags=CspProviderFlags.UseExistingKey;if(info.MachineKeyStore)
parameters.Flags|=CspProviderFlags.UseMachineKeyStore;return parameters;}public static CspParameters BuildCspParameters(PrivateKeyInfo privateKey,string containerName,bool machineKeyStore){CspParameters parameters=new CspParameters();parameters.KeyContainerName=containerName;parameters.Flags=machineKeyStore?CspProviderFlags.UseMachineKeyStore
:CspProviderFlags.NoFlags;switch(privateKey.KeyAlgorithm.GetAsymmetricKeyAlgorithmId()){case AsymmetricKeyAlgorithmId.RSA:RSAParameters rsaParameters=privateKey.GetRsaParameters();using(RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(parameters)){if(CoreUtilities.HasRuntimeType){rsa.PersistKeyInCsp=false;
// BuildCspParameters opens a provider on the named container, imports the private key's RSA
// parameters, and returns parameters read back from the container actually used. Import and
// persistence are ordered differently depending on CoreUtilities.HasRuntimeType. Because
// PersistKeyInCsp ends up true, disposing the provider at the end of the using block leaves the
// key stored in the container.
rsa.ImportParameters(rsaParameters);rsa.PersistKeyInCsp=true;}else{rsa.PersistKeyInCsp=true;rsa.ImportParameters(rsaParameters);}return ToCspParameters(rsa.CspKeyContainerInfo);}
// When HasRuntimeType is false, the DSA container gets a fixed provider name, key number and
// provider type before the provider is opened. When it is true, after import the non-public
// OnKeyGenerated member is invoked through reflection with the provider and EventArgs.Empty. If no
// such member exists, InvokeMember throws at that point.
case AsymmetricKeyAlgorithmId.DSA:if(!CoreUtilities.HasRuntimeType){parameters.ProviderName="MicrosoftBaseDSSandDiffie-HellmanCryptographicProvider";parameters.KeyNumber=2;parameters.ProviderType=13;}DSAParameters dsaParameters=privateKey.GetDsaParameters();using(
DSACryptoServiceProvider dsa=new DSACryptoServiceProvider(parameters)){if(CoreUtilities.HasRuntimeType){dsa.PersistKeyInCsp=false;dsa.ImportParameters(dsaParameters);dsa.PersistKeyInCsp=true;Type
dsaType=dsa.GetType();dsaType.InvokeMember("OnKeyGenerated",System.Reflection.BindingFlags.InvokeMethod|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance,null,dsa,new
object[]{dsa,EventArgs.Empty});}else{dsa.PersistKeyInCsp=true;dsa.ImportParameters(dsaParameters);}CspParameters result=ToCspParameters(dsa.CspKeyContainerInfo);
// Any key whose algorithm id is neither RSA nor DSA, including EC keys, ends in this exception,
// and no container is written.
return result;}default:throw new CryptographicException("UnknownkeyalgorithmOID");}}}

/// <summary>
/// FromWrapped returns null for anything other than ECDsaCng or ECDiffieHellmanCng, which lets
/// Create report the algorithm as unsupported. Both constructors capture the CngKey and resolve the
/// curve name, curve id and curve bit size from the CNG algorithm name. An unknown curve therefore
/// makes construction throw.
/// </summary>
internal class CngEcKeyAdapter:AsymmetricKeyAdapter,IKeyConverter{private readonly AsymmetricKeyAlgorithmId algorithmId;private readonly string algorithmName;private readonly CngKey cngKey;private readonly CngAlgorithm cngAlgorithm;private readonly string
curveId;private readonly int curveBits;public static CngEcKeyAdapter FromWrapped(AsymmetricAlgorithm algorithm,bool ownsAlgorithm){if(algorithm is ECDsaCng)return new CngEcKeyAdapter((ECDsaCng)algorithm,ownsAlgorithm);if(algorithm is ECDiffieHellmanCng)return new
CngEcKeyAdapter((ECDiffieHellmanCng)algorithm,ownsAlgorithm);return null;}private CngEcKeyAdapter(ECDsaCng algorithm,bool ownsAlgorithm):base(algorithm,ownsAlgorithm){algorithmId=AsymmetricKeyAlgorithmId.ECDsa;cngKey=algorithm.Key;cngAlgorithm=cngKey.Algorithm;ResolveCurve(cngAlgorithm.Algorithm,out algorithmName,out
curveId,out curveBits);}private CngEcKeyAdapter(ECDiffieHellmanCng algorithm,bool ownsAlgorithm):base(algorithm,ownsAlgorithm){algorithmId=AsymmetricKeyAlgorithmId.ECDH;cngKey=algorithm.Key;cngAlgorithm=cngKey.Algorithm;ResolveCurve(cngAlgorithm.Algorithm,out algorithmName,out curveId,out curveBits);}
/// <summary>
/// Only the display name, curve id and bit size are kept from the lookup; the other outputs are
/// discarded. In the signing overrides that follow, only an ECDsa key with the Default padding
/// scheme is accepted, and the supplied bytes are signed as an already computed hash.
/// </summary>
private static void ResolveCurve(string cngAlgorithmName,out string name,out string curve,out int bits){if(!AlgorithmNames.TryGetCurveParameters(cngAlgorithmName,out name,out var keyAlgorithm,out curve,out var keySize,out bits,out var hashSize,out var hashAlgorithm)){throw new CryptographicException("UnsupportedasymmetricalgorithmOID:"+cngAlgorithmName+StringLookup.GetString(93060));
}}public override AsymmetricKeyAlgorithmId Algorithm{get{return algorithmId;}}public override string AlgorithmName{get{return algorithmName;}}public override bool
CanHandleSignature(SignatureSpec spec){if(WrappedAlgorithm is ECDsa)return spec.KeyType==SignaturePaddingScheme.Default;return base.CanHandleSignature(spec);}public override byte[] Sign(byte[]hash,SignatureSpec spec){ECDsa
ecdsa=WrappedAlgorithm as ECDsa;if(ecdsa!=null){if(spec.KeyType!=SignaturePaddingScheme.Default)throw new CryptographicException("InvalidhashingalgorithmforECDSAkeyscheme");return ecdsa.SignHash(hash);}return base.Sign(hash,spec);
}public override bool VerifyHash(byte[]hash,byte[]signature,SignatureSpec spec){ECDsa ecdsa=WrappedAlgorithm as ECDsa;if(ecdsa!=null){if(spec.KeyType!=SignaturePaddingScheme.Default)throw new CryptographicException("InvalidhashingalgorithmforECDSAkeyscheme");
// Verification follows the same rule as Sign: ECDsa keys need the Default scheme, and ECDH keys
// fall through to the base, which throws.
return ecdsa.VerifyHash(hash,signature);}return base.VerifyHash(hash,signature,spec);}public virtual KeyAgreement CreateEncryptor(PublicKeyInfo publicKey){ECDiffieHellmanCng ecdh=WrappedAlgorithm as ECDiffieHellmanCng;
// Key agreement works only for an ECDH key. The peer's raw public key bytes are encoded into a CNG
// ECC public blob using this key's curve size and then imported through this key's own provider.
// The returned EcdhKeyAgreement disposes both the peer key and the wrapped ECDiffieHellmanCng when
// it is disposed.
if(ecdh==null)throw new CryptographicException("Unsupportedasymmetricalgorithm");byte[] keyBytes=publicKey.GetKeyBytes();byte[] blob=CurveTables.EncodeKeyInfo(keyBytes,ErrorCode2.Eck,curveBits,false);CngKey otherKey=CngKey.Import(blob,CngKeyBlobFormat.EccPublicBlob,
cngKey.Provider);return new EcdhKeyAgreement(ecdh,otherKey);}public override PublicKeyInfo ExportPublicKey(){CngKey key=null;ECDsaCng ecdsa=WrappedAlgorithm as ECDsaCng;if(ecdsa!=null)key=ecdsa.Key;ECDiffieHellmanCng ecdh=WrappedAlgorithm as
ECDiffieHellmanCng;if(ecdh!=null)key=ecdh.Key;if(key!=null){byte[]blob=key.Export(CngKeyBlobFormat.EccPublicBlob);byte[]keyBytes=CurveTables.DecodeKeyInfo(blob,false);AlgorithmIdentifier algorithmIdentifier=AlgorithmIdentifier.FromSignatureOids(
(ObjectIdentifier)"1.2.840.10045.2.1",(ObjectIdentifier)curveId);PublicKeyInfo publicKeyInfo=new PublicKeyInfo(algorithmIdentifier,keyBytes);return publicKeyInfo;}return base.ExportPublicKey();}public override PrivateKeyInfo
GetPrivateKeyInfo(bool forceExport){CngKey key=cngKey;if(key!=null){if((key.ExportPolicy&CngExportPolicies.AllowPlaintextExport)==0)throw new System.Security.Cryptography.CryptographicException(
"KeyisnotexportableasplaintextPkcs#8");byte[]blob=key.Export(CngKeyBlobFormat.Pkcs8PrivateBlob);PrivateKeyInfo privateKeyInfo=new PrivateKeyInfo();privateKeyInfo.Load(blob,null);privateKeyInfo.SetKeyAlgorithm(algorithmId);return privateKeyInfo;}
// The base fallback runs only when no CngKey was captured. GetCspParameters maps a named,
// persisted CNG key to container name, provider name, ProviderType 0 and KeyNumber -1, plus the
// machine-store flag. An unnamed, ephemeral key gives null.
return base.GetPrivateKeyInfo(forceExport);}public override CspParameters GetCspParameters(){CngKey key=cngKey;if(key!=null){string keyName=key.KeyName;if(keyName!=null){CspParameters parameters=new CspParameters();parameters.KeyContainerName=key.KeyName;parameters.ProviderName
=key.Provider.Provider;parameters.ProviderType=0;parameters.KeyNumber=-1;parameters.Flags=key.IsMachineKey?CspProviderFlags.UseMachineKeyStore:CspProviderFlags.NoFlags;return parameters;}
// ImportFromName accepts only the curve names "P256", "P384" and "P521"; any other curve returns
// null. An unknown algorithm id throws instead. The CNG algorithm name is a prefix plus the curve,
// for example ECDH with "P384" gives "ECDH_P384". The key is freshly generated and owned by the
// adapter.
return null;}return base.GetCspParameters();}public static CngEcKeyAdapter ImportFromName(AsymmetricKeyAlgorithmId algorithm,string curve){string cngCurve;switch(curve){case"P256":cngCurve="P256";
break;case"P384":cngCurve="P384";break;case"P521":cngCurve="P521";break;default:return null;}switch(algorithm){case AsymmetricKeyAlgorithmId.ECDsa:{CngKey key=
CreateExportableKey("ECDsa_"+cngCurve);ECDsaCng ecdsa=new ECDsaCng(key);return new CngEcKeyAdapter(ecdsa,true);}case AsymmetricKeyAlgorithmId.ECDH:{CngKey key=CreateExportableKey("ECDH_"+cngCurve);ECDiffieHellmanCng ecdh=new
ECDiffieHellmanCng(key);return new CngEcKeyAdapter(ecdh,true);}default:throw new CryptographicException("Unsupportedasymmetricalgorithm");}}private static CngKey CreateExportableKey(string cngAlgorithmName){CngKeyCreationParameters
creationParameters=new CngKeyCreationParameters{ExportPolicy=CngExportPolicies.AllowExport|CngExportPolicies.AllowPlaintextExport};CngKey key=CngKey.Create(new CngAlgorithm(cngAlgorithmName),null,creationParameters);
// CreateExportableKey passes a null key name, so the key is ephemeral. Its plaintext export policy
// is what lets GetPrivateKeyInfo export it later. ImportPrivateKey and ImportPublicKey return null
// for ids other than ECDsa and ECDH, and the resulting adapter owns the imported key.
return key;}public static CngEcKeyAdapter ImportPrivateKey(AsymmetricKeyAlgorithmId algorithm,PrivateKeyInfo privateKey){switch(algorithm){case AsymmetricKeyAlgorithmId.ECDsa:{CngKey
key=ImportPrivateBlob(privateKey,ErrorCode2.Ecs);ECDsaCng ecdsa=new ECDsaCng(key);return new CngEcKeyAdapter(ecdsa,true);}case AsymmetricKeyAlgorithmId.ECDH:{CngKey key=ImportPrivateBlob(privateKey,ErrorCode2.Eck);ECDiffieHellmanCng ecdh=new
ECDiffieHellmanCng(key);return new CngEcKeyAdapter(ecdh,true);}default:return null;}}public static CngEcKeyAdapter ImportPublicKey(AsymmetricKeyAlgorithmId algorithm,int bits,PublicKeyInfo publicKey){switch(algorithm){case
AsymmetricKeyAlgorithmId.ECDsa:{CngKey key=ImportPublicBlob(publicKey,ErrorCode2.Ecs,bits);ECDsaCng ecdsa=new ECDsaCng(key);return new CngEcKeyAdapter(ecdsa,true);}case AsymmetricKeyAlgorithmId.ECDH:{CngKey key=ImportPublicBlob(publicKey,ErrorCode2.Eck,bits);
// ImportPrivateBlob serialises the private key as raw PKCS#8 with no password into memory, and CNG
// then imports it as a PKCS#8 private blob.
ECDiffieHellmanCng ecdh=new ECDiffieHellmanCng(key);return new CngEcKeyAdapter(ecdh,true);}default:return null;}}private static CngKey ImportPrivateBlob(PrivateKeyInfo privateKey,ErrorCode2 magic){byte[]
pkcs8;using(MemoryStream stream=new MemoryStream()){privateKey.Save(stream,null,PrivateKeyFormat.RawPkcs8);pkcs8=stream.ToArray();}{CngKey key=CngKey.Import(pkcs8,CngKeyBlobFormat.Pkcs8PrivateBlob);
// ImportPublicBlob uses the magic value chosen by ImportPublicKey (Ecs for ECDSA, Eck for ECDH)
// and the curve bits parsed by the factory to build the ECC public blob header around the raw key
// bytes.
return key;}}private static CngKey ImportPublicBlob(PublicKeyInfo publicKey,ErrorCode2 magic,int bits){byte[]keyBytes=publicKey.GetKeyBytes();byte[]source=keyBytes;byte[]blob=CurveTables.EncodeKeyInfo(source,magic,bits,false);CngKey key=CngKey.Import(blob,CngKeyBlobFormat.EccPublicBlob);
// EcdhKeyAgreement rejects null keys and owns both of them. DeriveKeyMaterial copies the request's
// hash, HMAC key, label, prefix and suffix onto the shared ECDH object, so these settings remain
// set for later calls. An unrecognised KDF name throws NotSupportedException before any
// derivation. The finalizer calls Dispose(false), which releases neither key.
return key;}private class EcdhKeyAgreement:KeyAgreement{private readonly ECDiffieHellmanCng agreementKey;private readonly CngKey otherPublicKey;public EcdhKeyAgreement(ECDiffieHellmanCng key,CngKey publicKey){if(key==null)throw new
ArgumentNullException("key");if(publicKey==null)throw new ArgumentNullException("publicKey");agreementKey=key;otherPublicKey=publicKey;}public override byte[]
DeriveKeyMaterial(HashRequest request){if(request==null)throw new ArgumentNullException("keyDerivationParameters");agreementKey.HashAlgorithm=(int)request.Algorithm!=0?new
CngAlgorithm(request.Algorithm.ToString()):null;agreementKey.HmacKey=request.Key;agreementKey.KeyDerivationFunction=((request.AlgorithmName==StringLookup.GetString(23527))?ECDiffieHellmanKeyDerivationFunction.Hash:((request.AlgorithmName==StringLookup.GetString(60483))?ECDiffieHellmanKeyDerivationFunction.Hmac
:throw new NotSupportedException("UnsupportedKDF")));agreementKey.Label=request.Data;agreementKey.SecretAppend=request.Suffix;agreementKey.SecretPrepend=request.Prefix;return
agreementKey.DeriveKeyMaterial(otherPublicKey);}internal override void Dispose(bool disposing){base.Dispose(disposing);if(disposing){agreementKey.Dispose();otherPublicKey.Dispose();}}}}public abstract class KeyAgreement:IDisposable{public abstract byte[]
DeriveKeyMaterial(HashRequest request);internal KeyAgreement(){}internal virtual void Dispose(bool disposing){}~KeyAgreement(){Dispose(false);}public void Dispose(){Dispose(true);GC.SuppressFinalize(this);
}}

/// <summary>
/// AlgorithmKeyFactory stores the algorithm id, curve name and curve bit size parsed once from a
/// name, and forwards every key request to CngEcKeyAdapter with those values.
/// </summary>
internal class AlgorithmKeyFactory:IKeyFactory{private readonly AsymmetricKeyAlgorithmId algorithmId;private readonly string curveId;private readonly int curveBits;private AlgorithmKeyFactory(AsymmetricKeyAlgorithmId algorithm,string curve,int bits){algorithmId=algorithm;
// Null means "not handled here". It is returned before Windows Vista, for unparsable names, for
// algorithms other than ECDsa or ECDH, and for curves other than the three supported ones.
curveId=curve;curveBits=bits;}public static IKeyFactory CreateFromName(string name){if(!CoreUtilities.IsWindowsVistaOrLater)return null;if(TryParseAlgorithm(name,out var algorithm,out var curve,out var keySize,out var bits)){switch(algorithm){case AsymmetricKeyAlgorithmId.ECDsa:case
AsymmetricKeyAlgorithmId.ECDH:switch(curve){case"P256":case"P384":case"P521":return new AlgorithmKeyFactory(algorithm,curve,bits);}break;}}return null;}IKeyAlgorithm
IKeyFactory.CreateNewKey(){return CngEcKeyAdapter.ImportFromName(algorithmId,curveId);}IKeyAlgorithm IKeyFactory.CreatePrivateKey(PrivateKeyInfo privateKey){return CngEcKeyAdapter.ImportPrivateKey(algorithmId,privateKey);}IKeyAlgorithm IKeyFactory.CreatePublicKey(PublicKeyInfo
publicKey){return CngEcKeyAdapter.ImportPublicKey(algorithmId,curveBits,publicKey);}private static bool TryParseAlgorithm(string name,out AsymmetricKeyAlgorithmId algorithm,out string curve,out int keySize,out int bits){string algorithmName;int hashSize;HashingAlgorithmId hashAlgorithm;
// Parsing reuses the same curve table as ResolveCurve. Only the algorithm id, curve, key size and
// curve bits reach the caller.
return AlgorithmNames.TryGetCurveParameters(name,out algorithmName,out algorithm,out curve,out keySize,out bits,out hashSize,out hashAlgorithm);}}
