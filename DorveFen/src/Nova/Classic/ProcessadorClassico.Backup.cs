/*
 * Defines the record types nested in ProcessadorClassico that describe a backup: a single step, a
 * whole backup file holding device metadata and its list of steps, and the reply read from a
 * receiver.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows.Forms;
using DorveFen.Nova.Classic;

namespace DorveFen.Nova.Classic
{
    public sealed partial class ProcessadorClassico : IProcessador, IAsyncDisposable
    {
        #region Backup

        /// <summary>
        /// Private, so only code inside ProcessadorClassico can create or read these steps.
        /// </summary>
        private sealed record ItemBackup(int Tipo, int Porta, int Rx, string End, string Hex, string Oque, bool Conferir, bool Todas);

        /// <summary>
        /// Topologia and Giros are nullable, so a backup may carry neither; Giros is null when the
        /// constructor omits it.
        /// </summary>
        private sealed record ArquivoBackup(
            string Formato,
            int Versao,
            string Modelo,
            ushort IdModelo,
            string Serie,
            string Conexao,
            DateTime Em,
            JsonElement? Topologia,
            List<ItemBackup> Passos,
            List<ItemGiro>? Giros = null);

        /// <summary>
        /// Public, unlike the two records above; Giro, RxW, RxH and RxVarr stay null unless given.
        /// </summary>
        public sealed record ReceptoraLida(
            bool Respondeu,
            string Modelo,
            string Firmware,
            string Data,
            string Texto,
            RcfgClassica.Modulo Modulo,
            int Rodada,
            int? Giro = null,
            int? RxW = null,
            int? RxH = null,
            int? RxVarr = null);

        #endregion Backup

    }
}
