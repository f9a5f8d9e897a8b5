// 替身：OpenCvSharp4.Extensions 的 BitmapConverter，只有 Canvas 调用的 ToBitmap(Mat)。
// 真实包在此处的 NuGet 源上没有；转换交给 OpenCvSharp4：先把 Mat 编码成 PNG，再读成 Bitmap。
using System.Drawing;
using System.IO;

namespace OpenCvSharp.Extensions
{
    /// <summary>
    /// Mat 与 Bitmap 的转换.
    /// </summary>
    public static class BitmapConverter
    {
        /// <summary>
        /// Mat 转 Bitmap.
        /// </summary>
        public static Bitmap ToBitmap(Mat src)
        {
            return new Bitmap(new MemoryStream(src.ToBytes(".png")));
        }
    }
}
