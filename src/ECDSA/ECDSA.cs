/*
 * Bridges ECDSA keys into the framework's signature-description mechanism and converts raw ECDSA
 * signatures to DER. Register maps an XML-DSig signature-method identifier to
 * ECDSAPKCS1SHA512SignatureDescription in CryptoConfig. When the framework later asks for a
 * formatter or deformatter, it gets a generic ECDSA one, with the hash algorithm taken from the
 * key. Only ECDsaCng keys are accepted. EcdsaRawSignatureConverter is a separate helper that
 * re-encodes a fixed-width r||s signature as a DER SEQUENCE of two INTEGERs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
#pragma warning disable CA1416
namespace SignatureDescription.ECDSA;

public class ECDSAPKCS1SHA512SignatureDescription : System.Security.Cryptography.SignatureDescription
{
    public static void Register()
    {
        // After this call, CryptoConfig can create this description from the signature-method
        // identifier, so signature code can find it by name; it must run before any such lookup.
        CryptoConfig.AddAlgorithm(typeof(ECDSAPKCS1SHA512SignatureDescription),
            new[] { "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha512" });
    }

    public ECDSAPKCS1SHA512SignatureDescription()
    {
        KeyAlgorithm = "System.Security.Cryptography.ECDsa, System.Core, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
        // The digest comes from this property, while the formatters below read their hash
        // algorithm from the key.
        DigestAlgorithm = typeof(SHA512Managed).FullName;
        FormatterAlgorithm = typeof(ECDSAGenericSignatureFormatter).FullName;
        DeformatterAlgorithm = typeof(ECDSAGenericSignatureDeFormatter).FullName;
    }

    /// <summary>
    /// Any key other than an ECDsaCng is logged and then rejected with NotImplementedException.
    /// </summary>
    public override AsymmetricSignatureDeformatter CreateDeformatter(AsymmetricAlgorithm key)
    {
        if (key == null)
        {
            LogDebugger.Log("ECDSAPKCS1SHA512SignatureDescription.CreateDeformatter: key is null");
            throw new ArgumentNullException("key");
        }

        ECDsaCng cngKey = key as ECDsaCng;
        string hashAlgorithm = string.Empty;
        if (cngKey != null)
        {
            // The deformatter uses the key's own hash algorithm, not DigestAlgorithm.
            hashAlgorithm = cngKey.HashAlgorithm.Algorithm;
        }
        else
        {
            LogDebugger.Log("ECDSAPKCS1SHA512SignatureDescription.CreateDeformatter: key is not ECDsaCng");
            try
            {
                var keyType = key.GetType();
                LogDebugger.Log($"ECDSAPKCS1SHA512SignatureDescription.CreateDeformatter: key is {keyType}");
            }
            catch
            {
                // Empty catch block intentionally swallowing exceptions
            }
            throw new NotImplementedException();
        }
        var ecdsaGenericSignatureDeFormatter = new ECDSAGenericSignatureDeFormatter(key);
        ecdsaGenericSignatureDeFormatter.SetHashAlgorithm(hashAlgorithm);
        return ecdsaGenericSignatureDeFormatter;
    }
    /// <summary>
    /// On Windows, the key must be an ECDsaCng. On macOS this always throws. On any other platform
    /// the formatter stays null, and PlatformNotSupportedException is thrown.
    /// </summary>
    public override AsymmetricSignatureFormatter CreateFormatter(AsymmetricAlgorithm key)
    {
        AsymmetricSignatureFormatter formatter = null;
        string hashAlgorithm = string.Empty;
        if (CurrentOs.IsWindows)
        {
            ECDsaCng cngKey = key as ECDsaCng;
            if (cngKey != null)
            {
                formatter = new ECDSAGenericSignatureFormatter(key);
                hashAlgorithm = cngKey.HashAlgorithm.Algorithm;
            }
            else
            {
                LogDebugger.Log("ECDSAPKCS1SHA512SignatureDescription.CreateFormatter: key is not ECDsaCng");
                try
                {
                    // With a null key, GetType throws; the catch swallows it, so the caller still
                    // sees NotImplementedException.
                    var keyType = key.GetType();
                    LogDebugger.Log($"ECDSAPKCS1SHA512SignatureDescription.CreateFormatter: key is {keyType}");
                }
                catch
                {
                    // Empty catch block intentionally swallowing exceptions
                }
                throw new NotImplementedException();
            }
        }
        if (CurrentOs.IsMac)
        {
            throw new NotImplementedException();
        }
        if (formatter == null)
        {
            throw new PlatformNotSupportedException();
        }

        formatter.SetKey(key);
        formatter.SetHashAlgorithm(hashAlgorithm);
        return formatter;
    }

}

internal static class EcdsaRawSignatureConverter
{
    /// <summary>
    /// Known groups map to short labels, and any other group returns its raw algorithm-group name.
    /// </summary>
    public static string GetCngKeyKind(CngKey key)
    {
        if (key.AlgorithmGroup == CngAlgorithmGroup.Rsa)
        {
            return "RSA";
        }

        if (key.AlgorithmGroup == CngAlgorithmGroup.ECDsa)
        {
            return "ECDSA";
        }

        if (key.AlgorithmGroup == CngAlgorithmGroup.ECDiffieHellman)
        {
            return "ECDH";
        }

        return key.AlgorithmGroup.AlgorithmGroup;
    }
    /// <summary>
    /// Expects r and s concatenated with equal widths, for example 64 bytes giving a 32-byte r and
    /// a 32-byte s. With an odd length, the last byte is dropped. An empty array throws at r[0].
    /// </summary>
    public static byte[] ToDer(byte[] rsSignature)
    {
        int halfLength = rsSignature.Length / 2;
        byte[] r = new byte[halfLength];
        byte[] s = new byte[halfLength];
        Buffer.BlockCopy(rsSignature, 0, r, 0, halfLength);
        Buffer.BlockCopy(rsSignature, halfLength, s, 0, halfLength);

        r = TrimLeadingZeros(r);
        s = TrimLeadingZeros(s);
        // DER INTEGERs are signed, so a high bit set would read as negative. A 0x00 prefix keeps
        // the value positive, for example 0x8A... becomes 0x00 0x8A....
        if ((r[0] & 0x80) != 0)
        {
            r = PrependZero(r);
        }
        if ((s[0] & 0x80) != 0)
        {
            s = PrependZero(s);
        }

        using (var memoryStream = new MemoryStream())
        {
            using (var writer = new BinaryWriter(memoryStream))
            {
                // 0x30 is the SEQUENCE tag. Its length is known only after both INTEGERs are
                // written to a separate buffer.
                writer.Write((byte)0x30);

                using (var contentsStream = new MemoryStream())
                {
                    using (var contentsWriter = new BinaryWriter(contentsStream))
                    {
                        WriteInteger(contentsWriter, r);
                        WriteInteger(contentsWriter, s);

                        byte[] contents = contentsStream.ToArray();
                        WriteLength(writer, contents.Length);
                        writer.Write(contents);
                    }
                }

                return memoryStream.ToArray();
            }
        }
    }

    private static void WriteInteger(BinaryWriter writer, byte[] value)
    {
        writer.Write((byte)0x02);
        WriteLength(writer, value.Length);
        writer.Write(value);
    }

    /// <summary>
    /// Lengths under 128 use one byte. Longer lengths use 0x80|count followed by big-endian bytes;
    /// for example, 130 becomes 0x81 0x82. The reversal assumes BitConverter returns little-endian
    /// bytes.
    /// </summary>
    private static void WriteLength(BinaryWriter writer, int length)
    {
        if (length < 128)
        {
            writer.Write((byte)length);
            return;
        }

        byte[] bytes = BitConverter.GetBytes(length);
        Array.Reverse(bytes);

        int index = 0;
        while (index < bytes.Length && bytes[index] == 0)
        {
            index++;
        }

        int count = bytes.Length - index;
        writer.Write((byte)(0x80 | count));
        writer.Write(bytes, index, count);
    }

    private static byte[] TrimLeadingZeros(byte[] value)
    {
        int index = 0;
        // Stops one byte short, so an all-zero value keeps a single 0x00 instead of becoming
        // empty.
        while (index < value.Length - 1 && value[index] == 0)
        {
            index++;
        }

        if (index == 0)
        {
            return value;
        }

        byte[] trimmed = new byte[value.Length - index];
        Buffer.BlockCopy(value, index, trimmed, 0, trimmed.Length);
        return trimmed;
    }

    private static byte[] PrependZero(byte[] value)
    {
        byte[] prepended = new byte[value.Length + 1];
        Buffer.BlockCopy(value, 0, prepended, 1, value.Length);
        return prepended;
    }
}
