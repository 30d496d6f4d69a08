using System;
using System.IO;
using SkiaSharp;

namespace com.ixberel.pgcs.Quantix
{
	// The image work of the host device, with Skia (as Android draws its bitmaps). Each result is
	// written in the format the image came in.
	public class ImageManipulatorAndroid : IImageManipulator
	{
		// The NDVI map runs from red (lowest grey value) through yellow to green (highest).
		public void ApplyColorMap( Stream inStream, Stream outStream, ColorMapType colorMapType )
		{
			Transform( inStream, outStream, bitmap =>
			{
				SKColor[] pixels = bitmap.Pixels;
				for( int i = 0; i < pixels.Length; i++ )
				{
					int value = pixels[i].Red;
					pixels[i] = value < 128 ? new SKColor( 255, (byte)( 2 * value ), 0, pixels[i].Alpha ) : new SKColor( (byte)( 2 * ( 255 - value ) ), 255, 0, pixels[i].Alpha );
				}
				bitmap.Pixels = pixels;
				return bitmap;
			} );
		}

		public void ScaleDownImageResolution( Stream inStream, Stream outStream, int subSample )
		{
			Transform( inStream, outStream, bitmap =>
			{
				SKBitmap scaled = new SKBitmap( Math.Max( 1, bitmap.Width / subSample ), Math.Max( 1, bitmap.Height / subSample ), bitmap.ColorType, bitmap.AlphaType );
				SKColor[] pixels = bitmap.Pixels;
				SKColor[] scaledPixels = new SKColor[scaled.Width * scaled.Height];
				for( int y = 0; y < scaled.Height; y++ )
				{
					for( int x = 0; x < scaled.Width; x++ )
					{
						scaledPixels[y * scaled.Width + x] = pixels[y * subSample * bitmap.Width + x * subSample];
					}
				}
				scaled.Pixels = scaledPixels;
				bitmap.Dispose();
				return scaled;
			} );
		}

		private static void Transform( Stream inStream, Stream outStream, Func<SKBitmap, SKBitmap> transform )
		{
			using( SKData data = SKData.Create( inStream ) )
			using( SKCodec codec = SKCodec.Create( data ) )
			using( SKBitmap result = transform( SKBitmap.Decode( codec ) ) )
			{
				result.Encode( outStream, codec.EncodedFormat, 90 );
			}
		}
	}
}
