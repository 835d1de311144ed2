/*
 * Builds the setup dialog in code: a check box loaded from the static Camera.traceState, and OK
 * and Cancel buttons that close it through their DialogResult. Only OK's click copies the box back
 * into traceState; Cancel, Esc and the close box leave it unchanged, and nothing here writes the
 * profile.
 */
using System;
using System.Windows.Forms;

namespace ASCOM.PHOTOMETRICS
{
    //
    // The driver's setup dialog: the trace setting, with OK to keep a change and Cancel to drop it.
    //
    public class SetupDialogForm : Form
    {
        private CheckBox chkTrace;
        private Button cmdOK;
        private Button cmdCancel;

        public SetupDialogForm()
        {
            Text = "Quantix Photometrics 6303e Setup";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(260, 90);

            chkTrace = new CheckBox();
            chkTrace.Text = "Trace on";
            chkTrace.Location = new System.Drawing.Point(12, 12);
            // Read once, when the form is built, so the box shows traceState as it was then.
            chkTrace.Checked = Camera.traceState;

            cmdOK = new Button();
            cmdOK.Text = "OK";
            cmdOK.Location = new System.Drawing.Point(92, 52);
            // The Click handler still runs before the modal dialog closes with OK.
            cmdOK.DialogResult = DialogResult.OK;
            cmdOK.Click += new EventHandler(cmdOK_Click);

            cmdCancel = new Button();
            cmdCancel.Text = "Cancel";
            cmdCancel.Location = new System.Drawing.Point(174, 52);
            cmdCancel.DialogResult = DialogResult.Cancel;

            Controls.Add(chkTrace);
            Controls.Add(cmdOK);
            Controls.Add(cmdCancel);
            AcceptButton = cmdOK;
            CancelButton = cmdCancel;
        }

        private void cmdOK_Click(object sender, EventArgs e)
        {
            Camera.traceState = chkTrace.Checked;
        }
    }
}
