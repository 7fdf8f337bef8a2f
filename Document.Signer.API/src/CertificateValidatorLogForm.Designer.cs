namespace Document.Signer.API
{
    partial class CertificateValidatorLogForm
    {
        private System.Windows.Forms.TextBox txtLog;

        private void InitializeComponent()
        {
            this.txtLog = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // txtLog
            // 
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.txtLog.WordWrap = false;
            // 
            // CertificateValidatorLogForm
            // 
            this.ClientSize = new System.Drawing.Size(640, 480);
            this.Controls.Add(this.txtLog);
            this.Name = "CertificateValidatorLogForm";
            this.Text = "Certificate Validator Log";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
