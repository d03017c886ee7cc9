/*
 * Packs every file found under the given directories into one image of 16 KB banks addressed
 * 0x4000 to 0x7FFF, logs where each file landed, and can also split the image per bank, emit the
 * placement table as assembler text and binary, do small byte edits (pad, rip, cut, patch, table
 * sort) or convert sample data to nibble-packed PCM. Main parses the arguments; Filer and
 * ScanDirectory fill the shared parallel lists FileList and FileSizeList, which a packer then
 * reads while recording each file's bank and start address in gFatName, gFatBank and gFatAdr.
 * GBPack1 keeps each file whole inside one bank, GBPack2 lets files run across banks. BinDiv and
 * OutputTextFat must run after a packer, because they read its output file and those arrays. The
 * one-off commands each need a fixed argument count and return before any scanning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GBFile
{
    /// <summary>
    /// Converts sample files listed in Program.FileList into nibble-packed PCM files, two 4-bit
    /// samples per byte, so Filer must have filled that list first.
    /// </summary>
    class P16conv
    {

        /// <summary>
        /// 16chサンプリングデータをばらすスクリプト
        /// </summary>
        public static void P16Special()
        {
            // Walks FileList by index; each file is read whole, treated as little-endian unsigned
            // 16-bit samples, and written to a .pcm file with the same base name in the current
            // directory.
            int totalfiles = Program.FileList.Count;
            Console.WriteLine("Total Files : {0}", totalfiles);

            if (totalfiles == 0) { return; }

            int nowfiles = totalfiles;
            int N = 0;

            //サンプリングレートがずれないように補正する係数です。
            double step = 8192.0 / 44100.0;

            FileStream pcmwriter;
            while (nowfiles > 0)
            {
                double now = 0.0;

                //ソースファイルリード
                byte[] srcdata = File.ReadAllBytes((string)Program.FileList[N]);

                //出力ファイルオープン
                pcmwriter = new FileStream(Path.GetFileNameWithoutExtension((string)Program.FileList[N]) + ".pcm", FileMode.Create, FileAccess.Write);

                long count = 0;
                bool flag = false;
                int outdata = 0;

                while (count < srcdata.Length)
                {
                    // Each pass averages a run of source samples into one output sample: step is
                    // about 0.1858, so from 0.0 now passes 1.0 after 6 steps, the leftover 0.114
                    // then needs 5 more, giving runs of 5 or 6 samples that follow the
                    // 8192-per-44100 ratio.
                    double out_total = 0.0;
                    long out_num = 0;

                    //増加数が1を超えた回数指定
                    while (now < 1.0) { now += step; out_num++; }
                    // Carrying the fraction over instead of resetting now keeps the long-run ratio
                    // exact rather than rounding every run.
                    now -= 1.0;

                    //増加数が1を超えた回数分足しこんで、
                    for (long i = 0; i < out_num; i++)
                    {
                        //増加数が1を超えた回数分足しこんで、
                        if ((count + i * 2 + 1) < srcdata.Length)
                        {
                            // Two bytes per sample, low byte first, giving 0 to 65535; a sample
                            // whose high byte lies past the end is left out of the sum while the
                            // divisor still counts it.
                            int src = srcdata[count + i * 2 + 0];
                            src = src + (srcdata[count + i * 2 + 1] << 8);
                            out_total += (double)src / (double)out_num;
                        }
                    }

                    // count advances by the whole run even when part of it lay past the end, which
                    // is what ends the outer loop.
                    count += out_num * 2;

                    int out_now = (int)out_total;
                    // Keeps the top 4 bits of the averaged 16-bit value, e.g. an average of 0xA3F0
                    // becomes 0xA.
                    out_now = out_now >> 12;
                    outdata = (outdata << 4) + out_now;

                    // The first sample of a pair lands in the high nibble and the byte is written
                    // only after the second, so a lone final nibble is not written when the data
                    // runs out.
                    if (flag)
                    {
                        pcmwriter.WriteByte((byte)outdata); flag = false; outdata = 0;
                    }
                    else { flag = true; }
                }

                // Each output stream is closed before the next file is read.
                pcmwriter.Close();

                nowfiles--;
                N++;
            }

        }

        /// <summary>
        /// 16chサンプリングデータをばらすスクリプトver2
        /// </summary>
        public static void P16ToHeart()
        {
            // Only files with a .raw extension, in any case, are converted; each becomes an
            // upper-case NAME.PCM in the current directory holding a 16-byte header followed by
            // nibble-packed samples.
            int totalfiles = Program.FileList.Count;

            if (totalfiles == 0) { return; }

            foreach (string fname in Program.FileList)
            {
                if (Path.GetExtension(fname).ToLower() == ".raw")
                {
                    //出力ファイル名
                    string outfile = Path.GetFileNameWithoutExtension(fname).ToUpper() + ".PCM";

                    //ソースファイルリード
                    byte[] srcdata = File.ReadAllBytes(fname);
                    // The CLR lets a byte[] be viewed as sbyte[] through an object cast, so this
                    // yields the same bytes read as signed 8-bit samples.
                    sbyte[] srcsdata = (object)srcdata as sbyte[];


                    bool flag = false;
                    byte pcmdata = 0x00;
                    List<byte> outdata = new List<byte>();

                    for (int i = 0; i < srcdata.Length; i++)
                    {
                        int s1 = srcsdata[i];
                        if (s1 > 127) { s1 = 127; }
                        if (s1 < -128) { s1 = -128; }

                        // Masking gives back the two's-complement byte and the shift keeps its top
                        // nibble: 0x7F gives 7, -1 (0xFF) gives 0xF, -128 (0x80) gives 8.
                        int out1 = s1 & 0x00FF;

                        out1 = out1 >> 4;

                        // Even positions start a new byte in its high nibble; odd positions fill
                        // the low nibble and emit the byte.
                        if (!flag)
                        {
                            //1個めのwrite
                            pcmdata = (byte)(out1 << 4);
                            flag = true;

                            // Only reached when the sample count is odd; the final byte then
                            // carries its sample in the high nibble and 8 in the low nibble, while
                            // an even count gets no such byte.
                            if (i == (srcdata.Length - 1))
                            {
                                //ループしてEND
                                //0x08
                                pcmdata |= 0x08;

                                outdata.Add(pcmdata);
                            }

                        }
                        else
                        {
                            //2個めのwrite
                            pcmdata |= (byte)out1;
                            outdata.Add(pcmdata);

                            pcmdata = 0x00;
                            flag = false;
                        }
                    }

                    // out1sizeX2 starts as a plain copy of the byte count and is padded up to a
                    // multiple of 16, e.g. 21 data bytes gain 11 bytes of 0x88 to reach 32.
                    int out1size = outdata.Count;

                    //出力は16バイト単位にアライメントするから
                    int out1sizeX2 = out1size;

                    //16バイトアライメント
                    while ((out1sizeX2 & 0xF) != 0)
                    {
                        outdata.Add(0x88);  //何も出力しないように8で埋める
                        out1sizeX2++;
                    }

                    // The 16-byte header holds in its first four bytes the number of 16-byte data
                    // blocks in the machine's byte order (2 for the 32-byte example) and zeros
                    // elsewhere; inserting it at index 0 puts it before the data.
                    byte[] header = new byte[16];
                    Array.Copy(BitConverter.GetBytes(out1sizeX2 >> 4), 0, header, 0, Marshal.SizeOf(typeof(int)));
                    outdata.InsertRange(0, header);

                    //出力
                    File.WriteAllBytes(outfile, outdata.ToArray());

                }
            }
        }
    }

    /// <summary>
    /// Holds the shared static state of one run: the scanned file list, the packing options and the
    /// table of where each packed file landed, filled in the order Main drives.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Parallel lists filled by ScanDirectory: entry i of FileSizeList is the size of file i in
        /// FileList, rounded up to 16 bytes with -a; FSort reorders both together and the packers
        /// index them by the same i.
        /// </summary>
        public static ArrayList FileList = new ArrayList();
        public static ArrayList FileSizeList = new ArrayList();
        /// <summary>
        /// Set by -a; rounds stored sizes to 16 bytes and pads bank headers and trailers to 16.
        /// Main parses all arguments before calling Filer, so -a works in any argument position.
        /// </summary>
        static bool A16 = false;
        /// <summary>
        /// Set by GBPack1 or GBPack2 when packing cannot start; Main then skips splitting and table
        /// output.
        /// </summary>
        public static bool ErrorFlag = false;
        /// <summary>
        /// Per packed file in placement order: path, bank and start address. Main sizes them to
        /// FileList.Count before packing and OutputTextFat reads them afterwards.
        /// </summary>
        public static string[] gFatName;
        public static int[] gFatBank;
        public static int[] gFatAdr;


        static void Main(string[] args)
        {
            // MODE stays -1 unless a pack option passes Filer, and the MODE check below then ends
            // the run without packing.
            int MODE = -1;
            int Bank = 0;

            if (args.Length < 2)
            {
                Console.WriteLine("Usage: GBFile -[h|m|d][0|1] [-d] [-l] [-a] -b[n] dir1 dir2 ....");
                return;
            }

            System.Text.RegularExpressions.Match m;

            //option
            string NowOpt = "";
            string divopt = "";
            string logopt = "";
            List<string> DirNames = new List<string>();
            string helpopt = "";
            string sortopt = "";

            // Each one-off command needs its exact argument count; with any other count the
            // arguments fall through to option parsing, where the command word is taken as a
            // directory name.
            if ((args.Length == 2) && (args[0] == "-mergefat"))
            {
                MergeFAT2(args[1]);
                return;
            }

            if ((args.Length == 3) && (args[0] == "-pad"))
            {
                PadFile(args[1], args[2], "0");
                return;
            }

            if ((args.Length == 3) && (args[0] == "-padb"))
            {
                PadFile(args[1], args[2], "1");
                return;
            }

            if ((args.Length == 5) && (args[0] == "-rip"))
            {
                RipFile(args[1], args[2], args[3], args[4]);
                return;
            }

            if ((args.Length == 3) && (args[0] == "-scut"))
            {
                CutFile(args[1], args[2], "scut");
                return;
            }

            if ((args.Length == 3) && (args[0] == "-ecut"))
            {
                CutFile(args[1], args[2], "ecut");
                return;
            }

            if ((args.Length == 4) && (args[0] == "-patch"))
            {
                PatchFile(args[1], args[2], args[3]);
                return;
            }

            // Later mode options overwrite earlier ones, so only the last of -p16, -p16t, -h0,
            // -h1, -m0 and -m1 takes effect.
            foreach (string s in args)
            {
                //Optionをぶちこむ処理
                if ((s == "-p16")) { NowOpt = s; }
                else if ((s == "-p16t")) { NowOpt = s; }
                else if ((s == "-h0") || (s == "-h1") || (s == "-m0") || (s == "-m1")) { NowOpt = s; }
                else if (s == "-d") { divopt = s; }
                else if (s == "-l") { logopt = s; }
                else if (s == "-a") { A16 = true; }
                else if ((s == "-s0") || (s == "-s1")) { sortopt = s; }
                else if ((s == "-?") || (s == "-h")) { helpopt = s; }
                else
                {
                    // The pattern is not anchored, so any remaining argument containing -b
                    // followed by digits sets the start bank, e.g. -b3 starts at bank 3;
                    // everything else counts as a directory.
                    m = System.Text.RegularExpressions.Regex.Match(s, "-b([0-9]+)");


                    if (m.Success)
                    {
                        Bank = int.Parse(m.Groups[1].Value);
                    }
                    else
                    {
                        DirNames.Add(s);
                    }
                }

            }


            //------

            if ((NowOpt == "") || (DirNames.Count == 0))
            {
                // Printing usage does not end the run; the later MODE and directory checks are
                // what stop it when no mode or no directory was given.
                Console.WriteLine("Usage: GBFile -[h|m][0|1] [-d] [-l] -b[n] dir1 dir2 ....");
            }

            // Help is checked after parsing, so -? together with a mode still only prints this
            // list.
            if (helpopt != "")
            {
                Console.WriteLine("-h0 : バンク情報ヘッダあり　バンクまたぎなし。");
                Console.WriteLine("-h1 : バンク情報ヘッダあり　バンクまたぎあり。");
                Console.WriteLine("-m0 : バンク情報ヘッダなし　バンクまたぎなし。");
                Console.WriteLine("-m1 : バンク情報ヘッダなし　バンクまたぎあり。");
                Console.WriteLine();
                Console.WriteLine("-d : 16KB分割出力。");
                Console.WriteLine("-l : ヘッダを先頭(0x4000,4001)ではなく末尾(0x7FFE,7FFF)に付ける。");
                Console.WriteLine("-a : ファイル開始アドレスを16byte境界に揃えて出力する。");
                Console.WriteLine("-b : 開始バンク番号。");
                Console.WriteLine("-s0 : FATをファイル名+バンク+アドレスでテキスト出力。出力順。");
                Console.WriteLine("-s1 : FATをファイル名+バンク+アドレスでテキスト出力。ファイル名でソート。");
                Console.WriteLine("-pad SRC LEN : SRCをLENになるように末尾を0xFFで埋める。");
                Console.WriteLine("-padb SRC LEN : LEN>16KBのとき、一番近い16KB単位まで埋める。");
                Console.WriteLine("-rip SRC DST ADR LEN : SRCのADRからLENだけ切り出してDSTに出力する。");
                Console.WriteLine("-scut SRC ADR : SRCの先頭からADRまでをカットする。");
                Console.WriteLine("-ecut SRC ADR : SRCのADRから末尾までをカットする。");
                Console.WriteLine("-patch SRC DST ADR : SRCをDSTのADRから埋め込む。");

                return;
            }

            //ファイルを拡張子で選り分ける
            if (NowOpt == "-p16")
            {
                // -p16 has no return after converting, so control falls through; MODE stays -1 and
                // Main returns at the MODE check.
                if (!Filer(DirNames)) { return; }

                P16conv.P16Special();
            }

            if (NowOpt == "-p16t")
            {
                if (!Filer(DirNames)) { return; }

                P16conv.P16ToHeart();
                return;
            }

            if (NowOpt == "-h0")
            {
                if (!Filer(DirNames)) { return; }
                MODE = 0;
            }

            if (NowOpt == "-h1")
            {
                if (!Filer(DirNames)) { return; }
                MODE = 1;
            }

            if (NowOpt == "-m0")
            {
                if (!Filer(DirNames)) { return; }
                MODE = 2;
            }

            if (NowOpt == "-m1")
            {
                if (!Filer(DirNames)) { return; }
                MODE = 3;
            }

            // MODE values are 0=-h0, 1=-h1, 2=-m0 and 3=-m1. -l only affects the header modes,
            // moving the header to the bank end as 4 or 5; -m0, -m1 and no pack mode ignore it.
            if ((logopt != "") && MODE >= 0 && MODE < 2)
            {
                //-lオプションはMODE+4の値指定になる
                MODE += 4;
            }


            if ((MODE == -1) || (DirNames.Count == 0)) { return; }

            // One slot per scanned file; each packer fills the slots in placement order.
            gFatName = new string[FileList.Count];
            gFatAdr = new int[FileList.Count];
            gFatBank = new int[FileList.Count];

            // Only the first directory name names the outputs: files from all directories go into
            // DIRNAME.bin and DIRNAME_log.txt with DIRNAME as DirNames[0] was given, so a path
            // puts them beside that directory.
            if ((MODE == 0) || (MODE == 4)) { GBPack1(MODE, Bank, DirNames[0]); }
            if ((MODE == 1) || (MODE == 5)) { GBPack2(MODE, Bank, DirNames[0]); }

            // -m0 uses the same whole-file packer and -m1 the same spanning packer; the header
            // steps inside them are tied to modes 0, 1, 4 and 5 and so are skipped.
            if (MODE == 2)
            {
                GBPack1(MODE, Bank, DirNames[0]);
            }

            if (MODE == 3)
            {
                GBPack2(MODE, Bank, DirNames[0]);
            }

            if (ErrorFlag) { Console.WriteLine("abort."); return; }

            // BinDiv re-reads the image just written and numbers the split files from the same
            // start bank.
            if (divopt != "")
            {
                BinDiv(DirNames[0] + ".bin", Bank);
            }

            if ((sortopt == "-s0") || (sortopt == "-s1"))
            {
                OutputTextFat(sortopt, DirNames[0]);
            }

        }

        public static bool Filer(List<string> DirName)
        {

            // Lists accumulate across directories, so a directory named twice contributes its
            // files twice.
            foreach (string s in DirName)
            {
                if (!Directory.Exists(s))
                {
                    Console.WriteLine("Directory Name Error : {0}", s);
                    return false;
                }

                ScanDirectory(s);
            }

            foreach (long size in FileSizeList)
            {

                // An empty file fails here even with -a, because rounding leaves a size of 0 at 0.
                if ((size > (8 * 1024 * 1024)) || (size == 0))
                {
                    return false;
                }

            }

            if (FileList.Count > (8 * 1024 * 1024))
            {

                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the files of dir before recursing into its subdirectories, so a directory's own
        /// files precede those of its children; order within one directory is whatever
        /// Directory.GetFiles returns.
        /// </summary>
        private static void ScanDirectory(string dir)
        {
            string[] files = Directory.GetFiles(dir);
            FileInfo f;
            long SIZE = 0;

            foreach (string file in files)
            {
                FileList.Add(file);
                f = new FileInfo(file);
                SIZE = f.Length;
                // The stored size is rounded up to a multiple of 16, e.g. 17 becomes 32 and 48
                // stays 48; the packers fill the extra bytes with zeros.
                if (A16 && SIZE % 16 != 0)
                {
                    SIZE += 16 - (SIZE % 16);
                }

                FileSizeList.Add(SIZE);
            }



            string[] dirs = Directory.GetDirectories(dir);
            foreach (string fd in dirs)
            {
                ScanDirectory(fd);
            }
        }

        /// <summary>
        /// Bubble sort into descending size order, swapping both lists together so names stay
        /// matched to sizes; it swaps only when strictly smaller, so equal sizes keep their scan
        /// order. GBPack1 relies on the largest file coming first.
        /// </summary>
        private static void FSort()
        {
            int i, j;
            int COUNT;
            long temp;
            string strtemp;

            COUNT = FileList.Count;

            for (i = 0; i < COUNT - 1; i++)
            {
                for (j = COUNT - 1; j > i; j--)
                {
                    if ((long)FileSizeList[j - 1] < (long)FileSizeList[j])
                    {
                        temp = (long)FileSizeList[j];
                        strtemp = (string)FileList[j];
                        FileSizeList[j] = FileSizeList[j - 1];
                        FileList[j] = FileList[j - 1];
                        FileSizeList[j - 1] = temp;
                        FileList[j - 1] = strtemp;
                    }
                }
            }

            Console.WriteLine("File Sort Complete.");
        }

        /// <summary>
        /// Packs whole files into banks first-fit in descending size order: each pass fills one 16
        /// KB bank with every not-yet-placed file that still fits, pads the rest and moves on. Mode
        /// 0 puts the bank number at the bank start, mode 4 at the bank end, mode 2 writes none.
        /// </summary>
        private static void GBPack1(int mode, int Bank, string DIRNAME)
        {
            long n;
            // Adr is where the next file starts and FreeSize the room left: mode 0 reserves 2
            // bytes (16 with -a) at 0x4000, mode 4 reserves the same at the bank end so Adr still
            // starts at 0x4000, and mode 2 keeps all 16384.
            long Adr = 0x4000;
            long FreeSize = 16384;

            if ((mode == 0) && !A16) { Adr = 16386; FreeSize = 16384 - 2; }
            if ((mode == 0) && A16) { Adr = 16384 + 16; FreeSize = 16384 - 16; }
            if ((mode == 4) && !A16) { Adr = 0x4000; FreeSize = 16384 - 2; }
            if ((mode == 4) && A16) { Adr = 0x4000; FreeSize = 16384 - 16; }

            string fat = "";

            // With the largest file at index 0, checking only that file against an empty bank
            // below proves every file fits one bank, so the packing loop always ends.
            FSort();

            int FileCount = FileList.Count;

            Console.WriteLine("Total Files : {0}", FileCount);

            if (FileCount == 0) { ErrorFlag = true; return; }

            if ((long)FileSizeList[0] > FreeSize)
            {
                Console.WriteLine("File Size over 1bank(16KB)! ");
                ErrorFlag = true;
                return;
            }

            FileStream outgb = new FileStream(DIRNAME + ".bin", FileMode.Create, FileAccess.Write);

            int Fcnt = FileCount;

            bool[] FileFinishCheck = new bool[FileCount];
            byte[] gfat = new byte[FileCount * 4];
            int gfatc = 0;

            for (int i = 0; i < FileCount; i++) { FileFinishCheck[i] = false; }

            while (Fcnt > 0)
            {
                // Mode 0 header: bank number low byte then high byte, then with -a 14 zero bytes
                // so files begin 16-byte aligned at 0x4010.
                if (mode == 0)
                {
                    outgb.WriteByte((byte)(Bank & 0xFF));
                    outgb.WriteByte((byte)((Bank >> 8) & 0xFF));

                    if (A16)
                    {
                        for (int i = 0; i < 14; i++)
                        {
                            outgb.WriteByte((byte)(0x00));
                        }
                    }
                }

                // Each scan may place several files; after a placement i is reset so the next file
                // tried is index 1 after the loop increment, which only skips index 0 because that
                // largest file always goes into the first bank.
                for (int i = 0; i < FileCount; i++)
                {
                    if ((FreeSize >= (long)FileSizeList[i]) && (FileFinishCheck[i] == false))
                    {
                        // The buffer has the stored, possibly rounded size, so the bytes past the
                        // real file end stay zero and form the -a padding.
                        byte[] rom = new byte[(long)FileSizeList[i]];

                        File.ReadAllBytes((string)FileList[i]).CopyTo(rom, 0);

                        for (int j = 0; j < (long)FileSizeList[i]; j++)
                        {
                            outgb.WriteByte(rom[j]);
                        }

                        FileFinishCheck[i] = true;
                        FreeSize -= (long)FileSizeList[i];

                        // n is the address of the file's last byte, e.g. a 0x100-byte file at
                        // 0x4002 ends at 0x4101.
                        n = Adr + (long)FileSizeList[i] - 1;


                        Console.WriteLine("Added " + (string)FileList[i]);

                        fat = fat + gfatc.ToString() + " = " + (string)FileList[i];
                        fat = fat + "  Bank: " + Bank.ToString();
                        fat = fat + "  Adr: 0x" + Adr.ToString("X") + " - 0x" + n.ToString("X");
                        fat = fat + "  Size: " + rom.Length.ToString();
                        fat += "  UseBank: 1";
                        fat += "\r\n";

                        gFatName[gfatc] = (string)FileList[i];
                        gFatBank[gfatc] = Bank;
                        gFatAdr[gfatc] = (int)Adr;

                        gfat[gfatc * 4 + 0] = (byte)(Bank & 0xFF);
                        gfat[gfatc * 4 + 1] = (byte)((Bank >> 8) & 0xFF);
                        gfat[gfatc * 4 + 2] = (byte)((Adr) & 0xFF);
                        gfat[gfatc * 4 + 3] = (byte)(((Adr) >> 8) & 0xFF);

                        gfatc++;

                        Adr += (long)FileSizeList[i];

                        Fcnt--;
                        i = 0;

                    }
                }

                // Zero padding brings each bank to exactly 16384 bytes in every mode, which BinDiv
                // relies on; e.g. mode 4 with -a writes files and zeros totalling 16368, then 14
                // zeros and the 2-byte bank number.
                if (mode != 4)
                {
                    if (FreeSize != 0)
                    {
                        fat = fat + "Pad $00 Data  Bank: " + Bank.ToString() + "  Adr: 0x" + Adr.ToString("X") + " - 0x7FFF\r\n";
                    }

                    for (long i = 0; i < FreeSize; i++)
                    {
                        outgb.WriteByte((byte)(0));
                    }
                }
                else
                {
                    if (FreeSize != 0)
                    {
                        fat = fat + "Pad $00 Data  Bank: " + Bank.ToString() + "  Adr: 0x" + Adr.ToString("X") + " - 0x7FFD\r\n";
                    }

                    for (long i = 0; i < FreeSize; i++)
                    {
                        outgb.WriteByte((byte)(0));
                    }

                    //ここでpaddingする
                    if (A16)
                    {
                        // The trailer sits at 0x7FFE to 0x7FFF; with -a the 14 zeros before it
                        // make the reserved area 0x7FF0 to 0x7FFF.
                        for (int i = 0; i < 14; i++)
                        {
                            outgb.WriteByte((byte)(0x00));
                        }
                    }

                    //ここでWriteする
                    outgb.WriteByte((byte)(Bank & 0xFF));
                    outgb.WriteByte((byte)((Bank >> 8) & 0xFF));
                }

                // Each new bank gets the same reservation as the first one.
                Adr = FreeSize = 16384;
                if ((mode == 0) && !A16) { Adr = 16386; FreeSize = 16384 - 2; }
                if ((mode == 0) && A16) { Adr = 16400; FreeSize = 16384 - 16; }
                if ((mode == 4) && !A16) { Adr = 16384; FreeSize = 16384 - 2; }
                if ((mode == 4) && A16) { Adr = 16384; FreeSize = 16384 - 16; }

                // Bank is an int, but only its low 16 bits are ever written.
                Bank++;
            }

            outgb.Close();

            // The log is written in Shift_JIS, one line per file plus a line per padded bank.
            File.WriteAllText(DIRNAME + "_log.txt", fat, Encoding.GetEncoding("Shift_JIS"));

        }

        /// <summary>
        /// Streams files in scan order, unsorted, byte by byte across consecutive banks, so a file
        /// may span several banks. Adr is the address of the next byte and reaching 0x8000 moves to
        /// 0x4000 of the next bank. Mode 1 writes the bank number at each bank start, mode 5 at
        /// each bank end, mode 3 writes none.
        /// </summary>
        private static void GBPack2(int mode, int Bank, string DIRNAME)
        {
            int Fcnt = FileList.Count;

            Console.WriteLine("Total Files : {0}", Fcnt);

            if (Fcnt == 0) { ErrorFlag = true; return; }

            FileStream outgb = new FileStream(DIRNAME + ".bin", FileMode.Create, FileAccess.Write);

            // z and FileStW capture where a file starts; WADR and FileEndW follow its last byte
            // written so far.
            long Adr = 0x4000;
            long WADR = Adr;
            long z;
            int FileStW = Bank;
            int FileEndW = Bank;

            string fat = "";

            int instnum = Fcnt;

            byte[] gfat = new byte[Fcnt * 4];
            int gfatc = 0;

            if ((mode == 1) && A16)
            {
                Adr = 16384 + 16;

                outgb.WriteByte((byte)(Bank & 0xFF));
                outgb.WriteByte((byte)((Bank >> 8) & 0xFF));

                for (int i = 0; i < 14; i++)
                {
                    outgb.WriteByte((byte)(0x00));
                }

            }

            if ((mode == 1) && !A16)
            {
                Adr = 16386;

                outgb.WriteByte((byte)(Bank & 0xFF));
                outgb.WriteByte((byte)((Bank >> 8) & 0xFF));
            }

            int scanstate = 0;
            while (instnum > 0)
            {

                byte[] rom = new byte[(long)FileSizeList[scanstate]];

                File.ReadAllBytes((string)FileList[scanstate]).CopyTo(rom, 0);

                // A previous file that ended exactly at a bank end has already moved Adr to the
                // next bank, so z and FileStW name the bank where this file's first byte lands.
                z = Adr;
                FileStW = Bank;

                for (long i = 0; i < (long)FileSizeList[scanstate]; i++)
                {
                    outgb.WriteByte(rom[i]);
                    WADR = Adr;
                    FileEndW = Bank;

                    Adr++;

                    // Mode 5 reserves the bank end: with -a, reaching 0x7FF0 writes 14 zeros and
                    // the bank number; without it, reaching 0x7FFE writes the bank number. Adr
                    // then jumps to 0x8000 to trigger the bank change below.
                    if ((Adr == (32752)) && (mode == 5) && A16)
                    {
                        for (int k = 0; k < 14; k++)
                        {
                            outgb.WriteByte((byte)(0x00));
                        }

                        outgb.WriteByte((byte)(Bank & 0xFF));
                        outgb.WriteByte((byte)((Bank >> 8) & 0xFF));

                        Adr = 0x8000;
                    }

                    if ((Adr == (32766)) && (mode == 5) && !A16)
                    {
                        outgb.WriteByte((byte)(Bank & 0xFF));
                        outgb.WriteByte((byte)((Bank >> 8) & 0xFF));

                        Adr = 0x8000;
                    }

                    if (Adr == 0x8000)
                    {
                        // The bank does not advance after the very last byte of the last file, so
                        // Adr stays 0x8000 and no empty bank or header follows; the padding code
                        // after the loop tests for that value.
                        if (!((i == rom.Length - 1) && (instnum == 1)))
                        {
                            Adr = 0x4000;
                            Bank++;
                        }
                    }

                    // Mode 1 writes the new bank's header at once, so the next byte lands after it
                    // at 0x4002, or 0x4010 with -a.
                    if ((Adr == 16384) && (mode == 1) && A16)
                    {
                        Adr = 16384 + 16;

                        outgb.WriteByte((byte)(Bank & 0xFF));
                        outgb.WriteByte((byte)((Bank >> 8) & 0xFF));

                        for (int k = 0; k < 14; k++)
                        {
                            outgb.WriteByte((byte)(0x00));
                        }
                    }

                    if ((Adr == 16384) && (mode == 1) && !A16)
                    {
                        Adr = 16386;

                        outgb.WriteByte((byte)(Bank & 0xFF));
                        outgb.WriteByte((byte)((Bank >> 8) & 0xFF));
                    }

                }


                fat = fat + gfatc.ToString() + " = " + (string)FileList[scanstate];
                fat = fat + "  Bank: " + FileStW.ToString();
                fat = fat + "  Adr: 0x" + z.ToString("X");

                Console.WriteLine("Added " + (string)FileList[scanstate]);

                gFatName[gfatc] = (string)FileList[scanstate];
                gFatBank[gfatc] = FileStW;
                gFatAdr[gfatc] = (int)z;

                gfat[gfatc * 4 + 0] = (byte)(FileStW & 0xFF);
                gfat[gfatc * 4 + 1] = (byte)((FileStW >> 8) & 0xFF);
                gfat[gfatc * 4 + 2] = (byte)((z) & 0xFF);
                gfat[gfatc * 4 + 3] = (byte)(((z) >> 8) & 0xFF);



                fat = fat + " - Bank: " + FileEndW.ToString();
                fat = fat + "  Adr: 0x" + WADR.ToString("X");
                fat = fat + "  Size: " + rom.Length.ToString();
                // UseBank counts banks touched: a 0x200-byte file starting at 0x7F00 of bank 3 in
                // mode 3 ends at 0x40FF of bank 4, giving 2.
                fat = fat + "  UseBank: " + (FileEndW - FileStW + 1).ToString();

                fat += "\r\n";

                gfatc++;

                instnum--;
                scanstate++;
            }



            // Only the last bank needs padding: modes 1 and 3 fill zeros up to 0x7FFF, mode 5 up
            // to 0x7FFD and then adds the trailer; when the last file ended exactly at the bank
            // end Adr is 0x8000 and nothing is added.
            if (mode != 5)
            {
                if (Adr != 0x8000)
                {
                    fat = fat + "Pad $00 Data  Bank: " + Bank.ToString() + "  Adr: 0x" + Adr.ToString("x") + " - 0x7FFF\r\n";
                }

                for (long i = Adr; i < 32768; i++)
                {
                    outgb.WriteByte((byte)(0));
                }
            }
            else
            {
                if (Adr != 0x8000)
                {
                    fat = fat + "Pad $00 Data  Bank: " + Bank.ToString() + "  Adr: 0x" + Adr.ToString("x") + " - 0x7FFD\r\n";
                }

                // With -a these zeros also cover 0x7FF0 to 0x7FFD, matching the 14 zero bytes
                // written inside the loop, so the last bank ends in the same layout as the others.
                for (long i = Adr; i < 32766; i++)
                {
                    outgb.WriteByte((byte)(0));
                }

                //ここでWriteする
                // A last file that ends at the trailer already had it written in the loop.
                if (Adr != 0x8000)
                {
                    outgb.WriteByte((byte)(Bank & 0xFF));
                    outgb.WriteByte((byte)((Bank >> 8) & 0xFF));
                }
            }

            outgb.Close();

            File.WriteAllText(DIRNAME + "_log.txt", fat, Encoding.GetEncoding("Shift_JIS"));

        }

        /// <summary>
        /// Splits the image into one 16384-byte file per bank named out plus a three-digit bank
        /// number, e.g. start bank 2 and a 49152-byte image give out002.bin to out004.bin, and
        /// writes incbin.z80 with a section and incbin line per bank, all in the current directory.
        /// An image that is not a whole number of banks is left unsplit.
        /// </summary>
        private static void BinDiv(string BinName, int Bank)
        {
            if (!File.Exists(BinName)) { return; }

            FileInfo fi = new FileInfo(BinName);
            int BankNum = (int)(fi.Length / 0x4000);

            if (fi.Length % 16384 != 0) { return; }

            FileStream indat = new FileStream(BinName, FileMode.Open, FileAccess.Read);
            FileStream outbin;

            int n;

            string zh = "";
            for (int i = Bank; i < (Bank + BankNum); i++)
            {
                // 0x22 is the double quote and 0x0D 0x0A ends each line with CRLF.
                zh = zh + "section " + (char)0x22 + "Data Rom Bank" + i.ToString();
                zh = zh + (char)0x22 + ",DATA,BANK[" + i.ToString() + "]" + (char)0x0D + (char)0x0A;
                zh = zh + "        incbin " + (char)0x22 + "out" + i.ToString("d3");
                zh = zh + ".bin" + (char)0x22 + (char)0x0D + (char)0x0A;

                outbin = new FileStream("out" + i.ToString("d3") + ".bin", FileMode.Create, FileAccess.Write);

                // Exactly one bank is copied per file; since the length is a whole number of
                // banks, ReadByte never reaches the end here.
                for (int j = 0; j < 16384; j++)
                {
                    n = indat.ReadByte();
                    outbin.WriteByte((byte)n);
                }

                outbin.Close();
            }

            indat.Close();

            File.WriteAllText("incbin.z80", zh, Encoding.GetEncoding("Shift_JIS"));

        }

        /// <summary>
        /// Writes the placement table as DIRNAME_fat.z80 db lines and DIRNAME_fat.bin with one
        /// 16-byte record per file: 8 name bytes, 3 extension bytes, bank low and high, address low
        /// and high, then a zero. Directories are dropped from each path, name and extension are
        /// cut to 8 and 3 characters, and unused bytes stay zero in the binary.
        /// </summary>
        private static void OutputTextFat(string Opt, string DIRNAME)
        {
            string o = "";

            int i, j;
            int FileNum = FileList.Count;

            byte lb, hb, la, ha;
            string filename, exten, zeroname, zeroext;

            int strsize;


            //ファイル名でソート
            if (Opt == "-s1")
            {
                // -s1 sorts the names in the default string order, then finds each sorted name in
                // the unsorted copy to carry over its bank and address; a path appearing twice
                // gives both entries the first match's values. -s0 keeps placement order.
                string[] tmpname = new string[FileNum];
                int[] b = new int[FileNum];
                int[] ad = new int[FileNum];
                Array.Copy(gFatName, tmpname, FileNum);

                Array.Sort(gFatName);

                for (i = 0; i < FileNum; i++)
                {
                    for (j = 0; j < FileNum; j++)
                    {
                        if (gFatName[i] == tmpname[j])
                        {
                            b[i] = gFatBank[j];
                            ad[i] = gFatAdr[j];
                            break;
                        }
                    }
                }

                Array.Copy(b, gFatBank, FileNum);
                Array.Copy(ad, gFatAdr, FileNum);
            }

            byte[] outfatbin = new byte[16 * FileNum];

            o = ";\t    filename          ext    bank    adr\r\n";

            for (i = 0; i < FileNum; i++)
            {
                filename = Path.GetFileNameWithoutExtension(gFatName[i]);
                exten = Path.GetExtension(gFatName[i]);

                if (exten != "") { exten = exten.Substring(1); }

                if (filename.Length > 8) { filename = filename.Substring(0, 8); }
                if (exten.Length > 3) { exten = exten.Substring(0, 3); }



                // In the text, name and extension are padded to 8 and 3 Shift_JIS bytes with one
                // ,0 per missing byte, followed by spaces that line up the columns; e.g. name ABC
                // gives "ABC",0,0,0,0,0, and two spaces.
                strsize = Encoding.GetEncoding("Shift_JIS").GetByteCount(filename);

                zeroname = "";

                for (j = 0; j < (8 - strsize); j++)
                {
                    zeroname += ",0";
                }

                zeroname += ",";

                for (j = 0; j < (strsize - 1); j++)
                {
                    zeroname += " ";
                }


                strsize = Encoding.GetEncoding("Shift_JIS").GetByteCount(exten);

                zeroext = "";

                for (j = 0; j < (3 - strsize); j++)
                {
                    zeroext += ",0";
                }

                zeroext += ",";

                for (j = 0; j < (strsize - 1); j++)
                {
                    zeroext += " ";
                }

                // Bank and address are each split low byte first, matching the bank numbers
                // written into the image.
                lb = (byte)(gFatBank[i] & 0x00FF);
                hb = (byte)((gFatBank[i] >> 8) & 0x00FF);
                la = (byte)((gFatAdr[i]) & 0x00FF);
                ha = (byte)((gFatAdr[i] >> 8) & 0x00FF);

                byte[] bname;
                byte[] bext;

                // After truncation the name has at most 8 characters and the extension 3, so each
                // copy stays inside its field of the 16-byte record.
                bname = System.Text.Encoding.ASCII.GetBytes(filename);
                bext = System.Text.Encoding.ASCII.GetBytes(exten);

                Array.Copy(bname, 0, outfatbin, i * 16, bname.Length);
                Array.Copy(bext, 0, outfatbin, i * 16 + 8, bext.Length);

                outfatbin[i * 16 + 11] = lb;
                outfatbin[i * 16 + 12] = hb;
                outfatbin[i * 16 + 13] = la;
                outfatbin[i * 16 + 14] = ha;
                outfatbin[i * 16 + 15] = 0x00;

                o = o + "\tdb " + (char)0x22 + filename + (char)0x22 + zeroname;

                // With no extension the text holds three zero bytes in its place.
                if (exten == "")
                {
                    o += " 0,0,0, ";
                }
                else
                {
                    o = o + (char)0x22 + exten + (char)0x22 + zeroext;
                }

                o = o + "$" + lb.ToString("X2") + ",$" + hb.ToString("X2") + ",";
                o = o + "$" + la.ToString("X2") + ",$" + ha.ToString("X2") + ",0\r\n";

            }

            File.WriteAllText(DIRNAME + "_fat.z80", o, Encoding.GetEncoding("Shift_JIS"));
            File.WriteAllBytes(DIRNAME + "_fat.bin", outfatbin);

        }

        /// <summary>
        /// Appends 0xFF bytes to the file in place. The size is read as 0x-prefixed hex or plain
        /// decimal; anything else leaves it 0, which is rejected like sizes of 8 MiB or more and
        /// targets not larger than the current file.
        /// </summary>
        private static void PadFile(string FileName, string FileSize, string FLAG)
        {
            if (!File.Exists(FileName)) { return; }

            byte[] tDat = File.ReadAllBytes(FileName);

            long ss = 0;

            Match m;

            // Convert.ToInt32 with base 16 accepts the 0x prefix itself, so the whole argument is
            // passed through.
            m = Regex.Match(FileSize, "^0x[0-9a-fA-F]+");
            if (m.Success) { ss = System.Convert.ToInt32(FileSize, 16); }

            m = Regex.Match(FileSize, "^[0-9]+$");
            if (m.Success) { ss = System.Convert.ToInt32(FileSize); }

            if ((ss == 0) || (ss >= (8388608)))
            {
                Console.WriteLine("Size Error.");
                return;
            }

            if (tDat.Length >= ss)
            {
                Console.WriteLine("Size Error.");
                return;
            }

            long xs = 0;

            // -padb with a target of at least 16384 pads to the next multiple of 16384 instead: a
            // 20000-byte file with target 0x8000 gains 12768 bytes to reach 32768, and a length
            // already on a multiple gains a full 16384. Otherwise the file grows exactly to the
            // target.
            if ((ss >= (16384)) && (FLAG == "1"))
            {
                xs = 16384 - (tDat.Length % 16384);
            }
            else
            {
                xs = ss - tDat.Length;
            }

            Console.WriteLine("pad:{0}bytes", xs);

            FileStream wDat = new FileStream(FileName, FileMode.Append, FileAccess.Write);

            for (long cc = 0; cc < xs; cc++)
            {
                wDat.WriteByte(0xFF);
            }


            wDat.Close();


        }

        /// <summary>
        /// Copies LEN bytes from ADR of SRC into a new or overwritten DST; -1 marks an unparsed
        /// value. ADR must lie inside SRC and a length running past the end is shortened, e.g. a
        /// 100-byte file ripped at 90 for 20 gives 10 bytes.
        /// </summary>
        private static void RipFile(string SRC, string DST, string START, string SIZE)
        {
            if (!File.Exists(SRC)) { return; }

            byte[] tDat = File.ReadAllBytes(SRC);

            long aa = -1;
            long ss = -1;

            Match m;

            m = Regex.Match(START, "^0x[0-9a-fA-F]+");
            if (m.Success) { aa = System.Convert.ToInt32(START, 16); }

            m = Regex.Match(START, "^[0-9]+$");
            if (m.Success) { aa = System.Convert.ToInt32(START); }

            m = Regex.Match(SIZE, "^0x[0-9a-fA-F]+");
            if (m.Success) { ss = System.Convert.ToInt32(SIZE, 16); }

            m = Regex.Match(SIZE, "^[0-9]+$");
            if (m.Success) { ss = System.Convert.ToInt32(SIZE); }

            if ((aa == -1) || (ss == -1))
            {
                Console.WriteLine("Adr/Size Error.");
                return;
            }

            if (aa >= tDat.Length)
            {
                Console.WriteLine("Adr/Size Error.");
                return;
            }

            if ((aa + ss) > tDat.Length) { ss = tDat.Length - aa; }

            byte[] rDat = new byte[ss];

            Array.Copy(tDat, aa, rDat, 0, ss);

            File.WriteAllBytes(DST, rDat);

            Console.WriteLine("ripped:{0}bytes", ss);
        }

        /// <summary>
        /// Rewrites SRC in place. scut keeps only the bytes after ADR, so the byte at ADR goes too:
        /// a 10-byte file cut at 3 keeps bytes 4 to 9. ecut keeps bytes 0 to ADR-1.
        /// </summary>
        private static void CutFile(string SRC, string START, string FLAG)
        {
            if (!File.Exists(SRC)) { return; }

            byte[] tDat = File.ReadAllBytes(SRC);

            long aa = -1;

            Match m;

            m = Regex.Match(START, "^0x[0-9a-fA-F]+");
            if (m.Success) { aa = System.Convert.ToInt32(START, 16); }

            m = Regex.Match(START, "^[0-9]+$");
            if (m.Success) { aa = System.Convert.ToInt32(START); }

            if ((aa == -1) || (aa >= tDat.Length))
            {
                Console.WriteLine("Adrress Error.");
                return;
            }

            // FileMode.Create truncates SRC, which is why the whole file was read into tDat first.
            FileStream wDat = new FileStream(SRC, FileMode.Create, FileAccess.Write);

            if (FLAG == "scut")
            {
                for (long k = aa + 1; k < tDat.Length; k++)
                {
                    wDat.WriteByte(tDat[k]);
                }
            }
            else
            {
                for (long k = 0; k < aa; k++)
                {
                    wDat.WriteByte(tDat[k]);
                }
            }

            wDat.Close();

            if (FLAG == "scut")
            {
                Console.WriteLine("cut from top");
            }

            if (FLAG == "ecut")
            {
                Console.WriteLine("cut until end");
            }

        }

        /// <summary>
        /// Overwrites bytes of DST from ADR with all of SRC; the patch must fit entirely inside
        /// DST, so DST never grows, e.g. a 16-byte SRC at 0x10 needs a DST of at least 32 bytes.
        /// </summary>
        private static void PatchFile(string SRC, string DST, string START)
        {
            if (!File.Exists(SRC)) { return; }
            if (!File.Exists(DST)) { return; }

            byte[] sDat = File.ReadAllBytes(SRC);
            byte[] dDat = File.ReadAllBytes(DST);

            long aa = -1;

            Match m;

            m = Regex.Match(START, "^0x[0-9a-fA-F]+");
            if (m.Success) { aa = System.Convert.ToInt32(START, 16); }

            m = Regex.Match(START, "^[0-9]+$");
            if (m.Success) { aa = System.Convert.ToInt32(START); }

            if ((aa == -1) || (aa >= dDat.Length))
            {
                Console.WriteLine("Adrress Error.");
                return;
            }

            if ((aa + sDat.Length) > dDat.Length)
            {
                Console.WriteLine("Size Error.");
                return;
            }


            Array.Copy(sDat, 0, dDat, aa, sDat.Length);

            File.WriteAllBytes(DST, dDat);

            Console.WriteLine("patched.");
        }

        /// <summary>
        /// FATを16バイト毎にソートする
        /// </summary>
        /// <param name="FAT"></param>
        private static void MergeFAT2(string FAT)
        {
            // Sorts a binary table of 16-byte records in place by the 11 name and extension bytes,
            // compared as unsigned values, and writes back a fixed 1024 records; e.g. a 3-record
            // file becomes 16384 bytes with records 3 to 1023 all zero. Bytes after the last whole
            // record are dropped.
            if (!File.Exists(FAT))
            {
                Console.WriteLine("file not found.");
                return;
            }

            byte[] fatdata = File.ReadAllBytes(FAT);

            byte[,] ns = new byte[1024, 16];

            int fatanum = 0;

            //パディング取る
            for (int i = 0; i < fatdata.Length / 16; i++)
            {
                for (int j = 0; j < 16; j++)
                {
                    ns[i, j] = fatdata[i * 16 + j];
                }

                // A record whose first byte is zero counts as empty; only the first fatanum rows
                // take part in the sort.
                if (ns[i, 0] != 0x00) { fatanum++; }

            }

            // Bubble sort: each outer pass sweeps adjacent pairs and swaps whole rows when the
            // upper row's name bytes are greater, so after fatanum passes the rows are ascending.
            for (int i = 0; i < fatanum; i++)
            {
                for (int j = 0; j < fatanum; j++)
                {
                    bool flag = false;

                    // The first differing byte decides the order; rows with equal 11-byte keys
                    // stay as they are.
                    for (int k = 0; k < 11; k++)
                    {
                        if (ns[j, 0] == 0) { break; }                    //空き要素見たらダメ
                        if ((j + 1) == fatanum) { break; }               //無駄にオーバーフローさせない

                        byte a = ns[j, k];
                        byte b = ns[j + 1, k];

                        if (b != a)
                        {
                            if (b > a) { flag = false; break; }
                            if (b < a) { flag = true; break; }
                        }
                    }

                    //1行分を入れ替える処理
                    if (flag)
                    {
                        for (int k = 0; k < 16; k++)
                        {
                            byte c = ns[j, k];
                            byte d = ns[j + 1, k];

                            ns[j, k] = d;
                            ns[j + 1, k] = c;
                        }
                    }
                }
            }

            //出力
            FileStream fw = new FileStream(FAT, FileMode.Create, FileAccess.Write);

            // All 1024 rows are written whatever the input size.
            for (int i = 0; i < 1024; i++)
            {
                for (int j = 0; j < 16; j++)
                {
                    fw.WriteByte(ns[i, j]);
                }
            }

            fw.Close();

            Console.WriteLine("FAT merge done.");

        }

        //FATを名前昇順にソートする
        private static void MergeFAT(string FAT)
        {
            if (!File.Exists(FAT))
            {
                Console.WriteLine("file not found.");
                return;
            }

            Encoding enc = Encoding.GetEncoding("Shift_JIS");

            byte[] srcdat = File.ReadAllBytes(FAT);

            SortedList<string, int> sl = new SortedList<string, int>();

            //16バイト毎に分割を開始し、名前をキーにして値セットする
            for (int i = 0; i < (srcdat.Length / 16); i++)
            {
                sl.Add(enc.GetString(srcdat, i * 16, 11), (BitConverter.ToUInt16(srcdat, i * 16 + 13) << 16) + BitConverter.ToUInt16(srcdat, i * 16 + 11));     //ハイとローが逆なので補正
            }

            //ソートされたものを出力バッファに
            byte[] wrtdat = new byte[srcdat.Length + ((srcdat.Length % 16384) != 0 ? 16384 - (srcdat.Length % 16384) : 0)];

            int i2 = 0;
            foreach (KeyValuePair<string, int> kvp in sl)
            {
                enc.GetBytes(kvp.Key, 0, 11, wrtdat, i2 * 16);
                Array.Copy(BitConverter.GetBytes(kvp.Value), 0, wrtdat, i2 * 16 + 11, 4);

                i2++;
            }

            File.WriteAllBytes(FAT, wrtdat);

            Console.WriteLine("FAT merge done.");


        }

    }

}
