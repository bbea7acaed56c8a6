namespace DorveFen;

/// <summary>
/// Um quadro DMX recebido: protocolo ("artnet" ou "sacn"), universo, os canais a partir do 1,
/// quem mandou (o CID no sACN; "" no Art-Net), prioridade e sequência (-1 = sem sequência).
/// </summary>
public sealed record DmxQuadro(string Protocolo, int Universo, byte[] Dados, string Fonte, int Prioridade, int Sequencia);

/// <summary>Um intervalo de valores do canal que vale uma coisa.</summary>
public sealed record DmxZona(int De, int Ate, string Acao, string ArgJson, bool Perigo, string Nome, bool Confirma = false)
{
    /// <summary>Só dispara depois de o canal Confirma subir.</summary>
    public bool ExigeConfirma => Perigo || Confirma;
}

/// <summary>
/// O mapeamento, canal por canal, dos valores DMX para as ações da Mesa.
/// </summary>
public static class DmxPerfil
{
    /// <summary>
    /// Channel numbers count from the start address. DmxMotor sizes its arrays Canais + 1 so that
    /// the index equals the channel number, and slot 0 is never used.
    /// </summary>
    public const int Canais = 12;

    // 1..12, como o painel chama.
    public const int CanalComando = 1, CanalConfirma = 2, CanalCena = 3, CanalRoteiro = 4,
        CanalItem = 5, CanalItemAr = 6, CanalVideo = 7, CanalVideoPv = 8, CanalAuto = 9,
        ConfirmaMin = 200, MaxCena = 12, MaxRoteiro = 80, MaxItem = 11, MaxVideo = 60;

    /// <summary>
    /// Each band covers ten values. Z(60, ...) spans 60..69, and a value that falls between bands
    /// matches no zone. On Comando, take and cut need the Confirma channel but only the short
    /// stability window. The Perigo zones (panic, seg) need both the Confirma channel and the 1 s
    /// window.
    /// </summary>
    private static DmxZona Z(int de, string acao, string arg, bool perigo, string nome, bool confirma = false)
        => new(de, de + 9, acao, arg, perigo, nome, confirma);

    /// <summary>A chave para esse VALOR (0..255) no canal. Fora de banda vira -1.</summary>
    public static int Chave(int canal, int valor)
    {
        // The key means different things by channel. For Comando and Auto it is the position in
        // the zone array. For the others it is the channel value itself, counted from 1. A value
        // of 0 always gives -1.
        switch (canal)
        {
            // On Comando, the values 0..9, 110..159 and 240..255 give -1.
            case CanalComando: return Achar(Comando, valor);
            // Auto answers 1..9 with its first zone. Values 0 and 60..255 give -1.
            case CanalAuto:    return Achar(Auto, valor);
            case CanalCena:    return valor is >= 1 and <= MaxCena ? valor : -1;
            case CanalRoteiro: return valor is >= 1 and <= MaxRoteiro ? valor : -1;
            case CanalItem:
            case CanalItemAr:  return valor is >= 1 and <= MaxItem ? valor : -1;
            case CanalVideo:
            case CanalVideoPv: return valor is >= 1 and <= MaxVideo ? valor : -1;
            default: return -1;
        }
    }

    /// <summary>
    /// This returns the array position, not the value, so Zona must index the same array for the
    /// same channel.
    /// </summary>
    private static int Achar(DmxZona[] zs, int v)
    {
        for (int i = 0; i < zs.Length; i++)
            if (v >= zs[i].De && v <= zs[i].Ate) return i;
        return -1;
    }

    /// <summary>
    /// Only Comando and Auto have zone records. For every other channel this returns null, which
    /// Avaliar treats as not dangerous and not needing confirmation.
    /// </summary>
    public static DmxZona? Zona(int canal, int chave)
    {
        if (canal == CanalComando && chave >= 0 && chave < Comando.Length) return Comando[chave];
        if (canal == CanalAuto && chave >= 0 && chave < Auto.Length) return Auto[chave];
        return null;
    }

    /// <summary>
    /// The numbering matches Canais: 10..12 exist but are reserved, and anything outside 1..12 is
    /// "?".
    /// </summary>
    public static string NomeCanal(int c) => c switch
    {
        1 => "Comando", 2 => "Confirma", 3 => "Cena", 4 => "Roteiro", 5 => "Item na prévia/ar",
        6 => "Item no ar agora", 7 => "Vídeo", 8 => "Vídeo na prévia", 9 => "Duração do AUTO",
        _ => c is >= 10 and <= Canais ? "Reservado" : "?",
    };

    /// <summary>A lista de itens quando a Mesa não publicou a dela.</summary>
    public static readonly string[] ItensPadrao =
        { "crono", "comeca", "relogio", "intervalo", "voltamos", "patro", "tarja", "msg", "logo", "qr", "rodape" };

    /// <summary>CANAL 1 — ações em faixas de 10 valores.</summary>
    public static readonly DmxZona[] Comando =
    {
        Z(10, "take", "null", false, "Mandar ao ar", true),
        Z(20, "cut", "null", false, "Corte", true),
        Z(30, "clearPv", "null", false, "Limpar a prévia", false),
        Z(40, "studio", "null", false, "Modo estúdio", false),
        Z(50, "next", "null", false, "Próximo palestrante", false),
        Z(60, "crono", "{\"a\":\"toggle\"}", false, "Cronômetro: iniciar/pausar", false),
        Z(70, "crono", "{\"a\":\"plus\"}", false, "Cronômetro: +1 min", false),
        Z(80, "crono", "{\"a\":\"minus\"}", false, "Cronômetro: −1 min", false),
        Z(90, "crono", "{\"a\":\"plus5\"}", false, "Cronômetro: +5 min", false),
        Z(100, "crono", "{\"a\":\"reset\"}", false, "Cronômetro: zerar", false),
        Z(160, "panic", "null", true, "TIRAR TUDO DO AR", false),
        Z(170, "seg", "{\"a\":\"on\"}", true, "Segurança do motor: ligar", false),
        Z(180, "seg", "{\"a\":\"off\"}", true, "Segurança do motor: desligar", false),
        Z(190, "palcoClear", "null", false, "Tirar a mensagem do palco", false),
        Z(200, "tvOff", "null", false, "Tirar a mensagem do telão", false),
        Z(210, "plProx", "null", false, "Próxima pergunta da plateia", false),
        Z(220, "plPalcoOff", "null", false, "Perguntas do palco: respondidas", false),
        Z(230, "tvMsg", "{\"texto\":\"\"}", false, "Mensagem do telão (a da mesa)", false),
    };

    /// <summary>CANAL 9 — o AUTO da Mesa. Bandas de 10 no mesmo formato do comando.</summary>
    public static readonly DmxZona[] Auto =
    {
        new(1, 9, "trans", "{\"s\":\"x\"}", false, "AUTO: como está na camada"),
        Z(10, "trans", "{\"s\":\"0\"}", false, "AUTO: na hora"),
        Z(20, "trans", "{\"s\":\"0.3\"}", false, "AUTO: 0,3 s"),
        Z(30, "trans", "{\"s\":\"0.5\"}", false, "AUTO: 0,5 s"),
        Z(40, "trans", "{\"s\":\"1\"}", false, "AUTO: 1 s"),
        Z(50, "trans", "{\"s\":\"2\"}", false, "AUTO: 2 s"),
    };

    /// <summary>Canais cuja MUDANÇA estável dispara ação. 2 (Confirma) é condição, 10–12 ficam parados.</summary>
    public static readonly int[] Gatilhos = { CanalComando, CanalCena, CanalRoteiro, CanalItem, CanalItemAr, CanalVideo, CanalVideoPv, CanalAuto };
}
