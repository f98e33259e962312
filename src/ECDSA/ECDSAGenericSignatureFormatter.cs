using System.Security.Cryptography;

namespace SignatureDescription.ECDSA;

/// <summary>
/// Signs an already computed hash and returns the signature DER-encoded.
/// </summary>
public class ECDSAGenericSignatureFormatter : AsymmetricSignatureFormatter
{
    private ECDsa _key;
    private string _hashAlgorithm;

    public ECDSAGenericSignatureFormatter(AsymmetricAlgorithm key)
    {
        SetKey(key);
    }

    public override void SetKey(AsymmetricAlgorithm key)
    {
        _key = (ECDsa)key;
    }

    public override void SetHashAlgorithm(string strName)
    {
        _hashAlgorithm = strName;
    }

    public override byte[] CreateSignature(byte[] rgbHash)
    {
        return EcdsaRawSignatureConverter.ToDer(_key.SignHash(rgbHash));
    }
}

/// <summary>
/// Checks a DER-encoded signature, as the formatter makes it, against an already computed hash.
/// </summary>
public class ECDSAGenericSignatureDeFormatter : AsymmetricSignatureDeformatter
{
    private ECDsa _key;
    private string _hashAlgorithm;

    public ECDSAGenericSignatureDeFormatter(AsymmetricAlgorithm key)
    {
        SetKey(key);
    }

    public override void SetKey(AsymmetricAlgorithm key)
    {
        _key = (ECDsa)key;
    }

    public override void SetHashAlgorithm(string strName)
    {
        _hashAlgorithm = strName;
    }

    public override bool VerifySignature(byte[] rgbHash, byte[] rgbSignature)
    {
        return _key.VerifyHash(rgbHash, rgbSignature, DSASignatureFormat.Rfc3279DerSequence);
    }
}
