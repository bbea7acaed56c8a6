namespace DorveFen;

/// <summary>Entradas de áudio de onde sai o LTC: lista as entradas e abre uma delas num canal.</summary>
public interface IPlacaAudio
{
    IReadOnlyList<TcDispositivo> Listar();

    /// <summary>A fonte aberta, ou null com o motivo em <c>erro</c>.</summary>
    (IFonteAudio? fonte, string erro) Abrir(string id, int canal);
}

/// <summary>Uma entrada de áudio aberta: entrega blocos mono (o array é reaproveitado entre as chamadas;
/// vale até o tamanho passado junto).</summary>
public interface IFonteAudio : IDisposable
{
    int TaxaAmostragem { get; }

    void Iniciar(Action<float[], int> aoBloco);
}

/// <summary>Portas MIDI de onde sai o MTC: lista as portas e abre uma delas.</summary>
public interface IPlacaMidi
{
    IReadOnlyList<TcDispositivo> Listar();

    /// <summary>A fonte aberta, ou null com o motivo em <c>erro</c>.</summary>
    (IFonteMidi? fonte, string erro) Abrir(string id);
}

/// <summary>Uma porta MIDI aberta: entrega cada mensagem com o seu tempo em segundos, contado de
/// quando a porta foi aberta.</summary>
public interface IFonteMidi : IDisposable
{
    void Iniciar(Action<byte[], double> aoMensagem);
}
