using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DorveFen.Banco;

/// <summary>
/// O cofre do arquivo. Cada bloco das regiões do arquivo guarda um MAC: um selo que só verifica se a chave
/// for a certa. Sem a chave o trecho cifrado não tem padrão; com ela, conferir é rápido e trancar e
/// destrancar são a mesma conta.
/// </summary>
public static class CofreArquivo
{
    /// <summary>
    /// A region is {start, length}: the first 4 MiB plus the moov atom, cut into 64 KiB blocks. A
    /// full head is 64 blocks, which is 64 × 16 = 1 KiB of seals.
    /// </summary>
    public const int Cabeca = 4 << 20;
    public const int Bloco = 64 << 10;
    /// <summary>
    /// The moov region is capped at 64 MiB. Bytes past the cap are neither sealed nor masked.
    /// </summary>
    public const long MoovMax = 64L << 20;

    /// <summary>Mede o arquivo aberto: as regiões e o selo de cada bloco.</summary>
    public static CofreInfo Preparar(string caminho, byte[] chave)
    {
        using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read);
        // Seals are taken from the bytes as they are now, and Aplicar and Estado treat a matching
        // seal as "clear". So the file must be fully unlocked when it is prepared.
        var info = new CofreInfo { Regioes = Regioes(fs), Tamanho = fs.Length };
        using var m = new Mat(chave);
        using var macs = new MemoryStream();
        var b = new byte[Bloco];
        foreach (var (p, t) in Blocos(info))
        {
            LerTudo(fs, p, b.AsSpan(0, t));
            macs.Write(Selo(m, p, b.AsSpan(0, t)));
        }
        info.Macs = Convert.ToBase64String(macs.ToArray());
        return info;
    }

    /// <summary>
    /// Ja means every block was already in the requested state, and nothing was written.
    /// </summary>
    public enum Res { Ok, Ja, Corrompido, EmUso, NaoExiste }

    /// <summary>Abrir ou trancar: cada bloco é conferido pelo selo antes de mexer.</summary>
    public static Res Aplicar(string caminho, byte[] chave, CofreInfo info, bool trancar)
    {
        if (!File.Exists(caminho)) return Res.NaoExiste;
        FileStream fs;
        // The exclusive open comes first, so no one else can read the file while it is half
        // converted.
        try { fs = new FileStream(caminho, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException)
        {
            // Se o único dono do arquivo for o nosso motor, abre de novo deixando a leitura livre;
            // qualquer outro dono é "em uso".
            if (!SoMotorAberto(caminho)) return Res.EmUso;
            // The fallback still refuses other writers; others may only read.
            try { fs = new FileStream(caminho, FileMode.Open, FileAccess.ReadWrite, FileShare.Read); }
            catch (IOException) { return Res.EmUso; }
            catch (UnauthorizedAccessException) { return Res.EmUso; }
        }
        catch (UnauthorizedAccessException) { return Res.EmUso; }
        using (fs)
        {
            // Size and seal count are checked before any write. A mismatch means the index and the
            // file disagree.
            if (fs.Length != info.Tamanho) return Res.Corrompido;
            var macs = Convert.FromBase64String(info.Macs);
            var blocos = Blocos(info).ToList();
            // There are 16 bytes per block, in the same order that Blocos yields them.
            if (macs.Length != blocos.Count * 16) return Res.Corrompido;
            using var m = new Mat(chave);
            var b = new byte[info.Bloco];
            var mudar = new List<int>();
            // This first pass only verifies. Nothing is written unless every block matches its
            // seal, either clear or masked, so a disagreeing file is never partly changed.
            for (int k = 0; k < blocos.Count; k++)
            {
                var (p, t) = blocos[k];
                var sp = b.AsSpan(0, t);
                LerTudo(fs, p, sp);
                var selo = macs.AsSpan(k * 16, 16);
                bool claro = CryptographicOperations.FixedTimeEquals(Selo(m, p, sp), selo);
                if (!claro)
                {
                    Xor(m, p, sp);   // a conta para os dois lados: tranca igual destranca
                    if (!CryptographicOperations.FixedTimeEquals(Selo(m, p, sp), selo))
                        return Res.Corrompido;   // nem com a chave bate: o arquivo discorda do cofre
                }
                // Clear blocks are queued when locking and masked blocks when unlocking, so a
                // "misto" file ends in one state.
                if (claro == trancar) mudar.Add(k);
            }
            if (mudar.Count == 0) return Res.Ja;
            foreach (int k in mudar)
            {
                var (p, t) = blocos[k];
                var sp = b.AsSpan(0, t);
                // The block is read again because the shared buffer still holds the last block of
                // the first pass.
                LerTudo(fs, p, sp);
                Xor(m, p, sp);
                fs.Position = p;
                fs.Write(sp);
            }
            // Flush(true) pushes the data to disk, not only to the OS cache.
            fs.Flush(true);
            return Res.Ok;
        }
    }

    /// <summary>
    /// Quem está com o arquivo aberto, pelo Restart Manager; null se não deu pra saber.
    /// </summary>
    public static List<(int Pid, string Nome)> QuemUsa(string caminho)
    {
        const int RmRebootReasonNone = 0;
        if (RmStartSession(out uint h, RmRebootReasonNone, Guid.NewGuid().ToString("N")) != 0)
            return null;
        try
        {
            if (RmRegisterResources(h, 1, new[] { caminho }, 0, null, 0, null) != 0)
                return null;
            uint precisa = 0, n = 0, motivo = 0;
            // With no buffer, the first call only asks for the count; 0 means no process holds the
            // file.
            int r = RmGetList(h, out precisa, ref n, null, ref motivo);
            if (r == 0) return new List<(int, string)>();   // ninguém: lista vazia
            if (r != 234 /* ERROR_MORE_DATA */) return null;
            var lista = new RmProcessInfo[precisa];
            // n gives the second call its array capacity. If more holders appear between the
            // calls, the call fails and null is returned.
            n = precisa;
            if (RmGetList(h, out _, ref n, lista, ref motivo) != 0) return null;
            var r2 = new List<(int, string)>();
            for (int i = 0; i < n; i++)
            {
                string nome = "";
                // A process that has exited or cannot be opened keeps an empty name.
                try { using var p = System.Diagnostics.Process.GetProcessById(lista[i].Processo.Pid); nome = p.ProcessName; }
                catch { }
                r2.Add((lista[i].Processo.Pid, nome));
            }
            return r2;
        }
        finally { RmEndSession(h); }
    }

    /// <summary>Só o Motor está com o arquivo aberto? Então ninguém de fora o toca.</summary>
    public static bool SoMotorAberto(string caminho)
    {
        var donos = QuemUsa(caminho);
        // Both null (unknown) and an empty list give false. Every holder must carry the engine's
        // process-name prefix, so one empty name also gives false.
        return donos != null && donos.Count > 0
            && donos.All(x => x.Nome.StartsWith("DorveFen.Motor", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>O estado sem mexer no arquivo: aberto, misto, trancado, ou corrompido.</summary>
    public static string Estado(string caminho, byte[] chave, CofreInfo info)
    {
        if (!File.Exists(caminho)) return "nao_existe";
        // Read, write and delete are shared so the check works while others use the file; this
        // method only reads.
        using var fs = new FileStream(caminho, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (fs.Length != info.Tamanho) return "corrompido";
        var macs = Convert.FromBase64String(info.Macs);
        using var m = new Mat(chave);
        var b = new byte[info.Bloco];
        int claro = 0, cifrado = 0, k = 0;
        foreach (var (p, t) in Blocos(info))
        {
            var sp = b.AsSpan(0, t);
            LerTudo(fs, p, sp);
            var selo = macs.AsSpan(k++ * 16, 16);
            if (CryptographicOperations.FixedTimeEquals(Selo(m, p, sp), selo)) claro++;
            else
            {
                Xor(m, p, sp);
                if (CryptographicOperations.FixedTimeEquals(Selo(m, p, sp), selo)) cifrado++;
                else return "corrompido";
            }
        }
        // If nothing is masked the file is "aberto", if nothing is clear it is "trancado", and
        // "misto" otherwise. With no blocks both counts are 0, which gives "aberto".
        return cifrado == 0 ? "aberto" : claro == 0 ? "trancado" : "misto";
    }

    /// <summary>As regiões do arquivo: a cabeça e o moov, ordenadas e juntadas onde se encostam.</summary>
    public static List<long[]> Regioes(Stream s)
    {
        long len = s.Length;
        // A 1 MiB file gives the head [0, 1 MiB). An empty file gives length 0, which is dropped
        // below.
        var r = new List<long[]> { new[] { 0L, Math.Min(Cabeca, len) } };
        if (QuickTime.Moov(s) is { } g)
            r.Add(new[] { g.Pos, Math.Min(g.Tam, MoovMax) });
        r.Sort((a, b) => a[0].CompareTo(b[0]));
        var ord = new List<long[]>();
        foreach (var x in r)
        {
            if (x[1] <= 0) continue;
            // Regions merge when they touch or overlap. A head [0, 4 MiB) and a moov at 3 MiB of 2
            // MiB become {0, 5 MiB}.
            if (ord.Count > 0 && x[0] <= ord[^1][0] + ord[^1][1])
            {
                long f = Math.Max(ord[^1][0] + ord[^1][1], x[0] + x[1]);
                ord[^1][1] = f - ord[^1][0];
            }
            else ord.Add(new[] { x[0], x[1] });
        }
        return ord;
    }

    internal static IEnumerable<(long Pos, int Tam)> Blocos(CofreInfo info)
    {
        foreach (var r in info.Regioes)
            for (long p = r[0]; p < r[0] + r[1]; p += info.Bloco)
                yield return (p, (int)Math.Min(info.Bloco, r[0] + r[1] - p));
    }

    /// <summary>A máquina de contar: IV + posição do bloco dão os 16 bytes que viram máscara por cima do arquivo.</summary>
    internal sealed class Mat : IDisposable
    {
        public readonly Aes Aes;
        public readonly byte[] Mac, Iv;
        public Mat(byte[] k)
        {
            if (k.Length != 32) throw new ArgumentException("chave do cofre deve ter 32 bytes");
            var sal = "DorveFen banco cofre arquivo v1"u8.ToArray();
            Aes = Aes.Create();
            // Separate HKDF labels derive independent keys for masking and sealing, and the 8-byte
            // counter prefix, from the one key.
            Aes.Key = HKDF.DeriveKey(HashAlgorithmName.SHA256, k, 32, sal, "enc"u8.ToArray());
            Mac = HKDF.DeriveKey(HashAlgorithmName.SHA256, k, 32, sal, "mac"u8.ToArray());
            Iv = HKDF.DeriveKey(HashAlgorithmName.SHA256, k, 8, sal, "iv"u8.ToArray());
        }
        public void Dispose() { Aes.Dispose(); CryptographicOperations.ZeroMemory(Mac); }
    }

    internal static void Xor(Mat m, long pos, Span<byte> buf)
    {
        // The counter is Iv plus the big-endian pos/16, so the mask depends only on the file
        // position, and the same call locks and unlocks. For pos 100 and 10 bytes: blk 6, off 4, n
        // 1, using ks[4..14].
        long blk = pos / 16;
        int off = (int)(pos % 16);
        int n = (off + buf.Length + 15) / 16;
        var cnt = new byte[n * 16];
        for (int i = 0; i < n; i++)
        {
            m.Iv.CopyTo(cnt, i * 16);
            BinaryPrimitives.WriteInt64BigEndian(cnt.AsSpan(i * 16 + 8, 8), blk + i);
        }
        var ks = m.Aes.EncryptEcb(cnt, PaddingMode.None);   // sem padding: os contadores já vêm em múltiplos de 16
        for (int i = 0; i < buf.Length; i++) buf[i] ^= ks[off + i];
    }

    internal static byte[] Selo(Mat m, long pos, ReadOnlySpan<byte> claro)
    {
        using var h = IncrementalHash.CreateHMAC(HashAlgorithmName.SHA256, m.Mac);
        Span<byte> p = stackalloc byte[8];
        // The position is sealed along with the clear bytes, so a block copied to another offset
        // fails its seal.
        BinaryPrimitives.WriteInt64BigEndian(p, pos);
        h.AppendData(p);
        h.AppendData(claro);
        return h.GetHashAndReset()[..16];   // 128 bits
    }

    private static void LerTudo(FileStream fs, long pos, Span<byte> b)
    {
        fs.Position = pos;
        int off = 0;
        while (off < b.Length)
        {
            int n = fs.Read(b[off..]);
            // A file shorter than the region throws rather than sealing partial data.
            if (n <= 0) throw new EndOfStreamException();
            off += n;
        }
    }

    private const int CCH_RM_MAX_APP_NAME = 255;
    private const int CCH_RM_MAX_SVC_NAME = 63;

    [StructLayout(LayoutKind.Sequential)]
    private struct RmUniqueProcess
    {
        /// <summary>
        /// These structs mirror the Restart Manager layouts; field order and sizes must not change.
        /// </summary>
        public int Pid;
        public System.Runtime.InteropServices.ComTypes.FILETIME Inicio;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RmProcessInfo
    {
        public RmUniqueProcess Processo;
        /// <summary>
        /// The fixed-length strings get +1 for the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)] public string Nome;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)] public string Servico;
        public int Tipo;   // RM_APP_TYPE, como int mesmo
        public int Status;
        public int Sessao;
        [MarshalAs(UnmanagedType.Bool)] public bool Reiniciavel;
    }

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)] private static extern int RmStartSession(out uint h, int f, string chave);
    [DllImport("rstrtmgr.dll")] private static extern int RmEndSession(uint h);
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    private static extern int RmRegisterResources(uint h, uint nArq, string[] arqs, uint nApp, RmUniqueProcess[] apps, uint nSrv, string[]? srvs);
    [DllImport("rstrtmgr.dll")]
    private static extern int RmGetList(uint h, out uint precisa, ref uint n, [In, Out] RmProcessInfo[]? lista, ref uint motivo);
}
