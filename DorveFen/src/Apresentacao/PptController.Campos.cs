/*
 * Holds a controller's settable fields and one static lock object shared across all instances.
 */
using System;
using System.IO;

namespace DorveFen.Apresentacao
{
    public sealed partial class PptController : IDisposable
    {
        public string Path = "";
        public string WindowInfo = "";
        public bool InTaskbar = true;

        private static readonly object s_appLock = new object();
    }
}
