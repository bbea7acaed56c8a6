namespace DorveFen.Nova.Pro;

/// <summary>
/// Endereço de uma linha do Pro. O prefixo padrão (`/unico/v1/`) é o do REST legado.
/// </summary>
public sealed record RotaPro(string Proto, string Host, int Porta, string Prefixo = "/unico/v1/",
    string? ProxyHost = null, int ProxyPorta = 0)
{
    /// <summary>De onde o DorveFen fala — direto na linha, ou pelo UCenter quando o acesso remoto está ligado.</summary>
    public string Base => ProxyHost != null
        ? $"http://{ProxyHost}:{ProxyPorta}/unico/v1/" : $"{Proto}://{Host}:{Porta}{Prefixo}";
    /// <summary>
    /// This is always the line's own host and port. When a proxy is set, Base uses plain http with
    /// a fixed prefix instead.
    /// </summary>
    public string Endereco => $"{Host}:{Porta}";
    public override string ToString() => ProxyHost != null
        ? $"{Proto}://{Host}:{Porta} via UCenter {ProxyHost}:{ProxyPorta}" : $"{Proto}://{Host}:{Porta}{Prefixo}";
}
