using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DorveFen.Apresentacao;

/// <summary>
/// Emissor Spout 2 (DX11): uma textura D3D11 BGRA compartilhada por handle legado e o sender
/// anunciado na memória compartilhada do Spout, onde os receptores o acham:
///   "SpoutSenderNames"            lista dos senders, 256 bytes por nome, terminada por um nome vazio
///   "ActiveSenderName"            o sender ativo (o primeiro a entrar numa lista vazia)
///   nome do sender                SharedTextureInfo: handle, largura, altura, formato, uso, descrição, parceiro
///   nome + "_SpoutAccessMutex"    acesso à textura, disputado com os receptores
/// Quem chama segura o Gpu.Lock em volta de EnsureSize e Write.
/// </summary>
public sealed class SpoutSender : IDisposable
{
    const int TamNome = 256;          // SpoutMaxSenderNameLen
    const int MaxSenders = 64;        // padrão do Spout para o tamanho da lista
    const int TamInfo = 280;          // sizeof(SharedTextureInfo)
    const uint FormatoBgra = 87;      // DXGI_FORMAT_B8G8R8A8_UNORM

    // a lista e o ativo só existem enquanto alguém os mantém abertos: ficam abertos com o processo
    static MemoryMappedFile? _lista, _ativo;
    static readonly object _listaLock = new();

    readonly ID3D11Device _device;
    readonly string _nome;
    readonly Mutex _acesso;
    MemoryMappedFile? _info;
    ID3D11Texture2D? _tex;
    bool _registrado;
    long _frames;

    public int Width { get; private set; }
    public int Height { get; private set; }
    /// <summary>Quadros publicados desde a criação (a taxa é a diferença entre duas leituras).</summary>
    public long Frames => Interlocked.Read(ref _frames);

    public SpoutSender(ID3D11Device device, string name)
    {
        _device = device;
        _nome = name;
        _acesso = new Mutex(false, name + "_SpoutAccessMutex");
    }

    /// <summary>(Re)cria a textura compartilhada quando o tamanho muda e anuncia o novo handle.</summary>
    public void EnsureSize(int w, int h)
    {
        if (_tex is not null && w == Width && h == Height) return;
        var tex = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
            MiscFlags = ResourceOptionFlags.Shared,
        });
        IntPtr handle;
        using (var res = tex.QueryInterface<IDXGIResource>()) handle = res.SharedHandle;
        _tex?.Dispose();
        _tex = tex; Width = w; Height = h;
        EscreverInfo(handle);
        if (!_registrado) { MexerNaLista(true); _registrado = true; }
    }

    /// <summary>
    /// Entrega a textura compartilhada para desenhar e publica o quadro. Como no Spout, o quadro é
    /// pulado se um receptor segura a textura por mais de 67 ms. Write(_ => {}) só mantém vivo.
    /// </summary>
    public void Write(Action<ID3D11Texture2D> draw)
    {
        if (_tex is null) return;
        bool meu;
        try { meu = _acesso.WaitOne(67); }
        catch (AbandonedMutexException) { meu = true; }
        if (!meu) return;
        try { draw(_tex); Interlocked.Increment(ref _frames); }
        finally { _acesso.ReleaseMutex(); }
    }

    void EscreverInfo(IntPtr handle)
    {
        _info ??= MemoryMappedFile.CreateOrOpen(_nome, TamInfo);
        using var v = _info.CreateViewAccessor(0, TamInfo);
        // o handle legado cabe em 32 bits
        v.Write(0, (uint)handle.ToInt64());
        v.Write(4, (uint)Width);
        v.Write(8, (uint)Height);
        v.Write(12, FormatoBgra);
        v.Write(16, 0u);
        // descrição: o caminho do programa que envia
        var desc = new byte[256];
        var exe = Encoding.UTF8.GetBytes(Environment.ProcessPath ?? "");
        Array.Copy(exe, desc, Math.Min(exe.Length, 255));
        v.WriteArray(20, desc, 0, desc.Length);
        v.Write(276, 0u);
    }

    /// <summary>Entra (ou sai) da lista de senders, sob o mutex que o Spout usa para ela.</summary>
    void MexerNaLista(bool entrar)
    {
        lock (_listaLock)
        {
            using var mtx = new Mutex(false, "SpoutSenderNames_mutex");
            bool meu;
            try { meu = mtx.WaitOne(1000); }
            catch (AbandonedMutexException) { meu = true; }
            try
            {
                _lista ??= MemoryMappedFile.CreateOrOpen("SpoutSenderNames", TamNome * MaxSenders);
                using var v = _lista.CreateViewAccessor();
                int max = (int)Math.Min(MaxSenders, v.Capacity / TamNome);
                var nomes = new List<string>();
                var buf = new byte[TamNome];
                for (int i = 0; i < max; i++)
                {
                    v.ReadArray((long)i * TamNome, buf, 0, TamNome);
                    int n = Array.IndexOf(buf, (byte)0);
                    if (n == 0) break;
                    nomes.Add(Encoding.ASCII.GetString(buf, 0, n < 0 ? TamNome : n));
                }
                nomes.Remove(_nome);
                if (entrar) nomes.Add(_nome);
                for (int i = 0; i < max; i++)
                {
                    Array.Clear(buf);
                    if (i < nomes.Count) Encoding.ASCII.GetBytes(nomes[i], 0, Math.Min(nomes[i].Length, TamNome - 1), buf, 0);
                    v.WriteArray((long)i * TamNome, buf, 0, TamNome);
                }
                // numa lista que estava vazia, este passa a ser o ativo
                if (entrar && nomes.Count == 1)
                {
                    _ativo ??= MemoryMappedFile.CreateOrOpen("ActiveSenderName", TamNome);
                    using var a = _ativo.CreateViewAccessor(0, TamNome);
                    Array.Clear(buf);
                    Encoding.ASCII.GetBytes(_nome, 0, Math.Min(_nome.Length, TamNome - 1), buf, 0);
                    a.WriteArray(0, buf, 0, TamNome);
                }
            }
            finally { if (meu) mtx.ReleaseMutex(); }
        }
    }

    public void Dispose()
    {
        if (_registrado) { try { MexerNaLista(false); } catch { } _registrado = false; }
        _info?.Dispose(); _info = null;
        _tex?.Dispose(); _tex = null;
        _acesso.Dispose();
    }
}
