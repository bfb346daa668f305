namespace DradaTo.Components.Pureiblocker  {
    partial class PureButton  {
        /// <summary> Required designer variable. </summary>
        private System.ComponentModel.IContainer components = null;
        
        /// <summary> Clean up any resources being used. </summary>
        protected override void Dispose(bool disposing)  {
            if (disposing && (components != null))  { components.Dispose();  }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> Required method for designer support - do not modify this method's contents. </summary>
        private void InitializeComponent()  {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PureButton));
            this.m_labelMain = new System.Windows.Forms.Label();
            this.m_picNormal = new System.Windows.Forms.PictureBox();
            this.m_picHover = new System.Windows.Forms.PictureBox();
            this.m_picDisabled = new System.Windows.Forms.PictureBox();
            this.m_picGreen = new System.Windows.Forms.PictureBox();
            this.m_picRed = new System.Windows.Forms.PictureBox();
            this.m_picBlue = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.m_picNormal)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picHover)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picDisabled)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picGreen)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picRed)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picBlue)).BeginInit();
            this.SuspendLayout();
            // 
            // m_labelMain
            // 
            this.m_labelMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_labelMain.Location = new System.Drawing.Point(0, 0);
            this.m_labelMain.Name = "m_labelMain";
            this.m_labelMain.Size = new System.Drawing.Size(80, 32);
            this.m_labelMain.TabIndex = 0;
            this.m_labelMain.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.m_labelMain.MouseLeave += new System.EventHandler(this.m_labelMain_MouseLeave);
            this.m_labelMain.Click += new System.EventHandler(this.m_labelMain_Click);
            this.m_labelMain.MouseEnter += new System.EventHandler(this.m_labelMain_MouseEnter);
            // 
            // m_picNormal
            // 
            this.m_picNormal.Image = ((System.Drawing.Image)(resources.GetObject("m_picNormal.Image")));
            this.m_picNormal.Location = new System.Drawing.Point(89, 84);
            this.m_picNormal.Name = "m_picNormal";
            this.m_picNormal.Size = new System.Drawing.Size(80, 32);
            this.m_picNormal.TabIndex = 1;
            this.m_picNormal.TabStop = false;
            this.m_picNormal.Visible = false;
            // 
            // m_picHover
            // 
            this.m_picHover.Image = ((System.Drawing.Image)(resources.GetObject("m_picHover.Image")));
            this.m_picHover.Location = new System.Drawing.Point(3, 84);
            this.m_picHover.Name = "m_picHover";
            this.m_picHover.Size = new System.Drawing.Size(80, 32);
            this.m_picHover.TabIndex = 1;
            this.m_picHover.TabStop = false;
            this.m_picHover.Visible = false;
            // 
            // m_picDisabled
            // 
            this.m_picDisabled.Image = ((System.Drawing.Image)(resources.GetObject("m_picDisabled.Image")));
            this.m_picDisabled.Location = new System.Drawing.Point(175, 84);
            this.m_picDisabled.Name = "m_picDisabled";
            this.m_picDisabled.Size = new System.Drawing.Size(80, 32);
            this.m_picDisabled.TabIndex = 1;
            this.m_picDisabled.TabStop = false;
            this.m_picDisabled.Visible = false;
            // 
            // m_picGreen
            // 
            this.m_picGreen.Image = ((System.Drawing.Image)(resources.GetObject("m_picGreen.Image")));
            this.m_picGreen.Location = new System.Drawing.Point(89, 122);
            this.m_picGreen.Name = "m_picGreen";
            this.m_picGreen.Size = new System.Drawing.Size(80, 32);
            this.m_picGreen.TabIndex = 1;
            this.m_picGreen.TabStop = false;
            this.m_picGreen.Visible = false;
            // 
            // m_picRed
            // 
            this.m_picRed.Image = ((System.Drawing.Image)(resources.GetObject("m_picRed.Image")));
            this.m_picRed.Location = new System.Drawing.Point(3, 122);
            this.m_picRed.Name = "m_picRed";
            this.m_picRed.Size = new System.Drawing.Size(80, 32);
            this.m_picRed.TabIndex = 1;
            this.m_picRed.TabStop = false;
            this.m_picRed.Visible = false;
            // 
            // m_picBlue
            // 
            this.m_picBlue.Image = ((System.Drawing.Image)(resources.GetObject("m_picBlue.Image")));
            this.m_picBlue.Location = new System.Drawing.Point(175, 122);
            this.m_picBlue.Name = "m_picBlue";
            this.m_picBlue.Size = new System.Drawing.Size(80, 32);
            this.m_picBlue.TabIndex = 1;
            this.m_picBlue.TabStop = false;
            this.m_picBlue.Visible = false;
            // 
            // PureButton
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.m_picDisabled);
            this.Controls.Add(this.m_picRed);
            this.Controls.Add(this.m_picBlue);
            this.Controls.Add(this.m_picGreen);
            this.Controls.Add(this.m_picHover);
            this.Controls.Add(this.m_picNormal);
            this.Controls.Add(this.m_labelMain);
            this.Cursor = System.Windows.Forms.Cursors.Hand;
            this.Name = "PureButton";
            this.Size = new System.Drawing.Size(80, 32);
            this.Load += new System.EventHandler(this.PureButton_Load);
            ((System.ComponentModel.ISupportInitialize)(this.m_picNormal)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picHover)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picDisabled)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picGreen)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picRed)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picBlue)).EndInit();
            this.ResumeLayout(false);
        }
        #endregion

        private System.Windows.Forms.Label m_labelMain;
        private System.Windows.Forms.PictureBox m_picNormal;
        private System.Windows.Forms.PictureBox m_picHover;
        private System.Windows.Forms.PictureBox m_picDisabled;
        private System.Windows.Forms.PictureBox m_picGreen;
        private System.Windows.Forms.PictureBox m_picRed;
        private System.Windows.Forms.PictureBox m_picBlue;
    }
}
