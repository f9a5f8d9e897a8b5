/*
 * Stores polygon vertices, copied from the given sequence when constructed.
 */
using System.Collections.Generic;
using System.Drawing;

namespace JALLADEX.UI
{
    /// <summary>
    /// 多边形坐标.
    /// </summary>
    public class Polygon
    {
        private readonly List<PointF> _points;

        /// <summary>
        /// 构造.
        /// </summary>
        public Polygon(IEnumerable<PointF> points)
        {
            _points = new(points);
        }

        /// <summary>
        /// 多边形的顶点.
        /// </summary>
        public List<PointF> GetPoints()
        {
            // Returns the stored list itself, so changes a caller makes to it change this polygon.
            return _points;
        }
    }
}
