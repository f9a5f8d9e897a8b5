/*
 * Holds one defect image to be pasted onto the canvas picture. It keeps the outline path in the
 * defect's own coordinates and a transform matrix that Move, Scale and RotateAt change in place.
 * Callers hit-test with ContainPoint and draw the outline with DrawPath. The scale, rotation and
 * move properties only store values set by callers.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace JALLADEX.UI
{
    /// <summary>
    /// 贴在画布图片上的一个缺陷.
    /// </summary>
    public class Defect
    {
        /// <summary>
        /// Outline in defect coordinates; used for hit-testing, outline drawing and the centre
        /// point.
        /// </summary>
        private readonly GraphicsPath _path = new();

        /// <summary>
        /// 缺陷图片.
        /// </summary>
        public Bitmap OriBitMap { get; }
        /// <summary>
        /// 缺陷图片的左上角，缺陷自身坐标.
        /// </summary>
        public PointF UpperLeftPoint { get; }
        /// <summary>
        /// 缺陷自身的转换矩阵.
        /// </summary>
        public Matrix PrivateMatrix { get; }
        /// <summary>
        /// 缺陷轮廓的中心点，缺陷自身坐标.
        /// </summary>
        public PointF _defectCenterPoint { get; }
        public bool Selected { get; private set; }

        /// <summary>
        /// 整体、X、Y缩放比
        /// </summary>
        public float WholeDScale { get; set; } = 1f;
        public float XDScale { get; set; } = 1f;
        public float YDScale { get; set; } = 1f;
        /// <summary>
        /// 上次设置的整体、X、Y缩放比
        /// </summary>
        public float[] LastSetScale { get; } = { 1f, 1f, 1f };
        /// <summary>
        /// 旋转,角度
        /// </summary>
        public double DRoute { get; set; }
        public double TotalDRoute { get; set; }
        /// <summary>
        /// X、Y平移
        /// </summary>
        public float XDMove { get; set; }
        public float YDMove { get; set; }
        public PointF LastSetPosition { get; set; }
        public PointF InitialPosition { get; set; }

        /// <summary>
        /// 整张图片作为缺陷.
        /// </summary>
        public Defect(string file, Matrix matrix) : this(file, null, matrix)
        {
        }

        /// <summary>
        /// 图片中多边形内的部分作为缺陷，多边形外透明.
        /// </summary>
        public Defect(string file, PointF[]? points, Matrix matrix)
        {
            // The matrix passed in is kept as is, so later transforms change the caller's instance
            // too.
            PrivateMatrix = matrix;
            var image = new Bitmap(file);
            if (points == null)
            {
                OriBitMap = image;
                _path.AddRectangle(new Rectangle(Point.Empty, image.Size));
            }
            else
            {
                // For a triangle (20,20),(40,20),(20,40), the bounds are (20,20,20,20) and the
                // bitmap is 20x20. The translate then puts source pixel (24,24) at (4,4). The clip
                // leaves pixels outside the polygon unpainted, which is transparent in a new
                // Bitmap.
                _path.AddPolygon(points);
                var rect = Rectangle.Round(_path.GetBounds());
                UpperLeftPoint = rect.Location;
                OriBitMap = new(rect.Width, rect.Height);
                using (var g = Graphics.FromImage(OriBitMap))
                {
                    g.TranslateTransform(-rect.X, -rect.Y);
                    g.SetClip(_path);
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                // Only the cropped copy is kept here; in the whole-image branch the loaded bitmap
                // itself is OriBitMap, so it stays alive.
                image.Dispose();
            }
            var bounds = _path.GetBounds();
            // Centre of the path bounds, e.g. a square from (10,10) with side 20 gives (20,20);
            // for a whole image it is half its width and height.
            _defectCenterPoint = new(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
        }

        /// <summary>
        /// Matrix.Translate without an order prepends, so the offset is in the defect's own,
        /// already scaled and rotated, axes; the overload below lets a caller append instead.
        /// </summary>
        public void Move(float dx, float dy)
        {
            PrivateMatrix.Translate(dx, dy);
        }

        public void Move(float dx, float dy, MatrixOrder order)
        {
            PrivateMatrix.Translate(dx, dy, order);
        }

        public void Scale(float sx, float sy)
        {
            PrivateMatrix.Scale(sx, sy);
        }

        public void RotateAt(float angle, PointF center)
        {
            PrivateMatrix.RotateAt(angle, center);
        }

        /// <summary>
        /// 点(缺陷自身坐标)是否在缺陷轮廓内.
        /// </summary>
        public bool ContainPoint(Point point)
        {
            return _path.IsVisible(point);
        }

        public void Select()
        {
            Selected = true;
        }

        public void UnSelect()
        {
            Selected = false;
        }

        /// <summary>
        /// 绘制缺陷轮廓.
        /// </summary>
        public void DrawPath(Graphics graphics, Brush brush)
        {
            using var pen = new Pen(brush, 2f);
            graphics.DrawPath(pen, _path);
        }
    }
}
