/*
 * Declares a contract for signing a precomputed hash, plus a native entry point that signs a hash
 * with certificate bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace SignatureDescription;

public interface IExternalKey
{
    byte[] CreateSignature(byte[] rgbHash, string hashAlgName);
}

internal static class OsxNativeMethods
{
    [DllImport("signExtension", EntryPoint = "HashSign", CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr HashSign(IntPtr certificate, int certificateSize, IntPtr hash, int hashSize, string hashAlg, ref int signatureSize);
}
