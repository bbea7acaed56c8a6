namespace DorveFen.Nova.Classic;

/// <summary>Falha na conversa com a processadora. <see cref="Motivo"/> diz o que houve com o
/// caminho: ocupada, recusou, fechou, caiu, tempo, sem-conexao (vazio: resposta errada).</summary>
public sealed class ErroClassico : Exception
{
    public string Motivo { get; }

    public ErroClassico(string msg) : this(msg, null, "") { }

    public ErroClassico(string msg, Exception? inner, string motivo) : base(msg, inner) => Motivo = motivo;
}
