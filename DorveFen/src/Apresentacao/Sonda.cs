/*
 * Identifies a media file's container from its first 64 bytes. It then walks that container's
 * headers to collect a duration and a list of audio and video tracks with codec names, without
 * decoding any payload. The static Ler entry point opens the file, tests the signatures in a fixed
 * order and hands the stream to one container parser. That parser fills Container, Duracao, Faixas
 * and Protegida on the same Sonda instance, adding tracks through V and A. Bytes come from the
 * static Ler(Stream, long, int) helper, which returns a shorter array at end of file, so the
 * parsers check lengths before indexing. Private fields (_hdlr, _strh, _bytesSec) carry state
 * between chunks read in file order, so header chunks must come in the order each parser expects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DorveFen.Apresentacao
{
    /// <summary>
    /// Lê o cabeçalho do arquivo e reporta o CONTAINER e a DURAÇÃO,
    /// varrendo a estrutura (moov/atom tables no MP4, segmentos no MKV,
    /// pacotes no AVI, frames no MP3...) sem decodificar nada.
    /// </summary>
    public sealed class Sonda
    {
        /// <summary>
        /// Stays "?" only when the MPEG-audio fallback finds no frame sync; every other branch
        /// overwrites it.
        /// </summary>
        public string Container = "?";
        /// <summary>
        /// Stays 0 for parsers that never set it (AVI, TS, PS, Ogg, FLV, FLAC and others) and when
        /// no usable duration field is found.
        /// </summary>
        public double Duracao;          // segundos (0 = desconhecida)
        /// <summary>
        /// Appended in discovery order by V and A; may stay empty when a parser finds no stream
        /// headers.
        /// </summary>
        public List<Faixa> Faixas = new();
        /// <summary>
        /// Empty unless something failed: "curto" for files under 12 bytes, "desconhecido" when no
        /// signature or MPEG audio sync matched, otherwise an exception message.
        /// </summary>
        public string Erro = "";
        /// <summary>
        /// Set when an MP4 sample entry is encv or enca; the track is still listed, under the
        /// format from frma when that is present.
        /// </summary>
        public bool Protegida;        // DRM: encv/enca (sem chave não decodifica)

        /// <summary>
        /// Exceptions from opening or parsing are caught into Erro, and the partly filled result is
        /// still returned, so callers should check Erro and treat Faixas as possibly incomplete.
        /// </summary>
        public static Sonda Ler(string arquivo)
        {
            var r = new Sonda();
            try
            {
                // Sharing ReadWrite and Delete lets the probe open a file that another process is
                // still writing or removing; the using declaration closes it when Ler returns.
                using var f = new FileStream(arquivo, FileMode.Open, FileAccess.Read,
                                             FileShare.ReadWrite | FileShare.Delete);
                var h = new byte[64];
                int n = f.Read(h, 0, h.Length);
                // Fewer than 12 bytes could not hold the form type at offset 8 that the RIFF and
                // FORM checks read.
                if (n < 12) { r.Erro = "curto"; return r; }
                // ASCII decoding gives one char per byte, so these four characters line up with
                // the fourcc at offset o.
                string S(int o) => System.Text.Encoding.ASCII.GetString(h, o, 4);

                // Order matters: MP4 boxes are tested first by the type at offset 4, and MpegAudio
                // runs last as the fallback. TS requires LerTsSync to find four sync bytes one
                // packet apart, so a lone 0x47 first byte does not select it.
                if (S(4) is "ftyp" or "moov" or "mdat" or "wide" or "free" or "skip" or "pnot")
                    r.Mp4(f, h);
                else if (h.AsSpan(0, 16).SequenceEqual(G(AsfHeader)))
                    r.Asf(f);
                else if (S(0) == "RIFF" && S(8) == "AVI ")
                    r.Avi(f);
                else if (S(0) == "RIFF" && S(8) == "WAVE")
                    r.Wav(f);
                else if (h[0] == 0x1A && h[1] == 0x45 && h[2] == 0xDF && h[3] == 0xA3)
                    r.Mkv(f);
                else if (h[0] == 0x47 && n > 189 && LerTsSync(f, 188, 0))
                    r.Ts(f, 188, 0);
                else if (h[4] == 0x47 && LerTsSync(f, 192, 4)) // TS com prefixo de 4 bytes (m2ts/Blu-ray)
                    r.Ts(f, 192, 4);
                else if (h[0] == 0 && h[1] == 0 && h[2] == 1 && (h[3] is 0xBA or 0xB3))
                    r.Ps(f);
                else if (S(0) == "fLaC") { r.Container = "flac"; r.A("flac", "fLaC"); }
                else if (S(0) == "OggS") r.Ogg(f);
                else if (S(0) == "FORM" && (S(8) == "AIFF" || S(8) == "AIFC")) { r.Container = "aiff"; r.A(S(8) == "AIFC" ? "pcm" : "pcm", S(8)); }
                else if (S(0) == "MThd") { r.Container = "midi"; r.A("midi", "MThd"); }
                else if (Encoding.ASCII.GetString(h, 0, 5) == "#!AMR") { r.Container = "amr"; r.A("amr", "AMR"); }
                else if (Encoding.ASCII.GetString(h, 0, 3) == "FLV") r.Flv(h);
                else r.MpegAudio(f, h, n);
            }
            catch (Exception e) { r.Erro = e.Message; }
            return r;
        }

        /// <summary>Empilha uma faixa de vídeo.</summary>
        Faixa V(string codec, string fcc, int w = 0, int h = 0)
        {
            var x = new Faixa { Tipo = "video", Codec = codec, Fourcc = fcc, W = w, H = h };
            Faixas.Add(x);
            return x;
        }

        Faixa A(string codec, string fcc)
        {
            var x = new Faixa { Tipo = "audio", Codec = codec, Fourcc = fcc };
            Faixas.Add(x);
            return x;
        }

        /// <summary>
        /// Big-endian readers for MP4, EBML and TS fields; e.g. bytes 00 00 02 58 give BE32 = 600.
        /// </summary>
        static uint BE32(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);
        static ushort BE16(byte[] b, int o) => (ushort)(b[o] << 8 | b[o + 1]);
        /// <summary>
        /// Joins two BE32 halves, high word first.
        /// </summary>
        static ulong BE64(byte[] b, int o) => ((ulong)BE32(b, o) << 32) | BE32(b, o + 4);
        static uint LE32(byte[] b, int o) => BitConverter.ToUInt32(b, o);
        static ushort LE16(byte[] b, int o) => BitConverter.ToUInt16(b, o);
        /// <summary>
        /// Guid.ToByteArray puts the first three groups in little-endian order, the layout ASF
        /// stores on disk, so results compare directly with file bytes.
        /// </summary>
        static byte[] G(string g) => new System.Guid(g).ToByteArray(); // GUIDs em ordem little-endian (D1..D4)

        /// <summary>Lê <paramref name="n"/> bytes em <paramref name="pos"/> por completo — FileStream.Read pode
        /// devolver MENOS que o pedido; se o arquivo acabar antes, devolve só o que foi lido.</summary>
        static byte[] Ler(Stream f, long pos, int n)
        {
            // Seeking first lets callers jump anywhere; a read of 0 ends the loop, so the result
            // may be shorter than n or even empty.
            f.Position = pos;
            var o = new byte[n];
            int done = 0;
            while (done < n)
            {
                int k = f.Read(o, done, n - done);
                if (k <= 0) break;
                done += k;
            }
            return done == n ? o : o[..done];
        }

        // ---------------------------------------------------------------- MP4/MOV --
        void Mp4(Stream f, byte[] h)
        {
            // A file that opens with moov, mdat or another box instead of ftyp has no brand, so it
            // is treated as "qt  " and labelled mov.
            string brand = Encoding.ASCII.GetString(h, 4, 4) == "ftyp" ? Encoding.ASCII.GetString(h, 8, 4) : "qt  ";
            // The brand prefix picks the label, e.g. "M4A " gives m4a and "isom" falls through to
            // mp4.
            Container = brand.StartsWith("qt") ? "mov" : brand.StartsWith("M4A") ? "m4a"
                      : brand.StartsWith("3g") ? "3gp" : "mp4";
            Caixas(f, 0, f.Length, 0, "");
        }

        /// <summary>
        /// Recursive walk over the boxes between ini and fim. Only moov, trak, mdia, minf, stbl and
        /// edts are descended into, and the leaf boxes mvhd, hdlr and stsd supply duration, handler
        /// type and sample entry.
        /// </summary>
        void Caixas(Stream f, long ini, long fim, int nivel, string pai)
        {
            // Depth is capped at 12, and each step needs a full 8-byte header inside the range.
            for (long p = ini; p + 8 <= fim && nivel < 12;)
            {
                // Sixteen bytes cover the 64-bit extended size; near end of file fewer may come
                // back.
                var cab = Ler(f, p, 16);
                if (cab.Length < 8) return;
                long tam = BE32(cab, 0);
                string tipo = Encoding.ASCII.GetString(cab, 4, 4);
                int cabLen = 8;
                // Size 1 means a 64-bit size follows the type, which makes the header 16 bytes;
                // size 0 means the box runs to the end of the enclosing range.
                if (tam == 1 && cab.Length >= 16) { tam = (long)BE64(cab, 8); cabLen = 16; }
                else if (tam == 0) tam = fim - p;
                // A size below its own header length stops the walk, since p would not move past
                // the box. A box may overrun its parent by up to 8 bytes before it is rejected.
                if (tam < cabLen || p + tam > fim + 8) return;

                long pIni = p + cabLen;
                // Clamping keeps children inside the parent when a box used the tolerated overrun.
                long pFim = Math.Min(p + tam, fim);
                switch (tipo)
                {
                    case "moov": case "trak": case "mdia": case "minf": case "stbl": case "edts":
                        // Each trak starts with no handler, so the previous track's type cannot
                        // label this one; hdlr must be met before stsd inside the trak.
                        if (tipo == "trak") _hdlr = null;
                        Caixas(f, pIni, pFim, nivel + 1, tipo);
                        break;
                    case "mvhd":
                    {
                        // In v1 the creation and modification times are 64-bit, which puts the
                        // timescale at 20 and the duration at 24; in v0 they are 32-bit, which
                        // puts them at 12 and 16.
                        var d = Ler(f, pIni, 32);
                        if (d.Length >= 24)
                        {
                            if (d[0] == 1 && d.Length >= 32) // v1: timescale, duração 64
                            {
                                uint ts = BE32(d, 20); ulong dur = BE64(d, 24);
                                // Seconds are units divided by timescale, e.g. 36000 at timescale
                                // 600 gives 60 s; a zero timescale leaves Duracao unchanged.
                                if (ts > 0) Duracao = (double)dur / ts;
                            }
                            else // v0
                            {
                                uint ts = BE32(d, 12), dur = BE32(d, 16);
                                // An all-ones 32-bit duration is skipped rather than converted.
                                if (ts > 0 && dur != 0xFFFFFFFF) Duracao = (double)dur / ts;
                            }
                        }
                        break;
                    }
                    case "hdlr":
                    {
                        // handler_type sits after 4 bytes of version/flags and 4 pre_defined
                        // bytes.
                        var d = Ler(f, pIni, 12);
                        // Only a hdlr directly under mdia sets the track type.
                        if (d.Length >= 12 && pai == "mdia")
                            _hdlr = Encoding.ASCII.GetString(d, 8, 4);
                        break;
                    }
                    case "stsd":
                    {
                        // Capped at 64 KiB; only the first sample entry is parsed below.
                        var d = Ler(f, pIni, (int)Math.Min(pFim - pIni, 65536));
                        if (d.Length >= 16)
                        {
                            // [versão+flags u32][count u32][size u32][fmt fourcc][...]
                            int o = 8;
                            // The first entry's size field bounds the slice, clamped to the bytes
                            // read, so ent starts with that entry's own size and fourcc.
                            long sz = BE32(d, o);
                            string fmt = Encoding.ASCII.GetString(d, o + 4, 4);
                            var ent = d.AsSpan(o, (int)Math.Min(sz, d.Length - o)).ToArray();
                            // The handler type remembered for the current trak may be null here.
                            Entrada(_hdlr, fmt, ent);
                        }
                        break;
                    }
                }
                // Adding tam, which includes the header, reaches the next sibling; a size-0 box
                // moves p to fim and ends the loop.
                p += tam;
            }
        }

        /// <summary>
        /// Handler type of the current trak, set by hdlr, cleared at each trak and read when stsd
        /// is reached.
        /// </summary>
        string? _hdlr;
        private const string AsfHeader = "75B22630-668E-11CF-A6D9-00AA0062CE6C";
        /// <summary>
        /// Written by each strh and read by the following strf, so the two must come in that order
        /// inside a strl list.
        /// </summary>
        string? _strh;         // fourcc do strh do AVI

        /// <summary>
        /// Turns the first sample entry into a track. A visual entry has 16 bytes of entry header
        /// and 16 predefined/reserved bytes, so width and height sit at offsets 32 and 34.
        /// </summary>
        void Entrada(string? hdlr, string fmt, byte[] e)
        {
            // Encrypted entries take the original format from frma when found; otherwise the track
            // keeps encv or enca as its format.
            if (fmt is "encv" or "enca") { Protegida = true; fmt = Original(e) ?? fmt; }
            // With no handler, a format known to Mp4Video means video and anything else falls to
            // audio; handlers other than vide or soun add no track.
            if (hdlr == "vide" || (hdlr == null && Mp4Video(fmt) != null))
            {
                int w = e.Length >= 36 ? BE16(e, 32) : 0;
                int hh = e.Length >= 36 ? BE16(e, 34) : 0;
                V(Mp4Video(fmt) ?? "fcc:" + fmt, fmt, w, hh);
            }
            else if (hdlr == "soun" || hdlr == null)
            {
                // mp4a is refined by the esds object type and defaults to aac when no esds is
                // found.
                string c = fmt switch
                {
                    "mp4a" => Esds(e) ?? "aac",
                    "ac-3" => "ac3", "ec-3" => "eac3", "Opus" => "opus", "fLaC" => "flac",
                    "alac" => "alac", ".mp3" or "ms\0U" => "mp3",
                    "twos" or "lpcm" or "sowt" or "in24" or "fl64" or "in32" or "fl32" or "raw " or "NONE" => "pcm",
                    "ulaw" => "ulaw", "alaw" => "alaw", "samr" => "amr",
                    "dtsc" or "dtsh" or "dtsl" => "dts", "mlpa" => "truehd",
                    "ima4" => "adpcm",
                    _ => "fcc:" + fmt,
                };
                A(c, fmt);
            }
        }

        /// <summary>
        /// Finds the frma fourcc in the entry and returns the four characters after it, or null.
        /// </summary>
        static string? Original(byte[] e)
        {
            // ASCII decoding maps each byte to one char, so string indices equal byte offsets in
            // e.
            var s = Encoding.ASCII.GetString(e);
            int i = s.IndexOf("frma", StringComparison.Ordinal);
            return i > 0 && i + 8 <= s.Length ? s.Substring(i + 4, 4) : null;
        }

        /// <summary>
        /// Maps an MP4 visual fourcc to a codec name; null means "not video", which Entrada uses to
        /// fall back to audio when no handler is known.
        /// </summary>
        static string? Mp4Video(string fmt) => fmt switch
        {
            "avc1" or "avc2" or "avc3" or "avc4" => "h264",
            "hvc1" or "hev1" or "dvh1" or "dvhe" => "hevc",
            "av01" => "av1",
            "vp09" => "vp9",
            "vp08" => "vp8",
            "mp4v" => "mpeg4",
            "s263" or "h263" or "H263" => "h263",
            // ProRes (APCH/APCN/APCS/APCO/AP4H/AP4X)
            "apch" or "apcn" or "apcs" or "apco" or "ap4h" or "ap4x" => "prores",
            // Formatos de difusão (HDV/XDCAM/DVCPRO/DNxHD/IMX/Hap/DXV)
            "jpeg" or "mjpa" or "mjpb" or "MJPG" => "mjpeg",
            "dvc " or "dvcp" or "dvpp" or "dv5n" or "dv5p" or "dvh5" or "dvh6" or "dvhp" or "dvhq" => "dv",
            "m2v1" or "mp2v" or "xd5c" or "xd5b" or "xd5e" or "xdv4" or "xdv7" or "xdvc" or "hdv2"
                or "hdv3" or "mx5p" => "mpeg2",
            "mp1v" or "m1v " => "mpeg1",
            "AVdn" or "AVdh" => "dnxhd",
            "Hap1" or "Hap5" or "HapY" or "HapM" or "HapA" => "hap",
            "DXDI" or "DXD3" => "dxv",
            "rle " or "png " or "raw " or "2vuy" or "v210" or "yuv2" or "tiff" => "fcc:" + fmt,
            "cvid" => "cinepak",
            "SVQ1" or "SVQ3" => "sorenson",
            "WMV3" => "wmv3",
            "WVC1" => "vc1",
            _ => null,
        };

        /// <summary>
        /// Follows the ES descriptor (tag 0x03) and the DecoderConfig descriptor (tag 0x04) to the
        /// objectTypeIndication byte. A tag mismatch or a short buffer returns null, and an
        /// unlisted object type is reported as aac.
        /// </summary>
        static string? Esds(byte[] e)
        {
            var s = Encoding.ASCII.GetString(e);
            int i = s.IndexOf("esds", StringComparison.Ordinal);
            if (i < 0) return null;
            // Skips the 4-byte 'esds' type and 4 bytes of version and flags.
            int o = i + 8; // versão+flags
            // ES_Descr(0x03) len DecoderConfig(0x04) len objectType
            if (o >= e.Length || e[o] != 0x03) return null;
            o++;
            Lendo(ref o, e);
            if (o + 3 > e.Length) return null;
            o += 2; // ES_ID
            byte fl = e[o++];
            // Flag bits 0x80, 0x40 and 0x20 add a 2-byte dependent ES_ID, a length-prefixed URL
            // and a 2-byte OCR ES_ID, in that order.
            if ((fl & 0x80) != 0) o += 2;
            if ((fl & 0x40) != 0 && o < e.Length) o += 1 + e[o];
            if ((fl & 0x20) != 0) o += 2;
            if (o >= e.Length || e[o] != 0x04) return null;
            o++;
            Lendo(ref o, e);
            if (o >= e.Length) return null;
            byte ot = e[o];
            return ot switch
            {
                0x40 or 0x66 or 0x67 or 0x68 => "aac",
                0x69 or 0x6B => "mp3",
                0xA5 => "ac3", 0xA6 => "eac3",
                0xAD => "opus", 0xDD => "vorbis", 0xA9 => "dts",
                _ => "aac",
            };
        }

        /// <summary>
        /// Consumes a descriptor length of up to four bytes, seven bits each, continuing while the
        /// top bit is set. For example, 80 80 80 22 gives 34 and moves o by 4; callers only use the
        /// moved offset.
        /// </summary>
        static int Lendo(ref int o, byte[] e)
        {
            int v = 0;
            for (int k = 0; k < 4 && o < e.Length; k++)
            { byte b = e[o++]; v = (v << 7) | (b & 0x7F); if ((b & 0x80) == 0) break; }
            return v;
        }

        // ------------------------------------------------------------------- ASF --
        void Asf(Stream f)
        {
            // Provisional; replaced at the end by wmv or wma.
            Container = "asf";
            var ini = Ler(f, 0, 30);
            // The header object's 64-bit size follows its 16-byte GUID and is read as two
            // little-endian halves.
            long sz = (long)LE32(ini, 16) | ((long)LE32(ini, 20) << 32);
            // The whole header object is loaded, at least 30 bytes and at most 8 MiB.
            var arq = Ler(f, 0, (int)Math.Min(Math.Max(sz, 30), 8 * 1024 * 1024));

            byte[] GUID_FEED = G("B7DC0791-A9B7-11CF-8EE6-00C00C205365");
            byte[] GUID_ST = G("F8699E40-5B4D-11CF-A8FD-00805F5C442B");
            byte[] GUID_VID = G("BC19EFC0-5B4D-11CF-A8FD-00805F5C442B");   // video-media obj type
            byte[] GUID_FILE = G("8CABDCA1-A947-11CF-8EE4-00C00C205365");

            var span = arq.AsSpan();
            // A byte-by-byte GUID search after the header object's 30-byte prefix; the bound keeps
            // an object header plus 54 stream-property bytes inside the buffer.
            for (int i = 30; i + 24 + 54 < arq.Length; i++)
            {
                // File Properties: duração (unidades de 100ns) e preroll (ms)
                if (span.Slice(i, 16).SequenceEqual(GUID_FILE) && i + 24 + 72 <= arq.Length)
                {
                    // Play duration lies 40 bytes into the File Properties data and preroll 16
                    // bytes later. For example, 600000000 units with 3000 ms of preroll gives 60 −
                    // 3 = 57 s.
                    ulong dur100 = BitConverter.ToUInt64(arq, i + 24 + 40);
                    ulong preroll = BitConverter.ToUInt64(arq, i + 24 + 56);
                    // Max with zero stops a preroll longer than the duration from giving a
                    // negative value.
                    Duracao = Math.Max(0, dur100 / 1e7 - preroll / 1000.0);
                }
                if (!span.Slice(i, 16).SequenceEqual(GUID_FEED)) continue;
                // Stream Properties: o tipo de stream (GUID) vem logo após o cabeçalho do objeto
                int d = i + 24;
                var obj2 = span.Slice(d, 16);
                // Type-specific data starts 54 bytes in, after the stream-type GUID, the
                // error-correction GUID, an 8-byte time offset, two 4-byte lengths, 2-byte flags
                // and 4 reserved bytes.
                int f1 = d + 16 + 16 + 8 + 4 + 4 + 2 + 4;
                // Thirty bytes must remain so that the video branch can read the fourcc at f1+27.
                if (f1 + 30 > arq.Length) continue;
                // Audio Media Header (ACM): formatTag u16, ch u16, SR u32, ...
                if (obj2.SequenceEqual(GUID_ST))
                {
                    // Audio data opens with a WAVEFORMATEX; its tag is kept in hex as the fourcc,
                    // e.g. 353 becomes "0x0161".
                    int t = LE16(arq, f1);
                    A(WaveTag(t), "0x" + t.ToString("X4"));
                }
                else if (obj2.SequenceEqual(GUID_VID))
                {
                    // Video data holds width, height, a flag byte and a 2-byte size, then a
                    // BITMAPINFOHEADER whose compression fourcc is 16 bytes in.
                    int w = (int)LE32(arq, f1), hh = (int)LE32(arq, f1 + 4);
                    string fcc = Encoding.ASCII.GetString(arq, f1 + 11 + 16, 4);
                    V(VfwCodec(fcc), fcc, w, hh);
                }
                // Together with the loop increment this skips the matched 24-byte object header.
                i += 23;
            }
            // Any video stream makes the file wmv; otherwise it is wma, even when no stream was
            // recognised.
            Container = Faixas.Any(x => x.Tipo == "video") ? "wmv" : "wma";
        }

        // ------------------------------------------------------------------- AVI --
        void Avi(Stream f)
        {
            Container = "avi";
            // Starts after the 12-byte RIFF header; the walk stops at 16 MiB or at the movi list.
            long p = 12, fim = Math.Min(f.Length, 16 * 1024 * 1024);
            AviLista(f, p, fim, 0);
        }

        /// <summary>
        /// Walks one level of RIFF chunks and descends only into hdrl and strl lists, up to depth
        /// 6; each strh/strf pair of type vids or auds adds a track.
        /// </summary>
        void AviLista(Stream f, long p, long fim, int nivel)
        {
            while (p + 8 <= fim && nivel < 6)
            {
                var c = Ler(f, p, 12);
                if (c.Length < 8) return;
                string tipo = Encoding.ASCII.GetString(c, 0, 4);
                long tam = LE32(c, 4);
                // List content starts after the 4-byte list type, so children run from p+12 to
                // p+8+tam.
                if (tipo == "LIST" && c.Length >= 12)
                {
                    string sub = Encoding.ASCII.GetString(c, 8, 4);
                    // Reaching movi ends this level's walk, before the media data.
                    if (sub == "movi") return;
                    if (sub is "hdrl" or "strl") AviLista(f, p + 12, Math.Min(p + 8 + tam, fim), nivel + 1);
                }
                else if (tipo == "strh")
                {
                    var d = Ler(f, p + 8, 8);
                    _strh = Encoding.ASCII.GetString(d, 0, 4); // vids/auds/mids/txts
                }
                else if (tipo == "strf")
                {
                    var d = Ler(f, p + 8, (int)Math.Min(tam, 64));
                    if (_strh == "vids" && d.Length >= 20)
                    {
                        string fcc = Encoding.ASCII.GetString(d, 16, 4);
                        // BITMAPINFOHEADER: width at 4, height at 8 and compression at 16; the
                        // height is made absolute because a negative value marks a top-down
                        // bitmap.
                        V(VfwCodec(fcc), fcc, (int)LE32(d, 4), Math.Abs((int)LE32(d, 8)));
                    }
                    else if (_strh == "auds" && d.Length >= 2)
                    {
                        int t = LE16(d, 0);
                        // For tag 0xFFFE the codec comes from the first two bytes of the SubFormat
                        // GUID at offset 24, while the fourcc still records 0xFFFE.
                        A(WaveTag(t == 0xFFFE && d.Length >= 26 ? LE16(d, 24) : t), "0x" + t.ToString("X4")); // SubFormat GUID → tag
                    }
                }
                // Chunks are padded to even length, so an odd size skips one more byte; e.g. tam 5
                // moves p by 14.
                p += 8 + tam + (tam & 1);
            }
        }

        // ------------------------------------------------------------------- WAV --
        int _bytesSec;
        /// <summary>
        /// Takes the codec and the byte rate from fmt, then divides the data chunk size by that
        /// rate. If data comes before fmt, _bytesSec is still 0 and the duration stays unset.
        /// </summary>
        void Wav(Stream f)
        {
            Container = "wav";
            long p = 12, fim = Math.Min(f.Length, 1 << 20);
            while (p + 8 <= fim)
            {
                var c = Ler(f, p, 8);
                if (c.Length < 8) return;
                string tipo = Encoding.ASCII.GetString(c, 0, 4);
                long tam = LE32(c, 4);
                if (tipo == "fmt ")
                {
                    var d = Ler(f, p + 8, (int)Math.Min(tam, 64));
                    int t = LE16(d, 0);
                    // Same extensible handling as AVI: the SubFormat's first two bytes replace the
                    // tag.
                    if (t == 0xFFFE && d.Length >= 26) t = LE16(d, 24);
                    int bps = d.Length >= 12 ? (int)LE32(d, 8) : 0;
                    A(WaveTag(t), "0x" + t.ToString("X4"));
                    // nAvgBytesPerSec from offset 8; e.g. 176,400 bytes/s and a 1,764,000-byte
                    // data chunk give 10 s.
                    _bytesSec = bps;
                }
                else if (tipo == "data" && _bytesSec > 0)
                    Duracao = (double)tam / _bytesSec;
                p += 8 + tam + (tam & 1);
            }
        }

        /// <summary>
        /// Unlisted tags come back as "tag:" plus four hex digits, e.g. 0x0031 gives "tag:0031".
        /// </summary>
        public static string WaveTag(int tag) => tag switch
        {
            1 or 3 => "pcm",
            2 or 17 => "adpcm",       // MS-ADPCM e IMA-ADPCM
            6 => "alaw", 7 => "ulaw",
            80 => "mp2", 85 => "mp3",
            353 => "wma", 354 => "wmapro", 355 => "wmalossless", 10 => "wmavoice",
            0x2000 => "ac3", 0x2001 => "dts",
            255 or 0x1600 or 0x1610 or 0x706D => "aac",
            0x704F => "opus",
            0xF1AC => "flac",
            0x7361 or 0x7362 => "amr",
            _ => "tag:" + tag.ToString("X4"),
        };

        /// <summary>Mapeia fourcc de VfW (AVI/ASF) para um nome de codec.</summary>
        public static string VfwCodec(string fcc) => fcc.ToUpperInvariant().TrimEnd('\0') switch
        {
            "H264" or "X264" or "AVC1" or "DAVC" => "h264",
            "HEVC" or "HEV1" or "HVC1" or "H265" or "X265" => "hevc",
            "XVID" or "DIVX" or "DX50" or "FMP4" or "MP4V" or "M4S2" or "MP4S" or "3IV2" => "mpeg4",
            "DIV3" or "MP43" or "DIV4" => "msmpeg4v3",
            "MP42" => "msmpeg4v2",
            "MPG4" => "msmpeg4v1",
            "MJPG" or "AVRN" or "LJPG" => "mjpeg",
            "DVSD" or "DV25" or "DV50" or "CDVC" or "DVHD" => "dv",
            "WMV1" => "wmv1", "WMV2" => "wmv2", "WMV3" => "wmv3",
            "WVC1" or "WMVA" => "vc1",
            "MSS1" or "MSS2" => "wmscreen",
            "MPG2" or "MPEG" or "MX5P" => "mpeg2",
            "MPG1" => "mpeg1",
            "VP80" => "vp8", "VP90" => "vp9", "AV01" => "av1",
            "CVID" => "cinepak",
            "IV50" or "IV41" or "IV32" => "indeo",
            "HFYU" or "FFVH" => "huffyuv",
            "ULRG" or "ULY0" or "ULY2" or "ULRA" or "UQY2" => "utvideo",
            // RGB/YUV não comprimido (DIB): formato bruto
            "" or "\0\0\0\0" or "DIB " or "RGB " => "rgb",
            "I420" or "IYUV" or "YV12" or "YUY2" or "UYVY" or "NV12" => "yuv",
            _ => "fcc:" + fcc,
        };

        // ------------------------------------------------------------------- MKV --
        void Mkv(Stream f)
        {
            // Stays mkv unless the EBML header's DocType reads webm.
            Container = "mkv";
            long p = 0, fim = f.Length;
            // EBML header
            var (id, sz, hlen) = Ebml(f, p);
            // The first element must be the EBML header, otherwise only the label is reported.
            if (id != 0x1A45DFA3) return;

            // DocType "webm" no cabeçalho EBML
            {
                var eb = Ler(f, p + hlen, (int)Math.Min(sz, 256));
                for (int k = 0; k < eb.Length - 3;)
                {
                    var (ei, es, el) = EbmlMem(eb, k);
                    if (el == 0) break;
                    // DocType text is clamped to the bytes read, and trailing NULs are trimmed
                    // before the comparison.
                    if (ei == 0x4282 && Encoding.ASCII.GetString(eb, k + el, (int)Math.Min(es, eb.Length - k - el)).TrimEnd('\0') == "webm")
                        Container = "webm";
                    k += el + (int)es;
                }
            }

            // The Segment begins right after the EBML header body.
            p += hlen + sz;
            // Segment
            var (sid, ssz, slen) = Ebml(f, p);
            if (sid != 0x18538067) return;
            long segIni = p + slen;
            // An unknown Segment size (-1) runs to the end of the file.
            long segFim = ssz < 0 ? fim : Math.Min(fim, segIni + ssz);

            p = segIni;
            int vistos = 0;
            // Walks up to 4096 top-level children in order; Info counts only if it comes before
            // Tracks or a Cluster, since either one ends the walk.
            while (p < segFim && vistos++ < 4096)
            {
                var (eid, esz, elen) = Ebml(f, p);
                if (elen == 0) return;
                if (eid == 0x1549A966) // Info
                {
                    // Info bodies of 0 bytes or of 64 KiB and more are skipped.
                    if (esz > 0 && esz < 65536) Info(Ler(f, p + elen, (int)esz));
                }
                else if (eid == 0x1654AE6B) // Tracks
                {
                    // Tracks of unknown size get the next 1 MiB, and known sizes are capped at 4
                    // MiB; nothing after Tracks is needed.
                    Trilhas(Ler(f, p + elen, (int)(esz < 0 ? 1 << 20 : Math.Min(esz, 4 << 20))));
                    return;
                }
                else if (eid == 0x1F43B675) return; // Cluster: geralmente o Info vem antes
                // An unknown-size element has no end to skip to, so the walk stops.
                if (esz < 0) return;
                p += elen + esz;
            }
        }

        /// <summary>
        /// Reads the scale (starting at 1,000,000) and the duration, then sets Duracao = duration ×
        /// scale / 1e9. For example, 5000 at the default scale gives 5 s, and a missing duration
        /// gives 0.
        /// </summary>
        void Info(byte[] b)
        {
            double scale = 1_000_000; double dur = 0;
            int o = 0;
            while (o < b.Length)
            {
                var (id, sz, len) = EbmlMem(b, o);
                if (len == 0 || sz < 0) break;
                int p = o + len;
                if (id == 0x2AD7B1) scale = Uint(b, p, (int)sz);
                // A 4- or 8-byte big-endian float; other sizes give 0.
                if (id == 0x4489 && p + sz <= b.Length)
                    dur = sz == 4 ? BitConverter.ToSingle(Rev(b, p, 4), 0)
                        : sz == 8 ? BitConverter.ToDouble(Rev(b, p, 8), 0) : 0;
                o = p + (int)sz;
            }
            Duracao = dur * scale / 1e9;
        }

        /// <summary>
        /// Copies n bytes and reverses them on little-endian hosts so that BitConverter reads the
        /// big-endian value.
        /// </summary>
        static byte[] Rev(byte[] b, int o, int n) { var x = b.AsSpan(o, n).ToArray(); if (BitConverter.IsLittleEndian) Array.Reverse(x); return x; }

        /// <summary>
        /// Hands each child with ID 0xAE to Trilha, with its length clamped to the bytes read.
        /// </summary>
        void Trilhas(byte[] b)
        {
            int o = 0;
            while (o < b.Length)
            {
                var (id, sz, len) = EbmlMem(b, o);
                if (len == 0 || sz < 0) break;
                if (id == 0xAE) Trilha(b, o + len, (int)Math.Min(sz, b.Length - o - len));
                o += len + (int)sz;
            }
        }

        /// <summary>
        /// Collects the track type, the codec ID and, from the 0xE0 child, IDs 0xB0 and 0xBA as
        /// width and height; types other than 1 and 2 add no track.
        /// </summary>
        void Trilha(byte[] b, int ini, int len)
        {
            long tipo = 0; string codec = ""; int w = 0, h = 0;
            int o = ini; var fim = ini + len;
            while (o < fim)
            {
                var (id, sz, l) = EbmlMem(b, o);
                if (l == 0 || sz < 0) break;
                int p = o + l;
                if (id == 0x83) tipo = Uint(b, p, (int)sz);            // TrackType
                if (id == 0x86) codec = Encoding.ASCII.GetString(b, p, (int)Math.Min(sz, b.Length - p)).TrimEnd('\0'); // CodecID
                if (id == 0xE0)
                {
                    int k = p;
                    while (k < p + sz)
                    {
                        var (id2, s2, l2) = EbmlMem(b, k);
                        if (l2 == 0 || s2 < 0) break;
                        if (id2 == 0xB0) w = (int)Uint(b, k + l2, (int)s2);
                        if (id2 == 0xBA) h = (int)Uint(b, k + l2, (int)s2);
                        k += l2 + (int)s2;
                    }
                }
                o = p + (int)sz;
            }
            // The raw CodecID is kept as the fourcc.
            if (tipo == 1) V(MkvCodec(codec), codec, w, h);
            else if (tipo == 2) A(MkvCodec(codec), codec);
        }

        /// <summary>
        /// Exact IDs first, then prefixes; e.g. "A_PCM/INT/LIT" gives pcm and "V_FOO" gives
        /// "mkv:V_FOO".
        /// </summary>
        static string MkvCodec(string c) => c switch
        {
            "V_MPEG4/ISO/AVC" => "h264",
            "V_MPEGH/ISO/HEVC" => "hevc",
            "V_AV1" => "av1",
            "V_VP9" => "vp9", "V_VP8" => "vp8",
            "V_MPEG2" => "mpeg2", "V_MPEG1" => "mpeg1",
            "V_MPEG4/ISO/SP" or "V_MPEG4/ISO/ASP" or "V_MPEG4/ISO/AP" => "mpeg4",
            "V_PRORES" => "prores", "V_THEORA" => "theora",
            "V_MJPEG" => "mjpeg", "V_MS/VFW/FOURCC" => "vfw",
            "A_AAC" => "aac", "A_MPEG/L3" => "mp3", "A_MPEG/L2" or "A_MPEG/L1" => "mp2",
            "A_AC3" => "ac3", "A_EAC3" => "eac3", "A_OPUS" => "opus",
            "A_VORBIS" => "vorbis", "A_FLAC" => "flac", "A_DTS" => "dts", "A_TRUEHD" => "truehd",
            "A_ALAC" => "alac",
            _ => c.StartsWith("V_MPEG4/ISO/") ? "mpeg4" : c.StartsWith("A_AAC") ? "aac"
                 : c.StartsWith("A_PCM") ? "pcm" : "mkv:" + c,
        };

        /// <summary>
        /// Big-endian unsigned value of n bytes, stopping at the buffer end; e.g. 07 80 gives 1920.
        /// </summary>
        static long Uint(byte[] b, int o, int n) { long v = 0; for (int i = 0; i < n && o + i < b.Length; i++) v = (v << 8) | b[o + i]; return v; }

        /// <summary>Lê um elemento EBML: (id, tamanho, bytes consumidos). Tamanho -1 = “até o fim”.</summary>
        static (long id, long size, int len) Ebml(Stream f, long p) => EbmlMem(Ler(f, p, 12), 0);

        /// <summary>
        /// IDs keep their length-marker bits, so they compare with values like 0x1A45DFA3 as
        /// written; sizes have the marker masked off. A len of 0 signals unparsable bytes, and
        /// callers stop on it.
        /// </summary>
        static (long id, long size, int len) EbmlMem(byte[] b, int o)
        {
            if (o >= b.Length) return (0, 0, 0);
            int idl = Vlen(b[o]);
            // IDs longer than 4 bytes are rejected, and a size byte must follow the ID.
            if (idl == 0 || idl > 4 || o + idl >= b.Length) return (0, 0, 0);
            long id = 0; for (int i = 0; i < idl; i++) id = (id << 8) | b[o + i];
            int szl = Vlen(b[o + idl]);
            if (szl == 0 || o + idl + szl > b.Length) return (0, 0, 0);
            // For example, size byte 0x82 has length 1 and value 2; all value bits set means
            // unknown size, returned as -1, so a lone 0xFF gives -1.
            long sz = b[o + idl] & (0xFF >> szl);
            bool unk = sz == (0xFF >> szl);
            for (int i = 1; i < szl; i++) { sz = (sz << 8) | b[o + idl + i]; if (b[o + idl + i] != 0xFF) unk = false; }
            return (id, unk ? -1 : sz, idl + szl);
        }

        /// <summary>
        /// One plus the position of the highest set bit counted from the top: 0x1A gives 4, 0x82
        /// gives 1 and 0 gives 0.
        /// </summary>
        static int Vlen(byte c) { for (int i = 0; i < 8; i++) if ((c & (0x80 >> i)) != 0) return i + 1; return 0; }

        // -------------------------------------------------------------- MPEG TS --
        static bool LerTsSync(Stream f, int pk, int off)
        {
            // Requires four packets, pk bytes apart from off, each starting with 0x47; a shorter
            // file fails.
            var b = Ler(f, 0, pk * 4);
            for (int i = 0; i < 4; i++) if (b.Length <= off + i * pk || b[off + i * pk] != 0x47) return false;
            return true;
        }

        /// <summary>
        /// Finds the first PAT to learn the PMT PID, then lists the streams of the first PMT
        /// section after it; a PMT before the PAT is not seen.
        /// </summary>
        void Ts(Stream f, int pk, int off)
        {
            Container = "mpegts";
            var b = Ler(f, 0, (int)Math.Min(f.Length, 4 * 1024 * 1024));
            int pmt = -1;
            // Packets are pk apart but each is parsed as 188 bytes from o, so the m2ts prefix lies
            // before o.
            for (int o = off; o + 188 <= b.Length; o += pk)
            {
                if (b[o] != 0x47) continue;
                int pid = ((b[o + 1] & 0x1F) << 8) | b[o + 2];
                // Only packets that start a section carry the pointer field parsed below.
                if ((b[o + 1] & 0x40) == 0) continue;            // PUSI
                int afc = (b[o + 3] >> 4) & 3;
                int p = o + 4;
                // Control value 2 means no payload; 3 means an adaptation field whose length byte
                // is skipped first.
                if (afc == 2) continue;
                if (afc == 3) p += 1 + b[p];
                if (p >= o + 188) continue;
                p += 1 + b[p];                                    // pointer field
                if (p + 12 > o + 188) continue;
                // Only the first PAT counts; its entries start 8 bytes into the section, and
                // program number 0 makes the code take the next entry's PID.
                if (pid == 0 && b[p] == 0x00 && pmt < 0)
                    pmt = (BE16(b, p + 8) == 0) ? (BE16(b, p + 14) & 0x1FFF) : (BE16(b, p + 10) & 0x1FFF);
                else if (pid == pmt && b[p] == 0x02)
                {
                    int seclen = BE16(b, p + 1) & 0xFFF;
                    int pil = BE16(b, p + 10) & 0xFFF;
                    int e = p + 12 + pil;
                    // Section length minus the 4-byte CRC, clamped to this packet, bounds the
                    // entry loop.
                    int fim = Math.Min(p + 3 + seclen - 4, o + 188);
                    while (e + 5 <= fim)
                    {
                        // Each entry is a type byte, a 2-byte PID and a 12-bit descriptor length,
                        // 5 bytes before its descriptors.
                        int st = b[e]; int esl = BE16(b, e + 3) & 0xFFF;
                        // Type 0x06 is resolved through Desc; unlisted types give null and add no
                        // track.
                        string? c = st switch
                        { 0x01 => "mpeg1", 0x02 => "mpeg2", 0x10 => "mpeg4", 0x1B => "h264", 0x24 => "hevc", 0xEA => "vc1", 0xD1 => "dirac",
                          0x03 or 0x04 => "mp2", 0x0F or 0x11 => "aac", 0x81 => "ac3", 0x84 or 0x87 => "eac3",
                          0x80 => "pcm", 0x82 or 0x85 or 0x86 => "dts", 0x83 => "truehd",
                          0x06 => Desc(b, e + 5, esl), _ => null };
                        if (c != null)
                        {
                            // The fourcc records the stream type, e.g. "st 0x1B".
                            if (c is "mpeg1" or "mpeg2" or "mpeg4" or "dirac" or "h264" or "hevc" or "vc1") V(c, "st 0x" + st.ToString("X2"));
                            else A(c, "st 0x" + st.ToString("X2"));
                        }
                        e += 5 + esl;
                    }
                    // Only the first PMT found is listed.
                    return;
                }
            }
        }

        /// <summary>
        /// Walks tag-length descriptors and returns at the first recognised tag; for tag 0x05 the
        /// four ASCII characters after the length decide.
        /// </summary>
        static string? Desc(byte[] b, int p, int len)
        {
            int o = p;
            while (o + 2 <= p + len && o + 2 <= b.Length)
            {
                int tag = b[o], tl = b[o + 1];
                if (tag == 0x6A) return "ac3";
                if (tag == 0x7A) return "eac3";
                if (tag == 0x7B) return "dts";
                if (tag == 0x05 && tl >= 4 && o + 6 <= b.Length)
                {
                    string id = Encoding.ASCII.GetString(b, o + 2, 4);
                    if (id == "Opus") return "opus";
                    if (id == "AC-3") return "ac3";
                }
                o += 2 + tl;
            }
            return null;
        }

        /// <summary>
        /// Scans up to 4 MiB byte by byte for 00 00 01 start codes and infers at most one video and
        /// one audio codec; no duration is read.
        /// </summary>
        void Ps(Stream f)
        {
            Container = "mpegps";
            var b = Ler(f, 0, (int)Math.Min(f.Length, 4 * 1024 * 1024));
            bool seq = false, ext = false, h264 = false;
            string? aud = null;
            for (int o = 0; o + 8 < b.Length; o++)
            {
                if (b[o] != 0 || b[o + 1] != 0 || b[o + 2] != 1) continue;
                int sid = b[o + 3];
                if (sid == 0xB3) seq = true;
                else if (sid == 0xB5 && (b[o + 4] >> 4) == 1) ext = true;   // seq_ext → MPEG-2
                else if (sid == 0xE0 && o + 9 < b.Length) // PES de vídeo: NAL H.264 no início do payload?
                {
                    // The payload follows the 9-byte fixed PES header and the header-data length
                    // stored at o+8.
                    int ph = o + 9 + b[o + 8];
                    // Accepts a 3- or 4-byte start code and reads the NAL type from the byte after
                    // it.
                    if (ph + 5 < b.Length && b[ph] == 0 && b[ph + 1] == 0 && (b[ph + 2] == 1 || (b[ph + 2] == 0 && b[ph + 3] == 1)))
                        if (((b[ph + 2] == 1 ? b[ph + 3] : b[ph + 4]) & 0x1F) is 7 or 9) h264 = true; // SPS/AUD
                }
                else if (aud == null && sid is >= 0xC0 and <= 0xDF && o + 9 < b.Length)
                {
                    int ph = o + 9 + b[o + 8];
                    // Layer bits 01 give mp3; any other layer gives mp2.
                    if (ph + 2 < b.Length && b[ph] == 0xFF && (b[ph + 1] & 0xE0) == 0xE0)
                        aud = ((b[ph + 1] >> 1) & 3) == 1 ? "mp3" : "mp2";
                }
                else if (aud == null && sid == 0xBD && o + 9 < b.Length)
                {
                    int ph = o + 9 + b[o + 8];
                    // The first payload byte's range selects ac3, dts or pcm; other values leave
                    // aud null for later packets.
                    if (ph < b.Length) { int s = b[ph]; aud = s is >= 0x80 and <= 0x87 ? "ac3" : s is >= 0x88 and <= 0x8F ? "dts" : s is >= 0xA0 and <= 0xA7 ? "pcm" : null; }
                }
            }
            // H.264 tem precedência sobre o sequence header MPEG-1/2.
            if (h264) V("h264", "PES");
            else if (seq) V(ext ? "mpeg2" : "mpeg1", ext ? "MPEG-2" : "MPEG-1");
            // Only the first audio codec found is reported.
            if (aud != null) A(aud, "PES");
        }

        // -------------------------------------------------------------- Ogg/FLV --
        void Ogg(Stream f)
        {
            Container = "ogg";
            // Searches only the first 4 KiB as text; Opus takes precedence over Vorbis and FLAC,
            // so at most one audio track is added.
            var b = Ler(f, 0, 4096);
            var s = Encoding.ASCII.GetString(b);
            if (s.Contains("theora")) V("theora", "theora");
            if (s.Contains("OpusHead")) A("opus", "Opus");
            else if (s.Contains("vorbis")) A("vorbis", "vorbis");
            else if (s.Contains("FLAC")) A("flac", "FLAC");
        }

        void Flv(byte[] h)
        {
            Container = "flv";
            // FLV header flags: bit 0 announces video and bit 2 audio, both with the generic codec
            // flv.
            if ((h[4] & 1) != 0) V("flv", "FLV");
            if ((h[4] & 4) != 0) A("flv", "FLV");
        }

        /// <summary>
        /// Fallback for files with no recognised signature: skips an ID3v2 tag, then labels the
        /// file from the first frame sync in the next 8 KiB.
        /// </summary>
        void MpegAudio(Stream f, byte[] h, int n)
        {
            // ID3v2 tag → sincroniza depois dele
            long off = 0;
            if (n >= 10 && h[0] == 'I' && h[1] == 'D' && h[2] == '3')
                off = 10 + ((h[6] << 21) | (h[7] << 14) | (h[8] << 7) | h[9]);
            var b = Ler(f, off, 8192);
            for (int i = 0; i + 4 < b.Length; i++)
            {
                if (b[i] != 0xFF || (b[i + 1] & 0xE0) != 0xE0) continue;
                int layer = (b[i + 1] >> 1) & 3;
                // Tested before the layer check because ADTS layer bits are 00; the mask requires
                // the top four bits set and a zero layer.
                if ((b[i + 1] & 0xF6) == 0xF0) { Container = "aac"; A("aac", "ADTS"); return; }   // AAC ADTS syncword
                if (layer == 1) { Container = "mp3"; A("mp3", "MPEG-1/2 L3"); return; }
                // Layer bits 2 and 3 report "MPEG L2" and "MPEG L1"; layer 00 without ADTS keeps
                // scanning.
                if (layer is 2 or 3) { Container = "mp2"; A("mp2", "MPEG L" + (4 - layer)); return; }
            }
            // Container stays "?" in this case.
            Erro = "desconhecido";
        }
    }

    /// <summary>
    /// One stream: kind, mapped codec name, the raw identifier it came from, and the frame size
    /// when known; audio tracks keep W and H at 0.
    /// </summary>
    public sealed class Faixa
    {
        public string Tipo = "";
        public string Codec = "";
        public string Fourcc = "";
        public long W, H;
    }
}
