namespace DorveFen.Banco;

/// <summary>
/// Um vídeo do nosso banco na máquina do cliente: arquivo + de onde é + o que prova que é o certo.
/// </summary>
public sealed class ItemLocal
{
    public string Arquivo { get; set; } = "";       // nome no disco (sem caminho — o banco decide onde mora)
    public string Nome { get; set; } = "";          // o título do vídeo
    public long Tamanho { get; set; }
    public string Sha256 { get; set; } = "";
    public long BaixadoEm { get; set; }
    /// <summary>
    /// CofreArquivo.Estado can also return "corrompido" and "nao_existe", which are not listed
    /// here.
    /// </summary>
    public string Estado { get; set; } = "aberto";  // "aberto" | "trancado" | "misto"
    public CofreInfo? Cofre { get; set; }           // as regiões pra cifrar e conferir sem precisar do original
}
