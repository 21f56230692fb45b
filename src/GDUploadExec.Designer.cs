namespace GDUploadExec
{
    partial class GDUploadExec
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GDUploadExec));
            this.IDC_STATIC_20 = new System.Windows.Forms.Label();
            this.IDC_STATIC_30 = new System.Windows.Forms.Label();
            this.RetryTimer = new System.Windows.Forms.Timer(this.components);
            this.ID_CANCEL = new System.Windows.Forms.Button();
            this.IDC_STATIC_40 = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.progressBar2 = new System.Windows.Forms.ProgressBar();
            this.IDC_STATIC_10 = new System.Windows.Forms.Label();
            this.IDC_TEXT_1 = new System.Windows.Forms.TextBox();
            this.ID_CB_70 = new System.Windows.Forms.CheckBox();
            this.ID_CLOSE = new System.Windows.Forms.Button();
            this.IDC_STATIC_50 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // IDC_STATIC_20
            // 
            resources.ApplyResources(this.IDC_STATIC_20, "IDC_STATIC_20");
            this.IDC_STATIC_20.Name = "IDC_STATIC_20";
            // 
            // IDC_STATIC_30
            // 
            resources.ApplyResources(this.IDC_STATIC_30, "IDC_STATIC_30");
            this.IDC_STATIC_30.Name = "IDC_STATIC_30";
            // 
            // RetryTimer
            // 
            this.RetryTimer.Interval = 6000;
            this.RetryTimer.Tick += new System.EventHandler(this.Retrytimer_Tick);
            // 
            // ID_CANCEL
            // 
            this.ID_CANCEL.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            resources.ApplyResources(this.ID_CANCEL, "ID_CANCEL");
            this.ID_CANCEL.Name = "ID_CANCEL";
            this.ID_CANCEL.UseVisualStyleBackColor = true;
            this.ID_CANCEL.Click += new System.EventHandler(this.CancelAsync_Click);
            // 
            // IDC_STATIC_40
            // 
            resources.ApplyResources(this.IDC_STATIC_40, "IDC_STATIC_40");
            this.IDC_STATIC_40.Name = "IDC_STATIC_40";
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // progressBar2
            // 
            resources.ApplyResources(this.progressBar2, "progressBar2");
            this.progressBar2.Name = "progressBar2";
            this.progressBar2.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            // 
            // IDC_STATIC_10
            // 
            resources.ApplyResources(this.IDC_STATIC_10, "IDC_STATIC_10");
            this.IDC_STATIC_10.Name = "IDC_STATIC_10";
            // 
            // IDC_TEXT_1
            // 
            this.IDC_TEXT_1.BackColor = System.Drawing.SystemColors.Control;
            resources.ApplyResources(this.IDC_TEXT_1, "IDC_TEXT_1");
            this.IDC_TEXT_1.Name = "IDC_TEXT_1";
            this.IDC_TEXT_1.ReadOnly = true;
            this.IDC_TEXT_1.TabStop = false;
            // 
            // ID_CB_70
            // 
            resources.ApplyResources(this.ID_CB_70, "ID_CB_70");
            this.ID_CB_70.Name = "ID_CB_70";
            this.ID_CB_70.UseVisualStyleBackColor = true;
            // 
            // ID_CLOSE
            // 
            resources.ApplyResources(this.ID_CLOSE, "ID_CLOSE");
            this.ID_CLOSE.Name = "ID_CLOSE";
            this.ID_CLOSE.UseVisualStyleBackColor = true;
            this.ID_CLOSE.Click += new System.EventHandler(this.ID_CLOSE_Click);
            // 
            // IDC_STATIC_50
            // 
            resources.ApplyResources(this.IDC_STATIC_50, "IDC_STATIC_50");
            this.IDC_STATIC_50.Name = "IDC_STATIC_50";
            // 
            // label1
            // 
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // label2
            // 
            this.label2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // GDUploadExec
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.ID_CANCEL;
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.IDC_STATIC_50);
            this.Controls.Add(this.ID_CLOSE);
            this.Controls.Add(this.ID_CB_70);
            this.Controls.Add(this.IDC_TEXT_1);
            this.Controls.Add(this.IDC_STATIC_10);
            this.Controls.Add(this.progressBar2);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.IDC_STATIC_40);
            this.Controls.Add(this.ID_CANCEL);
            this.Controls.Add(this.IDC_STATIC_30);
            this.Controls.Add(this.IDC_STATIC_20);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "GDUploadExec";
            this.ShowIcon = false;
            this.Load += new System.EventHandler(this.GDUploadExec_Load);
            this.Shown += new System.EventHandler(this.GDUploadExec_Shown);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.GDUploadExec_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label IDC_STATIC_20;
        private System.Windows.Forms.Label IDC_STATIC_30;
        private System.Windows.Forms.Timer RetryTimer;
        private System.Windows.Forms.Button ID_CANCEL;
        private System.Windows.Forms.Label IDC_STATIC_40;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.ProgressBar progressBar2;
        private System.Windows.Forms.Label IDC_STATIC_10;
        private System.Windows.Forms.TextBox IDC_TEXT_1;
        private System.Windows.Forms.CheckBox ID_CB_70;
        private System.Windows.Forms.Button ID_CLOSE;
        private System.Windows.Forms.Label IDC_STATIC_50;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
    }
}
