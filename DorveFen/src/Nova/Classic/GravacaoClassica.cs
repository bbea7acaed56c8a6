namespace DorveFen.Nova.Classic;

/// <summary>
/// A gravação na memória da VX1000 clássica, como o "Save" do NovaLCT: grava a placa de envio
/// (0x01000001) e depois as receptoras (0x01000011, para todas). Só estes passos gravam, e cada
/// gravação fica registrada em arquivo.
/// </summary>
public static class GravacaoClassica
{
    /// <summary>Espera antes da primeira sonda às receptoras depois de gravar.</summary>
    public static int EsperaInicialMs = 2000;
    /// <summary>Pausa entre uma sonda e a seguinte.</summary>
    public static int EsperaPassoMs = 500;
    /// <summary>Quanto esperar, no máximo, as receptoras voltarem a responder.</summary>
    public static int EsperaMaxMs = 30000;

    /// <summary>O registro das gravações e operações, ao lado dos backups.</summary>
    public static string ArquivoRegistro => Path.Combine(ProcessadorClassico.PastaBackup, "registro-classica.txt");

    public static IEnumerable<PassoEscrita> Passos()
    {
        yield return new PassoEscrita(TipoDestino.Processadora, 0, 0, 0x01000001, [0x01],
            "gravar na placa de envio (Save)", false, true);
        yield return new PassoEscrita(TipoDestino.Receptora, Pacote55AA.TodasPortas, Pacote55AA.TodasReceptoras, 0x01000011, [0x01],
            "gravar nas receptoras (flash)", false, true);
    }

    /// <summary>Se o passo é um dos da lista fixa, byte a byte.</summary>
    public static bool EhPassoDeGravar(PassoEscrita p) =>
        Passos().Any(g => g.Tipo == p.Tipo && g.Porta == p.Porta && g.Receptora == p.Receptora &&
                          g.Endereco == p.Endereco && g.Dados.AsSpan().SequenceEqual(p.Dados) &&
                          g.TodasProcessadoras == p.TodasProcessadoras);

    /// <summary>Acrescenta uma linha ao registro; avisa no log quando o arquivo é criado.</summary>
    public static void Registrar(string arq, string linha, Action<string> log)
    {
        var novo = !File.Exists(arq);
        var pasta = Path.GetDirectoryName(arq);
        if (!string.IsNullOrEmpty(pasta)) Directory.CreateDirectory(pasta);
        lock (typeof(GravacaoClassica)) File.AppendAllText(arq, linha + Environment.NewLine);
        if (novo) log("classica: registro das operações em " + arq);
    }
}
