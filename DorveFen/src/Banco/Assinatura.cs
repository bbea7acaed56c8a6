using System.Security.Cryptography;
using System.Text;

namespace DorveFen.Banco;

/// <summary>O cardápio vem assinado: o cliente confere a assinatura com a chave embutida; mudou um byte, não vale.</summary>
public static class Assinatura
{
    /// <summary>
    /// The decoded payload is returned only if the ECDSA P1363 signature over the base64 text
    /// verifies. Empty arguments, bad base64 or a bad key all give null.
    /// </summary>
    public static byte[]? Conferir(string payload, string sig, string chaveSpki)
    {
        if (string.IsNullOrEmpty(payload) || string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(chaveSpki)) return null;
        try
        {
            using var eg = ECDsa.Create();
            eg.ImportSubjectPublicKeyInfo(Convert.FromBase64String(chaveSpki), out _);
            return eg.VerifyData(Encoding.ASCII.GetBytes(payload), Convert.FromBase64String(sig),
                                 HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
                ? Convert.FromBase64String(payload) : null;
        }
        catch
        {
            return null;
        }
    }
}
