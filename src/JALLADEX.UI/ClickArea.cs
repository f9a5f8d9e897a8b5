/*
 * Names where a mouse press landed: nowhere known, on the image, or on a defect.
 */
namespace JALLADEX.UI
{
    /// <summary>
    /// 鼠标按下的区域.
    /// </summary>
    public enum ClickArea
    {
        AREA_UNKNOW = 0,
        AREA_IMG = 1,
        AREA_DEFECT = 2,
    }
}
