/*
 * Converts points between control and image coordinates through a GDI+ Matrix. The forward
 * transform maps image to control, and the inverse maps back.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace JALLADEX.UI.Helper
{
    /// <summary>
    /// 坐标转换.
    /// </summary>
    public static class PointHelper
    {
        /// <summary>
        /// 按矩阵的逆变换转换坐标，控件坐标转图片坐标.
        /// </summary>
        public static PointF ToImageCoordinate(PointF point, Matrix matrix)
        {
            // Inverts a clone so the caller's matrix is left unchanged. With scale 2 and offset
            // (50,0), control (60,30) becomes image (5,15).
            using var inverse = matrix.Clone();
            inverse.Invert();
            return ToControlCoordinate(point, inverse);
        }

        /// <summary>
        /// 按矩阵变换坐标，图片坐标转控件坐标.
        /// </summary>
        public static PointF ToControlCoordinate(PointF point, Matrix matrix)
        {
            // TransformPoints works on arrays in place, so the point is wrapped in a one-element
            // array.
            PointF[] points = { point };
            matrix.TransformPoints(points);
            return points[0];
        }

        /// <summary>
        /// 取最近的整数点.
        /// </summary>
        public static Point ToPoint(PointF point)
        {
            // Rounds each coordinate to the nearest integer, e.g. (10.4, 20.6) becomes (10, 21).
            return Point.Round(point);
        }
    }
}
