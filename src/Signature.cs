using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace EvtaNix.Launcher
{
    /// <summary>The Authenticode signature of a file (--sigcheck).</summary>
    internal static class Signature
    {
        /// <summary>True when the file is a PE file whose certificate table is not empty.</summary>
        public static bool HasSignature(string path) { return Table(path) != null; }

        // Where the headers keep what the Authenticode hash leaves out: the checksum, the certificate table's entry
        // in the data directories, and the table itself (offset, size); null for a file that is not a signed PE file.
        private static long[] Table(string path)
        {
            try
            {
                using (var r = new BinaryReader(File.OpenRead(path)))
                {
                    if (r.ReadUInt16() != 0x5A4D) return null;                  // "MZ"
                    r.BaseStream.Position = 0x3C;
                    int pe = r.ReadInt32();
                    r.BaseStream.Position = pe;
                    if (r.ReadUInt32() != 0x4550) return null;                  // "PE\0\0"
                    bool pe32Plus = r.ReadUInt16At(pe + 24) == 0x20B;
                    long entry = pe + 24 + (pe32Plus ? 112 : 96) + 4 * 8;        // the fifth data directory
                    r.BaseStream.Position = entry;
                    long offset = r.ReadUInt32(), size = r.ReadUInt32();
                    return offset != 0 && size != 0 ? new[] { pe + 24 + 64L, entry, offset, size } : null;
                }
            }
            catch (Exception) { return null; }
        }

        private static ushort ReadUInt16At(this BinaryReader r, long at) { r.BaseStream.Position = at; return r.ReadUInt16(); }

        // The PKCS #7 signature in the certificate table, when its signer's signature holds and the file's hash is
        // the one it signed.
        private static SignedCms Verified(string path, long[] t)
        {
            byte[] file = File.ReadAllBytes(path);
            var cms = new SignedCms();
            cms.Decode(file.Skip((int)t[2] + 8).Take(BitConverter.ToInt32(file, (int)t[2]) - 8).ToArray());   // WIN_CERTIFICATE
            cms.CheckSignature(true);
            // The signed content ends with the digest of the file: an OCTET STRING of a SHA-256 or SHA-1 hash.
            byte[] content = cms.ContentInfo.Content;
            int n = content.Length >= 34 && content[content.Length - 34] == 4 && content[content.Length - 33] == 32 ? 32 : 20;
            using (HashAlgorithm h = n == 32 ? (HashAlgorithm)SHA256.Create() : SHA1.Create())
            {
                h.TransformBlock(file, 0, (int)t[0], null, 0);
                h.TransformBlock(file, (int)t[0] + 4, (int)(t[1] - t[0] - 4), null, 0);
                h.TransformFinalBlock(file, (int)t[1] + 8, (int)(t[2] - t[1] - 8));
                return h.Hash.SequenceEqual(content.Skip(content.Length - n)) ? cms : null;
            }
        }

        /// <summary>The subject of the certificate that validly signed the file (its chain builds), null otherwise.</summary>
        public static string Signer(string path)
        {
            long[] t = Table(path);
            if (t == null) return null;
            try
            {
                if (Verified(path, t) == null) return null;
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                using (var chain = new X509Chain())
                    return chain.Build(cert) ? cert.Subject : null;
            }
            catch (Exception) { return null; }
        }
    }
}
