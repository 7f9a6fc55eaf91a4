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

		public DataInputDlg()
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			ClientSize = new Size(360, 130);

			mInstructions.SetBounds(12, 12, 336, 40);
			mData.SetBounds(12, 58, 336, 20);
			Button ok = new Button();
			ok.Text = "OK";
			ok.DialogResult = DialogResult.OK;
			ok.SetBounds(192, 92, 75, 25);
			Button cancel = new Button();
			cancel.Text = "Cancel";
			cancel.DialogResult = DialogResult.Cancel;
			cancel.SetBounds(273, 92, 75, 25);
			Controls.AddRange(new Control[] { mInstructions, mData, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public string Caption
		{
			get { return Text; }
			set { Text = value; }
		}

		public string Instructions
		{
			get { return mInstructions.Text; }
			set { mInstructions.Text = value; }
		}

		public string Data
		{
			get { return mData.Text; }
		}

		/// <summary>Closes the dialog with DialogResult.Cancel, from any thread.</summary>
		public void Cancel()
		{
			if (InvokeRequired)
			{
				Invoke(new MethodInvoker(Cancel));
				return;
			}
			DialogResult = DialogResult.Cancel;
		}
	}
}
