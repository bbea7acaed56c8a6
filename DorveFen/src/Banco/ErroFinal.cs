namespace DorveFen.Banco;

/// <summary>Falha que não adianta tentar de novo; o código dela (sem_chave, sha256, espaco...) vai na mensagem.</summary>
public sealed class ErroFinal(string codigo) : Exception(codigo);
