/*
 * Drives a camera through the PVCAM native API behind the PVCam class and presents it to clients
 * as an ASCOM ICameraV2 device. Setting Connected to true initialises PVCAM and opens the single
 * attached camera into the static handle hcam. It then checks the chip name and size, applies
 * clear mode, speed, gain and setpoint, and starts a 10 ms timer. StartExposure validates the
 * subframe, sizes an unmanaged 16-bit buffer, and sets up and starts a one-frame sequence, then
 * marks the static state as exposing. The timer thread polls that sequence under a lock, finishes
 * it once readout completes, and sets the state to idle with the image ready. ImageArray then
 * copies the buffer into a managed array, and setting Connected to false closes the timer, the
 * camera and the buffer.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;

using Microsoft.Win32;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.Forms.MessageBox;

using ASCOM;
using ASCOM.Astrometry;
using ASCOM.Astrometry.AstroUtils;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;

namespace ASCOM.PHOTOMETRICS
{
    //
    // Your driver's DeviceID is ASCOM.PHOTOMETRICS.Camera
    //
    // The Guid attribute sets the CLSID for ASCOM.PHOTOMETRICS.Camera
    // The ClassInterface/None attribute prevents an empty interface called
    // _PHOTOMETRICS from being created and used as the [default] interface
    //
    [Guid("c9800eaf-822c-4302-8a81-f4b98228af55")]
    [ClassInterface(ClassInterfaceType.None)]
    public class Camera : ICameraV2
    {
        /// <summary>
        /// Key under which the trace setting is read and written in the ASCOM Profile, and the ID
        /// used when registering or unregistering the driver.
        /// </summary>
        internal static string driverID = "ASCOM.Photometrics.Camera";
        /// <summary>
        /// Returned by Description and passed to Profile.Register as the display description.
        /// </summary>
        private static string driverDescription = "Quantix Photometrics 6303e";

        /// <summary>
        /// Profile value name for the trace flag. Its default is the string "true", which
        /// Convert.ToBoolean in ReadProfile turns into tracing on when nothing has been stored yet.
        /// </summary>
        internal static string traceStateProfileName = "Trace Level";
        internal static string traceStateDefault = "true";

        /// <summary>
        /// Gain index held between exposures. It is static, so every instance shares it. The Gain
        /// setter keeps it between GainMin and GainMax (1 to 3), and StartExposure sends it to the
        /// camera before each frame.
        /// </summary>
        public static short PVCamGain = 1;

        /// <summary>
        /// Reported by both PixelSizeX and PixelSizeY, so clients see square pixels.
        /// </summary>
        private const double pixelSize = 9d;                    // Pixel size in microns

        // PVCAM parameter ids and values used by this driver
        private const uint PARAM_CHIP_NAME = 218235009;
        private const uint PARAM_SER_SIZE = 100794426;
        private const uint PARAM_PAR_SIZE = 100794425;
        private const uint PARAM_GAIN_INDEX = 16908800;
        private const uint PARAM_SPDTAB_INDEX = 16908801;
        private const uint PARAM_TEMP = 16908813;
        private const uint PARAM_TEMP_SETPOINT = 16908814;
        private const uint PARAM_CLEAR_CYCLES = 100794465;
        private const uint PARAM_CLEAR_MODE = 151126539;
        /// <summary>
        /// ATTR_CURRENT reads a parameter's present value. ATTR_AVAIL asks whether a parameter
        /// exists on this camera, and PVCAM_SetSetpointTemperature uses that before writing the
        /// setpoint.
        /// </summary>
        private const short ATTR_CURRENT = 0;
        private const short ATTR_AVAIL = 8;
        private const short CLEAR_PRE_EXPOSURE = 1;
        private const short OPEN_NEVER = 0;
        private const short OPEN_PRE_EXPOSURE = 1;
        /// <summary>
        /// Abort mode handed to pl_exp_abort by AbortExposure.
        /// </summary>
        private const short CCS_CLEAR_CLOSE_SHTR = 4;
        private const short OPEN_EXCLUSIVE = 0;
        /// <summary>
        /// Status value from pl_exp_check_status that PVCAM_SeqReady treats as a finished frame.
        /// </summary>
        private const short READOUT_COMPLETE = 3;
        private const int NO_ERROR = 0;
        /// <summary>
        /// Capacity given to the StringBuilders that receive the camera name and PVCAM error text.
        /// </summary>
        private const int MESSAGE_BUFFER_LEN = 260;

        // Pointer to the raw 16-bit frame buffer that PVCAM reads the image into.
        public static unsafe ushort* user_data = null;

        /// <summary>
        /// Static trace flag. ReadProfile loads it, the constructor applies it to tl.Enabled, and
        /// WriteProfile stores it back.
        /// </summary>
        internal static bool traceState;

        /// <summary>
        /// Cached connection flag. Every read of IsConnected overwrites it with the result of
        /// pl_cam_check, and the connect and disconnect paths set it explicitly.
        /// </summary>
        private bool connectedState;                            // Camera connected status
        private ASCOM.Utilities.Util utilities;                 // Class used for various utility functions.
        private ASCOM.Astrometry.AstroUtils.AstroUtils astroUtilities; //AstroUtils provides astronomy functions.
        /// <summary>
        /// Byte size of the block behind buffer. AllocateBuffer sets it and FreeBuffer sets it back
        /// to 0.
        /// </summary>
        public uint buffer_size;                                // Size of the _Buffer
        /// <summary>
        /// Start of the unmanaged block from Marshal.AllocCoTaskMem. user_data holds the same
        /// address typed as ushort*, and FreeBuffer releases it.
        /// </summary>
        public IntPtr buffer = new IntPtr(0);                   // Address of raw image buffer IntPtr is useful for pasting byte stream data
        private TraceLogger tl;                                 // Trace logger object
        /// <summary>
        /// Camera handle filled by pl_cam_open and passed to every camera-level PVCam call. Every
        /// close path sets it back to 0. It is static, so the static timer methods can use it.
        /// </summary>
        private static short hcam = 0;                          // Camera handle
        private PVCam Photometrics;                             // A PVCam device

        /// <summary>
        /// Created on each successful connect and closed on disconnect. Its Elapsed handler runs on
        /// a thread-pool thread, not on the caller's thread.
        /// </summary>
        private static System.Timers.Timer _timer;              // Polls the exposure status
        /// <summary>
        /// Serialises _timerElapsed, so two ticks never run DoWork at the same time.
        /// </summary>
        private static readonly object pollLock = new object(); // Lets one poll run at a time

        /// <summary>
        /// Exposure state shared between client calls and the timer thread. StartExposure sets it
        /// to exposing, and DoWork, AbortExposure and disconnect set it back to idle.
        /// </summary>
        private static ASCOM.DeviceInterface.CameraStates CurrentState = ASCOM.DeviceInterface.CameraStates.cameraIdle;

        /// <summary>
        /// Byte count of the last AllocateBuffer request. A new request of the same size reuses the
        /// buffer, and ImageArray takes its pixel count as this value divided by 2.
        /// </summary>
        private uint SaveNumberOfBytes;                         // Needed to see when expected size image frame changes

        /// <summary>
        /// Unbinned CCD width. It starts at a default and is replaced by the serial size read from
        /// the camera at connect. StartExposure uses it as a bound, and CameraXSize reports it.
        /// </summary>
        private static int ccdWidth = 1394;                     // Constants to avoid Using magic numbers
        private static int ccdHeight = 1040;

        /// <summary>
        /// Subframe origin and size in binned pixels. StartExposure multiplies them by BinX and
        /// BinY to build the unbinned region sent to PVCAM.
        /// </summary>
        private int cameraStartX = 0;
        private int cameraStartY = 0;
        private int cameraNumX = 1394;
        private int cameraNumY = 1040;

        /// <summary>
        /// Rebuilt on every ImageArray or ImageArrayVariant read, so a client never receives an
        /// array that a later read will change.
        /// </summary>
        private int[,] cameraImageArray;
        /// <summary>
        /// Set to DateTime.UtcNow just before the sequence is started, and formatted by
        /// LastExposureStartTime.
        /// </summary>
        private static DateTime exposureStart = DateTime.MinValue;
        private static double cameraLastExposureDuration = 0.0;
        /// <summary>
        /// Cleared by StartExposure and set by DoWork once the frame is read out. The image and
        /// last-exposure getters throw until it is true.
        /// </summary>
        private static bool cameraImageReady = false;

        /// <summary>
        /// Binning factors, each limited to 1, 2 or 4 by the BinX and BinY setters.
        /// </summary>
        private static int BinnedX = 1;
        private static int BinnedY = 1;
        /// <summary>
        /// Requested duration in seconds. StartExposure converts it to whole milliseconds for the
        /// sequence.
        /// </summary>
        private static double ThisDuration = 0.0;

        /// <summary>
        /// Text form of the PVCAM version, built during connect for the trace log.
        /// </summary>
        private string pvcam_version_str = "";

        /// <summary>
        /// Last sensor temperature read while idle, in hundredths of a degree. CCDTemperature
        /// returns it while an exposure runs.
        /// </summary>
        private short CurrentTemperature = 0;

        //
        // Constructor - Must be public for COM registration!
        //
        public Camera()
        {

            // Runs before the logger is created, so traceState already holds the stored value when
            // it is applied to tl.Enabled.
            ReadProfile(); // Read device configuration from the ASCOM Profile store

            tl = new TraceLogger("ASCOM_Quantix_Photometrics", "Photometrics");
            tl.Enabled = traceState;

            tl.LogMessage("Camera", "Starting initialisation");

            // The camera is not opened here. Only setting Connected to true touches the hardware.
            connectedState = false; // Initialise connected to false
            utilities = new ASCOM.Utilities.Util(); //Initialise util object
            astroUtilities = new ASCOM.Astrometry.AstroUtils.AstroUtils(); // Initialise astro utilities object
            Photometrics = new PVCam();

            tl.LogMessage("Camera", "Completed initialisation");
        }

        //
        // PUBLIC COM INTERFACE ICameraV2 IMPLEMENTATION
        //

        #region Common properties and methods.

        /// <summary>
        /// Displays the Setup Dialog form.
        /// If the user clicks the OK button to dismiss the form, then
        /// the new settings are saved, otherwise the old values are reloaded.
        /// THIS IS THE ONLY PLACE WHERE SHOWING USER INTERFACE IS ALLOWED!
        /// </summary>
        public void SetupDialog()
        {
            // consider only showing the setup dialog if not connected
            // or call a different dialog if connected
            if (IsConnected)
                System.Windows.Forms.MessageBox.Show("Already connected, just press OK");

            // The using block disposes the form after ShowDialog returns, whichever button closed
            // it.
            using (SetupDialogForm F = new SetupDialogForm())
            {
                DialogResult result = F.ShowDialog();
                if (result == DialogResult.OK)
                {
                    // Saves only the static traceState flag. Any other dialog result leaves the
                    // stored profile as it was.
                    WriteProfile(); // Persist device configuration values to the ASCOM Profile store
                }
            }
        }

        /// <summary>
        /// A fresh empty list is returned on every read, so callers may change it without affecting
        /// the driver.
        /// </summary>
        public ArrayList SupportedActions
        {
            get
            {
                tl.LogMessage("SupportedActions Get", "Returning empty arraylist");
                return new ArrayList();
            }
        }

        public string Action(string actionName, string actionParameters)
        {
            // Every action name is rejected, which matches the empty SupportedActions list.
            throw new ActionNotImplementedException("Action " + actionName + " is not implemented by this driver");
        }

        public void CommandBlind(string command, bool raw)
        {
            // The connection check comes first, so a disconnected client gets
            // NotConnectedException rather than MethodNotImplementedException. The same order is
            // used in CommandBool and CommandString.
            CheckConnected("CommandBlind");
            throw new MethodNotImplementedException("CommandBlind");
        }

        public bool CommandBool(string command, bool raw)
        {
            CheckConnected("CommandBool");
            throw new MethodNotImplementedException("CommandBool");
        }

        public string CommandString(string command, bool raw)
        {
            CheckConnected("CommandString");
            throw new MethodNotImplementedException("CommandString");
        }

        /// <summary>
        /// Releases only the logger and the utility objects. The camera, the timer and the frame
        /// buffer are released by setting Connected to false.
        /// </summary>
        public void Dispose()
        {
            // Clean up the tracelogger and util objects
            tl.Enabled = false;
            tl.Dispose();
            tl = null;
            utilities.Dispose();
            utilities = null;
            astroUtilities.Dispose();
            astroUtilities = null;
        }
        #endregion

        #region Local Photometrics API
        /*
         * PVCAM_GetChipName
         * PVCAM_GetDimension
         * PVCAM_SetGain
         * PVCAM_SetClearMode
         * PVCAM_SetShutterMode
         * PVCAM_SetSetpointTemperature
         * PVCAM_GetSetpointTemperature
         * PVCAM_GetTemperature
         * PVCAM_SetupSeqExp
         * PVCAM_StartSeqExp
         * PVCAM_SeqReady
         * PVCAM_StopSeqExp
         * 
         * Also,
         * FreeBuffer
         * AllocateBuffer
         */

        public unsafe bool PVCAM_GetChipName(string Name, int* ReturnedErrorCode)
        {
            // Reads the chip-name parameter for the open handle into a StringBuilder. The error
            // code is set to NO_ERROR on success, or to PVCAM's last error code otherwise.
            StringBuilder CameraChipName = new StringBuilder();
            bool success = PVCam.pl_get_param(hcam, PARAM_CHIP_NAME, ATTR_CURRENT, CameraChipName);
            if (success)
            {
                *ReturnedErrorCode = NO_ERROR;
            }
            else
            {
                *ReturnedErrorCode = PVCam.pl_error_code();
            }
            Name = CameraChipName.ToString();
            return (success);
        }

        /// <summary>
        /// Reads the serial size, then the parallel size, into locals. The caller's outputs are
        /// written only when both reads succeed, and otherwise only the error code is written.
        /// </summary>
        public unsafe bool PVCAM_GetDimension(ushort* XDim, ushort* YDim, int* ReturnedErrorCode)
        {
            ushort _XDim = 0;
            ushort _YDim = 0;
            bool success = PVCam.pl_get_param(hcam, PARAM_SER_SIZE, ATTR_CURRENT, &_XDim);
            if (success)
            {
                // The parallel read is skipped when the serial read failed, so the error code then
                // reflects the first failure.
                success = PVCam.pl_get_param(hcam, PARAM_PAR_SIZE, ATTR_CURRENT, &_YDim);
            }
            if (success)
            {
                *ReturnedErrorCode = NO_ERROR;
                *XDim = _XDim;
                *YDim = _YDim;
            }
            else
            {
                *ReturnedErrorCode = PVCam.pl_error_code();
            }
            return (success);
        }

        /// <summary>
        /// Passes the address of the argument's local copy to pl_set_param. It returns PVCAM's
        /// result without an error code, so callers only learn whether it failed.
        /// </summary>
        public unsafe bool PVCAM_SetGain(short gain)
        {
            bool success = PVCam.pl_set_param(hcam, PARAM_GAIN_INDEX, &gain);
            return (success);
        }

        /// <summary>
        /// Sets two pre-exposure clear cycles, then the clear mode. The mode is written only when
        /// the cycle count was accepted, and the result is false if either step fails.
        /// </summary>
        public unsafe bool PVCAM_SetClearMode()
        {
            short clearCycles = 2;
            bool success = PVCam.pl_set_param(hcam, PARAM_CLEAR_CYCLES, &clearCycles);
            if (success)
            {
                short clearMode = CLEAR_PRE_EXPOSURE;
                success = PVCam.pl_set_param(hcam, PARAM_CLEAR_MODE, &clearMode);
            }
            return (success);
        }

        /// <summary>
        /// Writes the close delay, then the open delay, then the open mode, and stops at the first
        /// failure, returning false. When enabled is true the shutter opens before each exposure;
        /// otherwise it stays closed for a dark frame.
        /// </summary>
        private bool PVCAM_SetShutterMode(short openDelay, ushort closeDelay, bool enabled)
        {
            bool success = PVCam.pl_shtr_set_close_dly(hcam, 30);
            if (success)
            {
                success = PVCam.pl_shtr_set_open_dly(hcam, 30);
                if (success)
                {
                    short shutter;
                    if (enabled)
                        shutter = OPEN_PRE_EXPOSURE;
                    else
                        shutter = OPEN_NEVER;
                    success = PVCam.pl_shtr_set_open_mode(hcam, shutter);
                    if (success)
                    {
                        return (true);
                    }
                    else return (false);
                }
                else return (false);
            }
            else return (false);
        }

        /// <summary>
        /// Writes the setpoint, in hundredths of a degree, only when the availability query
        /// succeeds and reports a nonzero value. In every other case it returns false with PVCAM's
        /// last error code.
        /// </summary>
        private unsafe bool PVCAM_SetSetpointTemperature(short Temperature, int* ReturnedErrorCode)
        {
            // first check that this is allowed
            byte avail;
            bool success = false;
            if (PVCam.pl_get_param(hcam, PARAM_TEMP_SETPOINT, ATTR_AVAIL, &avail))
            {
                if (avail != 0)
                {
                    success = PVCam.pl_set_param(hcam, PARAM_TEMP_SETPOINT, &Temperature);
                }
            }
            *ReturnedErrorCode = success ? NO_ERROR : PVCam.pl_error_code();
            return success;
        }

        /// <summary>
        /// Writes the raw setpoint in hundredths of a degree straight into the caller's short, and
        /// reports PVCAM's error code on failure.
        /// </summary>
        private unsafe bool PVCAM_GetSetpointTemperature(short* Temperature, int* ReturnedErrorCode)
        {
            bool success = PVCam.pl_get_param(hcam, PARAM_TEMP_SETPOINT, ATTR_CURRENT, Temperature);
            *ReturnedErrorCode = success ? NO_ERROR : PVCam.pl_error_code();
            return (success);
        }

        /// <summary>
        /// Writes the raw sensor temperature in hundredths of a degree into the caller's short.
        /// CCDTemperature divides it by 100.
        /// </summary>
        private unsafe bool PVCAM_GetTemperature(short* Temperature, int* ReturnedErrorCode)
        {
            bool success = PVCam.pl_get_param(hcam, PARAM_TEMP, ATTR_CURRENT, Temperature);
            *ReturnedErrorCode = success ? NO_ERROR : PVCam.pl_error_code();
            return (success);
        }

        /// <summary>
        /// Describes one timed exposure of one region and one frame. S1 and S2, and P1 and P2, are
        /// inclusive unbinned start and end columns and rows, and SB and PB are the bin factors.
        /// PVCAM needs this set up before PVCAM_StartSeqExp can run.
        /// </summary>
        private static unsafe bool PVCAM_SetupSeqExp(uint exposure_time_ms,
                                                UInt16 S1,
                                                UInt16 S2,
                                                UInt16 SB,
                                                UInt16 P1,
                                                UInt16 P2,
                                                UInt16 PB,
                                                int* ReturnedErrorCode)
        {
            // rgn_type is a struct filled field by field on the stack. PVCAM only receives its
            // address for the length of the setup call.
            rgn_type region;
            region.s1 = S1;
            region.s2 = S2;
            region.sbin = SB;
            region.p1 = P1;
            region.p2 = P2;
            region.pbin = PB;
            // Receives the byte count PVCAM expects for the frame. It stays local; StartExposure
            // sizes the buffer from NumX × NumY × 2 instead.
            UInt32 FrameSize = 0;
            bool success = PVCam.pl_exp_setup_seq(hcam,
            1, // to be used with exposure
            1, // reads 1 frame per call
            &region, // &p_region,
            0, // TIMED_MODE, which exp mode to use
            exposure_time_ms, //int exp_time,           // exposure time (in units defined by exp_res)
            &FrameSize); // output of function (*p_frame_size)
            *ReturnedErrorCode = success ? NO_ERROR : PVCam.pl_error_code();
            return (success);

        }

        /// <summary>
        /// Starts acquisition into UserAllocMem. The memory must stay allocated and unchanged until
        /// PVCAM_StopSeqExp is called with the same pointer from DoWork.
        /// </summary>
        private static unsafe bool PVCAM_StartSeqExp(void* UserAllocMem, int* ReturnedErrorCode)
        {
            bool success = PVCam.pl_exp_start_seq(hcam, UserAllocMem);
            *ReturnedErrorCode = success ? NO_ERROR : PVCam.pl_error_code();
            return (success);
        }

        /// <summary>
        /// Returns true only when the status query succeeds and reports READOUT_COMPLETE. A failed
        /// query returns false, so DoWork keeps the state as exposing and polls again on the next
        /// tick.
        /// </summary>
        private static unsafe bool PVCAM_SeqReady(int* ReturnedErrorCode)
        {
            short status = 0;
            uint byteCount = 0;
            bool success = PVCam.pl_exp_check_status(hcam, &status, &byteCount);
            *ReturnedErrorCode = success ? NO_ERROR : PVCam.pl_error_code();
            if (*ReturnedErrorCode != NO_ERROR)
                return false; // don't return !success, because if there was an error then that is not a transitory fault
            return (status == READOUT_COMPLETE);
        }

        /// <summary>
        /// Finishes the sequence on the buffer it was started with. Only after this does DoWork
        /// treat the frame in user_data as final.
        /// </summary>
        private static unsafe bool PVCAM_StopSeqExp(void* UserAllocMem, int* ReturnedErrorCode)
        {
            bool success = PVCam.pl_exp_finish_seq(hcam, UserAllocMem, 0);
            *ReturnedErrorCode = success ? NO_ERROR : PVCam.pl_error_code();
            return (success);
        }

        /// <summary>
        /// Releases the block, then resets every field that describes it, so the pointer and sizes
        /// never outlive the memory.
        /// </summary>
        private unsafe void FreeBuffer()
        {
            //
            //	Deallocate any memory that was allocated by AllocateBuffer
            //
            Marshal.FreeCoTaskMem(buffer);
            buffer = IntPtr.Zero;
            user_data = null;
            buffer_size = 0;
            // A SaveNumberOfBytes of 0 makes the next AllocateBuffer call with a nonzero size
            // allocate again instead of reusing.
            SaveNumberOfBytes = 0;
        }

        /// <summary>
        /// Keeps one frame buffer. It reallocates only when the requested byte count differs from
        /// the previous one; otherwise it leaves both the buffer and its contents untouched.
        /// </summary>
        private unsafe void AllocateBuffer(uint NumberOfBytes)
        {
            // set allocations based on how much memory we need
            if (SaveNumberOfBytes != NumberOfBytes)
            {
                // The old block is freed before the new one is made, so only one frame buffer
                // exists at a time.
                FreeBuffer();
                // The count of 16-bit words used for zeroing. For example, 8 bytes gives 4 words.
                uint numberOfTransfers = (NumberOfBytes / 2);

                try
                {
                    // AllocCoTaskMem takes an int, so the uint size is cast before the call.
                    buffer = Marshal.AllocCoTaskMem((int)NumberOfBytes);
                }
                catch (OutOfMemoryException)
                {
                    buffer = IntPtr.Zero;
                }

                // user_data is the typed view that PVCAM writes into and that ImageArray reads
                // from.
                user_data = (ushort*)buffer.ToPointer();

                // Zeroes the new block one 16-bit word at a time.
                for (int i = 0; i < numberOfTransfers; i++)
                    *(user_data + i) = 0;

                buffer_size = NumberOfBytes;
            }
            // Recorded on both paths, so a later call with the same size takes the reuse branch.
            SaveNumberOfBytes = NumberOfBytes;
            return;
        }

        #endregion

        #region ICamera Implementation

        /// <summary>
        /// Getting asks PVCAM whether the handle is live. Setting to true runs the full
        /// open-and-configure sequence, and setting to false tears everything down.
        /// </summary>
        public unsafe bool Connected
        {
            get
            {
                // IsConnected is read twice here, once for the log and once for the result, and
                // each read queries the camera again.
                tl.LogMessage("Connected Get", IsConnected.ToString());
                return IsConnected;
            }
            set
            {
                tl.LogMessage("Connected Set", value.ToString());
                // Setting the state the camera is already in returns at once, so a repeated
                // connect or disconnect does nothing.
                if (value == IsConnected)
                    return;

                if (value) // Connected set to true -so connect to the device.
                {
                    tl.LogMessage("Connected Set", "Starting connect to camera");
                    // Initialise API for our use
                    if (PVCam.pl_pvcam_init())
                    {
                        // Belt and braces check: Get API Version
                        ushort version;
                        // The version query both checks that PVCAM answers and provides the
                        // version text that is logged.
                        if (PVCam.pl_pvcam_get_ver(&version))
                        {
                            // The version word is split by bit position. For example, 0x0312 gives
                            // 3, then 1, then 2, which is logged as "3.1.2".
                            int pvcam_major = version >> 8; // High byte
                            int pvcam_minor = ((version >> 4) & 0xF); // Middle 4 bits
                            int pvcam_trivial = version & 0xF; // Low 4 bits
                            pvcam_version_str = pvcam_major.ToString() + "." + pvcam_minor.ToString() + "." + pvcam_trivial.ToString();
                            tl.LogMessage("Connected Set", "Initialisation found PVCam version " + pvcam_version_str);

                            // Belt and braces check to make sure proper device attached
                            StringBuilder cameraName = new StringBuilder(MESSAGE_BUFFER_LEN);
                            short totalCameras;
                            // After the camera count is read, the next step accepts only exactly
                            // one camera. Zero cameras, or more than one, take the cam_get_name
                            // failure branch.
                            if (PVCam.pl_cam_get_total(&totalCameras))
                            {
                                tl.LogMessage("Connected Set", "Initialisation found " + totalCameras.ToString() + " camera(s)");
                                // just use the first camera
                                if ((totalCameras == 1) && PVCam.pl_cam_get_name(0, cameraName))
                                {
                                    // hcam is a static field of a class, so it must be pinned
                                    // before its address is given to pl_cam_open.
                                    fixed (short* x = &hcam)
                                    {  
                                        // The camera is opened in exclusive mode. On failure PVCAM
                                        // is uninitialised before the exception, so the next
                                        // connect attempt starts clean.
                                        if (!PVCam.pl_cam_open(cameraName.ToString(), x, OPEN_EXCLUSIVE))
                                        {
                                            tl.LogMessage("Connecting to camera failed", "Connected Set");
                                            // try to clean up
                                            PVCam.pl_pvcam_uninit();
                                            connectedState = false;
                                            throw new DriverException("Connected Set, PVCam failed to connect to camera (cam_open)");
                                        }
                                    }
                                    int ReturnedErrorCode;
                                    // From here on the camera is open. Every failure closes it,
                                    // sets hcam to 0, uninitialises PVCAM, clears connectedState
                                    // and then throws.
                                    if (!PVCAM_GetChipName(Name, &ReturnedErrorCode))
                                    {
                                        StringBuilder errorString = new StringBuilder(MESSAGE_BUFFER_LEN);
                                        PVCam.pl_error_message((short)ReturnedErrorCode, errorString);
                                        tl.LogMessage("getting ccd name failed (" + errorString.ToString() + ")", "Connected Set");
                                        // try to clean up
                                        PVCam.pl_cam_close(hcam);
                                        hcam = 0;
                                        PVCam.pl_pvcam_uninit();
                                        connectedState = false;
                                        throw new DriverException("Connected Set, PVCam failed getting ccd name (" + errorString.ToString() + ")");
                                    }
                                    else
                                    {
                                        // wrong chip?
                                        if (!Name.Equals("PHOTOMETRICS"))
                                        {
                                            tl.LogMessage("failed, wrong chip name (" + Name + ")", "Connected Set");
                                            // try to clean up
                                            PVCam.pl_cam_close(hcam);
                                            hcam = 0;
                                            PVCam.pl_pvcam_uninit();
                                            connectedState = false;
                                            throw new DriverException("Connected Set, failed wrong chip name (" + Name + ")");
                                        }
                                        else tl.LogMessage("ccd name (" + Name + ")", "Connected Set");
                                    }

                                    ushort XDim;
                                    ushort YDim;
                                    // On success the reported size replaces the default CCD size,
                                    // and NumX and NumY are reset to the whole chip at the current
                                    // binning.
                                    if (PVCAM_GetDimension(&XDim, &YDim, &ReturnedErrorCode))
                                    {
                                        ccdWidth = XDim;
                                        // Integer division by the bin factor. For example, 3072
                                        // columns at BinX 2 give cameraNumX 1536.
                                        cameraNumX = XDim / BinnedX;
                                        ccdHeight = YDim;
                                        cameraNumY = YDim / BinnedY;
                                        // Any size other than 3072 × 2048 closes the camera and
                                        // fails the connect.
                                        if ((XDim != 3072) || (YDim != 2048)) // wrong size?
                                        {
                                            StringBuilder errorString = new StringBuilder(MESSAGE_BUFFER_LEN);
                                            PVCam.pl_error_message((short)ReturnedErrorCode, errorString);
                                            tl.LogMessage("ccd dimensions incorrect for an 6303e", "Connected Set");
                                            // try to clean up
                                            PVCam.pl_cam_close(hcam);
                                            hcam = 0;
                                            PVCam.pl_pvcam_uninit();
                                            connectedState = false;
                                            throw new DriverException("Connected Set, failed ccd dimensions incorrect for an 6303e");
                                        }
                                    }
                                    else
                                    {
                                        StringBuilder errorString = new StringBuilder(MESSAGE_BUFFER_LEN);
                                        PVCam.pl_error_message((short)ReturnedErrorCode, errorString);
                                        tl.LogMessage("getting ccd dimensions failed (" + errorString.ToString() + ")", "Connected Set");
                                        // try to clean up
                                        PVCam.pl_cam_close(hcam);
                                        hcam = 0;
                                        PVCam.pl_pvcam_uninit();
                                        connectedState = false;
                                        throw new DriverException("Connected Set, PVCam failed getting ccd dimensions (" + errorString.ToString() + ")");
                                    }

                                    // Set the clear mode to pre-exposure, with 2 clear cycles
                                    tl.LogMessage("Setting ccd clearing mode", "Connected Set");
                                    // Sets two clear cycles before each exposure, as described by
                                    // the comment above.
                                    if (!PVCAM_SetClearMode())
                                    {
                                        tl.LogMessage("Setting ccd clearing mode failed", "Connected Set");
                                        // try to clean up
                                        PVCam.pl_cam_close(hcam);
                                        hcam = 0;
                                        PVCam.pl_pvcam_uninit();
                                        connectedState = false;
                                        throw new DriverException("Connected Set, PVCam failed setting ccd clearing mode");
                                    }

                                    // select first speed
                                    tl.LogMessage("Setting camera speed table", "Connected Set");
                                    // Speed-table index 0 is written from an int local through its
                                    // address.
                                    int speedSelected = 0;
                                    if (!PVCam.pl_set_param(hcam, PARAM_SPDTAB_INDEX, &speedSelected))
                                    {
                                        tl.LogMessage("Setting camera speed table failed", "Connected Set");

                                        // try to clean up
                                        PVCam.pl_cam_close(hcam);
                                        hcam = 0;
                                        PVCam.pl_pvcam_uninit();
                                        connectedState = false;

                                        throw new DriverException("Connected Set, PVCam failed setting camera speed table");
                                    }

                                    // select moderate gain
                                    tl.LogMessage("Setting camera default gain", "Connected Set");
                                    // Gain index 3 is set on the camera here. StartExposure later
                                    // replaces it with PVCamGain before each frame.
                                    if (!PVCAM_SetGain(3))
                                    {
                                        tl.LogMessage("Setting camera gain failed", "Connected Set");
                                        // try to clean up
                                        PVCam.pl_cam_close(hcam);
                                        hcam = 0;
                                        PVCam.pl_pvcam_uninit();
                                        connectedState = false;
                                        throw new DriverException("Connected Set, PVCam failed setting camera gain");
                                    }
                                    // select high set point temperature
                                    tl.LogMessage("Setting camera default setpoint temperature", "Connected Set");
                                    // Writes the raw value -30 through the same availability check
                                    // that the SetCCDTemperature setter uses.
                                    if (!PVCAM_SetSetpointTemperature(-30, &ReturnedErrorCode))
                                    {
                                        tl.LogMessage("Setting camera gain failed", "Connected Set");
                                        // try to clean up
                                        PVCam.pl_cam_close(hcam);
                                        hcam = 0;
                                        PVCam.pl_pvcam_uninit();
                                        connectedState = false;
                                        throw new DriverException("Connected Set, PVCam failed setting camera gain");
                                    }

                                    // start _timer object 
                                    _timer = new System.Timers.Timer();
                                    // The 10 ms timer keeps polling the exposure status for as
                                    // long as it lives; it is created on each connect and closed
                                    // on disconnect.
                                    _timer.Interval = 10;
                                    // Each tick calls _timerElapsed, which takes pollLock and runs
                                    // DoWork. DoWork returns at once unless an exposure is
                                    // running.
                                    _timer.Elapsed += new System.Timers.ElapsedEventHandler(_timerElapsed);
                                    _timer.Enabled = true;

                                }
                                else
                                {
                                    // Reached when there is not exactly one camera or its name
                                    // cannot be read. The camera has not been opened, so only
                                    // PVCAM itself is uninitialised.
                                    tl.LogMessage("Connected Set", "PVCam cam_get_name failed");
                                    PVCam.pl_pvcam_uninit();
                                    connectedState = false;
                                    throw new DriverException("Connect Set, PVCam failed to connect to camera (cam_get_name [" + cameraName + "])");
                                }
                            }
                            else
                            {
                                tl.LogMessage("Connected Set", "PVCam get_total failed");
                                PVCam.pl_pvcam_uninit();
                                connectedState = false;
                                throw new DriverException("Connect Set, PVCam failed to connect to camera (get_total)");
                            }
                        }
                        else
                        {
                            tl.LogMessage("Connected Set", "PVCam get_ver failed");
                            PVCam.pl_pvcam_uninit();
                            connectedState = false;
                            throw new DriverException("Connect Set, PVCam failed to connect to camera (get_ver)");
                        }
                        // Only this path sets connectedState to true. Every earlier failure has
                        // already thrown.
                        tl.LogMessage("Connected Set", "Connected");
                        connectedState = true;
                        return;
                    }
                    // Reached only when pl_pvcam_init fails, so nothing needs to be cleaned up
                    // before the exception.
                    connectedState = false;
                    throw new DriverException("Connect Set, PVCam failed to connect to camera (init)");
                }

                // if we're here, Connected is being set false
                _timer.Close();
                if (CurrentState == ASCOM.DeviceInterface.CameraStates.cameraExposing)
                {
                    // cancel any current exposure.
                    StopExposure();
                    // An exposure that is still running has its sequence uninitialised and its
                    // state reset before the camera is closed, so PVCAM is not left holding the
                    // frame buffer.
                    if (!PVCam.pl_exp_uninit_seq()) // uninitialise exposure sequence
                    {
                        throw new DriverException("Connected Set, PVCam failed in uninit_seq");
                    }
                    CurrentState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
                }
                // close the camera
                PVCam.pl_cam_close(hcam);
                hcam = 0;
                bool success = PVCam.pl_pvcam_uninit();
                FreeBuffer();
                // A failed uninit still marks the driver as disconnected, then reports the
                // failure.
                if (!success)
                {
                    tl.LogMessage("Connected Set", "Disconnect failed");
                    connectedState = false;
                    throw new ASCOM.DriverException("Disconnect failed");
                }
                else
                {
                    connectedState = false;
                    tl.LogMessage("Connected Set", "Disconnected");
                }
            }
        }

        public string Description
        {
            get
            {
                // Fixed text, not read from the camera.
                tl.LogMessage("Description Get", driverDescription);
                return driverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                // Only the major and minor parts of the assembly version are used, formatted with
                // the invariant culture, so build and revision numbers never appear.
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverInfo = "ASCOM DRIVER FOR QUANTIX PHOTOMETRICS 6303e, Version: " + String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                tl.LogMessage("DriverInfo Get", driverInfo);
                return driverInfo;
            }
        }

        public string DriverVersion
        {
            get
            {
                // Uses the same Major.Minor format as DriverInfo, without the descriptive prefix.
                Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                string driverVersion = String.Format(CultureInfo.InvariantCulture, "{0}.{1}", version.Major, version.Minor);
                tl.LogMessage("DriverVersion Get", driverVersion);
                return driverVersion;
            }
        }

        public short InterfaceVersion
        {
            // set by the driver wizard
            get
            {
                tl.LogMessage("InterfaceVersion Get", "2");
                // Always returns 2, the ICameraV2 interface level.
                return Convert.ToInt16("2");
            }
        }

        public string Name
        {
            get
            {
                // A fixed short name, not the chip name read from the camera.
                string name = "PHOTOMETRICS";//Short driver name
                tl.LogMessage("Name Get", name);
                return name;
            }
        }

        #region Private properties and methods
        // here are some useful properties and methods that can be used as required
        // to help with driver development

        #region ASCOM Registration

        // Register or unregister driver for ASCOM. This is harmless if already
        // registered or unregistered. 
        //
        /// <summary>
        /// Register or unregister the driver with the ASCOM Platform.
        /// This is harmless if the driver is already registered/unregistered.
        /// </summary>
        /// <param name="bRegister">If <c>true</c>, registers the driver, otherwise unregisters it.</param>
        private static void RegUnregASCOM(bool bRegister)
        {
            // Opens the ASCOM Profile for the Camera device type and registers or unregisters
            // driverID. The Profile object is disposed when the using block ends.
            using (var P = new ASCOM.Utilities.Profile())
            {
                P.DeviceType = "Camera";
                if (bRegister)
                {
                    P.Register(driverID, driverDescription);
                }
                else
                {
                    P.Unregister(driverID);
                }
            }
        }

        /// <summary>
        /// Runs when the assembly is registered for COM, which adds the driver to the ASCOM
        /// Profile. The Type argument is not used.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM(Type t)
        {
            RegUnregASCOM(true);
        }

        /// <summary>
        /// Runs when the assembly is unregistered for COM, which removes the driver from the ASCOM
        /// Profile.
        /// </summary>
        [ComUnregisterFunction]
        public static void UnregisterASCOM(Type t)
        {
            RegUnregASCOM(false);
        }

        #endregion

        /// <summary>
        /// Returns true if there is a valid connection to the driver hardware
        /// </summary>
        private bool IsConnected
        {
            get
            {
                // Asks PVCAM on every read whether the current handle is valid, and caches the
                // answer in connectedState. When hcam is 0 after a disconnect, this is a query on
                // handle 0.
                connectedState = PVCam.pl_cam_check(hcam);
                return connectedState;
            }
        }

        /// <summary>
        /// Use this function to throw an exception if we aren't connected to the hardware
        /// </summary>
        /// <param name="message"></param>
        private void CheckConnected(string message)
        {
            // Shared guard for members that need an open camera. The message names the member in
            // the NotConnectedException.
            if (!IsConnected)
            {
                throw new NotConnectedException(message);
            }
        }

        /// <summary>
        /// Read the device configuration from the ASCOM Profile store
        /// </summary>
        internal void ReadProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Camera";
                // When no value is stored, the default string "true" is returned.
                // Convert.ToBoolean throws for text that is neither true nor false.
                traceState = Convert.ToBoolean(driverProfile.GetValue(driverID, traceStateProfileName, string.Empty, traceStateDefault));
            }
        }

        /// <summary>
        /// Write the device configuration to the  ASCOM  Profile store
        /// </summary>
        internal void WriteProfile()
        {
            using (Profile driverProfile = new Profile())
            {
                driverProfile.DeviceType = "Camera";
                // Stores the flag as bool.ToString text, which ReadProfile can read back with
                // Convert.ToBoolean.
                driverProfile.WriteValue(driverID, traceStateProfileName, traceState.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Aborts the running sequence with the clear-and-close-shutter mode, sets the state to
        /// idle and uninitialises the sequence. cameraImageReady stays false as StartExposure left
        /// it, so the aborted frame never becomes readable.
        /// </summary>
        public void AbortExposure()
        {
            tl.LogMessage("AbortExposure", "Aborting");
            PVCam.pl_exp_abort(hcam, CCS_CLEAR_CLOSE_SHTR);
            CurrentState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
            PVCam.pl_exp_uninit_seq(); // uninitialise exposure sequence
        }

        public short BayerOffsetX
        {
            get
            {
                tl.LogMessage("BayerOffsetX Get Get", "Not implemented");
                // X and Y both throw, because SensorType reports a monochrome sensor.
                throw new ASCOM.PropertyNotImplementedException("BayerOffsetX", false);
            }
        }

        public short BayerOffsetY
        {
            get
            {
                tl.LogMessage("BayerOffsetY Get Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("BayerOffsetY", true);
            }
        }

        /// <summary>
        /// Accepts only 1, 2 or 4, the same top value as MaxBinX. Changing it leaves NumX and
        /// StartX unchanged. Those stay in binned pixels, and StartExposure multiplies them by the
        /// new factor.
        /// </summary>
        public short BinX
        {
            get
            {
                tl.LogMessage("BinX Get", BinnedX.ToString());
                return (short)BinnedX;
            }
            set
            {
                tl.LogMessage("BinX Set", value.ToString());
                if ((value != 1) && (value != 2) && (value != 4))
                    throw new InvalidValueException("BinX", value.ToString(), ("1,2,4"));
                BinnedX = value;
            }
        }

        /// <summary>
        /// Same rules as BinX, applied to rows. X and Y may differ, as CanAsymmetricBin reports.
        /// </summary>
        public short BinY
        {
            get
            {
                tl.LogMessage("BinY Get", BinnedY.ToString());
                return (short)BinnedY;
            }
            set
            {
                tl.LogMessage("BinY Set", value.ToString());
                if ((value != 1) && (value != 2) && (value != 4))
                    throw new InvalidValueException("BinY", value.ToString(), ("1,2,4"));
                BinnedY = value;
            }
        }

        /// <summary>
        /// Returns degrees Celsius from raw hundredths. For example, a raw value of -2512 gives
        /// -25.12. The Connected check throws NotConnectedException when the camera is not open.
        /// </summary>
        public unsafe double CCDTemperature
        {
            get
            {
                int ReturnedErrorCode;
                short Temperature = 0;
                if (Connected)
                {
                    tl.LogMessage("CCDTemperature Get", Temperature.ToString());
                    if (CurrentState == ASCOM.DeviceInterface.CameraStates.cameraIdle)
                    {
                        // A failed read while idle throws InvalidValueException. The cached value
                        // is updated only after a successful read.
                        if (!PVCAM_GetTemperature(&Temperature, &ReturnedErrorCode))
                        {
                            throw new ASCOM.InvalidValueException("CCDTemperature, not available");
                        }
                        CurrentTemperature = Temperature;
                    }
                    else // only try reading the temperature when the camera isn't exposing; it may not be thread safe
                    {
                        Temperature = CurrentTemperature;
                    }
                    // Dividing by 100.0 promotes the short to double, so the hundredths are kept.
                    return (Temperature / 100.0);
                }
                else
                {
                    throw new ASCOM.NotConnectedException("CCDTemperature");
                }
            }
        }

        public ASCOM.DeviceInterface.CameraStates CameraState
        {
            get
            {
                tl.LogMessage("CameraState Get", (ASCOM.DeviceInterface.CameraStates.cameraIdle).ToString());
                // Returns the shared static state, which the timer thread can change to idle
                // between two reads.
                return (CurrentState);
            }
        }

        public int CameraXSize
        {
            get
            {
                tl.LogMessage("CameraXSize Get", ccdWidth.ToString());
                // The unbinned chip width, not NumX.
                return ccdWidth;
            }
        }

        public int CameraYSize
        {
            get
            {
                tl.LogMessage("CameraYSize Get", ccdHeight.ToString());
                return ccdHeight;
            }
        }

        /// <summary>
        /// Reports false although AbortExposure is implemented. Clients that follow this flag will
        /// not call it.
        /// </summary>
        public bool CanAbortExposure
        {
            get
            {
                tl.LogMessage("CanAbortExposure Get", false.ToString());
                return (false);
            }
        }

        public bool CanAsymmetricBin
        {
            get
            {
                tl.LogMessage("CanAsymmetricBin Get", true.ToString());
                // True because BinX and BinY are set and checked independently.
                return (true);
            }
        }

        public bool CanFastReadout
        {
            get
            {
                tl.LogMessage("CanFastReadout Get", false.ToString());
                return (false);
            }
        }

        public bool CanGetCoolerPower
        {
            get
            {
                tl.LogMessage("CanGetCoolerPower Get", false.ToString());
                return (false);
            }
        }

        public bool CanPulseGuide
        {
            get
            {
                tl.LogMessage("CanPulseGuide Get", false.ToString());
                return (false);
            }
        }

        public bool CanSetCCDTemperature
        {
            get
            {
                tl.LogMessage("CanSetCCDTemperature Get", true.ToString());
                // True; the setpoint is written through the SetCCDTemperature setter.
                return (true);
            }
        }

        public bool CanStopExposure
        {
            get
            {
                tl.LogMessage("CanStopExposure Get", false.ToString());
                // False; StopExposure does not end an exposure.
                return (false);
            }
        }

        public bool CoolerOn
        {
            get
            {
                tl.LogMessage("CoolerOn Get", "true");
                // Always reports the cooler as on. The setter throws, so clients cannot turn it
                // off through this driver.
                return (true);
            }
            set
            {
                tl.LogMessage("CoolerOn Set", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("CoolerOn", true);
            }
        }

        public double CoolerPower
        {
            get
            {
                tl.LogMessage("CoolerPower Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("CoolerPower", false);
            }
        }

        public double ElectronsPerADU
        {
            get
            {
                tl.LogMessage("ElectronsPerADU Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ElectronsPerADU", false);
            }
        }

        public double ExposureMax
        {
            get
            {
                tl.LogMessage("ExposureMax Get", "600.0");
                // Upper limit in seconds, checked by StartExposure for both light and dark frames.
                return (600.0);
            }
        }

        public double ExposureMin
        {
            get
            {
                tl.LogMessage("ExposureMin Get", "0.1");
                // Lower limit in seconds for light frames. Dark frames may go down to 0.0.
                return (0.1);
            }
        }

        public double ExposureResolution
        {
            get
            {
                tl.LogMessage("ExposureResolution Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ExposureResolution", false);
            }
        }

        public bool FastReadout
        {
            get
            {
                tl.LogMessage("FastReadout Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("FastReadout", false);
            }
            set
            {
                tl.LogMessage("FastReadout Set", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("FastReadout", true);
            }
        }

        public double FullWellCapacity
        {
            get
            {
                tl.LogMessage("FullWellCapacity Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("FullWellCapacity", false);
            }
        }

        public short Gain
        {
            get
            {
                tl.LogMessage("Gain Get", "Getting gain");
                // Returns the stored index, which the camera only receives at the next
                // StartExposure.
                return PVCamGain;
            }
            set
            {
                tl.LogMessage("Gain Set", "Setting gain");
                // Valid values are 1 to 3, taken from GainMin and GainMax. Anything else throws
                // and leaves the stored gain unchanged.
                if ((value >= this.GainMin) && (value <= this.GainMax))
                {
                    PVCamGain = value;
                }
                else
                {
                    throw new ASCOM.DriverException("Gain Set, failed value out of range");
                }
            }
        }

        public short GainMax
        {
            get
            {
                tl.LogMessage("GainMax Get", "3");
                return 3;
            }
        }

        public short GainMin
        {
            get
            {
                tl.LogMessage("GainMin Get", "1");
                return 1;
            }
        }

        public ArrayList Gains
        {
            get
            {
                tl.LogMessage("Gains Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("Gains", true);
            }
        }

        public bool HasShutter
        {
            get
            {
                tl.LogMessage("HasShutter Get", true.ToString());
                // True; StartExposure opens or keeps closed the shutter according to the Light
                // argument.
                return (true);
            }
        }

        public double HeatSinkTemperature
        {
            get
            {
                tl.LogMessage("HeatSinkTemperature Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("HeatSinkTemperature", false);
            }
        }

        public unsafe object ImageArray
        {
            get
            {
                // Throws until DoWork has marked a frame as read out. StartExposure clears the
                // flag again, so the array cannot be read while a new exposure runs.
                if (!cameraImageReady)
                {
                    tl.LogMessage("ImageArray Get", "Throwing InvalidOperationException because of a call to ImageArray before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to ImageArray before the first image has been taken!");
                }
                tl.LogMessage("ImageArray Get", "transfering image data");
                // transfer images pixilwise into an array that can  be transfered
                tl.LogMessage("ImageArrayVariant Get", "transfering image data");
                int tx = 0;
                int ty = 0;
                // Sized from the current NumX and NumY. The loop count comes from the last buffer
                // size, so both must match the values StartExposure used.
                cameraImageArray = new int[cameraNumX, cameraNumY];
                ushort* pFrame1 = user_data;
                // Copies the frame row by row into [x, y]: x advances fastest and wraps at NumX.
                // For example, with NumX = 3, words 0, 1 and 2 fill row 0, and word 3 goes to [0,
                // 1].
                for (int j = 0; j < (SaveNumberOfBytes / 2); j++, pFrame1++)
                {
                    cameraImageArray[tx, ty] = *pFrame1;
                    tx++;
                    if (tx == cameraNumX)
                    {
                        tx = 0;
                        ty++;
                    }
                }
                return cameraImageArray;
            }
        }

        public unsafe object ImageArrayVariant
        {

            get 
            {
                // Same readiness rule as ImageArray.
                if (!cameraImageReady)
                {
                    tl.LogMessage("ImageArrayVariant Get", "Throwing InvalidOperationException because of a call to ImageArrayVariant before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to ImageArrayVariant before the first image has been taken!");
                }
                tl.LogMessage("ImageArrayVariant Get", "transfering image data");

                // Builds exactly the same int array as ImageArray, with the same row-by-row walk
                // over user_data.
                int tx = 0;
                int ty = 0;
                cameraImageArray = new int[cameraNumX, cameraNumY];
                ushort* pFrame1 = user_data;
                for (int j = 0; j < (SaveNumberOfBytes / 2); j++, pFrame1++)
                {
                    cameraImageArray[tx, ty] = *pFrame1;
                    tx++;
                    if (tx == cameraNumX)
                    {
                        tx = 0;
                        ty++;
                    }
                }
                return cameraImageArray;
            }
        }
        public bool ImageReady
        {
            get
            {
                // Set only by DoWork on the timer thread, so polling this property is how a client
                // learns the frame is done.
                tl.LogMessage("ImageReady Get", cameraImageReady.ToString());
                return cameraImageReady;
            }
        }

        public bool IsPulseGuiding
        {
            get
            {
                tl.LogMessage("IsPulseGuiding Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("IsPulseGuiding", false);
            }
        }

        public double LastExposureDuration
        {
            get
            {
                // The duration is recorded when the sequence is set up, but it can only be read
                // once a frame has completed.
                if (!cameraImageReady)
                {
                    tl.LogMessage("LastExposureDuration Get", "Throwing InvalidOperationException because of a call to LastExposureDuration before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to LastExposureDuration before the first image has been taken!");
                }
                tl.LogMessage("LastExposureDuration Get", cameraLastExposureDuration.ToString());
                return cameraLastExposureDuration;
            }
        }

        public string LastExposureStartTime
        {
            get
            {
                // Readable only after a completed frame, like the other last-exposure values.
                if (!cameraImageReady)
                {
                    tl.LogMessage("LastExposureStartTime Get", "Throwing InvalidOperationException because of a call to LastExposureStartTime before the first image has been taken!");
                    throw new ASCOM.InvalidOperationException("Call to LastExposureStartTime before the first image has been taken!");
                }
                // UTC from DateTime.UtcNow, formatted without a time zone.
                string exposureStartString = exposureStart.ToString("yyyy-MM-ddTHH:mm:ss");
                tl.LogMessage("LastExposureStartTime Get", exposureStartString);
                return exposureStartString;
            }
        }

        public int MaxADU
        {
            get
            {
                tl.LogMessage("MaxADU Get", "4095");
                // 4095 is 2^12 − 1, the top of a 12-bit range.
                return (4095);
            }
        }

        public short MaxBinX
        {
            get
            {
                // Matches the largest factor that the BinX setter accepts.
                tl.LogMessage("MaxBinX Get", "4");
                return (4);
            }
        }

        public short MaxBinY
        {
            get
            {
                tl.LogMessage("MaxBinY Get", "4");
                return (4);
            }
        }

        public int NumX
        {
            get
            {
                tl.LogMessage("NumX Get", cameraNumX.ToString());
                return cameraNumX;
            }
            set
            {
                // Stored without validation. StartExposure compares it with the CCD width before
                // use, and a connect resets it to the full width at the current binning.
                cameraNumX = value;
                tl.LogMessage("NumX set", value.ToString());
            }
        }

        public int NumY
        {
            get
            {
                tl.LogMessage("NumY Get", cameraNumY.ToString());
                return cameraNumY;
            }
            set
            {
                // Stored without validation, like NumX. StartExposure checks it against the CCD
                // height.
                cameraNumY = value;
                tl.LogMessage("NumY set", value.ToString());
            }
        }

        public short PercentCompleted
        {
            get
            {
                tl.LogMessage("PercentCompleted Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("PercentCompleted", false);
            }
        }

        public double PixelSizeX
        {
            get
            {
                tl.LogMessage("PixelSizeX Get", pixelSize.ToString());
                // The fixed pixel size in microns; it is not scaled by binning.
                return pixelSize;
            }
        }

        public double PixelSizeY
        {
            get
            {
                tl.LogMessage("PixelSizeY Get", pixelSize.ToString());
                return pixelSize;
            }
        }

        public void PulseGuide(GuideDirections Direction, int Duration)
        {
            tl.LogMessage("PulseGuide", "Not implemented");
            throw new ASCOM.MethodNotImplementedException("PulseGuide");
        }

        public short ReadoutMode
        {
            get
            {
                tl.LogMessage("ReadoutMode Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ReadoutMode", false);
            }
            set
            {
                tl.LogMessage("ReadoutMode Set", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ReadoutMode", true);
            }
        }

        public ArrayList ReadoutModes
        {
            get
            {
                tl.LogMessage("ReadoutModes Get", "Not implemented");
                throw new ASCOM.PropertyNotImplementedException("ReadoutModes", false);
            }
        }

        public string SensorName
        {
            get
            {
                // A fixed string, not read from the camera.
                return ("KAF6303e");
            }
        }

        public ASCOM.DeviceInterface.SensorType SensorType
        {
            get
            {
                // Always monochrome; this is also why BayerOffsetX and BayerOffsetY throw.
                return (ASCOM.DeviceInterface.SensorType.Monochrome);
            }
        }

        /// <summary>
        /// Reads and writes the cooler setpoint in degrees Celsius. The camera stores it in
        /// hundredths of a degree, so values are multiplied or divided by 100.
        /// </summary>
        public unsafe double SetCCDTemperature
        {
            get
            {
                short Setpoint;
                int ReturnedErrorCode;
                if (Connected)
                {
                    // The raw setpoint is divided by 100. For example, -3000 is returned as -30.0.
                    if (PVCAM_GetSetpointTemperature(&Setpoint, &ReturnedErrorCode))
                    {
                        tl.LogMessage("SetCCDTemperature Get", Setpoint.ToString());
                        return (Setpoint / 100.0);
                    }
                    else {
                        throw new DriverException("SetCCDTemperature Get, PVCam failed to get temperature setpoint");
                    }
                }
                else
                {
                    throw new ASCOM.NotConnectedException("SetCCDTemperature Get");
                }
            }
            set
            {
                int ReturnedErrorCode;
                // convert to integer
                short newTemperature = (short)(System.Math.Truncate(value * 100.0));
                if (Connected)
                {
                    // check it's in bounds
                    if ((newTemperature < -5000) || (newTemperature > 0))
                    {
                        throw new InvalidValueException("SetCCDTemperature Set, setpoint out of range (-50 to 0C)");
                    }

                    // write to device
                    if (PVCAM_SetSetpointTemperature(newTemperature, &ReturnedErrorCode))
                    {
                        tl.LogMessage("SetCCDTemperature Set", newTemperature.ToString());
                    }
                    else
                    {
                        throw new DriverException("SetCCDTemperature Set, PVCam failed to set temperature setpoint");
                    }
                }
                else
                {
                    throw new ASCOM.NotConnectedException("SetCCDTemperature Set");
                }
            }
            
        }

        /// <summary>
        /// Works only while the state is exposing. It reads the shared static state and the
        /// user_data pointer, so it needs no instance.
        /// </summary>
        public static unsafe void DoWork()
        {
            if (CurrentState != ASCOM.DeviceInterface.CameraStates.cameraExposing)
                return;// nothing to do

            // check running
            int ReturnedErrorCode;
            // Runs on the timer thread every 10 ms, one poll at a time; the state flips to idle and
            // the image is marked ready only after the sequence is finished and the buffer released
            // by PVCAM.
            if (PVCAM_SeqReady(&ReturnedErrorCode))
            {
                //  get image
                PVCAM_StopSeqExp(user_data, &ReturnedErrorCode);
                // The sequence is uninitialised before the state changes, so a client that sees
                // idle can start the next exposure straight away.
                PVCam.pl_exp_uninit_seq(); // uninitialise exposure sequence

                CurrentState = ASCOM.DeviceInterface.CameraStates.cameraIdle;
                // Set last, after the state, so ImageReady becomes true only when the buffer is
                // final.
                cameraImageReady = true;
            }
        }

        /// <summary>
        /// The lock stops ticks that overlap from finishing the same sequence twice.
        /// </summary>
        private static void _timerElapsed(object sender, ElapsedEventArgs e)
        {
            lock (pollLock)
            {
                DoWork();
            }
        }

        /// <summary>
        /// Order of steps: check the state and settings, set the shutter, size the buffer, apply
        /// the gain, clear the ready flag, then init, set up and start the sequence. The state
        /// becomes exposing only if every step succeeds.
        /// </summary>
        public unsafe void StartExposure(double Duration, bool Light)
        {
            // A second StartExposure while one is running is rejected before anything on the
            // camera changes.
            if (CurrentState == ASCOM.DeviceInterface.CameraStates.cameraExposing)
            {
                throw new ASCOM.InvalidValueException("StartExposure, already aquiring an image");
            }
            // check settings
            if (cameraNumX > ccdWidth)
            {
                throw new InvalidValueException("StartExposure", cameraNumX.ToString(), ccdWidth.ToString());
            }
            if (cameraNumY > ccdHeight)
            {
                throw new ASCOM.InvalidValueException("StartExposure", cameraNumY.ToString(), ccdHeight.ToString());
            }
            if (cameraStartX > ccdWidth)
            {
                throw new ASCOM.InvalidValueException("StartExposure", cameraStartX.ToString(), ccdWidth.ToString());
            }
            if (cameraStartY > ccdHeight)
            {
                throw new ASCOM.InvalidValueException("StartExposure", cameraStartY.ToString(), ccdHeight.ToString());
            }
            // The upper limit applies to both frame types. Light frames must be at least 0.1 s,
            // and dark frames may be 0.0 s.
            if (Duration > ExposureMax)
            {
                throw new ASCOM.InvalidValueException("StartExposure", Duration.ToString(), ExposureMax.ToString() + " downwards");
            }
            if (Light)
            {
                if (Duration < ExposureMin)
                {
                    throw new ASCOM.InvalidValueException("StartExposure", Duration.ToString(), ExposureMin.ToString() + " upwards");
                }
                // open the shutter for the exposure
                if (!PVCAM_SetShutterMode(15,30,true))
                {
                    throw new DriverException("StartExposure, PVCam failed in SetShutterMode");
                }
            }
            else
            {
                if (Duration < 0.0)
                {
                    throw new ASCOM.InvalidValueException("StartExposure", Duration.ToString(), "0.0 upwards");
                }
                // keep the shutter closed
                if (!PVCAM_SetShutterMode(0, 0, false))
                {
                    throw new DriverException("StartExposure, PVCam failed in SetShutterMode");
                }
            }
            // allocate memory for the frame 
            // NumX and NumY are in binned pixels, so they give the store array dimensions
            uint FrameNumberOfBytes = (uint)(cameraNumX * cameraNumY * 2);
            // For example, NumX 1536 by NumY 1024 needs 3,145,728 bytes. A later frame of the same
            // size reuses the buffer without clearing it.
            AllocateBuffer(FrameNumberOfBytes);

            // Set the camera gain every time
            if (!PVCAM_SetGain(PVCamGain))
            {
                throw new DriverException("StartExposure, PVCAM_SetGain failed");
            }

            ThisDuration = Duration;
            // Cleared before the sequence starts, so the image getters throw from here until
            // DoWork finishes the new frame.
            cameraImageReady = false;
            // The sequence must be initialised before setup. Each failure after this point
            // uninitialises it again before throwing.
            if (!PVCam.pl_exp_init_seq())
            {
                throw new DriverException("StartExposure, PVCam failed in init_seq");
            }
            int ReturnedErrorCode;
            // The exposure time is passed in milliseconds, truncated; 2.5 s becomes 2500. The
            // region is the subframe StartX, StartY, NumX, NumY, in binned pixels, with the chosen
            // binning.
            if (PVCAM_SetupSeqExp((uint)(System.Math.Truncate(ThisDuration * 1000.0)),
                                (UInt16)(cameraStartX * BinnedX),
                                (UInt16)((cameraStartX + cameraNumX) * BinnedX - 1),
                                (UInt16)(BinnedX),
            //s1, s2, sbin, p1, p2, pbin
                                (UInt16)(cameraStartY * BinnedY),
                                (UInt16)((cameraStartY + cameraNumY) * BinnedY - 1),
                                (UInt16)(BinnedY),
                                &ReturnedErrorCode))
            {
                // Duration and start time are recorded just before acquisition starts, so they
                // describe this frame even if the start then fails.
                cameraLastExposureDuration = ThisDuration;
                exposureStart = DateTime.UtcNow;
                if (!PVCAM_StartSeqExp(user_data, &ReturnedErrorCode))
                {
                    StringBuilder errorString = new StringBuilder(MESSAGE_BUFFER_LEN);
                    PVCam.pl_error_message((short)ReturnedErrorCode, errorString);
                    PVCam.pl_exp_uninit_seq(); // uninitialise exposure sequence
                    throw new DriverException("StartExposure (StartSeqExp), " + errorString.ToString());
                }
                // Exposing is set only after the start succeeds, so the timer polls only sequences
                // that are actually running.
                CurrentState = ASCOM.DeviceInterface.CameraStates.cameraExposing;
            }
            else
            {
                PVCam.pl_exp_uninit_seq(); // uninitialise exposure sequence
                throw new DriverException("StartExposure, PVCam failed in exp_setup_seq");
            }
            // Logged only on success; every failure has already thrown.
            tl.LogMessage("StartExposure", Duration.ToString() + " " + Light.ToString());
        }

        public int StartX
        {
            get
            {
                tl.LogMessage("StartX Get", cameraStartX.ToString());
                return cameraStartX;
            }
            set
            {
                // In binned pixels. StartExposure multiplies it by BinX to get the first unbinned
                // column.
                cameraStartX = value;
                tl.LogMessage("StartX Set", value.ToString());
            }
        }

        public int StartY
        {
            get
            {
                tl.LogMessage("StartY Get", cameraStartY.ToString());
                return cameraStartY;
            }
            set
            {
                // In binned pixels. StartExposure multiplies it by BinY to get the first unbinned
                // row.
                cameraStartY = value;
                tl.LogMessage("StartY set", value.ToString());
            }
        }

        /// <summary>
        /// Writes a log line saying whether an exposure is running and leaves the camera and
        /// CurrentState unchanged. CanStopExposure reports false to match.
        /// </summary>
        public void StopExposure()
        {
            if (CurrentState == ASCOM.DeviceInterface.CameraStates.cameraExposing)
            {
                tl.LogMessage("StopExposure", "Stopping Exposure");
            }
            else
            {
                tl.LogMessage("StopExposure", "No Exposure to Stop");
            }
        }

        #endregion
    }
}
