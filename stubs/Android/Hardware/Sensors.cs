// Stand-in for Mono.Android: Android.Hardware sensors. The accelerometer reports the values of the
// setting QUANTIX_ACCELEROMETER and the magnetometer those of QUANTIX_MAGNETOMETER ("x,y,z", in m/s² and
// µT, device axes) at the requested rate, on the UI thread; with no setting a sensor reports nothing.
// GetRotationMatrix and GetOrientation do the real computation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Android.OS;

namespace Android.Hardware
{
	public enum SensorType
	{
		Accelerometer = 1,
		MagneticField = 2
	}

	public enum SensorDelay
	{
		Fastest = 0,
		Game = 1,
		Ui = 2,
		Normal = 3
	}

	public enum SensorStatus
	{
	}

	public sealed class Sensor : Java.Lang.Object
	{
		internal Sensor(SensorType type, string setting)
		{
			Type = type;
			Setting = setting;
		}

		public SensorType Type { get; }

		internal string Setting { get; }
	}

	public interface ISensorEventListener
	{
		void OnAccuracyChanged(Sensor sensor, SensorStatus accuracy);

		void OnSensorChanged(SensorEvent e);
	}

	public sealed class SensorEvent : Java.Lang.Object
	{
		internal SensorEvent(Sensor sensor, IList<float> values)
		{
			Sensor = sensor;
			Values = values;
		}

		public Sensor Sensor { get; }

		public IList<float> Values { get; }
	}

	public sealed class SensorManager : Java.Lang.Object
	{
		internal static readonly SensorManager Instance = new SensorManager();
		private static readonly int[] delaysMs = { 5, 20, 66, 200 };
		private readonly Sensor[] sensors = { new Sensor(SensorType.Accelerometer, "QUANTIX_ACCELEROMETER"), new Sensor(SensorType.MagneticField, "QUANTIX_MAGNETOMETER") };
		private readonly List<KeyValuePair<ISensorEventListener, Timer>> registrations = new List<KeyValuePair<ISensorEventListener, Timer>>();

		public Sensor GetDefaultSensor(SensorType type)
		{
			return sensors.FirstOrDefault(sensor => sensor.Type == type);
		}

		public bool RegisterListener(ISensorEventListener listener, Sensor sensor, SensorDelay rate)
		{
			if (sensor == null)
			{
				return false;
			}
			var timer = new Timer(state =>
			{
				var values = StandIn.Numbers(sensor.Setting, 3);
				if (values != null)
				{
					Looper.MainLooper.Post(() => listener.OnSensorChanged(new SensorEvent(sensor, values.Select(value => (float)value).ToList())));
				}
			}, null, 0, delaysMs[(int)rate]);
			lock (registrations) registrations.Add(new KeyValuePair<ISensorEventListener, Timer>(listener, timer));
			return true;
		}

		public void UnregisterListener(ISensorEventListener listener)
		{
			lock (registrations)
			{
				foreach (var registration in registrations.Where(registration => registration.Key == listener))
				{
					registration.Value.Dispose();
				}
				registrations.RemoveAll(registration => registration.Key == listener);
			}
		}

		/// <summary>
		/// The rotation from device to world axes (east, north, up), from gravity and the magnetic
		/// field: east is field × gravity, north is gravity × east. False when the device is in free
		/// fall or the field is too close to the gravity axis. The inclination matrix is not given.
		/// </summary>
		public static bool GetRotationMatrix(float[] R, float[] I, float[] gravity, float[] geomagnetic)
		{
			var up = Normalized(gravity);
			var east = Cross(geomagnetic, gravity);
			if (up == null || Math.Sqrt(Dot(east, east)) < 0.1)
			{
				return false;
			}
			east = Normalized(east);
			var north = Cross(up, east);
			for (int i = 0; i < 3; i++)
			{
				R[i] = east[i];
				R[3 + i] = north[i];
				R[6 + i] = up[i];
			}
			return true;
		}

		/// <summary>
		/// Azimuth, pitch and roll in radians from a rotation matrix.
		/// </summary>
		public static float[] GetOrientation(float[] R, float[] values)
		{
			values[0] = (float)Math.Atan2(R[1], R[4]);
			values[1] = (float)Math.Asin(-R[7]);
			values[2] = (float)Math.Atan2(-R[6], R[8]);
			return values;
		}

		private static float[] Cross(float[] a, float[] b)
		{
			return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
		}

		private static double Dot(float[] a, float[] b)
		{
			return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
		}

		private static float[] Normalized(float[] v)
		{
			var norm = (float)Math.Sqrt(Dot(v, v));
			return norm < 0.1f ? null : new[] { v[0] / norm, v[1] / norm, v[2] / norm };
		}
	}
}
