/*
 * Converts compressed 16-colour LFG images and SDT images into binary .bin files, picking the job
 * by regex matches on the raw command line. Main turns switches into static settings (grey
 * thresholds, conversion level, fix level, auto mode), then either lists LFG headers, converts one
 * LFG file (with or without a mask) or converts one SDT file. Every stage shares static state: LFG
 * holds the file bytes; read_status, read_palette and read_body or read_sdt fill the header
 * fields, LFGpalette and the decompressed LFGbody; convert_indexed_image or convert_sdt_image then
 * paint a Bitmap from them. The readers must run in that order, because read_body sizes LFGbody
 * from LFGsize and the image builders read the palette and dimensions. The shrunk bitmap is then
 * handed to the Grayscale helpers, which write the output files.
 */
using System;
using System.IO;

namespace SYNENOR
{
    internal class Program
    {
        /// <summary>
        /// Raw bytes of the file being processed, replaced for each file; every reader indexes into
        /// it at fixed offsets.
        /// </summary>
        private static byte[] LFG;
        /// <summary>
        /// Decompressed image bytes. For LFG each entry packs two 4-bit palette indices; for SDT
        /// each entry is used directly as one palette index.
        /// </summary>
        private static int[] LFGbody;
        /// <summary>
        /// Left edge in pixels; the header stores it in units of 8 pixels.
        /// </summary>
        private static int LFGxoffset;
        private static int LFGyoffset;
        /// <summary>
        /// End coordinates rather than sizes: the drawn image is LFGwidth - LFGxoffset by LFGheight
        /// - LFGyoffset.
        /// </summary>
        private static int LFGwidth;
        private static int LFGheight;
        private static int LFGdirection;
        /// <summary>
        /// Palette index 0..15 of the transparent colour, or 0xff for none; the image and mask
        /// builders test for 0xff.
        /// </summary>
        private static int LFGtransparent;
        /// <summary>
        /// Number of decompressed bytes the readers must produce.
        /// </summary>
        private static int LFGsize;
        /// <summary>
        /// 16 colours by R, G, B, each 0..255.
        /// </summary>
        private static int[,] LFGpalette = new int[16, 3];
        /// <summary>
        /// Four grey levels handed to the dither and write steps; defaults are evenly spaced and
        /// can be replaced by -t or by auto mode.
        /// </summary>
        private static int[] threshold = new int[4];
        /// <summary>
        /// 3 unless -L4 is given.
        /// </summary>
        private static int ConvertLevel = 3;
        /// <summary>
        /// Single digit taken from -FIX:n, so 0..9.
        /// </summary>
        private static int FixLevel = 0;
        private static bool AutoSw = false;

        private static void Main(string[] args)
        {

            threshold[0] = 0;
            threshold[1] = 85;
            threshold[2] = 170;
            threshold[3] = 255;

            //パラメータ解析
            string Command = Environment.CommandLine;
            // Matching runs on Environment.CommandLine, the whole raw line including the program
            // path, not on args, so switches are found anywhere on the line.
            string patern;

            // Four colon-separated values, e.g. "-t 0:60:150:255". Each must be 0..255 or the
            // program prints an error and exits; values before the bad one are already stored.
            // Their order is not checked.
            patern = @"-t\s?(\d+):(\d+):(\d+):(\d+)";    //閾値指定
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            if (m.Success)
            {
                for (int i = 0; i < 4; i++)
                {
                    // A digit run too long for an int makes Convert.ToInt32 throw
                    // OverflowException.
                    threshold[i] = Convert.ToInt32(m.Groups[i + 1].Value);
                    if (threshold[i] < 0 || threshold[i] > 255)
                    {
                        Console.WriteLine("threshold 0 error");
                        return;
                    }
                }
            }

            // These switches are plain text matches, so each takes effect if its text appears
            // anywhere on the line.
            patern = @"-auto";    //自動決定
            m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            if (m.Success)
            {
                AutoSw = true;
            }
            patern = @"-L4";    //レベル指定
            m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            if (m.Success)
            {
                ConvertLevel = 4;
            }
            // Only one digit is captured, so "-FIX:12" gives 1.
            patern = @"-FIX:(\d)";    //レベル指定
            m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            if (m.Success)
            {
                FixLevel = Convert.ToInt32(m.Groups[1].Value);
            }

            //指定フォルダ状態確認
            patern = @"-list\s+(.+)";
            // The greedy .+ takes the rest of the line as the directory, so -list must come last.
            // A missing directory prints nothing, and either way the program returns before any
            // conversion.
            m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            if (m.Success)
            {
                if (Directory.Exists(m.Groups[1].Value))
                {
                    ListLFGStatus(m.Groups[1].Value);
                }
                return;
            }

            //変換メイン
            patern = @"-c\s(.+\.LFG)";
            // Converts with a mask. The greedy .+ stretches the path to the last ".LFG" on the
            // line, and the match is case-sensitive, so ".lfg" is not found.
            m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            if (m.Success)
            {
                if (File.Exists(m.Groups[1].Value) == false)
                {
                    Console.WriteLine("File not Found.");
                    return;
                }
                MakeSyneNor(m.Groups[1].Value, true);
                return;
            }
            // Without -c, the first token before an ".LFG" ending is needed; the program path
            // usually supplies it. This converts without a mask.
            patern = @".+\s+(.+\.LFG)";
            m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            // Unlike -c, a missing file is skipped silently, and control falls through to the SDT
            // check.
            if (m.Success && File.Exists(m.Groups[1].Value))
            {
                MakeSyneNor(m.Groups[1].Value, false);
            }

            //SDT変換
            patern = @".+\s(.+\.SDT)";
            // Runs even after an LFG conversion, so a line naming both kinds converts both.
            m = System.Text.RegularExpressions.Regex.Match(Command, patern);
            if (m.Success && File.Exists(m.Groups[1].Value))
            {
                MakeSDT(m.Groups[1].Value);
            }

        }

        /// <summary>
        /// Recursively finds *.LFG under dir and prints one header line per file. Only read_status
        /// runs, so palette and body are never decoded. X2 and Y2 print the end coordinates already
        /// scaled by read_status.
        /// </summary>
        private static void ListLFGStatus(string dir)    //指定フォルダ状態確認
        {
            string[] fileList = Directory.GetFiles(dir, "*.LFG", SearchOption.AllDirectories);
            for (int i = 0; i < fileList.Length; i++)
            {
                LFG = System.IO.File.ReadAllBytes(fileList[i]);
                read_status();
                Console.WriteLine("{0} X1:{1} " +
                                       "Y1:{2} " +
                                       "X2:{3} " +
                                       "Y2:{4} " +
                                       "方向:{5} " +
                                       "透過指定:{6} " +
                                       "展開後サイズ:{7}",
                                       Path.GetFileName(fileList[i]),
                                       LFGxoffset,
                                       LFGyoffset,
                                       LFGwidth,
                                       LFGheight,
                                       LFGdirection == 0 ? "垂直" : "水平",
                                       "0x" + LFGtransparent.ToString("X"),
                                       LFGsize
                                       );
            }
        }

        /// <summary>
        /// Reads little-endian 16-bit header fields at fixed offsets. Example: bytes 0x24=0x4F,
        /// 0x25=0x00 give width (79+1)*8 = 640, and 0x26=0x8F, 0x27=0x01 give height 399+1 = 400.
        /// The +1 turns an inclusive last column or row into an end coordinate.
        /// </summary>
        private static void read_status()
        {
            LFGxoffset = (LFG[0x21] << 8 | LFG[0x20]) * 0x8;
            LFGyoffset = (LFG[0x23] << 8 | LFG[0x22]);
            LFGwidth = ((LFG[0x25] << 8 | LFG[0x24]) + 1) * 0x8;
            LFGheight = (LFG[0x27] << 8 | LFG[0x26]) + 1;
            LFGdirection = LFG[0x28];
            LFGtransparent = LFG[0x29];
            // LFG[0x29] is a byte, so only values above 15 matter; those mean no transparent
            // colour and become 0xff.
            if (LFGtransparent < 0 || LFGtransparent > 15)
            {
                LFGtransparent = 0xff;
            }
            // 32-bit little-endian output size; e.g. a 640x400 image at two pixels per byte needs
            // 128000.
            LFGsize = LFG[0x2c] | LFG[0x2d] << 8 | LFG[0x2e] << 16 | LFG[0x2f] << 24;
        }

        /// <summary>
        /// SDT files have no palette or dimensions in them: size comes from the first four bytes,
        /// and width, height, palette and dither amount are chosen by the upper-cased file name. An
        /// unrecognised name keeps the all-zero palette and a DitherLvl of 0.
        /// </summary>
        private static void MakeSDT(string filename)    //SDTデータを読み込んで、ビットマップ,bin出力
        {

            LFG = System.IO.File.ReadAllBytes(filename);
            filename = System.IO.Path.GetFileNameWithoutExtension(filename);
            // Upper-casing makes the name tests below ignore case; the output file name is upper
            // case too.
            filename = filename.ToUpper();

            //優先度高め
            LFGsize = LFG[0] | LFG[1] << 8 | LFG[2] << 16 | LFG[3] << 24;
            // SDT images are treated as vertical, without offsets or transparency.
            LFGxoffset = LFGyoffset = 0;  //オープニング用もここを参照してる
            LFGdirection = 0;
            LFGtransparent = 0xff;

            if (filename == "OP1W") { LFGwidth = 336; LFGheight = 400; }
            if (filename == "OP2W") { LFGwidth = 448; LFGheight = 512; }
            if (filename == "OP3W") { LFGwidth = 448; LFGheight = 512; }
            if (filename == "OP4W") { LFGwidth = 336; LFGheight = 400; }
            if (filename == "OP2_KM_W") { LFGwidth = 1280; LFGheight = 400; }

            // Starts all black; only the matching name blocks below replace it.
            int[,] col = new int[16, 3];
            //透過カラー
            if (filename == "OP2_MN_W.LFG" || filename == "OP2_KM_W")
            {
                col = new int[,] { { 0x33, 0x00, 0x55 },  //通常
                               { 0x22, 0x00, 0x33 },
                               { 0x11, 0x00, 0x22 },
                               { 0x00, 0x00, 0x11 },
                               { 0x99, 0x66, 0xbb },  //光る
                               { 0x55, 0x33, 0x77 },
                               { 0x55, 0x33, 0x77 },
                               { 0x55, 0x33, 0x77 },
                               { 0x77, 0x44, 0xaa },  //暗い
                               { 0x44, 0x22, 0x66 },
                               { 0x44, 0x22, 0x66 },
                               { 0x44, 0x22, 0x66 },
                               { 0x55, 0x22, 0x99 },  //機械
                               { 0x22, 0x11, 0x55 },
                               { 0x22, 0x11, 0x55 },
                               { 0x22, 0x11, 0x55 } };
            }
            if (filename == "OP1W" || filename == "OP2W")
            {
                col = new int[,] { { 0x00, 0x00, 0x00 },  //通常
                               { 0x00, 0xc0, 0xc0 },
                               { 0x00, 0x80, 0x80 },
                               { 0x00, 0x40, 0x40 },
                               { 0xc0, 0x00, 0x00 },  //光る
                               { 0xc0, 0xc0, 0xc0 },
                               { 0xc0, 0x80, 0x80 },
                               { 0xc0, 0x40, 0x40 },
                               { 0x80, 0x00, 0x00 },  //暗い
                               { 0x80, 0xc0, 0xc0 },
                               { 0x80, 0x80, 0x80 },
                               { 0x80, 0x40, 0x40 },
                               { 0x40, 0x00, 0x00 },  //機械
                               { 0x40, 0xc0, 0xc0 },
                               { 0x40, 0x80, 0x80 },
                               { 0x40, 0x40, 0x40 } };
            }
            if (filename == "OP3W" || filename == "OP4W")
            {
                col = new int[,] { { 0x00, 0x00, 0x00 },  //通常
                               { 0xc0, 0x00, 0x00 },
                               { 0x80, 0x00, 0x00 },
                               { 0x40, 0x00, 0x00 },
                               { 0x00, 0x60, 0xc0 },  //光る
                               { 0xc0, 0x60, 0xc0 },
                               { 0x40, 0x60, 0xc0 },
                               { 0x80, 0x60, 0xc0 },
                               { 0x00, 0x40, 0x80 },  //暗い
                               { 0xc0, 0x40, 0x80 },
                               { 0x80, 0x40, 0x80 },
                               { 0x40, 0x40, 0x80 },
                               { 0x00, 0x20, 0x40 },  //機械
                               { 0xc0, 0x20, 0x40 },
                               { 0x80, 0x20, 0x40 },
                               { 0x40, 0x20, 0x40 } };
            }
            // The chosen table goes into the shared LFGpalette, which convert_sdt_image reads.
            for (int i = 0; i < 16; i++)
            {
                LFGpalette[i, 0] = col[i, 0];
                LFGpalette[i, 1] = col[i, 1];
                LFGpalette[i, 2] = col[i, 2];
            }
            // Per-file value passed to GrayscaleSDT1bpp; 0 for any other name.
            int DitherLvl = 0;
            if (filename == "OP1W") { DitherLvl = 100; }
            if (filename == "OP2W") { DitherLvl = 40; }
            if (filename == "OP3W") { DitherLvl = 65; }
            if (filename == "OP4W") { DitherLvl = 45; }


            // Compressed data starts right after the four size bytes.
            read_sdt(4, (ulong)LFGsize);
            System.Drawing.Bitmap img = convert_sdt_image();
            // Both axes are scaled by 0.305 and truncated: 336x400 becomes 102x122, 448x512
            // becomes 136x156.
            img = Lanczos3.doFilter(img, (int)(img.Width * 0.305), (int)(img.Height * 0.305));
            img = Grayscale.GrayscaleSDT1bpp(img, DitherLvl);
            // Written to the current directory as NAME.bin.
            Grayscale.WriteBin1bpp(filename + ".bin", img);

        }

        /// <summary>
        /// Decodes one LFG file and writes NAME.bin as 2bpp data; with CreateMask it first writes
        /// NAME_m.bin from the transparent colour. The name is not upper-cased here, so the
        /// OP2_MN_W test is case-sensitive.
        /// </summary>
        private static void MakeSyneNor(string filename, bool CreateMask)    //LFGを分析して、マスクファイル
        {

            LFG = System.IO.File.ReadAllBytes(filename);
            filename = System.IO.Path.GetFileNameWithoutExtension(filename);

            // Order matters: read_status sets LFGsize before read_body allocates, and the palette
            // must be loaded before it is replaced below or used for colours.
            read_status();
            read_palette();
            read_body();

            // For this one name the palette from the file is thrown away and a fixed table is
            // used.
            if (filename == "OP2_MN_W")
            {
                //透過カラー
                int[,] col = { { 0x33, 0x00, 0x55 },  //通常
                               { 0x22, 0x00, 0x33 },
                               { 0x11, 0x00, 0x22 },
                               { 0x00, 0x00, 0x11 },
                               { 0x99, 0x66, 0xbb },  //光る
                               { 0x55, 0x33, 0x77 },
                               { 0x55, 0x33, 0x77 },
                               { 0x55, 0x33, 0x77 },
                               { 0x77, 0x44, 0xaa },  //暗い
                               { 0x44, 0x22, 0x66 },
                               { 0x44, 0x22, 0x66 },
                               { 0x44, 0x22, 0x66 },
                               { 0x55, 0x22, 0x99 },  //機械
                               { 0x22, 0x11, 0x55 },
                               { 0x22, 0x11, 0x55 },
                               { 0x22, 0x11, 0x55 } };
                for (int i = 0; i < 16; i++)
                {
                    LFGpalette[i, 0] = col[i, 0];
                    LFGpalette[i, 1] = col[i, 1];
                    LFGpalette[i, 2] = col[i, 2];
                }
            }

            // Offsets are scaled by the same factors as ReduceImage2 (0.25 across, 0.36 down) so
            // they match the shrunk image; e.g. 160 becomes 40, 100 becomes 36.
            int xoffset = (int)(LFGxoffset * 0.25);     //x座標はしょうがない
            int yoffset = (int)(LFGyoffset * 0.36);

            if (CreateMask)
            {
                //マスクファイル
                System.Drawing.Bitmap image;
                // White where a pixel has the transparent index, black elsewhere; with no
                // transparent colour the bitmap is returned blank.
                image = convert_indexed_image(true);
                image = ReduceImage2(image);                  //リサイズ
                Grayscale.WriteBinMono(filename + "_m.bin", image, xoffset, yoffset, 0);
            }
            //途中のビットマップファイル
            System.Drawing.Bitmap img;

            img = convert_indexed_image(false);
            // These sizes are used only to choose gp. After clamping, 640x400 gives exactly
            // 160x144 and gp 0; 320x200 gives 80x72 and gp 1.
            int Width = (int)(img.Width * 0.25);
            int Height = (int)(img.Height * 0.36);
            if (Width > 160) Width = 160;
            if (Height > 144) Height = 144;
            //global palette
            int gp = 0;
            if (Width == 160 && Height == 144)
            {
                gp = 0;
            }
            else
            {
                //local palette
                gp = 1;
            }
            // A masked conversion always uses gp 2, whatever the size.
            if (CreateMask)
            {
                gp = 2;
            }

            // Same 0.25 by 0.36 reduction as the mask, so both outputs line up.
            img = ReduceImage2(img);


            // threshold is passed by ref, so MonoCluster can replace the values that the dither
            // and write steps use next.
            if (AutoSw)
            {
                //測定モード
                Grayscale.MonoCluster(img, ref threshold);
            }

            System.Drawing.Bitmap img16;
            // The same threshold array goes to both the dither and the writer.
            img16 = Grayscale.PatDither2bpp(img, threshold, ConvertLevel, FixLevel);
            Grayscale.WriteBin2bpp(filename + ".bin", img16, xoffset, yoffset, gp, threshold);

        }

        /// <summary>
        /// Palette starts at offset 8 as 24 bytes of 4-bit components: 48 nibbles make 16 colours
        /// of R, G, B. Each byte gives two components, high nibble first, and each nibble n is
        /// widened to n&lt;&lt;4|n, so byte 0x3A yields 0x33 then 0xAA.
        /// </summary>
        private static void read_palette()
        {
            int j, k, bits, pal = 0, rgb = 0;
            int scn_p = 8;

            for (j = 0; j < 24; j++)
            {
                k = (LFG[scn_p] & 0xF0) >> 4;
                bits = (LFG[scn_p] & 0x0F);
                scn_p++;
                LFGpalette[pal, rgb] = k << 4 | k;
                rgb = (rgb + 1) % 3;
                if (rgb == 0)
                {
                    pal++;
                }
                // pal reaches 16 only after the last write, so no write goes past index 15.
                LFGpalette[pal, rgb] = bits << 4 | bits;
                rgb = (rgb + 1) % 3;
                if (rgb == 0)
                {
                    pal++;
                }
            }
        }

        /// <summary>
        /// LZSS decoder: a 4096-byte ring buffer written from 4078, and one flag byte per 8 items
        /// read from bit 7 down. A set bit copies one literal byte; a clear bit reads two bytes,
        /// where the low nibble plus 3 is the length (3..18) and the other 12 bits are the ring
        /// position. Example: 0x25, 0x13 give length 8 from position 0x132. Compressed data starts
        /// at 48, after the header and palette.
        /// </summary>
        private static void read_body()
        {
            int[] buf = new int[4096];
            int i, j, k, scn_p, pos, len;
            int pif = 0;
            int pif2 = 48;
            LFGbody = new int[LFGsize];

            for (i = 0; i < 4095; i++)
            {
                buf[i] = 0;
            }
            i = 0;
            j = 0;
            scn_p = 4078;
            while (i < LFGsize)
            {
                // j counts flag bits still left; when none remain the next input byte becomes the
                // new flag byte.
                if (j - 1 < 0)
                {
                    pif = LFG[pif2++];
                    j = 7;
                }
                else
                {
                    j = j - 1;
                }
                if ((pif & 0x80) != 0)
                {
                    // Each literal goes both to the output and into the ring, which wraps at
                    // 0xFFF.
                    buf[scn_p++] = LFGbody[i++] = LFG[pif2++];
                    scn_p &= 0xFFF;
                }
                else
                {
                    byte scn_d = LFG[pif2++];
                    byte scn_d2 = LFG[pif2++];
                    len = (scn_d & 0xF) + 3;
                    pos = (scn_d >> 4) | (scn_d2 << 4);
                    if (pos < 0 || pos > 0xFFF)
                    {
                        Console.WriteLine("Invalid position.");
                        return;
                    }
                    for (k = 0; k < len; k++)
                    {
                        buf[scn_p++] = LFGbody[i++] = buf[pos++];
                        scn_p &= 0xFFF;
                        pos &= 0xFFF;
                        // Stops a match that runs past the end of the output so LFGbody is not
                        // overrun.
                        if (i >= LFGsize) k = len;
                    }
                }
                // Moves the next flag bit into bit 7 for the test above.
                pif <<= 1;
            }
            if (i != LFGsize)
            {
                Console.WriteLine("Warning: Extracted data may be invalid.");
            }

        }

        /// <summary>
        /// Each body byte holds two pixels with interleaved bits: bits 7,5,3,1 form the left index
        /// and bits 6,4,2,0 the right one. Example: 0x81 gives left 8 (bit 7) and right 1 (bit 0).
        /// Needs read_status, read_palette and read_body to have run first.
        /// </summary>
        private static System.Drawing.Bitmap convert_indexed_image(bool CreateMask)    //readpaを実行したあとで
        {
            int i;
            int src_x = 0;
            int src_y = 0;

            int r;
            int g;
            int b;
            int r2;
            int g2;
            int b2;

            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(LFGwidth - LFGxoffset, LFGheight - LFGyoffset, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // No transparent colour means an empty mask, returned unpainted.
            if (CreateMask == true && LFGtransparent == 0xff)
            {
                return bmp;
            }
            // This changes the shared palette, so the transparent colour also draws as black in
            // later conversions of the same file.
            if (LFGtransparent != 0xff)
            {
                LFGpalette[LFGtransparent, 0] = LFGpalette[LFGtransparent, 1] = LFGpalette[LFGtransparent, 2] = 0;
            }

            for (i = 0; i < LFGsize; i++)
            {
                int data1 = (LFGbody[i] & 0x80) >> 4 |
                            (LFGbody[i] & 0x20) >> 3 |
                            (LFGbody[i] & 0x08) >> 2 |
                            (LFGbody[i] & 0x02) >> 1;
                int data2 = (LFGbody[i] & 0x40) >> 3 |
                            (LFGbody[i] & 0x10) >> 2 |
                            (LFGbody[i] & 0x04) >> 1 |
                            (LFGbody[i] & 0x01);
                r = LFGpalette[data1, 0];
                g = LFGpalette[data1, 1];
                b = LFGpalette[data1, 2];
                r2 = LFGpalette[data2, 0];
                g2 = LFGpalette[data2, 1];
                b2 = LFGpalette[data2, 2];
                if (CreateMask == true)
                {
                    // Mask pixels: white for the transparent index, black for all others.
                    b = g = r = data1 == LFGtransparent ? 255 : 0;
                    b2 = g2 = r2 = data2 == LFGtransparent ? 255 : 0;
                }
                //画像を垂直方向で変換しているので
                //2559x144の矩形の水平方向に書き込んでいく
                if (LFGdirection == 0)
                {
                    // Vertical order: bytes fill a two-pixel-wide column top to bottom, then move
                    // right by 2. With a drawn height of 400, the first 400 bytes fill columns 0
                    // and 1.
                    bmp.SetPixel(src_x, src_y, System.Drawing.Color.FromArgb(r, g, b));
                    bmp.SetPixel(src_x + 1, src_y, System.Drawing.Color.FromArgb(r2, g2, b2));
                    if (++src_y > LFGheight - LFGyoffset - 1)
                    {
                        src_y = 0;
                        src_x += 2;
                    }
                }
                else
                {
                    //水平方向。未包含。あとオフセット
                    bmp.SetPixel(src_x, src_y, System.Drawing.Color.FromArgb(r, g, b));
                    bmp.SetPixel(src_x + 1, src_y, System.Drawing.Color.FromArgb(r2, g2, b2));
                    // Horizontal order: bytes fill a row left to right, two pixels each, then go
                    // to the next row.
                    src_x += 2;
                    if (src_x > LFGwidth - LFGxoffset - 1)
                    {
                        src_x = 0;
                        src_y++;
                    }
                }
            }
            return bmp;
        }

        /// <summary>
        /// Compares each pixel of bmp with the transparent palette colour: white on a match, black
        /// otherwise. LFGtransparent must be a real index 0..15, since 0xff would index past the
        /// 16-entry palette.
        /// </summary>
        private static System.Drawing.Bitmap GetMaskImage(System.Drawing.Bitmap bmp)
        {
            //透過カラー
            int r = LFGpalette[LFGtransparent, 0];
            int g = LFGpalette[LFGtransparent, 1];
            int b = LFGpalette[LFGtransparent, 2];
            System.Drawing.Bitmap newbmp = new System.Drawing.Bitmap(LFGwidth - LFGxoffset, LFGheight - LFGyoffset, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int img_y = 0; img_y < LFGheight - LFGyoffset; img_y++)
            {
                for (int img_x = 0; img_x < LFGwidth - LFGxoffset; img_x++)
                {
                    if (bmp.GetPixel(img_x, img_y) == System.Drawing.Color.FromArgb(r, g, b))
                    {
                        newbmp.SetPixel(img_x, img_y, System.Drawing.Color.FromArgb(0xff, 0xff, 0xff));
                    }
                    else
                    {
                        newbmp.SetPixel(img_x, img_y, System.Drawing.Color.FromArgb(0x00, 0x00, 0x00));
                    }
                }
            }
            return newbmp;
        }

        /// <summary>
        /// Nearest-neighbour shrink to 25% by 36%, with sizes truncated. The source pixel is the
        /// destination position times src/dst, truncated: for 640 to 160 the step is 4, so column
        /// 10 samples column 40.
        /// </summary>
        private static System.Drawing.Bitmap ReduceImage1(System.Drawing.Bitmap bmp)    //自前リサイズ
        {
            int srcWidth = bmp.Width;
            int srcHeight = bmp.Height;

            int dstWidth = (int)(srcWidth * 0.25);
            int dstHeight = (int)(srcHeight * 0.36);

            int color = 0;
            int x, y;
            System.Drawing.Bitmap dstbmp = new System.Drawing.Bitmap(dstWidth, dstHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            for (int dstY = 0; dstY < dstHeight; dstY++)
            {
                for (int dstX = 0; dstX < dstWidth; dstX++)
                {
                    x = (int)((double)srcWidth / (double)dstWidth * dstX);
                    y = (int)((double)srcHeight / (double)dstHeight * dstY);
                    color = bmp.GetPixel(x, y).ToArgb();
                    dstbmp.SetPixel(dstX, dstY, System.Drawing.Color.FromArgb(color));
                }
            }
            return dstbmp;
        }

        /// <summary>
        /// Same truncated 25% by 36% size as ReduceImage1 but drawn with bicubic smoothing, so
        /// 640x400 becomes 160x144. Only the Graphics object is disposed; the source bitmap is not.
        /// </summary>
        private static System.Drawing.Bitmap ReduceImage2(System.Drawing.Bitmap bmp)   //補間グレースケールのリサイズ
        {
            int w = bmp.Width;
            int h = bmp.Height;
            int dw = (int)(w * 0.25);
            int dh = (int)(h * 0.36);
            System.Drawing.Bitmap bmp2 = new System.Drawing.Bitmap(dw, dh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Graphics gp = System.Drawing.Graphics.FromImage(bmp2);
            gp.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            gp.DrawImage(bmp, 0, 0, dw, dh);
            gp.Dispose();
            return bmp2;
        }

        /// <summary>
        /// Marks pixels close to pure red: the squared distance to (255,0,0) must be below 255.
        /// (240,0,0) gives 225 and is white; (239,0,0) gives 256 and is black. Writes dest.bmp and
        /// dest.bin to the current directory.
        /// </summary>
        private static System.Drawing.Bitmap TestImage(System.Drawing.Bitmap bmp)
        {
            int w = bmp.Width;
            int h = bmp.Height;
            System.Drawing.Bitmap bmp2 = new System.Drawing.Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            System.Drawing.Color pixel;
            int r;
            int g;
            int b;
            //r==0xff,g==0x0,b==0x0
            for (int img_y = 0; img_y < h; img_y++)
            {
                for (int img_x = 0; img_x < w; img_x++)
                {
                    pixel = bmp.GetPixel(img_x, img_y);
                    r = pixel.R;
                    g = pixel.G;
                    b = pixel.B;
                    if ((r - 0xff) * (r - 0xff) + g * g + b * b < 255)
                    {
                        bmp2.SetPixel(img_x, img_y, System.Drawing.Color.FromArgb(0xff, 0xff, 0xff));
                    }
                    else
                    {
                        bmp2.SetPixel(img_x, img_y, System.Drawing.Color.FromArgb(0x00, 0x00, 0x00));
                    }
                }
            }
            bmp2.Save("dest.bmp", System.Drawing.Imaging.ImageFormat.Bmp);
            Grayscale.WriteBin2bpp("dest.bin", bmp2, 0, 0, 0, threshold);
            return bmp2;
        }

        /// <summary>
        /// Same LZSS scheme as read_body, but every input byte is bit-inverted first and the match
        /// is one little-endian 16-bit word. Example: raw 0xDA, 0xEC invert to 0x1325, so 8 bytes
        /// come from ring offset 0x132. The loop runs until DataSize output bytes are counted down.
        /// </summary>
        private static void read_sdt(int scn_p, ulong DataSize)    //SDTファイル
        {
            LFGbody = new int[DataSize];
            ulong scn_q, n, len;
            byte[] buf = new byte[4096 + 17];
            byte dat2 = 0;
            int dp = 0;
            for (ulong i = 0; i < DataSize; i++)
            {
                LFGbody[i] = 0;
            }
            scn_q = 4078;
            len = 0;
            while (DataSize > 0)
            {
                // The post-decrement makes the first pass load a flag byte, since len starts at 0;
                // after that, seven shifts are used before the next load.
                if (len-- > 0)
                {
                    dat2 <<= 1;
                }
                else
                {
                    dat2 = (byte)~(LFG[scn_p++]);
                    len = 7;
                }
                if ((dat2 & 0x80) != 0)
                {
                    buf[scn_q] = (byte)~(LFG[scn_p++]);
                    LFGbody[dp++] = buf[scn_q];
                    scn_q++;
                    scn_q &= 0xFFF;
                    DataSize--;
                }
                else
                {
                    ushort dat1 = (ushort)~(LFG[scn_p] + (LFG[scn_p + 1] << 8));
                    scn_p += 2;
                    n = (ulong)((dat1 & 0x0F) + 3);
                    // The whole match length is counted before copying; the loop below does not
                    // stop early at the end of the output.
                    DataSize -= n;
                    ulong offset = (ulong)((dat1) >> 4);
                    while (n-- > 0)
                    {
                        LFGbody[dp++] = buf[offset];
                        buf[scn_q++] = buf[offset++];
                        offset &= 0xFFF;
                        scn_q &= 0xFFF;
                    }
                }
            }
        }

        /// <summary>
        /// Needs LFGwidth, LFGheight and the palette set first, and every body entry must be 0..15.
        /// The first loop swaps row j with row height-1-j; the second writes data rows from the
        /// bottom up. The two flips cancel, so bitmap row y shows data row y. With an odd height
        /// the middle row is not swapped.
        /// </summary>
        private static System.Drawing.Bitmap convert_sdt_image()
        {
            System.Drawing.Bitmap bmp = new System.Drawing.Bitmap(LFGwidth, LFGheight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            int i, tmp;
            for (int j = 0; j < LFGheight / 2; j++)
            {
                for (int l = 0; l < LFGwidth; l++)
                {
                    tmp = LFGbody[j * LFGwidth + l];
                    LFGbody[j * LFGwidth + l] = LFGbody[((LFGwidth) * (LFGheight) - (LFGwidth)) - (j * LFGwidth) + l];
                    LFGbody[((LFGwidth) * (LFGheight) - (LFGwidth)) - (j * LFGwidth) + l] = tmp;
                }
            }

            i = 0;
            for (int j = LFGheight - 1; j >= 0; j--)
            {
                for (int l = 0; l < LFGwidth; l++)
                {
                    bmp.SetPixel(l, j, System.Drawing.Color.FromArgb(LFGpalette[LFGbody[i], 0], LFGpalette[LFGbody[i], 1], LFGpalette[LFGbody[i], 2]));
                    i++;
                }
            }
            return bmp;
        }

        /// <summary>
        /// Builds two difference images from two pairs of bitmaps: where the pair's pixels are
        /// equal the result is black, otherwise it keeps the first image's pixel. Each primed
        /// bitmap must be at least as large as its partner, or GetPixel throws. Then it writes two
        /// prepared bitmaps as 2bpp bins with fixed level sets and gp 1.
        /// </summary>
        private static void KizuatoTitlePdiff()
        {
            System.Drawing.Bitmap p1 = new System.Drawing.Bitmap(@"D:\develop\gb\kzgb\max2data\bmp\TITLE.bmp");
            System.Drawing.Bitmap p1_ = new System.Drawing.Bitmap(@"D:\develop\gb\kzgb\max2data\bmp\TITLE_.bmp");

            System.Drawing.Bitmap p2 = new System.Drawing.Bitmap(@"D:\develop\gb\kzgb\max2data\bmp\TITLE2.bmp");
            System.Drawing.Bitmap p2_ = new System.Drawing.Bitmap(@"D:\develop\gb\kzgb\max2data\bmp\TITLE2_.bmp");
            //差分処理

            System.Drawing.Color pixel;
            System.Drawing.Bitmap bmpDiff = new System.Drawing.Bitmap(p1.Width, p1.Height);
            System.Drawing.Bitmap bmpDiff2 = new System.Drawing.Bitmap(p2.Width, p2.Height);
            System.Drawing.Bitmap bg;
            System.Drawing.Bitmap bg2;
            //ピクセルごとに確認
            for (int y = 0; y < p1.Height; y++)
            {
                for (int x = 0; x < p1.Width; x++)
                {
                    pixel = p1.GetPixel(x, y);
                    if (pixel == p1_.GetPixel(x, y))
                    {
                        bmpDiff.SetPixel(x, y, System.Drawing.Color.Black);
                    }
                    else
                    {
                        bmpDiff.SetPixel(x, y, pixel);
                    }
                }
            }
            for (int y = 0; y < p2.Height; y++)
            {
                for (int x = 0; x < p2.Width; x++)
                {
                    pixel = p2.GetPixel(x, y);
                    if (pixel == p2_.GetPixel(x, y))
                    {
                        bmpDiff2.SetPixel(x, y, System.Drawing.Color.Black);
                    }
                    else
                    {
                        bmpDiff2.SetPixel(x, y, pixel);
                    }
                }
            }
            //レベル補正
            threshold[0] = 0;
            // These writes replace the shared threshold values, so any later step that reads
            // threshold sees them.
            threshold[1] = 0x15;
            threshold[2] = 0x64;
            threshold[3] = 0xf4;
            bg = new System.Drawing.Bitmap(@"D:\develop\gb\kzgb\dst1q.bmp");
            Grayscale.WriteBin2bpp(@"D:\develop\gb\kzgb\dst1.bin", bg, 0, 0, 1, threshold);
            threshold[0] = 0;
            threshold[1] = 8;
            threshold[2] = 78;
            threshold[3] = 0xd3;
            bg2 = new System.Drawing.Bitmap(@"D:\develop\gb\kzgb\dst2q.bmp");
            Grayscale.WriteBin2bpp(@"D:\develop\gb\kzgb\dst2.bin", bg2, 0, 0, 1, threshold);
        }
    }
}
