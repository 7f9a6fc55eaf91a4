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
		private readonly FlowLayoutPanel mButtons = new FlowLayoutPanel();

		public UserMsgDlg()
		{
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;

			mIcon.SetBounds(12, 12, 32, 32);
			mMessage.Location = new Point(56, 12);
			mMessage.AutoSize = true;
			mMessage.MaximumSize = new Size(420, 0);
			mUrl.AutoSize = true;
			mUrl.LinkClicked += delegate { Process.Start(mArgs.Url); };
			mButtons.FlowDirection = FlowDirection.RightToLeft;
			mButtons.AutoSize = true;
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

				mButtons.Controls.Clear();
				DialogResult[] results = mToResults(value.Buttons);
				int defaultIndex = (int)value.DefaultButton / (int)MessageBoxDefaultButton.Button2;
				for (int i = results.Length - 1; i >= 0; i--)
				{
					Button button = new Button();
					button.Text = results[i].ToString();
					button.DialogResult = results[i];
					mButtons.Controls.Add(button);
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
			int bottom = Math.Max(mIcon.Bottom, mMessage.Top + mMessage.PreferredSize.Height) + 12;
			mUrl.Location = new Point(mMessage.Left, bottom);
			if (mUrl.Visible)
			{
				bottom = mUrl.Top + mUrl.PreferredSize.Height + 12;
			}
			mButtons.Location = new Point(12, bottom);
		}

		protected override void OnLoad(EventArgs e)
		{
			DlgStatus = EDlgStatus.active;
			base.OnLoad(e);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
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
				default: return new DialogResult[] { DialogResult.OK };
			}
		}
	}
}
