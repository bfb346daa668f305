using System;
using System.Windows.Forms;
using System.Drawing;

namespace DradaTo.Components.Pureiblocker {
    public partial class PureButton : UserControl {
        /// <summary>
        /// Stored only; the images change in PureButton_Load, so a Mode set after the control has
        /// loaded has no visible effect.
        /// </summary>
        private ButtonMode m_modeButton;

        public enum ButtonMode {
            Normal,
            Alow,
            Block
        }

        [System.ComponentModel.Browsable(true)]
        public ButtonMode Mode { 
            get { return m_modeButton; }
            set { m_modeButton = value; }
        }

        [System.ComponentModel.Browsable(true)]
        public string ButtonText {
            get {
                return m_labelMain.Text;
            }
            set {
                m_labelMain.Text = value;
            }
        }

        [System.ComponentModel.Browsable(true)]
        public new bool Enabled {
            get {
                return base.Enabled;
            }
            set {
                base.Enabled = value;
                if (value) {
                    this.BackgroundImage = m_picNormal.Image;
                    this.Cursor = System.Windows.Forms.Cursors.Hand;
                } else {
                    this.BackgroundImage = m_picDisabled.Image;
                    this.Cursor = System.Windows.Forms.Cursors.No;
                }
            }
        }

        /// <summary>
        /// The label fills the whole control, so the background image is the only visible face of
        /// the button.
        /// </summary>
        public PureButton() {
            InitializeComponent();
            this.BackgroundImage = m_picNormal.Image;
        }

        private void m_labelMain_MouseEnter(object sender, EventArgs e) {
            if (Enabled) {
                this.BackgroundImage = m_picHover.Image;
            }
        }

        private void m_labelMain_MouseLeave(object sender, EventArgs e) {
            if (Enabled) {
                this.BackgroundImage = m_picNormal.Image;
            }
        }

        /// <summary>
        /// The label is docked to fill and takes every click, so the click is re-raised as this
        /// control's Click. Nothing is raised while disabled.
        /// </summary>
        private void m_labelMain_Click(object sender, EventArgs e) {
            if (Enabled) {
                this.OnClick(e);
            }
        }

        /// <summary>
        /// Replaces the normal and hover images with the mode's colours, so MouseLeave restores the
        /// green or red face. Assigning Enabled to itself re-applies the disabled image if the
        /// control starts disabled.
        /// </summary>
        private void PureButton_Load(object sender, EventArgs e) {
            if (Mode == ButtonMode.Alow) {
                this.BackgroundImage = m_picGreen.Image;
                this.m_picNormal.Image = m_picGreen.Image;
                this.m_picHover.Image = m_picBlue.Image;
                this.Enabled = this.Enabled;
            } else if (Mode == ButtonMode.Block) {
                this.BackgroundImage = m_picRed.Image;
                this.m_picNormal.Image = m_picRed.Image;
                this.m_picHover.Image = m_picBlue.Image;
                this.Enabled = this.Enabled;
            }
        }
    }
}
