using System.Runtime.InteropServices;

namespace DorveFen.Dxv;

/// <summary>
/// Interface chapada do decodificador DXV (ponteiros e códigos de erro) para chamadores nativos. Cada thread tem
/// o próprio decodificador e buffer de saída, e a mensagem do último erro também é por thread.
/// </summary>
public static unsafe class DxvApi
{
    /// <summary>Versão da interface.</summary>
    public const int Interface = 1;

    /// <summary>
    /// Negative so that one return value can carry either a format or an error.
    /// </summary>
    public const int ErroCurto = -1; // pacote ausente ou menor que o cabeçalho mínimo
    public const int ErroFormato = -2; // quadro estruturalmente inválido (ou formato não suportado)
    public const int ErroDestino = -3; // destino pequeno (Plane0Size / Plane1Size)
    public const int ErroTamanho = -4; // tamanho codificado que o pipeline não aceita
    public const int ErroInterno = -5; // falha não esperada

    /// <summary>
    /// No initializers: they are created on first use in each thread.
    /// </summary>
    [ThreadStatic] static DxvDecoder dec;
    [ThreadStatic] static DxvFrameBuffer buf;
    /// <summary>
    /// Only Decodificar clears this, so after the other calls Erro may return a message left by an
    /// earlier failure.
    /// </summary>
    [ThreadStatic] static string ultimo;

    /// <summary>Versão da interface.</summary>
    public static int Versao => Interface;

    /// <summary>Descrição legível para log e tela: nome, versão do assembly e licença.</summary>
    public static string Descricao =>
        "DorveFen.Dxv " + (typeof(DxvApi).Assembly.GetName().Version?.ToString(3) ?? "?") + " (LGPL-2.1-or-later)";

    private static int Falha(int c, string m) { ultimo = m; return c; }

    /// <summary>Mensagem do último erro na thread de quem decodificou.</summary>
    public static string Erro(int codigo) =>
        ultimo ?? codigo switch
        {
            ErroCurto => "pacote curto",
            ErroFormato => "quadro DXV inválido",
            ErroDestino => "destino pequeno",
            ErroTamanho => "tamanho codificado inválido",
            _ => "erro " + codigo
        };

    /// <summary>Formato do quadro (<c>DxvTextureFormat</c>) ou negativo.</summary>
    public static int LerCabecalho(byte* pacote, int tamanho)
    {
        // Four bytes is the minimum header the short-packet error refers to.
        if (pacote == null || tamanho < 4) return Falha(ErroCurto, "pacote curto");
        try
        {
            var cab = DxvDecoder.ReadHeader(new ReadOnlySpan<byte>(pacote, tamanho));
            return (int)cab.Format;
        }
        catch (DxvFormatException e) { return Falha(ErroFormato, e.Message); }
        catch (Exception e) { return Falha(ErroInterno, e.Message); }
    }

    /// <summary>Bytes esperados de cada plano para o codificado dado.</summary>
    public static void Tamanhos(int formato, int largCod, int altCod, out int plano0, out int plano1)
    {
        // Must give the same sizes as DxvFrameBuffer.Prepare, since callers size plano0 and plano1
        // from this.
        int bloco = largCod / 4, linhas = altCod / 4, blocos = bloco * linhas;
        bool blocoDe8 = formato is (int)DxvTextureFormat.Bc1 or (int)DxvTextureFormat.HqYCoCg;
        plano0 = blocos * (blocoDe8 ? 8 : 16);
        plano1 = formato is (int)DxvTextureFormat.HqYCoCg or (int)DxvTextureFormat.HqYcg6Yg10
            ? (largCod / 2 / 4) * (altCod / 2 / 4) * 16
            : 0;
    }

    /// <summary>
    /// Decodifica o pacote no buffer da thread e copia os planos para <c>plano0</c> e <c>plano1</c>, de capacidades
    /// <c>cap0</c> e <c>cap1</c> em bytes. Devolve o formato do quadro ou um código de erro negativo.
    /// </summary>
    public static int Decodificar(byte* pacote, int tamanho, int largCod, int altCod,
                                  byte* plano0, int cap0, byte* plano1, int cap1)
    {
        ultimo = null;
        if (pacote == null || tamanho < 4) return Falha(ErroCurto, "pacote curto");
        // A width multiple of 16, a height multiple of 4 and at most 16384 per side keep every
        // plane size within int: the largest plane is 4096*4096*16 bytes.
        if (largCod < 16 || altCod < 4 || largCod % 16 != 0 || altCod % 4 != 0 || largCod > 16384 || altCod > 16384)
            return Falha(ErroTamanho, "tamanho codificado inválido");
        try
        {
            dec ??= new DxvDecoder();
            buf ??= new DxvFrameBuffer();
            var cab = dec.Decode(new ReadOnlySpan<byte>(pacote, tamanho), largCod, altCod, buf);
            // plano1 may be null only when the frame has no second plane. Checking here makes
            // MemoryCopy's own size check unreachable.
            if (cap0 < buf.Plane0Size || buf.HasPlane1 && (plano1 == null || cap1 < buf.Plane1Size))
                return Falha(ErroDestino, "destino pequeno");
            fixed (byte* origem0 = buf.Plane0)
                Buffer.MemoryCopy(origem0, plano0, cap0, buf.Plane0Size);
            if (buf.HasPlane1)
            {
                fixed (byte* origem1 = buf.Plane1)
                    Buffer.MemoryCopy(origem1, plano1, cap1, buf.Plane1Size);
            }
            return (int)cab.Format;
        }
        catch (DxvFormatException e) { return Falha(ErroFormato, e.Message); }
        catch (Exception e) { return Falha(ErroInterno, e.GetType().Name + ": " + e.Message); }
    }

    /// <summary>
    /// BC1/BC3 para RGBA em <c>rgba</c>, de capacidade <c>capRgba</c> bytes (4 bytes por pixel do codificado).
    /// Devolve zero ou um código de erro negativo.
    /// </summary>
    public static int ParaRgba(byte* blocos, int bytes, int formato, int largCod, int altCod,
                               byte* rgba, int capRgba)
    {
        // Works on caller memory and does not use the thread's decoder or buffer.
        if (formato is not (int)DxvTextureFormat.Bc1 and not (int)DxvTextureFormat.Bc3)
            return Falha(ErroFormato, "só BC1/BC3");
        // Checked up front so a small destination returns ErroDestino. A short block span throws
        // ArgumentException instead and ends up as ErroInterno.
        if (capRgba < largCod * altCod * 4)
            return Falha(ErroDestino, "destino pequeno");
        try
        {
            BcBlocks.DecodeToRgba(new ReadOnlySpan<byte>(blocos, bytes), formato == (int)DxvTextureFormat.Bc3,
                                  largCod, altCod, new Span<byte>(rgba, capRgba));
            return 0;
        }
        catch (Exception e) { return Falha(ErroInterno, e.Message); }
    }
}
