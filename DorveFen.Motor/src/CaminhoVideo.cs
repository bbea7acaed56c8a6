using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DorveFen.Motor;

// Imagem carregada na GPU: a textura e a vista de leitura dela.
internal sealed class ImagemGpu : IDisposable
{
    public ID3D11Texture2D? Tex;
    public ID3D11ShaderResourceView? Srv;
    public int W, H;
    public long Versao;   // muda quando a imagem muda
    public void Dispose()
    {
        Srv?.Dispose();
        Tex?.Dispose();
    }
}

internal sealed class ClipeM : IDisposable
{
    public string Id = "";
    public CamadaCb P;
    public ImagemGpu? Img;
    public float TarjaAtual;
    public float TarjaAlvo = 1f;
    public float? TarjaIni;
    public int Modo => (int)P.Modo;
    public bool Numeros => Modo is 0 or 1 or 2 or 8;
    public string Fonte = "";
    public double Aspecto = 0.6;
    public string Origem = "";
    public VideoM? Video;
    public string VideoId = "";
    public double AudioAtrasoMs;
    public string AudioFonte = "";

    public void Dispose()
    {
        Img?.Dispose();
        Img = null;
        Video?.Dispose();
        Video = null;
    }
}

// Uma camada: o clipe atual, o que sai durante a fusão e o tempo da fusão.
internal sealed class CamadaM : IDisposable
{
    public int N;
    public ClipeM? Atual;
    public ClipeM? Saindo;
    public long FusaoIni;
    public double FusaoS;
    public bool Bypass;
    public float Opacidade = 1f;
    public bool Segue = true;
    public bool Pronta = true;
    public MemoriaImagem? Mem;
    public JsonObject? Ultimo;
    public long Lote;
    /// <summary>
    /// The value is 1.0 when no fade duration is set. Otherwise it is the elapsed fraction clamped
    /// to [0, 1], so 1 s into a 2 s fade gives 0.5.
    /// </summary>
    public double Fusao(long agora) => Saindo == null && FusaoS <= 0 ? 1.0 : FusaoS <= 0 ? 1.0 : Math.Clamp((agora - FusaoIni) / (double)Stopwatch.Frequency / FusaoS, 0, 1);
    public bool Vazia => Atual == null && Saindo == null;
    public void Dispose()
    {
        Atual?.Dispose();
        Saindo?.Dispose();
        // The fields are nulled so that a second Dispose does nothing.
        Atual = Saindo = null;
        Mem?.Dispose();
        Mem = null;
    }
}

// Alvo de render de uma camada com três texturas de leitura em anel: a cópia de um quadro é lida dois quadros
// depois, sem esperar a GPU.
internal sealed class Retrato : IDisposable
{
    public ID3D11Texture2D? Rt;
    public ID3D11RenderTargetView? Rtv;
    public int W, H;
    private const int Anel = 3;
    private readonly ID3D11Texture2D[] st = new ID3D11Texture2D[Anel];
    private int n;

    // Destino dos quadros lidos: a fatia `camada` da memória compartilhada.
    public MemoriaImagem? Mem;
    public long Escritas;   // quadros escritos na memória compartilhada

    // Garante o conjunto fixo de texturas do retrato (RT + 3 de leitura). Recria só se a resolução mudar.
    public void Garantir(ID3D11Device d, int w, int h)
    {
        // The same size keeps all four textures. Any change rebuilds them and restarts the ring
        // count, so no read comes from a texture of the old size.
        if (Rt != null && W == w && H == h) return;
        Liberar();
        Rt = d.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.RenderTarget, ResourceUsage.Default, CpuAccessFlags.None));
        Rtv = d.CreateRenderTargetView(Rt);
        for (int k = 0; k < Anel; k++)
            st[k] = d.CreateTexture2D(new Texture2DDescription(Format.B8G8R8A8_UNorm, (uint)w, (uint)h, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read));
        W = w;
        H = h;
        n = 0;
    }

    // Quadro pronto na `Rt`: copia pra uma textura do anel e escreve a que foi copiada dois quadros antes, sem esperar
    // a GPU; se ela ainda não ficou pronta, o quadro fica de fora. `camada` é a fatia da memória compartilhada.
    public unsafe void Entregar(ID3D11DeviceContext ctx, int camada)
    {
        if (Rt == null || Mem == null) return;
        ctx.CopyResource(st[n % Anel], Rt);
        // Reading starts at the third frame. At n = 5 the copy goes to st[2], and st[0], copied at
        // n = 3, is read.
        if (n >= Anel - 1)
        {
            var j = st[(n - (Anel - 1)) % Anel];
            // DoNotWait makes Map fail instead of blocking when the GPU has not finished that
            // copy, and the frame is then skipped.
            var r = ctx.Map(j, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.DoNotWait, out var m);
            if (r.Success)
            {
                try
                {
                    // A frame larger than the shared memory is dropped without counting in
                    // Escritas.
                    if ((long)W * H * 4 <= Mem.Capacidade)
                    { Mem.Escrever(camada, W, H, (byte*)m.DataPointer, (int)m.RowPitch); Escritas++; }
                }
                finally { ctx.Unmap(j, 0); }
            }
        }
        n++;
    }

    // Leitura imediata da `Rt`. Custa um `Map` síncrono.
    public byte[] LerJa(ID3D11DeviceContext ctx)
    {
        // Without Rt, the zeroed buffer is returned as it is.
        var buf = new byte[W * H * 4];
        if (Rt == null) return buf;
        ctx.CopyResource(st[0], Rt);
        var m = ctx.Map(st[0], 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            for (int y = 0; y < H; y++)
                Marshal.Copy(m.DataPointer + (nint)(y * (long)m.RowPitch), buf, y * W * 4, W * 4);
        }
        finally { ctx.Unmap(st[0], 0); }
        return buf;
    }

    /// <summary>
    /// Slots are nulled after disposal so that Liberar can run again before Garantir.
    /// </summary>
    public void Liberar() { Rtv?.Dispose(); Rt?.Dispose(); Rtv = null; Rt = null; for (int k = 0; k < Anel; k++) { st[k]?.Dispose(); st[k] = null!; } }

    /// <summary>
    /// The retrato also disposes its shared memory.
    /// </summary>
    public void Dispose() { Liberar(); Mem?.Dispose(); Mem = null; }
}
