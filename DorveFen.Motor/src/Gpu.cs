/*
 * Creates a Direct3D 11 device on one chosen adapter, and keeps a single composition render target
 * along with the shaders built from the embedded HLSL. Composicao sizes that target first.
 * DesenharPadrao then draws the test pattern into it, and Copiar draws it, scaled, into a window's
 * render target. Amostra and LerTudo read it back to the CPU through staging textures.
 * InicioQuadro and FimQuadro bracket each frame with timestamp queries kept in a ring of four, so
 * a frame's GPU time is reported three frames later. Shader bytecode is compiled once per process
 * and shared by every instance.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;

namespace DorveFen.Motor;

/// <summary>Dispositivo, cadeia de quadros e sombreadores do motor.</summary>
internal sealed class Gpu : IDisposable
{
    public readonly IDXGIFactory2 Factory;
    public readonly IDXGIAdapter1 Adapter;
    public readonly ID3D11Device Device;
    public readonly ID3D11DeviceContext Ctx;
    /// <summary>
    /// Placa is the entry at the constructor's index in Dxgi.Placas(), and Adapter comes from
    /// Dxgi.Adaptador with the same index, so both depend on the two listings using the same order.
    /// </summary>
    public readonly PlacaInfo Placa;

    readonly ID3D11VertexShader vs;
    readonly ID3D11PixelShader psPadrao, psCopia;
    readonly ID3D11SamplerState linear, ponto;
    /// <summary>
    /// The constant buffer is created with sizeof(PadraoCb), so that struct must match cbuffer P
    /// field for field. That layout is 16 + 64 + 64 + 384 = 528 bytes, and constant buffer sizes
    /// must be multiples of 16.
    /// </summary>
    readonly ID3D11Buffer cb;

    /// <summary>
    /// RtW and RtH are set only by Composicao and stay 0 until its first call.
    /// </summary>
    public int RtW { get; private set; }
    public int RtH { get; private set; }

    // tempo real da GPU por quadro: consultas de carimbo de tempo em anel de 4 — uma no
    // início e outra no fim do quadro — e uma consulta de "disjunção" que marca os
    // quadros em que o temporizador não é confiável
    readonly ID3D11Query[] dis = new ID3D11Query[4], qa = new ID3D11Query[4], qb = new ID3D11Query[4];
    /// <summary>
    /// pend[k] is true once slot k has been ended and its results have not yet been read.
    /// </summary>
    readonly bool[] pend = new bool[4];
    /// <summary>
    /// qi is the ring slot the current frame writes.
    /// </summary>
    int qi;

    // a textura de composição: uma só, na resolução da janela de maior destaque;
    // as demais janelas amostram dela, reduzidas
    ID3D11Texture2D? rt;
    ID3D11RenderTargetView? rtv;
    ID3D11ShaderResourceView? srv;
    /// <summary>
    /// Both views are null before the first Composicao call and are disposed and replaced whenever
    /// the size changes, so callers must not keep them across a resize.
    /// </summary>
    public ID3D11RenderTargetView? CompRtv => rtv;
    public ID3D11ShaderResourceView? CompSrv => srv;

    const string Hlsl = """
Texture2D t0 : register(t0);
SamplerState s0 : register(s0);
cbuffer P : register(b0) { float2 tam; uint quadro; uint modo; float4 linhaPos[4]; float4 linhaCor[4]; uint4 glifos[24]; };
struct V { float4 pos : SV_Position; float2 uv : TEXCOORD0; };
V vs(uint id : SV_VertexID)
{
    float2 t = float2((id << 1) & 2, id & 2);
    V o; o.pos = float4(t.x * 2 - 1, 1 - t.y * 2, 0, 1); o.uv = t; return o;
}
float4 copia(V i) : SV_Target { return float4(t0.Sample(s0, i.uv).rgb, 1); }

float capsula(float2 p, float2 a, float2 b, float r) { float2 pa = p - a, ba = b - a; float h = saturate(dot(pa, ba) / dot(ba, ba)); return length(pa - ba * h) - r; }
static const uint SEG[10] = { 0x3F, 0x06, 0x5B, 0x4F, 0x66, 0x6D, 0x7D, 0x07, 0x7F, 0x6F };
// distância (em alturas de glifo) até o glifo g; p: x 0..0.6, y 0..1 (para baixo)
float glifo(float2 p, uint g)
{
    float r = 0.06, d = 9;
    if (g < 10)
    {
        uint m = SEG[g];
        if (m & 1)  d = min(d, capsula(p, float2(0.12, 0.06), float2(0.48, 0.06), r));
        if (m & 2)  d = min(d, capsula(p, float2(0.54, 0.12), float2(0.54, 0.44), r));
        if (m & 4)  d = min(d, capsula(p, float2(0.54, 0.56), float2(0.54, 0.88), r));
        if (m & 8)  d = min(d, capsula(p, float2(0.12, 0.94), float2(0.48, 0.94), r));
        if (m & 16) d = min(d, capsula(p, float2(0.06, 0.56), float2(0.06, 0.88), r));
        if (m & 32) d = min(d, capsula(p, float2(0.06, 0.12), float2(0.06, 0.44), r));
        if (m & 64) d = min(d, capsula(p, float2(0.12, 0.50), float2(0.48, 0.50), r));
    }
    else if (g == 10) d = min(length(p - float2(0.3, 0.3)), length(p - float2(0.3, 0.72))) - 0.075;
    else if (g == 11) d = length(p - float2(0.3, 0.92)) - 0.075;
    else if (g == 12) d = min(capsula(p, float2(0.1, 0.38), float2(0.5, 0.92), r), capsula(p, float2(0.5, 0.38), float2(0.1, 0.92), r));
    else if (g == 14) d = capsula(p, float2(0.12, 0.5), float2(0.48, 0.5), r);
    return d;
}
// texto da linha L no pixel px: x = cobertura do glifo, y = dentro da caixa de fundo
float2 texto(float2 px, uint L)
{
    float4 lp = linhaPos[L]; float h = lp.z; uint n = (uint)lp.w;
    if (n == 0 || h <= 0) return 0;
    float cw = h * 0.72, pad = h * 0.18;
    float2 q = px - lp.xy;
    float caixa = (q.x >= -pad && q.x < n * cw + pad && q.y >= -pad && q.y < h + pad) ? 1 : 0;
    if (q.y < 0 || q.y >= h || q.x < 0) return float2(0, caixa);
    float fx = q.x / cw; uint i = (uint)fx; if (i >= n) return float2(0, caixa);
    uint idx = L * 24 + i; uint g = glifos[idx >> 2][idx & 3];
    float d = glifo(float2((fx - i) * 0.72, q.y / h), g) * h; // em px
    return float2(saturate(0.5 - d), caixa);
}
float4 padrao(V i) : SV_Target
{
    if (modo == 0) return float4(0, 0, 0, 1);
    float2 px = floor(i.pos.xy); float W = tam.x, H = tam.y;
    float cel = max(16.0, floor(min(W, H) / 9.0));
    float3 c = float3(0.06, 0.06, 0.075);
    // grade (linha fina a cada célula, mais clara a cada 4)
    if (fmod(px.x, cel) < 1 || fmod(px.y, cel) < 1) c = float3(0.26, 0.26, 0.28);
    if (fmod(px.x, cel * 4) < 2 || fmod(px.y, cel * 4) < 2) c = float3(0.42, 0.42, 0.45);
    // cruz e círculo central
    float2 ctr = floor(float2(W, H) * 0.5);
    if ((abs(px.x - ctr.x) < 1 && abs(px.y - ctr.y) < cel) || (abs(px.y - ctr.y) < 1 && abs(px.x - ctr.x) < cel)) c = 0.9;
    if (abs(length(px + 0.5 - ctr) - min(W, H) * 0.42) < 1.2) c = 0.85;
    // barras de cor 75% (faixa do topo)
    float by = floor(cel * 0.5), bh = max(8.0, floor(H / 8));
    if (px.y >= by && px.y < by + bh)
    {
        static const float3 BAR[8] = { float3(.75,.75,.75), float3(.75,.75,0), float3(0,.75,.75), float3(0,.75,0), float3(.75,0,.75), float3(.75,0,0), float3(0,0,.75), float3(0,0,0) };
        c = BAR[min(7u, (uint)(px.x * 8 / W))];
    }
    // degradê de cinza (abaixo das barras)
    if (px.y >= by + bh && px.y < by + bh + max(4.0, floor(cel / 3))) c = floor(px.x * 32 / W) / 31;
    // barra que corre: um passo por quadro, volta a cada 2 s (salto = quadro perdido)
    float bw = max(4.0, floor(cel / 3)), bx = floor((quadro % 120) * (W - bw) / 119.0);
    if (px.x >= bx && px.x < bx + bw && px.y >= floor(H * 0.80) && px.y < floor(H * 0.92)) c = 1;
    // paridade no canto de baixo à esquerda: um quadrado pisca a cada quadro e 4 casas marcam quadro % 4
    float s = max(8.0, floor(cel / 2)), y0 = H - 1 - cel * 0.5 - s;
    if (px.y >= y0 && px.y < y0 + s)
    {
        float x0 = cel * 0.5;
        if (px.x >= x0 && px.x < x0 + s) c = (quadro & 1) ? 1 : 0;
        for (uint k = 0; k < 4; k++) { float xk = x0 + s * (1.5 + k * 1.1); if (px.x >= xk && px.x < xk + s) c = (quadro % 4 == k) ? float3(0, 1, 0) : float3(0.1, 0.1, 0.1); }
    }
    // borda de 1 px e cantos coloridos (conferir corte/orientação)
    float cq = max(6.0, floor(cel / 2));
    if (px.x < cq && px.y < cq) c = float3(1, 0, 0);
    if (px.x >= W - cq && px.y < cq) c = float3(0, 1, 0);
    if (px.x < cq && px.y >= H - cq) c = float3(0, 0.3, 1);
    if (px.x >= W - cq && px.y >= H - cq) c = float3(1, 1, 0);
    if (px.x < 1 || px.y < 1 || px.x >= W - 1 || px.y >= H - 1) c = 1;
    // textos: contador de quadros, relógio, resolução e qps
    [unroll] for (uint L = 0; L < 4; L++)
    {
        float2 tx = texto(px + 0.5, L);
        if (tx.y > 0 && linhaCor[L].w > 0) c *= 0.25;
        c = lerp(c, linhaCor[L].rgb, tx.x);
    }
    return float4(c, 1);
}
""";

    // os três sombreadores são compilados uma só vez, em paralelo, onde forem pedidos
    // primeiro; Precompilar adianta isso para segundo plano
    static readonly Lazy<byte[][]> bytecode = new(() =>
        new[] { ("vs", "vs_5_0"), ("padrao", "ps_5_0"), ("copia", "ps_5_0") }.AsParallel().AsOrdered()
            .Select(x => Vortice.D3DCompiler.Compiler.Compile(Hlsl, x.Item1, "motor.hlsl", x.Item2).ToArray()).ToArray());

    /// <summary>
    /// Lazy defaults to thread-safe execution, so a concurrent Precompilar task and a constructor
    /// share one compilation. A compile exception is cached and rethrown on every later call.
    /// </summary>
    static byte[][] Bytecode() => bytecode.Value;

    /// <summary>Começa a compilar os sombreadores agora, em segundo plano; chamar antes do primeiro Gpu.</summary>
    public static void Precompilar() => Task.Run(Bytecode);

    /// <summary>
    /// indice selects the adapter. An empty adapter list fails the range check and throws.
    /// </summary>
    public unsafe Gpu(int indice)
    {
        Factory = DXGI.CreateDXGIFactory1<IDXGIFactory2>();
        var placas = Dxgi.Placas();
        if (indice < 0 || indice >= placas.Count) throw new InvalidOperationException("nenhuma placa de vídeo");
        Placa = placas[indice];
        Adapter = Dxgi.Adaptador(Factory, indice) ?? throw new InvalidOperationException("placa sumiu");

        // When a specific adapter is passed, D3D11CreateDevice requires DriverType.Unknown. The
        // feature levels are tried in order, 11_1 first. CheckError throws if creation fails.
        D3D11CreateDevice(Adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
            new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 }, out ID3D11Device device, out ID3D11DeviceContext ctx).CheckError();
        Device = device;
        Ctx = ctx;

        // This blocks until the shared compilation finishes. AsOrdered keeps the array in the
        // order vs, padrao, copia, which the indices below rely on.
        var bc = Bytecode();
        vs = Device.CreateVertexShader(bc[0]);
        psPadrao = Device.CreatePixelShader(bc[1]);
        psCopia = Device.CreatePixelShader(bc[2]);
        linear = Device.CreateSamplerState(SamplerDescription.LinearClamp);
        ponto = Device.CreateSamplerState(SamplerDescription.PointClamp);
        // vértices gerados no próprio sombreador de vértices — nenhum vínculo de entrada
        cb = Device.CreateBuffer(new BufferDescription((uint)sizeof(PadraoCb), BindFlags.ConstantBuffer, ResourceUsage.Dynamic, CpuAccessFlags.Write));
        // Each of the four ring slots gets its own disjoint query and a start/end timestamp pair.
        for (int k = 0; k < 4; k++)
        {
            dis[k] = Device.CreateQuery(new QueryDescription(QueryType.TimestampDisjoint));
            qa[k] = Device.CreateQuery(new QueryDescription(QueryType.Timestamp));
            qb[k] = Device.CreateQuery(new QueryDescription(QueryType.Timestamp));
        }
    }

    /// <summary>Consumo de memória da placa agora e seu limite (MB) — ou -1, -1 sem suporte.</summary>
    public (long usado, long limite) Vram()
    {
        // QueryInterface to IDXGIAdapter3 throws where that interface is unavailable, and the
        // catch turns this into (-1, -1). Node 0 with the Local group means the adapter's
        // dedicated memory. Bytes become MB by integer division: 3 221 225 472 becomes 3072.
        try
        {
            using var a3 = Adapter.QueryInterface<IDXGIAdapter3>();
            var info = a3.QueryVideoMemoryInfo(0, MemorySegmentGroup.Local);
            return ((long)info.CurrentUsage / (1024 * 1024), (long)info.Budget / (1024 * 1024));
        }
        catch { return (-1, -1); }
    }

    /// <summary>Garante a textura de composição na resolução pedida (nativa da janela mais destacada).</summary>
    public void Composicao(int w, int h)
    {
        // An unchanged size is a no-op. Otherwise the views are disposed before the texture they
        // refer to.
        if (rt is not null && w == RtW && h == RtH) return;
        srv?.Dispose(); rtv?.Dispose(); rt?.Dispose();
        // The texture is bound both as a render target and as a shader resource, so DesenharPadrao
        // draws into it and Copiar samples from it.
        rt = Device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)w, (uint)h, mipLevels: 1,
            usage: ResourceUsage.Default, bindFlags: BindFlags.RenderTarget | BindFlags.ShaderResource));
        rtv = Device.CreateRenderTargetView(rt);
        srv = Device.CreateShaderResourceView(rt);
        RtW = w; RtH = h;
    }

    /// <summary>Início e fim do trabalho da GPU num quadro escalonado.</summary>
    public void InicioQuadro() { Ctx.Begin(dis[qi]); Ctx.End(qa[qi]); }
    /// <summary>Termina a medição e devolve o tempo (ms) do quadro apurado há três quadros.</summary>
    public unsafe double FimQuadro()
    {
        // The end timestamp must come before the disjoint query is closed so that it falls inside
        // that query's interval.
        Ctx.End(qb[qi]); Ctx.End(dis[qi]);
        pend[qi] = true; qi = (qi + 1) % 4;
        // After the advance, qi points at the slot written three frames earlier. On the fourth
        // call, slot 3 is closed, qi wraps to 0, and slot 0 is read. During the first three calls
        // that slot is not pending, so the method returns -1.
        int j = qi; // o mais antigo — três quadros atrás, já concluído normalmente
        if (!pend[j]) return -1;
        QueryDataTimestampDisjoint dj;
        // DoNotFlush means an unfinished query gives a nonzero code (S_FALSE) instead of waiting.
        // The method then returns -1 and leaves the slot pending, and the next InicioQuadro reuses
        // the slot anyway.
        if (Ctx.GetData(dis[j], (nint)(&dj), (uint)sizeof(QueryDataTimestampDisjoint), AsyncGetDataFlags.DoNotFlush).Code != 0) return -1;
        ulong ta, tb;
        if (Ctx.GetData(qa[j], (nint)(&ta), 8, AsyncGetDataFlags.DoNotFlush).Code != 0) return -1;
        if (Ctx.GetData(qb[j], (nint)(&tb), 8, AsyncGetDataFlags.DoNotFlush).Code != 0) return -1;
        pend[j] = false;
        // disjunção deste quadro = temporizador não confiável: não mede
        if (dj.Disjoint || dj.Frequency == 0 || tb < ta) return -1;
        // Ticks are converted to milliseconds: 2 000 000 ticks at a frequency of 1 000 000 000 Hz
        // gives 2 ms.
        return (tb - ta) * 1000.0 / dj.Frequency;
    }

    /// <summary>
    /// Does nothing until Composicao has run. The whole PadraoCb is written through a WriteDiscard
    /// map, so every field must be filled on each call.
    /// </summary>
    public unsafe void DesenharPadrao(in PadraoCb dados)
    {
        if (rtv is null) return;
        var bx = Ctx.Map((ID3D11Resource)cb, 0, MapMode.WriteDiscard);
        Unsafe.Write((void*)bx.DataPointer, dados);
        Ctx.Unmap(cb, 0);
        Ctx.OMSetRenderTargets(rtv);
        Ctx.RSSetViewport(0, 0, RtW, RtH);
        // A null blend state selects the default opaque blending.
        Ctx.OMSetBlendState(null);
        Ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        Ctx.VSSetShader(vs); Ctx.PSSetShader(psPadrao);
        Ctx.PSSetConstantBuffer(0, cb);
        // Three vertices with no vertex buffer or input layout make the single covering triangle
        // from vs. No sampler or texture is bound because padrao samples nothing.
        Ctx.Draw(3, 0);
    }

    /// <summary>Copia a textura de composição para um destino do mesmo dispositivo, com viewport fixo.</summary>
    public void Copiar(ID3D11RenderTargetView destino, int dw, int dh, float x, float y, float w, float h, bool pontoAPonto)
    {
        if (srv is null) return;
        Ctx.OMSetRenderTargets(destino);
        // The whole destination is cleared before the viewport is narrowed to x, y, w, h, so any
        // area outside the copied rectangle stays black.
        Ctx.ClearRenderTargetView(destino, new Color4(0, 0, 0, 1));
        Ctx.RSSetViewport(x, y, w, h);
        Ctx.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        Ctx.VSSetShader(vs); Ctx.PSSetShader(psCopia);
        // The point sampler suits a 1:1 copy, and the linear sampler suits a scaled copy.
        Ctx.PSSetSampler(0, pontoAPonto ? ponto : linear);
        Ctx.PSSetShaderResource(0, srv);
        Ctx.Draw(3, 0);
        // Unbinding leaves the composition texture unbound as a shader input when DesenharPadrao
        // next binds it as a render target.
        Ctx.PSSetShaderResource(0, null);
    }

    /// <summary>Lê um pixel da textura de composição (RGBA).</summary>
    public byte[] Amostra(int x, int y)
    {
        // Before Composicao, this returns four zero bytes.
        if (rt is null) return new byte[4];
        // Out-of-range coordinates are clamped: x = -5 becomes 0, and x = RtW becomes RtW - 1.
        x = Math.Clamp(x, 0, RtW - 1); y = Math.Clamp(y, 0, RtH - 1);
        using var dup = Device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, 1, 1, mipLevels: 1,
            bindFlags: BindFlags.None, usage: ResourceUsage.Staging, cpuAccessFlags: CpuAccessFlags.Read));
        // The box's right and bottom edges are exclusive, so exactly one texel is copied into the
        // 1×1 staging texture.
        Ctx.CopySubresourceRegion(dup, 0, 0, 0, 0, rt, 0, new Box(x, y, 0, x + 1, y + 1, 1));
        // A Read map waits for the GPU copy to finish, so each call stalls the pipeline.
        var m = Ctx.Map(dup, 0, MapMode.Read);
        var px = new byte[4];
        Marshal.Copy(m.DataPointer, px, 0, 4);
        Ctx.Unmap(dup, 0);
        return px;
    }

    /// <summary>Lê a textura de composição inteira (RGBA, de cima para baixo).</summary>
    public byte[] LerTudo()
    {
        // Before Composicao, this returns an empty array.
        if (rt is null) return Array.Empty<byte>();
        using var dup = Device.CreateTexture2D(new Texture2DDescription(Format.R8G8B8A8_UNorm, (uint)RtW, (uint)RtH, mipLevels: 1,
            bindFlags: BindFlags.None, usage: ResourceUsage.Staging, cpuAccessFlags: CpuAccessFlags.Read));
        Ctx.CopyResource(dup, rt);
        var m = Ctx.Map(dup, 0, MapMode.Read);
        var bytes = new byte[RtW * RtH * 4];
        // RowPitch can exceed RtW * 4, so rows are copied one at a time into a tightly packed
        // array. A width of 1000 gives 4000 bytes per output row. The long cast keeps the source
        // offset from overflowing.
        for (int y = 0; y < RtH; y++)
            Marshal.Copy(m.DataPointer + (nint)((long)y * m.RowPitch), bytes, y * RtW * 4, RtW * 4);
        Ctx.Unmap(dup, 0);
        return bytes;
    }

    public void Dispose()
    {
        // Entries are null-checked because the constructor may have thrown before filling all
        // three arrays.
        foreach (var q in dis.Concat(qa).Concat(qb)) q?.Dispose();
        srv?.Dispose(); rtv?.Dispose(); rt?.Dispose();
        cb.Dispose(); linear.Dispose(); ponto.Dispose(); psPadrao.Dispose(); psCopia.Dispose(); vs.Dispose();

        // descarte antes de soltar o dispositivo, como manda o Direct3D
        try { Ctx.ClearState(); Ctx.Flush(); } catch { }
        // The context is released before the device, and the adapter and factory last, after
        // everything created from them.
        Ctx.Dispose(); Device.Dispose(); Adapter.Dispose(); Factory.Dispose();
    }
}
