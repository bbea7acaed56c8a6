extern alias dxvlib;
using System.Buffers.Binary;
using dxvlib::DorveFen.Dxv;
using Xunit;

namespace DorveFen.Tests.Dxv;

/// <summary>Quadros DXV feitos à mão, decodificados pela interface chapada (DxvApi), como o motor chama.</summary>
public class DxvApiTests
{
    static unsafe int Decodificar(byte[] pacote, int w, int h, out byte[] p0, out byte[] p1)
    {
        fixed (byte* pk = pacote)
        {
            int fmt = DxvApi.LerCabecalho(pk, pacote.Length);
            if (fmt < 0) { p0 = p1 = []; return fmt; }
            DxvApi.Tamanhos(fmt, w, h, out int t0, out int t1);
            p0 = new byte[t0]; p1 = new byte[t1];
            fixed (byte* d0 = p0) fixed (byte* d1 = p1)
                return DxvApi.Decodificar(pk, pacote.Length, w, h, d0, t0, t1 > 0 ? d1 : null, t1);
        }
    }

    static byte[] Seq(int n, int de) => Enumerable.Range(de, n).Select(i => (byte)i).ToArray();

    [Fact]
    public void Bc1CruELzf()
    {
        // Cabeçalho antigo: 0x82 = BC1 cru, 0x02 = BC1 em LZF; os 24 bits baixos são o tamanho do corpo.
        var blocos = Seq(32, 1);
        var cru = BitConverter.GetBytes((0x82u << 24) | 32u).Concat(blocos).ToArray();
        Assert.Equal(0, Decodificar(cru, 16, 4, out var p0, out _));
        Assert.Equal(blocos, p0);

        // LZF: 8 bytes literais, depois 24 copiados de 8 para trás (comprimento 24-2 = 7+15).
        var bloco = Seq(8, 0x40);
        byte[] corpo = [7, .. bloco, 0xE0, 15, 7];
        var lzf = BitConverter.GetBytes((0x02u << 24) | (uint)corpo.Length).Concat(corpo).ToArray();
        Assert.Equal(0, Decodificar(lzf, 16, 4, out p0, out _));
        Assert.Equal(Enumerable.Repeat(bloco, 4).SelectMany(b => b), p0);
    }

    // ---- HQ YCoCg: elementos + blocos de opcodes ----

    static byte Hash(uint v) => (byte)(2654435761u * v >> 24);
    static byte[] Le32(int v) => BitConverter.GetBytes(v);

    static readonly byte[] L0 = [0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88];
    static readonly byte[] L1 = [0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08];
    static readonly byte[] L4 = [0xA1, 0xB2, 0xC3, 0xD4, 0xE5, 0xF6, 0x17, 0x28];
    static readonly byte[] A0 = Seq(8, 0x60), B0 = Seq(8, 0x70), LA = Seq(8, 0x80);

    /// <summary>Quadro 'YCG6' 16×8: plano 0 num fluxo simples (opcodes pela tabela de frequências),
    /// plano 1 num fluxo duplo (A em bytes crus, B num byte repetido).</summary>
    static byte[] QuadroYcocg(byte indiceEnds)
    {
        // Plano 0: 8 elementos. E0 literal; depois 3 literal, 1 repete, 11 = endpoints e dois tri-bytes
        // do histórico, 3 literal, 1, 1, 1.
        byte[] ops = [3, 1, 11, 3, 1, 1, 1];
        var freq = new int[12];
        freq[1] = 512; freq[3] = 256; freq[11] = 256;
        byte[] dados0 = [.. L0, .. L1, indiceEnds, Hash(0x554433), Hash(0x050403), .. L4];
        byte[] fluxo0 = [.. Le32(8 + dados0.Length), .. Le32(ops.Length), .. dados0, .. OpcodesTabela(freq, ops)];

        // Plano 1 (8×4 em blocos de 16): um slot literal (A0|B0) e um slot com A literal e B repetido.
        byte[] dados1 = [.. A0, .. B0, .. LA];
        byte[] fluxo1 = [.. Le32(12 + dados1.Length), .. Le32(1), .. Le32(1), .. dados1, 0, 3, 1, 1];

        byte[] corpo = [.. fluxo0, .. fluxo1];
        return [.. "6GCY"u8, 4, 0, 0, 0, .. Le32(corpo.Length), .. corpo];
    }

    /// <summary>Bloco de opcodes no modo 2: a tabela de frequências (larguras de 10 bits para baixo)
    /// e os símbolos em tANS, lidos de trás para frente a partir do fim do bloco.</summary>
    static byte[] OpcodesTabela(int[] freq, byte[] ops)
    {
        var tab = new List<bool>();
        void Pôr(int v, int n) { for (int i = 0; i < n; i++) tab.Add((v >> i & 1) != 0); }
        Pôr(2, 2);
        for (int i = 0, largura = 10, resta = 1024; i < freq.Length; i++)
        {
            Pôr(freq[i], largura);
            resta -= freq[i];
            if (resta < 1 << (largura - 1)) largura--;
        }
        var bloco = new byte[tab.Count <= 32 ? 4 : 4 + 2 * ((tab.Count - 32 + 15) / 16)];
        for (int i = 0; i < tab.Count; i++) if (tab[i]) bloco[i >> 3] |= (byte)(1 << (i & 7));

        // Estados: símbolos espalhados com passo 641; o k-ésimo estado de um símbolo tem contagem freq+k.
        var acum = new int[256];
        for (int i = 0, s = 0; i < freq.Length; i++) acum[i] = s += freq[i];
        var sim = new int[1024];
        for (int i = 0, x = 0, k = 0; i < 1024; i++, x = (x + 641) & 1023)
        {
            while (acum[k] <= i) k++;
            sim[x] = k;
        }
        var conta = new int[1024];
        var prox = (int[])freq.Clone();
        for (int i = 0; i < 1024; i++) conta[i] = prox[sim[i]]++;

        // Codifica do último símbolo para o primeiro; quem decodifica lê na ordem inversa.
        var pilha = new List<(int v, int n)>();
        int estado = 0;
        for (int i = ops.Length - 1; i >= 0; i--)
        {
            int s = estado + 1024, f = freq[ops[i]], nb = 0;
            while (s >> nb >= 2 * f) nb++;
            pilha.Add((s & ((1 << nb) - 1), nb));
            estado = Enumerable.Range(0, 1024).First(e => sim[e] == ops[i] && conta[e] == s >> nb);
        }
        pilha.Add((estado, 10));
        pilha.Reverse();
        int total = 32 + pilha.Sum(p => p.n);
        var ans = new byte[(total + 7) / 8];
        BinaryPrimitives.WriteInt32LittleEndian(ans, total);
        int pos = total;
        foreach (var (v, n) in pilha)
            for (int b = n - 1; b >= 0; b--)
                if ((v >> b & 1) != 0) { --pos; ans[pos >> 3] |= (byte)(1 << (pos & 7)); } else --pos;
        return [.. bloco, .. ans];
    }

    [Fact]
    public void YcocgComOsTresModosDeOpcodes()
    {
        Assert.Equal((int)DxvTextureFormat.HqYCoCg, Decodificar(QuadroYcocg(Hash(0x2211)), 16, 8, out var p0, out var p1));
        byte[] e3 = [.. L0[..2], .. L0[2..5], .. L1[2..5]];
        Assert.Equal([.. L0, .. L1, .. L1, .. e3, .. L4, .. L4, .. L4, .. L4], p0);
        Assert.Equal([.. A0, .. B0, .. LA, .. B0], p1);
    }

    [Fact]
    public unsafe void QuadroMalFormadoDaCodigoDeErro()
    {
        // O índice aponta uma posição vazia do histórico de endpoints.
        Assert.Equal(DxvApi.ErroFormato, Decodificar(QuadroYcocg((byte)(Hash(0x2211) ^ 0x5A)), 16, 8, out _, out _));
        Assert.Contains("histórico", DxvApi.Erro(DxvApi.ErroFormato));
    }
}
