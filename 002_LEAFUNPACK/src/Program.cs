/*
 * Unpacks an archive with an encrypted file table at its end. Main picks a type from the 16-bit
 * file count at offset 8. guess_key derives an 11-byte key, extract_table decrypts every record
 * into the shared name, pos, len and nextpos arrays, and the entries are then listed or written
 * out. Decryption subtracts a cycling key byte modulo 256, so guess_key must run before
 * extract_table, and both before listing or extraction.
 */
using System;
using System.Text;
using System.IO;

namespace LEAFUNPACK {
	class Program {
		private const int KEY_LEN = 11;
		/// <summary>
		/// Subtractive key used for both table and data; indexes into it wrap modulo KEY_LEN.
		/// </summary>
		public static int[] key = new int[KEY_LEN];
		public static string leaftype = "";
		public static int file_num = 0;
		public static string[] name;
		public static int[] pos;
		public static int[] len;
		/// <summary>
		/// End offset of each entry's data; extraction stops here rather than at pos plus len.
		/// </summary>
		public static int[] nextpos;

		static void Main(string[] args) {
			if ( (args.Length < 2) || (args.Length > 3) ) { // need 2 or 3 args
				Usage();
				return;
			}
			if ( (args.Length == 2) && (args[0] != "l") ) { // 2 args means l mode
				Usage();
				return;
			}
			if ( (args.Length == 3) && (args[0] != "e") && (args[0] != "x") ) { // 3 args mean e or x mode
				Usage();
				return;
			}

			string pakpath = args[1];
			if (!File.Exists(pakpath)) {
				Console.WriteLine("pak file not found.");
				return;
			}
			if (args.Length == 3) {
				if (!Directory.Exists(args[2])) {
					Directory.CreateDirectory(args[2]); // make dst dir
				}
			}

			byte[] bin = File.ReadAllBytes(args[1]);

			// get type from number of files
			file_num = BitConverter.ToInt16(bin, 8);
			if ( (file_num == 584) || (file_num == 993) ) {
				leaftype = "TOHEART";
			}
			if (file_num == 507) {
				leaftype = "KIZUWIN";
			}
			if (file_num == 403) {
				leaftype = "SIZUWIN";
			}
			if (file_num == 114) {
				leaftype = "SAORIN";
			}
			// leaftype is still empty only when the count matched none of the known values.
			if (leaftype == "") {
				Console.WriteLine("unknown type. abort.");
				return;
			}
			Console.WriteLine("type: {0} \n", leaftype);

			name = new string[file_num];
			pos = new int[file_num];
			len = new int[file_num];
			nextpos = new int[file_num];

			guess_key(bin);

			extract_table(bin);
			
			if ( (args[0] == "x") || (args[0] == "e") ) { // x and e modes
				// A trailing backslash is trimmed because extract_all appends its own separator.
				extract_all(bin, args[2].TrimEnd('\\'));
			}
			
			if (args[0] == "l") { // l mode
				for (int i = 0; i < file_num; i++) {
					Console.WriteLine("{0,12}   0x{1,6:X} {2,8}", name[i], pos[i], len[i]);
				}
			}
		}

		private static void Usage() {
			Console.WriteLine("usage: LEAFUNPACK [e|x|l] max_data.pak d:\\");
		}
		
		private static void extract_all(byte[] bin, string dstpath) {
			int i, j, c;
			string basefull = Path.GetFullPath(dstpath + Path.DirectorySeparatorChar);
			for (i = 0; i < file_num; i++) {
				string outpath = dstpath + Path.DirectorySeparatorChar + name[i];
				string outfull = Path.GetFullPath(outpath);
				// Skips names whose full path leaves dstpath or resolves to the folder itself.
				if (!outfull.StartsWith(basefull, StringComparison.OrdinalIgnoreCase) || (outfull.Length == basefull.Length)) {
					Console.WriteLine("skipping {0}: outside destination folder.", name[i]);
					continue;
				}
				FileStream fs = new FileStream(outpath, FileMode.Create, FileAccess.Write);
				Console.Write("extracting {0}...", name[i]);
				int temppos = pos[i];
				// The key index restarts at 0 for each file, unlike the table, where it runs on
				// across records.
				j = 0;
				while (temppos != nextpos[i]) {
					c = (bin[temppos] - key[j]) & 0xff;
					j = (j + 1) % KEY_LEN;
					fs.WriteByte((byte)c);
					temppos++;
				}
				fs.Close();
				Console.WriteLine("done.");
			}
			Console.WriteLine("\nAll files are extracted.");
		}

		private static void guess_key(byte[] bin) {
			int[] a = new int[24 * 3];
			int i;
			// Each entry takes 24 bytes at the end of the file; with 114 entries the table starts
			// 2736 bytes before the end.
			int p = bin.Length - 24 * file_num;
			for (i = 0; i < 24 * 3; i++) {
				a[i] = bin[p++];
			}
			// Key bytes 0 to 4 come from bytes 11 to 15 of the first record (byte 12 less 0x0a);
			// the rest come from differences between bytes 24 apart plus an earlier key byte.
			key[0] = a[11];
			key[1] = (a[12] - 0x0a) & 0xff;
			key[2] = a[13];
			key[3] = a[14];
			key[4] = a[15];
			key[5] = (a[38] - a[22] + key[0]) & 0xff;
			key[6] = (a[39] - a[23] + key[1]) & 0xff;
			key[7] = (a[62] - a[46] + key[2]) & 0xff;
			key[8] = (a[63] - a[47] + key[3]) & 0xff;
			key[9] = (a[20] - a[36] + key[3]) & 0xff;
			key[10] = (a[21] - a[37] + key[4]) & 0xff;
		}
			
		private static void extract_table(byte[] bin) {
			int i, j;
			int k = 0;
			int[] a = new int[4];
			int p = bin.Length - 24 * file_num;
			for (i = 0; i < file_num; i++) {
				byte[] tname = new byte[12];
				for (j = 0; j < 12; j++) {
					tname[j] = (byte)((bin[p++] - key[k]) & 0xff);
					k = (k + 1) % KEY_LEN;
				}
				name[i] = regularize_name(tname);
				for (j = 0; j < 4; j++) {
					a[j] = (bin[p++] - key[k]) & 0xff;
					k = (k + 1) % KEY_LEN;
				}
				// Little-endian 32-bit value: bytes 0x10, 0x00, 0x01, 0x00 give 0x00010010.
				pos[i] = (a[3] << 24) | (a[2] << 16) | (a[1] << 8) | a[0];
				for (j = 0; j < 4; j++) {
					a[j] = (bin[p++] - key[k]) & 0xff;
					k = (k + 1) % KEY_LEN;
				}
				len[i] = (a[3] << 24) | (a[2] << 16) | (a[1] << 8) | a[0];
				for (j = 0; j < 4; j++) {
					a[j] = (bin[p++] - key[k]) & 0xff;
					k = (k + 1) % KEY_LEN;
				}
				nextpos[i] = (a[3] << 24) | (a[2] << 16) | (a[1] << 8) | a[0];
			}
		}

		private static string regularize_name(byte[] buf) {
			byte[] name = new byte[buf.Length + 1];
			int i = 0;
			// Base name is up to 8 bytes and ends early at a space; bytes 8 to 10 form the
			// extension, so "AB      TXT" becomes "AB.TXT".
			while ( (i < 8) && (buf[i] != 0x20) ) {
				name[i] = buf[i];
				i ++;
			}
			name[i++] = (byte)'.';
			name[i++] = buf[8];
			name[i++] = buf[9];
			name[i++] = buf[10];
			name[i] = 0;
			return Encoding.GetEncoding("Shift_JIS").GetString(name).TrimEnd('\0');
		}
	}
}
