/*
 * Shows instructions above one text box with OK and Cancel buttons, which Enter and Escape also
 * trigger. Changing Instructions re-runs the layout, so the form grows or shrinks with the label.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RalroTra
{
	/// <summary>
	/// The dialog that asks the user for a line of text: Instructions above a text box, with OK
	/// and Cancel.
	/// </summary>
	public class DataInputDlg : Form
	{
		private readonly Label mInstructions = new Label();
		private readonly TextBox mData = new TextBox();
		private readonly Button mOk = new Button();
		private readonly Button mCancel = new Button();

		public DataInputDlg()
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;

			mOk.Text = "OK";
			mOk.DialogResult = DialogResult.OK;
			mCancel.Text = "Cancel";
			mCancel.DialogResult = DialogResult.Cancel;
			Controls.AddRange(new Control[] { mInstructions, mData, mOk, mCancel });
			AcceptButton = mOk;
			CancelButton = mCancel;
			mLayout();
		}

		private void mLayout()
		{
			UserMsgDlg.SizeToText(mInstructions, 12, 12, 336);
			mData.SetBounds(12, mInstructions.Bottom + 6, 336, 20);
			// The 75-wide buttons at x 192 and 273 end at 348, which is 12 + 336, so they line up
			// with the right edge of the text box.
			mOk.SetBounds(192, mData.Bottom + 14, 75, 25);
			mCancel.SetBounds(273, mData.Bottom + 14, 75, 25);
			ClientSize = new Size(360, mOk.Bottom + 13);
		}

		public string Caption
		{
			get { return Text; }
			set { Text = value; }
		}

		public string Instructions
		{
			get { return mInstructions.Text; }
			set
			{
				mInstructions.Text = value;
				// The label's height can change with new text, so the controls below it are
				// repositioned.
				mLayout();
			}
		}

		public string Data
		{
			get { return mData.Text; }
		}

		/// <summary>Closes the dialog with DialogResult.Cancel, from any thread.</summary>
		public void Cancel()
		{
			// Called from another thread, this re-enters through Invoke so that DialogResult is
			// set on the form's own thread.
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(Cancel));
				return;
			}
			DialogResult = DialogResult.Cancel;
		}
	}
}
