/*
 * Converts colour bitmaps to two-level or four-level gray images and packs them into tiled binary
 * files. Every converter reads each pixel with GetPixel and takes a weighted luma of R, G and B.
 * It then returns a new 32bpp ARGB bitmap of the same size, so the input bitmap is only read. The
 * four-level images hold threshold values as gray, and WriteBin2bpp matches them back to two-bit
 * codes by the red channel. WriteBinMono fills the shared MonoByte plane that WriteBin2bpp copies
 * into its file, so it has to run first for that plane to appear. MonoCluster derives four gray
 * levels from an image, in the same four-entry form the threshold arrays take.
 */
using System;
using System.Drawing;
using System.IO;

namespace SYNENOR
{
    class Grayscale
    {
        /// <summary>
        /// One-bit plane built by WriteBinMono, eight bytes per 8x8 tile in tile order;
        /// WriteBin2bpp copies it after its header whenever it is not null. It stays set between
        /// calls, so a later WriteBin2bpp still includes the plane of the last image passed to
        /// WriteBinMono.
        /// </summary>
        public static byte[] MonoByte;

        /// <summary>
        /// Dummy method
        /// </summary>
        public static void test()
        {
            Console.WriteLine("test.");
        }

        public static Bitmap Grayscale2bpp(Bitmap bmp)
        {

            int width = bmp.Width;
            int height = bmp.Height;
            Color col;
            int gray;

            Bitmap ret = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {

                    col = bmp.GetPixel(x, y);

                    // The luma weights sum to about 1, so gray stays within 0 to 255 for any 8-bit
                    // colour, and the int cast drops the fraction.
                    gray = (int)(0.298912 * col.R + 0.586611 * col.G + 0.114478 * col.B);


                    // Masking with 0xC0 keeps the top two bits, so luma lands on 0, 64, 128 or
                    // 192; for example 200 becomes 192.
                    gray = gray & 0xC0;

                    ret.SetPixel(x, y, Color.FromArgb(gray,gray,gray));



                }
            }

            return ret;

        }

        /// <summary>
        /// Maps each pixel to the nearest of the first four threshold entries and paints that entry
        /// as gray, so threshold must hold at least four values within 0..255.
        /// </summary>
        public static Bitmap GrayscaleSDT2bpp(Bitmap bmp,int[] threshold)
        {

            int width = bmp.Width;
            int height = bmp.Height;
            Color col;
            int gray;
            int dist;
            int index;
            Bitmap ret = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    gray = 0;
                    col = bmp.GetPixel(x, y);

                    gray = (int)(0.298912 * col.R + 0.586611 * col.G + 0.114478 * col.B);


                    dist = int.MaxValue;
                    index = 0;

                    for ( int i= 0;i<4;i++)
                    {
                        // The strict comparison keeps the earlier entry on a tie: with thresholds
                        // 0, 80, 160, 255, a gray of 40 is equally far from 0 and 80 and becomes
                        // 0.
                        if (Math.Abs(gray - threshold[i]) < dist)
                        {
                            dist = Math.Abs(gray - threshold[i]);
                            index = i;
                        }
                    }

                    ret.SetPixel(x, y, Color.FromArgb(threshold[index], threshold[index], threshold[index]));



                }
            }

            return ret;

        }

        public static Bitmap GrayscaleSDT1bpp(Bitmap bmp, int tcolor)
        {

            int width = bmp.Width;
            int height = bmp.Height;
            Color col;
            int gray;
            
            Bitmap ret = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    gray = 0;
                    col = bmp.GetPixel(x, y);

                    gray = (int)(0.298912 * col.R + 0.586611 * col.G + 0.114478 * col.B);

                    // Luma equal to tcolor counts as black; only luma strictly above it becomes
                    // white, so just pure black and pure white appear in the result.
                    ret.SetPixel(x, y, gray > tcolor ? Color.FromArgb(255, 255, 255) : Color.FromArgb(0, 0, 0));



                }
            }

            return ret;

        }

        /// <summary>
        /// Writes a 16-byte header of 0x03, the tile counts across and down, and 13 zeros, then one
        /// bit per pixel in 8x8 tiles. Tiles go left to right, then top to bottom, eight bytes
        /// each, one per tile row, with the leftmost pixel in the top bit. Any pixel that is not
        /// exactly opaque black becomes 1; positions past the image edge become 0.
        /// </summary>
        public static void WriteBin1bpp(string filename, Bitmap bmp)
        {
            int i = 0;
            int j = 0;
            int wsize = 0;
            int hsize = 0;

            byte oit;

            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);

            // Rounds up to whole tiles: a width of 17 gives (16/8)+1 = 3. Each count is stored in
            // a single byte.
            wsize = ((bmp.Width - 1) / 8) + 1;
            hsize = ((bmp.Height - 1) / 8) + 1;

            fs.WriteByte(0x03);
            fs.WriteByte((byte)wsize);
            fs.WriteByte((byte)hsize);

            for (i = 0; i < 13; i++)
            {
                fs.WriteByte((byte)0);

            }

            for (j = 0; j < hsize; j++)
            {
                for (i = 0; i < wsize; i++)
                {
                    for (int y = 0; y < 8; y++)
                    {

                        oit = 0x00;

                        for (int x = 0; x < 8; x++)
                        {

                            oit <<= 1;

                            int xpos = i * 8 + x;
                            int ypos = j * 8 + y;

                            // The test is against opaque black only, so a near-black or
                            // transparent pixel still sets the bit.
                            if ((xpos < bmp.Width) && (ypos) < bmp.Height && (bmp.GetPixel(xpos, ypos) != Color.FromArgb(0, 0, 0)))
                            {
                                oit |= 0x01;

                            }


                        }

                        fs.WriteByte(oit);


                    }
                }
            }

            // Pads the file to a multiple of 16 bytes; with a 16-byte header and 8 bytes per tile
            // this adds 8 zeros exactly when the tile count is odd.
            if (fs.Length % 16 != 0)
            {
                long pad = 16 - (fs.Length % 16);

                for (i = 0; i < pad; i++)
                {
                    fs.WriteByte((byte)0);

                }
            }


            fs.Close();

        }
        /// <summary>
        /// Floyd–Steinberg error diffusion. PixelS holds error pushed forward from earlier pixels;
        /// each pixel's luma plus that error is matched to the nearest palette value, the matching
        /// threshold entry is painted, and the leftover error is spread to the right neighbour and
        /// the next row.
        /// </summary>
        public static Bitmap Dither2bpp(Bitmap bmp, int[] threshold, int Level)
        {

     
            int width = bmp.Width;
            int height = bmp.Height;

            Bitmap ret = new Bitmap(width,height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // Any Level other than 3 or 4 is treated as 4.
            if ((Level != 3) && (Level != 4)) Level = 4;

            ///*** Floyd-Steinberg error-diffusion kernel ***/
            double[,] FSDithKernel = new double[2, 3] {
            { 0,0,(double)7/(double)16},
            { (double)3/(double)16, (double)5/(double)16, (double)1/(double)16}
            };

            double[,] DithKernel = FSDithKernel;

            double y;

            double[,] PixelS = new double[width, height];

            // palette drives the matching and the error, while the painted gray comes from
            // threshold[index].
            double[] palette = new double[4] {threshold[0],threshold[1],threshold[2],threshold[3] };

            // With Level 3 the palette becomes 0, 128 and 255 whatever threshold holds, and only
            // the first three entries are compared, so the fourth is never chosen; the painted
            // colours still come from threshold[0..2].
            if (Level ==  3)
            {
                palette[0] = 0;
                palette[1] = 0x80;
                palette[2] = 0xFF;
                palette[3] = 999;
            }

            double[] dist = new double[4];

            Color pixel;


            int index;
            int erroff;
 
            for (int j = 0; j < height; j++)
            {
                for (int i = 0; i < width; i++)
                {
                    pixel = bmp.GetPixel(i, j);

                    y = (0.298912 * pixel.R + 0.586611 * pixel.G + 0.114478 * pixel.B);

                    y += PixelS[i, j];

                    for (int k = 0; k < Level; k++)
                    {

                        // The square root of the square is the absolute distance.
                        dist[k] = Math.Sqrt((y - palette[k]) * (y - palette[k]));

                    }

                    index = 0;

                    // Starts at entry 0 and moves only on a strictly smaller distance, so ties
                    // keep the lower index.
                    for (int k = 0; k < Level; k++)
                    {
                        if (dist[index] > dist[k])
                        {
                            index = k;
                        }
                    }

                    ret.SetPixel(i, j, System.Drawing.Color.FromArgb(threshold[index], threshold[index], threshold[index]));

              
                        // erroff is 1 for the three-column kernel, centring kernel column 1 on the
                        // current pixel: row 0 gives 7/16 to the right neighbour, and row 1 gives
                        // 3/16, 5/16 and 1/16 to the lower-left, lower and lower-right pixels. The
                        // zero weights in row 0 leave the current and left pixels unchanged.
                        erroff = DithKernel.GetLength(1) / 2;

                        for (int j_tmp = 0; j_tmp < DithKernel.GetLength(0); j_tmp++)
                        {

                            for (int i_tmp = 0; i_tmp < DithKernel.GetLength(1); i_tmp++)
                            {

                                // Shares that would fall off the left, right or bottom edge are
                                // dropped, so error at the borders is partly discarded rather than
                                // wrapped.
                                if ((i  + i_tmp- erroff) < 0 || (i + i_tmp -erroff)  >= PixelS.GetLength(0) || (j + j_tmp ) >= PixelS.GetLength(1))
                                {
                                    continue;
                                }

                                // Example: luma 100 with no carried error and palette 0, 85, 170,
                                // 255 picks 85, leaving 15; the right neighbour gains 15*7/16 =
                                // 6.5625.
                                PixelS[i + i_tmp - erroff, j + j_tmp] += (y-palette[index]) * DithKernel[j_tmp, i_tmp];

                            }

                    }
                    }

                }

            return ret;
        }

        /// <summary>
        /// Ordered dither with a 4x4 Bayer matrix. Each threshold entry in turn is tested against a
        /// per-pixel limit, and a passing entry overwrites the pixel, so the last entry whose limit
        /// the luma exceeds wins. A pixel that passes none keeps the new bitmap's initial contents.
        /// </summary>
        public static Bitmap PatDither2bpp(Bitmap bmp, int[] threshold, int Level, int FixLevel)
        {


            ///*** Bayer 4*4 pattern ***/
           int[,] BayerDithPattern = new int[4, 4] {
               { 0, 8, 2, 10 },
               {12, 4, 14, 6},
               {3, 11, 1, 9},
               {15, 7, 13, 5}       /* Bayer's function */
                };


            // 割数
            double[] FixLevArr = new double[] { 2.0, 2.0, 2.0, 2.0 };

            // FixLevel 1 to 4 selects a divisor set for the fixed part of each limit; any other
            // value keeps 2.0 for all four.
            if (FixLevel == 1)
            {
                FixLevArr[0] = 8.0;
                FixLevArr[1] = 6.0;
                FixLevArr[2] = 3.0;
                FixLevArr[3] = 2.0;
            }

            if (FixLevel == 2)
            {
                FixLevArr[0] = 8.0;
                FixLevArr[1] = 6.0;
                FixLevArr[2] = 4.0;
                FixLevArr[3] = 2.0;

            }
            if (FixLevel == 3)
            {
                FixLevArr[0] = 16.0;
                FixLevArr[1] = 10.0;
                FixLevArr[2] = 7.0;
                FixLevArr[3] = 8.0;

            }
            if (FixLevel == 4)
            {
                FixLevArr[0] = 1.0;
                FixLevArr[1] = 55.0;
                FixLevArr[2] = 155.0;
                FixLevArr[3] = 255.0;

            }


            int width = bmp.Width;
            int height = bmp.Height;
            Color col;


            int gray;
            int addval;


            Bitmap ret = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

           if ((Level != 3) && (Level != 4)) Level = 4;
              
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {

                    col = bmp.GetPixel(x, y);

                    gray = (int)(0.298912 * col.R + 0.586611 * col.G + 0.114478 * col.B);

                    // The limit is the Bayer cell scaled to the entry (cell/16*threshold) plus the
                    // entry divided by its divisor. Example: threshold[1] = 85, cell 8, divisor 2
                    // gives (int)42.5 + (int)42.5 = 84, so luma 90 becomes 85.
                    addval = (int)(BayerDithPattern[y % 4, x % 4] / (float)16 * threshold[0]) + (int)(threshold[0] / FixLevArr[0]);

                    if (gray > addval)
                    {
                        ret.SetPixel(x, y, Color.FromArgb(threshold[0], threshold[0], threshold[0]));
                    }

                    addval = (int)(BayerDithPattern[y % 4, x % 4] / (float)16 * threshold[1]) + (int)(threshold[1] / FixLevArr[1]);

                    if (gray > addval)
                    {
                        ret.SetPixel(x, y, Color.FromArgb(threshold[1], threshold[1], threshold[1]));
                    }

                    addval = (int)(BayerDithPattern[y % 4, x % 4] / (float)16 * threshold[2]) + (int)(threshold[2] / FixLevArr[2]);

                    if (gray > addval)
                    {
                        ret.SetPixel(x, y, Color.FromArgb(threshold[2], threshold[2], threshold[2]));
                    }

                    // Level 3 skips threshold[3]; any Level other than 3 or 4 was already turned
                    // into 4.
                    if (Level == 4)
                    {
                        addval = (int)(BayerDithPattern[y % 4, x % 4] / (float)16 * threshold[3]) + (int)(threshold[3] / FixLevArr[3]);

                        if (gray > addval)
                        {
                            ret.SetPixel(x, y, Color.FromArgb(threshold[3], threshold[3], threshold[3]));
                        }

                    }



                }
            }


            return ret;
        }
        /// <summary>
        /// Writes a 16-byte header (header byte, tile counts across and down, a 16-bit
        /// little-endian offset, 11 zeros), then MonoByte if set, padded to 16 bytes, then two bit
        /// planes of the image in 8x8 tiles. Whole tiles of xofs and yofs go into the offset; the
        /// remainders px and py shift pixels within the tiles.
        /// </summary>
        public static void WriteBin2bpp(string filename, Bitmap bmp, int xofs, int yofs, int header, int[] threshold)
        {
            int i;
            int j;
            int wsize;
            int hsize;

            byte oit1;
            byte oit2;

            Color col;

            int px;
            int py;

 
            // Pixels are classified by their red channel against these bytes, so the bitmap should
            // hold grays made from the same threshold array, such as the output of
            // GrayscaleSDT2bpp, Dither2bpp or PatDither2bpp.
            byte t1 = (byte)threshold[0];
            byte t2 = (byte)threshold[1];
            byte t3 = (byte)threshold[2];
            byte t4 = (byte)threshold[3];

            px = xofs % 8;
            py = yofs %8;

            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);

            // The sub-tile shift can add a tile: width 16 with xofs 3 gives ((15+3)>>3)+1 = 3.
            wsize = ((bmp.Width - 1 + px) >> 3) + 1;
            hsize = ((bmp.Height - 1 + py) >> 3) + 1;
            // Counts 16 bytes per tile and 20 tiles per tile row. Example: xofs 10, yofs 20 give
            // 2*320 + 1*16 = 656, stored as 0x90 then 0x02, with px 2 and py 4.
            int ofs = ( yofs>>3)*20*16 + (xofs >> 3)*16;

            fs.WriteByte((byte)header);
            fs.WriteByte((byte)wsize);
            fs.WriteByte((byte)hsize);

            fs.WriteByte((byte)(ofs & 0xFF));
            fs.WriteByte((byte)((ofs >> 8) & 0xFF));

            for (i = 0; i < 11; i++)
            {
                fs.WriteByte((byte)0);

            }

            if (MonoByte != null)
            {

                for (i=0;i<MonoByte.Length;i++)
                {
                    fs.WriteByte(MonoByte[i]);
                }

                if (MonoByte.Length % 16 != 0)
                {
                    int v = 16- (MonoByte.Length%16);

                    for ( i=0;i<v; i++)
                    {
                        fs.WriteByte(0);

                    }
                }

            }

            for (j = 0; j < hsize; j++)
            {
                for (i = 0; i < wsize; i++)
                {
                    for (int y = 0; y < 8; y++)
                    {

                        oit1 = 0x00;
                        oit2 = 0x00;

                        for (int x = 0; x < 8; x++)
                        {

                            int xpos = i * 8 + x - px;
                            int ypos = j * 8 + y - py;

                            // Positions shifted outside the image read as black, which then takes
                            // the code of whichever threshold entry equals 0, or 00 if none does.
                            if ((xpos >= bmp.Width) || (ypos >= bmp.Height) || (xpos < 0) || (ypos < 0))
                            {
                                col = Color.FromArgb(0,0,0);
                            }
                            else
                            {
                                col = bmp.GetPixel(xpos, ypos);
                            }

                            oit1 <<= 1;
                            oit2 <<= 1;

                            // Codes: t1 gives 00, t2 sets the first plane, t3 sets the second
                            // plane, and t4 sets both. The checks are independent, so entries
                            // sharing a value OR their bits together, and a red value matching no
                            // entry gives 00.
                            if (col.R == t1)
                            {
                                oit1 = (byte)(oit1 | 0);
                                oit2 = (byte)(oit2 | 0);
                            }
                            if (col.R == t2)
                            {
                                oit1 = (byte)(oit1 | 1);
                                oit2 = (byte)(oit2 | 0);
                            }
                            if (col.R == t3)
                            {
                                oit1 = (byte)(oit1 | 0);
                                oit2 = (byte)(oit2 | 1);
                            }
                            if (col.R == t4)
                            {
                                oit1 = (byte)(oit1 | 1);
                                oit2 = (byte)(oit2 | 1);
                            }
                        }
                        // Each tile row becomes two adjacent bytes, first plane then second, so a
                        // tile takes 16 bytes.
                        fs.WriteByte(oit1);
                        fs.WriteByte(oit2);

                    }
                }
            }


            fs.Close();

        }
        /// <summary>
        /// Builds the one-bit plane into MonoByte rather than a file, using the same tile order and
        /// the same xofs/yofs shift as WriteBin2bpp so the planes line up. A pixel is 1 when its
        /// red channel is above 127, and positions outside the image count as 1; header is not
        /// used.
        /// </summary>
        public static void WriteBinMono(string filename, Bitmap bmp, int xofs, int yofs, int header) 
        {
            int i;
            int j;
            int wsize;
            int hsize;

            byte oit;

            Color col;
            int isWhite;

            int px;
            int py;

            px = xofs % 8;
            py = yofs % 8;

            wsize = ((bmp.Width - 1 + px) >> 3) + 1;
            hsize = ((bmp.Height - 1 + py) >> 3) + 1;


            // Eight bytes per tile, replacing any earlier plane.
            MonoByte = new byte[wsize*hsize*8];


            for (j = 0; j < hsize; j++)
            {
                for (i = 0; i < wsize; i++)
                {
                    for (int y = 0; y < 8; y++)
                    {

                        oit = 0x00;

                        for (int x = 0; x < 8; x++)
                        {

                            isWhite = 0;

                            int xpos = i * 8 + x - px;
                            int ypos = j * 8 + y - py;

                            if ((xpos >= bmp.Width) || (ypos >= bmp.Height) || (xpos < 0) || (ypos < 0))
                            {
                                isWhite = 1;
                            }
                            else
                            {
                                col = bmp.GetPixel(xpos, ypos);
                                isWhite = col.R > 127 ? 1 : 0;
                            }

                            oit <<= 1;

                            oit |= (byte)isWhite;
                           


                        }
                        // Index follows the order the file writers emit: tile row j, tile i, pixel
                        // row y.
                        MonoByte[(j * wsize * 8) + (i * 8) + y] = oit;

                    }
                }
            }


        }
        /// <summary>
        /// Finds four gray levels with a running clustering pass. ColNum, which needs at least four
        /// entries, is reset to 0, 85, 170, 255, and each pixel's luma pulls its nearest level
        /// halfway towards itself. Later pixels therefore weigh more, and the result depends on
        /// scan order.
        /// </summary>
        public static void MonoCluster(Bitmap bmp, ref int[] ColNum)
        {
            int width = bmp.Width;
            int height = bmp.Height;
            int gray;

            ColNum[0] = 0;
            ColNum[1] = 85;
            ColNum[2] = 170;
            ColNum[3] = 255;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color col = bmp.GetPixel(x, y);

                    gray = (int)(0.298912 * col.R + 0.586611 * col.G + 0.114478 * col.B);

                    int mindist = int.MaxValue;
                    int mindistcoord = 0;
                    
                    for (int i = 0; i < 4; i++)
                    {

                        int dist = (gray - ColNum[i]) * (gray - ColNum[i]);

                        if (mindist > dist)
                        {
                            mindist = dist;
                            mindistcoord = i;

                        }

                    }

                    // Example: nearest level 85 and luma 100 give (85+100)/2 = 92 by integer
                    // division.
                    ColNum[mindistcoord] = (ColNum[mindistcoord] + gray) / 2;

                }
            }

            // Keeps each level within 0..255.
            for (int i = 0; i < 4; i++)
            {

                if (ColNum[i] < 0)
                {
                    ColNum[i] = 0;
                }

                if (ColNum[i] > 255)
                {
                    ColNum[i] = 255;
                }
            }

        }
    }
}
