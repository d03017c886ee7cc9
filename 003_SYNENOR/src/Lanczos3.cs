/*
 * Resizes a bitmap with a Lanczos-3 filter in two separable passes: rows are resampled to the new
 * width into a temporary bitmap, then that bitmap's columns are resampled to the new height. All
 * working data lives in static fields shared across calls. For each pass, init builds the weights,
 * setMem loads that pass's source, and only then does decimate produce pixels. Samples past an
 * edge are mirrored back into the image, and each channel sum is clamped to 0..255.
 */
using System;
using System.Drawing;

namespace SYNENOR
{
    class Lanczos3
    {
        /// <summary>
        /// Sizes for the whole resize; each pass reads the ones for its direction.
        /// </summary>
        static int srcWidth;
        static int srcHeight;
        static int dstWidth;
        static int dstHeight;
        /// <summary>
        /// Coefficients rebuilt by setWeight for the current pass: one row per output position, one
        /// column per source tap counted from left.
        /// </summary>
        static double[,] weight;
        static double xscale;
        static double yscale;
        static double fwidth;
        /// <summary>
        /// Half-width of the kernel in source pixels; fscale stretches the kernel when shrinking,
        /// and nums estimates the tap count.
        /// </summary>
        static double width;
        static double fscale;
        static int nums;
        /// <summary>
        /// center, left, right, crnt_weight and the channel sums are per-pixel scratch values
        /// shared by setWeight and decimate.
        /// </summary>
        static double center;
        static int left;
        static int right;
        static double crnt_weight;
        static double sum_r;
        static double sum_g;
        static double sum_b;
        /// <summary>
        /// Channel copies of the current pass's source, indexed [x, y] and filled by setMem, so
        /// decimate avoids GetPixel.
        /// </summary>
        static int[,] rx;
        static int[,] gx;
        static int[,] bx;

        /// <summary>
        /// Dummy method
        /// </summary>
        public static void test()
        {
            Console.WriteLine("test.");
        }
        /// <summary>
        /// sinc操作
        /// </summary>
        /// <param name="x">操作する値</param>
        /// <returns>   sinc( x ) = sin( π * x ) / ( π * x ) 
        /// </returns>
        static double sinc(double x)
        {
            // Returns the limit value 1 at zero, avoiding 0/0.
            if (0 == x) return 1.0;
            x *= System.Math.PI;
            return System.Math.Sin(x) / x;
        }


        /// <summary>
        /// 内挿関数
        /// </summary>
        /// <param name="x">内挿する値</param>
        /// <returns>
        /// 内挿値</returns>
        /// <remarks>
        /// 中心関数                   -- phi( x ) = sinc( x )
        /// ウィンドウ関数             -- psi( x ) = sinc( x / 3 )  
        /// 内挿関数                   -- apply( x ) = phi( x ) * psi( x )
        /// </remarks>
        static double apply(double x)
        {
            // The kernel is symmetric and zero for |x| of 3 or more, giving three lobes on each
            // side.
            if (0 > x) x = -x;
            if (3 > x) {
                // sinc( x * PI ) * sinc( x * PI / 3 )
                return sinc(x) * sinc(x / 3);
            }
            return 0.0;

        }
        /// <summary>
        /// 係数ベクトルの設定
        /// </summary>
        /// <param name="isX">x軸ならtrue、y軸ならfalse</param>
        static void setWeight(bool isX)
        {
            int size;

            size = isX ? dstWidth : dstHeight;

            // Has nums+2 columns because left is floored and right ceiled, which allows up to
            // 2*width+2 taps. Enlarging by 2 gives width 3 and nums 7, and dst 5 maps to center
            // 2.5, left -1 and right 6: eight taps in nine columns.
            weight = new double[size, nums + 2];

            for (int dst = 0; dst < size; dst++)
            {

                center = isX ? dst / xscale : dst / yscale;
                left = (int)(System.Math.Floor(center - width));
                right = (int)(System.Math.Ceiling(center + width));


                for (int src = left; src <= right; src++)
                {

                    // 内挿計算
                    crnt_weight = apply((center - src) / fscale) / fscale;


                    if (isX)
                    {
                        weight[dst, src - left] = crnt_weight; // 係数を格納

                    }
                    else
                    {
                        weight[dst, src - left] = crnt_weight; // 係数を格納

                    }


                }

            }
        }


        /// <summary>
        /// 縮小処理
        /// </summary>
        /// <param name="bmp">bitmap</param>
        /// <param name="dst_x">出力画像のx軸</param>
        /// <param name="dst_y">出力画像のy軸</param>
        static void decimate(ref Bitmap bmp, int dst_x, int dst_y, bool isX,int optX, int optY)
        {


            // Repeats setWeight's center and tap range for this output position, so src - left
            // picks the matching weight column.
            center = isX ? dst_x / xscale : dst_y / yscale;
            left = (int)System.Math.Floor(center - width);
            right = (int)System.Math.Ceiling(center + width);

            sum_b = sum_g = sum_r = 0.0;



            for (int src = left; src <= right; src++)
            {
                int m = src;
                // Taps before the first pixel mirror about it: tap -2 reads pixel 2.
                if (0 > src) m = System.Math.Abs(src); // 左端

                if (isX)
                {
                    if (src >= srcWidth)
                    {

                        // Taps past the last pixel mirror about it: with 10 pixels, tap 11 reads 9
                        // - 1 = 8. The clamps below catch mirrors that still land outside the
                        // source.
                        m = (srcWidth - 1) - (src - srcWidth);

                    }

                    crnt_weight = weight[dst_x, src - left];

                    if (0 > m) m = 0;
                    if (m >= optX) m = optX-1;

                    // optX and optY are the source bitmap's size; this clamp keeps the row index
                    // inside it during the horizontal pass.
                    if (0 > dst_y) dst_y = 0;
                    if (dst_y >= optY) dst_y = optY - 1;


                    sum_r += crnt_weight * rx[m, dst_y];
                    sum_g += crnt_weight * gx[m, dst_y];
                    sum_b += crnt_weight * bx[m, dst_y];

                }
                else
                {
                    if (src >= srcHeight)
                    {

                        m = (srcHeight - 1) - (src - srcHeight);

                    }

                    crnt_weight = weight[dst_y, src - left];

                    if (0 > m) m = 0;
                    if (m >= optY) m = optY-1;

                    if (0 > dst_x) dst_x = 0;
                    if (dst_x >= optX) dst_x = optX-1;


                    sum_r += crnt_weight * rx[dst_x, m];
                    sum_g += crnt_weight * gx[dst_x, m];
                    sum_b += crnt_weight * bx[dst_x, m];
                }

            }

            // Clamping compares the truncated sums, which are also the values passed to FromArgb.
            if ((int)sum_r > 255) sum_r = 255;
            if ((int)sum_g > 255) sum_g = 255;
            if ((int)sum_b > 255) sum_b = 255;

            if ((int)sum_r < 0) sum_r = 0;
            if ((int)sum_g < 0) sum_g = 0;
            if ((int)sum_b < 0) sum_b = 0;

            bmp.SetPixel(dst_x, dst_y, System.Drawing.Color.FromArgb((int)sum_r, (int)sum_g, (int)sum_b));

        }

        /// <summary>
        /// 初期設定
        /// </summary>
        static void init(bool isX)
        {

            // Scale maps the first and last pixels onto each other. For 10 to 19 pixels,
            // (19-1)/(10-1) = 2. A source or target of size 1 falls back to a plain ratio so the
            // scale is neither a division by zero nor zero.
            xscale = srcWidth != 1 && dstWidth != 1 ? (dstWidth - 1) / (srcWidth - 1.0) : dstWidth / (double)srcWidth;

            yscale = srcHeight != 1 && dstHeight != 1 ? (dstHeight - 1) / (srcHeight - 1.0) : dstHeight / (double)srcHeight;


            // Three lobes, matching the cutoff in apply.
            fwidth = 3;

            if (isX)
            {
                // The half-width of the kernel in source pixels grows as 3/scale when shrinking
                // and stays 3 when enlarging.
                width = fwidth / System.Math.Min(xscale, 1.0);
                fscale = 1.0 / System.Math.Min(xscale, 1.0);

            }
            else
            {
                width = fwidth / System.Math.Min(yscale, 1.0);
                fscale = 1.0 / System.Math.Min(yscale, 1.0);

            }

            // Example: scale 0.5 gives width 6 and nums 13, so setWeight allocates 15 columns.
            nums = (int)(width * 2 + 1);


            setWeight(isX);


        }

        /// <summary>
        /// Copies the whole bitmap into rx, gx and bx, replacing the previous pass's data; it must
        /// run on the pass's source before decimate.
        /// </summary>
        static void setMem(ref Bitmap bmp)
        {
            int w,h;
            w = bmp.Width;
            h = bmp.Height;
            Color col;

            rx = new int[w, h];
            gx = new int[w, h];
            bx = new int[w, h];
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {

                    col = bmp.GetPixel(x, y);

                    rx[x, y] = col.R;
                    gx[x, y] = col.G;
                    bx[x, y] = col.B;

                }
            }

        }

        public static Bitmap doFilter(Bitmap bmp1, int AfterX, int AfterY)
        {

            srcWidth = bmp1.Width;
            srcHeight = bmp1.Height;
            dstWidth = AfterX;
            dstHeight = AfterY;
            int srcsizex, srcsizey, i, j;

            // Intermediate image: rows already at the new width, still at the original height.
            Bitmap bmptmp = new Bitmap(dstWidth, srcHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            Bitmap ret = new Bitmap(dstWidth, dstHeight, System.Drawing.Imaging.PixelFormat.Format32bppArgb);


            // 【x 軸の処理】
            // srcsizey = 変形前の y のサイズ
            // srcsizex = 変更後の x のサイズ
            // 係数ベクトルの初期化と作成
            srcsizex = dstWidth;
            srcsizey = srcHeight;

            // Relies on srcWidth, srcHeight, dstWidth and dstHeight being set just above.
            init(true);

            setMem(ref bmp1);

            for (i = 0; i < srcsizey; i++)
            {
                for (j = 0; j < srcsizex; j++)
                {

                    // The source size is passed so decimate can clamp its sample indices.
                    decimate(ref bmptmp, j, i, true, bmp1.Width, bmp1.Height);

                }
            }

            // 【y 軸の処理】
            // srcsizex = 変形前の x のサイズ
            // srcsizey = 変更後の y の : x軸の処理で横に処理をし終わった画像を縦に変形する
            // 係数ベクトルの初期化と作成
            srcsizex = dstWidth;
            srcsizey = dstHeight;

            // Rebuilds the weights for the vertical direction and reloads the channel arrays from
            // bmptmp, so the column pass reads the horizontally resized pixels.
            init(false);

            setMem(ref bmptmp);

            for (i = 0; i < srcsizey; i++)
            {
                for (j = 0; j < srcsizex; j++)
                {

                    decimate(ref ret, j, i, false, bmptmp.Width, bmptmp.Height);
                }
            }
            // The intermediate is no longer needed once ret is filled.
            bmptmp.Dispose();

            return ret;

        }
    }
}
