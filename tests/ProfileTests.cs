/*
 * xUnit tests of what the driver keeps in the ASCOM profile and of the trace setting's path from
 * the setup dialog to the log file. The dialog is modal, so a WinForms timer, ticking on the same
 * thread inside the dialog's message loop, finds the form and presses its buttons. Whether a new
 * Camera traces is judged by the growth of today's log file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using ASCOM.PHOTOMETRICS;
using ASCOM.Utilities;
using Xunit;

namespace Tests
{
    [Collection("Driver")]
    public class ProfileTests
    {
        private static string ProfileValue(string name)
        {
            using (Profile profile = new Profile())
            {
                profile.DeviceType = "Camera";
                // The default is null, so a missing value reads as null, which the Assert.Null
                // after unregister relies on.
                return profile.GetValue("ASCOM.Photometrics.Camera", name, string.Empty, null);
            }
        }

        [Fact]
        public void RegisterStoresTheDescriptionAndUnregisterRemovesIt()
        {
            Camera.RegisterASCOM(typeof(Camera));
            Assert.Equal("Quantix Photometrics 6303e", ProfileValue(""));
            Camera.UnregisterASCOM(typeof(Camera));
            Assert.Null(ProfileValue(""));
        }

        // Opens the setup dialog and, from a timer on the dialog's thread, sets the box and presses
        // the button; returns what the box showed when the dialog opened.
        private static bool RunSetupDialog(bool trace, string button)
        {
            bool shown = false;
            using (Camera camera = new Camera())
            using (Timer timer = new Timer())
            {
                timer.Interval = 100;
                // Until the dialog appears in OpenForms, the tick returns and tries again 100 ms
                // later.
                timer.Tick += (sender, e) =>
                {
                    Form form = Application.OpenForms.OfType<SetupDialogForm>().FirstOrDefault();
                    if (form == null)
                        return;
                    // Stopped first so that no later tick acts on the closing form.
                    timer.Stop();
                    CheckBox box = form.Controls.OfType<CheckBox>().Single();
                    shown = box.Checked;
                    box.Checked = trace;
                    form.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
                };
                timer.Start();
                camera.SetupDialog();
            }
            return shown;
        }

        private static long TraceLogLength()
        {
            FileInfo log = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "ASCOM", "Logs " + DateTime.Now.ToString("yyyy-MM-dd"), "ASCOM_Quantix_Photometrics.Photometrics.txt"));
            // A missing file counts as 0, so the first write of the day still shows as growth.
            return log.Exists ? log.Length : 0;
        }

        [Fact]
        public void SetupDialogOkStoresTheTraceSettingCancelKeepsIt()
        {
            RunSetupDialog(true, "OK");
            Assert.Equal("True", ProfileValue("Trace Level"));
            long before = TraceLogLength();
            new Camera().Dispose();
            Assert.True(TraceLogLength() > before, "a new Camera with trace on writes its log");

            // Cancel must leave True stored even though the box was cleared, and the dialog must
            // have opened checked.
            Assert.True(RunSetupDialog(false, "Cancel"), "the dialog opens with the trace setting");
            Assert.Equal("True", ProfileValue("Trace Level"));

            RunSetupDialog(false, "OK");
            Assert.Equal("False", ProfileValue("Trace Level"));
            before = TraceLogLength();
            new Camera().Dispose();
            Assert.Equal(before, TraceLogLength());
            // With trace off stored, the next dialog opens unchecked.
            Assert.False(RunSetupDialog(false, "Cancel"));
        }
    }
}
