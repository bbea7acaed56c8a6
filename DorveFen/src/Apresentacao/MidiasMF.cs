/*
 * Checks through Media Foundation, loaded at run time, whether this machine can open and decode a
 * media file. Codec names from the Sonda map to Media Foundation subtypes through Tabela. Decoder
 * enumerates the registered decoder transforms for a (video, subtype) pair and caches the first
 * name in _decoders until LimparCache empties it. Abrir and TestarDecodificacao create a source
 * reader from the path and list its streams with Faixas; TestarDecodificacao then asks for RGB32
 * or PCM output and reads up to 30 samples per stream. Every entry point calls Iniciar first, COM
 * methods are reached through raw vtable slots via F, and AudioPowerPoint reports the audio
 * sessions of running POWERPNT processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace DorveFen.Apresentacao;

// MÍDIAS — o lado Media Foundation da conferência: o que o Windows (e portanto o PowerPoint) abre e decodifica

internal static unsafe class MidiasMF
{
    /// <summary>Decodificador achado por (vídeo?, subtipo); o "forcar" da conferência limpa.</summary>
    static readonly Dictionary<(bool, Guid), string?> _decoders = new();
    /// <summary>
    /// Read and set only under the _decoders lock, so MFStartup runs once even when callers arrive
    /// concurrently.
    /// </summary>
    static bool _iniciado;

    /// <summary>
    /// Drops every cached lookup, including cached misses (null), so the next Decoder call
    /// enumerates the transforms again.
    /// </summary>
    public static void LimparCache() { lock (_decoders) _decoders.Clear(); }

    // ---------------------------------------------------------------- codecs

    static Guid Fcc(uint d1) => new(d1, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71);
    /// <summary>
    /// Packs the first four ASCII bytes of s little-endian into Data1 of the FOURCC-style subtype
    /// GUID, whose fixed tail bytes come from the uint overload. For "H264", Data1 becomes
    /// 0x34363248. The string needs at least four bytes or BitConverter throws.
    /// </summary>
    static Guid Fcc(string s) => Fcc(BitConverter.ToUInt32(Encoding.ASCII.GetBytes(s), 0));

    /// <summary>Os nomes de codec da Sonda e os subtipos MF de cada um (FOURCC ou WAVE_FORMAT).</summary>
    static readonly (string codec, Guid[] subs)[] Tabela =
    {
        ("h264", new[] { Fcc("H264") }), ("hevc", new[] { Fcc("HEVC") }), ("av1", new[] { Fcc("AV01") }),
        ("vp9", new[] { Fcc("VP90") }), ("vp8", new[] { Fcc("VP80") }),
        ("mpeg2", new[] { new Guid("e06d8026-db46-11cf-b4d1-00805f6cbbea") }), ("mpeg1", new[] { Fcc("MPG1") }),
        ("mpeg4", new[] { Fcc("MP4V"), Fcc("M4S2") }), ("h263", new[] { Fcc("H263") }),
        ("msmpeg4v3", new[] { Fcc("MP43") }), ("msmpeg4v2", new[] { Fcc("MP42") }), ("msmpeg4v1", new[] { Fcc("MPG4") }),
        ("wmv1", new[] { Fcc("WMV1") }), ("wmv2", new[] { Fcc("WMV2") }), ("wmv3", new[] { Fcc("WMV3") }), ("vc1", new[] { Fcc("WVC1") }),
        ("wmscreen", new[] { Fcc("MSS1"), Fcc("MSS2") }), ("mjpeg", new[] { Fcc("MJPG") }),
        ("dv", new[] { Fcc("dvsd"), Fcc("dv25"), Fcc("dv50"), Fcc("dvh1") }),
        ("aac", new[] { Fcc(0x1610), Fcc(0x1600) }), ("mp3", new[] { Fcc(0x0055) }), ("mp2", new[] { Fcc(0x0050) }),
        ("ac3", new[] { new Guid("e06d802c-db46-11cf-b4d1-00805f6cbbea") }), ("eac3", new[] { new Guid("a7fb87af-2d02-42fb-a4d4-05cd93843bdd") }),
        ("opus", new[] { Fcc(0x704F) }), ("vorbis", new[] { new Guid("8d2fd10b-5841-4a6b-8905-588fec1aded9") }),
        ("flac", new[] { Fcc(0xF1AC) }), ("alac", new[] { Fcc(0x6C61) }),
        ("wma", new[] { Fcc(0x0161) }), ("wmapro", new[] { Fcc(0x0162) }), ("wmalossless", new[] { Fcc(0x0163) }), ("wmavoice", new[] { Fcc(0x000A) }),
        ("dts", new[] { Fcc(0x0008) }), ("amr", new[] { Fcc(0x7361), Fcc(0x7362) }),
        ("alaw", new[] { Fcc(0x0006) }), ("ulaw", new[] { Fcc(0x0007) }), ("adpcm", new[] { Fcc(0x0002), Fcc(0x0011) }),
        ("pcm", new[] { Fcc(0x0001), Fcc(0x0003) }),
    };

    /// <summary>Nome da Sonda para um subtipo MF; fora da tabela, "fcc:XXXX" (ou o GUID).</summary>
    public static string CodecDe(Guid sub)
    {
        // Linear scan where the first entry whose list holds sub wins, so a subtype listed under
        // two names maps to the earlier one.
        foreach (var (codec, subs) in Tabela) if (subs.Contains(sub)) return codec;
        // Outside the table, a GUID with the FOURCC tail whose first four bytes (Data1,
        // little-endian) are printable ASCII is shown as "fcc:" plus those characters. A subtype
        // built from a small numeric tag has a 0x00 among those bytes, so it falls back to the
        // GUID text.
        var b = sub.ToByteArray();
        return Fcc(BitConverter.ToUInt32(b, 0)) == sub && b.Take(4).All(c => c is >= 0x20 and < 0x7F)
            ? "fcc:" + Encoding.ASCII.GetString(b, 0, 4) : sub.ToString();
    }

    /// <summary>
    /// Subtipos MF que decodificam a faixa: null = codec desconhecido; vazio = PCM, não precisa de
    /// decodificador. ProRes vai pelo próprio FOURCC da faixa (apch, apcn...).
    /// </summary>
    public static Guid[]? Subtypes(Faixa f)
    {
        // PCM needs no decoder, so callers get an empty array, not null, meaning there is nothing
        // to look up.
        if (f.Codec == "pcm") return Array.Empty<Guid>();
        // ProRes has no table row: its subtype comes from the stream's own four-character code,
        // and any other length yields null, as for an unknown codec.
        if (f.Codec == "prores") return f.Fourcc.Length == 4 ? new[] { Fcc(f.Fourcc) } : null;
        // Codec names are compared exactly and case-sensitively against the table.
        foreach (var (codec, subs) in Tabela) if (codec == f.Codec) return subs;
        return null;
    }

    /// <summary>O decodificador (MFT) registrado para o subtipo: o nome amigável, ou o CLSID; null se não há.</summary>
    public static string? Decoder(bool video, Guid subtype)
    {
        // The lock covers only the lookup and the store, not the enumeration, so two threads can
        // enumerate the same key at once. A cached null counts as a hit, so a missing decoder is
        // not searched for again until LimparCache.
        lock (_decoders) if (_decoders.TryGetValue((video, subtype), out var c)) return c;
        string? nome = null;
        try
        {
            Iniciar();
            // Input filter laid out as two consecutive GUIDs on the stack, major type then
            // subtype, as the enumeration expects.
            var entrada = stackalloc Guid[2];
            entrada[0] = video ? MaiorVideo : MaiorAudio; entrada[1] = subtype;
            IntPtr lista; uint n;
            // SYNCMFT | ASYNCMFT | HARDWARE | LOCALMFT | SORTANDFILTER
            if (MFTEnumEx(video ? CatVideoDec : CatAudioDec, 0x57, entrada, null, &lista, &n) >= 0 && lista != IntPtr.Zero)
            {
                // Every activation object in the returned array is released, but only the first
                // name in the order returned is kept, because of the ??=.
                for (uint i = 0; i < n; i++)
                {
                    var a = ((IntPtr*)lista)[i];
                    nome ??= NomeMft(a);
                    Marshal.Release(a);
                }
                // The array was allocated by the enumeration with the COM task allocator and is
                // freed after its elements are released.
                Marshal.FreeCoTaskMem(lista);
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        // If the Media Foundation DLLs or entry points are missing, nome stays null and is cached
        // like a real miss.
        lock (_decoders) _decoders[(video, subtype)] = nome;
        return nome;
    }

    /// <summary>
    /// Prefers the friendly-name string attribute, then the CLSID in braces, then the literal "MFT"
    /// if neither can be read.
    /// </summary>
    static string NomeMft(IntPtr ativar)
    {
        IntPtr s; uint n;
        var chave = MftNome;
        // IMFAttributes::GetAllocatedString
        if (((delegate* unmanaged[Stdcall]<IntPtr, Guid*, IntPtr*, uint*, int>)F(ativar, 13))(ativar, &chave, &s, &n) >= 0)
        {
            // n is the length in characters returned with the string, and the buffer is freed
            // whether or not the conversion succeeds.
            try { return Marshal.PtrToStringUni(s, (int)n); }
            finally { Marshal.FreeCoTaskMem(s); }
        }
        Guid clsid; chave = MftClsid;
        return GetGUID(ativar, &chave, &clsid) >= 0 ? clsid.ToString("B") : "MFT";
    }

    // ---------------------------------------------------------------- arquivo

    /// <summary>O Media Foundation abre o arquivo? E as faixas de vídeo/áudio que ele vê.</summary>
    public static (bool ok, List<(bool video, Guid sub, int w, int h)> faixas) Abrir(string path)
    {
        // The list is returned on every path, so on failure callers get an empty list and never
        // null.
        var faixas = new List<(bool video, Guid sub, int w, int h)>();
        IntPtr r = IntPtr.Zero;
        try
        {
            Iniciar();
            // A negative HRESULT means Media Foundation cannot open the path at all, so ok=false
            // comes with no streams.
            if (MFCreateSourceReaderFromURL(path, IntPtr.Zero, out r) < 0) return (false, faixas);
            // Stream indexes from Faixas are dropped here; only kind, subtype and frame size are
            // returned.
            foreach (var (_, video, sub, w, h) in Faixas(r)) faixas.Add((video, sub, w, h));
            return (true, faixas);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return (false, faixas); }
        finally { if (r != IntPtr.Zero) Marshal.Release(r); }
    }

    /// <summary>
    /// Decodifica de verdade uma amostra de cada faixa de vídeo (para RGB32) e de áudio (para PCM),
    /// pelo mesmo caminho que o PowerPoint usa. Uma entrada por faixa, na ordem do arquivo.
    /// </summary>
    public static List<(bool video, bool ok, string erro)> TestarDecodificacao(string path)
    {
        var res = new List<(bool video, bool ok, string erro)>();
        IntPtr attr = IntPtr.Zero, r = IntPtr.Zero;
        try
        {
            Iniciar();
            // One-slot attribute store handed to the reader, carrying only the advanced video
            // processing flag.
            Ok(MFCreateAttributes(out attr, 1));
            // o conversor de cor entra sozinho: qualquer saída do decodificador vira RGB32
            var adv = AdvVideo;
            // Slot 21 of the attribute object takes a GUID key and a 32-bit value. Setting
            // AdvVideo to 1 lets the reader insert the conversion that the RGB32 request below
            // relies on.
            Ok(((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)F(attr, 21))(attr, &adv, 1));
            int hr = MFCreateSourceReaderFromURL(path, attr, out r);
            // A file that cannot be opened returns an empty list, the same answer as a file with
            // no video or audio streams.
            if (hr < 0) return res;
            var faixas = Faixas(r);
            // Every stream is deselected first, so each can be selected, read and deselected alone
            // in the loop.
            SetSelecao(r, 0xFFFFFFFE /*todas*/, false);
            foreach (var (i, video, _, _, _) in faixas)
            {
                string erro = "";
                bool ok = false;
                IntPtr mt = IntPtr.Zero;
                try
                {
                    SetSelecao(r, i, true);
                    Ok(MFCreateMediaType(out mt));
                    // Video is asked for as RGB32 and audio as PCM; only major type and subtype
                    // are set, and size and rate are left to the reader.
                    Guid maior = video ? MaiorVideo : MaiorAudio, sub = video ? Rgb32 : Pcm, k1 = MtMaior, k2 = MtSub;
                    Ok(SetGUID(mt, &k1, &maior));
                    Ok(SetGUID(mt, &k2, &sub));
                    // IMFSourceReader::SetCurrentMediaType: falha aqui = não há decodificador que sirva
                    hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint*, IntPtr, int>)F(r, 7))(r, i, null, mt);
                    // The HRESULT prints as eight hex digits; for example, an hr of -1 shows as
                    // 0xFFFFFFFF.
                    if (hr < 0) erro = $"sem decodificador (0x{hr:X8})";
                    else
                    {
                        // A read can succeed with no sample and neither flag set, so up to 30
                        // reads are tried until a real sample, a failing HRESULT, the error bit
                        // (1) or the end bit (2) stops the loop.
                        for (int k = 0; k < 30 && !ok; k++)
                        {
                            // Synchronous read on stream i with no control flags; the sample is
                            // only released and its data is never looked at.
                            uint atual, flags; long ts; IntPtr amostra;
                            // IMFSourceReader::ReadSample
                            hr = ((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, uint*, uint*, long*, IntPtr*, int>)F(r, 9))(r, i, 0, &atual, &flags, &ts, &amostra);
                            if (hr < 0) { erro = $"decodificação falhou (0x{hr:X8})"; break; }
                            if (amostra != IntPtr.Zero) { Marshal.Release(amostra); ok = true; }
                            else if ((flags & 1) != 0) { erro = "erro na leitura"; break; }
                            else if ((flags & 2) != 0) { erro = "nenhuma amostra decodificada"; break; }
                        }
                        // Thirty empty reads with no flag also count as nothing decoded.
                        if (!ok && erro == "") erro = "nenhuma amostra decodificada";
                    }
                    // After the last read only the current stream was selected, so deselecting it
                    // leaves none selected for the next one.
                    SetSelecao(r, i, false);
                }
                catch (Exception e) { erro = e.Message; }
                finally { if (mt != IntPtr.Zero) Marshal.Release(mt); }
                // One entry per stream in Faixas order, success or not, so the results line up
                // with the stream order that Abrir reports.
                res.Add((video, ok, erro));
            }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or COMException) { }
        finally
        {
            if (r != IntPtr.Zero) Marshal.Release(r);
            if (attr != IntPtr.Zero) Marshal.Release(attr);
        }
        return res;
    }

    /// <summary>As faixas de vídeo e áudio do leitor: índice, tipo, subtipo e tamanho do quadro.</summary>
    static List<(uint i, bool video, Guid sub, int w, int h)> Faixas(IntPtr r)
    {
        // Walks stream indexes from 0 until the reader rejects one, looking only at the first
        // native type (index 0) of each stream.
        var l = new List<(uint, bool, Guid, int, int)>();
        for (uint i = 0; ; i++)
        {
            IntPtr mt;
            // IMFSourceReader::GetNativeMediaType; depois da última faixa, MF_E_INVALIDSTREAMNUMBER
            if (((delegate* unmanaged[Stdcall]<IntPtr, uint, uint, IntPtr*, int>)F(r, 5))(r, i, 0, &mt) < 0) break;
            try
            {
                Guid maior, sub; ulong tam = 0;
                // The keys are copied to locals because the COM calls need their addresses.
                Guid k1 = MtMaior, k2 = MtSub, k3 = MtTamanho;
                // Streams whose major type can't be read, or is neither video nor audio, are
                // skipped, but i still counts them, so it stays the reader's own stream number.
                if (GetGUID(mt, &k1, &maior) < 0 || (maior != MaiorVideo && maior != MaiorAudio)) continue;
                // The result of the subtype read is not checked.
                GetGUID(mt, &k2, &sub);
                // IMFAttributes::GetUINT64: largura nos 32 bits altos, altura nos baixos
                ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong*, int>)F(mt, 8))(mt, &k3, &tam);
                // When the frame size attribute is absent, tam stays 0, so w and h are 0. For
                // example, tam 0x0000078000000438 gives w 1920 and h 1080.
                l.Add((i, maior == MaiorVideo, sub, (int)(tam >> 32), (int)(tam & 0xFFFFFFFF)));
            }
            finally { Marshal.Release(mt); }
        }
        return l;
    }

    // ---------------------------------------------------------------- áudio do PowerPoint

    /// <summary>{powerpoint, sessoes[{placa, id, pico, ativa, padrao}]}: as sessões de áudio do POWERPNT em cada placa.</summary>
    public static object AudioPowerPoint()
    {
        // Ids of every running POWERPNT process; powerpoint=false tells the page that none was
        // found.
        var pids = Process.GetProcessesByName("POWERPNT").Select(p => p.Id).ToArray();
        var sessoes = new List<object>();
        string erro = "";
        try
        {
            // Any exception from Audio.Sessoes becomes erro, and the sessions already added are
            // still returned.
            foreach (var s in Audio.Sessoes(pids))
                sessoes.Add(new { placa = s.placa, id = s.id, pico = (double)s.pico, ativa = s.ativa, padrao = s.padrao });
        }
        catch (Exception e) { erro = e.Message; }
        // ok only reflects whether listing the sessions threw, not whether the process is running.
        return new { ok = erro == "", erro, powerpoint = pids.Length > 0, sessoes };
    }

    // ---------------------------------------------------------------- Media Foundation

    static readonly Guid MaiorVideo = new("73646976-0000-0010-8000-00AA00389B71");
    static readonly Guid MaiorAudio = new("73647561-0000-0010-8000-00AA00389B71");
    /// <summary>
    /// Rgb32 and Pcm use the numeric-tag form of Fcc, the same pattern as the WAVE_FORMAT entries
    /// in Tabela.
    /// </summary>
    static readonly Guid Rgb32 = Fcc(0x16);
    static readonly Guid Pcm = Fcc(0x1);
    /// <summary>
    /// Attribute keys for major type, subtype and frame size, used by GetGUID, SetGUID and the
    /// 64-bit read in Faixas.
    /// </summary>
    static readonly Guid MtMaior = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static readonly Guid MtSub = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static readonly Guid MtTamanho = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static readonly Guid AdvVideo = new("0f81da2c-b537-4672-a8b2-a681b17307a3");   // MF_SOURCE_READER_ENABLE_ADVANCED_VIDEO_PROCESSING
    /// <summary>
    /// Transform categories that Decoder passes to MFTEnumEx: one for video decoders, one for audio
    /// decoders.
    /// </summary>
    static readonly Guid CatVideoDec = new("d6c02d4b-6833-45b4-971a-05a4b04bab91");
    static readonly Guid CatAudioDec = new("9ea73fb4-ef7a-4559-8d5d-719d8f0426c7");
    static readonly Guid MftNome = new("314ffbae-5b41-4c95-9c19-4e7d586face3");    // MFT_FRIENDLY_NAME_Attribute
    static readonly Guid MftClsid = new("6821c42b-65a4-4e82-99bc-9a88205ecd0c");   // MFT_TRANSFORM_CLSID_Attribute

    /// <summary>
    /// COM initialization is per thread, so CoInitializeEx runs on every call in multithreaded mode
    /// with its result ignored, while MFStartup is process-wide and guarded by _iniciado.
    /// </summary>
    static void Iniciar()
    {
        CoInitializeEx(IntPtr.Zero, 0);
        lock (_decoders)
        {
            if (_iniciado) return;
            // If MFStartup fails, Ok throws and _iniciado stays false, so the next caller tries
            // again.
            Ok(MFStartup(0x00020070 /*MF_VERSION*/, 0));
            _iniciado = true;
        }
    }

    /// <summary>
    /// A COM object's first pointer-sized field points to its table of method pointers in
    /// declaration order, with IUnknown's three methods first, and i picks one entry.
    /// </summary>
    static void* F(IntPtr o, int i) => (*(void***)o)[i];
    /// <summary>
    /// Negative HRESULTs become exceptions; success codes, including positive ones, pass through.
    /// </summary>
    static void Ok(int hr) { if (hr < 0) Marshal.ThrowExceptionForHR(hr); }
    // IMFAttributes::GetGUID (10) e SetGUID (24)
    static int GetGUID(IntPtr o, Guid* k, Guid* v) => ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)F(o, 10))(o, k, v);
    static int SetGUID(IntPtr o, Guid* k, Guid* v) => ((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)F(o, 24))(o, k, v);
    // IMFSourceReader::SetStreamSelection
    static void SetSelecao(IntPtr r, uint i, bool sim) => ((delegate* unmanaged[Stdcall]<IntPtr, uint, int, int>)F(r, 4))(r, i, sim ? 1 : 0);

    /// <summary>
    /// HRESULTs come back as return values; no last-error is captured.
    /// </summary>
    [DllImport("ole32.dll")] static extern int CoInitializeEx(IntPtr reservado, uint modo);
    [DllImport("mfplat.dll")] static extern int MFStartup(uint versao, uint flags);
    [DllImport("mfplat.dll")] static extern int MFCreateAttributes(out IntPtr attr, uint n);
    [DllImport("mfplat.dll")] static extern int MFCreateMediaType(out IntPtr mt);
    /// <summary>
    /// The type filters are pointers so that null can mean any type, and Decoder passes null for
    /// the output filter.
    /// </summary>
    [DllImport("mfplat.dll")] static extern int MFTEnumEx(Guid categoria, uint flags, Guid* entrada, Guid* saida, IntPtr* ativadores, uint* n);
    /// <summary>
    /// Unicode, so the path reaches the native function as a wide string.
    /// </summary>
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)] static extern int MFCreateSourceReaderFromURL(string url, IntPtr attr, out IntPtr leitor);
}
