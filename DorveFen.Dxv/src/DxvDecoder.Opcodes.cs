using System.Numerics;
using System.Runtime.CompilerServices;

namespace DorveFen.Dxv;

public sealed partial class DxvDecoder
{
    // ==================================================================
    // Histórico por fluxo: Ends2 (2 bytes de endpoints) e Tri3 (3 bytes).
    // Cada tabela guarda posição + 1 dentro do plano; 0 = vazio.
    // ==================================================================
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void RememberEnds(ref ElemStream st, byte* basep, byte* d) =>
        st.Ends2[Hash(Ends(d))] = (int)(d - basep) + 1;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe void RememberTri(ref ElemStream st, byte* basep, byte* p) =>
        st.Tri3[Hash(Tri(p))] = (int)(p - basep) + 1;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe byte* FromEnds(ref ElemStream st, byte* basep, byte idx)
    {
        int v = st.Ends2[idx];
        if (v == 0) throw new DxvFormatException("histórico vazio (endpoints)");
        return basep + (v - 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe byte* FromTri(ref ElemStream st, byte* basep, byte idx)
    {
        int v = st.Tri3[idx];
        if (v == 0) throw new DxvFormatException("histórico vazio (tri-byte)");
        return basep + (v - 1);
    }

    // ==================================================================
    // Bloco de opcodes: modo nos 2 bits baixos do primeiro byte.
    // 0 = bytes crus; 1 = um byte repetido; 2/3 = tabela de frequências + tANS.
    // Deixa rd.Pos exatamente no fim do bloco.
    // ==================================================================
    private static unsafe void ReadOpcodes(ref Reader rd, byte[] ops, int count)
    {
        if (count < 0 || count > ops.Length) throw new DxvFormatException("contagem de opcodes inválida");
        if (rd.Left < 1) throw new DxvFormatException("bloco de opcodes ausente");
        switch (rd.Base[rd.Pos] & 3)
        {
            case 0:
                rd.Pos++;
                if (rd.Left < count) throw new DxvFormatException("opcodes curtos");
                new ReadOnlySpan<byte>(rd.Base + rd.Pos, count).CopyTo(ops);
                rd.Pos += count;
                return;
            case 1:
                rd.Pos++;
                ops.AsSpan(0, count).Fill(rd.U8());
                return;
        }

        Span<int> freq = stackalloc int[256];
        int n = ReadFrequencies(ref rd, freq);

        // Tabela de 1024 estados: símbolo, bits a ler e base do próximo estado.
        Span<byte> sim = stackalloc byte[1024];
        Span<byte> nbits = stackalloc byte[1024];
        Span<short> prox = stackalloc short[1024];
        Span<int> acum = stackalloc int[256];
        acum.Clear();
        acum[0] = freq[0];
        for (int i = 1; i < n; i++) acum[i] = acum[i - 1] + freq[i];
        int k = 0;
        while (acum[k] == 0) k++;
        // Espalha os símbolos pelos estados com passo 641 (= -383 mod 1024).
        for (int i = 0, x = 0, j = 2; i < 1024; i++, j++)
        {
            sim[x] = (byte)k;
            while (k < 256 && j > acum[k]) k++;
            x = (x - 383) & 0x3FF;
        }
        Span<int> conta = stackalloc int[256];
        freq[..n].CopyTo(conta);
        for (int i = 0; i < 1024; i++)
        {
            int c = conta[sim[i]]++;
            int lg = BitOperations.Log2((uint)c);
            if (lg > 10) throw new DxvFormatException("tabela de opcodes inválida");
            nbits[i] = (byte)(10 - lg);
            prox[i] = (short)((c << nbits[i]) - 1024);
        }

        // Os bits são lidos de trás para frente, a partir do fim do bloco.
        byte* src = rd.Base + rd.Pos;
        long tamBits = rd.U32();
        long fim = ((tamBits + 7) >> 3) - 4;
        if (fim <= 0 || rd.Left < fim) throw new DxvFormatException("bloco de opcodes curto");
        long pos = fim;
        uint prox32 = Unsafe.ReadUnaligned<uint>(src + pos);
        int dir = (int)(((tamBits & 0xFF) - 1) & 7) + 15;
        int esq = 32 - dir;
        int idx = (int)((prox32 >> dir) & 0x3FF);
        for (int i = 0; i < count; i++)
        {
            ops[i] = sim[idx];
            int val = nbits[idx];
            int soma = val + esq;
            int x = (int)((prox32 << esq) >> 1 >> (31 - val));
            pos -= soma >> 3;
            esq = soma & 7;
            idx = x + prox[idx];
            if (pos < 0) throw new DxvFormatException("opcodes além do bloco");
            prox32 = Unsafe.ReadUnaligned<uint>(src + pos);
        }
        rd.Pos += (int)fim;
    }
}
