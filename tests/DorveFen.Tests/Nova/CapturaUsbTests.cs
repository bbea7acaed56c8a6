/*
 * Builds a pcapng capture in memory and checks that CapturaUsb.Analisar pairs the 55 AA requests
 * with their responses while skipping the USBC/USBS bulk envelopes around them. Bloco wraps a body
 * in a pcapng block. Pacote puts data behind a USB packet header inside an Enhanced Packet Block.
 * The test concatenates a section header, an interface description and seven packets, then reads
 * the result back.
 */
using System.Buffers.Binary;
using DorveFen.Nova.Classic;
using Xunit;

namespace DorveFen.Tests.Nova;

/// <summary>A leitura de uma captura USB (pcapng do USBPcap) montada aqui: os envelopes USBC/USBS
/// ficam de fora, os 55 AA viram pedidos e respostas.</summary>
public sealed class CapturaUsbTests
{
    private static byte[] Bloco(uint tipo, byte[] corpo)
    {
        // Block layout: type, total length, body padded to a multiple of 4, then the total length
        // again. A 5-byte body pads to 8, giving n = 12 + 8 = 20.
        var n = 12 + (corpo.Length + 3) / 4 * 4;
        var b = new byte[n];
        BinaryPrimitives.WriteUInt32LittleEndian(b, tipo);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), (uint)n);
        corpo.CopyTo(b, 8);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(n - 4), (uint)n);
        return b;
    }

    /// <summary>Um pacote do USBPcap: cabeçalho de 27 bytes (bulk) e os dados.</summary>
    private static byte[] Pacote(uint ts, bool entrada, byte[] dados)
    {
        var usb = new byte[27 + dados.Length];
        // Header fields sit at fixed offsets: the header length, the direction flag at 16 (1 =
        // device to host), bus 1, device 5, endpoint 0x81 or 0x01 to match the direction, transfer
        // type 3 and the data length at 23.
        BinaryPrimitives.WriteUInt16LittleEndian(usb, 27);
        usb[16] = (byte)(entrada ? 1 : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(usb.AsSpan(17), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(usb.AsSpan(19), 5);
        usb[21] = (byte)(entrada ? 0x81 : 0x01);
        usb[22] = 3;
        BinaryPrimitives.WriteUInt32LittleEndian(usb.AsSpan(23), (uint)dados.Length);
        dados.CopyTo(usb, 27);
        // Enhanced Packet Block body: interface 0, the timestamp (only its low word is set), the
        // captured and original lengths (both the whole USB packet), then the packet; the block
        // type is 6.
        var epb = new byte[20 + usb.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(epb.AsSpan(8), ts);
        BinaryPrimitives.WriteUInt32LittleEndian(epb.AsSpan(12), (uint)usb.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(epb.AsSpan(16), (uint)usb.Length);
        usb.CopyTo(epb, 20);
        return Bloco(6, epb);
    }

    [Fact]
    public void Analisar_AchaOs55AAEDeixaOsEnvelopesDeFora()
    {
        var pedido = Pacote55AA.MontarLeitura(7, 0, TipoDestino.Processadora, 0, 0, Reg.Modelo, 2);
        Pacote55AA.TentarLer(pedido, out var q, out _);
        var resposta = Pacote55AA.MontarResposta(q!, 0, new byte[] { 0x0C, 0x62 });
        var escrita = Pacote55AA.MontarEscrita(8, 0, TipoDestino.Receptora, 0, 0xFFFF, Reg.BrilhoGlobal, new byte[] { 0x80 });
        // Section header: byte-order magic, major version 1, and a section length of -1, meaning
        // not given.
        var shb = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(shb, 0x1A2B3C4D);
        BinaryPrimitives.WriteUInt16LittleEndian(shb.AsSpan(4), 1);
        BinaryPrimitives.WriteInt64LittleEndian(shb.AsSpan(8), -1);
        // Interface description with the link type from CapturaUsb.LinktypeUsbPcap and a snap
        // length of 65535; every packet refers to this single interface.
        var idb = new byte[8];
        BinaryPrimitives.WriteUInt16LittleEndian(idb, CapturaUsb.LinktypeUsbPcap);
        BinaryPrimitives.WriteUInt32LittleEndian(idb.AsSpan(4), 65535);
        // The seven packets run in this order: a CBW and the read request going out, its CSW
        // coming in, a CBW for a 276-byte reply, the reply, its CSW, and finally a write with no
        // reply. That last write is what produces the one unanswered-request warning.
        var arquivo = new[]
        {
            Bloco(0x0A0D0D0A, shb), Bloco(1, idb),
            Pacote(1, false, EnvelopeUsb.Cbw(1, pedido.Length, false)), Pacote(2, false, pedido),
            Pacote(3, true, Csw(0x55AA)), Pacote(4, false, EnvelopeUsb.Cbw(2, 276, true)),
            Pacote(5, true, resposta), Pacote(6, true, Csw(2)), Pacote(7, false, escrita),
        }.SelectMany(b => b).ToArray();

        // O CSW antes da resposta tem a etiqueta AA 55: lido como 55 AA, engoliria a resposta.
        var a = CapturaUsb.Analisar(arquivo);
        // Only the enhanced packets are counted, hence 7. The reply data must pair with the read,
        // and the envelopes must raise no checksum warning.
        Assert.Equal(("pcapng", 7), (a.Formato, a.Pacotes));
        var leitura = Assert.Single(a.Leituras);
        Assert.Equal(new byte[] { 0x0C, 0x62 }, leitura.Resposta!.Dados);
        Assert.Equal(Reg.BrilhoGlobal, Assert.Single(a.Escritas).Pedido.Endereco);
        Assert.Contains("1 pedido(s) sem resposta na captura.", a.Avisos);
        Assert.DoesNotContain(a.Avisos, x => x.Contains("checksum"));
    }

    private static byte[] Csw(uint tag)
    {
        // Builds a CSW from the USBS signature and the given tag; the remaining bytes stay zero.
        var b = new byte[EnvelopeUsb.TamanhoCsw];
        "USBS"u8.CopyTo(b);
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(4), tag);
        return b;
    }
}
