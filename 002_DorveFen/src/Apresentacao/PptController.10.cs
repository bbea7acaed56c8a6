using System;

namespace DorveFen.Apresentacao
{
    /// <summary>
    /// Controla o PowerPoint por Automation (COM).
    /// </summary>
    public sealed partial class PptController : IDisposable
    {
    }
}
