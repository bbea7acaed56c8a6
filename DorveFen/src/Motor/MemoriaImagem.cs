/*
 * Shares a pixel image between processes through a named memory-mapped file whose first 64 bytes
 * are a header holding a magic value and a format number. Criar picks a random name, sizes the
 * mapping as header plus pixel bytes and stamps the header. Abrir accepts only names of that exact
 * shape, maps the existing file, and closes it again if the header does not match. Ler exposes the
 * pixel pointer only for an even, nonzero version whose dimensions fit the capacity, then reports
 * whether that version held throughout the callback.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace DorveFen.Motor;

/// <summary>Imagem em memória compartilhada com nome, precedida de um
/// cabeçalho fixo.</summary>
public sealed unsafe partial class MemoriaImagem : IDisposable
{
    public const uint Magica = 1296648268u;
    public const int Formato = 1;
    public const int Cabecalho = 64;
    public const int PixelBgra = 1;
    public const int MaxLado = 16384;
    public const string Prefixo = "DorveFen.Img.";

    private readonly MemoryMappedFile mmf;
    private readonly MemoryMappedViewAccessor view;
    private readonly byte* p;
    private bool fechado;

    /// <summary>
    /// Sixteen random bytes become 32 lowercase hex digits, the exact form NomeValido requires.
    /// </summary>
    public static string NovoNome() =>
        Prefixo + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    public static bool NomeValido(string n) =>
        n != null && Regex.IsMatch(n, "^DorveFen\\.Img\\.[0-9a-f]{32}$");

    public string Nome { get; }
    public long Capacidade { get; }

    private MemoriaImagem(string nome, MemoryMappedFile m, long capacidade, bool escrita)
    {
        Nome = nome;
        mmf = m;
        view = m.CreateViewAccessor(0, 0, escrita ? MemoryMappedFileAccess.ReadWrite : MemoryMappedFileAccess.Read);
        byte* inicio = null;
        view.SafeMemoryMappedViewHandle.AcquirePointer(ref inicio);
        p = inicio + view.PointerOffset;
        // Abrir passes -1, so the pixel capacity is derived from the mapped length minus the
        // pointer offset and the header; for example, a 1,048,640-byte view at offset 0 gives
        // 1,048,576 bytes.
        Capacidade = capacidade >= 0
            ? capacidade
            : (long)view.SafeMemoryMappedViewHandle.ByteLength - view.PointerOffset - Cabecalho;
    }

    public static MemoriaImagem Criar(long bytesPixels)
    {
        string nome = NovoNome();
        var arquivo = MemoryMappedFile.CreateNew(nome, Cabecalho + bytesPixels, MemoryMappedFileAccess.ReadWrite);
        var mem = new MemoriaImagem(nome, arquivo, bytesPixels, true);
        *(uint*)mem.p = Magica;
        *(int*)(mem.p + 4) = Formato;
        return mem;
    }

    public static MemoriaImagem Abrir(string nome, bool escrita = false)
    {
        if (!NomeValido(nome))
            throw new ArgumentException("nome da memória compartilhada inválido");
        var arquivo = MemoryMappedFile.OpenExisting(nome,
            escrita ? MemoryMappedFileRights.ReadWrite : MemoryMappedFileRights.Read);
        try
        {
            var mem = new MemoriaImagem(nome, arquivo, -1, escrita);
            if (*(uint*)mem.p != Magica || *(int*)(mem.p + 4) != Formato)
            {
                mem.Dispose();
                throw new InvalidDataException("memória compartilhada sem o cabeçalho do DorveFen");
            }
            return mem;
        }
        catch
        {
            arquivo.Dispose();
            throw;
        }
    }

    public byte* Pixels => p + Cabecalho;

    /// <summary>Entrega os pixels só com uma versão par e não nula, e só
    /// confirma a leitura se a versão não mudou durante ela.</summary>
    public bool Ler(Action<nint, int, int, int> ler, out long versao)
    {
        versao = Versao;
        // An odd version or zero is rejected without touching the pixels.
        if ((versao & 1) != 0 || versao == 0) return false;
        int largura = Largura;
        int altura = Altura;
        int stride = Stride;
        // For width 100 and height 50, stride must be at least 400 and stride times 50 must fit in
        // Capacidade; the long cast keeps that product from overflowing.
        if (largura < 1 || altura < 1 || largura > MaxLado || altura > MaxLado ||
            stride < largura * 4 || (long)stride * altura > Capacidade)
            return false;
        ler((nint)Pixels, largura, altura, stride);
        // If the version moved during the callback, the pixels read may mix two frames, so the
        // read is not confirmed.
        return Versao == versao;
    }

    /// <summary>Troca os canais R e B de cada pixel.</summary>
    public static void TrocarRB(ReadOnlySpan<uint> src, Span<uint> dst)
    {
        int i = 0;
        int total = src.Length;
        int passo = Vector<uint>.Count;
        // The mask keeps bytes 1 and 3, while bytes 0 and 2 swap places, turning 0xAARRGGBB into
        // 0xAABBGGRR.
        var meio = new Vector<uint>(0xFF00FF00u);
        var byteBaixo = new Vector<uint>(0xFFu);
        for (; i <= total - passo; i += passo)
        {
            var v = new Vector<uint>(src.Slice(i, passo));
            ((v & meio) | ((v & byteBaixo) << 16) | ((v >> 16) & byteBaixo)).CopyTo(dst.Slice(i, passo));
        }
        // This scalar loop covers the tail shorter than one vector; dst must be at least as long
        // as src.
        for (; i < total; i++)
        {
            uint px = src[i];
            dst[i] = (px & 0xFF00FF00u) | ((px & 0xFFu) << 16) | ((px >> 16) & 0xFFu);
        }
    }

    public void Dispose()
    {
        if (fechado) return;
        fechado = true;
        // This releases the pointer acquired in the constructor, before the view and the file are
        // disposed.
        try { view.SafeMemoryMappedViewHandle.ReleasePointer(); } catch { }
        view.Dispose();
        mmf.Dispose();
    }
}
