using System.Text.Json;

namespace DorveFen;

/// <summary>
/// Confere se uma deixa pertence ao evento que a Mesa está publicando e,
/// se pertencer, traduz a mensagem e enfileira a ação.
/// </summary>
public sealed class EntregaMesa
{
    private readonly Func<string> lerEstado;
    private readonly Action<string, string, string, string> enfileirar;

    public const string MotivoOutroEvento = "deixa de outro evento";
    public const string MotivoSemEvento = "a Mesa não publicou o evento atual";
    public const string MotivoSemDono = "lista sem evento dono";

    public EntregaMesa(Func<string> lerEstado, Action<string, string, string, string> enfileirar)
    {
        this.lerEstado = lerEstado;
        this.enfileirar = enfileirar;
    }

    /// <summary>
    /// Reads the state again on every access, so the count follows the latest published state.
    /// </summary>
    public int Acoes => Osc.CatalogoDoEstado(lerEstado()).Count;

    /// <summary>Os três motivos de recusa por evento.</summary>
    public static bool EhRecusaDeEvento(string motivo)
        => motivo == MotivoOutroEvento || motivo == MotivoSemEvento || motivo == MotivoSemDono;

    /// <summary>O evento que a Mesa tá publicando agora (evId do estado).
    /// Vazio quando a Mesa não publicou ou o estado não é JSON válido.</summary>
    public string EventoAtual()
    {
        try
        {
            // A blank or whitespace state is parsed as an empty object, which gives "".
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(lerEstado()) ? "{}" : lerEstado());
            return doc.RootElement.TryGetProperty("evId", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        }
        catch (JsonException) { return ""; }
    }

    /// <summary>null libera a entrega; string é o motivo da recusa.</summary>
    public string Conferir(string dono)
    {
        // Checks run in this order: no owner, then no published event, then a different event.
        if (string.IsNullOrEmpty(dono)) return MotivoSemDono;
        var cid = EventoAtual();
        if (cid.Length == 0) return MotivoSemEvento;
        // Casa só o evento exato (comparação ordinal).
        if (!string.Equals(cid, dono, StringComparison.Ordinal)) return MotivoOutroEvento;
        return null;
    }

    /// <summary>Confere o dono, traduz a mensagem pelo catálogo do estado e
    /// enfileira a ação. Ação perigosa ou proibida é recusada.</summary>
    public string Enviar(Osc.Mensagem m, string origem, string dono, out string acaoId)
    {
        acaoId = "";
        var motivo = Conferir(dono);
        if (motivo != null) return motivo;
        var t = Osc.Traduzir(m, Osc.CatalogoDoEstado(lerEstado()), out var recusa);
        if (t == null) return recusa;
        // This check runs after translation, so a dangerous or forbidden action is refused even
        // when the event matches.
        if (t.Perigo || TcCsv.Proibidas.Contains(t.Acao)) return "ação perigosa não dispara por timecode nem por agenda";
        // acaoId is set only after queuing. Every refusal leaves it as "".
        enfileirar(t.Acao, t.ArgJson, origem, dono);
        acaoId = t.Acao;
        return null;
    }
}
