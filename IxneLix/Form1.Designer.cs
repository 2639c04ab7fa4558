using System.Drawing;
using System.Windows.Forms;

namespace IxneLix
{
    partial class Form1
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            pictureBox1 = new PictureBox();
            btnSearch = new Button();
            cboIPs = new ComboBox();
            label1 = new Label();
            btnConnect = new Button();
            btnDisconnect = new Button();
            btnTrigger = new Button();
            btnStartPreview = new Button();
            btnStopPreview = new Button();
            dataGridView = new DataGridView();
            chkTopLight = new CheckBox();
            chkBottomLight = new CheckBox();
            chkLocateLight = new CheckBox();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dataGridView).BeginInit();
            SuspendLayout();
            // 
            // pictureBox1
            // 
            pictureBox1.Location = new Point(-2, 3);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(552, 523);
            pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
            pictureBox1.TabIndex = 0;
            pictureBox1.TabStop = false;
            // 
            // btnSearch
            // 
            btnSearch.Location = new Point(866, 25);
            btnSearch.Name = "btnSearch";
            btnSearch.Size = new Size(115, 23);
            btnSearch.TabIndex = 1;
            btnSearch.Text = "搜索IP";
            btnSearch.UseVisualStyleBackColor = true;
            btnSearch.Click += btnSearch_Click;
            // 
            // cboIPs
            // 
            cboIPs.FormattingEnabled = true;
            cboIPs.Location = new Point(655, 25);
            cboIPs.Name = "cboIPs";
            cboIPs.Size = new Size(202, 20);
            cboIPs.TabIndex = 2;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(556, 28);
            label1.Name = "label1";
            label1.Size = new Size(77, 12);
            label1.TabIndex = 3;
            label1.Text = "读码器IP地址";
            // 
            // btnConnect
            // 
            btnConnect.Location = new Point(558, 175);
            btnConnect.Name = "btnConnect";
            btnConnect.Size = new Size(160, 40);
            btnConnect.TabIndex = 4;
            btnConnect.Text = "连接读码器";
            btnConnect.UseVisualStyleBackColor = true;
            btnConnect.Click += btnConnect_Click;
            // 
            // btnDisconnect
            // 
            btnDisconnect.Location = new Point(828, 175);
            btnDisconnect.Name = "btnDisconnect";
            btnDisconnect.Size = new Size(153, 40);
            btnDisconnect.TabIndex = 5;
            btnDisconnect.Text = "断开连接";
            btnDisconnect.UseVisualStyleBackColor = true;
            btnDisconnect.Click += btnDisconnect_Click;
            // 
            // btnTrigger
            // 
            btnTrigger.Location = new Point(828, 108);
            btnTrigger.Name = "btnTrigger";
            btnTrigger.Size = new Size(153, 37);
            btnTrigger.TabIndex = 6;
            btnTrigger.Text = "软触发";
            btnTrigger.UseVisualStyleBackColor = true;
            btnTrigger.Click += btnTrigger_Click;
            // 
            // btnStartPreview
            // 
            btnStartPreview.Location = new Point(558, 240);
            btnStartPreview.Name = "btnStartPreview";
            btnStartPreview.Size = new Size(160, 37);
            btnStartPreview.TabIndex = 7;
            btnStartPreview.Text = "开始预览";
            btnStartPreview.UseVisualStyleBackColor = true;
            btnStartPreview.Click += btnStartPreview_Click;
            // 
            // btnStopPreview
            // 
            btnStopPreview.Location = new Point(828, 240);
            btnStopPreview.Name = "btnStopPreview";
            btnStopPreview.Size = new Size(153, 37);
            btnStopPreview.TabIndex = 8;
            btnStopPreview.Text = "停止预览";
            btnStopPreview.UseVisualStyleBackColor = true;
            btnStopPreview.Click += btnStopPreview_Click;
            // 
            // dataGridView
            // 
            dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridView.Location = new Point(556, 283);
            dataGridView.Name = "dataGridView";
            dataGridView.RowTemplate.Height = 23;
            dataGridView.Size = new Size(585, 243);
            dataGridView.TabIndex = 9;
            // 
            // chkTopLight
            // 
            chkTopLight.AutoSize = true;
            chkTopLight.Location = new Point(558, 118);
            chkTopLight.Name = "chkTopLight";
            chkTopLight.Size = new Size(48, 16);
            chkTopLight.TabIndex = 10;
            chkTopLight.Tag = PrivivexReaderSDK.LightType.TopLight;
            chkTopLight.Text = "顶光";
            chkTopLight.UseVisualStyleBackColor = true;
            chkTopLight.CheckedChanged += chkLight_CheckedChanged;
            // 
            // chkBottomLight
            // 
            chkBottomLight.AutoSize = true;
            chkBottomLight.Location = new Point(634, 118);
            chkBottomLight.Name = "chkBottomLight";
            chkBottomLight.Size = new Size(48, 16);
            chkBottomLight.TabIndex = 11;
            chkBottomLight.Tag = PrivivexReaderSDK.LightType.BottomLight;
            chkBottomLight.Text = "底光";
            chkBottomLight.UseVisualStyleBackColor = true;
            chkBottomLight.CheckedChanged += chkLight_CheckedChanged;
            // 
            // chkLocateLight
            // 
            chkLocateLight.AutoSize = true;
            chkLocateLight.Location = new Point(710, 118);
            chkLocateLight.Name = "chkLocateLight";
            chkLocateLight.Size = new Size(72, 16);
            chkLocateLight.TabIndex = 12;
            chkLocateLight.Tag = PrivivexReaderSDK.LightType.LocateLight;
            chkLocateLight.Text = "定位光源";
            chkLocateLight.UseVisualStyleBackColor = true;
            chkLocateLight.CheckedChanged += chkLight_CheckedChanged;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1143, 530);
            Controls.Add(chkLocateLight);
            Controls.Add(chkBottomLight);
            Controls.Add(chkTopLight);
            Controls.Add(dataGridView);
            Controls.Add(btnStopPreview);
            Controls.Add(btnStartPreview);
            Controls.Add(btnTrigger);
            Controls.Add(btnDisconnect);
            Controls.Add(btnConnect);
            Controls.Add(label1);
            Controls.Add(cboIPs);
            Controls.Add(btnSearch);
            Controls.Add(pictureBox1);
            Name = "Form1";
            Text = "Form1";
            FormClosing += Form1_FormClosing;
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ((System.ComponentModel.ISupportInitialize)dataGridView).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private PictureBox pictureBox1;
        private Button btnSearch;
        private ComboBox cboIPs;
        private Label label1;
        private Button btnConnect;
        private Button btnDisconnect;
        private Button btnTrigger;
        private Button btnStartPreview;
        private Button btnStopPreview;
        private DataGridView dataGridView;
        private CheckBox chkTopLight;
        private CheckBox chkBottomLight;
        private CheckBox chkLocateLight;
    }
}
