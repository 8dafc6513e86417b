/*
 * Builds a fixed-size dialog from one AppConfig.Load() result and stacks one labelled row per
 * setting, top to bottom, in the order the constructor asks for them. The shared row counter sets
 * each row's position, and it also places the Save button and sizes the window after the last row.
 * Each control's Name is its AppConfig field, so callers can find it through Controls["..."]. Save
 * copies every control back into the same AppConfig instance and writes it. If the write fails, a
 * warning box is shown and the dialog stays open.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace XPNetwork
{
    /// <summary>
    /// Settings.exe: one window with a control for each AppConfig field. Save writes XPNetwork.ini,
    /// which the running tray watches and applies.
    /// </summary>
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// Save changes and writes this same instance, so any field the form does not set keeps the
        /// value it was loaded with.
        /// </summary>
        private readonly AppConfig config = AppConfig.Load();
        /// <summary>
        /// Top of the next row in client pixels. Each AddRow call adds 27, so after the thirteen
        /// rows built here it is 351.
        /// </summary>
        private int row;

        /// <summary>
        /// WinForms needs a single-threaded apartment on the thread that runs the message loop.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SettingsForm());
        }

        public SettingsForm()
        {
            Text = "XP Network Settings";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Font = new Font("Tahoma", 8.25f);
            ComboBox skin = AddChoice("Skin", ProductInfo.SkinNames, config.Skin);
            CheckBox keepOnTop = AddCheck("KeepOnTop", "Keep on top", config.KeepOnTop);
            CheckBox hideFullscreen = AddCheck("HideFullscreen", "Hide over full-screen windows", config.HideFullscreen);
            CheckBox maskIPAddress = AddCheck("MaskIPAddress", "Mask IP addresses", config.MaskIPAddress);
            ComboBox position = AddChoice("Position", new[] { "Bottom", "Top", "Left", "Right" }, config.Position);
            NumericUpDown offsetX = AddNumber("OffsetX", config.OffsetX, -9999);
            NumericUpDown offsetY = AddNumber("OffsetY", config.OffsetY, -9999);
            CheckBox customDistance = AddCheck("CustomDistance", "Custom distance from the edge", config.CustomDistance);
            NumericUpDown edgeDistance = AddNumber("EdgeDistance", config.EdgeDistance, -9999);
            // Index 0 is not a device name. A saved device that is no longer attached falls back
            // to it through AddChoice.
            string[] devices = new[] { "Primary Monitor" }.Concat(Screen.AllScreens.Select(delegate(Screen screen) { return screen.DeviceName; })).ToArray();
            ComboBox displayDevice = AddChoice("DisplayDevice", devices, config.DisplayDevice);
            // Any Animation value other than exactly "Fade" shows as None, so saving then writes
            // "None".
            ComboBox animation = AddChoice("Animation", new[] { "Fade", "None" }, config.Animation == "Fade" ? "Fade" : "None");
            NumericUpDown hideDelay = AddNumber("HideDelay", config.HideDelay, 0);
            NumericUpDown speed = AddNumber("Speed", config.Speed, 0);
            // With row at 351 the button sits at y 359, 8 pixels below the last row. At x 252 and
            // width 80 its right edge is 332, the same as the field controls (126 + 206).
            Button save = new Button { Name = "Save", Text = "Save", Bounds = new Rectangle(252, row + 8, 80, 24) };
            // The SelectedItem casts hold because every list contains only strings and AddChoice
            // always selects an index of 0 or more.
            save.Click += delegate
            {
                config.Skin = (string)skin.SelectedItem;
                config.KeepOnTop = keepOnTop.Checked;
                config.HideFullscreen = hideFullscreen.Checked;
                config.MaskIPAddress = maskIPAddress.Checked;
                config.Position = (string)position.SelectedItem;
                config.OffsetX = (int)offsetX.Value;
                config.OffsetY = (int)offsetY.Value;
                config.CustomDistance = customDistance.Checked;
                config.EdgeDistance = (int)edgeDistance.Value;
                config.DisplayDevice = (string)displayDevice.SelectedItem;
                config.Animation = (string)animation.SelectedItem;
                config.HideDelay = (int)hideDelay.Value;
                config.Speed = (int)speed.Value;
                // The error is shown rather than rethrown, so the dialog and the user's choices
                // stay in place.
                try
                {
                    config.Save();
                }
                catch (Exception error)
                {
                    MessageBox.Show(error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(save);
            // Pressing Enter anywhere in the dialog clicks Save.
            AcceptButton = save;
            // The 44 pixels below the rows are an 8-pixel gap, the 24-pixel button and a 12-pixel
            // margin; with 351 this gives a height of 395.
            ClientSize = new Size(344, row + 44);
        }

        /// <summary>
        /// Adds a labelled control on the next row; the control is named after its AppConfig field.
        /// </summary>
        private T AddRow<T>(string field, string label, T control) where T : Control
        {
            // Labels take the left column (x 12, width 110) and sit 3 pixels below their control's
            // top edge.
            Controls.Add(new Label { Text = label, Bounds = new Rectangle(12, row + 15, 110, 20) });
            control.Name = field;
            control.Bounds = new Rectangle(126, row + 12, 206, 21);
            Controls.Add(control);
            row += 27;
            return control;
        }

        /// <summary>
        /// A value that is not in the list selects the first item, as the tray treats it.
        /// </summary>
        private ComboBox AddChoice(string field, string[] items, string value)
        {
            ComboBox choice = AddRow(field, field, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            choice.Items.AddRange(items);
            // Array.IndexOf returns -1 for a missing or null value, and Math.Max turns that into
            // 0. For example, Position "Middle" selects "Bottom".
            choice.SelectedIndex = Math.Max(0, Array.IndexOf(items, value));
            return choice;
        }

        private CheckBox AddCheck(string field, string label, bool value)
        {
            // The check box carries its own text, so the label is empty, but the row still takes
            // its 27 pixels.
            return AddRow(field, "", new CheckBox { Text = label, Checked = value });
        }

        private NumericUpDown AddNumber(string field, int value, int minimum)
        {
            NumericUpDown number = AddRow(field, field, new NumericUpDown { Minimum = minimum, Maximum = 99999 });
            // The value is clamped first because NumericUpDown throws when Value is outside
            // Minimum..Maximum. A HideDelay of -5 shows as 0, and saving then writes 0.
            number.Value = Math.Max(minimum, Math.Min(99999, value));
            return number;
        }
    }
}
