/*
 * Drives a Canvas inside a real 200x100 form with simulated mouse and key events and checks the
 * results through rendered pixels and matrices. TestCanvas exposes the protected event handlers
 * and counts repaints. Each test gets a fresh form with a blue 50x50 background. Positions are
 * chosen with the fixed image-to-control mapping, so a control pixel can be traced back to an
 * image point.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using JALLADEX.UI.Helper;
using OpenCvSharp;
using Xunit;

namespace JALLADEX.UI.Tests
{
    /// <summary>
    /// 测试用 Canvas：像宿主窗口那样触发鼠标、键盘事件.
    /// </summary>
    public class TestCanvas : Canvas
    {
        /// <summary>
        /// Grows on every OnPaint, letting a test check that an action triggered a repaint.
        /// </summary>
        public int Paints { get; private set; }

        /// <summary>
        /// Press and release report one click and moves report none, as real mouse input would.
        /// </summary>
        public void Down(MouseButtons button, int x, int y) => OnMouseDown(new(button, 1, x, y, 0));
        public void Up(MouseButtons button, int x, int y) => OnMouseUp(new(button, 1, x, y, 0));
        public void Drag(MouseButtons button, int x, int y) => OnMouseMove(new(button, 0, x, y, 0));
        public void Wheel(int delta, int x, int y) => OnMouseWheel(new(MouseButtons.None, 0, x, y, delta));
        public void Key(Keys key) => OnKeyDown(new(key));

        public void ClickAt(int x, int y)
        {
            Down(MouseButtons.Left, x, y);
            Up(MouseButtons.Left, x, y);
        }

        /// <summary>
        /// 画到位图上取一个像素.
        /// </summary>
        public Color Pixel(int x, int y)
        {
            // DrawToBitmap renders the whole control, so the colour is what the user would see,
            // outlines included.
            using var bitmap = new Bitmap(Width, Height);
            DrawToBitmap(bitmap, ClientRectangle);
            return bitmap.GetPixel(x, y);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Paints++;
            base.OnPaint(e);
        }
    }

    /// <summary>
    /// 画布 200x100，背景图 50x50 放大 2 倍居中：图片点 (x, y) 在控件 (50 + 2x, 2y).
    /// </summary>
    public class CanvasTests : IDisposable
    {
        private readonly Form _form = new() { ClientSize = new(200, 100) };
        private readonly TestCanvas _canvas;
        /// <summary>
        /// A fresh temp file per test, so tests never share an image.
        /// </summary>
        private readonly string _background = SaveImage(50, 50, Color.Blue);

        public CanvasTests()
        {
            // 窗口先于 Canvas 创建（GTK 2 先于 OpenCV 的 GTK 3 加载）
            _canvas = new() { Dock = DockStyle.Fill };
            _form.Controls.Add(_canvas);
            _form.Show();
            _canvas.ImagePath = _background;
        }

        public void Dispose() => _form.Dispose();

        private static string SaveImage(int width, int height, Color color, Action<Graphics>? draw = null)
        {
            // A Guid name keeps files from different calls and tests apart.
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            using var bitmap = new Bitmap(width, height);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.Clear(color);
                draw?.Invoke(g);
            }
            bitmap.Save(file, ImageFormat.Png);
            return file;
        }

        private static Polygon Square(float x, float y, float size) =>
            new(new PointF[] { new(x, y), new(x + size, y), new(x + size, y + size), new(x, y + size) });

        /// <summary>
        /// Compares ARGB values because Color equality also compares whether a colour is named, and
        /// a read pixel is never named.
        /// </summary>
        private static void AssertColor(Color expected, Color actual) =>
            Assert.Equal(expected.ToArgb(), actual.ToArgb());

        private static void AssertNear(PointF expected, PointF actual)
        {
            // Equal to three decimal places, which absorbs float error from matrix products.
            Assert.Equal(expected.X, actual.X, 3);
            Assert.Equal(expected.Y, actual.Y, 3);
        }

        /// <summary>
        /// 缺陷自身坐标到控件坐标的矩阵.
        /// </summary>
        private Matrix DefectToControl(Defect defect)
        {
            // Canvas matrix times the defect's own, giving defect coordinates to control
            // coordinates.
            var matrix = _canvas.Matrix;
            matrix.Multiply(defect.PrivateMatrix);
            return matrix;
        }

        private PointF CenterOnControl(Defect defect) =>
            PointHelper.ToControlCoordinate(defect._defectCenterPoint, DefectToControl(defect));

        /// <summary>
        /// For a rotation by θ with scale s, Elements[0] is s·cosθ and Elements[1] is s·sinθ, so
        /// atan2 gives θ in degrees.
        /// </summary>
        private static double Angle(Defect defect) =>
            Math.Atan2(defect.PrivateMatrix.Elements[1], defect.PrivateMatrix.Elements[0]) * 180 / Math.PI;

        [Fact]
        public void ImagePath_ShowsFileFittedAndCentred_UnreadablePathLeavesBlank()
        {
            Assert.Equal(_background, _canvas.ImagePath);
            // (52,2) is image (1,1) and (147,97) is image (48.5,48.5); (47,50) and (152,50) lie
            // just left and right of the 100-pixel-wide picture.
            AssertColor(Color.Blue, _canvas.Pixel(52, 2));
            AssertColor(Color.Blue, _canvas.Pixel(147, 97));
            AssertColor(_canvas.BackColor, _canvas.Pixel(47, 50));
            AssertColor(_canvas.BackColor, _canvas.Pixel(152, 50));

            // An unreadable path reads back as empty and the canvas shows no picture.
            _canvas.ImagePath = Path.Combine(Path.GetTempPath(), "missing.png");
            Assert.Equal("", _canvas.ImagePath);
            AssertColor(_canvas.BackColor, _canvas.Pixel(100, 50));

            // 文件正被别的程序只读打开
            using (File.Open(_background, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                _canvas.ImagePath = _background;
            }
            Assert.Equal(_background, _canvas.ImagePath);
            AssertColor(Color.Blue, _canvas.Pixel(100, 50));
        }

        [Fact]
        public void ImaMAt_ShowsMatAndKeepsIt_EmptyMatLeavesBlank()
        {
            // OpenCV scalars are BGR, so (0,0,255) fills the Mat red.
            var mat = new Mat(10, 10, MatType.CV_8UC3, new Scalar(0, 0, 255));
            _canvas.ImaMAt = mat;
            Assert.Same(mat, _canvas.ImaMAt);
            AssertColor(Color.Red, _canvas.Pixel(100, 50));

            _canvas.ImaMAt = new Mat();
            AssertColor(_canvas.BackColor, _canvas.Pixel(100, 50));
        }

        [Fact]
        public void Wheel_ZoomsImageAboutCursor()
        {
            var before = PointHelper.ToImageCoordinate(new PointF(60, 30), _canvas.Matrix);
            _canvas.Wheel(120, 60, 30);
            // One wheel notch of +120 multiplies the zoom by 1.1 (2 to 2.2); the image point under
            // the cursor, (5,15), stays there.
            Assert.Equal(2.2f, _canvas.Matrix.Elements[0], 4);
            AssertNear(before, PointHelper.ToImageCoordinate(new PointF(60, 30), _canvas.Matrix));

            _canvas.Wheel(-120, 60, 30);
            // A notch of −120 multiplies by 0.9.
            Assert.Equal(2.2f * 0.9f, _canvas.Matrix.Elements[0], 4);
        }

        [Fact]
        public void LoadDefect_OutlinesPolygonInYellow_OnlyWhenGiven()
        {
            _canvas.LoadDefect(_background, Square(10, 10, 30));
            // Control (70,50) is image (10,25), on the left edge of the square, where the yellow
            // outline lies.
            AssertColor(Color.Yellow, _canvas.Pixel(70, 50));
            AssertColor(Color.Blue, _canvas.Pixel(100, 50));

            // Loading without a polygon drops the previous outline.
            _canvas.LoadDefect(_background);
            AssertColor(Color.Blue, _canvas.Pixel(70, 50));
        }

        [Fact]
        public void LoadPolygon_PastesWholeFileOrPolygonPartWhereItLay()
        {
            _canvas.LoadPolygon(SaveImage(5, 5, Color.Red));
            // A 5x5 file with no polygon covers image (0..5, 0..5), i.e. control (50..60, 0..10).
            AssertColor(Color.Red, _canvas.Pixel(55, 5));
            AssertColor(Color.Blue, _canvas.Pixel(65, 5));

            var triangle = new Polygon(new PointF[] { new(20, 20), new(40, 20), new(20, 40) });
            _canvas.LoadPolygon(SaveImage(50, 50, Color.Lime, g => g.FillRectangle(Brushes.Red, 30, 0, 20, 50)), triangle);
            // Image (24,24) lies in the triangle over lime; (34,22) lies in it over the red strip;
            // (36,36) lies outside (36+36 > 60), so the background shows.
            AssertColor(Color.Lime, _canvas.Pixel(50 + 2 * 24, 2 * 24));
            AssertColor(Color.Red, _canvas.Pixel(50 + 2 * 34, 2 * 22));
            AssertColor(Color.Blue, _canvas.Pixel(50 + 2 * 36, 2 * 36));
        }

        [Fact]
        public void Click_SelectsTopDefect_ClickElsewhereUnselects_AllowSelectDefectOff()
        {
            _canvas.LoadPolygon(_background, Square(10, 10, 20));
            _canvas.LoadPolygon(_background, Square(20, 20, 20));
            // Control (100,50) is image (25,25), inside both squares; the later-loaded one, index
            // 1, is the one selected.
            _canvas.ClickAt(100, 50);
            Assert.Same(_canvas.DefectList[1], _canvas.SelectedDefect);

            // Image (45,45) lies outside both squares.
            _canvas.ClickAt(140, 90);
            Assert.Null(_canvas.SelectedDefect);

            _canvas.AllowSelectDefect = false;
            _canvas.ClickAt(100, 50);
            Assert.Null(_canvas.SelectedDefect);
        }

        [Fact]
        public void Scale_WheelWithLeftHeldOnDefectScalesAboutCursor_PropertiesAreAbsoluteAboutCentre()
        {
            _canvas.LoadPolygon(_background, Square(10, 10, 20));
            var defect = _canvas.DefectList[0];
            // Image (15,20) lies inside the square. The first click selects it, and the held left
            // button then makes the wheel scale the defect, not the canvas.
            _canvas.ClickAt(80, 40);
            _canvas.Down(MouseButtons.Left, 80, 40);
            var before = PointHelper.ToImageCoordinate(new(80, 40), DefectToControl(defect));
            _canvas.Wheel(120, 80, 40);
            Assert.Equal(1.1f, defect.PrivateMatrix.Elements[0], 4);
            AssertNear(before, PointHelper.ToImageCoordinate(new(80, 40), DefectToControl(defect)));

            _canvas.Up(MouseButtons.Left, 80, 40);
            _canvas.Wheel(120, 80, 40);
            // With the button released, the wheel zooms the canvas and the defect keeps 1.1.
            Assert.Equal(1.1f, defect.PrivateMatrix.Elements[0], 4);
            Assert.Equal(2.2f, _canvas.Matrix.Elements[0], 4);

            var centre = CenterOnControl(defect);
            // The expected 3 and 0.5 show that XScale and YScale set the axis factors outright,
            // replacing the earlier 1.1, while the centre on screen stays put.
            _canvas.WholeScale = 2;
            _canvas.XScale = 3;
            _canvas.YScale = 0.5f;
            Assert.Equal(3f, defect.PrivateMatrix.Elements[0], 4);
            Assert.Equal(0.5f, defect.PrivateMatrix.Elements[3], 4);
            AssertNear(centre, CenterOnControl(defect));
        }

        [Fact]
        public void Rotate_RightDragTurnsDefectAboutCentre_RouteAddsDegrees()
        {
            _canvas.LoadPolygon(_background, Square(10, 10, 20));
            var defect = _canvas.DefectList[0];
            // Image (20,20) is the square's centre, so the click selects it.
            _canvas.ClickAt(90, 40);
            _canvas.Key(Keys.Right);
            // Dragging from (120,40) to (100,60) around the centre (100,40) turns the vector
            // (20,0) into (0,20), a 90° turn.
            _canvas.Down(MouseButtons.Right, 120, 40);
            _canvas.Drag(MouseButtons.Right, 100, 60);
            _canvas.Up(MouseButtons.Right, 100, 60);
            Assert.Equal(90, Angle(defect), 3);
            // The centre stays after the turn; the arrow press moved it 10 control pixels, from
            // (90,40).
            AssertNear(new(100, 40), CenterOnControl(defect));

            // Route adds degrees: 90 − 30 = 60.
            _canvas.Route = -30;
            Assert.Equal(60, Angle(defect), 3);
            AssertNear(new(100, 40), CenterOnControl(defect));
        }

        [Fact]
        public void Move_ArrowKeysByMoveStepImagePixels_XYMoveByControlPixels()
        {
            _canvas.LoadPolygon(_background, Square(10, 10, 20));
            var defect = _canvas.DefectList[0];
            // Nothing is selected yet, so the arrow key leaves the defect at control (90,40).
            _canvas.Key(Keys.Right);
            AssertNear(new(90, 40), CenterOnControl(defect));

            _canvas.ClickAt(90, 40);
            _canvas.WholeScale = 2;
            _canvas.MoveStep = 3;
            _canvas.Key(Keys.Right);
            _canvas.Key(Keys.Down);
            // MoveStep 3 moves by image pixels, which show as 6 control pixels at zoom 2 whatever
            // the defect's own scale: (90,40) becomes (96,46).
            AssertNear(new(96, 46), CenterOnControl(defect));
            _canvas.Key(Keys.Left);
            _canvas.Key(Keys.Left);
            _canvas.Key(Keys.Up);
            // Two steps left and one up: (96−12, 46−6) = (84,40).
            AssertNear(new(84, 40), CenterOnControl(defect));

            _canvas.XMove = 10;
            _canvas.YMove = -20;
            // XMove and YMove add control pixels: (84+10, 40−20) = (94,20).
            AssertNear(new(94, 20), CenterOnControl(defect));
        }

        [Fact]
        public void Delete_KeyAndDeleteDefectRemoveSelectedAndRepaint()
        {
            _canvas.LoadPolygon(_background, Square(10, 10, 20));
            _canvas.LoadPolygon(_background, Square(30, 10, 10));
            // With nothing selected, both deleting paths leave the list unchanged.
            _canvas.Key(Keys.Delete);
            _canvas.deleteDefect();
            Assert.Equal(2, _canvas.DefectList.Count);

            // Image (20,20) lies only in the first square, whose x-range 10..30 misses the second.
            _canvas.ClickAt(90, 40);
            _canvas.Key(Keys.Delete);
            Assert.Single(_canvas.DefectList);

            // Image (35,15) lies in the second square.
            _canvas.ClickAt(120, 30);
            var paints = _canvas.Paints;
            _canvas.deleteDefect();
            Assert.Empty(_canvas.DefectList);
            Assert.True(_canvas.Paints > paints);
        }

        [Fact]
        public void BrushColor_OutlinesSelectedDefect_RedUntilSet()
        {
            _canvas.LoadPolygon(_background, Square(10, 10, 20));
            // Image (10,20) is on the square's left edge; unselected, no outline is drawn there.
            AssertColor(Color.Blue, _canvas.Pixel(70, 40));
            _canvas.ClickAt(90, 40);
            AssertColor(Color.Red, _canvas.Pixel(70, 40));
            _canvas.BrushColor = Brushes.Magenta;
            AssertColor(Color.Magenta, _canvas.Pixel(70, 40));
        }

        [Fact]
        public void MouseUp_LogsImageCoordinatesAndDragOffset()
        {
            var stdout = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Releasing at control (80,30) is image (15,15); the 20-control-pixel drag is 10
                // image pixels, which the log reports as the offset.
                _canvas.Down(MouseButtons.Left, 60, 30);
                _canvas.Up(MouseButtons.Left, 80, 30);
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("] x:15Y:15", output.ToString());
            Assert.Contains("] mmmx:10mmmY:0", output.ToString());
        }

        [Fact]
        public void GPathList_DrawsPathsInGreen()
        {
            var path = new GraphicsPath();
            path.AddRectangle(new Rectangle(10, 10, 20, 20));
            _canvas.GPathList.Add(path);
            // Control (70,40) is image (10,20), on the rectangle's left edge.
            AssertColor(Color.Green, _canvas.Pixel(70, 40));
        }
    }
}
