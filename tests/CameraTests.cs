/*
 * xUnit tests of Camera through its public members: identity, sensor description, binning and gain
 * limits, setpoint range, exposure timing, image layout, and what it refuses when disconnected or
 * busy. Expected pixel values follow the formula in the light and dark test, where bins is BinX
 * times BinY and the division truncates. Most tests go through OnConnectedCamera and Expose. The
 * Driver collection makes xUnit run these tests one at a time alongside ProfileTests.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.PHOTOMETRICS;
using Xunit;

namespace Tests
{
    [Collection("Driver")]
    public class CameraTests
    {
        // Runs the body on a connected camera and disconnects it whatever happens.
        private static void OnConnectedCamera(Action<Camera> body)
        {
            using (Camera camera = new Camera())
            {
                // Connecting sits outside the try, so a failed connect skips the disconnect and
                // goes straight to Dispose.
                camera.Connected = true;
                try
                {
                    body(camera);
                }
                finally
                {
                    camera.Connected = false;
                }
            }
        }

        // Exposes the whole sensor at the binning given and returns the image.
        private static int[,] Expose(Camera camera, short bin, double seconds, bool light)
        {
            camera.BinX = bin;
            camera.BinY = bin;
            // These are set after the binning, in binned pixels, to cover the whole sensor: 3072 /
            // 2 = 1536 by 2048 / 2 = 1024.
            camera.NumX = camera.CameraXSize / bin;
            camera.NumY = camera.CameraYSize / bin;
            camera.StartExposure(seconds, light);
            // Waits at most 500 x 10 ms = 5 s, so a stuck exposure fails the next Assert instead
            // of hanging.
            for (int i = 0; i < 500 && !camera.ImageReady; i++)
                Thread.Sleep(10);
            Assert.True(camera.ImageReady, "the image arrives");
            return (int[,])camera.ImageArray;
        }

        [Fact]
        public void ConnectDisconnectAndReconnectExposesAgain()
        {
            using (Camera camera = new Camera())
            {
                // Gain is set once, before connecting, yet both rounds must give 142.
                camera.Gain = 1;
                for (int round = 0; round < 2; round++)
                {
                    camera.Connected = true;
                    Assert.True(camera.Connected);
                    // At bin 2 and 0.2 s, position 3,5 gives 100 + 1 * 200 * 4 * 53 / 1000 = 142
                    // after truncating 42.4.
                    Assert.Equal(142, Expose(camera, 2, 0.2, true)[3, 5]);
                    camera.Connected = false;
                    Assert.False(camera.Connected);
                }
            }
        }

        [Fact]
        public void IdentityAndTheMembersThatRefuse()
        {
            OnConnectedCamera(camera =>
            {
                Assert.Equal("PHOTOMETRICS", camera.Name);
                Assert.Equal("Quantix Photometrics 6303e", camera.Description);
                Assert.Equal("ASCOM DRIVER FOR QUANTIX PHOTOMETRICS 6303e, Version: 1.0", camera.DriverInfo);
                Assert.Equal("1.0", camera.DriverVersion);
                Assert.Equal(2, camera.InterfaceVersion);
                Assert.Empty(camera.SupportedActions);
                Assert.Throws<ActionNotImplementedException>(() => camera.Action("Park", ""));
                Assert.Throws<MethodNotImplementedException>(() => camera.CommandBlind("x", false));
                Assert.Throws<MethodNotImplementedException>(() => camera.CommandString("x", false));
            });
            using (Camera camera = new Camera())
            {
                // While disconnected, CommandBool must throw NotConnectedException rather than a
                // not-implemented error.
                Assert.Throws<NotConnectedException>(() => camera.CommandBool("x", false));
            }
        }

        [Fact]
        public void DescriptionOfTheCamera()
        {
            OnConnectedCamera(camera =>
            {
                Assert.Equal(3072, camera.CameraXSize);
                Assert.Equal(2048, camera.CameraYSize);
                Assert.Equal(4095, camera.MaxADU);
                Assert.Equal("KAF6303e", camera.SensorName);
                // Reading CoolerPower and setting CoolerOn must throw, though the setpoint test
                // shows the setpoint itself works.
                Assert.Throws<PropertyNotImplementedException>(() => camera.CoolerPower);
                Assert.Throws<PropertyNotImplementedException>(() => camera.CoolerOn = false);
                Assert.Throws<MethodNotImplementedException>(() => camera.PulseGuide(GuideDirections.guideNorth, 1));
            });
        }

        [Fact]
        public void BinningAcceptsOneTwoAndFour()
        {
            using (Camera camera = new Camera())
            {
                foreach (short bin in new short[] { 1, 2, 4 })
                {
                    camera.BinX = bin;
                    camera.BinY = bin;
                    Assert.Equal(bin, camera.BinX);
                    Assert.Equal(bin, camera.BinY);
                }
                Assert.Throws<InvalidValueException>(() => camera.BinX = 3);
                Assert.Throws<InvalidValueException>(() => camera.BinY = 3);
                // The refused 3 leaves the last accepted value in place, which is 4 from the loop.
                Assert.Equal(4, camera.BinX);
            }
        }

        [Fact]
        public void GainOneToThreeReachesTheCameraAtTheNextExposure()
        {
            OnConnectedCamera(camera =>
            {
                // Assert.Throws matches the exact type, so the gain setter must throw
                // DriverException itself, not a subclass such as InvalidValueException.
                Assert.Throws<DriverException>(() => camera.Gain = 0);
                Assert.Throws<DriverException>(() => camera.Gain = 4);
                camera.Gain = 1;
                int low = Expose(camera, 4, 0.2, true)[9, 9];
                camera.Gain = 3;
                Assert.Equal(3, camera.Gain);
                int high = Expose(camera, 4, 0.2, true)[9, 9];
                // At bin 4, [9,9] gives 100 + gain * 200 * 16 * 99 / 1000: 416 for gain 1, and
                // 1050 for gain 3 after truncating 950.4.
                Assert.Equal(416, low);
                Assert.Equal(1050, high);
                camera.Gain = 1;
            });
        }

        [Fact]
        public void SetpointWithinRangeIsWrittenAndTheTemperatureRead()
        {
            OnConnectedCamera(camera =>
            {
                camera.SetCCDTemperature = -50;
                Assert.Equal(-50, camera.SetCCDTemperature);
                camera.SetCCDTemperature = 0;
                Assert.Equal(0, camera.SetCCDTemperature);
                Assert.Throws<InvalidValueException>(() => camera.SetCCDTemperature = -50.01);
                Assert.Throws<InvalidValueException>(() => camera.SetCCDTemperature = 0.01);
                camera.SetCCDTemperature = -20;
                Assert.Equal(-20, camera.SetCCDTemperature);

                double first = camera.CCDTemperature;
                Thread.Sleep(300);
                double later = camera.CCDTemperature;
                Assert.InRange(first, -20, 20);
                // With setpoint -20, the reading 300 ms later must be at least 0.5 C below the
                // first and not below -20, so the reported temperature must move toward the
                // setpoint.
                Assert.InRange(later, -20, first - 0.5);
            });
            using (Camera camera = new Camera())
            {
                Assert.Throws<NotConnectedException>(() => camera.SetCCDTemperature = -10);
                Assert.Throws<NotConnectedException>(() => camera.SetCCDTemperature);
                Assert.Throws<NotConnectedException>(() => camera.CCDTemperature);
            }
        }

        [Fact]
        public void LightAndDarkExposuresFillTheImageRowByRow()
        {
            OnConnectedCamera(camera =>
            {
                camera.Gain = 1;
                // The start time is in UTC, also on a machine 5:30 ahead of it.
                string zone = Environment.GetEnvironmentVariable("TZ");
                // ClearCachedData after each change makes .NET reread the local zone; if TZ was
                // unset, zone is null, and setting it back removes the variable again.
                Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
                TimeZoneInfo.ClearCachedData();
                DateTime start = DateTime.UtcNow;
                int[,] light = Expose(camera, 2, 0.2, true);
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
                Assert.Equal(1536, light.GetLength(0));
                Assert.Equal(1024, light.GetLength(1));
                // 100 + gain * ms * bins * (x % 10 + 10 * (y % 10)) / 1000, at x, y = 3, 5 and 5, 3
                Assert.Equal(142, light[3, 5]);
                Assert.Equal(128, light[5, 3]);
                // Here x % 10 = 5 and y % 10 = 3, as at [5,3], so the pattern repeats every 10
                // pixels.
                Assert.Equal(128, light[1535, 1023]);
                Assert.Equal(0.2, camera.LastExposureDuration);
                DateTime started = DateTime.ParseExact(camera.LastExposureStartTime, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                // ParseExact needs exactly yyyy-MM-ddTHH:mm:ss, with no fraction or zone suffix;
                // the window from 1 s before to 2 s after allows for the dropped fraction and the
                // time to start.
                Assert.InRange(started, start.AddSeconds(-1), start.AddSeconds(2));

                int[,] dark = Expose(camera, 2, 0.2, false);
                // No dark pixel may rise above the offset of 100.
                Assert.Equal(100, dark.Cast<int>().Max());
            });
        }

        [Fact]
        public void ExposureStateAndTheCallsItRefuses()
        {
            OnConnectedCamera(camera =>
            {
                Assert.Throws<InvalidValueException>(() => camera.StartExposure(600.1, true));
                Assert.Throws<InvalidValueException>(() => camera.StartExposure(0.09, true));
                Assert.Throws<InvalidValueException>(() => camera.StartExposure(-0.1, false));
                camera.NumX = 3073;
                // NumX 3073 is accepted by the setter and refused only when the exposure starts.
                Assert.Throws<InvalidValueException>(() => camera.StartExposure(1, true));
                camera.NumX = 3072;

                camera.BinX = 1;
                camera.BinY = 1;
                camera.NumY = 2048;
                camera.StartExposure(0.3, true);
                Assert.Equal(CameraStates.cameraExposing, camera.CameraState);
                Assert.False(camera.ImageReady);
                // Written in full because System.InvalidOperationException is also in scope
                // through using System.
                Assert.Throws<ASCOM.InvalidOperationException>(() => camera.ImageArray);
                // Starting again while an exposure runs is refused with InvalidValueException.
                Assert.Throws<InvalidValueException>(() => camera.StartExposure(1, true));
                Thread.Sleep(1000);
                Assert.Equal(CameraStates.cameraIdle, camera.CameraState);
                Assert.True(camera.ImageReady);
                Assert.Equal(3072 * 2048, ((int[,])camera.ImageArrayVariant).Length);

                // A subframe, in binned pixels, starting at the sensor's binned pixel 3, 5.
                camera.Gain = 1;
                camera.BinX = 2;
                camera.BinY = 2;
                camera.StartX = 3;
                camera.StartY = 5;
                camera.NumX = 20;
                camera.NumY = 10;
                camera.StartExposure(0.2, true);
                // A fixed wait is used instead of Expose, which would reset NumX and NumY to the
                // full sensor.
                Thread.Sleep(1000);
                int[,] subframe = (int[,])camera.ImageArray;
                Assert.Equal(20 * 10, subframe.Length);
                Assert.Equal(142, subframe[0, 0]);
                // [0,0] is binned pixel 3,5, so it gives 142 as in the full frame; [19,9] is
                // 22,14, so 2 + 10 * 4 = 42, and 100 + 200 * 4 * 42 / 1000 = 133.
                Assert.Equal(133, subframe[19, 9]);
            });
        }

        [Fact]
        public void AbortedExposureGivesNoImage()
        {
            OnConnectedCamera(camera =>
            {
                camera.StartExposure(0.3, true);
                camera.AbortExposure();
                Thread.Sleep(600);
                // Twice the exposure time has passed, yet an aborted exposure must not become
                // ready.
                Assert.False(camera.ImageReady);
            });
        }
    }
}
