// Stand-in for the ASCOM Platform: the camera interface, with the members the example client calls
// through it, and the enumerations the driver uses.
namespace ASCOM.DeviceInterface
{
    /// <summary>
    /// Only idle and exposing are defined here; the platform's CameraStates also has waiting,
    /// reading, download and error.
    /// </summary>
    public enum CameraStates
    {
        cameraIdle = 0,
        cameraExposing = 2
    }

    public enum SensorType
    {
        Monochrome = 0
    }

    public enum GuideDirections
    {
        guideNorth = 0,
        guideSouth = 1,
        guideEast = 2,
        guideWest = 3
    }

    public interface ICameraV2 : System.IDisposable
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        void SetupDialog();

        int CameraXSize { get; }
        int CameraYSize { get; }
        short BinX { get; set; }
        short BinY { get; set; }
        int NumX { get; set; }
        int NumY { get; set; }
        short Gain { get; set; }
        double SetCCDTemperature { get; set; }
        double CCDTemperature { get; }

        void StartExposure(double Duration, bool Light);
        CameraStates CameraState { get; }
        bool ImageReady { get; }
        double LastExposureDuration { get; }
        string LastExposureStartTime { get; }
        object ImageArray { get; }
    }
}
