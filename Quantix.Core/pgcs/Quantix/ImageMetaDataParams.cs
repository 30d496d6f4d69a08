/*
 * Identifies an image by coordinate or by number, marking the unused choice with -1 or 181.
 */
using com.ixberel.portable.geo;

namespace com.ixberel.pgcs.Quantix
{
    public struct ImageMetaDataParams
    {
        public LatLon Coordinate { get; set; }
        public int ImageNumber { get; set; }

        public ImageMetaDataParams(double Lat, double Lon)
        {
            Coordinate = new LatLon(Lat, Lon);
            ImageNumber = -1;
        }

        public ImageMetaDataParams(int image)
        {
            ImageNumber = image;
            Coordinate = new LatLon(181, 181);
        }

        public bool IsUsingImageNumber()
        {
            return (ImageNumber >= 0);
        }

        public bool IsUsingCoordinate()
        {
            // Only values below 181 count, so the (181, 181) marker from the number constructor
            // fails this test.
            return (Coordinate.Lat < 181 && Coordinate.Lon < 181);
        }
    }
}
