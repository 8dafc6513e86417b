using System;
using System.Drawing;
using System.Windows.Forms;

namespace XPNetwork
{
    /// <summary>
    /// Clickable tile with a caption, a value line and a drop-down button image; a click anywhere
    /// on it raises ToggleRequested.
    /// </summary>
    internal sealed class SkinGroup : Panel
    {
        private readonly Label caption;
        private readonly Label value;
        private Image normalButton;
        private Image hotButton;
        private Image pressedButton;
        private bool expanded;
        private bool hovering;
        private bool pressing;
        private SkinDefinition skin;

        public event EventHandler ToggleRequested;

        public SkinGroup(string title)
        {
            DoubleBuffered = true;
            Cursor = Cursors.Hand;
            caption = new Label { Text = title, AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent, Cursor = Cursors.Hand };
            value = new Label { AutoEllipsis = true, BackColor = Color.Transparent,
                Cursor = Cursors.Hand };
            LoadButtonImages();
            EventHandler toggle = delegate
            {
                if (ToggleRequested != null)
                {
                    ToggleRequested(this, EventArgs.Empty);
                }
            };
            // The labels cover most of the panel, so each handler is attached to them too, or
            // clicks and hover over the text would be lost.
            Click += toggle;
            caption.Click += toggle;
            value.Click += toggle;
            MouseEnter += EnterTile;
            caption.MouseEnter += EnterTile;
            value.MouseEnter += EnterTile;
            MouseLeave += LeaveTile;
            caption.MouseLeave += LeaveTile;
            value.MouseLeave += LeaveTile;
            MouseDown += PressTile;
            caption.MouseDown += PressTile;
            value.MouseDown += PressTile;
            MouseUp += ReleaseTile;
            caption.MouseUp += ReleaseTile;
            value.MouseUp += ReleaseTile;
            Controls.Add(caption);
            Controls.Add(value);
        }

        private void LoadButtonImages()
        {
            normalButton = LoadPortableImage("dropdown-normal.png");
            hotButton = LoadPortableImage("dropdown-hot.png");
            pressedButton = LoadPortableImage("dropdown-pressed.png");
        }

        /// <summary>
        /// Copies into a new Bitmap so the file is not held open by Image.FromFile; returns null
        /// when the file is missing.
        /// </summary>
        private static Image LoadPortableImage(string name)
        {
            string path = System.IO.Path.Combine(ProductInfo.BaseDirectory, "Assets", name);
            if (!System.IO.File.Exists(path))
            {
                return null;
            }
            using (Image source = Image.FromFile(path))
            {
                return new Bitmap(source);
            }
        }

        private void EnterTile(object sender, EventArgs e)
        {
            hovering = true;
            Invalidate();
        }

        /// <summary>
        /// MouseLeave also fires when the pointer moves from the panel onto a child label; hover is
        /// cleared only once the pointer is really outside.
        /// </summary>
        private void LeaveTile(object sender, EventArgs e)
        {
            if (!ClientRectangle.Contains(PointToClient(Cursor.Position)))
            {
                hovering = false;
                pressing = false;
                Invalidate();
            }
        }

        private void PressTile(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                pressing = true;
                Invalidate();
            }
        }

        private void ReleaseTile(object sender, MouseEventArgs e)
        {
            pressing = false;
            Invalidate();
        }

        public string Value
        {
            get { return value.Text; }
            set { this.value.Text = value; }
        }

        public bool Expanded
        {
            get { return expanded; }
            set
            {
                expanded = value;
                Invalidate();
            }
        }

        public void ApplySkin(SkinDefinition definition)
        {
            skin = definition;
            BackColor = skin.GroupFill;
            ForeColor = skin.Text;
            caption.ForeColor = skin.Accent;
            value.ForeColor = skin.Text;
            // A new Font is created on every skin change and the old one is not disposed here.
            caption.Font = new Font("Tahoma", 8.25F, FontStyle.Bold);
            value.Font = new Font("Tahoma", 8.25F, FontStyle.Regular);
            LayoutChildren();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (normalButton != null) { normalButton.Dispose(); }
                if (hotButton != null) { hotButton.Dispose(); }
                if (pressedButton != null) { pressedButton.Dispose(); }
            }
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
        }

        private void LayoutChildren()
        {
            caption.Location = new Point(9, 5);
            // 39 px on the right leaves room for the 19 px button at Width - 27; Math.Max keeps
            // sizes at least 1 while the tile is tiny.
            caption.Size = new Size(Math.Max(1, Width - 39), 18);
            value.Location = new Point(9, 27);
            value.Size = new Size(Math.Max(1, Width - 18), Math.Max(1, Height - 31));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (skin == null)
            {
                return;
            }
            Rectangle outer = new Rectangle(0, 0, Width - 1, Height - 1);
            using (Pen dark = new Pen(skin.BorderDark))
            {
                e.Graphics.DrawRectangle(dark, outer);
            }
            using (Pen light = new Pen(skin.BorderLight))
            {
                e.Graphics.DrawLines(light, new Point[] {
                    new Point(1, Height - 2), new Point(1, 1), new Point(Width - 2, 1)
                });
            }
            // Pressed wins over hot, and hot over normal, each only if its image loaded; with no
            // images a system combo button is drawn instead.
            Image button = pressing && pressedButton != null ? pressedButton
                : (hovering && hotButton != null ? hotButton : normalButton);
            Rectangle buttonBounds = new Rectangle(Width - 27, 5, 19, 21);
            if (button != null)
            {
                e.Graphics.DrawImageUnscaled(button, buttonBounds.Location);
            }
            else
            {
                ControlPaint.DrawComboButton(e.Graphics, buttonBounds,
                    pressing ? ButtonState.Pushed : ButtonState.Normal);
            }
            if (expanded)
            {
                using (Pen accent = new Pen(skin.Accent))
                {
                    e.Graphics.DrawRectangle(accent, 2, 2, Width - 5, Height - 5);
                }
            }
            // Brings the labels in front of the painted frame; it runs inside OnPaint, so it
            // repeats on every repaint.
            caption.BringToFront();
            value.BringToFront();
        }
    }

    internal sealed class DetailPanel : Panel
    {
        private SkinDefinition skin;

        public DetailPanel()
        {
            DoubleBuffered = true;
        }

        public void ApplySkin(SkinDefinition definition)
        {
            skin = definition;
            BackColor = skin.Surface;
            ForeColor = skin.Text;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (skin == null)
            {
                return;
            }
            using (Pen dark = new Pen(skin.BorderDark))
            {
                e.Graphics.DrawRectangle(dark, 0, 0, Width - 1, Height - 1);
            }
            using (Pen light = new Pen(skin.BorderLight))
            {
                e.Graphics.DrawLines(light, new Point[] {
                    new Point(1, Height - 2), new Point(1, 1), new Point(Width - 2, 1)
                });
            }
        }
    }
}
