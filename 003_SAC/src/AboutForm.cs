/*
 * Shows a fixed dialog with the application title and version, and lets the user drag it by its
 * client area or close it with a double-click. The constructor builds the labels, then fills them
 * from Settings and reads the caption from the language file. Mouse down records the grab point
 * and sets a flag. Mouse move, while the flag is set, shifts the form so the grab point stays
 * under the cursor. Mouse up clears the flag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using LibAfx;

namespace SAC
{
    /// <summary>
    /// About窗体
    /// </summary>
    public class AboutForm : Form
    {
        /// <summary>
        /// 是否按下
        /// </summary>
        private bool mouseIsDown = false;

        /// <summary>
        /// 开始位置
        /// </summary>
        private Point firstPoint;

        /// <summary>
        /// 构造方法
        /// </summary>
        public AboutForm()
        {
            // This must run before Init, because SetLanguage writes to label1 and label2, which
            // are null until created here.
            InitializeComponent();
            Init();
        }

        /// <summary>
        /// 窗体初始化
        /// </summary>
        private void Init()
        {
            SetLanguage();
        }

        #region 拖动

        /// <summary>
        /// 关闭窗体
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AboutForm_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// 鼠标按压
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AboutForm_MouseDown(object sender, MouseEventArgs e)
        {
            // e.Location is in client coordinates, so firstPoint is the grab point inside the form
            // and stays valid while the form moves.
            this.firstPoint = e.Location;
            this.mouseIsDown = true;
        }

        /// <summary>
        /// 鼠标移动
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AboutForm_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.mouseIsDown)
            {
                // For example, a grab at (10,10) and the cursor reported at (15,12) give offsets
                // (-5,-2), so the form moves 5 right and 2 down, putting the grab point back under
                // the cursor.
                int xOffset = this.firstPoint.X - e.Location.X;
                int yOffset = this.firstPoint.Y - e.Location.Y;
                int x = this.Location.X - xOffset;
                int y = this.Location.Y - yOffset;
                this.Location = new Point(x, y);
            }
        }

        /// <summary>
        /// 鼠标释放
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AboutForm_MouseUp(object sender, MouseEventArgs e)
        {
            // Without this reset, later moves with no button held would keep dragging the form.
            this.mouseIsDown = false;
        }

        #endregion

        #region 设置语言

        /// <summary>
        /// 设置语言
        /// </summary>
        private void SetLanguage()
        {
            // The caption is read from the "string" section, key AboutFrom_000, of the current
            // language file, with "About" passed as the last text argument.
            this.Text = Afx.AfxReadIni("string", "AboutFrom_000", "About", Settings.m_LanguageFile);
            label1.Text = Settings.SAC_TitleStr;
            label2.Text = String.Format("Ver. {0}", Settings.m_ApVersion);
        }

        #endregion

        #region 窗体设计

        /// <summary>
        /// 组件容器
        /// </summary>
        private IContainer components = null;

        /// <summary>
        /// 标题标签
        /// </summary>
        private Label label1;

        /// <summary>
        /// 版本标签
        /// </summary>
        private Label label2;

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // The null check skips disposal when no component container was created.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// 初始化控件
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(33, 29);
            this.label1.Name = "label1";
            this.label1.Size = new Size(33, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "label1";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(33, 54);
            this.label2.Name = "label2";
            this.label2.Size = new Size(33, 12);
            this.label2.TabIndex = 1;
            this.label2.Text = "label2";
            // 
            // AboutForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(327, 183);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "AboutForm";
            this.MouseDoubleClick += new MouseEventHandler(this.AboutForm_MouseDoubleClick);
            this.MouseDown += new MouseEventHandler(this.AboutForm_MouseDown);
            this.MouseMove += new MouseEventHandler(this.AboutForm_MouseMove);
            this.MouseUp += new MouseEventHandler(this.AboutForm_MouseUp);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
