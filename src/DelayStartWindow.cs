using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace DallaRo
{
    /// <summary>
    /// Shows a windowwith a progress bar during delayed start.
    /// </summary>
    public class DelayStartWindow : Form
    {
        /// <summary>
        /// Set in Load, not the constructor, so the delay counts from when the window is shown
        /// rather than from when it was built.
        /// </summary>
        private DateTime _delayStartTime;

        /// <summary>
        /// Create new instance of <see cref="DelayStartWindow"/>
        /// </summary>
        public DelayStartWindow(int delay)
        {
            InitializeComponent();
            DelayStart = TimeSpan.FromSeconds(delay);
        }

        /// <summary>
        /// Delayed start time interval
        /// </summary>
        public TimeSpan DelayStart { get; set; }

        /// <summary>
        /// Runs every 500 ms. A 10 s delay gives 5% per tick; at 7.3 s it shows round(73.0) = 73.
        /// </summary>
        private void _delayStartTimer_Tick(object sender, EventArgs e)
        {
            // Calculate elapsed delay
            var elapsed = DateTime.UtcNow - _delayStartTime;

            // Update progress bar value
            var progressPercents = (int)Math.Round(100 * elapsed.TotalMilliseconds / DelayStart.TotalMilliseconds);

            // If timer is overdue - close the window
            if (elapsed >= DelayStart || elapsed.Ticks < 0)
            {
                // Stop first so no further tick runs against a closing form.
                _delayStartTimer.Stop();
                Close();
            }
            else
            {
                // Correct progress bar value
                _delayStartProgressBar.Value = progressPercents > 100 ? 100 : progressPercents;
            }
        }

        private void DelayStartWindow_Load(object sender, EventArgs e)
        {
            // UtcNow is used so daylight-saving changes do not shift the elapsed time.
            _delayStartTime = DateTime.UtcNow;
            _delayStartTimer.Start();
        }

        /// <summary>
        /// Dispose managed resources
        /// </summary>
        /// <param name="disposing">if set to <c>true</c> - release managed and unmanaged resources of components container; otherwise - only unmanaged ones.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        private ProgressBar _delayStartProgressBar;
        private Timer _delayStartTimer;
        private IContainer components;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this._delayStartProgressBar = new System.Windows.Forms.ProgressBar();
            this._delayStartTimer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // _delayStartProgressBar
            // 
            this._delayStartProgressBar.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Right)));
            this._delayStartProgressBar.Location = new System.Drawing.Point(8, 8);
            this._delayStartProgressBar.Name = "_delayStartProgressBar";
            this._delayStartProgressBar.Size = new System.Drawing.Size(215, 24);
            this._delayStartProgressBar.TabIndex = 0;
            // 
            // _delayStartTimer
            // 
            this._delayStartTimer.Interval = 500;
            this._delayStartTimer.Tick += new System.EventHandler(this._delayStartTimer_Tick);
            // 
            // DelayStartWindow
            // 
            this.AllowDrop = true;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(232, 38);
            this.Controls.Add(this._delayStartProgressBar);
            this.Name = "DelayStartWindow";
            this.Text = "BrivaVia Player";
            this.Load += new System.EventHandler(this.DelayStartWindow_Load);
            this.ResumeLayout(false);

        }
    }
}
