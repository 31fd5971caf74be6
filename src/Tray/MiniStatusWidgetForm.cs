using System;
using System.Drawing;
using System.Windows.Forms;

namespace LiveSoundRack.Tray
{
    internal sealed class WidgetCheckedChangedEventArgs : EventArgs
    {
        public WidgetCheckedChangedEventArgs(bool isChecked)
        {
            IsChecked = isChecked;
        }

        public bool IsChecked { get; private set; }
    }

    /// <summary>
    /// The small always-on-top status window: one check box per part, the licence countdown, and
    /// buttons to hide it or quit the tray. The events are raised for the user's clicks only; boxes
    /// set by ApplyState raise nothing.
    /// </summary>
    internal sealed class MiniStatusWidgetForm : Form
    {
        private readonly FlowLayoutPanel commandPanel;
        private readonly CheckBox serverBox;
        private readonly CheckBox serverWebBox;
        private readonly CheckBox asioBox;
        private readonly CheckBox recordBox;
        private readonly CheckBox playbackBox;
        private readonly CheckBox clientBox;
        private readonly Label licenseLabel;
        /// <summary>
        /// True only while ApplyState runs; the CheckedChanged handlers raise nothing while it is
        /// set.
        /// </summary>
        private bool applyingState;

        public MiniStatusWidgetForm()
        {
            Text = "LiveSoundRack";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // All boxes, the licence label and both buttons live in this one panel, so
            // SetCommandAvailability enables or disables them together, Quit included.
            commandPanel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            serverBox = AddBox("Server", (sender, args) => ServerCheckedChanged?.Invoke(this, args));
            // Server.Web has no handler, so toggling it never raises an event; it only shows the
            // state passed to ApplyState.
            serverWebBox = AddBox("Server.Web", null);
            asioBox = AddBox("ASIO", (sender, args) => AsioCheckedChanged?.Invoke(this, args));
            recordBox = AddBox("Record", (sender, args) => RecordCheckedChanged?.Invoke(this, args));
            playbackBox = AddBox("Playback", (sender, args) => PlaybackCheckedChanged?.Invoke(this, args));
            clientBox = AddBox("Client", (sender, args) => ClientCheckedChanged?.Invoke(this, args));
            licenseLabel = new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 6) };
            commandPanel.Controls.Add(licenseLabel);
            var hideButton = new Button { Text = "Hide to tray", AutoSize = true };
            hideButton.Click += (sender, args) => HideToTrayChecked?.Invoke(this, EventArgs.Empty);
            var quitButton = new Button { Text = "Quit", AutoSize = true };
            quitButton.Click += (sender, args) => QuitTrayChecked?.Invoke(this, EventArgs.Empty);
            commandPanel.Controls.Add(hideButton);
            commandPanel.Controls.Add(quitButton);
            Controls.Add(commandPanel);
            // Uses the size known at construction; calling this again after the auto-sized layout
            // changes restores the corner gap.
            MoveToBottomRight();
        }

        public event EventHandler<WidgetCheckedChangedEventArgs> ServerCheckedChanged;
        public event EventHandler<WidgetCheckedChangedEventArgs> AsioCheckedChanged;
        public event EventHandler<WidgetCheckedChangedEventArgs> RecordCheckedChanged;
        public event EventHandler<WidgetCheckedChangedEventArgs> PlaybackCheckedChanged;
        public event EventHandler<WidgetCheckedChangedEventArgs> ClientCheckedChanged;
        public event EventHandler HideToTrayChecked;
        public event EventHandler QuitTrayChecked;

        public void ApplyState(
            bool serverChecked,
            bool serverEnabled,
            bool serverWebChecked,
            bool serverWebEnabled,
            bool asioChecked,
            bool asioEnabled,
            bool recordChecked,
            bool recordEnabled,
            bool playbackChecked,
            bool playbackEnabled,
            bool clientChecked,
            bool clientEnabled)
        {
            applyingState = true;
            try
            {
                SetBox(serverBox, serverChecked, serverEnabled);
                SetBox(serverWebBox, serverWebChecked, serverWebEnabled);
                SetBox(asioBox, asioChecked, asioEnabled);
                SetBox(recordBox, recordChecked, recordEnabled);
                SetBox(playbackBox, playbackChecked, playbackEnabled);
                SetBox(clientBox, clientChecked, clientEnabled);
            }
            finally
            {
                // Reset in finally so an exception from a box setter cannot leave later user
                // clicks silenced.
                applyingState = false;
            }
        }

        /// <summary>
        /// A blinking countdown alternates between the warning and the dimmed colour.
        /// </summary>
        public void SetLicenseStatus(bool licensed, bool available, string countdown, bool blinkOn)
        {
            if (licensed)
            {
                licenseLabel.Text = "License: Licensed";
            }
            else
            {
                // The countdown is shown as given; available only chooses between the Demo and
                // License prefixes.
                licenseLabel.Text = (available ? "Demo: " : "License: ") + countdown;
            }
            // Licensed text never blinks. Otherwise blinkOn false gives the grey colour, so
            // callers toggle blinkOn to make it blink.
            licenseLabel.ForeColor = licensed || blinkOn ? SystemColors.ControlText : SystemColors.GrayText;
        }

        public void SetCommandAvailability(bool available)
        {
            commandPanel.Enabled = available;
        }

        public void MoveToBottomRight()
        {
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // Keeps a 12-pixel gap inside the working area, which leaves out the taskbar. For a
            // 1920x1040 area at the origin and a 200x180 form, the location is (1708, 848).
            Location = new Point(area.Right - Width - 12, area.Bottom - Height - 12);
        }

        private CheckBox AddBox(string text, EventHandler<WidgetCheckedChangedEventArgs> clicked)
        {
            var box = new CheckBox { Text = text, AutoSize = true };
            box.CheckedChanged += (sender, args) =>
            {
                if (!applyingState && clicked != null)
                {
                    // The constructor's lambdas re-raise this with the form as sender, so handlers
                    // never see the check box.
                    clicked(box, new WidgetCheckedChangedEventArgs(box.Checked));
                }
            };
            commandPanel.Controls.Add(box);
            return box;
        }

        private static void SetBox(CheckBox box, bool isChecked, bool enabled)
        {
            // Assigning the current value raises no CheckedChanged; a real change does, and
            // applyingState keeps it silent.
            box.Checked = isChecked;
            box.Enabled = enabled;
        }
    }
}
