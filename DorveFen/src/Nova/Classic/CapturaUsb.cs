/*
 * Parses a USB capture file into per-device 55 AA request/response pairs and turns them into a
 * summary object or a text report. Pacotes recognises pcap or pcapng and splits the file into
 * (time, linktype, bytes) packets. Bulk keeps only USBPcap bulk transfers that carry data.
 * Analisar feeds those bytes into one buffer per bus, device and direction, and cuts the buffers
 * into 55 AA frames. It then pairs each response with its pending request by route and sequence
 * number. Resumo and Relatorio only read the resulting Analise, so Analisar must run first.
 */
using System.Buffers.Binary;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Lê um arquivo de captura de USB — .pcap (tcpdump do USBPcap) ou .pcapng (Wireshark)
/// — extrai as transferências bulk dos aparelhos NovaStar, junta os 55 AA e monta a
/// referência da conversa: a ordem dos comandos e o valor de cada registrador.
/// </summary>
public static class CapturaUsb
{
    /// <summary>Linktype do pcap para captura USB do Windows (USBPcap). Cabeçalho 27 bytes.</summary>
    public const int LinktypeUsbPcap = 249;

    /// <summary>
    /// One bulk payload from the USBPcap header: Entrada is true for an IN endpoint (bit 0x80 set),
    /// and Dados holds only the bytes after that header.
    /// </summary>
    public sealed record Transferencia(
        double Tempo, ushort Barramento, ushort Aparelho, byte Endpoint, bool Entrada, byte[] Dados);

    /// <summary>
    /// Aparelho is the "bus.device" route string. Resposta stays null until Analisar pairs a
    /// response with this request.
    /// </summary>
    public sealed record Transacao(double Tempo, string Aparelho, Quadro55AA Pedido, Quadro55AA? Resposta);

    /// <summary>
    /// Escritas and Leituras filter Transacoes by the request operation again on every enumeration,
    /// so each Count() walks the whole list.
    /// </summary>
    public sealed record Analise(
        string Formato, int Pacotes, int TransferenciasBulk,
        List<Transacao> Transacoes, List<string> Avisos)
    {
        public IEnumerable<Transacao> Escritas => Transacoes.Where(t => t.Pedido.Operacao == Pacote55AA.OpEscrever);
        public IEnumerable<Transacao> Leituras => Transacoes.Where(t => t.Pedido.Operacao == Pacote55AA.OpLer);
    }

    /// <summary>
    /// Thrown by Pacotes and Pcapng when the file is too short, has an unknown magic number or has
    /// a bad section header.
    /// </summary>
    public sealed class ErroCaptura : Exception { public ErroCaptura(string m) : base(m) { } }

    // ------------------------------------------------------------------ pcap

    /// <summary>
    /// Decompõe o arquivo em pacotes (tempo, linktype, dados). Aceita pcapng e pcap
    /// (com ou sem troca de endianess).
    /// </summary>
    public static List<(double tempo, int link, byte[] dados)> Pacotes(byte[] a, out string formato)
    {
        // 24 bytes is the size of the classic pcap global header, so both the magic read and
        // Pcap's header fields stay inside the array.
        if (a.Length < 24) throw new ErroCaptura("Arquivo pequeno demais para ser uma captura.");
        uint magico = BinaryPrimitives.ReadUInt32LittleEndian(a);

        // 0x0A0D0D0A is the pcapng Section Header Block type. Its bytes are symmetric, so it reads
        // the same in either byte order.
        if (magico == 0x0A0D0D0A) { formato = "pcapng"; return Pcapng(a); }
        if (magico is 0xA1B2C3D4 or 0xD4C3B2A1 or 0xA1B23C4D or 0x4D3CB2A1) { formato = "pcap"; return Pcap(a); }
        throw new ErroCaptura("Não é um arquivo de captura (.pcapng ou .pcap). " +
            "Salve pelo Wireshark/USBPcap em pcapng.");
    }

    /// <summary>
    /// Reads the 24-byte global header and then 16-byte record headers (seconds, fraction, captured
    /// length, original length). Every packet gets the file's single linktype.
    /// </summary>
    private static List<(double, int, byte[])> Pcap(byte[] a)
    {
        // Ordem dos bytes do arquivo: magic 0xA1B2C3D4 = little-endian.
        uint magico = BinaryPrimitives.ReadUInt32LittleEndian(a);
        // Byte-swapped magics mean the file was written big-endian, so U32 reads every later field
        // big-endian.
        bool trocado = magico is 0xD4C3B2A1 or 0x4D3CB2A1;
        uint U32(int o) => trocado
            ? BinaryPrimitives.ReadUInt32BigEndian(a.AsSpan(o))
            : BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(o));
        // The 0xA1B23C4D magic and its swapped form mark nanosecond fractions. The other magics
        // mean microseconds.
        bool fraçãoEmNanos = magico is 0xA1B23C4D or 0x4D3CB2A1;
        // Linktype is at offset 20. The mask keeps its low 28 bits and drops the upper flag bits.
        int linkGlobal = (int)U32(20) & 0x0FFFFFFF;

        var lista = new List<(double, int, byte[])>();
        int p = 24;
        while (p + 16 <= a.Length)
        {
            uint seg = U32(p), fracao = U32(p + 4);
            int incl = (int)U32(p + 8);
            // A record whose data runs past the end of the array stops the scan. Packets already
            // read are kept.
            if (incl < 0 || p + 16 + incl > a.Length) break; // truncado no fim
            // Example: seg = 10 and fracao = 500000 in a microsecond file give 10.5 seconds.
            double tempo = seg + fracao / (fraçãoEmNanos ? 1e9 : 1e6);
            lista.Add((tempo, linkGlobal, a.AsSpan(p + 16, incl).ToArray()));
            p += 16 + incl;
        }
        return lista;
    }

    /// <summary>
    /// Walks the blocks in order, each one starting with type and total length. Interface blocks
    /// must come before the packet blocks that refer to them by index. A block of an unknown type
    /// is skipped by its length.
    /// </summary>
    private static List<(double, int, byte[])> Pcapng(byte[] a)
    {
        var lista = new List<(double, int, byte[])>();
        var interfaces = new List<(int link, double resolução, int snaplen)>();
        bool trocado = false;

        uint U32(int o) => trocado
            ? BinaryPrimitives.ReadUInt32BigEndian(a.AsSpan(o))
            : BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(o));
        ushort U16(int o) => trocado
            ? BinaryPrimitives.ReadUInt16BigEndian(a.AsSpan(o))
            : BinaryPrimitives.ReadUInt16LittleEndian(a.AsSpan(o));

        int p = 0;
        while (p + 12 <= a.Length)
        {
            // The type is first read little-endian so the symmetric section header type can be
            // recognised before the section's byte order is known.
            uint tipo = BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(p));
            if (tipo == 0x0A0D0D0A)
            {
                uint magico = BinaryPrimitives.ReadUInt32LittleEndian(a.AsSpan(p + 8));
                // The byte-order magic sits 8 bytes into the section header. Its swapped form sets
                // trocado for every later block of this section.
                trocado = magico == 0x4D3C2B1A;
                if (!trocado && magico != 0x1A2B3C4D)
                    throw new ErroCaptura("pcapng com cabeçalho de seção inválido.");
                interfaces.Clear();                    // cada seção traz suas interfaces
            }
            else
            {
                tipo = U32(p);
            }
            int tamanho = (int)U32(p + 4);
            // 12 bytes is the smallest block (type, length, trailing length). A shorter or
            // overrunning length ends the parse and keeps what was read.
            if (tamanho < 12 || p + tamanho > a.Length) break;
            int corpo = p + 8;

            switch (tipo)
            {
                case 1: // Interface Description Block
                {
                    int link = U16(corpo);
                    int snap = (int)U32(corpo + 4);
                    double res = 1e-6;
                    int o = corpo + 8;
                    // Options run up to the trailing 4-byte length copy. Option code 0 ends them
                    // early.
                    while (o + 4 <= p + tamanho - 4)
                    {
                        int op = U16(o), len = U16(o + 2);
                        if (op == 0) break;
                        if (op == 9 && len >= 1)
                        {
                            byte v = a[o + 4];
                            // Option 9 sets the timestamp resolution: with the high bit set, v =
                            // 0x8A gives 2^-10. Without it, v = 9 gives 10^-9. Without the option
                            // the default is 1e-6.
                            res = (v & 0x80) != 0 ? Math.Pow(2, -(v & 0x7F)) : Math.Pow(10, -v);
                        }
                        // Option values are padded to 4 bytes. For example, len = 1 advances 4 + 4
                        // = 8 bytes.
                        o += 4 + ((len + 3) & ~3);
                    }
                    interfaces.Add((link, res, snap));
                    break;
                }
                case 6: // Enhanced Packet Block
                {
                    int id = (int)U32(corpo);
                    // The 64-bit timestamp is stored high word first. Example: ts =
                    // 1,700,000,000,000,000 at 1e-6 gives 1.7e9 seconds.
                    ulong ts = ((ulong)U32(corpo + 4) << 32) | U32(corpo + 8);
                    int capt = (int)U32(corpo + 12);
                    // An unknown interface id or captured data overrunning the block drops only
                    // this packet.
                    if (id >= interfaces.Count || corpo + 20 + capt > p + tamanho) break;
                    var iface = interfaces[id];
                    lista.Add((ts * iface.resolução, iface.link, a.AsSpan(corpo + 20, capt).ToArray()));
                    break;
                }
                case 3: // Simple Packet Block — sem timestamp; assume a primeira interface
                {
                    if (interfaces.Count == 0) break;
                    int origLen = (int)U32(corpo);
                    // 16 bytes are the block header (8), the original-length field (4) and the
                    // trailing length (4). The rest of the block is data, capped by the original
                    // length and the first interface's snaplen.
                    int capt = Math.Min(origLen, Math.Max(0, tamanho - 16));
                    if (interfaces[0].snaplen > 0) capt = Math.Min(capt, interfaces[0].snaplen);
                    lista.Add((0, interfaces[0].link, a.AsSpan(corpo + 4, capt).ToArray()));
                    break;
                }
                case 2: // (Obsoleto) Packet Block
                {
                    // This block type stores the interface id as 16 bits, followed by a 16-bit
                    // drop count that the code does not read. The rest matches the Enhanced Packet
                    // Block layout.
                    int id = U16(corpo);
                    ulong ts = ((ulong)U32(corpo + 4) << 32) | U32(corpo + 8);
                    int capt = (int)U32(corpo + 12);
                    if (id < interfaces.Count && corpo + 20 + capt <= p + tamanho)
                    {
                        var iface = interfaces[id];
                        lista.Add((ts * iface.resolução, iface.link, a.AsSpan(corpo + 20, capt).ToArray()));
                    }
                    break;
                }
            }
            // Advancing by the declared length also skips block types not handled by the switch.
            p += tamanho;
        }
        return lista;
    }

    // ---------------------------------------------------------------- USB

    /// <summary>
    /// Filtra as transferências bulk com dados das capturas USBPcap
    /// (cabeçalho 27 bytes, tipo de transferência 3 = bulk).
    /// </summary>
    public static List<Transferencia> Bulk(IEnumerable<(double tempo, int link, byte[] dados)> pacotes, List<string> avisos)
    {
        // Reads the 27-byte USBPcap header: header length at 0, info at 16, bus at 17, device at
        // 19, endpoint at 21, transfer type at 22, data length at 23.
        var saida = new List<Transferencia>();
        // Wrong linktypes go into a set, so each one produces a single warning no matter how many
        // packets have it.
        var linkErrado = new HashSet<int>();
        foreach (var (tempo, link, dados) in pacotes)
        {
            if (link != LinktypeUsbPcap) { linkErrado.Add(link); continue; }
            if (dados.Length < 27) continue;
            int hlen = BinaryPrimitives.ReadUInt16LittleEndian(dados);
            // The declared header length may exceed 27. The payload starts at hlen, not at 27.
            if (hlen < 27 || hlen > dados.Length) continue;
            byte info = dados[16];
            ushort bus = BinaryPrimitives.ReadUInt16LittleEndian(dados.AsSpan(17));
            ushort aparelho = BinaryPrimitives.ReadUInt16LittleEndian(dados.AsSpan(19));
            byte endp = dados[21];
            byte funcao = dados[22];
            int corpo = (int)BinaryPrimitives.ReadUInt32LittleEndian(dados.AsSpan(23));
            if (funcao != 3 || corpo <= 0) continue;              // só bulk com dados
            bool entrada = (endp & 0x80) != 0;
            // Keeps an IN-endpoint record only when info bit 0 is 1, and an OUT record only when
            // it is 0. Example: endpoint 0x81 is kept only with info bit 0 set.
            if (entrada != ((info & 0x01) != 0)) continue;        // info confirma o sentido
            // The declared data length is clipped to the bytes actually captured, so a truncated
            // packet still yields its partial payload.
            corpo = Math.Min(corpo, dados.Length - hlen);
            saida.Add(new Transferencia(tempo, bus, aparelho, endp, entrada,
                dados.AsSpan(hlen, corpo).ToArray()));
        }
        foreach (int l in linkErrado)
            avisos.Add($"Pacotes de outro tipo (linktype {l}) ignorados: só capturas do USBPcap (linktype 249) são lidas.");
        return saida;
    }

    // ---------------------------------------------------------------- análise

    public static Analise Analisar(byte[] arquivo)
    {
        var avisos = new List<string>();
        var pacotes = Pacotes(arquivo, out string formato);
        var usb = Bulk(pacotes, avisos);

        // Fluxos por (barramento, aparelho, sentido): cada um acumula seus bytes até formar quadros 55 AA.
        var buffers = new Dictionary<(ushort, ushort, bool entrada), List<byte>>();
        // Key is route plus sequence number. A second request with the same sequence before any
        // response replaces the first, so a response pairs with the latest one.
        var pendentes = new Dictionary<(string aparelho, byte seq), (double tempo, Quadro55AA quadro)>();
        var transacoes = new List<Transacao>();
        int comandosLocais = 0, checksumRuins = 0;

        foreach (var t in usb)
        {
            // CBW "USBC" (envelope de armazenamento em massa) não é comando 55 AA.
            if (t.Dados.Length == EnvelopeUsb.TamanhoCbw && t.Dados[0] == 0x55 && t.Dados[1] == 0x53 &&
                t.Dados[2] == 0x42 && t.Dados[3] == 0x43)
            {
                comandosLocais++;
                continue;
            }

            // CSW de 13 bytes (status do envelope) também não é 55 AA.
            if (EnvelopeUsb.EhCsw(t.Dados) && t.Dados.Length == EnvelopeUsb.TamanhoCsw)
            {
                comandosLocais++;
                continue;
            }

            // Separate buffers per bus, device and direction keep requests and responses from
            // interleaving, and let a frame span several transfers.
            var chave = (t.Barramento, t.Aparelho, t.Entrada);
            if (!buffers.TryGetValue(chave, out var buf)) buffers[chave] = buf = new List<byte>();
            buf.AddRange(t.Dados);
            string rota = $"{t.Barramento}.{t.Aparelho}";

            while (buf.Count > 0)
            {
                var leitura = Pacote55AA.TentarLer(
                    System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buf), out var q, out int usados);
                // An incomplete frame waits for the next transfer of the same stream. The bytes
                // stay in buf.
                if (leitura == Pacote55AA.Leitura.Incompleto) break;
                // At least one byte is removed, so a result that consumed nothing still advances
                // and the loop cannot spin.
                buf.RemoveRange(0, Math.Max(1, usados));
                if (leitura == Pacote55AA.Leitura.ChecksumErrado) { checksumRuins++; continue; }
                if (leitura != Pacote55AA.Leitura.Completo) continue;

                if (!q.EhResposta)
                {
                    // Every request becomes a transaction right away. Requests that never get a
                    // response keep Resposta null and are counted in the warnings.
                    pendentes[(rota, q.Sequencia)] = (t.Tempo, q);
                    transacoes.Add(new Transacao(t.Tempo, rota, q, null));
                }
                else if (pendentes.Remove((rota, q.Sequencia), out var ped))
                {
                    // ReferenceEquals finds the exact transaction holding this request object. The
                    // record is immutable, so the with-copy replaces it in the list.
                    int i = transacoes.FindLastIndex(x => x.Aparelho == rota && ReferenceEquals(x.Pedido, ped.quadro));
                    if (i >= 0) transacoes[i] = transacoes[i] with { Resposta = q };
                }
            }
        }

        // These three warnings exclude each other and report the first stage that produced
        // nothing. The checksum and missing-response counts are added independently.
        if (pacotes.Count == 0) avisos.Add("A captura está vazia.");
        else if (usb.Count == 0)
            avisos.Add("Nenhuma transferência bulk USB com dados: confira se capturou o hub certo " +
                "(USBPcap1, 2…) com o NovaLCT conversando com a processadora.");
        else if (transacoes.Count == 0)
            avisos.Add("Há tráfego USB, mas nenhum pacote 55 AA: talvez seja outro aparelho no mesmo hub.");
        if (checksumRuins > 0) avisos.Add($"{checksumRuins} quadro(s) 55 AA com checksum errado foram descartados.");
        int semResposta = transacoes.Count(t => t.Resposta is null);
        if (semResposta > 0) avisos.Add($"{semResposta} pedido(s) sem resposta na captura.");

        return new Analise(formato, pacotes.Count, usb.Count, transacoes, avisos);
    }

    /// <summary>
    /// Nome legível do registrador pelo endereço e pelo tipo do quadro (1 = receptora).
    /// </summary>
    public static string NomeRegistrador(uint end, byte tipo)
    {
        // Type 1 frames use the receiver table. Any other type falls to the sender table below.
        if (tipo == 1)
            return end switch
            {
                0x02000001 => "brilho global (receptora)",
                0x02000100 => "preto (receptora)",
                0x02000101 => "padrão de teste (receptora)",
                0x02000102 => "congelar (receptora)",
                0x0A000000 => "temperatura (receptora)",
                0x0A000003 => "tensão (receptora)",
                0x01000011 => "GRAVAR NA RECEPTORA (flash)",
                _ when end >= 0x02000000 && end < 0x03000000 => "parâmetro da receptora",
                _ => "receptora",
            };

        // Arms are tried in order, so the exact addresses win over the wider ranges further down.
        return end switch
        {
            0x00000002 => "modelo (NSCardType)",
            0x00000016 => "número de série",
            0x14000000 => "nome do aparelho",
            0x00000006 or 0x00000007 => "tamanho do pacote",
            0x01000000 => "renumerar cascata",
            0x01000001 => "GRAVAR NA ENVIADORA (Save)",
            0x01000012 => "recalcular parâmetros",
            >= 0x02000024 and <= 0x0200002D => "resolução/recorte da entrada",
            0x02000017 or 0x02000019 => "área de controle",
            >= 0x02000050 and < 0x02000150 or >= 0x02010140 and < 0x02010200 => "área de porta",
            >= 0x02100000 and < 0x02110000 => "bloco de configuração de tela",
            >= 0x03100000 and < 0x03110000 => "quantidade de receptoras por porta",
            >= 0x03000000 and < 0x03100000 => $"posição das receptoras (porta {((end - 0x03000000) / 0x1000) + 1}, índice {(end % 0x1000) / 4})",
            >= 0x05000000 and < 0x06000000 => "software space (conteúdo do .scr)",
            >= 0x0A000000 and < 0x0B000000 => "monitoramento",
            >= 0x14000000 and < 0x15000000 => "nome do aparelho",
            _ => "desconhecido",
        };
    }

    /// <summary>
    /// Port and receiver are shown 1-based. 0xFF and 0xFFFF are shown as "*". Example: Porta 0,
    /// Receptora 3 gives "receptora P1/4".
    /// </summary>
    private static string Destino(Quadro55AA q)
    {
        if (q.Tipo == 1)
            return "receptora P" + (q.Porta == 0xFF ? "*" : $"{q.Porta + 1}") + "/" +
                   (q.Receptora == 0xFFFF ? "*" : $"{q.Receptora + 1}");
        return q.Destino == 0xFF ? "processadoras*" : $"processadora {q.Destino}";
    }

    /// <summary>Resumo da análise como objeto, para quem chama serializar.</summary>
    public static object Resumo(Analise a, int maxEscritas = 4000)
    {
        // Only the sequence list is capped at maxEscritas. The counts and blocks below still cover
        // every write.
        var escritas = a.Escritas.Take(maxEscritas).Select((t, i) => new
        {
            n = i + 1,
            tempo = Math.Round(t.Tempo, 4),
            aparelho = t.Aparelho,
            destino = Destino(t.Pedido),
            tipo = t.Pedido.Tipo,
            porta = t.Pedido.Porta,
            receptora = t.Pedido.Receptora,
            endereco = $"0x{t.Pedido.Endereco:X8}",
            nome = NomeRegistrador(t.Pedido.Endereco, t.Pedido.Tipo),
            bytes = t.Pedido.Dados.Length,
            dados = Pacote55AA.Hex(t.Pedido.Dados),
            ack = t.Resposta is null ? (int?)null : t.Resposta.Ack,
        }).ToList();

        var leituras = a.Leituras
            .GroupBy(t => (t.Pedido.Tipo, t.Pedido.Endereco))
            .Select(g => new
            {
                endereco = $"0x{g.Key.Endereco:X8}",
                tipo = g.Key.Tipo,
                nome = NomeRegistrador(g.Key.Endereco, g.Key.Tipo),
                vezes = g.Count(),
                bytes = g.First().Pedido.Comprimento,
            })
            .OrderBy(x => x.endereco).ToList();

        // Grouping by family merges all receiver-position names (one per port and index) into one
        // row.
        var porNome = a.Escritas
            .GroupBy(t => FamiliaDoRegistrador(NomeRegistrador(t.Pedido.Endereco, t.Pedido.Tipo)))
            .Select(g => new { nome = g.Key, escritas = g.Count(), bytes = g.Sum(t => t.Pedido.Dados.Length) })
            .OrderByDescending(x => x.escritas).ToList();

        return new
        {
            formato = a.Formato,
            pacotes = a.Pacotes,
            bulk = a.TransferenciasBulk,
            transacoes = a.Transacoes.Count,
            escritas = a.Escritas.Count(),
            leituras = a.Leituras.Count(),
            aparelhos = a.Transacoes.Select(t => t.Aparelho).Distinct().ToList(),
            gravaFlash = a.Escritas.Any(t => t.Pedido.Endereco is 0x01000001 or 0x01000011),
            blocos = porNome,
            sequencia = escritas,
            leiturasPorRegistrador = leituras,
            avisos = a.Avisos,
        };
    }

    /// <summary>
    /// Corta o sufixo " (porta …" do nome para agrupar os registradores da mesma família em uma linha.
    /// </summary>
    internal static string FamiliaDoRegistrador(string nome)
    {
        // cut > 0 keeps a name that starts with the marker unchanged. Example: "posição das
        // receptoras (porta 3, índice 2)" becomes "posição das receptoras". "brilho global
        // (receptora)" has no marker and stays whole.
        int cut = nome.IndexOf(" (porta", StringComparison.Ordinal);
        return cut > 0 ? nome[..cut] : nome;
    }

    /// <summary>Relatório legível em texto.</summary>
    public static string Relatorio(Analise a, string origem)
    {
        var s = new System.Text.StringBuilder();
        s.AppendLine("DorveFen — referência de captura USB (NovaLCT ↔ processadora NovaStar)");
        s.AppendLine($"Arquivo: {origem}");
        s.AppendLine($"Formato {a.Formato} · {a.Pacotes} pacotes · {a.TransferenciasBulk} transferências bulk · " +
                     $"{a.Transacoes.Count} transações 55 AA ({a.Escritas.Count()} escritas, {a.Leituras.Count()} leituras)");
        foreach (var av in a.Avisos) s.AppendLine("AVISO: " + av);

        s.AppendLine();
        s.AppendLine("ESCRITAS, na ordem (é isto que o NovaLCT mandou para a processadora):");
        int n = 0;
        foreach (var t in a.Escritas)
        {
            n++;
            var q = t.Pedido;
            // Payloads longer than 48 bytes are shown as their first 48 bytes plus an ellipsis.
            string conteudo = q.Dados.Length > 48 ? Pacote55AA.Hex(q.Dados.AsSpan(0, 48)) + "…" : Pacote55AA.Hex(q.Dados);
            s.AppendLine($"{n,5}  {t.Tempo,10:0.000}s  {Destino(q),-20} 0x{q.Endereco:X8} {q.Dados.Length,4} B  " +
                         $"ack={(t.Resposta is null ? "?" : t.Resposta.Ack.ToString())}  {NomeRegistrador(q.Endereco, q.Tipo)}  {conteudo}");
        }

        s.AppendLine();
        s.AppendLine("LEITURAS por registrador:");
        // Groups are keyed by type and address but ordered by address alone. The byte count shown
        // is the requested length of the group's first read.
        foreach (var g in a.Leituras.GroupBy(t => (t.Pedido.Tipo, t.Pedido.Endereco)).OrderBy(g => g.Key.Endereco))
            s.AppendLine($"  0x{g.Key.Endereco:X8} tipo {g.Key.Tipo}  {g.Count()}×  {g.First().Pedido.Comprimento} B  " +
                         $"{NomeRegistrador(g.Key.Endereco, g.Key.Tipo)}");
        return s.ToString();
    }
}
