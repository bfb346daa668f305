/*
 * Asks the user about one blocked domain from whatever thread needs the answer. ShowDialog builds
 * and shows the modal form on formPopup's window thread, blocks the caller until it closes, and
 * reads the checkbox there. Domain must be set first, since the label is made from it at that
 * moment.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DradaTo.Components.Pureiblocker {
    /// <summary>
    /// Asks whether a site the rating service blocked may be opened. ShowDialog gives
    /// DialogResult.Yes to allow it and No to keep it blocked; Always asks for the answer to be kept.
    /// </summary>
    public class formOverride : Form {
        private Label m_labelText;
        private CheckBox m_checkAlways;
        private PureButton m_buttonAllow;
        private PureButton m_buttonBlock;
        private string m_sDomain;
        private bool m_bAlways;

        public string Domain {
            get { return m_sDomain; }
            set { m_sDomain = value; }
        }

        public bool Always {
            get { return m_bAlways; }
        }

        /// <summary>
        /// Builds the dialog and shows it on the library's window thread (see formPopup), while the
        /// calling thread waits for the answer; Always then tells whether it is to be kept.
        /// </summary>
        public new DialogResult ShowDialog() {
            DialogResult result = DialogResult.None;
            // Invoke runs the delegate synchronously on the window thread, so result and m_bAlways
            // are set before the method returns. The controls are also created on that thread.
            formPopup.WindowThread.Invoke((MethodInvoker)delegate() {
                InitializeComponent();
                m_labelText.Text = "The site " + m_sDomain + " has been blocked. Do you want to open it?";
                result = base.ShowDialog();
                m_bAlways = m_checkAlways.Checked;
            });
            return result;
        }

        private void m_buttonAllow_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.Yes;
        }

        private void m_buttonBlock_Click(object sender, EventArgs e) {
            this.DialogResult = DialogResult.No;
        }

        private void InitializeComponent() {
            this.m_labelText = new Label();
            this.m_checkAlways = new CheckBox();
            this.m_buttonAllow = new PureButton();
            this.m_buttonBlock = new PureButton();
            this.SuspendLayout();
            this.m_labelText.Location = new Point(12, 12);
            this.m_labelText.Size = new Size(296, 48);
            this.m_checkAlways.Location = new Point(12, 64);
            this.m_checkAlways.Name = "m_checkAlways";
            this.m_checkAlways.Size = new Size(296, 20);
            this.m_checkAlways.Text = "Always use this answer for this site";
            this.m_buttonAllow.ButtonText = "Allow";
            this.m_buttonAllow.Location = new Point(114, 92);
            this.m_buttonAllow.Mode = PureButton.ButtonMode.Alow;
            this.m_buttonAllow.Name = "m_buttonAllow";
            this.m_buttonAllow.Click += new EventHandler(this.m_buttonAllow_Click);
            this.m_buttonBlock.ButtonText = "Block";
            this.m_buttonBlock.Location = new Point(215, 92);
            this.m_buttonBlock.Mode = PureButton.ButtonMode.Block;
            this.m_buttonBlock.Name = "m_buttonBlock";
            this.m_buttonBlock.Click += new EventHandler(this.m_buttonBlock_Click);
            this.BackColor = Color.White;
            this.ClientSize = new Size(320, 136);
            this.Controls.Add(this.m_labelText);
            this.Controls.Add(this.m_checkAlways);
            this.Controls.Add(this.m_buttonAllow);
            this.Controls.Add(this.m_buttonBlock);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formOverride";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Pureiblocker";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
