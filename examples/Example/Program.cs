/*
 * Starts a demo window with a Canvas filling the form and a PropertyGrid docked to the right and
 * bound to the canvas, so its properties can be edited live. Main stops with a usage line when no
 * argument is given. The form then loads the background image and, if asked, pastes one defect.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace JALLADEX.UI.Example
{
    /// <summary>
    /// 示例窗口：Canvas 和它的属性表.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// 构造，参数：IMAGE [DEFECT_IMAGE [x,y x,y ...]].
        /// </summary>
        public MainForm(string[] args)
        {
            Text = "JALLADEX.UI";
            ClientSize = new(900, 600);
            var canvas = new Canvas { Dock = DockStyle.Fill };
            Controls.Add(canvas);
            Controls.Add(new PropertyGrid { Dock = DockStyle.Right, Width = 260, SelectedObject = canvas });

            canvas.ImagePath = args[0];
            // Three or more arguments make every argument after the defect file an x,y vertex, so
            // only that polygon of the defect image is pasted; exactly two pastes the whole file.
            if (args.Length > 2)
            {
                canvas.LoadPolygon(args[1], new Polygon(args.Skip(2).Select(ToPoint)));
            }
            else if (args.Length == 2)
            {
                canvas.LoadPolygon(args[1]);
            }
        }

        /// <summary>
        /// Parses "x,y" with a dot decimal, e.g. "12.5,40" gives (12.5, 40); InvariantCulture keeps
        /// the result the same on any system locale.
        /// </summary>
        private static PointF ToPoint(string xy)
        {
            var parts = xy.Split(',');
            return new(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture));
        }

        [STAThread]
        private static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: Example.exe IMAGE [DEFECT_IMAGE [x,y x,y ...]]");
                return;
            }
            Application.Run(new MainForm(args));
        }
    }
}
