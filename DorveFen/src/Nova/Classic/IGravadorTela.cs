namespace DorveFen.Nova.Classic;

/// <summary>Quem sabe transformar um .scr nos passos de escrita de um modelo de processadora.</summary>
public interface IGravadorTela
{
    string Nome { get; }
    /// <summary>De onde veio a sequência (captura, documento).</summary>
    string Fonte { get; }
    bool Confirmado { get; }
    bool Experimental { get; }
    bool Atende(ModeloClassico m);
    IReadOnlyList<PassoEscrita> Montar(byte[] scr, ModeloClassico m);
}
