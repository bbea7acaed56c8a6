/*
 * Checks the Media Foundation helpers: how a subtype GUID is shown as text, and how HRESULTs
 * become messages and exceptions.
 */
using Xunit;
using DorveFen.Motor;

namespace DorveFen.Tests.MotorVideo;

public class MfApiTests
{
    [Fact]
    public void FourccDaAsLetrasSoParaSubtipoFourcc()
    {
        Assert.Equal("H264", MfApi.Fourcc(new Guid("34363248-0000-0010-8000-00aa00389b71")));
        // RGB32 (22) is not four letters, and MPEG-2 is not on the FOURCC base: both come back as the GUID.
        Assert.Equal("00000016-0000-0010-8000-00aa00389b71", MfApi.Fourcc(MfApi.RGB32));
        // A GUID that is not on the FOURCC base comes back in its lowercase "D" form, and
        // NomeCodec then maps that string to a readable codec name.
        var mpeg2 = MfApi.Fourcc(new Guid("E06D8026-DB46-11CF-B4D1-00805F6CBBEA"));
        Assert.Equal("e06d8026-db46-11cf-b4d1-00805f6cbbea", mpeg2);
        Assert.Equal("MPEG-2", SondaMf.NomeCodec(mpeg2));
    }

    [Fact]
    public void ExplicarDizONomeDoCodigoOuSoONumero()
    {
        // A known code yields its symbolic name plus the hex value; an unknown code yields only
        // "erro 0x…".
        var t = MfException.Explicar(unchecked((int)0xC00D36C4));
        Assert.Contains("MF_E_UNSUPPORTED_BYTESTREAM_TYPE", t);
        Assert.Contains("0xC00D36C4", t);
        Assert.Equal("erro 0x80001234", MfException.Explicar(unchecked((int)0x80001234)));
        var e = new MfException(unchecked((int)0xC00D5212), "decodificador");
        Assert.StartsWith("decodificador: MF_E_TOPO_CODEC_NOT_FOUND", e.Message);
        // Ok throws MfException for a negative (failure) code and returns quietly for a success
        // code such as 1.
        Assert.Throws<MfException>(() => MfApi.Ok(unchecked((int)0x80004005), "x"));
        MfApi.Ok(1, "x");                                  // S_FALSE não é falha
    }
}
