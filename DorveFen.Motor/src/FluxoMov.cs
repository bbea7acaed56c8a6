using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DorveFen.Motor;

/// <summary>
/// Um IStream só de leitura sobre uma <see cref="IFonteMov"/> (o arquivo cifrado do Banco, ou o
/// arquivo aberto como fluxo), para o Media Foundation ler pelo fluxo de bytes. O MF lê de mais de
/// uma thread: posição e leitura andam juntas sob a trava. Escrever e o resto não se faz aqui.
/// </summary>
[ComVisible(true)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class FluxoMov : IStream
{
    const int E_NOTIMPL = unchecked((int)0x80004001), STG_E_ACCESSDENIED = unchecked((int)0x80030005);
    readonly IFonteMov fonte;
    readonly object lk = new();
    long pos;

    public FluxoMov(IFonteMov fonte) => this.fonte = fonte;

    public void Read(byte[] pv, int cb, IntPtr pcbRead)
    {
        int n;
        lock (lk)
        {
            n = (int)Math.Clamp(fonte.Tamanho - pos, 0, Math.Min(cb, pv.Length));
            if (n > 0) fonte.Ler(pos, pv.AsSpan(0, n));
            pos += n;
        }
        if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
    }

    public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
    {
        long p;
        lock (lk)
        {
            // STREAM_SEEK_SET, STREAM_SEEK_CUR, STREAM_SEEK_END.
            p = dwOrigin switch { 0 => dlibMove, 1 => pos + dlibMove, 2 => fonte.Tamanho + dlibMove, _ => -1 };
            if (p < 0) throw new COMException("posição inválida", unchecked((int)0x80030019));   // STG_E_INVALIDFUNCTION
            pos = p;
        }
        if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, p);
    }

    public void Stat(out STATSTG pstatstg, int grfStatFlag) =>
        pstatstg = new STATSTG { type = 2, cbSize = fonte.Tamanho, grfMode = 0 };   // STGTY_STREAM, STGM_READ

    public void Write(byte[] pv, int cb, IntPtr pcbWritten) => throw new COMException("só leitura", STG_E_ACCESSDENIED);
    public void SetSize(long libNewSize) => throw new COMException("só leitura", STG_E_ACCESSDENIED);
    public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) => throw new COMException("", E_NOTIMPL);
    public void Commit(int grfCommitFlags) { }
    public void Revert() => throw new COMException("", E_NOTIMPL);
    public void LockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("", E_NOTIMPL);
    public void UnlockRegion(long libOffset, long cb, int dwLockType) => throw new COMException("", E_NOTIMPL);
    public void Clone(out IStream ppstm) => throw new COMException("", E_NOTIMPL);
}
