/*
 * Holds the per-video keys from the current signed grant for this machine and keeps them on disk
 * under DPAPI for the current user. Aceitar checks the grant signature with Config.ChaveCofre.
 * Abrir then unwraps each key with AES-GCM, using a key derived by ECDH between the machine's
 * saved P-256 pair and the grant's key. Salvar writes payload, signature and bookkeeping to
 * cofre.dat. Carregar lazily reads that file once, verifying and unwrapping again, so every public
 * reader calls it first. Keys dropped by a newer grant linger as lock-only keys.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DorveFen.Banco;

/// <summary>
///Chaves recebidas na concessão, uma por vídeo que o assinante pode abrir.
///Guardadas só envoltas em DPAPI neste PC.
/// </summary>
public static class Chaves
{
    /// <summary>
    /// Decoded grant; K holds the unwrapped 32-byte keys in memory only.
    /// </summary>
    public sealed class Concessao
    {
        public long Emitido;
        public long ValidoAte;
        public string Email = "";
        public string Mid = "";
        /// <summary>id do vídeo → chave.</summary>
        public Dictionary<string, byte[]> K = new();
    }

    /// <summary>
    /// Extra DPAPI entropy shared by the machine key file and the vault file; both must be read
    /// back with the same bytes.
    /// </summary>
    static readonly byte[] Entropia = "DorveFen banco cofre"u8.ToArray();
    /// <summary>
    /// Monitor locks are reentrant, which Carregar relies on when Abrir calls ParMaquina while
    /// trava is held.
    /// </summary>
    static readonly object trava = new();
    static Concessao atual;
    /// <summary>
    ///Payload e assinatura da concessão atual, guardados cifrados com DPAPI.
    /// </summary>
    sealed class Guardado
    {
        public string Payload { get; set; } = "";
        public string Sig { get; set; } = "";
        public long UltimoVisto { get; set; }   // salvar de tempos em tempos o "agora" real, pra ter contra quem comparar o relógio
        public bool Revogado { get; set; }      // se a concessão ainda deixa ABRIR vídeo novo
        /// <summary>Chaves que saíram da concessão atual: servem só pra trancar.</summary>
        public Dictionary<string, string> SoTrancar { get; set; } = new();
    }
    static Guardado guardado;
    /// <summary>
    /// Set before the read, so a failed load is not retried until Recarregar.
    /// </summary>
    static bool carregado;

    static string ArqMaquina => Path.Combine(Config.DirDados, "maquina.key");
    static string ArqConcessao => Path.Combine(Config.DirDados, "cofre.dat");

    /// <summary>
    /// Starts from a fresh P-256 pair and returns the saved one when it can be unprotected and
    /// imported. Otherwise, including a corrupt file or another Windows user, it writes the new
    /// pair over it, after which grants wrapped for the old public key can no longer be opened. The
    /// caller disposes the result.
    /// </summary>
    static ECDiffieHellman ParMaquina()
    {
        lock (trava)
        {
            var e = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            try
            {
                if (File.Exists(ArqMaquina))
                {
                    e.ImportPkcs8PrivateKey(ProtectedData.Unprotect(File.ReadAllBytes(ArqMaquina), Entropia, DataProtectionScope.CurrentUser), out _);
                    return e;
                }
            }
            catch { }
            Directory.CreateDirectory(Config.DirDados);
            GravarSeguro(ArqMaquina, ProtectedData.Protect(e.ExportPkcs8PrivateKey(), Entropia, DataProtectionScope.CurrentUser));
            return e;
        }
    }

    /// <summary>A chave PÚBLICA do par dessa máquina (SPKI, base64).</summary>
    public static string PubMaquina()
    {
        using var e = ParMaquina();
        return Convert.ToBase64String(e.ExportSubjectPublicKeyInfo());
    }

    /// <summary>Aceita a concessão do servidor. Retorna null se ok ou o motivo. Na máquina errada, NÃO salva: as chaves seriam lixo.</summary>
    public static string Aceitar(JsonElement r)
    {
        var payload = Campo(r, "payload");
        var sig = Campo(r, "sig");
        var json = Assinatura.Conferir(payload, sig, Config.ChaveCofre);
        if (json == null) return "assinatura";
        // Abrir also returns null for another machine's grant, so nothing is saved then.
        var c = Abrir(json);
        if (c == null) return "concessao_invalida";
        // Loading first merges the lock-only keys and UltimoVisto from disk instead of dropping
        // them.
        Carregar();
        lock (trava)
        {
            //Chave que saiu da concessão atual vira só-pra-trancar.
            var sot = guardado?.SoTrancar ?? new();
            // Example: the old grant has a and b and the new one has b and c, so a becomes
            // lock-only, and c leaves the lock-only list if it was there.
            if (atual != null)
                foreach (var (id, k) in atual.K)
                    if (!c.K.ContainsKey(id)) sot[id] = Convert.ToBase64String(k);
            foreach (var id in c.K.Keys) sot.Remove(id);    // volta a ser chave inteira
            // UltimoVisto never moves back, so a new grant cannot reset the clock check; Revogado
            // is not carried over, so accepting a grant clears revocation.
            guardado = new Guardado { Payload = payload, Sig = sig, UltimoVisto = Math.Max(Config.Agora, guardado?.UltimoVisto ?? 0), SoTrancar = sot };
            atual = c; carregado = true;
            // A write failure throws out of Aceitar after the new grant is already in memory.
            Salvar();
        }
        return null;
    }

    static string Campo(JsonElement r, string k) =>
        r.ValueKind == JsonValueKind.Object && r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Any missing field, bad base64 or other exception makes the whole grant null, while a single
    /// key that fails to decrypt is just skipped.
    /// </summary>
    static Concessao Abrir(byte[] json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            var c = new Concessao
            {
                Email = r.GetProperty("email").GetString() ?? "",
                Mid = r.GetProperty("mid").GetString() ?? "",
                Emitido = r.GetProperty("emitido").GetInt64(),
                ValidoAte = r.GetProperty("validoAte").GetInt64()
            };
            if (c.Mid != Config.MaquinaId.Invoke()) return null;   // concessão de outra máquina
            using var mine = ParMaquina();
            using var server = ECDiffieHellman.Create();
            server.ImportSubjectPublicKeyInfo(Convert.FromBase64String(r.GetProperty("epk").GetString()!), out _);
            var secret = mine.DeriveRawSecretAgreement(server.PublicKey);
            // HKDF-SHA256 with a fixed salt and the machine id as info turns the raw ECDH secret
            // into the 32-byte AES key.
            var wrapKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32,
                salt: Encoding.UTF8.GetBytes("DorveFen banco cofre v1"), info: Encoding.UTF8.GetBytes(c.Mid));
            using var wrap = new AesGcm(wrapKey, 16);
            foreach (var k in r.GetProperty("chaves").EnumerateObject())
            {
                var f = Convert.FromBase64String(k.Value.GetString() ?? "");
                // Each entry must be 60 bytes: 12-byte nonce, 32-byte ciphertext and a 16-byte tag
                // at offset 44. The video id is the associated data, so a key moved under another
                // id fails.
                if (f.Length != 12 + 32 + 16) continue;
                var key = new byte[32];
                try { wrap.Decrypt(f.AsSpan(0, 12), f.AsSpan(12, 32), f.AsSpan(44, 16), key, Encoding.UTF8.GetBytes(k.Name)); }
                catch (CryptographicException) { continue; }
                c.K[k.Name] = key;
            }
            CryptographicOperations.ZeroMemory(wrapKey);
            CryptographicOperations.ZeroMemory(secret);
            return c;
        }
        catch { return null; }
    }

    /// <summary>
    /// If the saved grant no longer unwraps, guardado stays with atual null, so lock-only keys
    /// still work but PodeDestrancar answers sem_chave.
    /// </summary>
    public static void Carregar()
    {
        lock (trava)
        {
            if (carregado) return;
            carregado = true;
            try
            {
                if (!File.Exists(ArqConcessao)) return;
                var g = JsonSerializer.Deserialize<Guardado>(ProtectedData.Unprotect(File.ReadAllBytes(ArqConcessao), Entropia, DataProtectionScope.CurrentUser));
                if (g == null) return;
                //Confere de novo a assinatura do que foi guardado.
                var json = Assinatura.Conferir(g.Payload, g.Sig, Config.ChaveCofre);
                if (json == null) return;
                guardado = g; atual = Abrir(json);
            }
            catch { guardado = null; atual = null; }
        }
    }

    public static void Recarregar()
    {
        lock (trava) { carregado = false; atual = null; guardado = null; }
        Carregar();
    }

    /// <summary>
    /// Callers hold trava; without a grant it writes nothing.
    /// </summary>
    static void Salvar()
    {
        if (guardado == null) return;
        Directory.CreateDirectory(Config.DirDados);
        GravarSeguro(ArqConcessao, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(guardado), Entropia, DataProtectionScope.CurrentUser));
    }

    /// <summary>Grava num .tmp e troca pelo arquivo.</summary>
    static void GravarSeguro(string arq, byte[] dados)
    {
        File.WriteAllBytes(arq + ".tmp", dados);
        File.Move(arq + ".tmp", arq, overwrite: true);
    }

    /// <summary>
    /// Prefers the full key and falls back to a lock-only one, for uses where locking is enough.
    /// </summary>
    public static byte[] Chave(string id)
    {
        Carregar();
        lock (trava)
        {
            if (atual != null && atual.K.TryGetValue(id, out var k)) return k;
            return guardado != null && guardado.SoTrancar.TryGetValue(id, out var s) ? Convert.FromBase64String(s) : null;
        }
    }

    /// <summary>Só chave INTEIRA: é a que destranca arquivo. A de "só trancar" é pra apagar o que já está no disco.</summary>
    public static byte[] ChaveAbrir(string id)
    {
        Carregar();
        lock (trava)
            return atual != null && atual.K.TryGetValue(id, out var k) ? k : null;
    }

    /// <summary>Tira a chave só-pra-trancar de um vídeo.</summary>
    public static void Esquecer(string id)
    {
        Carregar();
        lock (trava)
        {
            // Writes only when a key was actually removed.
            if (guardado != null && guardado.SoTrancar.Remove(id))
                try { Salvar(); } catch { }
        }
    }

    /// <summary>Se a concessão local deixa destrancar: licença, usuário, concessão não revogada nem vencida.</summary>
    public static (bool ok, string erro) PodeDestrancar()
    {
        Carregar();
        if (!Config.LicencaValida()) return (false, "sem_login");
        lock (trava)
        {
            if (atual == null || guardado == null) return (false, "sem_chave");
            if (guardado.Revogado) return (false, "revogado");
            var email = Config.Email();
            // When Config.Email returns null the user check is skipped.
            if (email != null && !string.Equals(atual.Email, email, StringComparison.OrdinalIgnoreCase)) return (false, "outro_usuario");
            var agora = Config.Agora;
            // Example: with UltimoVisto at 10,000,000 ms, any Agora below 2,800,000 is refused,
            // allowing two hours of backward drift.
            if (agora < guardado.UltimoVisto - 2 * 3600 * 1000) return (false, "relogio");   // voltou o relógio pra ressuscitar cofre vencido
            if (agora > atual.ValidoAte) return (false, "vencido");
            // Example: with UltimoVisto at 1,000,000 ms the reference is saved only once Agora
            // passes 1,600,000, so at most one write per ten minutes; a failed write is ignored.
            if (agora > guardado.UltimoVisto + 10 * 60 * 1000)
            {
                guardado.UltimoVisto = agora;   // avança a referência de tempo de tempos em tempos
                try { Salvar(); } catch { }
            }
        }
        return (true, null);
    }

    /// <summary>Marca a concessão como revogada: deixa de destrancar.</summary>
    public static void MarcarRevogado()
    {
        Carregar();
        lock (trava)
        {
            // The flag persists through Salvar and is cleared only when Aceitar stores a new
            // grant.
            if (guardado == null) return;
            guardado.Revogado = true;
            try { Salvar(); } catch { }
        }
    }

    /// <summary>Apaga a concessão guardada.</summary>
    public static void Apagar()
    {
        lock (trava)
        {
            // carregado stays true so Carregar will not read the file back even if Delete failed;
            // lock-only keys go too.
            atual = null; guardado = null; carregado = true;
            try { File.Delete(ArqConcessao); } catch { }
        }
    }

    // leitura fina pra UI/estado
    public static long? Emitido { get { Carregar(); lock (trava) return atual?.Emitido; } }
    public static long? ValidoAte { get { Carregar(); lock (trava) return atual?.ValidoAte; } }
    public static bool Revogado { get { Carregar(); lock (trava) return guardado?.Revogado ?? false; } }
    public static int Quantas { get { Carregar(); lock (trava) return atual?.K.Count ?? 0; } }
}
