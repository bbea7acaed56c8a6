/*
 * Finds classic-line NovaStar processors over the network and USB, opens them by address, and
 * reads their state: configured receivers per port, receiver monitor data, a status summary and a
 * cabinet topology. It can also write one register to the receivers of every active port. Procurar
 * runs the network and USB searches together, and both searches fill the same result and warning
 * lists. PorEndereco normalises an address and hands it to IdentificarEndereco, which connects
 * through Conectar, identifies the device, picks its model and disposes the client. The reads
 * share cacheReceptoras, which ReceptorasConfiguradas fills and which Estado and Topologia always
 * refresh. Errors that Falha accepts become null, -1, "nao-lido" or a warning; any other exception
 * reaches the caller.
 */
using DorveFen.Nova.Classic;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DorveFen.Nova.Classic;

/// <summary>
/// Processadora NovaStar da linha clássica (NovaLCT).
/// </summary>
public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
{
    /// <summary>
    /// Nome da unidade: tamanho em 16–17 (alto, baixo) e texto UTF-8 a partir do byte 18.
    /// </summary>
    public static string DecodificarNome(byte[] d)
    {
        // Anything shorter than 18 bytes, or not starting with byte 168, yields an empty name.
        if (d.Length < 18 || d[0] != 168)
        {
            return "";
        }

        // The length is big-endian: d[16]=0 and d[17]=5 give 5.
        int tamanho = d[17] | d[16] << 8;
        // The clamp keeps the read inside the array; with a 30-byte array and a declared length of
        // 20, only the 12 bytes after byte 18 are decoded.
        tamanho = Math.Clamp(tamanho, 0, d.Length - 18);
        // Trailing NUL padding and spaces are dropped.
        return System.Text.Encoding.UTF8.GetString(d, 18, tamanho).TrimEnd('\0', ' ');
    }

    /// <summary>
    /// Only these two exception types count as a device failure. The catch filters throughout the
    /// class use this, so every other exception propagates.
    /// </summary>
    private static bool Falha(Exception ex)
        => ex is ErroClassico or ClienteClassico.ErroAck;

    // ---------------------------------------------------------- descoberta

    public static Task<List<Aparelho>> Procurar(CancellationToken ct)
        => Procurar(ct, new OpcoesBusca(null, 3800, 5200, 3800, 1800, true, true));

    /// <summary>
    /// Busca pela rede (com o recurso em teste ligado) e, com
    /// <see cref="OpcoesBusca.Usb"/>, pelo USB; os avisos ficam em UltimosAvisos.
    /// </summary>
    public static async Task<List<Aparelho>> Procurar(CancellationToken ct, OpcoesBusca o)
    {
        // Both search tasks receive these same lists, which is why IdentificarEndereco locks the
        // warning list before adding to it.
        List<string> avisos = [];
        List<Aparelho> achados = [];
        List<Task> tarefas = [];
        // The network search runs only when the option asks for it and the test feature is on.
        if (o.Rede && RecursosTeste.Ligado)
        {
            tarefas.Add(ProcurarNaRede(o, ct, achados, avisos));
        }

        if (o.Usb)
        {
            tarefas.Add(ProcurarNoUsb(o, ct, achados, avisos));
        }

        // If neither search was added, WhenAll completes at once and an empty list is returned.
        await Task.WhenAll(tarefas);
        // Each call replaces UltimosAvisos with a copy of this call's warnings.
        UltimosAvisos = [.. avisos];
        return achados;
    }

    /// <summary>Descobre o aparelho de um endereço (modelo vem do aparelho).</summary>
    public static async Task<Aparelho?> PorEndereco(string endereco, CancellationToken ct)
    {
        // A null address becomes an empty string, so the later string calls never see null.
        endereco = (endereco ?? "").Trim();
        // A USB device that is already open is returned from usbAbertos without opening a new
        // connection.
        if (usbAbertos.TryGetValue(endereco, out Aparelho? aberto))
        {
            return aberto;
        }

        // The bare word "usb" resolves to the first path that ListarUsb finds. A listing error, or
        // no device found, gives null.
        if (endereco.Equals("usb", StringComparison.OrdinalIgnoreCase))
        {
            List<string> caminhos;
            try { caminhos = ListarUsb(); }
            catch (ErroClassico) { return null; }

            if (caminhos.Count == 0)
            {
                return null;
            }

            endereco = "USB@" + caminhos[0];
        }
        else if (!endereco.StartsWith("USB@", StringComparison.OrdinalIgnoreCase))
        {
            // Plain network addresses need the test feature. Without it they give null rather than
            // an exception.
            if (!RecursosTeste.Ligado)
            {
                return null;
            }

            if (!TentarIpPorta(endereco, out IPAddress? soIp, out int portaEsperada))
            {
                return null;
            }

            endereco = $"{soIp}:{portaEsperada}";
        }

        try
        {
            // Failures during connection or identification give null. Other exceptions propagate
            // to the caller.
            return await IdentificarEndereco(endereco, ct);
        }
        catch (Exception ex) when (Falha(ex))
        {
            return null;
        }
    }

    // -------------------------------------------------------------- abrir

    /// <summary>Abre o aparelho devolvido pela descoberta — rede ou USB, mesmo endereço tipado.</summary>
    public static Task<IProcessador> Abrir(Aparelho a) => Abrir(a, CancellationToken.None);

    /// <summary>
    /// Wraps a client in a CaminhoDuplo only when the test feature is on, the client is not already
    /// dual and the model line is not "pro-usb". The new client keeps the original Indice; in every
    /// other case the client comes back unchanged.
    /// </summary>
    private static ClienteClassico Duplicar(ClienteClassico c, string endereco, string serie, ModeloClassico m)
    {
        if (!RecursosTeste.Ligado || c.Duplo is not null || m.Linha == "pro-usb")
        {
            return c;
        }

        if (string.IsNullOrEmpty(serie))
        {
            Log($"nova: caminho duplo: {endereco} sem série legível; sem USB de reserva (um caminho só)");
            return c;
        }

        // A TCP client records its host and port under the serial, then becomes the network leg of
        // a dual path with no USB leg.
        if (c.Transporte is TransporteTcp tcp)
        {
            // Remembering the network here is what lets a later USB open of the same serial find
            // it through RedeDe.
            CaminhoDuplo.LembrarRede(serie, tcp.Host, tcp.Porta);
            return new ClienteClassico(new CaminhoDuplo(tcp, tcp.Host, tcp.Porta, serie, null, "")) { Indice = c.Indice };
        }

        // A USB client is paired only with a network address remembered earlier for the same
        // serial.
        if (EhUsb(endereco) && CaminhoDuplo.RedeDe(serie) is { } rede)
        {
            // Substring(4) removes the "USB@" prefix, leaving the device path.
            return new ClienteClassico(new CaminhoDuplo(null, rede.Item1, rede.Item2, serie, c.Transporte, endereco.Substring(4)))
            {
                Indice = c.Indice
            };
        }

        return c;
    }

    /// <summary>
    /// Connects, identifies and builds an Aparelho. The finally block disposes the client whether
    /// identification succeeds, returns null or throws.
    /// </summary>
    private static async Task<Aparelho?> IdentificarEndereco(string endereco, CancellationToken ct, List<string>? avisos = null)
    {
        ClienteClassico c = await Conectar(endereco, ct);
        try
        {
            Identificacao id = await IdentificarAqui(c, ct);
            // USB devices look their model up with AcharUsb from the model id. Network devices use
            // the model that came back from identification.
            ModeloClassico? m = ModeloDo(endereco, id);
            if (m is not null)
            {
                // The with-expression stores the chosen model in the record, because
                // MontarAparelho reads id.Modelo with a null-forgiving operator.
                return MontarAparelho(endereco, id with { Modelo = m });
            }

            if (avisos is not null)
            {
                // The lock is needed because both concurrent searches in Procurar can add to this
                // list.
                lock (avisos)
                {
                    avisos.Add(Modelos.EhPro(id.IdModelo)
                        ? $"{endereco}: linha Pro (modelo {id.IdModelo}) — fica com o driver Pro."
                        : $"{endereco}: modelo NovaStar {id.IdModelo} desconhecido — ignorado.");
                }
            }

            return null;
        }
        finally
        {
            await c.DisposeAsync();
        }
    }

    private static ModeloClassico? ModeloDo(string endereco, Identificacao id)
        => EhUsb(endereco) ? Modelos.AcharUsb(id.IdModelo) : id.Modelo;

    private static Aparelho MontarAparelho(string endereco, Identificacao id)
    {
        ModeloClassico m = id.Modelo!;
        // The id is "line:address". The display name falls back to the model name when the device
        // reports an empty name.
        return new Aparelho($"{m.Linha}:{endereco}", m.Linha, m.Nome,
                            string.IsNullOrEmpty(id.Nome) ? m.Nome : id.Nome, endereco, id.Serie, "");
    }

    private static async Task<ClienteClassico> Conectar(string endereco, CancellationToken ct)
    {
        ITransporteClassico t;
        if (EhUsb(endereco))
        {
            // AbrirUsb is a synchronous call, so it runs on the thread pool, and Substring(4)
            // removes "USB@".
            t = await Task.Run<ITransporteClassico>(() => AbrirUsb(endereco.Substring(4)), ct);
        }
        else
        {
            // Network connections need the test feature and a valid IPv4 address; otherwise an
            // ErroClassico is thrown.
            if (!RecursosTeste.Ligado)
            {
                throw new ErroClassico("Recurso em teste: ligue em Preferências › Recursos em teste", null, "");
            }

            if (!TentarIpPorta(endereco, out IPAddress ip, out int porta))
            {
                throw new ErroClassico("Endereço inválido: " + endereco, null, "");
            }

            try
            {
                t = await TransporteTcp.Conectar(ip.ToString(), porta, 2000, ct);
            }
            catch (ErroClassico ex)
            {
                // A TCP connect error is passed to RedeOcupada.Avaliar, and whatever exception it
                // returns is thrown instead.
                throw RedeOcupada.Avaliar(ip.ToString(), porta, ex);
            }
        }

        return new ClienteClassico(t);
    }

    private static async Task<Identificacao> IdentificarAqui(ClienteClassico c, CancellationToken ct)
    {
        try
        {
            return await Identificar(c, ct);
        }
        catch (ErroClassico ex) when (c.Transporte is TransporteTcp tcp)
        {
            throw RedeOcupada.Avaliar(tcp.Host, tcp.Porta, ex);
        }
    }

    private static bool TentarIpPorta(string s, out IPAddress ip, out int porta)
    {
        porta = 5200;
        ip = IPAddress.None;
        int separador = s.LastIndexOf(':');
        string host = s;
        if (separador > 0)
        {
            if (!int.TryParse(s.Substring(separador + 1), out porta) || porta <= 0 || porta > 65535)
            {
                return false;
            }

            host = s.Substring(0, separador);
        }

        return IPAddress.TryParse(host, out ip) && ip.AddressFamily == AddressFamily.InterNetwork;
    }

    // ------------------------------------------------------------ leituras

    public async Task<int[]> ReceptorasConfiguradas(bool forcar = false)
    {
        // The cached array is reused unless forcar is true.
        if (cacheReceptoras is not null && !forcar)
        {
            return cacheReceptoras;
        }

        // Holds one entry per port; -1 marks a port whose count could not be read.
        int[] r = new int[modelo.Portas];
        for (int p = 0; p < modelo.Portas; p++)
        {
            // On the "pro-usb" line, ports 16 and above are not queried and are marked -1.
            if (modelo.Linha == "pro-usb" && p >= 16)
            {
                r[p] = -1;
                continue;
            }

            try
            {
                byte[] b = await cli.LerProcessadora(Reg.QtdReceptoras(p), 2, default);
                // The count is little-endian, so bytes 3 and 1 give 259.
                r[p] = b[0] | b[1] << 8;
            }
            catch (Exception ex) when (Falha(ex))
            {
                r[p] = -1;
            }
        }

        // The array goes into the cache even when some of its entries are -1.
        return cacheReceptoras = r;
    }

    private async Task<List<int>> PortasAtivas()
    {
        int[] q = await ReceptorasConfiguradas();
        // A port is active when its count is above zero. If no port is active, every port is
        // returned, so writes are still attempted on all of them.
        List<int> ativas = Enumerable.Range(0, q.Length).Where(p => q[p] > 0).ToList();
        return ativas.Count > 0 ? ativas : Enumerable.Range(0, q.Length).ToList();
    }

    private async Task<int?> LerReceptora1B(int porta, int indice, uint reg)
    {
        try
        {
            // Reads one byte from a single receiver with the probe timeout and returns null on
            // failure.
            byte[] b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)indice, reg, 1, default, TimeoutSonda, 1);
            return b[0];
        }
        catch (Exception ex) when (Falha(ex))
        {
            return null;
        }
    }

    public async Task<Monitor> LerMonitor(int porta, int indice)
    {
        try
        {
            byte[] b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)indice, 0x0A000000u, 2, default, TimeoutSonda, 1);
            // The top bit of the first byte marks a valid temperature, and its low bit gives the
            // sign. The second byte counts half degrees, so 0x80,50 gives 25.0 and 0x81,50 gives
            // -25.0.
            double? temp = (b[0] & 0x80) == 0 ? null : b[1] * 0.5 * ((b[0] & 1) == 1 ? -1 : 1);
            double? tensao = null;
            // The voltage is read separately. If that read fails, the voltage stays null but the
            // receiver still counts as having responded.
            try
            {
                byte[] v = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)indice, 0x0A000003u, 1, default, TimeoutSonda, 1);
                if ((v[0] & 0x80) != 0)
                {
                    // The top bit marks a valid reading and the low seven bits are tenths of a
                    // volt, so 0xB2 gives 5.0.
                    tensao = Math.Round((v[0] & 0x7F) * 0.1, 1);
                }
            }
            catch (Exception ex) when (Falha(ex))
            {
            }

            return new Monitor(true, temp, tensao);
        }
        catch (Exception ex) when (Falha(ex))
        {
            // Respondeu is false only when the first (temperature) read fails.
            return new Monitor(false, null, null);
        }
    }

    public async Task<object> Estado(IReadOnlyDictionary<int, int>? plano = null)
    {
        try
        {
            List<string> avisos = [];
            // Models whose writes are not confirmed get a standing warning at the top of the list.
            if (!EscritaConfirmada(modelo))
            {
                avisos.Add(AvisoLeituraProUsb);
            }

            int[] q = await ReceptorasConfiguradas(true);
            int w = 0;
            int h = 0;
            int? fonte = null;
            int? sinal = null;
            try
            {
                // Two little-endian 16-bit values give the input width and height. On failure both
                // stay 0 and a warning is added.
                byte[] g = await cli.LerProcessadora(0x02000024u, 4, default);
                w = g[0] | g[1] << 8;
                h = g[2] | g[3] << 8;
            }
            catch (Exception ex) when (Falha(ex))
            {
                avisos.Add("resolução de entrada não lida");
            }

            try
            {
                // The source, signal and period reads are optional; a failure simply leaves each
                // one null.
                byte[] f = await cli.LerProcessadora(0x0200004Fu, 1, default);
                fonte = f[0];
            }
            catch (Exception ex) when (Falha(ex))
            {
            }

            try
            {
                byte[] s = await cli.LerProcessadora(0x0200004Du, 1, default);
                sinal = s[0];
            }
            catch (Exception ex) when (Falha(ex))
            {
            }

            int? periodo = null;
            try
            {
                byte[] k = await cli.LerProcessadora(0x0200001Cu, 2, default);
                periodo = k[0] | k[1] << 8;
            }
            catch (Exception ex) when (Falha(ex))
            {
            }

            double? hz = Fps(periodo);
            List<object> portas = [];
            int pRef = -1;
            double? tempMax = null;
            Dictionary<int, int> lidasPorPorta = [];
            int portasComPlaca = 0;
            int portasComLink = 0;
            for (int p = 0; p < q.Length; p++)
            {
                // An unread port is reported as "nao-lido" and is left out of lidasPorPorta, so
                // the plan comparison does not see it.
                if (q[p] < 0)
                {
                    portas.Add(new { n = p + 1, link = false, placas = (int?)null, configuradas = 0, estado = "nao-lido" });
                    continue;
                }

                if (q[p] == 0)
                {
                    lidasPorPorta[p + 1] = 0;
                    portas.Add(new { n = p + 1, link = false, placas = (int?)0, configuradas = 0, estado = "vazio" });
                    continue;
                }

                portasComPlaca++;
                // Only the first and the last receiver are probed. If the first gives no answer,
                // the last is not read and ultima is the same as m0.
                Monitor m0 = await LerMonitor(p, 0);
                Monitor ultima = q[p] > 1 && m0.Respondeu ? await LerMonitor(p, q[p] - 1) : m0;
                // With four receivers, a first that answers and a last that does not gives
                // "rompido".
                string est = !m0.Respondeu ? "sem-link" : !ultima.Respondeu ? "rompido" : "ok";
                if (m0.Respondeu && pRef < 0)
                {
                    pRef = p;
                }

                // The reported temperature is the highest found among the first and last receivers
                // of all ports.
                foreach (double? t in new[] { m0.Temperatura, ultima.Temperatura })
                {
                    if (t.HasValue && (!tempMax.HasValue || t > tempMax))
                    {
                        tempMax = t;
                    }
                }

                int detectadas = est == "ok" ? q[p] : 0;
                // For a broken chain, receivers are counted from index 1 and the count stops
                // before the last index, which is already known to fail. With q=5, if indices 1
                // and 2 answer and index 3 does not, the result is 3.
                if (est == "rompido")
                {
                    detectadas = 1;
                    while (detectadas < q[p] - 1 && (await LerMonitor(p, detectadas)).Respondeu)
                    {
                        detectadas++;
                    }
                }

                // These per-port counts, keyed by 1-based port number, are what
                // CargaPortas.Diferencas compares with the plan.
                lidasPorPorta[p + 1] = detectadas;
                if (detectadas > 0)
                {
                    portasComLink++;
                }

                portas.Add(new
                {
                    n = p + 1,
                    link = m0.Respondeu,
                    placas = (int?)(est == "ok" ? q[p] : m0.Respondeu ? detectadas : 0),
                    configuradas = q[p],
                    detectadas,
                    estado = est,
                });
            }

            List<CargaPortas.Diferenca> diferencas = CargaPortas.Diferencas(lidasPorPorta, plano);
            object cargaGeral = new
            {
                capacidadeBase = CargaPortas.CapacidadeBase,
                capacidade = CargaPortas.Capacidade(hz, null, CargaPortas.CapacidadeBase),
                fps = hz,
                bits = 8,
                portasUsadas = portasComPlaca,
                portasComLink,
                totalPortas = q.Length,
                pctAviso = CargaPortas.PctAviso,
                pctEstouro = CargaPortas.PctEstouro,
                comparouPlano = plano is not null,
                diferencas = diferencas.Select(x => new { porta = x.Porta, lidas = x.Lidas, plano = x.Plano, texto = x.Texto }).ToArray(),
            };

            int? brilho = null;
            int? preto = null;
            int? cong = null;
            int? padrao = null;
            // Brightness, black, freeze and test pattern come only from receiver 0 of the first
            // port whose first receiver answered.
            if (pRef >= 0)
            {
                brilho = await LerReceptora1B(pRef, 0, Reg.BrilhoGlobal);
                preto = await LerReceptora1B(pRef, 0, Reg.Preto);
                cong = await LerReceptora1B(pRef, 0, Reg.Congelar);
                padrao = await LerReceptora1B(pRef, 0, Reg.PadraoTeste);
            }
            else
            {
                avisos.Add("nenhuma receptora respondeu: brilho/preto/congelado não lidos");
            }

            bool vcan = CamadaVcanSuportada(modelo);
            if (fonte.HasValue && !vcan)
            {
                avisos.Add("troca de entrada não é feita pelo DorveFen nesta linha (use o painel ou o V-Can)");
            }

            object? entrada = fonte.HasValue
                ? new { id = fonte.Value.ToString(), nome = Fontes.Nome(fonte.Value) }
                : null;
            // When the source is known, the list holds that single input along with its
            // resolution, rate and signal.
            object[] entradas = entrada is not null
                ? new object[]
                {
                    new
                    {
                        id = fonte!.Value.ToString(),
                        nome = Fontes.Nome(fonte.Value),
                        w,
                        h,
                        hz,
                        sinal = sinal.HasValue ? sinal != 0 : (bool?)null,
                        sinalBruto = sinal,
                    },
                }
                : Array.Empty<object>();

            // On models with the V-Can layer, the VX1000 readings replace both entrada and
            // entradas.
            EntradasVx? vx = vcan ? await LerEntradasVx1000(w, h, hz, sinal) : null;
            if (vx is not null)
            {
                entrada = vx.Entrada;
                entradas = vx.Entradas;
            }

            // Raw brightness on a 0–255 scale is turned into a percentage, so 128 becomes 50.2.
            return Resultado.Ok(new
            {
                ok = true,
                linha = Info.Linha,
                modelo = modelo.Nome,
                nome = Info.Nome,
                serie = Info.Serie,
                conexao = cli.Transporte.Tipo + " " + cli.Transporte.Endereco,
                transporte = cli.Transporte.Tipo,
                caminho = cli.Duplo?.Estado(),
                comandos = EscritaConfirmada(modelo) ? "confirmados" : "a-confirmar",
                motivoComandos = EscritaConfirmada(modelo) ? "" : MotivoProUsb,
                brilho = brilho.HasValue ? Math.Round(brilho.Value * 100d / 255d, 1) : (double?)null,
                brilhoBruto = brilho,
                entrada,
                entradas,
                resolucao = new { w, h, hz },
                fps = hz,
                periodoUs = periodo,
                vx1000 = vx?.Info,
                temperatura = tempMax,
                preto = preto.HasValue ? preto != 0 : (bool?)null,
                congelado = cong.HasValue ? cong != 0 : (bool?)null,
                padrao = padrao.HasValue ? PadroesTeste.Nome(padrao.Value) : null,
                portas,
                carga = cargaGeral,
                telas = 1,
                avisos,
                combinacao = Combinacao(),
                validados = RecursosValidados(),
            });
        }
        catch (Exception ex) when (Falha(ex))
        {
            // A failure that escapes the inner catches becomes an error result carrying the
            // exception message.
            return Resultado.Erro(ex.Message);
        }
    }

    /// <summary>
    /// For each port, reads the port area, then the X/Y position of each receiver, then probes each
    /// receiver. The result is a list of cabinets, the per-port states and the bounding rectangle
    /// of all cabinets.
    /// </summary>
    public async Task<object> Topologia()
    {
        try
        {
            int[] q = await ReceptorasConfiguradas(true);
            int cw = 0;
            int ch = 0;
            try
            {
                byte[] e = await cli.LerProcessadora(0x02000024u, 4, default);
                cw = e[0] | e[1] << 8;
                ch = e[2] | e[3] << 8;
            }
            catch (Exception ex) when (Falha(ex))
            {
            }

            List<object> gabinetes = [];
            List<object> portas = [];
            // The extremes start at opposite limits and are only used once at least one cabinet
            // has been added.
            int minX = int.MaxValue;
            int minY = int.MaxValue;
            int maxX = 0;
            int maxY = 0;
            for (int p = 0; p < q.Length; p++)
            {
                int pw = 0;
                int ph = 0;
                int px = 0;
                int py = 0;
                bool hab = false;
                try
                {
                    byte[] a = await cli.LerProcessadora(Reg.AreaPorta(p), 9, default);
                    // The area block has nine bytes: an enable flag, then width, height, X and Y
                    // as little-endian 16-bit values. A failed read leaves all of them zero.
                    hab = a[0] != 0;
                    pw = a[1] | a[2] << 8;
                    ph = a[3] | a[4] << 8;
                    px = a[5] | a[6] << 8;
                    py = a[7] | a[8] << 8;
                }
                catch (Exception ex) when (Falha(ex))
                {
                }

                if (q[p] <= 0)
                {
                    portas.Add(new
                    {
                        n = p + 1, habilitada = hab, x = px, y = py, w = pw, h = ph,
                        receptoras = Math.Max(0, q[p]), detectadas = 0,
                        estado = q[p] < 0 ? "nao-lido" : "vazio",
                    });
                    continue;
                }

                // The count is capped at 512 receivers, so at most 2048 bytes are read in one
                // call.
                int n = Math.Min(q[p], 512);
                List<(int, int)> pos = new(n);
                try
                {
                    byte[] j = await cli.Ler(TipoDestino.Processadora, 0, 0, Reg.Posicao(p, 0), 4 * n, default, null, null);
                    for (int l = 0; l < n; l++)
                    {
                        // Each four-byte entry holds X then Y, both little-endian.
                        pos.Add((j[4 * l] | j[4 * l + 1] << 8, j[4 * l + 2] | j[4 * l + 3] << 8));
                    }
                }
                catch (Exception ex) when (Falha(ex))
                {
                    // If the positions cannot be read, the port is marked "nao-lido" and adds no
                    // cabinets.
                    portas.Add(new
                    {
                        n = p + 1, habilitada = hab, x = px, y = py, w = pw, h = ph,
                        receptoras = q[p], detectadas = 0, estado = "nao-lido",
                    });
                    continue;
                }

                (int gw, int gh) = EstimarTamanho(pos, pw, ph, px, py);
                int falhasSeguidas = 0;
                int detectadas = 0;
                int primeiraFalha = -1;
                for (int i = 0; i < pos.Count; i++)
                {
                    // After three failures in a row, the remaining receivers are marked offline
                    // without being read.
                    Monitor mon = falhasSeguidas >= 3 ? new Monitor(false, null, null) : await LerMonitor(p, i);
                    falhasSeguidas = mon.Respondeu ? 0 : falhasSeguidas + 1;
                    // Only the receivers answering before the first failure count as detected;
                    // later ones are still listed as online. If receivers 0 and 1 answer, 2 fails
                    // and 3 answers, the count is 2 and the state is "rompido".
                    if (mon.Respondeu && primeiraFalha < 0)
                    {
                        detectadas++;
                    }
                    else if (!mon.Respondeu && primeiraFalha < 0)
                    {
                        primeiraFalha = i;
                    }

                    (int gx, int gy) = pos[i];
                    gabinetes.Add(new
                    {
                        porta = p + 1, ordem = i + 1, x = gx, y = gy, w = gw, h = gh,
                        online = mon.Respondeu, temperatura = mon.Temperatura, tensao = mon.Tensao,
                    });
                    minX = Math.Min(minX, gx);
                    minY = Math.Min(minY, gy);
                    maxX = Math.Max(maxX, gx + gw);
                    maxY = Math.Max(maxY, gy + gh);
                }

                string estado = detectadas == 0 ? "sem-link" : detectadas < pos.Count ? "rompido" : "ok";
                portas.Add(new
                {
                    n = p + 1, habilitada = hab, x = px, y = py, w = pw, h = ph,
                    receptoras = q[p], detectadas, estado,
                });
            }

            // With no cabinets the rectangle is all zero, so the starting MaxValue extremes never
            // reach the output.
            object rect = gabinetes.Count == 0
                ? new { x = 0, y = 0, w = 0, h = 0 }
                : new { x = minX, y = minY, w = maxX - minX, h = maxY - minY };

            return Resultado.Ok(new
            {
                ok = true,
                canvas = new { w = cw, h = ch },
                rect,
                portas,
                gabinetes,
                transporte = cli.Transporte.Tipo,
                leitura = EscritaConfirmada(modelo) ? "confirmada" : "a-confirmar",
                observacao = "Tamanho de cada gabinete estimado pela grade de posições da porta (a processadora guarda só X/Y)."
                    + (EscritaConfirmada(modelo) ? "" : " " + AvisoLeituraProUsb),
            });
        }
        catch (Exception ex) when (Falha(ex))
        {
            return Resultado.Erro(ex.Message);
        }
    }

    /// <summary>
    /// The cabinet size on each axis is the smallest gap between the distinct sorted coordinates,
    /// so X values 0, 128 and 256 give a width of 128. When only one distinct value exists, the
    /// size is the distance from the last position to the far edge of the port, at least 1: a port
    /// at X 0 with width 256 and a last X of 128 gives 128. A port size of zero gives 0. That
    /// fallback calls pos.Max, so it needs at least one position.
    /// </summary>
    public static (int, int) EstimarTamanho(IReadOnlyList<(int, int)> pos, int portaW, int portaH, int portaX, int portaY)
    {
        static int Passo(IEnumerable<int> v)
        {
            List<int> ordenados = v.Distinct().OrderBy(x => x).ToList();
            int menor = int.MaxValue;
            for (int i = 1; i < ordenados.Count; i++)
            {
                menor = Math.Min(menor, ordenados[i] - ordenados[i - 1]);
            }

            return menor != int.MaxValue ? menor : 0;
        }

        int gw = Passo(pos.Select(p => p.Item1));
        int gh = Passo(pos.Select(p => p.Item2));
        if (gw == 0)
        {
            gw = portaW > 0 ? Math.Max(1, portaX + portaW - pos.Max(p => p.Item1)) : 0;
        }

        if (gh == 0)
        {
            gh = portaH > 0 ? Math.Max(1, portaY + portaH - pos.Max(p => p.Item2)) : 0;
        }

        return (gw, gh);
    }

    // ------------------------------------------------------------ escrita

    private async Task<(List<int>, List<string>)> EscreverEmTodas(uint reg, params byte[] valores)
    {
        List<int> ok = [];
        List<string> erros = [];
        using IDisposable quem = ClienteClassico.Quem($"todas as receptoras 0x{reg:X8}", true);
        foreach (int p in await PortasAtivas())
        {
            try
            {
                foreach (byte v in valores)
                {
                    // Each value goes out as its own one-byte write, in order. A failure skips the
                    // remaining values for that port and records the port, 1-based, with the error
                    // message.
                    await cli.EscreverReceptorasDaPorta((byte)p, reg, new[] { v }, default);
                }

                ok.Add(p + 1);
            }
            catch (Exception ex) when (Falha(ex))
            {
                erros.Add($"porta {p + 1}: {ex.Message}");
            }
        }

        return (ok, erros);
    }
}
