// The example client: does with the driver what an ASCOM client does.
//   Example.exe register | unregister | setup
//   Example.exe expose SECONDS light|dark [BIN] [GAIN] [SETPOINT]
using System;
using System.Globalization;
using System.Threading;

using ASCOM.DeviceInterface;
using ASCOM.PHOTOMETRICS;
using ASCOM.Utilities;

namespace Example
{
    internal static class Program
    {
        /// <summary>
        /// Driver id that ProfileValue looks up among the Camera drivers; ProfileTests read the
        /// same id.
        /// </summary>
        private const string DriverId = "ASCOM.Photometrics.Camera";

        /// <summary>
        /// Exit code 0 on success, 1 for a DriverException or a subclass of it, and 2 for an
        /// unknown command or too few expose arguments; other exceptions, such as a FormatException
        /// from parsing, are not caught.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                string command = args.Length > 0 ? args[0] : "";
                if (command == "register" || command == "unregister")
                {
                    if (command == "register")
                        Camera.RegisterASCOM(typeof(Camera));
                    else
                        Camera.UnregisterASCOM(typeof(Camera));
                    // An empty name reads the key's default value, where the description sits;
                    // after unregister this prints the empty default.
                    Console.WriteLine("Profile, " + DriverId + ": " + ProfileValue(""));
                    return 0;
                }
                if (command == "setup")
                {
                    // The camera is disposed before the profile is read, the same order
                    // ProfileTests use before they check Trace Level.
                    using (ICameraV2 camera = new Camera())
                    {
                        camera.SetupDialog();
                    }
                    Console.WriteLine("Profile, Trace Level: " + ProfileValue("Trace Level"));
                    return 0;
                }
                // Any word but light in args[2] gives a dark frame.
                if (command == "expose" && args.Length >= 3)
                {
                    Expose(args);
                    return 0;
                }
                Console.Error.WriteLine("usage: Example.exe register | unregister | setup | expose SECONDS light|dark [BIN] [GAIN] [SETPOINT]");
                return 2;
            }
            catch (ASCOM.DriverException e)
            {
                Console.Error.WriteLine("Driver refused: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Reads one value of this driver's entry; a missing value comes back as the empty string.
        /// </summary>
        private static string ProfileValue(string name)
        {
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Camera";
                return profile.GetValue(DriverId, name, string.Empty, "");
            }
        }

        private static void Expose(string[] args)
        {
            // Seconds and setpoint use the invariant culture, so 0.5 parses even where the decimal
            // separator is a comma.
            double seconds = double.Parse(args[1], CultureInfo.InvariantCulture);
            bool light = args[2] == "light";
            short bin = args.Length > 3 ? short.Parse(args[3]) : (short)1;
            short gain = args.Length > 4 ? short.Parse(args[4]) : (short)1;
            double setpoint = args.Length > 5 ? double.Parse(args[5], CultureInfo.InvariantCulture) : -10.0;

            using (ICameraV2 camera = new Camera())
            {
                // Connecting happens before the try, so if it throws, the finally is skipped and
                // only Dispose runs.
                camera.Connected = true;
                try
                {
                    Console.WriteLine(camera.Name + ": " + camera.Description + ", " + camera.DriverInfo
                                      + ", driver " + camera.DriverVersion + ", interface " + camera.InterfaceVersion);
                    Console.WriteLine("Sensor: " + camera.CameraXSize + " x " + camera.CameraYSize);
                    camera.BinX = bin;
                    camera.BinY = bin;
                    // NumX and NumY count binned pixels, so this reads the whole sensor: 3072 x
                    // 2048 at bin 2 gives 1536 x 1024.
                    camera.NumX = camera.CameraXSize / bin;
                    camera.NumY = camera.CameraYSize / bin;
                    camera.Gain = gain;
                    // This is only valid while connected; outside -50 to 0 C the tests expect
                    // InvalidValueException, which Main reports as refused.
                    camera.SetCCDTemperature = setpoint;
                    Console.WriteLine("Binning " + camera.BinX + ", gain " + camera.Gain + ", setpoint "
                                      + camera.SetCCDTemperature + " C, CCD temperature " + camera.CCDTemperature + " C");

                    // StartExposure returns while the exposure is still running, so the loop polls
                    // ImageReady every 500 ms.
                    camera.StartExposure(seconds, light);
                    while (!camera.ImageReady)
                    {
                        Console.WriteLine("State: " + camera.CameraState);
                        Thread.Sleep(500);
                    }
                    Console.WriteLine("State: " + camera.CameraState);
                    Console.WriteLine("Last exposure: " + camera.LastExposureDuration + " s, started " + camera.LastExposureStartTime);

                    // The image is an int[,] indexed [x, y], so GetLength(0) is the width.
                    int[,] image = (int[,])camera.ImageArray;
                    // sum is a double because a full frame can pass int range: 3072 * 2048 * 4095
                    // is about 2.6e10.
                    int min = int.MaxValue, max = int.MinValue;
                    double sum = 0;
                    foreach (int pixel in image)
                    {
                        min = Math.Min(min, pixel);
                        max = Math.Max(max, pixel);
                        sum += pixel;
                    }
                    Console.WriteLine("Image: " + image.GetLength(0) + " x " + image.GetLength(1) + ", min " + min
                                      + ", max " + max + ", mean " + (sum / image.Length).ToString("F1", CultureInfo.InvariantCulture));
                    Console.WriteLine("Pixels: [0,0] " + image[0, 0] + ", [1,0] " + image[1, 0] + ", [0,1] " + image[0, 1]
                                      + ", [9,9] " + image[9, 9]);
                }
                finally
                {
                    // This runs even when a setter or the exposure throws, so the camera is
                    // disconnected before the exception reaches Main.
                    camera.Connected = false;
                }
            }
        }
    }
}
