using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DorveFen.Motor;

/// <summary>Bytes sensíveis (a chave de um vídeo, um bloco aberto) num array fixo,
/// travado na memória física (fora do arquivo de paginação) e zerado no Dispose.</summary>
internal sealed unsafe class BlocoTravado : IDisposable
{
    static long travados;
    /// <summary>Bytes travados agora, somando todos os blocos.</summary>
    public static long TravadosBytes => Interlocked.Read(ref travados);

    public readonly byte[] Dados;
    readonly bool travou;
    int fechado;

    public BlocoTravado(int n)
    {
        // Pinned: the array never moves, so the locked pages are the ones that hold it.
        Dados = GC.AllocateArray<byte>(n, pinned: true);
        // Best effort: VirtualLock can be refused (working-set quota) and the catch covers systems
        // without the entry point. The bytes still work unlocked and are zeroed all the same.
        try { fixed (byte* p = Dados) travou = VirtualLock(p, (nuint)n); } catch { }
        if (travou) Interlocked.Add(ref travados, n);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref fechado, 1) != 0) return;
        CryptographicOperations.ZeroMemory(Dados);
        if (!travou) return;
        fixed (byte* p = Dados) VirtualUnlock(p, (nuint)Dados.Length);
        Interlocked.Add(ref travados, -Dados.Length);
    }

    [DllImport("kernel32.dll")] static extern bool VirtualLock(byte* p, nuint n);
    [DllImport("kernel32.dll")] static extern bool VirtualUnlock(byte* p, nuint n);
}
