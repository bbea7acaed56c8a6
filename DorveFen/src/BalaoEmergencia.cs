namespace DorveFen;

/// <summary>
/// Balão de notificação do Windows para o aviso da saída de vídeo. Vive numa thread STA própria
/// que bombeia mensagens até o balão fechar (15 s); uma falha aqui nunca derruba o DorveFen.
/// </summary>
internal static class BalaoEmergencia
{
    public static void Mostrar(string texto)
    {
        try
        {
            // A thread of its own, so the caller is not blocked for the 15 s the balloon lives.
            var t = new Thread(() =>
            {
                try
                {
                    using var icone = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = System.Drawing.SystemIcons.Warning,
                        Visible = true,
                        Text = "DorveFen",                       // tooltip do ícone
                    };
                    // The 15000 ms timeout is only a hint; Windows decides how long the balloon
                    // really stays.
                    icone.ShowBalloonTip(15000, "DorveFen · saída de vídeo", texto, System.Windows.Forms.ToolTipIcon.Warning);
                    // bomba manual de mensagens até o balão fechar (15 s)
                    long fim = Environment.TickCount64 + 15000;
                    // The NotifyIcon handles its messages on the thread that created it. Without
                    // this loop the balloon and the icon would not be processed.
                    while (Environment.TickCount64 < fim)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        Thread.Sleep(100);
                    }
                    // Hidden explicitly before the using disposes the icon.
                    icone.Visible = false;
                }
                catch { }   // um aviso que falha não pode derrubar o DorveFen
            })
            {
                // A background thread, so an open balloon never keeps the process alive at exit.
                IsBackground = true,
                Name = "balão da saída sobre a mesa",
            };
            t.SetApartmentState(System.Threading.ApartmentState.STA);   // Shell_NotifyIcon
            t.Start();
        }
        catch { }
    }
}
