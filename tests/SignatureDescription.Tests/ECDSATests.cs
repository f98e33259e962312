/*
 * Checks four things about the ECDSA SHA-512 signature support. Registration makes CryptoConfig
 * build the description from its URI. A formatter's DER signature verifies with the deformatter
 * only for the matching hash. CreateDeformatter rejects null and default-created keys. Raw
 * signatures convert to DER.
 */
using System;
using System.Security.Cryptography;
using SignatureDescription.ECDSA;
using Xunit;

namespace SignatureDescription.Tests;

public class ECDSATests
{
    private const string Uri = "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512";

    [Fact]
    public void RegisterMapsUriToDescriptionWithSha512AndECDsa()
    {
        ECDSAPKCS1SHA512SignatureDescription.Register();

        var description = Assert.IsType<ECDSAPKCS1SHA512SignatureDescription>(CryptoConfig.CreateFromName(Uri));
        // SHA-512 digests are 64 bytes long.
        Assert.Equal(64, description.CreateDigest().ComputeHash(new byte[] { 1, 2, 3 }).Length);
        Assert.Equal(typeof(ECDsa), Type.GetType(description.KeyAlgorithm));
    }

    [Fact]
    public void FormatterSignatureIsDerAndDeformatterChecksIt()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP521);
        byte[] hash = SHA512.HashData(new byte[] { 1, 2, 3 });

        byte[] signature = new ECDSAGenericSignatureFormatter(key).CreateSignature(hash);

        // 0x30 is the DER SEQUENCE tag that wraps the two INTEGERs.
        Assert.Equal(0x30, signature[0]);
        var deformatter = new ECDSAGenericSignatureDeFormatter(key);
        Assert.True(deformatter.VerifySignature(hash, signature));
        Assert.False(deformatter.VerifySignature(SHA512.HashData(new byte[] { 4 }), signature));
    }

    [Fact]
    public void CreateDeformatterRefusesNullAndNonCngKeys()
    {
        var description = new ECDSAPKCS1SHA512SignatureDescription();
        using var key = ECDsa.Create();

        Assert.Throws<ArgumentNullException>(() => description.CreateDeformatter(null));
        Assert.Throws<NotImplementedException>(() => description.CreateDeformatter(key));
    }

    [Fact]
    public void ToDerTrimsZerosPadsHighBitAndUsesLongFormLength()
    {
        // The result is a SEQUENCE of 7 bytes holding INTEGER 00 80 and INTEGER 01. The leading
        // zeros are dropped, and the 00 is kept before 80 so the value stays positive.
        Assert.Equal(new byte[] { 0x30, 0x07, 0x02, 0x02, 0x00, 0x80, 0x02, 0x01, 0x01 },
            EcdsaRawSignatureConverter.ToDer(new byte[] { 0x00, 0x80, 0x00, 0x01 }));

        // The 132 bytes split into two 66-byte 0x7F halves, which need no padding. Each INTEGER
        // takes 2+66=68 bytes, so the body is 136 (0x88). Because that is above 127, the length
        // uses the long form 81 88.
        byte[] raw = new byte[132];
        Array.Fill(raw, (byte)0x7F);
        Assert.Equal(new byte[] { 0x30, 0x81, 0x88 }, EcdsaRawSignatureConverter.ToDer(raw)[..3]);
    }
}
