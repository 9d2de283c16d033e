/*
 * A fixed-size, centred dialog whose only control is a label that fills the window and says an
 * update check is under way.
 */
using System.Windows.Forms;

namespace ZenvoRio
{
    /// <summary>
    /// Shown while the update check runs at start.
    /// </summary>
    public partial class frmCheckUpdates : Form
    {
        public frmCheckUpdates()
        {
            InitializeComponent();
        }

        private System.Windows.Forms.Label lblChecking;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.lblChecking = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // lblChecking
            // 
            this.lblChecking.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblChecking.Name = "lblChecking";
            this.lblChecking.Text = "Checking for updates...";
            this.lblChecking.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // frmCheckUpdates
            // 
            this.ClientSize = new System.Drawing.Size(300, 80);
            this.Controls.Add(this.lblChecking);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "frmCheckUpdates";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "RENBEMEX Convert";
            this.ResumeLayout(false);
        }

        #endregion
    }
}
