/*
 * Turns an ECDH exchange with the host into an encryption key, an authentication key and an
 * eight-digit comparison code.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
namespace SolviRel.Client {
/// <summary>
/// The host key must be a 65-byte uncompressed point that starts with 4. A fixed eight-byte header
/// plus its 64 coordinate bytes forms the CNG public blob. Each output uses its own label with the
/// transcript. The code takes the first four bytes of the comparison MAC as a big-endian number,
/// modulo 100000000, zero-padded: 123 becomes "00000123".
/// </summary>
internal sealed class PairingMaterial { internal byte[] Encryption,Authentication; internal string Code; internal static PairingMaterial Derive(ECDiffieHellmanCng ecdh,string publicKey,string transcript) { var peer=Convert.FromBase64String(publicKey); if(peer.Length!=65 || peer[0]!=4) throw new IOException("主机配对密钥无效。"); var raw=new byte[]{69,67,75,49,32,0,0,0}.Concat(peer.Skip(1)).ToArray(); using(var key=CngKey.Import(raw,CngKeyBlobFormat.EccPublicBlob)) { var shared=ecdh.DeriveKeyMaterial(key); try { var digest=PairingSession.Mac(shared,"comparison\n"+transcript); uint value=(uint)digest[0]<<24|(uint)digest[1]<<16|(uint)digest[2]<<8|digest[3]; return new PairingMaterial{Encryption=PairingSession.Mac(shared,"encryption\n"+transcript),Authentication=PairingSession.Mac(shared,"authentication\n"+transcript),Code=(value%100000000u).ToString("D8")}; } finally { Array.Clear(shared,0,shared.Length); } } }
}
}
