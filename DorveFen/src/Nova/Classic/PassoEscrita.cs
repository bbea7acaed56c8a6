namespace DorveFen.Nova.Classic;

/// <summary>Uma escrita da sequência: destino, endereço, dados e o que ela faz.
/// <paramref name="Conferir"/> lê de volta depois de escrever; <paramref name="BytesConferir"/>
/// limita quantos bytes do começo são conferidos (0 = nenhum); <paramref name="TodasProcessadoras"/>
/// manda para todas as processadoras da cascata (destino 255).</summary>
public sealed record PassoEscrita(TipoDestino Tipo, byte Porta, ushort Receptora, uint Endereco, byte[] Dados,
    string Oque, bool Conferir = false, bool TodasProcessadoras = false, int? BytesConferir = null);
