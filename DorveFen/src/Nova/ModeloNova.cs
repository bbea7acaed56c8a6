namespace DorveFen.Nova;

// Modelo de aparelho do catálogo: id, nome, linha, portas, catálogo e se é suportado.
public sealed record ModeloNova(ushort Id, string Nome, string Linha, int Portas, string Catalogo, bool Suportado);
