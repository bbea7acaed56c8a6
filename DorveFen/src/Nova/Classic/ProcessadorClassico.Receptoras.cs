/*
 * Restores a board's screen settings from a saved JSON backup, switches mapping on all receivers,
 * saves one receiver's configuration blocks to a JSON file, and reads receiver details in the
 * background. VoltarTela loads a backup, checks that it belongs to the connected board, and writes
 * its steps through GravadoresTela.Executar. It then writes, applies and checks any saved rotation
 * values. The background reading starts in TalvezLerReceptoras and runs in LerReceptorasLento on
 * the thread pool, one receiver at a time under the vezUsbMonitor semaphore. Results go into
 * receptorasLidas, keyed by (port, receiver) and tagged with a round number. CamposReceptora,
 * ModelosReceptoras and the feature checks answer only from that in-memory cache.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace DorveFen.Nova.Classic
{
    /// <summary>Uma processadora pela conexão direta.</summary>
    public sealed partial class ProcessadorClassico : IProcessador
    {
        public static int Espera0220Ms = 300;
        public static int Releituras0220 = 3;
        private static readonly HashSet<uint> EscritaPermitida = new() { 0x02200000, 0x0220000D, 0x0220002D, 0x02200030, 0x02200031, 0x02200033 };
        public static bool EntradaComBloco2 = true;
        public static int VigiaVezes = 15;
        public static int VigiaMs = 1000;
        /// <summary>
        /// Static delegates so listing and opening USB devices can be swapped out; by default they
        /// call the matching TransporteUsb methods.
        /// </summary>
        public static Func<List<string>> ListarUsb = TransporteUsb.Listar;
        public static Func<string, ITransporteClassico> AbrirUsb = n => TransporteUsb.Abrir(n);
        public static Func<bool> NovaLctSegura = TransporteUsb.NovaLctAberto;
        /// <summary>
        /// USB addresses in use, compared case-insensitively; DisposeAsync removes this instance's
        /// address when it is a USB one.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Aparelho> usbAbertos = new(StringComparer.OrdinalIgnoreCase);
        public static IReadOnlyList<string> UltimosAvisos { get; private set; } = Array.Empty<string>();
        /// <summary>
        /// Folder that VoltarTela searches for backups and resolves backup file names against.
        /// </summary>
        public static string PastaBackup { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "DorveFen", "Processadoras");
        /// <summary>
        /// Delay between two receiver reads in LerReceptorasLento; zero or a negative value skips
        /// the delay.
        /// </summary>
        public static int PausaEntreRxMs { get; set; } = 15;

        /// <summary>
        /// Puts the board back to a saved backup: it picks the file, validates format and owner,
        /// and writes the screen steps. It then restores and checks rotation if the backup has any.
        /// Errors come back as result objects rather than exceptions. A rotation mismatch gives
        /// ok=false with voltou=true, because the screen part was already written.
        /// </summary>
        public async Task<object> VoltarTela(string? arquivo = null)
        {
            using var operacao = Ocupar("backup");
            using var quemVolta = ClienteClassico.Quem("voltar à configuração anterior", true);
            // Path.GetFileName keeps only the file name, so a path such as "../x/backup-A.json"
            // still resolves to PastaBackup/backup-A.json; an empty argument falls back to
            // UltimoBackup.
            string? arq = string.IsNullOrWhiteSpace(arquivo) ? UltimoBackup : Path.Combine(PastaBackup, Path.GetFileName(arquivo.Trim()));
            if (arq == null)   // sem arquivo: o mais novo DESTA processadora (pela série no nome)
            {
                // Picks the newest file by UTC last-write time that matches
                // "backup-<serial>-*.json", using "sem-serie" when the board reports no serial.
                // For serial "ABC" the pattern is "backup-ABC-*.json".
                var d = string.IsNullOrEmpty(Info.Serie) ? "sem-serie" : Info.Serie;
                arq = Directory.Exists(PastaBackup)
                    ? Directory.GetFiles(PastaBackup, "backup-" + d + "-*.json").OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault()
                    : null;
            }
            if (arq == null || !File.Exists(arq)) return Resultado.Erro("Não há backup desta processadora para voltar.");
            ArquivoBackup? b;
            try
            {
                var txt = await File.ReadAllTextAsync(arq);
                // Deserialize returns null for a JSON "null" document; the check below treats that
                // the same as a wrong format.
                b = JsonSerializer.Deserialize<ArquivoBackup>(txt);
            }
            catch (Exception e) { return Resultado.Erro("Backup ilegível: " + e.Message); }
            // A backup must carry the expected format tag and at least one step; otherwise nothing
            // is written.
            if (b == null || b.Formato != FormatoBackup || b.Passos == null || b.Passos.Count == 0)
                return Resultado.Erro("Arquivo não é um backup de tela do DorveFen.");
            // Guarda: tem de ser desta processadora — modelo, e a série quando nos dois lados existir.
            if (b.IdModelo != modelo.Id || (!string.IsNullOrEmpty(b.Serie) && !string.IsNullOrEmpty(Info.Serie) && b.Serie != Info.Serie))
                return Resultado.Erro($"Este backup é de outra processadora ({b.Modelo} {b.Serie}); a conectada é {modelo.Nome} {Info.Serie}.");
            // Steps without Hex are skipped. End is parsed as a base-16 address and Hex becomes
            // the bytes to write, so "0x01000108" and "05" give address 0x01000108 with one byte
            // 0x05.
            var passos = new List<PassoEscrita>();
            foreach (var ip in b.Passos)
                if (ip.Hex != null)
                    passos.Add(new PassoEscrita((TipoDestino)ip.Tipo, (byte)ip.Porta, (ushort)ip.Rx, Convert.ToUInt32(ip.End, 16),
                        Convert.FromHexString(ip.Hex), "volta: " + ip.Oque, ip.Conferir, ip.Todas));
            Log($"classica: voltando à configuração do backup {arq} ({passos.Count} passos)");
            // UltimoRegistro points at the same list the callback fills, so progress messages can
            // be seen while the restore is still running.
            var reg = new List<string>(); UltimoRegistro = reg;
            var r = await GravadoresTela.Executar(cli, passos, null, CancellationToken.None, tamanhoPacote,
                m => { reg.Add(m); Log("classica (volta): " + m); });
            // The restore changed the board, so these cached values are cleared and the next
            // readings come from the board again.
            cacheReceptoras = null; envioConferido = null; camadaAjustada = null; camada13Ajustada = null;
            if (!OkDe(r, out var motivo))
            {
                Registrar("VOLTA da tela parou (" + motivo + ") · " + Path.GetFileName(arq));
                return new { ok = false, erro = "A volta parou: " + motivo + " Desligar e ligar a processadora também volta à configuração gravada.", backup = arq };
            }
            // Giro: cada gabinete do backup volta o seu 0x0200009B, aplicado e conferido como no ajuste do giro.
            object? voltaGiro = null;
            // Each saved cabinet gets one write to GiroClassico.RegRotacao with checking turned
            // on. The GiroClassico.Aplicar step is appended last, after every rotation value has
            // been written.
            if (b.Giros is { Count: > 0 })
            {
                var passosG = b.Giros.Select(i => new PassoEscrita(TipoDestino.Receptora, (byte)i.Porta, (ushort)i.Rx, GiroClassico.RegRotacao,
                    Convert.FromHexString(i.Hex), $"P{i.Porta + 1}·{i.Rx + 1} volta o giro 0x0200009B", true, false, 1)).ToList();
                passosG.Add(GiroClassico.Aplicar());
                var rg = await ExecutarGiro(passosG, "giro-volta");
                // The expected angle comes from the first saved byte; bytes that
                // GiroClassico.Angulo cannot map become -1 and are dropped, so those cabinets are
                // not checked.
                var pedidos = b.Giros.Select(i => new GiroClassico.Pedido(i.Porta, i.Rx, GiroClassico.Angulo(Convert.FromHexString(i.Hex)[0]) ?? -1))
                    .Where(v => v.Angulo >= 0).ToList();
                (List<object> lidos, List<string> divs) t;
                // The readback check runs only if the writes succeeded; otherwise the write
                // failure becomes the single mismatch reported.
                if (OkDe(rg, out var mg)) t = await ConferirGiro(pedidos);
                else t = (new List<object>(), new List<string> { mg });
                // The log keeps at most four mismatches and the returned error keeps at most six.
                Registrar("VOLTA do giro do backup " + Path.GetFileName(arq) + (t.divs.Count == 0 ? " · ✓ confere" : " · NÃO bate: " + string.Join("; ", t.divs.Take(4))));
                voltaGiro = new { ok = t.divs.Count == 0, lidos = t.lidos, erro = t.divs.Count == 0 ? null : string.Join("; ", t.divs.Take(6)) };
                if (t.divs.Count > 0)
                    return new { ok = false, voltou = true, backup = arq, passos = passos.Count, giro = voltaGiro,
                        erro = "A tela voltou, mas o giro não confere: " + string.Join("; ", t.divs.Take(6)) };
            }
            Registrar($"VOLTA da tela do backup {Path.GetFileName(arq)} ({passos.Count} passos)" + (b.Giros is { Count: > 0 } ? $" + giro de {b.Giros.Count} gabinete(s)" : ""));
            return new { ok = true, voltou = true, backup = arq, passos = passos.Count, giro = voltaGiro };
        }

        // Mapping: 0x01000108 escrito para todas as receptoras (porta FF, rx FFFF) — 05 liga, 01 desliga.
        // Só na linha clássica.
        public static bool MappingSuportado(ModeloClassico m) => m.Linha == "classica";
        // Estado do mapping: só o que este app ligou.
        public bool MappingLigado => mappingLigado ?? false;
        /// <summary>
        /// Does not query the board: it reports only the state set by Mapping in this session, with
        /// lido=false, and conhecido=false until Mapping has succeeded once.
        /// </summary>
        public Task<object> LerMapping()
            => Task.FromResult<object>(new { ok = true, on = MappingLigado, lido = false, conhecido = mappingLigado.HasValue });
        /// <summary>
        /// Supported only on the "classica" line. It sends one broadcast write and records the new
        /// state only after that write succeeds.
        /// </summary>
        public async Task<object> Mapping(bool on)
        {
            if (!MappingSuportado(modelo))
                return Resultado.NaoSuporta($"Mapping pela conexão direta não está confirmado para a {modelo.Nome}.");
            using var operacao = Ocupar("mapping");
            using var quem = ClienteClassico.Quem("mapping", false);
            try
            {
                // Port 0xFF and receiver 0xFFFF address every receiver at once; the single byte is
                // 0x05 to turn mapping on and 0x01 to turn it off.
                await cli.Escrever(TipoDestino.Receptora, 0xFF, 0xFFFF, 0x01000108, new byte[] { (byte)(on ? 0x05 : 0x01) }, destino: 0xFF);
                mappingLigado = on;
                return new { ok = true, on };
            }
            catch (Exception e) when (Falha(e)) { return Resultado.Erro(e.Message); }
        }

        /// <summary>
        /// Order matters: mapping is turned off while the client is still open, because Mapping
        /// writes through cli. Any error from that write is ignored so disposal can go on. The
        /// client is disposed last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (mappingLigado == true) { try { await Mapping(false); } catch { } }
            if (EhUsb(Info.Endereco)) usbAbertos.TryRemove(Info.Endereco, out _);
            // The token source may already be disposed; that case is ignored so the client is
            // still released.
            try { fimVigia.Cancel(); } catch (ObjectDisposedException) { }
            await cli.DisposeAsync();
        }

        // ---------------- configuração de uma receptora num arquivo nosso -----------------
        // Lê da receptora os mesmos 35 blocos do "Read from Receiver" do NovaLCT e guarda num arquivo que
        // só este app interpreta. Só leitura: o 0x16000000 é o que a placa tinha.
        public async Task<object> SalvarRcfg(int porta, int rx, string caminho)
        {
            // The "pro-usb" line is refused before anything is read.
            if (modelo.Linha == "pro-usb")
                return Resultado.NaoSuporta("Salvar a configuração da receptora: só na VX clássica e na VC pelo DorveFen.");
            if (string.IsNullOrWhiteSpace(caminho)) return Resultado.Erro("Falta o arquivo.");
            // Returns at once with ocupado=true instead of waiting for the running operation.
            if (EmOperacao) return new { ok = false, ocupado = true, erro = "Espere terminar o que está em andamento (" + OperacaoAtual + ") e tente de novo." };
            using var operacao = Ocupar("rcfg");
            // Receiver numbers stop at 65534 because 0xFFFF is the broadcast address used by
            // Mapping.
            if (porta < 0 || porta >= modelo.Portas || rx < 0 || rx > 65534)
                return Resultado.Erro("Receptora inválida.");
            var t0 = DateTime.UtcNow;
            var blocos = new List<object>();
            byte[]? gabinete = null;
            int total = 0;
            try
            {
                // Reads every block in the order listed in RcfgClassica.Blocos, keeping the
                // cabinet block so the module can be decoded from it afterwards.
                foreach (var (end, len) in RcfgClassica.Blocos)
                {
                    var b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)rx, end, len);
                    if (end == RcfgClassica.BlocoGabinete) gabinete = b;
                    total += b.Length;
                    blocos.Add(new { end = $"0x{end:X8}", n = b.Length, hex = Pacote55AA.Hex(b) });
                }
            }
            catch (Exception e) when (Falha(e))
            {
                // blocos.Count + 1 is the block that failed: after four good reads the message
                // says block 5 of RcfgClassica.Blocos.Length.
                return new { ok = false, erro = $"Não consegui ler a receptora P{porta + 1}·{rx + 1} (parei no bloco {blocos.Count + 1} de {RcfgClassica.Blocos.Length}): " + e.Message + ". Nada foi escrito na placa." };
            }
            // Without a cabinet block the module stays null and is written as such.
            RcfgClassica.Modulo? mod = gabinete == null ? null : RcfgClassica.LerModulo(gabinete);
            var folha = new
            {
                formato = RcfgClassica.Formato, versao = RcfgClassica.Versao,
                modelo = modelo.Nome, idModelo = modelo.Id, serie = Info.Serie,
                conexao = cli.Transporte.Tipo + " " + cli.Transporte.Endereco,
                porta = porta + 1, receptora = rx + 1, enderecamento = new { tipo = 1, porta, rx },
                data = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                bytes = total, modulo = mod,
                observacoes = new[]
                {
                    "Lido pelo DorveFen (só leitura): os mesmos 35 blocos do \"Read from Receiver\" do NovaLCT, na mesma ordem.",
                    "O NovaLCT manda 0x0100009D = A5 antes de ler o 0x16000000; o DorveFen NÃO escreve nada, então o 0x16000000 é o que a placa tinha.",
                    "Não é o .rcfgx do NovaLCT e o DorveFen não envia este arquivo para a placa."
                },
                blocos
            };
            try
            {
                var fd = Path.GetDirectoryName(Path.GetFullPath(caminho));
                if (!string.IsNullOrEmpty(fd)) Directory.CreateDirectory(fd);
                // Writes to "<path>.part" first and then moves it over the target, so a failed
                // write never leaves a half-written file under the final name. UTF8Encoding(false)
                // writes no byte-order mark.
                var part = caminho + ".part";
                await File.WriteAllTextAsync(part, JsonSerializer.Serialize(folha, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
                File.Move(part, caminho, true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                return Resultado.Erro("Li a placa, mas não consegui gravar o arquivo: " + e.Message);
            }
            Log($"classica: rcfg da receptora P{porta + 1}·{rx + 1} salvo em {caminho} ({total} B, {blocos.Count} blocos)");
            return new { ok = true, caminho, nome = Path.GetFileName(caminho), blocos = blocos.Count, bytes = total,
                         modulo = mod, ms = (int)(DateTime.UtcNow - t0).TotalMilliseconds };
        }
        /// <summary>
        /// Builds a default file name with characters that are invalid in file names replaced by
        /// '_'. Port and receiver are shown from 1, so serial "A/B", port 0, receiver 2 gives
        /// "rcfg-A_B-P1-3-&lt;yyyyMMdd-HHmm&gt;.json".
        /// </summary>
        public string NomeRcfg(int porta, int rx)
        {
            var s = new string((string.IsNullOrEmpty(Info.Serie) ? "sem-serie" : Info.Serie)
                .Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());
            return $"rcfg-{s}-P{porta + 1}-{rx + 1}-{DateTime.Now:yyyyMMdd-HHmm}.json";
        }

        // ---------------- leitura das receptoras -----------------

        // Espera a leitura MAIS RECENTE das receptoras terminar.
        public Task EsperarReceptoras() => tarefaRx ?? Task.CompletedTask;
        /// <summary>
        /// One of "lendo", "pausado", "pronto" or "erro" once a round has started.
        /// </summary>
        public string EstadoReceptoras => estadoRx;
        /// <summary>
        /// Returns null when that receiver has not been read yet.
        /// </summary>
        public ReceptoraLida? Receptora(int porta, int ordem)
            => receptorasLidas.TryGetValue((porta, ordem), out var r) ? r : null;

        // Lê as receptoras em segundo plano, uma de cada vez, deixando o canal livre entre uma e outra.
        // Rodada nova só quando os alvos mudam (ou quando forçada); uma rodada pausada é retomada.
        void TalvezLerReceptoras(string assinatura, List<(int porta, int numero)> alvos, bool forcar)
        {
            // No background reading starts while an operation is marked as running.
            if (EmOperacao) return;
            if (tarefaRx is { IsCompleted: false }) return;   // a rodada que está lendo termina sozinha
            // A new round starts when the target signature changed or when forced. If the previous
            // round was paused and the targets are the same, it resumes instead.
            var mudou = assinatura != assinaturaRx;
            var retomar = estadoRx == "pausado" && !mudou;     // veio do EmOperacao, não é rodada nova
            if (!forcar && !mudou && !retomar) return;
            // When resuming, the round number is kept, so receivers already stored with that
            // number are skipped. A new round gets a new number and everything is read again.
            if (!retomar) rodadaRx++;
            assinaturaRx = assinatura; rxTotal = alvos.Count; rxFeitas = 0; rxErro = null; estadoRx = "lendo";
            var rodada = rodadaRx;
            // The current round number is captured before starting, so the task tags its results
            // with the round it belongs to.
            tarefaRx = Task.Run(() => LerReceptorasLento(alvos, rodada));
        }
        /// <summary>
        /// Reads the targets in order and updates rxFeitas after each one. If an operation starts,
        /// it stops with state "pausado" and keeps what it has already read. An exception ends the
        /// round with state "erro" and its message in rxErro.
        /// </summary>
        async Task LerReceptorasLento(List<(int porta, int numero)> alvos, int rodada)
        {
            var feitas = 0;
            try
            {
                foreach (var (p, i) in alvos)
                {
                    // Já lida nesta rodada: não lê de novo.
                    if (receptorasLidas.TryGetValue((p, i), out var velha) && velha.Rodada == rodada) { rxFeitas = ++feitas; continue; }
                    if (EmOperacao) { estadoRx = "pausado"; return; }   // começou uma operação: paro e mantenho o que colhi
                    // The semaphore lets one receiver read at a time on the shared channel.
                    // EmOperacao is checked again after acquiring it, because an operation may
                    // have started during the wait.
                    await vezUsbMonitor.WaitAsync();
                    try { if (EmOperacao) { estadoRx = "pausado"; return; } receptorasLidas[(p, i)] = await LerUmaReceptora(p, i, rodada); }
                    finally { vezUsbMonitor.Release(); }
                    rxFeitas = ++feitas;
                    if (PausaEntreRxMs > 0) await Task.Delay(PausaEntreRxMs);   // respiro entre uma receptora e outra
                }
                // rxQuando is set only when the whole list was read, not when paused or failed.
                rxQuando = DateTime.Now; estadoRx = "pronto";
                Log($"classica: receptoras lidas ({feitas}): " + string.Join(", ",
                    receptorasLidas.Values.Where(r => r.Rodada == rodada && r.Modelo != null).Select(r => r.Modelo + " " + r.Firmware).Distinct()));
            }
            catch (Exception e)
            {
                rxErro = e.Message; estadoRx = "erro";
                Log("classica: leitura das receptoras parou: " + e.Message);
            }
        }
        /// <summary>
        /// Only the identification read decides whether the receiver responded: if it fails, the
        /// record has Respondeu=false and no other fields. Module, rotation, size and scan are each
        /// read only while no operation runs. A failure in any of them leaves just that field null.
        /// </summary>
        async Task<ReceptoraLida> LerUmaReceptora(int porta, int ordem, int rodada)
        {
            byte[] info;
            try
            {
                // Bloco curto + retry rápido: a identificação da receptora.
                info = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)ordem, InfoReceptora.RegPrograma, InfoReceptora.BytesPrograma,
                    default, TimeoutLeituraRx, 2);
            }
            catch (Exception e) when (Falha(e)) { return new ReceptoraLida(false, null, null, null, null, null, rodada, null, null, null, null); }
            var p = InfoReceptora.Ler(info);
            // módulo, do bloco do gabinete
            RcfgClassica.Modulo? mod = null;
            if (!EmOperacao)
                try { var b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)ordem, RcfgClassica.BlocoGabinete, 2048, default, TimeoutLeituraRx, 2); mod = RcfgClassica.LerModulo(b); }
                catch (Exception e) when (Falha(e)) { }
            // giro (0x0200009B)
            int? giro = null;
            if (!EmOperacao && GiroSuportado(modelo))
                try { var b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)ordem, GiroClassico.RegRotacao, 1, default, TimeoutLeituraRx, 2); giro = GiroClassico.Angulo(b[0]); }
                catch (Exception e) when (Falha(e)) { }
            // tamanho físico da receptora: largura e altura em 16 bits little-endian (0x02000017)
            int? rxW = null, rxH = null;
            if (!EmOperacao)
                try
                {
                    var b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)ordem, 0x02000017, 4, default, TimeoutLeituraRx, 2);
                    // Two little-endian 16-bit values: bytes 80 00 40 00 give width 128 and height
                    // 64.
                    int w = b[0] | b[1] << 8, h = b[2] | b[3] << 8;
                    // A zero width or height leaves both values null.
                    if (w > 0 && h > 0) { rxW = w; rxH = h; }
                }
                catch (Exception e) when (Falha(e)) { }
            // varredura (0x02000016)
            int? varr = null;
            if (!EmOperacao)
                try { var b = await cli.Ler(TipoDestino.Receptora, (byte)porta, (ushort)ordem, 0x02000016, 1, default, TimeoutLeituraRx, 2); varr = b[0]; }
                catch (Exception e) when (Falha(e)) { }
            return new ReceptoraLida(true, p?.Modelo, p?.Firmware, p?.Data, p?.Texto, mod, rodada, giro, rxW, rxH, varr);
        }
        /// <summary>
        /// Updates only receivers already in the cache, replacing the record with a copy that has
        /// the new angle; a null angle changes nothing.
        /// </summary>
        void AnotarGiro(int porta, int ordem, int? angulo)
        {
            if (angulo == null || !receptorasLidas.TryGetValue((porta, ordem), out var r)) return;
            receptorasLidas[(porta, ordem)] = r with { Giro = angulo };
        }

        // Campos extras que toda consulta lê das receptoras já lidas — in-memory, sem rede.
        (string? modelo, string? fw, string? data, string? texto, object? modulo, int? giro, int? rxW, int? rxH, int? varr, int? varrEsperada)
            CamposReceptora(int porta, int ordem)
        {
            // Receivers not cached, or that did not respond, give all fields null.
            if (!receptorasLidas.TryGetValue((porta, ordem), out var r) || !r.Respondeu)
                return (null, null, null, null, null, null, null, null, null, null);
            object? m = r.Modulo == null ? null
                : new { w = r.Modulo.Largura, h = r.Modulo.Altura, scan = r.Modulo.Scan,
                         chip = r.Modulo.Chip, chips = r.Modulo.Chips, decodificacao = r.Modulo.Decodificacao,
                         modulos = r.Modulo.Modulos };
            // The expected scan is the physical height divided by the module height, only when it
            // divides exactly: 128 and 32 give 4, while 128 and 48 give null.
            return (r.Modelo, r.Firmware, r.Data, r.Texto, m, r.Giro, r.RxW, r.RxH, r.RxVarr, VarreduraEsperada(r.RxH, r.Modulo?.Altura));
        }
        // Varredura esperada: altura física da receptora dividida pela altura do módulo, quando divide exato.
        public static int? VarreduraEsperada(int? alturaFisica, int? alturaModulo)
            => alturaFisica is int a && alturaModulo is int b && a > 0 && b > 0 && a % b == 0 ? a / b : null;

        /// <summary>
        /// Progress of the latest background round, in the shape returned to callers.
        /// </summary>
        object ResumoReceptoras()
            => new { estado = estadoRx, lidas = rxFeitas, total = rxTotal,
                     quando = rxQuando?.ToString("HH:mm:ss"), erro = rxErro };
        // Nomes das receptoras lidas, completados pelo que o cabo informa; null quando nenhuma é conhecida.
        public IReadOnlyList<string>? ModelosReceptoras()
        {
            // Responding receivers without a model name are marked "?". Names reported by the
            // cable then fill missing entries and replace "?", but never a model already read.
            var nomes = new Dictionary<(int, int), string>();  // (porta, rx) -> nome
            foreach (var ((p, r), info) in receptorasLidas)
                if (info.Respondeu) nomes[ ( p, r ) ] = string.IsNullOrWhiteSpace(info.Modelo) ? "?" : info.Modelo!.Trim();
            foreach (var kv in ModelosDoCabo) if (!nomes.TryGetValue(kv.Key, out var n) || n == "?") nomes[kv.Key] = kv.Value;
            // Names are de-duplicated ignoring case and sorted, so "A5s", "a5s" and "?" become two
            // entries; an empty result returns null.
            var lista = nomes.Values.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToList();
            return lista.Count == 0 ? null : lista;
        }
        /// <summary>
        /// The validated feature list depends on the board's model name and the receiver names
        /// currently known, so it can change as background reading finishes.
        /// </summary>
        public IReadOnlyList<string> RecursosValidados() => Validados.Recursos(modelo.Nome, ModelosReceptoras());
        /// <summary>
        /// The feature is allowed if it is validated for this combination, or whenever test
        /// features are switched on.
        /// </summary>
        public bool Liberado(string recurso) => RecursosValidados().Contains(recurso) || RecursosTeste.Ligado;
        public object RecusaCombinacao() => new { ok = false, recursoTeste = true,
            erro = "Recurso em teste: ligue em Preferências › Recursos em teste",
            aviso = Validados.Aviso(modelo.Nome, ModelosReceptoras()) };
        /// <summary>
        /// Reports the board and receiver combination and which features are validated for it. The
        /// warning is filled in only when no feature is validated.
        /// </summary>
        public object Combinacao()
        {
            var rx = ModelosReceptoras();
            var valido = RecursosValidados();
            return new { proc = modelo.Nome, rx = rx == null ? null : Validados.TextoRx(rx), lida = rx != null,
                         validados = valido, aviso = valido.Count == 0 ? Validados.Aviso(modelo.Nome, rx) : null,
                         recursosTeste = RecursosTeste.Ligado };
        }
        /// <summary>
        /// Short text with board and receiver names, built from the same names used for feature
        /// validation.
        /// </summary>
        string ProcRx() => $"proc={modelo.Nome} rx=" + Validados.TextoRx(ModelosReceptoras());
    }
}
