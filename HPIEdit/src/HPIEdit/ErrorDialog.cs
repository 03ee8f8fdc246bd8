/*
 * Shows an exception in an error dialog: a bold line with the message, a read-only multi-line box
 * with the message followed by its stack trace, and a Close button that closes the dialog.
 */
using System;
using System.Drawing;
using wx;

namespace HPIEdit
{
	public class ErrorDialog : wx.Dialog
	{
		private Button exit;

		public ErrorDialog(Window parent, Exception e) :
			base(parent, "Error", Window.wxDefaultPosition, new Size(500, 150))
		{
			DrawDialog(e.Message, e.Message + "\n" + e.StackTrace);
		}

		private void DrawDialog(string error, string exception)
		{
			new StaticText(this, "An error occurred: " + error, new System.Drawing.Point(5, 5)).Font =
				new wx.Font(Font) { Weight = FontWeight.wxBOLD };
			new TextCtrl(this, exception, new System.Drawing.Point(30, 20), new System.Drawing.Size(400, 70),
				(long)(FormStyle.wxTE_READONLY | FormStyle.wxTE_MULTILINE));

			exit = new Button(this, "Close", new System.Drawing.Point(200, 100));
			exit.Click += exit_Click;
		}

		private void exit_Click(object sender, Event e)
		{
			Close();
		}
	}
}
