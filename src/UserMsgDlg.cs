/*
 * Builds a fixed-size message dialog from a MessageEventArgs. Setting Args fills in the caption,
 * the text, a system icon, an optional link and one button per DialogResult, then lays them out.
 * The button the user clicks becomes the result of ShowDialog. DlgStatus becomes active on load
 * and goes back to inactive on close only if it is still active. Args must be set before the link
 * can be clicked, because the click handler reads mArgs.Url.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Agilent.Infiniium.AppFW.Remote;

namespace RalroTra
{
	/// <summary>
	/// The dialog that shows a user message: its caption, message, icon, buttons and help URL.
	/// ShowDialog returns the DialogResult of the button clicked.
	/// </summary>
	public class UserMsgDlg : Form
	{
		public enum EDlgStatus { inactive, active, redirected }

		private MessageEventArgs mArgs;
		private readonly PictureBox mIcon = new PictureBox();
		private readonly Label mMessage = new Label();
		private readonly LinkLabel mUrl = new LinkLabel();
		private readonly Panel mButtons = new Panel();

		public UserMsgDlg()
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;

			mIcon.SetBounds(12, 12, 32, 32);
			mUrl.LinkClicked += delegate { Process.Start(mArgs.Url); };
			Controls.AddRange(new Control[] { mIcon, mMessage, mUrl, mButtons });
		}

		public EDlgStatus DlgStatus { get; set; }

		public MessageEventArgs Args
		{
			get { return mArgs; }
			set
			{
				mArgs = value;
				Text = value.Caption;
				mMessage.Text = value.Message;
				Icon icon = mToSystemIcon(value.Icon);
				mIcon.Image = (icon == null) ? null : icon.ToBitmap();
				mUrl.Text = value.Url;
				mUrl.Visible = !string.IsNullOrEmpty(value.Url);

				// Removes the previous buttons, so setting Args again replaces them instead of
				// adding more.
				mButtons.Controls.Clear();
				DialogResult[] results = mToResults(value.Buttons);
				// MessageBoxDefaultButton values are 0, 0x100 and 0x200, so dividing by Button2
				// maps them to 0, 1 and 2; for example, Button3 gives 0x200 / 0x100 = 2.
				int defaultIndex = (int)value.DefaultButton / (int)MessageBoxDefaultButton.Button2;
				for (int i = 0; i < results.Length; i++)
				{
					Button button = new Button();
					button.Text = results[i].ToString();
					button.DialogResult = results[i];
					// Each button is 75 wide, and the 81-pixel pitch leaves a 6-pixel gap between
					// buttons.
					button.SetBounds(81 * i, 0, 75, 25);
					mButtons.Controls.Add(button);
					// Clamps the index to the last button, so Button3 with OKCancel makes Cancel
					// the default.
					if (i == Math.Min(defaultIndex, results.Length - 1))
					{
						AcceptButton = button;
						ActiveControl = button;
					}
				}
				mLayout();
			}
		}

		private void mLayout()
		{
			SizeToText(mMessage, 56, 12, 400);
			// Content starts 12 pixels below whichever is taller, the icon or the wrapped message.
			int bottom = Math.Max(mIcon.Bottom, mMessage.Bottom) + 12;
			SizeToText(mUrl, 56, bottom, 400);
			// The link label is placed either way, but it takes up room only when it has text.
			if (!string.IsNullOrEmpty(mUrl.Text))
			{
				bottom = mUrl.Bottom + 12;
			}
			// Width of the button row without a trailing gap; three buttons give 81 * 3 - 6 = 237.
			int width = 81 * mButtons.Controls.Count - 6;
			// Right-aligns the row at 468, which is the 480-pixel client width minus a 12-pixel
			// margin.
			mButtons.SetBounds(468 - width, bottom, width, 25);
			// 37 is the 25-pixel button height plus a 12-pixel bottom margin.
			ClientSize = new Size(480, bottom + 37);
		}

		/// <summary>Places the label at left, top, as wide as width and as high as its text wrapped to that width.</summary>
		internal static void SizeToText(Label label, int left, int top, int width)
		{
			Size text = TextRenderer.MeasureText(label.Text, label.Font, new Size(width, 0), TextFormatFlags.WordBreak);
			label.SetBounds(left, top, width, text.Height + 4);
		}

		protected override void OnLoad(EventArgs e)
		{
			DlgStatus = EDlgStatus.active;
			base.OnLoad(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Any status other than active, such as redirected, is left as it is.
			if (DlgStatus == EDlgStatus.active)
			{
				DlgStatus = EDlgStatus.inactive;
			}
			base.OnFormClosed(e);
		}

		private static Icon mToSystemIcon(MessageBoxIcon icon)
		{
			switch (icon)
			{
				case MessageBoxIcon.Information: return SystemIcons.Information;
				case MessageBoxIcon.Warning: return SystemIcons.Warning;
				case MessageBoxIcon.Error: return SystemIcons.Error;
				case MessageBoxIcon.Question: return SystemIcons.Question;
				// Any other icon gives null, which leaves the picture box empty.
				default: return null;
			}
		}

		private static DialogResult[] mToResults(MessageBoxButtons buttons)
		{
			switch (buttons)
			{
				case MessageBoxButtons.OKCancel: return new DialogResult[] { DialogResult.OK, DialogResult.Cancel };
				case MessageBoxButtons.AbortRetryIgnore: return new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
				case MessageBoxButtons.YesNoCancel: return new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
				case MessageBoxButtons.YesNo: return new DialogResult[] { DialogResult.Yes, DialogResult.No };
				case MessageBoxButtons.RetryCancel: return new DialogResult[] { DialogResult.Retry, DialogResult.Cancel };
				// OK and any unlisted value give a single OK button.
				default: return new DialogResult[] { DialogResult.OK };
			}
		}
	}
}
