/*
 * Keeps the in-memory question list keyed by id, and a single lock guards both the list and the
 * table of pending remote changes. Questions enter locally through Adicionar or from the server
 * through Mesclar. Mudar edits status and text, and for remote questions it records a 15 s pending
 * entry so that Mesclar does not overwrite the local choice with an older server state until
 * Confirmado is called or the entry expires. Every change increments Versao and raises Novidade
 * after the lock is released. Lista and Json order the questions by At.
 */
namespace DorveFen;

using System.Text.Json;

/// <summary>Fila local de perguntas, fonte da verdade do telão. Sem rede. Estado puro, testável.</summary>
public sealed class PlateiaFila
{
    /// <summary>
    /// Valid statuses; EstadoValido compares against them exactly and is case-sensitive.
    /// </summary>
    public static readonly string[] Estados = { "nova", "aprovada", "palco", "telao", "respondida", "descartada" };
    public static readonly string[] Origens = { "web", "whatsapp", "operador", "rede" };
    public const int MaxTexto = 500;
    public const int MaxNome = 40;
    /// <summary>
    /// Adicionar frees room by evicting a closed question; Mesclar simply skips new questions.
    /// </summary>
    public const int MaxItens = 2000;

    public bool Aberta { get; set; }
    public bool Moderacao { get; set; } = true;
    public string Titulo { get; set; } = "";
    /// <summary>
    /// The clock can be replaced. Agora turns it into Unix milliseconds, used for At, MudouAt,
    /// EditadaAt and generated ids.
    /// </summary>
    public Func<DateTime> Relogio { get; set; } = () => DateTime.UtcNow;
    private long Agora => new DateTimeOffset(Relogio()).ToUnixTimeMilliseconds();

    public sealed class Pergunta
    {
        public string Id { get; init; } = "";
        public string Texto { get; set; } = "";
        public string Nome { get; set; } = "";
        public string Origem { get; init; } = "operador";
        public string Status { get; set; } = "nova";
        public string Quem { get; set; } = "";
        public long At { get; init; }
        public long EditadaAt { get; set; }
        public long MudouAt { get; set; }
        public bool Remota { get; init; }
        public object Json() => new { id = Id, texto = Texto, nome = Nome, origem = Origem, status = Status, at = At, editada_at = EditadaAt, mudou_at = MudouAt, remota = Remota, quem = Quem };
    }

    private readonly object lk = new();
    private readonly Dictionary<string, Pergunta> itens = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps an id to the status and text set locally, plus the time until which that local value
    /// wins over the server's.
    /// </summary>
    private readonly Dictionary<string, (string status, string? texto, DateTime ate)> pendente = new(StringComparer.Ordinal);
    private long seq;
    private long versao;
    public long Versao => Interlocked.Read(ref versao);

    /// <summary>Avisa que algo mudou.</summary>
    public event Action? Novidade;

    public static bool EstadoValido(string? s) => s != null && Array.Exists(Estados, x => x == s);

    public static string Limpar(string? s, int max)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        // Removes control characters except '\n', then trims, then cuts. For example, "  hi\t\n"
        // becomes "hi", and "abcdef" with max 3 becomes "abc".
        var t = new string((s ?? "").Where(c => c == '\n' || !char.IsControl(c)).ToArray()).Trim();
        return t.Length <= max ? t : t[..max];
    }

    private void Mexeu()
    {
        Interlocked.Increment(ref versao);
        // Subscriber exceptions are swallowed because the state has already changed by this point.
        try { Novidade?.Invoke(); } catch { }
    }

    /// <summary>Entra uma pergunta. Com id igual devolve a mesma.</summary>
    public Pergunta? Adicionar(string texto, string nome, string origem, string? id = null, bool remota = false, string? status = null, long at = 0)
    {
        var t = Limpar(texto, MaxTexto);
        if (t.Length == 0) return null;
        if (!Array.Exists(Origens, o => o == origem)) origem = "operador";
        Pergunta p;
        lock (lk)
        {
            // A repeated id returns the stored question unchanged and raises no event.
            if (id != null && itens.TryGetValue(id, out var igual)) return igual;
            if (itens.Count >= MaxItens)
            {
                // Cheio: descarta a mais antiga já fechada. Sem ela, não entra, nunca atropela nenhuma viva.
                var velha = itens.Values.Where(x => x.Status is "respondida" or "descartada").OrderBy(x => x.At).FirstOrDefault();
                if (velha == null) return null;
                itens.Remove(velha.Id);
            }
            var agora = Agora;
            // Generated ids are "l" + hex milliseconds + hex sequence; for example, agora 255 with
            // seq 1 gives "lff1".
            p = new Pergunta { Id = id ?? "l" + agora.ToString("x") + Interlocked.Increment(ref seq).ToString("x"), Texto = t,
                Nome = Limpar(nome, MaxNome), Origem = origem,
                At = at > 0 ? at : agora, MudouAt = agora, Remota = remota,
                Status = EstadoValido(status) ? status! : (Moderacao ? "nova" : "aprovada") };
            itens[p.Id] = p;
        }
        Mexeu();
        return p;
    }

    /// <summary>Muda estado e/ou texto. Em pergunta remota a mudança fica pendente por 15 s, à espera do servidor.</summary>
    public bool Mudar(string id, string status, string? texto = null, string quem = "")
    {
        if (id == null || !EstadoValido(status)) return false;
        Pergunta p;
        lock (lk)
        {
            if (!itens.TryGetValue(id, out p!)) return false;
            var t = texto == null ? null : Limpar(texto, MaxTexto);
            // Text changes only when the cleaned value is non-empty and different, and only then
            // does EditadaAt move.
            if (t != null && t.Length > 0 && t != p.Texto) { p.Texto = t; p.EditadaAt = Agora; }
            // Status, MudouAt and Quem are always written, even when the status is unchanged.
            p.Status = status; p.MudouAt = Agora; p.Quem = Limpar(quem, MaxNome);
            // Only remote questions get a pending entry; it expires 15 s after Relogio's current
            // value.
            if (p.Remota) pendente[id] = (status, t, Relogio().AddSeconds(15));
        }
        // Mudado runs before Novidade, and both run outside the lock.
        try { Mudado?.Invoke(p); } catch { }
        Mexeu();
        return true;
    }

    /// <summary>Estado confirmado pelo servidor: deixa de estar pendente.</summary>
    public void Confirmado(string id) { lock (lk) pendente.Remove(id); }

    /// <summary>Entra o que veio da rede. Idempotente: o id é a chave.</summary>
    public int Mesclar(JsonElement perguntas)
    {
        if (perguntas.ValueKind != JsonValueKind.Array) return 0;
        var novas = 0;
        var mexeu = false;
        lock (lk)
        {
            var agora = Relogio();
            foreach (var q in perguntas.EnumerateArray())
            {
                if (q.ValueKind != JsonValueKind.Object) continue;
                var id = S(q, "id");
                // Ids that are missing, empty or longer than 80 characters are ignored.
                if (id.Length is 0 or > 80) continue;
                // A missing or unknown status is treated as "nova".
                var status = S(q, "status"); if (!EstadoValido(status)) status = "nova";
                var texto = Limpar(S(q, "texto"), MaxTexto);
                var editada = L(q, "editada_at");
                if (itens.TryGetValue(id, out var exist))
                {
                    if (pendente.TryGetValue(id, out var pend))
                    {
                        // While the entry has not expired and the server still shows a different
                        // status, the server entry is skipped entirely. For example, after Mudar
                        // to "palco" at 0 s, a server "nova" is ignored at 5 s and applied at 16
                        // s.
                        if (pend.ate >= agora && pend.status != status) continue; // ainda não confirmou: vale o local
                        pendente.Remove(id);
                    }
                    if (exist.Status != status) { exist.Status = status; exist.MudouAt = Agora; mexeu = true; }
                    // Empty server text never erases local text; EditadaAt takes the server's
                    // editada_at when it is positive.
                    if (texto.Length > 0 && texto != exist.Texto) { exist.Texto = texto; exist.EditadaAt = editada > 0 ? editada : Agora; mexeu = true; }
                    continue;
                }
                // Unknown ids without text are not added.
                if (texto.Length == 0) continue;
                var origem = S(q, "origem"); if (!Array.Exists(Origens, o => o == origem)) origem = "web";
                if (itens.Count >= MaxItens) continue; // fila cheia: a nova não entra
                itens[id] = new Pergunta { Id = id, Texto = texto, Nome = Limpar(S(q, "nome"), MaxNome), Origem = origem, Status = status,
                    At = L(q, "at") is var at and > 0 ? at : Agora, EditadaAt = editada, MudouAt = Agora, Remota = true };
                novas++;
                mexeu = true;
            }
        }
        if (mexeu) Mexeu();
        // Counts only inserted questions; updates to existing ones still raise Novidade.
        return novas;
    }

    /// <summary>Disparado após cada mudança feita por Mudar.</summary>
    public event Action<Pergunta>? Mudado;

    /// <summary>
    /// Returns the stored instance, not a copy.
    /// </summary>
    public Pergunta? Achar(string id) { lock (lk) return itens.TryGetValue(id, out var p) ? p : null; }
    public List<Pergunta> Lista() { lock (lk) return itens.Values.OrderBy(x => x.At).ToList(); }
    /// <summary>Limpa tudo.</summary>
    public void Limpar() { lock (lk) { itens.Clear(); pendente.Clear(); } Mexeu(); }
    public int Conta(string status) { lock (lk) return itens.Values.Count(x => x.Status == status); }

    /// <summary>Contagem por estado numa só travada.</summary>
    public object Contagem()
    {
        // Reads itens without taking the lock itself; it is called only inside the lock on the
        // next line.
        int C(string s) => itens.Values.Count(x => x.Status == s);
        lock (lk) return new { nova = C("nova"), aprovada = C("aprovada"), palco = C("palco"), telao = C("telao"), respondida = C("respondida"), descartada = C("descartada"), total = itens.Count };
    }

    public object[] Json(bool comDescartadas = true)
    {
        // With comDescartadas false, "descartada" questions are left out.
        lock (lk) return itens.Values.Where(x => comDescartadas || x.Status != "descartada").OrderBy(x => x.At).Select(x => x.Json()).ToArray();
    }

    private static string S(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
    private static long L(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : 0;
}
