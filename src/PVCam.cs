/*
 * Declares the native PVCAM calls the driver makes and the region struct its sequence setup takes,
 * with no wrapping of their results. Pointer parameters need an unsafe caller and a pinned or
 * stack address, and text comes back through a StringBuilder that the caller sizes. A false result
 * says only that a call failed; pl_error_code and pl_error_message give the reason. An exposure
 * runs through init_seq, then setup_seq with the regions and exposure time to learn the frame
 * size, then start_seq into a buffer of that size and check_status polling, and ends with
 * finish_seq or abort and uninit_seq.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ASCOM.PHOTOMETRICS
{
    // A readout region of the sensor, in the form PVCAM takes it: serial (s) and parallel (p)
    // first and last pixel and the binning along each.
    [StructLayout(LayoutKind.Sequential)]
    public struct rgn_type
    {
        /// <summary>
        /// The range s1 to s2 is inclusive, so a full 3072-pixel row runs 0 to 3071 and gives 1536
        /// pixels at sbin 2; the six fields must keep this order to match the native layout.
        /// </summary>
        public ushort s1;
        public ushort s2;
        public ushort sbin;
        public ushort p1;
        public ushort p2;
        public ushort pbin;
    }

    //
    // Binding to Photometrics' PVCAM library: the entry points this driver calls. Each returns
    // PVCAM's 16-bit rs_bool; camera handles are 16-bit and parameter ids 32-bit.
    //
    public class PVCam
    {
        /// <summary>
        /// The library is bound at the first call, so a missing library shows up then as
        /// DllNotFoundException, not when the class loads.
        /// </summary>
        private const string PVCamLibrary = "Pvcam32.dll";

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_pvcam_init();

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_pvcam_uninit();

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_pvcam_get_ver(ushort* version);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_cam_get_total(short* totalCameras);

        /// <summary>
        /// The StringBuilder needs enough capacity before the call; the ANSI name is copied back
        /// into it.
        /// </summary>
        [DllImport(PVCamLibrary, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_cam_get_name(short cameraNumber, StringBuilder cameraName);

        /// <summary>
        /// Writes the handle that later calls take as hcam.
        /// </summary>
        [DllImport(PVCamLibrary, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_cam_open(string cameraName, short* hcam, short openMode);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_cam_close(short hcam);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_cam_check(short hcam);

        [DllImport(PVCamLibrary)]
        public static extern short pl_error_code();

        [DllImport(PVCamLibrary, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_error_message(short errorCode, StringBuilder message);

        [DllImport(PVCamLibrary, CharSet = CharSet.Ansi)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_get_param(short hcam, uint paramId, short attribute, StringBuilder param);

        /// <summary>
        /// For non-string parameters the pointer's target must be as large as the parameter's type,
        /// since the library writes that many bytes.
        /// </summary>
        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_get_param(short hcam, uint paramId, short attribute, void* param);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_set_param(short hcam, uint paramId, void* param);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_shtr_set_open_mode(short hcam, short mode);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_shtr_set_open_dly(short hcam, ushort delay);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_shtr_set_close_dly(short hcam, ushort delay);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_exp_init_seq();

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_exp_uninit_seq();

        /// <summary>
        /// regions points to regionTotal structs; frameBytes receives the buffer size that the
        /// start call needs for the whole sequence.
        /// </summary>
        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_exp_setup_seq(short hcam, ushort exposureTotal, ushort regionTotal,
                                                          rgn_type* regions, short exposureMode,
                                                          uint exposureTime, uint* frameBytes);

        /// <summary>
        /// The buffer must hold frameBytes and stay at a fixed address until the sequence is
        /// finished or aborted.
        /// </summary>
        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_exp_start_seq(short hcam, void* pixelStream);

        /// <summary>
        /// Gives the status and the bytes arrived so far, for polling.
        /// </summary>
        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_exp_check_status(short hcam, short* status, uint* bytesArrived);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern unsafe bool pl_exp_finish_seq(short hcam, void* pixelStream, short hbuf);

        [DllImport(PVCamLibrary)]
        [return: MarshalAs(UnmanagedType.VariantBool)]
        public static extern bool pl_exp_abort(short hcam, short cameraState);
    }
}
