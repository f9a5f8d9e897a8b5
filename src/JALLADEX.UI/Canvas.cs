/*
 * Hosts a WinForms control that shows one bitmap through a view matrix and overlays defect images
 * that the user can select, move, scale and rotate. The view matrix _matrix maps image coordinates
 * to the control, and each Defect adds its own PrivateMatrix. Painting, hit testing and edits
 * combine the two in that order. Mouse down records what was pressed in _clickArea and
 * _panBasePoint, mouse move and the wheel act on that state, and mouse up clears it. Assigning
 * ImagePath, ImaMAt or ImgData resets the view and fits the image, while the scale, move and
 * rotation properties apply their edit to whichever defect is selected at that moment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OpenCvSharp.Extensions;
using JALLADEX.UI.Helper;
using Mat = OpenCvSharp.Mat;

namespace JALLADEX.UI
{
    /// <summary>
    /// Canvas control definition.
    /// </summary>
    public class Canvas : UserControl, INotifyPropertyChanged
    {
        private Keys _keyLastPressed;
        private double _scale = 1.0;
        private double _route = 0.0;
        /// <summary>
        /// View transform from image coordinates to control coordinates, shared by painting, hit
        /// tests and edits. Init resets it to identity, FitImage replaces it and the wheel zoom
        /// prepends to it.
        /// </summary>
        private Matrix _matrix = new();
        /// <summary>
        /// Image bounds in image coordinates, anchored at the origin with the bitmap's size.
        /// Mouse-down tests clicks against it, so an empty rectangle (no bitmap) accepts no click.
        /// </summary>
        private Rectangle _rcImg = new(0, 0, 0, 0);
        private Bitmap? _bitmap = null;
        /// <summary>
        /// Defects are drawn in list order, so later entries appear on top. Mouse-down picks the
        /// last hit, which matches what is visible.
        /// </summary>
        public List<Defect> DefectList = new List<Defect>();
        /// <summary>
        /// Extra outlines drawn in green under the view transform only, without any per-defect
        /// matrix.
        /// </summary>
        public List<GraphicsPath> GPathList = new List<GraphicsPath>();
        /// <summary>
        /// Outline built by LoadDefect(file, Polygon) and drawn in yellow over the bitmap in image
        /// coordinates. Init does not clear it.
        /// </summary>
        private GraphicsPath? _path = null;
        private string strImgPath = string.Empty;
        private Mat _imgMat = new Mat();
        /// <summary>
        /// Press point used by rotation and logging. PointF.Empty means no press is active, so a
        /// real press exactly at (0,0) reads as none.
        /// </summary>
        private PointF _panBasePoint = PointF.Empty;
        /// <summary>
        /// Records what the current press hit. It is reset to AREA_UNKNOW on button release, so
        /// AREA_DEFECT and AREA_IMG only hold while a button is down.
        /// </summary>
        private ClickArea _clickArea = ClickArea.AREA_UNKNOW;
        private Dictionary<MouseButtons, Action<object, MouseEventArgs>> _mouseEventDic = new();
        private object? osender;
        private PointF _mouseDownLocation;
        private IContainer? components = null;
        private Defect _selectedDefect;
        public Defect SelectedDefect
        {
            get
            {
                // Searched anew on each read, and null when no defect is selected. Methods below
                // that read it several times get the same defect as long as the selection does not
                // change in between.
                _selectedDefect = DefectList.FirstOrDefault(d => d.Selected);
                return _selectedDefect;
            }
        }

        /// <summary>
        /// 整体缩放比
        /// </summary>
        private float _wholeScale;
        public float WholeScale
        {
            get => _wholeScale;
            // Every assignment applies the ratio against the last set value at once, even when the
            // value is unchanged (ratio 1).
            set { _wholeScale = value; WholeScaleChange(); }
        }
        /// <summary>
        /// X缩放比
        /// </summary>
        private float _xScale;
        public float XScale
        {
            get => _xScale;
            set { _xScale = value; XScaleChange(); }
        }
        /// <summary>
        /// Y缩放比
        /// </summary>
        private float _yScale;
        public float YScale
        {
            get => _yScale;
            set { _yScale = value; YScaleChange(); }
        }

        /// <summary>
        /// 放大比
        /// </summary>
        public double Scale
        {
            get => _scale;
            set
            {
                // Values at or below 1e-6, including zero and negatives, are ignored and raise no
                // notification.
                if (value <= 1e-6)
                {
                    return;
                }
                _scale = value;
                // Listeners must watch the name "DScale", not "Scale".
                NotifyPropertyChanged("DScale");
            }
        }
        /// <summary>
        /// 旋转,角度
        /// </summary>
        public double Route
        {
            get => _route;
            set
            {
                // Each assignment rotates the selected defect again and adds the value to its
                // TotalDRoute, so the value acts as a step: assigning 30 twice adds 60 to the
                // total.
                _route = value;
                DRouteChange();
                NotifyPropertyChanged("DRoute");
            }
        }
        private float _xMove;
        /// <summary>
        /// X平移
        /// </summary>
        public float XMove
        {
            get => _xMove;
            set
            {
                // Each assignment shifts the selected defect by the value in control pixels and
                // adds it to XDMove, so assigning 10 twice moves it twice.
                _xMove = value;
                XMoveChange();
            }
        }
        private float _yMove;
        /// <summary>
        /// Y平移
        /// </summary>
        public float YMove
        {
            get => _yMove;
            set
            {
                _yMove = value;
                YMoveChange();
            }
        }
        private Brush _brushColor = Brushes.Red;
        /// <summary>
        /// 描边颜色
        /// </summary>
        public Brush BrushColor
        {
            get => _brushColor;
            set
            {
                _brushColor = value;
                ColorChange();
            }
        }
        /// <summary>
        /// 设置转换矩阵.
        /// </summary>
        public Matrix Matrix => _matrix.Clone();

        /// <summary>
        /// Fitted display width and height in control pixels, set by FitImage. For example, a
        /// 2000-wide bitmap fitted at scale 0.2 gives 400.
        /// </summary>
        public int _width { get; private set; }
        public int _height { get; private set; }

        /// <summary>
        /// 显示图片的BMP.
        /// </summary>
        public Bitmap CanvasBitmap
        {
            // Same bitmap as ImgData. It may be null despite the null-forgiving operator when no
            // image is loaded.
            get => _bitmap!;
        }
        /// <summary>
        /// 图片的数据.
        /// </summary>
        public Bitmap ImgData
        {
            get => _bitmap!;
            set
            {
                // Init clears the view, scale, rotation, path string and bitmap first, so anything
                // set earlier is lost unless restored afterwards, as ImagePath does with
                // strImgPath. Its Route = 0 also runs DRouteChange, which rotates a selected
                // defect by 0 and adds 0.
                Init();

                _bitmap = value;
                if (_bitmap == null)
                {
                    _rcImg.Width = 0;
                    _rcImg.Height = 0;
                }
                else
                {
                    _rcImg.Width = _bitmap.Width;
                    _rcImg.Height = _bitmap.Height;

                    // Fitting runs only for a non-null bitmap. A null one leaves the identity
                    // matrix from Init.
                    FitImage();
                }

                Refresh();
            }
        }
        /// <summary>
        /// 图片全路径.
        /// </summary>
        public string ImagePath
        {
            get => strImgPath;
            set
            {
                try
                {
                    // The previous bitmap is disposed before the new file is read, so a failed
                    // load leaves no image shown.
                    if (_bitmap != null)
                    {
                        _bitmap.Dispose();
                    }

                    // The file is opened with FileShare.ReadWrite so another process can keep it
                    // open. The image is copied into a new Bitmap before the stream closes.
                    using (var stream = File.Open(value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var image = Image.FromStream(stream))
                    {
                        ImgData = new Bitmap(image);
                    }
                    // Set after ImgData because Init inside that setter clears strImgPath.
                    strImgPath = value;

                }
                catch (Exception)
                {
                    // Any failure, such as a missing or unreadable file, leaves no bitmap and an
                    // empty path.
                    _bitmap = null;
                    strImgPath = string.Empty;
                    Refresh();
                }
            }
        }
        /// <summary>
        ///加载mat
        /// </summary>
        public Mat ImaMAt
        {
            get => _imgMat;
            set
            {
                try
                {
                    if (_bitmap != null)
                    {
                        _bitmap.Dispose();
                    }
                    // BitmapConverter turns the Mat into a Bitmap. The Mat is stored only after
                    // that succeeds, and strImgPath stays empty because ImgData's Init cleared it.
                    ImgData = BitmapConverter.ToBitmap(value);
                    _imgMat = value;
                }
                catch (Exception)
                {
                    _bitmap = null;
                    strImgPath = string.Empty;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// 按下方向键时，选中的缺陷可以向对应的方向平移，该值设置按下一次方向键缺陷图片的移动距离，单位：像素.
        /// </summary>
        [DisplayName("方向键移动间距")]
        [Description("按下方向键时，选中的缺陷可以向对应的方向平移，该值设置按下一次方向键缺陷图片的移动距离，单位：像素")]
        public float MoveStep { get; set; } = 5f;
        /// <summary>
        /// 鼠标单击时，是否允许选中图上绘制的缺陷，允许选中时才可以对缺陷进行操作.
        /// </summary>
        [DisplayName("允许选中缺陷")]
        [Description("鼠标单击时，是否允许选中图上绘制的缺陷，允许选中时才可以对缺陷进行操作")]
        public bool AllowSelectDefect { get; set; } = true;


        private Action<object, MouseEventArgs> actionMove = null!;
        private Action<object, MouseEventArgs> actionUp = null!;
        private Action<object, MouseEventArgs> actionDown = null!;
        /// <summary>
        /// canvas部分动作定义.
        /// </summary>
        public enum ActionEnum
        {
            MOVE_ACTION = 0,
            Move_Down = 1,
            Move_Up = 2,
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name. Only Scale and Route call it.
        /// </summary>
        private void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// 构造.
        /// </summary>
        public Canvas()
        {
            InitializeComponent();

            DoubleBuffered = true;
            // Painting happens only in OnPaint with double buffering, and the control repaints on
            // every resize.
            SetStyle(ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            _mouseEventDic.Add(MouseButtons.Left, actionMove);
        }

        /// <summary>
        /// Resets view and image state before a new bitmap is assigned. It leaves DefectList,
        /// GPathList and _path as they are.
        /// </summary>
        private void Init()
        {
            _clickArea = ClickArea.AREA_UNKNOW;
            _rcImg = new Rectangle(0, 0, 0, 0);
            Scale = 1;
            Route = 0;
            // Reset sets identity so FitImage or the wheel starts from a plain transform.
            _matrix.Reset();
            strImgPath = string.Empty;
            _bitmap = null;
        }

        /// <summary>
        /// 绘制.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                var rcClient = ClientRectangle;
                var gg = e.Graphics;
                gg.SmoothingMode = SmoothingMode.HighQuality;

                var current = BufferedGraphicsManager.Current;
                // A new buffer is allocated for the client area on every paint. Everything is
                // drawn into it and then copied to the screen in one Render call.
                var bufferGraphicsContext = current.Allocate(gg, rcClient);

                var bufferGraphics = bufferGraphicsContext.Graphics;
                bufferGraphics.SmoothingMode = SmoothingMode.HighQuality;
                bufferGraphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // Nearest-neighbour interpolation keeps individual pixels sharp when zoomed in.
                bufferGraphics.InterpolationMode = InterpolationMode.NearestNeighbor;


                bufferGraphics.Clear(BackColor);

                //绘制原始图、背景图
                bufferGraphics.MultiplyTransform(_matrix);
                if (_bitmap != null)
                {
                    try
                    {
                        // Drawn at the origin in image coordinates, and the view transform already
                        // applied places and scales it.
                        bufferGraphics.DrawImage(_bitmap, 0, 0, _bitmap.Width, _bitmap.Height);
                        if (_path != null)
                        {
                            //绘制缺陷，未进行转换，直接绘制在原图上
                            bufferGraphics.DrawPath(new Pen(Brushes.Yellow, 1), _path);
                        }
                    }
                    catch
                    {

                    }
                }
                else
                {
                    // Without a bitmap only the cleared background is shown, and outlines and
                    // defects are not drawn.
                    _bitmap = null;
                    bufferGraphicsContext.Render(gg);
                    bufferGraphics.Dispose();
                    bufferGraphicsContext.Dispose();
                    current.Dispose();
                    return;
                }

                // Still under _matrix alone, so these outlines share image coordinates with the
                // bitmap.
                GPathList.ForEach(path =>
                {
                    if (path != null)
                        bufferGraphics.DrawPath(new Pen(Brushes.Green, 2f), path);
                });
                DefectList.ForEach(item =>
                {
                    var bitmap = item.OriBitMap;
                    // The combined transform applies PrivateMatrix first, then _matrix, because
                    // Multiply prepends by default. Each defect's own move, scale and rotation
                    // therefore happen in its own coordinates before the view transform.
                    var matrix = _matrix.Clone();

                    matrix.Multiply(item.PrivateMatrix);

                    // Transform is replaced per defect, so one defect's matrix never carries over
                    // to the next.
                    bufferGraphics.Transform = matrix;
                    var upperleft = item.UpperLeftPoint;
                    // Drawn at UpperLeftPoint in defect coordinates with the bitmap's own size.
                    bufferGraphics.DrawImage(bitmap, upperleft.X, upperleft.Y, bitmap.Width, bitmap.Height);
                    if (item.Selected)
                    {
                        // Only the selected defect gets an outline, drawn in BrushColor.
                        item.DrawPath(bufferGraphics, BrushColor);
                    }

                    matrix.Dispose();
                });

                // Copies the finished frame to the screen in one step.
                bufferGraphicsContext.Render(gg);

                bufferGraphics.Dispose();
                bufferGraphicsContext.Dispose();
                current.Dispose();
            }
            catch
            {

            }
        }

        /// <summary>
        /// 鼠标滚轮事件，图片相对鼠标中心点缩放.
        /// </summary>
        private void Canvas_MouseWheel(object sender, MouseEventArgs e)
        {
            //在图片缩放状态
            if (_clickArea == ClickArea.AREA_UNKNOW || _clickArea == ClickArea.AREA_IMG)
            {
                // This is the point under the cursor in image coordinates. Translating to it,
                // scaling and translating back keeps that point fixed on screen. For example, with
                // point (100,50) and factor 1.1, (100,50) stays put and (110,50) becomes (111,50).
                var point = PointHelper.ToImageCoordinate(e.Location, _matrix);

                var matrix = new Matrix();

                matrix.Translate(point.X, point.Y);
                //判断偏移方向
                if (e.Delta > 0)
                {
                    // Each wheel step zooms by 10% in or out. 0.9 is not the inverse of 1.1, so
                    // one step in and one out leave a factor of 0.99.
                    matrix.Scale(1.1f, 1.1f);
                }
                else
                {
                    matrix.Scale(0.9f, 0.9f);
                }
                matrix.Translate(-point.X, -point.Y);
                // Multiply prepends, so the zoom applies in image space before the existing view
                // transform.
                _matrix.Multiply(matrix);

                Refresh();
            }
            //缺陷缩放
            else if (_clickArea == ClickArea.AREA_DEFECT)
            {
                // AREA_DEFECT is set only while a button is held after pressing on a defect, so
                // this branch scales the selected defect during such a press.
                var matrix = _matrix.Clone();
                matrix.Multiply(SelectedDefect.PrivateMatrix);

                // The cursor in the defect's own coordinates, so the defect scales about the point
                // under the cursor.
                var point = PointHelper.ToImageCoordinate(e.Location, matrix);

                SelectedDefect.Move(point.X, point.Y);
                if (e.Delta > 0)
                {
                    SelectedDefect.Scale(1.1f, 1.1f);
                    // The stored scale figures and every LastSetScale entry follow the wheel
                    // factor, so a later WholeScale, XScale or YScale assignment computes its
                    // ratio from the current size. For example, LastSetScale[0] going from 1 to
                    // 1.1 means a later WholeScale of 1.1 gives ratio 1 and no change.
                    SelectedDefect.WholeDScale *= 1.1f;
                    SelectedDefect.XDScale *= 1.1f;
                    SelectedDefect.YDScale *= 1.1f;
                    for(int i=0;i< SelectedDefect.LastSetScale.Length; i++)
                    {
                        SelectedDefect.LastSetScale[i] *= 1.1f;
                    }
                }
                else
                {
                    SelectedDefect.Scale(0.9f, 0.9f);
                    SelectedDefect.WholeDScale *= 0.9f;
                    SelectedDefect.XDScale *= 0.9f;
                    SelectedDefect.YDScale *= 0.9f;
                    for (int i = 0; i < SelectedDefect.LastSetScale.Length; i++)
                    {
                        SelectedDefect.LastSetScale[i] *= 0.9f;
                    }
                }
                SelectedDefect.Move(-point.X, -point.Y);

                Refresh();
            }
        }
        /// <summary>
        /// 整体缩放比
        /// </summary>
        private void WholeScaleChange()
        {
            if (SelectedDefect == null) { return; }
            // Ratio of the new value to the last set one: last 1.0 and new 1.5 give 1.5. A last
            // value of 0 makes the ratio infinite.
            float fScal = WholeScale / SelectedDefect.LastSetScale[0];
            SelectedDefect.LastSetScale[0] = WholeScale;
            SelectedDefect.WholeDScale = WholeScale;
            SelectedDefect.XDScale *= fScal;
            SelectedDefect.YDScale *= fScal;
            // Whole scaling also changes X and Y, so their last-set values scale too, and a later
            // XScale or YScale compares against the value actually in effect.
            SelectedDefect.LastSetScale[1] *= fScal;
            SelectedDefect.LastSetScale[2] *= fScal;
            var center = SelectedDefect._defectCenterPoint;
            // Moving to the centre, scaling and moving back scales about the defect centre, so the
            // centre stays in place.
            SelectedDefect.Move(center.X, center.Y);
            SelectedDefect.Scale(fScal, fScal);
            SelectedDefect.Move(-center.X, -center.Y);
            this.Refresh();
        }
        /// <summary>
        /// x方向缩放比
        /// </summary>
        private void XScaleChange()
        {
            if (SelectedDefect == null) { return; }
            // Scales X only about the centre. For example, last 2 and new 3 give fScal 1.5
            // horizontally.
            float fScal = XScale / SelectedDefect.LastSetScale[1];
            SelectedDefect.LastSetScale[1] = XScale;
            SelectedDefect.XDScale = XScale;
            var center = SelectedDefect._defectCenterPoint;
            SelectedDefect.Move(center.X, center.Y);
            SelectedDefect.Scale(fScal, 1);
            SelectedDefect.Move(-center.X, -center.Y);
            this.Refresh();
        }
        /// <summary>
        /// y方向缩放比
        /// </summary>
        private void YScaleChange()
        {
            if (SelectedDefect == null) { return; }
            float fScal = YScale / SelectedDefect.LastSetScale[2];
            SelectedDefect.LastSetScale[2] = YScale;
            SelectedDefect.YDScale = YScale;
            var center = SelectedDefect._defectCenterPoint;
            SelectedDefect.Move(center.X, center.Y);
            SelectedDefect.Scale(1, fScal);
            SelectedDefect.Move(-center.X, -center.Y);
            this.Refresh();
        }

        /// <summary>
        /// 图片自适应窗口.
        /// </summary>
        private void FitImage()
        {
            if (_bitmap == null)
            {
                return;
            }
            _matrix = new Matrix();
            try
            {
                // Ratio of bitmap size to control size on each axis, where the larger one decides
                // so the whole image fits. For example, 2000x1000 in a 400x300 control gives 5 and
                // 3.33, so scale 0.2 and a 400x200 result. A zero control width or height makes a
                // ratio infinite and the scale 0.
                float zoomX = 1f * _bitmap.Width / Width;
                float zoomY = 1f * _bitmap.Height / Height;
                var scale = 1f / Math.Max(zoomX, zoomY);
                _matrix.Scale(scale, scale);
                _width = (int)(_bitmap.Width * scale);
                _height = (int)(_bitmap.Height * scale);
                var center = new PointF(Width / 2f, Height / 2f);
                // The control centre taken into image coordinates, and the bitmap centre is
                // translated onto it. In the example, (1000,750) against a bitmap centre of
                // (1000,500) shifts by 250 image units, which is 50 control pixels at scale 0.2,
                // centring the 200-pixel height in 300.
                var transPoint = PointHelper.ToImageCoordinate(center, _matrix);
                _matrix.Translate(transPoint.X - _bitmap.Width / 2f, transPoint.Y - _bitmap.Height / 2f);
            }
            catch (Exception)
            {
                throw;
            }

            // Invalidate only queues a repaint, and ImgData follows with Refresh.
            Invalidate();
        }

        private void Canvas_SizeChanged(object sender, EventArgs e)
        {
            // The fitted matrix is not recomputed on resize; only a repaint happens.
            Refresh();
        }
        /// <summary>
        /// 设置一个函数
        /// </summary>
        public void Set(MouseButtons btn, ActionEnum action)
        {
            // Assigns through the indexer, so an existing entry for the button is replaced rather
            // than rejected.
            switch (action)
            {
                case ActionEnum.MOVE_ACTION:
                    _mouseEventDic[btn] = ImageMoveFunc;
                    break;
                case ActionEnum.Move_Up:
                    _mouseEventDic[btn] = ImageUPFunc;
                    break;
                case ActionEnum.Move_Down:
                    _mouseEventDic[btn] = ImageDownFunc;
                    break;
            }
        }

        private void ImageMoveFunc(object? sender, MouseEventArgs e)
        {
            if (MouseButtons.Left == e.Button)
            {
                if (PointF.Empty == _panBasePoint)
                {
                    return;
                }
            }
        }

        private void ImageUPFunc(object? sender, MouseEventArgs e)
        {
            // Same reset as Canvas_MouseUp, without logging.
            if (MouseButtons.Left == e.Button || MouseButtons.Right == e.Button)
            {
                _panBasePoint = PointF.Empty;
                _clickArea = ClickArea.AREA_UNKNOW;
            }
        }

        private void ImageDownFunc(object? sender, MouseEventArgs e)
        {
            // Forwards to the mouse-down handler, so the same hit tests and state changes run.
            Canvas_MouseDown(sender!, e);
        }

        /// <summary>
        /// 鼠标移动事件.
        /// </summary>
        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            //移动图形
            if (MouseButtons.Left == e.Button)
            {
                // No press recorded, so there is nothing to act on.
                if (PointF.Empty == _panBasePoint)
                {
                    return;
                }
                switch (_clickArea)
                {
                    case ClickArea.AREA_IMG:
                        // Only logs the image coordinate and its offset from the press point;
                        // neither the view nor any defect changes here.
                        var point = PointHelper.ToImageCoordinate(e.Location, _matrix);
                        string logx = "x:" + point.X.ToString() + "Y:" + point.Y.ToString();
                        WriteLog(logx);

                        var xMove = point.X - _panBasePoint.X;
                        var yMove = point.Y - _panBasePoint.Y;
                        string logy = "mmmx:" + xMove.ToString() + "mmmY:" + yMove.ToString();
                        WriteLog(logy);
                        break;
                    default:
                        break;
                }
            }

            //旋转缺陷
            if (MouseButtons.Right == e.Button)
            {
                // Rotation needs a right press that recorded a base point inside the image while a
                // defect was selected.
                if (_panBasePoint == PointF.Empty || _clickArea == ClickArea.AREA_UNKNOW)
                {
                    return;
                }
                switch (_clickArea)
                {
                    case ClickArea.AREA_IMG:
                        if (SelectedDefect == null)
                        {
                            return;
                        }

                        var matrix = _matrix.Clone();
                        matrix.Multiply(SelectedDefect.PrivateMatrix);
                        // The current cursor in defect coordinates, the same space as
                        // _panBasePoint from mouse-down, so both angles are measured around the
                        // defect centre.
                        var newPoint = PointHelper.ToImageCoordinate(e.Location, matrix);

                        var x = _panBasePoint.X - SelectedDefect._defectCenterPoint.X;
                        var y = _panBasePoint.Y - SelectedDefect._defectCenterPoint.Y;

                        var x1 = newPoint.X - SelectedDefect._defectCenterPoint.X;
                        var y1 = newPoint.Y - SelectedDefect._defectCenterPoint.Y;

                        // Atan2 gives each vector's angle in radians, and the difference converted
                        // to degrees becomes the rotation. For example, base (10,0) and new (0,10)
                        // from the centre give 0 and π/2, so 90 degrees.
                        var baseAngle = Math.Atan2(y, x);
                        var newAngle = Math.Atan2(y1, x1);
                        SelectedDefect.DRoute = (newAngle - baseAngle) * 180 / Math.PI;
                        // Assigning Route runs DRouteChange, which rotates the defect by this
                        // angle. Later move events measure against the already rotated defect
                        // matrix.
                        Route = SelectedDefect.DRoute;
                        break;
                }

            }

            // Repaints on every move event, including moves with no button held.
            Refresh();
        }
        /// <summary>
        /// 旋转角度
        /// </summary>
        private void DRouteChange()
        {
            if (SelectedDefect == null) { return; }
            // Rotates about the defect centre by the Route value, and the total keeps a running
            // sum.
            SelectedDefect.RotateAt((float)Route, SelectedDefect._defectCenterPoint);
            SelectedDefect.TotalDRoute += Route;
            Refresh();
        }
        /// <summary>
        /// 移动x坐标
        /// </summary>
        private void XMoveChange()
        {
            if (SelectedDefect == null) { return; }
            var matrix = _matrix.Clone();
            matrix.Multiply(SelectedDefect.PrivateMatrix);
            // The defect centre in control coordinates. XMove is added in control pixels and the
            // result taken back into defect coordinates, so the shift is in screen pixels whatever
            // the zoom. For example, at a combined scale of 0.5 with no rotation, XMove 10 moves
            // the defect 20 of its own units.
            SelectedDefect.LastSetPosition = PointHelper.ToControlCoordinate(SelectedDefect._defectCenterPoint, matrix);
            var nowCenterPoint = new PointF(SelectedDefect.LastSetPosition.X + XMove, SelectedDefect.LastSetPosition.Y);
            nowCenterPoint = PointHelper.ToImageCoordinate(nowCenterPoint, matrix);
            var x = nowCenterPoint.X - SelectedDefect._defectCenterPoint.X;
            var y = nowCenterPoint.Y - SelectedDefect._defectCenterPoint.Y;
            SelectedDefect.Move(x, y);
            SelectedDefect.XDMove += XMove;
            Refresh();
        }
        /// <summary>
        /// 移动y坐标
        /// </summary>
        private void YMoveChange()
        {
            if (SelectedDefect == null) { return; }
            var matrix = _matrix.Clone();
            matrix.Multiply(SelectedDefect.PrivateMatrix);
            SelectedDefect.LastSetPosition = PointHelper.ToControlCoordinate(SelectedDefect._defectCenterPoint, matrix);
            var nowCenterPoint = new PointF(SelectedDefect.LastSetPosition.X, SelectedDefect.LastSetPosition.Y + YMove);
            nowCenterPoint = PointHelper.ToImageCoordinate(nowCenterPoint, matrix);
            // These offsets are truncated toward zero to whole units, so 19.6 becomes 19, unlike
            // in the X version.
            var x = (int)(nowCenterPoint.X - SelectedDefect._defectCenterPoint.X);
            var y = (int)(nowCenterPoint.Y - SelectedDefect._defectCenterPoint.Y);
            SelectedDefect.Move(x, y);
            SelectedDefect.YDMove += YMove;
            Refresh();
        }
        /// <summary>
        /// 描边颜色发变化进行刷新
        /// </summary>
        public void ColorChange()
        {
            // Repaints so the selected defect's outline uses the new BrushColor.
            Refresh();
        }

        /// <summary>
        /// 鼠标按下事件，记录初始点击的位置和点击的元素是-图片/缺陷.
        /// </summary>
        private void Canvas_MouseDown(object sender, MouseEventArgs e)
        {
            //记录缺陷标识符
            Func<Defect, bool> funcContain = defect =>
            {
                // Tests the click in each defect's own coordinates. On a hit it also records
                // AREA_DEFECT and the press point, so the state left behind belongs to the defect
                // that LastOrDefault returns.
                var matrix = _matrix.Clone();
                matrix.Multiply(defect.PrivateMatrix);

                var point = PointHelper.ToImageCoordinate(e.Location, matrix);
                if (defect.ContainPoint(PointHelper.ToPoint(point)))
                {
                    _clickArea = ClickArea.AREA_DEFECT;
                    _panBasePoint = point;
                    _mouseDownLocation = e.Location;
                    return true;
                }

                return false;
            };
            //允许选中
            if (AllowSelectDefect)
            {

                // With AllowSelectDefect false, no press state is recorded, so neither rotation
                // nor the drag logging happens.
                if (MouseButtons.Left == e.Button)
                {
                    // The last match is the topmost drawn defect.
                    var defect = DefectList.LastOrDefault(d => funcContain.Invoke(d));
                    if (defect != null)
                    {
                        // Pressing on the already selected defect keeps AREA_DEFECT for wheel
                        // scaling while held, without changing the selection.
                        if (defect.Selected)
                        {
                            return;
                        }

                        // Only one defect stays selected.
                        DefectList.ForEach(d => d.UnSelect());
                        defect.Select();
                        return;
                    }

                    // A miss clears every selection. A press inside the image bounds then records
                    // AREA_IMG for the drag.
                    DefectList.ForEach(d => d.UnSelect());
                    var point = PointHelper.ToImageCoordinate(e.Location, _matrix);
                    if (_rcImg.Contains(PointHelper.ToPoint(point)))
                    {
                        _clickArea = ClickArea.AREA_IMG;
                        _panBasePoint = point;
                    }

                }
                // A right press must fall inside the image while a defect is selected.
                if (MouseButtons.Right == e.Button)
                {
                    //左键是选中缺陷，才能旋转
                    var point = PointHelper.ToImageCoordinate(e.Location, _matrix);

                    if (_rcImg.Contains(PointHelper.ToPoint(point)))
                    {
                        if (SelectedDefect == null) return;
                        _clickArea = ClickArea.AREA_IMG;
                        // Takes the image point further through PrivateMatrix into defect
                        // coordinates, matching how mouse-move measures the current point.
                        var sdefectpoint = PointHelper.ToImageCoordinate(point, SelectedDefect.PrivateMatrix);
                        _panBasePoint = sdefectpoint;
                    }
                }


            }
        }
        /// <summary>
        /// 打印坐标值
        /// </summary>
        private void Canvas_MouseUp(object sender, MouseEventArgs e)
        {
            if (MouseButtons.Left == e.Button || MouseButtons.Right == e.Button)
            {
                // Logs the release point and its offset from the press point. With no press
                // recorded, the offset equals the point itself.
                var tempPoint = PointHelper.ToImageCoordinate(e.Location, _matrix);
                string logx = "x:" + tempPoint.X.ToString() + "Y:" + tempPoint.Y.ToString();
                WriteLog(logx);
                var xMove = tempPoint.X - _panBasePoint.X;
                var yMove = tempPoint.Y - _panBasePoint.Y;
                string logy = "mmmx:" + xMove.ToString() + "mmmY:" + yMove.ToString();
                WriteLog(logy);
                // Clearing both ends the press, which stops the rotation branch and the wheel's
                // defect scaling.
                _panBasePoint = PointF.Empty;
                _clickArea = ClickArea.AREA_UNKNOW;
            }
        }

        /// <summary>
        /// 加载缺陷标签文件，这里是多边形坐标和图片.
        /// </summary>
        public void LoadDefect(string file, Polygon p)
        {
            _path = null;
            // The closed polygon outline is built before the image loads. ImgData's Init leaves
            // _path alone, so the outline survives and is drawn in yellow.
            var points = p.GetPoints().ToArray();
            _path = new GraphicsPath();
            _path.AddPolygon(points);
            _path.CloseAllFigures();
            ImagePath = file;
        }

        /// <summary>
        /// 加载缺陷标签文件，这里是矩阵坐标和图片.
        /// </summary>
        public void LoadDefect(string file)
        {
            // Clears any outline so only the image shows.
            _path = null;
            ImagePath = file;
        }

        /// <summary>
        /// 加载缺陷标签文件，这里是多边形坐标.
        /// </summary>
        public void LoadPolygon(string file)
        {
            Matrix matrix = new Matrix();
            _path = null;
            // Each call adds a defect built with an identity matrix, and earlier defects stay.
            Defect defect = new Defect(file, matrix);
            DefectList.Add(defect);
            Refresh();
        }
        public void LoadPolygon(string file, Polygon p)
        {
            Matrix matrix = new Matrix();
            var points = p.GetPoints().ToArray();
            Defect defect = new Defect(file, points, matrix);
            DefectList.Add(defect);
            // The defect centre passed through its own matrix becomes InitialPosition, because
            // TransformPoints writes into the array in place.
            PointF[] center = { defect._defectCenterPoint };

            defect.PrivateMatrix.TransformPoints(center);

            defect.InitialPosition = center[0];
            Refresh();
        }

        private void WriteLog(string log)
        {
            // Writes timestamped lines to the console.
            Console.WriteLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {log}");
        }
        public void deleteDefect()
        {

            // Removes only the first selected defect. With none selected, nothing is removed and
            // no repaint happens.
            var tempDefect = DefectList.FirstOrDefault(d => d.Selected);
            if (tempDefect == null)
            {
                return;
            }
            else
                DefectList.Remove(tempDefect);
            Refresh();
        }
        /// <summary>
        /// 键盘事件，delete键，箭头键.
        /// </summary>
        private void Canvas_KeyDown(object sender, KeyEventArgs e)
        {
            if (SelectedDefect == null) return;
            switch (e.KeyCode)
            {
                // MatrixOrder.Append adds the step after the defect's own transform, so it moves
                // MoveStep image units along the image axes regardless of the defect's rotation or
                // scale.
                case Keys.Left: SelectedDefect.Move(-MoveStep, 0, MatrixOrder.Append); break;
                case Keys.Up: SelectedDefect.Move(0, -MoveStep, MatrixOrder.Append); break;
                case Keys.Right: SelectedDefect.Move(MoveStep, 0, MatrixOrder.Append); break;
                case Keys.Down: SelectedDefect.Move(0, MoveStep, MatrixOrder.Append); break;
                case Keys.Delete:
                    // Deletes the selected defect. Selection lives only in the defects' flags, so
                    // nothing else needs clearing.
                    DefectList.Remove(SelectedDefect);
                    break;
            }

            Refresh();
        }

        private void Canvas_KeyUp(object sender, KeyEventArgs e)
        {
            _keyLastPressed = Keys.None;
        }
        /// <summary>
        /// 方向键事件
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Returning false keeps arrow and Delete keys out of focus navigation, so they reach
            // Canvas_KeyDown.
            return keyData switch
            {
                Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.Delete => false,
                _ => base.ProcessDialogKey(keyData)
            };
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes designer components before the base class releases its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // Canvas
            // 
            AutoScaleDimensions = new SizeF(7F, 17F);
            AutoScaleMode = AutoScaleMode.Font;
            Name = "Canvas";
            Size = new Size(190, 148);
            SizeChanged += Canvas_SizeChanged;
            KeyDown += Canvas_KeyDown;
            KeyUp += Canvas_KeyUp;
            MouseDown += Canvas_MouseDown;
            MouseMove += Canvas_MouseMove;
            MouseUp += Canvas_MouseUp;
            MouseWheel += Canvas_MouseWheel;
            ResumeLayout(false);

        }

        #endregion
    }
}
