using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using CommonTypesParms;

namespace P3API
{
	/// <summary>
	/// Summary description for P3FadingDialog.
	/// </summary>
	public class P3FadingDialog : System.Windows.Forms.Form
	{
		// WELLEVIO Alert dialog delegate
		private delegate bool HideDialogEventHandler();
		private delegate void UpdateOpacityEventHandler(float timeLeft);

		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		private float _showTime = 0;
		private bool _fadeAway = false;
		private float _startOpacity = 1.0f;
		private TestTimer ShowTimer = new TestTimer();
		private bool MouseOnDialog = false;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.Label MessageText;

		/// <summary>
		/// The form starts hidden; the ShowMessage methods make it visible.
		/// </summary>
		public P3FadingDialog()
		{
			InitializeComponent();
			this.Visible = false;
		}

		protected override void Dispose( bool disposing )
		{
			// Hiding first clears the owner and disposes any image that was passed in, so the
			// caller's image must not be used after the dialog closes.
			HideDialog();

			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
			}
		}
			base.Dispose(disposing);
	}
		private void P3FadingDialog_Load(object sender, System.EventArgs e)
		{
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(P3FadingDialog));
			this.MessageText = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// MessageText
			// 
			this.MessageText.BackColor = System.Drawing.SystemColors.Control;
			this.MessageText.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.MessageText.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.MessageText.Location = new System.Drawing.Point(56, 16);
			this.MessageText.Name = "MessageText";
			this.MessageText.Size = new System.Drawing.Size(256, 72);
			this.MessageText.TabIndex = 4;
			this.MessageText.Text = "This message might be a multiple lines message so we need to auto-resize the text" +
				" box...";
			this.MessageText.MouseEnter += new System.EventHandler(this.P3FadingDialog_MouseHover);
			this.MessageText.MouseHover += new System.EventHandler(this.P3FadingDialog_MouseHover);
			this.MessageText.MouseLeave += new System.EventHandler(this.P3FadingDialog_MouseLeave);
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.SystemColors.Control;
			this.pictureBox1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("pictureBox1.BackgroundImage")));
			this.pictureBox1.Location = new System.Drawing.Point(16, 13);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(32, 32);
			this.pictureBox1.TabIndex = 5;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Visible = false;
			// 
			// buttonOK
			// 
			this.buttonOK.FlatStyle = System.Windows.Forms.FlatStyle.System;
			this.buttonOK.Location = new System.Drawing.Point(136, 96);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 24);
			this.buttonOK.TabIndex = 6;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// P3FadingDialog
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.BackColor = System.Drawing.SystemColors.Control;
			this.ClientSize = new System.Drawing.Size(336, 126);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.MessageText);
			this.Name = "P3FadingDialog";
			this.Opacity = 0.5;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "ArcturusXT Message";
			this.TopMost = false;
			this.Load += new System.EventHandler(this.P3FadingDialog_Load);
			this.MouseHover += new System.EventHandler(this.P3FadingDialog_MouseHover);
			this.MouseEnter += new System.EventHandler(this.P3FadingDialog_MouseHover);
			this.MouseLeave += new System.EventHandler(this.P3FadingDialog_MouseLeave);
			this.ResumeLayout(false);

		}
		#endregion

	#region Class Functions

		/// <summary>
		/// Show a dialog and message with fade timer
		/// </summary>
		/// <param name="msgTitle">Message title</param>
		/// <param name="msgText">Message text</param>
		/// <param name="showTime">how long to show the message. &lt;=0: no count down, user click ok to go away; &gt;0: show seconds. opacity go from startOpacity to 0</param>
		/// <param name="startOpacity">If showTime value is 'no-count-down', opacity stay at this level, otherwise, opacity go from this value to 0</param>
		/// <returns>If success or not</returns>
		public bool ShowMessage(string msgTitle, string msgText, Image showImage, float startOpacity, float showTime, bool fadeAway)
		{
			int boxHeight = 72;

			// Set title text
			if (msgTitle != null)
				this.Text = msgTitle;

			// Set message text
			if (msgText != null)
			{
				MessageText.Text = msgText;
				// Each line is assumed to hold about 30 characters, e.g. 65 characters give 3
				// lines, and the box height is 15 + 3 * font height.
				int lines = (int)Math.Ceiling((double)msgText.Length/30);
				// 15 is the margin between box and text, 
				boxHeight = 15 + lines * MessageText.Font.Height;
			}

			// Set Image
			if (showImage != null)
			{
				pictureBox1.Image = showImage;
				// The text begins 25 pixels to the right of the image edge. Images wider than 290
				// pixels give the text a width of zero or less.
				MessageText.Location = new System.Drawing.Point(showImage.Width+25, 12);
				MessageText.Size = new System.Drawing.Size(290-showImage.Width, boxHeight);
				pictureBox1.Size = showImage.Size;
				pictureBox1.Visible = true;
			}
			else
			{
				MessageText.Location = new System.Drawing.Point(32, 12);
				MessageText.Size = new System.Drawing.Size(272, boxHeight);
				pictureBox1.Visible = false;
			}

			// A positive showTime hides OK and fades in from zero. Any other value shows OK at
			// full opacity and never closes by itself.
			if (showTime > 0)
			{
				buttonOK.Visible = false;
				// Adjust box height for message text
				boxHeight = boxHeight + 25;
				// Initial opacity is zero
				Opacity = 0f;
			}
			else
			{
				// Adjust box height for message text and OK button
				buttonOK.Location = new Point(136, boxHeight+16);
				boxHeight = boxHeight + 48;
				buttonOK.Visible = true;
				Opacity = 1f;
			}
			
			// The form must be visible before the count-down starts, because the thread only
			// adjusts opacity on a shown form.
			this.Visible = true;
			this.ClientSize = new System.Drawing.Size(336, boxHeight);
			this.Refresh();

			// Start count down
			if (showTime > 0)
			{
				// These fields are read by the count-down thread, so they are set before it
				// starts.
				_showTime = showTime;
				_fadeAway = fadeAway;
				_startOpacity = startOpacity;

				// The timer is restarted on each call, and a second call starts a second thread.
				ShowTimer.Start();

				// Start a thread for count down
				System.Threading.Thread timerThread = new System.Threading.Thread(new System.Threading.ThreadStart(CountDownTimer));
				timerThread.Start();
			}

			return true;
		}

		/// <summary>
		/// Show a dialog and message without fade timer
		/// </summary>
		/// <param name="msgTitle">Message title</param>
		/// <param name="msgText">Message text</param>
		/// <returns>If success or not</returns>
		public bool ShowMessageNonFade(string msgTitle, string msgText, Point msgLoc, Size msgSize, 
			Image showImage, Point imgLoc, Form myParent)
		{
			if (msgText==null || msgText.Length==0)
			{
				return true;
			}

			Owner = myParent;
			
			// Set title text
			if (msgTitle != null)
				this.Text = msgTitle;

			// Set Image
			if (showImage != null)
			{
				pictureBox1.Image = showImage;
				pictureBox1.Location = imgLoc;
				pictureBox1.Size = showImage.Size;
				pictureBox1.Visible = true;
			}
			else
			{
				pictureBox1.Visible = false;
			}

			MessageText.Text = msgText;
			MessageText.Location = msgLoc;
			MessageText.Size = msgSize;

			int okTop = msgLoc.Y + msgSize.Height + 10;
			// The 37 offset is about half the 72-pixel button width, which centres OK under the
			// text.
			int okLeft = msgLoc.X + msgSize.Width/2 -37;
			buttonOK.Location = new Point(okLeft, okTop);
			buttonOK.Visible = true;

			Opacity = 1d;
			
			this.Visible = true;

			// Adjust box height for message text and OK button
			int boxHeight = okTop + 60;
			// The right margin is made equal to the left one, msgLoc.X.
			int width = 2*msgLoc.X + msgSize.Width;
			this.ClientSize = new System.Drawing.Size(width, boxHeight);
			
			this.Refresh();

			return true;
		}
		

		private bool SetMessage(string msgTitle, string msgText, Image showImage, out int boxHeight)
		{
			boxHeight = 72;

			// Set title text
			if (msgTitle != null)
				this.Text = msgTitle;

			// Set message text
			if (msgText != null)
			{
				MessageText.Text = msgText;
				int lines = (int)Math.Ceiling((double)msgText.Length/30);
				// 15 is the margin between box and text, 
				boxHeight = 15 + lines * MessageText.Font.Height;
			}

			// Set Image
			if (showImage != null)
			{
				pictureBox1.Image = showImage;
				MessageText.Location = new System.Drawing.Point(56, 12);
				MessageText.Size = new System.Drawing.Size(256, boxHeight);
				pictureBox1.Visible = true;
			}
			else
			{
				MessageText.Location = new System.Drawing.Point(32, 12);
				MessageText.Size = new System.Drawing.Size(272, boxHeight);
				pictureBox1.Visible = false;
			}

			return true;
		}
		
		/// <summary>
		/// timeLeft is the fraction still to run, from 1 down to 0. The first quarter ramps the
		/// opacity up, the last quarter ramps it down, and the middle holds _startOpacity. Hovering
		/// keeps it at _startOpacity.
		/// </summary>
		private void UpdateOpacity(float timeLeft)
		{
			if (MouseOnDialog)
			{
				Opacity = _startOpacity;
				return;
			}

			if (timeLeft > 0.75f)
				Opacity = _startOpacity*(1-timeLeft)/0.25f;
			else if (timeLeft < 0.25f)
				Opacity = _startOpacity*timeLeft/0.25f;
			else
				Opacity = _startOpacity;
		}

		private void CountDownTimer()
		{
			try
			{
				float opacity = 0;

				while (ShowTimer.GetElapsedTime() < _showTime)
				{
					// For example, at 2 s elapsed of an 8 s show the value is 0.75, right where the
					// fade-in ends.
					opacity = 1.0f - (float)ShowTimer.GetElapsedTime()/_showTime;
					// Delegation
					if (this.InvokeRequired == true)
						this.Invoke(new UpdateOpacityEventHandler(UpdateOpacity), new object[] {opacity});
			
					// Polls about every 100 ms. Opacity is only updated when the call is marshalled to
					// the UI thread.
					System.Windows.Forms.Application.DoEvents();
					System.Threading.Thread.Sleep(100);
				}

				if (this.InvokeRequired == true)
					this.Invoke(new HideDialogEventHandler(HideDialog));
				else
					HideDialog();
			}
			catch (InvalidOperationException)
			{
				// The dialog was disposed while it counted down: nothing is left to fade or hide.
			}
		}
		
		/// <summary>
		/// Returns bool so it fits HideDialogEventHandler for Invoke from the timer thread.
		/// </summary>
		private bool HideDialog()
		{
			this.Visible = false;
			Owner = null;

			if (pictureBox1.Image != null)
			{
				pictureBox1.Image.Dispose();
				pictureBox1.Image = null;
			}
			this.Text = "ArcturusXT Message";
			pictureBox1.Visible = false;
			buttonOK.Visible = false;

			return true;
		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			HideDialog();
		}

		private void P3FadingDialog_MouseHover(object sender, System.EventArgs e)
		{
			// Sets full opacity once per entry, since MouseEnter and MouseHover both route here.
			if (MouseOnDialog == false)
			{
				Opacity = 1;
				MouseOnDialog = true;
			}
		}

		private void P3FadingDialog_MouseLeave(object sender, System.EventArgs e)
		{
			MouseOnDialog = false;
		}

	#endregion

		}
}
