/*
 * Runs the composed geocoder against a small address table written under the map services root. A
 * known postal code with its city gives that row's coordinates, and an unknown one gives NaN for
 * both.
 */
using com.ixberel.portable.pgcs;
using System.IO;
using Xunit;

namespace Quantix.Tests
{
    /// <summary>
    /// The geocoder the program composes, on the replacement geocoding service.
    /// </summary>
    public class GeoCodecTests
    {
        [Fact]
        public void APostalAddressGivesItsPositionAndAnUnknownOneNone()
        {
            var geoCodec = Composition.Container.GetInstance<IGeoCodec>();
            Directory.CreateDirectory(Path.Combine(Composition.MapServices.Root, "geocode"));
            // The rows give postal code, country, state, city, street, then latitude and
            // longitude; the second row leaves the street empty.
            File.WriteAllLines(Path.Combine(Composition.MapServices.Root, "geocode", "addresses.csv"), new[]
            {
                "80302,USA,CO,Boulder,1777 Exposition Dr,40.0150,-105.2705",
                "68510,USA,NE,Lincoln,,40.8136,-96.7026"
            });

            var position = geoCodec.GetPositionForAddress("80302", "USA", city: "Boulder");
            Assert.Equal(40.0150, position.Lat);
            Assert.Equal(-105.2705, position.Lon);
            position = geoCodec.GetPositionForAddress("99999", "USA");
            Assert.True(double.IsNaN(position.Lat) && double.IsNaN(position.Lon));
        }
    }
}
