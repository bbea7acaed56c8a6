using System.Text.Json.Nodes;

namespace DorveFen.Nova.Pro;

/// <summary>
/// Uma processadora da linha VX Pro / VC Pro aberta pela API REST: os comandos do painel viram
/// pedidos à API (<see cref="ProCliente"/>), e cada resposta volta no formato das outras linhas.
/// </summary>
public sealed class ProProcessador : IProcessador
{
    private readonly ProCliente c;

    public Aparelho Info { get; }
    public Capacidades Cap { get; } = new(true, true, true, true, true, true, true, true,
        true, false, true, false, false, Mapping: true);

    /// <summary>Envia a tela mesmo quando a processadora já tem uma igual.</summary>
    public bool ForcarDiferenca { get; set; }

    /// <summary>O que o último mapping pedido à API mandou e ouviu, para o diagnóstico.</summary>
    public static IReadOnlyList<string>? UltimoTesteMapping { get; private set; }

    public ProProcessador(ProCliente cliente, Aparelho info)
    {
        c = cliente; Info = info;
    }

    /// <summary>Um comando: o pedido à API e a resposta com ok, ou o erro com o que a processadora disse.</summary>
    private async Task<object> Comando(string oque, Func<Task<JsonNode?>> pedido, object? extra = null)
    {
        try
        {
            var d = await pedido();
            return Resultado.Ok(new { ok = true, dados = extra, resposta = d });
        }
        catch (ProCliente.ErroApi e) { return Resultado.Erro($"{oque}: {e.Message}"); }
    }

    public Task<object> Brilho(double pct)
    {
        if (double.IsNaN(pct)) return Task.FromResult(Resultado.Erro("Brilho inválido."));
        pct = Math.Clamp(pct, 0, 100);
        return Comando("Brilho", () => c.Put("screen/brightness", new { brightness = pct }), new { brilho = pct });
    }

    public Task<object> PadraoTeste(string tipo) =>
        Comando("Padrão de teste", () => c.Put("screen/test-pattern", new { pattern = tipo }), new { padrao = tipo });

    public Task<object> Preto(bool on) =>
        Comando("Preto", () => c.Put("screen/blackout", new { enable = on }), new { preto = on });

    public Task<object> Congelar(bool on) =>
        Comando("Congelar", () => c.Put("screen/freeze", new { enable = on }), new { congelado = on });

    public Task<object> Entrada(string id) =>
        Comando("Entrada", () => c.Put("screen/input", new { inputId = id }), new { entrada = id });

    public Task<object> Edid(int w, int h, double hz) =>
        Comando("EDID", () => c.Put("input/edid", new { width = w, height = h, refreshRate = hz }), new { w, h, hz });

    public async Task<object> Presets()
    {
        try { return Resultado.Ok(new { ok = true, presets = await c.Get("preset/list", 3) }); }
        catch (ProCliente.ErroApi e) { return Resultado.Erro("Presets: " + e.Message); }
    }

    public Task<object> CarregarPreset(string id) =>
        Comando("Preset", () => c.Put("preset/apply", new { presetId = id }), new { preset = id });

    public Task<object> SalvarPreset(string nome) =>
        Comando("Salvar preset", () => c.Post("preset/save", new { name = nome }), new { nome });

    /// <summary>A tela (.scr) para a processadora; com <paramref name="salvarNoReceiver"/>, ela
    /// também grava nas receptoras.</summary>
    public Task<object> EnviarTela(byte[] scr, bool salvarNoReceiver) =>
        Comando("Envio da tela", () => c.Post("screen/topology",
            new { data = Convert.ToBase64String(scr), force = ForcarDiferenca, save = salvarNoReceiver }, 30),
            new { bytes = scr.Length, salvo = salvarNoReceiver, forcado = ForcarDiferenca });

    /// <summary>Liga ou desliga o mapping (o número de cada receptora na tela) e guarda o que foi
    /// mandado e respondido em <see cref="UltimoTesteMapping"/>.</summary>
    public async Task<object> Mapping(bool on)
    {
        var linhas = new List<string> { $"{DateTime.Now:HH:mm:ss} {Info.Modelo} {c.Rota}: PUT screen/mapping enable={on}" };
        try
        {
            var d = await c.Put("screen/mapping", new { enable = on });
            linhas.Add("respondeu ok" + (d is null ? "" : ": " + d.ToJsonString()));
            return new { ok = true, on };
        }
        catch (ProCliente.ErroApi e)
        {
            linhas.Add($"recusado ({e.Code}): {e.Message}");
            return Resultado.Erro("Mapping: " + e.Message);
        }
        finally { UltimoTesteMapping = linhas; }
    }

    public async Task<object> Camadas()
    {
        try { return Resultado.Ok(new { ok = true, linha = Info.Linha, camadas = await c.Get("layer/list", 3) }); }
        catch (ProCliente.ErroApi e) { return Resultado.Erro("Camadas: " + e.Message); }
    }

    public Task<object> CamadaJanela(int id, int x, int y, int w, int h) =>
        Comando("Camada", () => c.Put("layer/window", new { layerId = id, x, y, width = w, height = h }), new { layerId = id, x, y, w, h });

    public Task<object> CamadaFonte(int id, int fonte) =>
        Comando("Fonte da camada", () => c.Put("layer/source", new { layerId = id, sourceId = fonte }), new { layerId = id, fonte });

    public Task<object> CamadaCriar(int fonte, int x, int y, int w, int h) =>
        Comando("Nova camada", () => c.Post("layer/create", new { sourceId = fonte, x, y, width = w, height = h }), new { fonte, x, y, w, h });

    public Task<object> CamadaApagar(int id) =>
        Comando("Apagar camada", () => c.Post("layer/delete", new { layerId = id }), new { layerId = id });

    public Task<object> CamadaOrdem(int id, string ordem) =>
        Comando("Ordem da camada", () => c.Put("layer/z-order", new { layerId = id, order = ordem }), new { layerId = id, ordem });

    public ValueTask DisposeAsync()
    {
        c.Dispose();
        return ValueTask.CompletedTask;
    }
}
