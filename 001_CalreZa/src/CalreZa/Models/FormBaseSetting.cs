/*
 * Window size and position in integer pixels. The center properties use integer division, so X 100
 * with width 801 gives a center of 500.
 */
namespace CalreZa.Models
{
    public class FormBaseSetting
    {
        public FormBaseSetting(int pWidth, int pHeight)
        {
            Width = pWidth;
            Height = pHeight;
        }

        public int Width { get; set; }
        public int Height { get; set; }

        public int XLocation { get; set; }
        public int YLocation { get; set; }
        public int XCenterLoc => XLocation + Width / 2;
        public int YCenterLoc => YLocation + Height / 2;
    }
}
