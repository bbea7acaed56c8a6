using System.Collections.Concurrent;

namespace DorveFen;

/// <summary>
/// O cérebro: quadro DMX → ação, cronometrado por um relógio injetado.
///   - Estabilidade: um valor só dispara depois de ficar firme na mesma zona (250 ms; 1 s nas perigosas).
///   - Confirmação: zonas que exigem confirmação só disparam se o canal 2 subir (≥ 200) DEPOIS de o
///     comando ficar estável e ficar lá por 500 ms.
///   - Perda de sinal: 2,5 s sem quadro zera tudo; o próximo quadro vira linha de base.
///   - Salto geral: 4 ou mais canais mudando de uma vez seguram qualquer disparo por 1 s.
/// </summary>
public sealed class DmxMotor
{
    /// <summary>Janela de estabilidade dos canais de comando/cena/roteiro/item/vídeo.</summary>
    public const long EstabilidadeMs = 250;
    /// <summary>Janela de estabilidade das zonas perigosas.</summary>
    public const long EstabilidadePerigoMs = 1000;
    /// <summary>Confirmar ≥ 200 por pelo menos isso.</summary>
    public const long ConfirmaMs = 500;
    /// <summary>Silêncio que zera tudo.</summary>
    public const long PerdaMs = 2500;

    /// <summary>Quantos canais mudando no mesmo quadro contam como salto geral.</summary>
    public const int SaltoGeral = 4;
    /// <summary>Quantas linhas o diário guarda.</summary>
    public const int MaxDiario = 30;

    public sealed record Linha(DateTime Quando, string De, string Canal, string? Acao, string Motivo);

    private readonly object lk = new();
    private readonly Func<string> lerEstado;
    private readonly Action<string, string, string> enfileirar;
    private readonly Func<long> agora;

    /// <summary>
    /// The index equals the channel number; slot 0 is never used.
    /// </summary>
    private readonly Ch[] chs = new Ch[DmxPerfil.Canais + 1];
    private readonly int[] valores = new int[DmxPerfil.Canais + 1];
    private bool temBase;
    private long ultimoQuadro;
    private long bloqueioAte;
    private readonly ConcurrentQueue<Linha> diario = new();
    private long quadros, disparos, recusados, foraDoUniverso;
    /// <summary>
    /// This is -1 while Confirma is below ConfirmaMin. Otherwise it holds the time of the first
    /// frame at or above it.
    /// </summary>
    private long confirmaDesde = -1;
    private string ultimaFonte = "";

    /// <summary>Um canal: desde quando a chave candidata está firme, a chave já disparada (-1: nenhuma)
    /// e se a recusa já foi anotada.</summary>
    private sealed class Ch { public long Desde; public int Candidata = -1; public int Disparada = -1; public bool Avisou; }

    public DmxMotor(string protocolo, int universo, int endereco, Func<string> lerEstado,
        Action<string, string, string> enfileirar, Func<long>? agora = null)
    {
        Protocolo = protocolo;
        Universo = universo;
        // The upper bound keeps all 12 channels inside a 512-slot universe: 501 + 11 = 512.
        Endereco = Math.Clamp(endereco, 1, 501);
        this.lerEstado = lerEstado;
        this.enfileirar = enfileirar;
        // TickCount64 is monotonic milliseconds, so changes to the wall clock don't affect the
        // windows.
        this.agora = agora ?? (() => Environment.TickCount64);
        for (int c = 0; c < chs.Length; c++) chs[c] = new Ch();
    }

    public string Protocolo { get; }
    public int Universo { get; private set; }
    public int Endereco { get; private set; }

    public long Quadros { get { lock (lk) return quadros; } }
    public long Disparos { get { lock (lk) return disparos; } }
    public long Recusados { get { lock (lk) return recusados; } }
    public long ForaDoUniverso { get { lock (lk) return foraDoUniverso; } }
    public bool TemBase { get { lock (lk) return temBase; } }
    public Linha[] Diario => diario.ToArray();
    public int[] Valores { get { lock (lk) return (int[])valores.Clone(); } }

    /// <summary>Universo ou endereço novo: o próximo quadro vira linha de base outra vez.</summary>
    public void Configurar(int universo, int endereco)
    {
        lock (lk)
        {
            Universo = universo;
            Endereco = Math.Clamp(endereco, 1, 501);
            Zerar("configuração mudou");
        }
    }

    private void Zerar(string motivo)
    {
        // This logs only while a baseline exists, so a long silence logs one reset, not one per
        // Tic.
        if (temBase) Anotar("", "", null, motivo + ": o próximo quadro vira linha de base (não dispara)");
        temBase = false;
        confirmaDesde = -1;
        bloqueioAte = 0;
        foreach (var c in chs) { c.Candidata = -1; c.Disparada = -1; c.Avisou = false; }
    }

    /// <summary>Um quadro recebido; de: a origem, para o diário.</summary>
    public void Quadro(DmxQuadro q, string de)
    {
        lock (lk)
        {
            // Frames for another universe don't refresh ultimoQuadro, so they don't hold off the
            // signal-loss reset.
            if (q.Universo != Universo) { foraDoUniverso++; return; }
            long t = agora();
            quadros++;
            ultimoQuadro = t;
            ultimaFonte = de;
            int mudaram = 0;
            for (int c = 1; c <= DmxPerfil.Canais; c++)
            {
                // Address 1 reads Dados[0..11]. Address 5 puts channel 1 at Dados[4].
                int i = Endereco - 1 + (c - 1);
                int v = i < q.Dados.Length ? q.Dados[i] : 0;   // além do fim do quadro: 0
                if (temBase && v != valores[c]) mudaram++;
                valores[c] = v;
            }
            // This can't trip on the baseline frame, because mudaram only counts once temBase is
            // set.
            if (temBase && mudaram >= SaltoGeral)
            {
                bloqueioAte = t + EstabilidadePerigoMs;
                // Each trigger's stability timer restarts here, so after the block every candidate
                // must still hold for its own window. The Confirma reference point moves with it.
                foreach (int c in DmxPerfil.Gatilhos) chs[c].Desde = t;
                Anotar(de, "", null, $"salto geral: {mudaram} canais mudaram de uma vez; nada dispara até 1 s estável");
            }
            // Dropping below the threshold clears the start time, so only a fresh rise is timed.
            if (valores[DmxPerfil.CanalConfirma] >= DmxPerfil.ConfirmaMin) { if (confirmaDesde < 0) confirmaDesde = t; }
            else confirmaDesde = -1;

            foreach (int c in DmxPerfil.Gatilhos)
            {
                int chave = DmxPerfil.Chave(c, valores[c]);
                var st = chs[c];
                // O 1º quadro vale de estado inicial (chave = Disparada): disparo só em MUDANÇA de chave.
                if (!temBase)
                {
                    st.Candidata = chave;
                    st.Disparada = chave;
                    st.Desde = t;
                    st.Avisou = false;
                    continue;
                }
                // A key change restarts the stability timer and re-arms the one-time refusal note.
                if (chave != st.Candidata)
                {
                    // Any move away from the fired key, even briefly to -1, lets that key fire
                    // again once it is back and stable. This is how a command is repeated.
                    if (st.Candidata == st.Disparada) st.Disparada = -1;   // voltar à que já foi também dispara
                    st.Candidata = chave;
                    st.Desde = t;
                    st.Avisou = false;
                }
            }
            // temBase is set only after the loop, so every trigger takes its baseline from this
            // same frame.
            if (!temBase)
            {
                temBase = true;
                Anotar(de, "", null, "primeiro quadro: linha de base (não dispara)");
            }
            Avaliar(t, de);
        }
    }

    /// <summary>Avalia estabilidade pelo relógio também sem quadros novos, e zera após perda de sinal.</summary>
    public void Tic()
    {
        lock (lk)
        {
            long t = agora();
            // This check runs before Avaliar, so a candidate left over from before the silence
            // can't fire.
            if (temBase && t - ultimoQuadro > PerdaMs)
            {
                Zerar($"perda de sinal ({(PerdaMs / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} s sem quadro)");
                return;
            }
            if (temBase) Avaliar(t, ultimaFonte);
        }
    }

    private void Avaliar(long t, string de)
    {
        // While blocked, nothing fires and no refusal is logged.
        if (t < bloqueioAte) return;
        foreach (int c in DmxPerfil.Gatilhos)
        {
            var st = chs[c];
            // A key of -1 has nothing to fire, and a key equal to Disparada has already fired.
            if (st.Candidata < 0 || st.Candidata == st.Disparada) continue;
            var z = DmxPerfil.Zona(c, st.Candidata);
            // Comandos perigosos exigem estabilidade maior.
            if (t - st.Desde < (z?.Perigo == true ? EstabilidadePerigoMs : EstabilidadeMs)) continue;
            if (z?.ExigeConfirma == true)
            {
                // Confirma must first reach 200 no earlier than the moment the command became
                // stable. Example: take is stable from 1000 with a 250 ms window, so Confirma must
                // rise at or after 1250, and take fires from 1750 on. A Confirma already held high
                // never counts.
                bool subiuDepois = confirmaDesde >= 0 && confirmaDesde >= st.Desde + (z?.Perigo == true ? EstabilidadePerigoMs : EstabilidadeMs);
                if (!(subiuDepois && t - confirmaDesde >= ConfirmaMs))
                {
                    // The refusal is logged once per candidate, so a waiting command doesn't push
                    // everything else out of the 30-line diary.
                    if (st.Avisou) continue;
                    st.Avisou = true;
                    Recusar(de, c, null, confirmaDesde >= 0 && !subiuDepois
                        ? $"o canal Confirma já estava ≥ {DmxPerfil.ConfirmaMin} (ou subiu junto com o comando): baixe e suba de novo DEPOIS de o comando ficar estável"
                        : $"falta o canal Confirma subir (≥ {DmxPerfil.ConfirmaMin} por {ConfirmaMs} ms) DEPOIS de o comando ficar estável");
                    continue;
                }
            }
            // The key is marked as fired before Disparar, so a refusal inside it isn't retried
            // until the key changes.
            st.Disparada = st.Candidata;
            Disparar(de, c, st.Candidata);
        }
    }

    private void Disparar(string de, int canal, int chave)
    {
        var (acao, arg, os) = Resolver(canal, chave, lerEstado());
        if (acao is null) { Recusar(de, canal, null, os); return; }
        var cat = Osc.CatalogoDoEstado(lerEstado());
        // Until the catalogue is published, every action is refused.
        if (cat.Count == 0) { Recusar(de, canal, acao, "a Mesa ainda não publicou a lista de ações (tela Evento fechada)"); return; }
        if (!cat.ContainsKey(acao)) { Recusar(de, canal, acao, "a ação não está no catálogo da Mesa"); return; }
        disparos++;
        Anotar(de, $"{DmxPerfil.NomeCanal(canal)}={valores[canal]}", acao, "");
        // The tag is "dmx:" plus the origin, or plus the protocol when the origin is empty.
        enfileirar(acao, arg, "dmx:" + (de.Length > 0 ? de : Protocolo));
    }

    private void Recusar(string de, int canal, string? acao, string motivo)
    {
        recusados++;
        Anotar(de, $"{DmxPerfil.NomeCanal(canal)}={valores[canal]}", acao, motivo);
    }

    private void Anotar(string de, string canal, string? acao, string motivo)
    {
        // Only the newest MaxDiario lines are kept. The queue lets Diario be read without lk.
        diario.Enqueue(new Linha(DateTime.UtcNow, de, canal, acao, motivo));
        while (diario.Count > MaxDiario) diario.TryDequeue(out _);
    }

    /// <summary>Resolve canal+chave na ação e no argJson que a Mesa espera. (null, "null", motivo) quando
    /// não há ação.</summary>
    public static (string? acao, string arg, string motivo) Resolver(int canal, int chave, string estadoJson)
    {
        switch (canal)
        {
            case DmxPerfil.CanalComando:
            case DmxPerfil.CanalAuto:
                var z = DmxPerfil.Zona(canal, chave);
                return z != null ? (z.Acao, z.ArgJson, "") : (null, "null", "valor fora de qualquer zona");
            case DmxPerfil.CanalCena:
                // The scene number is passed as-is. Roteiro turns the value into a 0-based index:
                // value 1 gives {"i":0}.
                return ("cena", $"{{\"n\":{chave}}}", "");
            case DmxPerfil.CanalRoteiro:
                return ("rosLoad", $"{{\"i\":{chave - 1}}}", "");
            case DmxPerfil.CanalItem:
            case DmxPerfil.CanalItemAr:
                {
                    var itens = ListaDoEstado(estadoJson, "itens", "u");
                    // The published list wins. ItensPadrao only covers positions beyond its end.
                    // With nothing published, value 1 gives "crono".
                    string? u = chave - 1 < itens.Count ? itens[chave - 1]
                        : chave - 1 < DmxPerfil.ItensPadrao.Length ? DmxPerfil.ItensPadrao[chave - 1] : null;
                    return u is null ? (null, "null", "não há item " + chave)
                        : (canal == DmxPerfil.CanalItem ? "item" : "itemAr", $"{{\"u\":{System.Text.Json.JsonSerializer.Serialize(u)}}}", "");
                }
            case DmxPerfil.CanalVideo:
            case DmxPerfil.CanalVideoPv:
                {
                    var vs = ListaDoEstado(estadoJson, "videos", "id");
                    // There is no default video list, so with nothing published every video value
                    // is refused.
                    return chave - 1 >= vs.Count ? (null, "null", $"não há o vídeo {chave} na lista que a Mesa publicou ({vs.Count})")
                        : (canal == DmxPerfil.CanalVideo ? "video" : "videoPv", $"{{\"id\":{System.Text.Json.JsonSerializer.Serialize(vs[chave - 1])}}}", "");
                }
            default:
                return (null, "null", "canal sem ação");
        }
    }

    /// <summary>Os campos de uma lista da Mesa lidos do estado.</summary>
    public static List<string> ListaDoEstado(string estadoJson, string lista, string campo)
    {
        var r = new List<string>();
        try
        {
            // Blank state parses as an empty object. Malformed JSON is caught below. Both give an
            // empty list.
            using var doc = System.Text.Json.JsonDocument.Parse(string.IsNullOrWhiteSpace(estadoJson) ? "{}" : estadoJson);
            if (!doc.RootElement.TryGetProperty("mesa", out var m) || m.ValueKind != System.Text.Json.JsonValueKind.Object)
                return r;
            if (!m.TryGetProperty(lista, out var xs) || xs.ValueKind != System.Text.Json.JsonValueKind.Array) return r;
            foreach (var x in xs.EnumerateArray())
                if (x.ValueKind == System.Text.Json.JsonValueKind.Object && x.TryGetProperty(campo, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    // Entries without a non-empty string field are skipped, so list positions
                    // count only the valid entries.
                    var s = v.GetString(); if (!string.IsNullOrEmpty(s)) r.Add(s);
                }
        }
        catch (System.Text.Json.JsonException) { }
        return r;
    }

    /// <summary>Fotografia do estado para o painel.</summary>
    public object Foto()
    {
        lock (lk)
        {
            long t = agora();
            // semQuadroHaMs is -1 before any frame, and confirmaMs is 0 while Confirma is below
            // its threshold.
            return new
            {
                protocolo = Protocolo, universo = Universo, endereco = Endereco,
                temBase, fonte = ultimaFonte, semQuadroHaMs = quadros == 0 ? -1 : t - ultimoQuadro,
                quadros, disparos, recusados, foraDoUniverso,
                canais = Enumerable.Range(1, DmxPerfil.Canais).Select(c =>
                    new { canal = c, nome = DmxPerfil.NomeCanal(c), valor = valores[c] }).ToArray(),
                confirmaMs = confirmaDesde < 0 ? 0 : t - confirmaDesde,
            };
        }
    }
}
