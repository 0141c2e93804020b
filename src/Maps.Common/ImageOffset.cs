/*
 * Plain holder for three settable double offsets named X, Y and R, with no logic of its own.
 */
namespace Maps.Common.OpenCV
{
    public class ImageOffset
    {
        #region Properties

        public double XOffset { get; set; }

        public double YOffset { get; set; }

        public double ROffset { get; set; }

        #endregion
    }
}
