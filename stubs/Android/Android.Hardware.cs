// Stands in for Android.Hardware (+Camera2): sensors and cameras of the device, fed by the host.
namespace Android.Hardware
{
	public class SensorManager : Java.Lang.Object { }
}
namespace Android.Hardware.Camera2
{
	public class CameraManager : Java.Lang.Object { }
}
