using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DradaTo.Components.Pureiblocker {
    /// <summary>
    /// A small notice in the corner of the screen that closes itself after a few seconds, or when
    /// it is clicked. It takes no focus from the program the user is in.
    /// </summary>
    public class formPopup : Form {
        private const int m_ciDISPLAY_TIME = 5000;

        private Label m_labelTitle;
        private Label m_labelText;
        private System.Windows.Forms.Timer m_timerClose;

        private static Control m_controlThread;
        private static readonly object m_lockThread = new object();

        /// <summary>
        /// The one thread that makes and shows every window of this library, started on first use
        /// and kept: WinForms under Mono crashes when several threads make or draw windows at once.
        /// </summary>
        internal static Control WindowThread {
            get {
                lock (m_lockThread) {
                    if (m_controlThread == null) {
                        ManualResetEvent eventReady = new ManualResetEvent(false);
                        Thread thread = new Thread(delegate() {
                            m_controlThread = new Control();
                            m_controlThread.CreateControl();
                            eventReady.Set();
                            Application.Run();
                        });
                        thread.IsBackground = true;
                        thread.SetApartmentState(ApartmentState.STA);
                        thread.Start();
                        eventReady.WaitOne();
                    }
                    return m_controlThread;
                }
            }
        }

        /// <summary>
        /// Shows the notice on the library's window thread, so it may be called from any thread,
        /// and returns at once.
        /// </summary>
        public static void Message(string sTitle, string sText) {
            WindowThread.BeginInvoke((MethodInvoker)delegate() {
                new formPopup(sTitle, sText).Show();
            });
        }

        public formPopup(string sTitle, string sText) {
            InitializeComponent();
            this.Text = sTitle;
            m_labelTitle.Text = sTitle;
            m_labelText.Text = sText;
        }

        protected override bool ShowWithoutActivation {
            get { return true; }
        }

        private void formPopup_Load(object sender, EventArgs e) {
            Rectangle rectArea = Screen.PrimaryScreen.WorkingArea;
            this.Location = new Point(rectArea.Right - this.Width - 8, rectArea.Bottom - this.Height - 8);
            m_timerClose.Start();
        }

        private void formPopup_Close(object sender, EventArgs e) {
            Close();
            // A notice under a modal dialog is disabled and stays open; the timer tries again.
            if (IsDisposed) {
                m_timerClose.Stop();
            }
        }

        private void InitializeComponent() {
            this.m_labelTitle = new Label();
            this.m_labelText = new Label();
            this.m_timerClose = new System.Windows.Forms.Timer();
            this.SuspendLayout();
            this.m_labelTitle.Dock = DockStyle.Top;
            this.m_labelTitle.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold);
            this.m_labelTitle.Size = new Size(260, 40);
            this.m_labelTitle.TextAlign = ContentAlignment.MiddleLeft;
            this.m_labelTitle.Click += new EventHandler(this.formPopup_Close);
            this.m_labelText.Dock = DockStyle.Fill;
            this.m_labelText.TextAlign = ContentAlignment.MiddleLeft;
            this.m_labelText.Click += new EventHandler(this.formPopup_Close);
            this.m_timerClose.Interval = m_ciDISPLAY_TIME;
            this.m_timerClose.Tick += new EventHandler(this.formPopup_Close);
            this.BackColor = Color.White;
            this.ClientSize = new Size(260, 96);
            this.Controls.Add(this.m_labelText);
            this.Controls.Add(this.m_labelTitle);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Name = "formPopup";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.TopMost = true;
            this.Load += new EventHandler(this.formPopup_Load);
            this.ResumeLayout(false);
        }
    }
}
