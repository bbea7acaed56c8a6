namespace DorveFen.Motor;

/// <summary>O cofre de um vídeo do Banco não abre: sem a chave, ou um bloco que não confere com o selo.</summary>
internal sealed class CofreException(string mensagem) : Exception(mensagem);
