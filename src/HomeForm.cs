using System;
using System.Drawing;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using MEdiaSpaceCore;
using GT.Net;

namespace MEdiaSpaceHome
{
    /// <summary>
    /// Main window for the software.
    /// </summary>
    class HomeForm : CustomForm
    {
        /// <summary>
        /// Creates a new home window.
        /// </summary>
        public HomeForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Variable that specifies if the software is connected to the other end.
        /// </summary>
        private static bool _connected = false;

        /// <summary>
        /// Variable that specifies if there is an acitve Skype conference call occuring.
        /// </summary>
        protected bool _talking = false;

        /// <summary>
        /// Shared variables between the two ends.
        /// </summary>
        private Variables _variables;

        /// <summary>
        /// Video wrapper object for managing local and remote capture images.
        /// </summary>
        protected VideoWrapper _videoWrapper;

        /// <summary>
        /// Audio wrapper object for managing audio calls.
        /// </summary>
        protected AudioWrapper _audioWrapper;

        /// <summary>
        /// GT client object for communicating steam data to and from the other end.
        /// </summary>
        protected GT.Net.Client _client;

        /// <summary>
        /// Object stream for sending and receiving video images.
        /// </summary>
        protected IObjectStream _videoStream;

        /// <summary>
        /// Object stream for sending and reveiving shared variables.
        /// </summary>
        protected IObjectStream _valueStream;

        /// <summary>
        /// Session stream for establishing and managing predicates.
        /// </summary>
        protected ISessionStream _sessionStream;

        /// <summary>
        /// Update timer for updating GT and reading any incoming data.
        /// </summary>
        protected System.Timers.Timer _timer;

        /// <summary>
        /// Phone button status used while no call is active.
        /// </summary>
        private bool NOT_CONNECTED = false;

        /// <summary>
        /// Variable for making sure that the outgoing image is only drag when its respective mouse button is down.
        /// </summary>
        private bool _isDragging = false;

        /// <summary>
        /// Variable for adjusting the location from the drag event.
        /// </summary>
        private int _deltaX;

        /// <summary>
        /// Variable for adjusting the location from the drag event.
        /// </summary>
        private int _deltaY;

        /// <summary>
        /// Variable for remembering the location of the outgoing image relative to the incoming image.
        /// </summary>
        private double _positionX;

        /// <summary>
        /// Variable for remembering the location of the outgoing image relative to the incoming image.
        /// </summary>
        private double _positionY;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.PictureBox incomingPictureBox;
        private System.Windows.Forms.PictureBox outgoingPictureBox;
        private System.Windows.Forms.Button doorButton;
        private System.Windows.Forms.Button documentButton;
        private System.Windows.Forms.Button toolsButton;
        private System.Windows.Forms.TextBox chatOutputBox;
        private System.Windows.Forms.TextBox chatInputBox;
        private System.Windows.Forms.Button connectButton;
        private System.Windows.Forms.Button phoneButton;
        private System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(HomeForm));
            this.incomingPictureBox = new System.Windows.Forms.PictureBox();
            this.outgoingPictureBox = new System.Windows.Forms.PictureBox();
            this.doorButton = new System.Windows.Forms.Button();
            this.documentButton = new System.Windows.Forms.Button();
            this.toolsButton = new System.Windows.Forms.Button();
            this.chatOutputBox = new System.Windows.Forms.TextBox();
            this.chatInputBox = new System.Windows.Forms.TextBox();
            this.connectButton = new System.Windows.Forms.Button();
            this.phoneButton = new System.Windows.Forms.Button();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.incomingPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.outgoingPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // incomingPictureBox
            // 
            this.incomingPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.incomingPictureBox.BackColor = System.Drawing.Color.Black;
            this.incomingPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.incomingPictureBox.Location = new System.Drawing.Point(12, 12);
            this.incomingPictureBox.Name = "incomingPictureBox";
            this.incomingPictureBox.Size = new System.Drawing.Size(800, 484);
            this.incomingPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.incomingPictureBox.TabIndex = 0;
            this.incomingPictureBox.TabStop = false;
            // 
            // outgoingPictureBox
            // 
            this.outgoingPictureBox.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.outgoingPictureBox.BackColor = System.Drawing.Color.Black;
            this.outgoingPictureBox.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.outgoingPictureBox.Location = new System.Drawing.Point(557, 27);
            this.outgoingPictureBox.Name = "outgoingPictureBox";
            this.outgoingPictureBox.Size = new System.Drawing.Size(240, 180);
            this.outgoingPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.outgoingPictureBox.TabIndex = 1;
            this.outgoingPictureBox.TabStop = false;
            this.outgoingPictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.outgoingPictureBox_MouseMove);
            this.outgoingPictureBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.outgoingPictureBox_MouseDown);
            this.outgoingPictureBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.outgoingPictureBox_MouseUp);
            // 
            // doorButton
            // 
            this.doorButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.doorButton.Enabled = false;
            this.doorButton.Image = ((System.Drawing.Image)(resources.GetObject("doorButton.Image")));
            this.doorButton.Location = new System.Drawing.Point(678, 512);
            this.doorButton.Name = "doorButton";
            this.doorButton.Size = new System.Drawing.Size(64, 64);
            this.doorButton.TabIndex = 2;
            this.doorButton.UseVisualStyleBackColor = true;
            this.doorButton.Click += new System.EventHandler(this.doorButton_Click);
            // 
            // documentButton
            // 
            this.documentButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.documentButton.Enabled = false;
            this.documentButton.Image = ((System.Drawing.Image)(resources.GetObject("documentButton.Image")));
            this.documentButton.Location = new System.Drawing.Point(678, 582);
            this.documentButton.Name = "documentButton";
            this.documentButton.Size = new System.Drawing.Size(64, 64);
            this.documentButton.TabIndex = 4;
            this.documentButton.UseVisualStyleBackColor = true;
            this.documentButton.Click += new System.EventHandler(this.documentButton_Click);
            // 
            // toolsButton
            // 
            this.toolsButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.toolsButton.Enabled = false;
            this.toolsButton.Image = ((System.Drawing.Image)(resources.GetObject("toolsButton.Image")));
            this.toolsButton.Location = new System.Drawing.Point(748, 582);
            this.toolsButton.Name = "toolsButton";
            this.toolsButton.Size = new System.Drawing.Size(64, 64);
            this.toolsButton.TabIndex = 6;
            this.toolsButton.UseVisualStyleBackColor = true;
            this.toolsButton.Click += new System.EventHandler(this.toolsButton_Click);
            // 
            // chatOutputBox
            // 
            this.chatOutputBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.chatOutputBox.Location = new System.Drawing.Point(12, 512);
            this.chatOutputBox.Multiline = true;
            this.chatOutputBox.Name = "chatOutputBox";
            this.chatOutputBox.ReadOnly = true;
            this.chatOutputBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.chatOutputBox.Size = new System.Drawing.Size(570, 108);
            this.chatOutputBox.TabIndex = 7;
            this.chatOutputBox.TabStop = false;
            // 
            // chatInputBox
            // 
            this.chatInputBox.AcceptsReturn = true;
            this.chatInputBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.chatInputBox.Location = new System.Drawing.Point(12, 626);
            this.chatInputBox.Name = "chatInputBox";
            this.chatInputBox.Size = new System.Drawing.Size(570, 20);
            this.chatInputBox.TabIndex = 3;
            this.chatInputBox.KeyUp += new System.Windows.Forms.KeyEventHandler(this.chatInputBox_KeyUp);
            // 
            // connectButton
            // 
            this.connectButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.connectButton.Image = ((System.Drawing.Image)(resources.GetObject("connectButton.Image")));
            this.connectButton.Location = new System.Drawing.Point(608, 512);
            this.connectButton.Name = "connectButton";
            this.connectButton.Size = new System.Drawing.Size(64, 64);
            this.connectButton.TabIndex = 1;
            this.connectButton.UseVisualStyleBackColor = true;
            this.connectButton.Click += new System.EventHandler(this.connectButton_Click);
            // 
            // phoneButton
            // 
            this.phoneButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.phoneButton.Enabled = false;
            this.phoneButton.Image = ((System.Drawing.Image)(resources.GetObject("phoneButton.Image")));
            this.phoneButton.Location = new System.Drawing.Point(748, 512);
            this.phoneButton.Name = "phoneButton";
            this.phoneButton.Size = new System.Drawing.Size(64, 64);
            this.phoneButton.TabIndex = 5;
            this.phoneButton.UseVisualStyleBackColor = true;
            this.phoneButton.Click += new System.EventHandler(this.phoneButton_Click);
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon.Icon")));
            this.notifyIcon.Text = "MEdia Space (Home)";
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // HomeForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.ClientSize = new System.Drawing.Size(824, 658);
            this.Controls.Add(this.phoneButton);
            this.Controls.Add(this.connectButton);
            this.Controls.Add(this.chatInputBox);
            this.Controls.Add(this.chatOutputBox);
            this.Controls.Add(this.toolsButton);
            this.Controls.Add(this.documentButton);
            this.Controls.Add(this.doorButton);
            this.Controls.Add(this.outgoingPictureBox);
            this.Controls.Add(this.incomingPictureBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "HomeForm";
            this.Text = "MEdia Space (Home)";
            this.Load += new System.EventHandler(this.HomeForm_Load);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HomeForm_FormClosed);
            this.Resize += new System.EventHandler(this.HomeForm_Resize);
            ((System.ComponentModel.ISupportInitialize)(this.incomingPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.outgoingPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Method representing the load event of the form.
        /// Initializes and sets up the interface for use.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void HomeForm_Load(object sender, EventArgs e)
        {
            // set up the shared variables and events
            _variables = new Variables();
            _variables.DoorActuationAvailable += new Variables.DoorActuationAvailableHandler(_variables_DoorActuationAvailable);
            _variables.DoorbellStatusChanged += new Variables.DoorbellStatusChangeHandler(_variables_DoorbellStatusChanged);
            _variables.HomeMessageChanged += new Variables.MessageChangeHandler(_variables_HomeMessageChanged);
            _variables.HomeVideoConfigurationChanged += new Variables.VideoConfigurationChangeHandler(_variables_HomeVideoConfigurationChanged);
            _variables.OfficeMessageChanged += new Variables.MessageChangeHandler(_variables_OfficeMessageChanged);
            _variables.OfficeSkypeHandleChanged += new Variables.SkypeHandleChangeHandler(_variables_OfficeSkypeHandleChanged);

            // set up the video wrapper
            AddChatMessage("MEdia Space", "Setting up video...");
            // Video starts at the slow frame rate because no call is active at load.
            _videoWrapper = new VideoWrapper(_variables.homeProtocol, _variables.homeFrameRateSlow, _variables.homeCompression, new VideoWrapper.LocalImageSentHandler(SetLocalImage));
            _videoWrapper.ImageReceived += new VideoWrapper.RemoteImageReceivedHandler(SetRemoteImage);
            _videoWrapper.Start();

            // set up skype for audio calling, and return skype handle
            AddChatMessage("MEdia Space", "Connecting to Skype application...");
            _audioWrapper = new AudioWrapper(null);
            // Read once at load. The handle is read again when the session joins, and cleared on
            // disconnect and close.
            _variables.homeSkypeHandle = _audioWrapper.CurrentHandle();
            _audioWrapper.CallConnected += new AudioWrapper.CallConnectedHandler(audioWrapper_CallConnected);
            _audioWrapper.CallingAvailable += new AudioWrapper.CallingAvailableHandler(SetPhoneButtonEnabled);

            // establish the interface settings
            SetConnected(false);
            SetDoorButtonEnabled(false);
            // NOT_CONNECTED is false, so the phone button shows the green idle icon.
            SetPhoneButtonStatus(NOT_CONNECTED);
            SetDocumentButtonEnabled(false);
            SetToolsButtonEnabled(false);
            SetLocalImage(null);
            SetRemoteImage(null);

            // remember the outgoing image's location as a ratio
            _positionX = ((double)(outgoingPictureBox.Location.X - incomingPictureBox.Location.X) / incomingPictureBox.Width);
            _positionY = ((double)(outgoingPictureBox.Location.Y - incomingPictureBox.Location.Y) / incomingPictureBox.Height);

            // auto connect if it was enabled last time
            if (_variables.homeConnectOnStartup)
                connectButton_Click(null, null);
        }

        /// <summary>
        /// Method representing the form closed event.
        /// Used to clean up the interface and close any connections.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void HomeForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // clean up after software is closed
            if (_audioWrapper != null && _audioWrapper.IsTalking())
                _audioWrapper.StopCall();
            // Shutdown order is call, then video, then network client. Video is detached from its
            // stream before the client stops.
            if (_videoWrapper != null)
            {
                _videoWrapper.Stop();
                _videoWrapper.SetStream(null);
            }
            if (_client != null)
            {
                // The shared handle is cleared only when a client exists, since otherwise there is
                // no stream to carry it.
                _variables.homeSkypeHandle = null;
                _client.Stop();
            }
            // Exits the whole application, not just this window.
            Application.Exit();
        }

        /// <summary>
        /// Method representing the resize, minimize, and maximize events of the form.
        /// Used for adjusting the interface elements to the proper size and location.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void HomeForm_Resize(object sender, EventArgs e)
        {
            // if the form is minimized update notify icon
            if (this.WindowState == FormWindowState.Minimized)
            {
                // Minimizing sends the window to the tray. The return skips the layout pass, since
                // the sizes are not meaningful while minimized.
                this.notifyIcon.Visible = true;
                this.Hide();
                return;
            }
            else
                this.notifyIcon.Visible = false;

            // adjust the minimum size of the window
            this.MinimumSize = new Size(236, 221);

            // adjust the components based on the new width
            if (this.chatOutputBox.Width < 200 || this.Height < 293)
            {
                this.chatInputBox.Visible = false;
                this.chatOutputBox.Visible = false;
            }
            else if (this.Height < 363)
            {
                this.chatInputBox.Visible = false;
                this.chatOutputBox.Visible = true;
                this.chatOutputBox.Height = 64;
                // Top of Height - 110 lines the single chat row up with the buttons placed at
                // Height - 110 further down.
                this.chatOutputBox.Top = this.Height - 110;
            }
            else
            {
                this.chatInputBox.Visible = true;
                this.chatOutputBox.Visible = true;
                this.chatOutputBox.Height = 108;
                // Height - 180 matches the first button row placed at Height - 180, leaving room
                // below for the input box and second row.
                this.chatOutputBox.Top = this.Height - 180;
            }

            // adjust the components based on the new height
            if (this.Height < 293)
            {
                this.connectButton.Visible = false;
                this.doorButton.Visible = false;
                this.phoneButton.Visible = false;
                this.documentButton.Visible = false;
                this.toolsButton.Visible = false;
            }
            else if (this.Height < 363)
            {
                this.connectButton.Visible = true;
                this.connectButton.Top = this.Height - 110;
                this.doorButton.Visible = true;
                this.doorButton.Top = this.Height - 110;
                this.phoneButton.Visible = true;
                this.phoneButton.Top = this.Height - 110;
                this.documentButton.Visible = false;
                this.toolsButton.Visible = false;
            }
            else
            {
                this.connectButton.Visible = true;
                this.connectButton.Top = this.Height - 180;
                this.doorButton.Visible = true;
                this.doorButton.Top = this.Height - 180;
                this.phoneButton.Visible = true;
                this.phoneButton.Top = this.Height - 180;
                this.documentButton.Visible = true;
                this.toolsButton.Visible = true;
            }

            // resize video output according to the number of elements displayed
            int resize = this.Height - 203;
            if (!this.documentButton.Visible) { resize += 70; }
            if (!this.connectButton.Visible) { resize += 74; }
            this.incomingPictureBox.Height = resize;

            // adjust the location of the outgoing image according to the new size
            if (this.incomingPictureBox.Width < 400 && this.incomingPictureBox.Height < 300)
                this.outgoingPictureBox.Visible = false;

            else
            {
                this.outgoingPictureBox.Visible = true;
                // Keeps the outgoing image at the designer proportions of 240/800 and 180/484 of
                // the incoming image. Multiplying before dividing keeps integer precision.
                // Example: incoming 400x242 gives 400 * 240 / 800 = 120 by 242 * 180 / 484 = 90.
                int newOutgoingWidth = incomingPictureBox.Width * 240 / 800;
                int newOutgoingHeight = incomingPictureBox.Height * 180 / 484;
                
                // Converts the remembered ratio back to pixels for the new size. Example: a ratio
                // of 0.68125 with the incoming image 400 wide at X 12 gives 0.68125 * 400 + 12 =
                // 284.
                int positionX = (int)(_positionX * incomingPictureBox.Width) + incomingPictureBox.Location.X;
                // Only the top-left corner is clamped here, to between 5 pixels inside the left
                // edge and 5 pixels short of the right edge. The outgoing image's own width is not
                // subtracted, unlike the drag handler.
                positionX = Math.Max(positionX, incomingPictureBox.Location.X + 5);
                positionX = Math.Min(positionX, incomingPictureBox.Location.X + incomingPictureBox.Width - 5);
                
                // The same ratio-to-pixel step is applied vertically, using the incoming image's
                // height.
                int positionY = (int)(_positionY * incomingPictureBox.Height) + incomingPictureBox.Location.Y;
                positionY = Math.Max(positionY, incomingPictureBox.Location.Y + 5);
                positionY = Math.Min(positionY, incomingPictureBox.Location.Y + incomingPictureBox.Height - 5);
                
                this.outgoingPictureBox.Location = new Point(positionX, positionY);
                this.outgoingPictureBox.Size = new Size(newOutgoingWidth, newOutgoingHeight);
            }
        }

        /// <summary>
        /// Method representing a click event from the connect button.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void connectButton_Click(object sender, EventArgs e)
        {
            // if GT is not currently connected
            if (!_connected)
            {
                // connect to GT
                AddChatMessage("MEdia Space", "Connecting to the office node...");
                // A client whose session ended or never joined is stopped before the next one is
                // made; its timer ends once this connect has replaced it.
                if (_client != null)
                {
                    _client.Stop();
                    _client.Dispose();
                }
                _client = new GT.Net.Client(new MEdiaSpaceClientConfiguration());
                _client.ErrorEvent += new ErrorEventNotication(_client_ErrorEvent);
                _client.Start();

                // create predicate requirements
                ChannelDeliveryRequirements reqs = new ChannelDeliveryRequirements(Reliability.Reliable, MessageAggregation.Aggregatable, Ordering.Ordered);
                
                // return session stream to establish predicates
                try
                {
                    // Channels 0, 1 and 2 keep session, video and variable traffic apart on the
                    // same address and port. The timer drains each one separately. Only this first
                    // request is guarded against CannotConnectException.
                    _sessionStream = _client.GetSessionStream(Settings.Default.officeAddress, Convert.ToString(Settings.Default.officePort), 0, reqs);
                }
                catch (CannotConnectException)
                {
                    AddChatMessage("MEdia Space", "Cannot connect to the office node. (The office node might not be running right now...)");

                    // Stopping, disposing and clearing the client lets the next click build a
                    // fresh one. _connected is still false, so the connect branch runs again.
                    if (_client != null)
                    {
                        _client.Stop();
                        _client.Dispose();
                        _client = null;
                    }

                    return;
                }

                // create data streams for video and variable sharing
                _videoStream = _client.GetObjectStream(Settings.Default.officeAddress, Convert.ToString(Settings.Default.officePort), 1, reqs);
                // The video wrapper starts sending on this stream as soon as it is set.
                _videoWrapper.SetStream(_videoStream);
                _valueStream = _client.GetObjectStream(Settings.Default.officeAddress, Convert.ToString(Settings.Default.officePort), 2, reqs);
                // Handing the stream to the shared variables lets later assignments, such as
                // homeMessage, reach the other end.
                _variables.SetStream(_valueStream);

                // start an update timer for GT
                _timer = new System.Timers.Timer(10);
                // Each tick starts the next one when it ends, so ticks never overlap and messages
                // are handled in the order they arrive.
                _timer.AutoReset = false;
                _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
                _timer.Start();
            }
            else
            {
                // This branch stops the client, and the timer stops itself once the client is
                // inactive. The interface then takes the normal disconnect path, as on a Left
                // session message.
                if (_audioWrapper != null && _audioWrapper.IsTalking())
                    _audioWrapper.StopCall();

                // The shared handle is cleared before video is stopped and detached from its
                // stream.
                _variables.homeSkypeHandle = null;
                _videoWrapper.Stop();
                _videoWrapper.SetStream(null);
                _client.Stop();
                HandleIncomingSessionMessage(new SessionMessage(0, 0, SessionAction.Left));
            }
        }

        /// <summary>
        /// Method representing a click event from the door button.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void doorButton_Click(object sender, EventArgs e)
        {
            _variables.ActuateDoor();
        }

        /// <summary>
        /// Method representing a mouse up event from the outgoing image.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void outgoingPictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            // Releasing the button ends the drag even if the pointer has left the image.
            _isDragging = false;

            // update the remembered location ratio for the remote image
            _positionX = ((double)(outgoingPictureBox.Location.X - incomingPictureBox.Location.X) / incomingPictureBox.Width);
            _positionY = ((double)(outgoingPictureBox.Location.Y - incomingPictureBox.Location.Y) / incomingPictureBox.Height);
        }

        /// <summary>
        /// Method representing a mouse move event from the outgoing image.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void outgoingPictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            // if dragging is enabled
            if (_isDragging)
            {
                // adjust the position of the outgoing image
                int top = outgoingPictureBox.Top + (e.Y - _deltaY);
                int left = outgoingPictureBox.Left + (e.X - _deltaX);

                // Keeps the whole self-view at least 5 pixels inside the incoming image, so its
                // own height and width are subtracted. Example: an incoming bottom of 496 and a
                // height of 180 allow a top of at most 311.
                top = Math.Max(top, incomingPictureBox.Top + 5);
                top = Math.Min(top, incomingPictureBox.Bottom - 5 - outgoingPictureBox.Height);
                left = Math.Max(left, incomingPictureBox.Left + 5);
                left = Math.Min(left, incomingPictureBox.Right - 5 - outgoingPictureBox.Width);

                outgoingPictureBox.Top = top;
                outgoingPictureBox.Left = left;
            }
        }

        /// <summary>
        /// Method representing the mouse down event from the outgoing image.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void outgoingPictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            // allow drag and drop
            _isDragging = true;
            // Records where inside the image the button went down; the move handler subtracts this
            // offset.
            _deltaX = e.X;
            _deltaY = e.Y;
        }

        /// <summary>
        /// Method representing a key up event in the chat input box.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void chatInputBox_KeyUp(object sender, KeyEventArgs e)
        {
            // if the return key is pressed
            if (e.KeyCode == Keys.Return)
            {
                // send message and cleanup input box
                _variables.homeMessage = chatInputBox.Text;
                // Assigning homeMessage is what sends the text. Pressing Return on an empty box
                // still assigns the empty text.
                chatInputBox.Text = "";
            }
        }

        /// <summary>
        /// Method representing a click event from the document.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void documentButton_Click(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Method representing a click event from the phone button.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void phoneButton_Click(object sender, EventArgs e)
        {
            // A call starts only when none is active and a local Skype handle exists. Otherwise
            // the click stops the call, even if none is running.
            if (_talking == false && _audioWrapper.CurrentHandle() != null)
            {
                // StartCall runs on its own thread so the window stays responsive while the call
                // is set up. As a background thread it does not keep the process alive on exit.
                Thread callThread = new Thread(_audioWrapper.StartCall);
                callThread.IsBackground = true;
                callThread.Start();
            }
            else
                _audioWrapper.StopCall();
        }

        /// <summary>
        /// Method representing a click event form the tools button.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void toolsButton_Click(object sender, EventArgs e)
        {
            // A new modal panel is created on each click and blocks this window until it is
            // closed.
            ControlPanel controlPnl = new ControlPanel();
            controlPnl.ShowDialog(this);
        }

        /// <summary>
        /// Method representing a double click event from the notify icon.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // show window and hide notify icon
            this.Show();
            this.WindowState = FormWindowState.Normal;
            this.notifyIcon.Visible = false;
        }

        /// <summary>
        /// Method representing an elapsed event from the update timer.
        /// </summary>
        /// <param name="sender">unknown</param>
        /// <param name="e">unknown</param>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // update gt client and read any data
            if (_client == null || !_client.Active)
            {
                if (_timer != null)
                {
                    _timer.Stop();
                    _timer.Dispose();
                    _timer = null;
                }

                return;
            } 
            else
                _client.Update();

            // process any incoming session messages
            SessionMessage sessionMessage;
            // DequeueMessage(0) returns null when nothing is queued, so each loop drains its queue
            // fully. Session messages go first, so a Joined message is handled before video and
            // variable data read in the same pass.
            while ((sessionMessage = _sessionStream.DequeueMessage(0)) != null)
                HandleIncomingSessionMessage(sessionMessage);
                
            // process any incoming video messages
            Object videoMessage;
            while ((videoMessage = _videoStream.DequeueMessage(0)) != null)
                _videoWrapper.HandleIncomingMessage(videoMessage);

            // process any incoming variable messages
            Object valueMessage;
            while ((valueMessage = _valueStream.DequeueMessage(0)) != null)
                _variables.HandleIncomingMessage(valueMessage);

            // a timer that a later connect replaced ends here, so that only one timer runs
            if (sender == _timer)
                ((System.Timers.Timer)sender).Start();
        }

        /// <summary>
        /// Method for handling incoming session messages from the GT client.
        /// </summary>
        /// <param name="message">object containing the data being sent from the other end</param>
        private void HandleIncomingSessionMessage(SessionMessage message)
        {
            // if we got a connect session message
            if (message.Action == SessionAction.Joined)
            {
                // establish Skype connection
                _variables.homeSkypeHandle = _audioWrapper.CurrentHandle();
                // A fixed status string is published to the shared variables on every join.
                _variables.homeStatus = "Robin's Home Office";

                // update the interface
                this.AddChatMessage("MEdia Space", "Connected!");
                // _connected is static, so it is shared by every HomeForm instance.
                _connected = true;
                this.SetConnected(true);
                // The phone button is enabled here on join and again whenever the office sends a
                // non-null Skype handle.
                this.SetPhoneButtonEnabled(true);
                this.SetPhoneButtonStatus(NOT_CONNECTED);
                this.SetDocumentButtonEnabled(true);
                this.SetToolsButtonEnabled(true);
                this.SetRemoteImage(null);
            }

            // if we got a disconnect session message
            if (message.Action == SessionAction.Left || message.Action == SessionAction.Inactive)
            {
                // adjust the interface
                _connected = false;
                this.SetConnected(false);
                this.SetPhoneButtonEnabled(false);
                this.SetPhoneButtonStatus(NOT_CONNECTED);
                this.SetDoorButtonEnabled(false);
                this.SetDocumentButtonEnabled(false);
                this.SetToolsButtonEnabled(false);
                this.SetLocalImage(null);
                this.SetRemoteImage(null);

                // if were on a phone call end it
                if (_audioWrapper != null && _audioWrapper.IsTalking())
                    _audioWrapper.StopCall();
                
                // update video wrapper
                _videoWrapper.SetStream(null);
                this.AddChatMessage("MEdia Space", "Disconnected from the office node");
            }
        }

        /// <summary>
        /// Method for handling gt client connection errors and dynamically adjusting the video streaming frame rate.
        /// </summary>
        /// <param name="summary">error summary reported by the gt client</param>
        private void _client_ErrorEvent(ErrorSummary summary)
        {
            // Any error code not listed below is ignored.
            switch (summary.ErrorCode)
            {
                // both errors mean the session with the other end was lost
                case (SummaryErrorCode.RemoteUnavailable):
                case (SummaryErrorCode.UserException):

                    // session was lost so update interface and plain message to user
                    AddChatMessage("MEdia Space", "Experiencing network difficulties...");
                    // Reuses the normal disconnect path by building a Left message locally. The
                    // channel and id of 0 are placeholders for the constructor.
                    HandleIncomingSessionMessage(new SessionMessage(0, 0, SessionAction.Left));

                    break;

                // raised when gt's transport is backlogged
                case (SummaryErrorCode.TransportBacklogged):
                              
                    // reduce video framerate while the connection is busy
                    _videoWrapper.SlowDown();

                    // The frame rate is lowered here and only raised again by a call change or a
                    // new video configuration.
                    break;
            }
        }

        /// <summary>
        /// Method for handling events when a call is connected or disconnected.
        /// </summary>
        /// <param name="talking">status of the call</param>
        private void audioWrapper_CallConnected(bool talking)
        {
            // Calls get the fast frame rate and idle time the slow one. The same rule is applied
            // when the video configuration changes.
            _talking = talking;
            SetPhoneButtonStatus(_talking);

            // adjust frame rate on call status
            if (_talking)
                _videoWrapper.SetFramerate(_variables.homeFrameRateFast);
            else
                _videoWrapper.SetFramerate(_variables.homeFrameRateSlow);
        }

        /// <summary>
        /// Method for handling door actution available event from the shared variable object.
        /// </summary>
        /// <param name="available">status of the door</param>
        private void _variables_DoorActuationAvailable(bool available)
        {
            // The door button is enabled only while the shared variables report the door as
            // available.
            SetDoorButtonEnabled(available);
        }

        /// <summary>
        /// Method for handling doorbell status changed event from the shared variables object.
        /// </summary>
        /// <param name="status">status of the doorbell</param>
        private void _variables_DoorbellStatusChanged(bool status)
        {
        }

        /// <summary>
        /// Method for handling home message change event from the shared variables object.
        /// </summary>
        /// <param name="message">home text message</param>
        private void _variables_HomeMessageChanged(string message)
        {
            // print the incoming text message
            if(message != null)
                AddChatMessage("Home", message);
        }

        /// <summary>
        /// Method for handling home video configuration event from the shared variables object.
        /// </summary>
        /// <param name="protocol">protocol for video capture</param>
        /// <param name="compression">image compression level</param>
        /// <param name="frameRateSlow">slow frame rate when idle</param>
        /// <param name="frameRateFast">fast frame rate during call</param>
        private void _variables_HomeVideoConfigurationChanged(Constants.VIDEO_PROTOCOLS protocol,
            int compression, double frameRateSlow, double frameRateFast)
        {
            // if video wrapper was allocated set the new video configuration
            if (_videoWrapper != null)
            {
                // New settings are applied to the running capture. The frame rate is chosen by the
                // current call state, so a change during a call keeps the fast rate.
                _videoWrapper.SetVideoProtocol(protocol);
                _videoWrapper.SetJPEGCompression(compression);

                // adjust framerate based on call status
                if (_talking)
                    _videoWrapper.SetFramerate(frameRateFast);
                else
                    _videoWrapper.SetFramerate(frameRateSlow);
            }
        }

        /// <summary>
        /// Method for handling office message change event from the shared variables object.
        /// </summary>
        /// <param name="message">office text message</param>
        private void _variables_OfficeMessageChanged(string message)
        {
            // print the incoming text message
            if (message != null)
                AddChatMessage("Office", message);
        }

        /// <summary>
        /// Method for handling office skype handle changed event from the shared variables object.
        /// </summary>
        /// <param name="skypeHandle">office skype handle</param>
        private void _variables_OfficeSkypeHandleChanged(string skypeHandle)
        {
            // set the skype handle that will be used for call routing
            _audioWrapper.SetSinkUsername(skypeHandle);

            // if there is a handle enable the call button
            if (skypeHandle != null)
                SetPhoneButtonEnabled(true);
            else
                SetPhoneButtonEnabled(false);
        }
    
        /// <summary>
        /// Set the interface for the connect button.
        /// </summary>
        /// <param name="connected">on/off status of the connect button.</param>
        public void SetConnected(bool connected)
        {
            // The network timer's and the call's threads call this too, so the image is set on
            // the window's thread, as Mono's painting requires.
            OnWindowThread(delegate
            {
                // if connected
                if (connected)
                    this.connectButton.Image = MEdiaSpaceHome.Properties.Resources.disconnect;
                // not connected
                else
                    this.connectButton.Image = MEdiaSpaceHome.Properties.Resources.connect;
            });
        }

        /// <summary>
        /// Enables or disables the door button.
        /// </summary>
        /// <param name="enabled">on/off status of the door button.</param>
        public void SetDoorButtonEnabled(bool enabled)
        {
            EnableControl(this.doorButton, enabled);
        }

        /// <summary>
        /// Enables or disables the document button.
        /// </summary>
        /// <param name="enabled">on/off status of the document button.</param>
        public void SetDocumentButtonEnabled(bool enabled)
        {
            EnableControl(this.documentButton, enabled);
        }

        /// <summary>
        /// Enables or disables the tools button.
        /// </summary>
        /// <param name="enabled">on/off status of the tools button.</param>
        public void SetToolsButtonEnabled(bool enabled)
        {
            EnableControl(this.toolsButton, enabled);
        }

        /// <summary>
        /// Enables or disables the phone button.
        /// </summary>
        /// <param name="enabled">on/off status of the phone button.</param>
        public void SetPhoneButtonEnabled(bool enabled)
        {
            EnableControl(this.phoneButton, enabled);
        }

        /// <summary>
        /// Sets the phone button status.
        /// </summary>
        /// <param name="talking">on/off status of the phone call object.</param>
        public void SetPhoneButtonStatus(bool talking)
        {
            // The network timer's and the call's threads call this too, so the image is set on
            // the window's thread, as Mono's painting requires.
            OnWindowThread(delegate
            {
                // if a call is active
                if (talking)
                    this.phoneButton.Image = MEdiaSpaceHome.Properties.Resources.redphone;
                // not in a call
                else
                    this.phoneButton.Image = MEdiaSpaceHome.Properties.Resources.greenphone;
            });
        }

        /// <summary>
        /// Method for setting the motion detection bar.
        /// </summary>
        /// <param name="value">the value of the motion</param>
        /// <param name="timestamp">timestamp when the motion occurs</param>
        public void SetMotionDetection(int value, DateTime timestamp)
        {
        }

        /// <summary>
        /// Delegate method for setting the remote image from a different thread than
        /// the one that created this window object.
        /// </summary>
        /// <param name="image">incoming image from remote end</param>
        public void SetRemoteImage(Image image)
        {
            // if the window is minimized ignore the image
            if (this.WindowState == FormWindowState.Minimized)
                return;

            // update the remote image view
            DisplayImageInPictureBox(this.incomingPictureBox, image);
        }

        /// <summary>
        /// Delegate method for setting the local image from a different thread than
        /// the one that created this window object.
        /// </summary>
        /// <param name="image">captured image from the local camera</param>
        public void SetLocalImage(Image image)
        {
            // if the window is minimized ignore the image
            if (this.WindowState == FormWindowState.Minimized)
                return;

            // mirror local images and update the local image view
            if (image != null)
                image.RotateFlip(RotateFlipType.RotateNoneFlipX);
            // RotateFlip changes the passed image itself, so any other holder of this instance
            // also sees it mirrored. A null image clears the view without flipping.
            DisplayImageInPictureBox(this.outgoingPictureBox, image);
        }

        /// <summary>
        /// Delegate method for adding chat messages from a different thread than the one
        /// that created this window object.
        /// </summary>
        /// <param name="sender">sender of the chat message</param>
        /// <param name="message">contents of the chat message</param>
        public void AddChatMessage(String sender, String message)
        {
            // adjust the notification icon when the window is minimized
            if (this.WindowState == FormWindowState.Minimized)
            {
                // Chat lines pop up from the tray for 5 seconds while minimized; they are still
                // appended to the chat below.
                this.notifyIcon.ShowBalloonTip(5000, sender, message, ToolTipIcon.Info);
            }

            // add the sender and message to the chat room, reading the chat on the window's
            // thread so that lines added from two threads at once are both kept
            OnWindowThread(delegate
            {
                DisplayTextInControl(this.chatOutputBox, this.chatOutputBox.Text + sender + ": " +
                    message + Environment.NewLine);
            });
            // Focus returns to the input box after every message, including status lines.
            FocusOnControl(this.chatInputBox);
        }

        /// <summary>
        /// Delegate method for clearing the chat room from a different thread than the
        /// one that created this window object.
        /// </summary>
        public void ClearChatSpool()
        {
            // removes everything in the chat room
            DisplayTextInControl(this.chatOutputBox, "");
        }
    }
}
