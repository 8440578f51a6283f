using System;
using System.Windows.Forms;
using System.Drawing;


namespace Dorlaren.GARNOVO.ECEvvelor
{
    /// <summary>
    /// 見えないカバーウィンドウ(通知音の発生を抑止するため必要となるクラス)
    /// </summary>
    public class CoverForm : Form
    {
        private const int WS_EX_NOACTIVATE = 0x08000000;
        //フォームがアクティブにならないようにする

        public CoverForm()
        {
            InitializeComponent();

            //フォームのプロパティを設定する
            WindowState = FormWindowState.Maximized;

            ShowInTaskbar = false;
            TopMost = true;
            FormBorderStyle = FormBorderStyle.None;
            // Stays hidden until Load makes it visible.
            Visible = false;

            //画面をキャプチャしてBitmapに描画し、フォームの背景イメージに指定する
            // A capture of the primary screen becomes the background, so the maximized topmost
            // window shows what was already on screen. Only the primary screen is captured.
            Rectangle rect = Screen.PrimaryScreen.Bounds;
            Bitmap pict = new Bitmap(rect.Width, rect.Height);
            Graphics g = Graphics.FromImage(pict);
            g.CopyFromScreen(new Point(0, 0), new Point(0, 0), pict.Size);
            g.Dispose();
            this.BackgroundImage = pict;
        }

        /// <summary>
        /// フォームがアクティブにならないようにする
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // ORed in so that the base window styles are kept. The cover then does not take
                // focus from the current window.
                cp.ExStyle = cp.ExStyle | WS_EX_NOACTIVATE;
                return cp;
            }
        }


        private void CoverForm_Load(object sender, EventArgs e)
        {
            // An opacity below 1 makes this a layered window. It is made visible only here, after
            // loading.
            Opacity = 0.99;
            Visible = true;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if (disposing && (BackgroundImage != null))
            {
                BackgroundImage.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // CoverForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 266);
            this.Name = "CoverForm";
            this.Text = "CoverForm";
            this.Load += new System.EventHandler(this.CoverForm_Load);
            this.ResumeLayout(false);

        }

        #endregion
    }

}
