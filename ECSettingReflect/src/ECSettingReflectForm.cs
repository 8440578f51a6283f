/*
 * Applies a settings mode either silently or through a small dialog, depending on the mode given
 * to the constructor. The constructor stores the mode and builds one ECSettingReflect object
 * before it branches, so the silent path and the dialog's OK handler share that object. In any
 * mode except Gui, the constructor reboots or applies settings and then ends the process. In Gui
 * mode, Load checks the radio button that matches the stored SV flag. OK then applies SV or
 * Default, reports the result and closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    /// <summary>
    /// For any mode except Gui, all work happens in the constructor and the process exits there, so
    /// the dialog is shown only in Gui mode.
    /// </summary>
    public class ECSettingReflectForm : Form
    {
        private const String FORM_TITLE = "切替ツール";
        /// <summary>
        /// The two setting messages are shown by the OK handler, and the two reboot messages below
        /// are shown only by the constructor's Reboot path.
        /// </summary>
        private const String MSG_SETTING_OK = "設定を変更しました";
        private const String MSG_SETTING_NG = "設定変更に失敗しました";
        private const String MSG_REBOOT_OK = "イージーコントローラーを再起動しました。\nボタンを押して動作を確認してください。";
        private const String MSG_REBOOT_NG = "イージーコントローラーを再起動できませんでした。\nセットアップを再実行してください。";

        /// <summary>
        /// Set once in the constructor, and read only there, to choose between the silent path and
        /// the dialog.
        /// </summary>
        ECSettingReflect.EnumAplMode _mode;

        ECSettingReflect _ecSetting;


        /// <summary>
        /// 変更モード
        /// </summary>
        /// <param name="mode">変更モード</param>
        public ECSettingReflectForm(ECSettingReflect.EnumAplMode mode)
        {
            _mode = mode;
            // Built before the mode check so the silent path and buttonOk_Click share one
            // instance; each Reflect call still passes its own mode.
            _ecSetting = new ECSettingReflect(_mode);

            if (_mode != ECSettingReflect.EnumAplMode.Gui)
            {
                Visible = false;

                // Starts false; whichever branch runs sets it, and its value picks the exit code.
                bool rst = false;
                // ECController再起動
                if (_mode == ECSettingReflect.EnumAplMode.Reboot)
                {
                    // Reboot reports its result in a message box; both outcomes use the
                    // Information icon.
                    rst = ECEvvelor.Common.RebootIRTSCON();
                    if (rst)
                    {
                        MessageBox.Show(MSG_REBOOT_OK, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show(MSG_REBOOT_NG, string.Empty, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {// ECController設定変更
                    // force true lets SV mode write the timeout for all users; Auto and Default do
                    // not read force.
                    rst = _ecSetting.Reflect(_mode, true);
                }

                // 終了
                if (rst)
                {
                    // Exit code 0 on success and -1 on failure. The process ends before
                    // InitializeComponent, so Application.Run never gets this form.
                    Environment.Exit(0);
                }
                else
                {
                    Environment.Exit(-1);
                }
            }


            // Reached only in Gui mode.
            this.Load += new EventHandler(ECSettingReflectForm_Load);
            InitializeComponent();
        }

        private void ECSettingReflectForm_Load(object sender, EventArgs e)
        {
            this.Text = FORM_TITLE;

            // Preselects the button that matches the stored SV flag.
            Boolean svMode = ECEvvelor.Setting.GetIniCommonSVMode();
            // A true flag checks SV and a false one checks Default, so one button is always
            // checked when the dialog first shows.
            if (svMode)
            {
                radioButtonSv.Checked = true;
            }
            else
            {
                radioButtonDefault.Checked = true;
            }
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            Boolean rst = false;

            // Anything other than SV being checked falls through to Default; the two radio buttons
            // share the form as their container, so checking one clears the other.
            if (radioButtonSv.Checked)
            {
                // Passes force false; Reflect_SV and Reflect_Default define what each mode does
                // without force.
                rst = _ecSetting.Reflect(ECSettingReflect.EnumAplMode.SV, false);
            }
            else
            {
                rst = _ecSetting.Reflect(ECSettingReflect.EnumAplMode.Default, false);
            }



            if (rst)
            {
                // Unlike the reboot messages, these boxes have no caption or icon.
                MessageBox.Show(MSG_SETTING_OK);
            }
            else
            {
                MessageBox.Show(MSG_SETTING_NG);
            }


            // Closes after either message, which ends Application.Run.
            this.Close();
        }

        /// <summary>
        /// Closes without calling Reflect, so this form leaves the settings as they were.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }



        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Both radio buttons use Appearance.Button, so they draw as toggle buttons and at most one
        /// stays pressed.
        /// </summary>
        private System.Windows.Forms.RadioButton radioButtonSv;
        private System.Windows.Forms.RadioButton radioButtonDefault;
        private System.Windows.Forms.Button buttonOk;
        private System.Windows.Forms.Button buttonCancel;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.radioButtonSv = new System.Windows.Forms.RadioButton();
            this.radioButtonDefault = new System.Windows.Forms.RadioButton();
            this.buttonOk = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // radioButtonSv
            // 
            this.radioButtonSv.Appearance = System.Windows.Forms.Appearance.Button;
            this.radioButtonSv.Location = new System.Drawing.Point(12, 12);
            this.radioButtonSv.Name = "radioButtonSv";
            this.radioButtonSv.Size = new System.Drawing.Size(81, 37);
            this.radioButtonSv.TabIndex = 0;
            this.radioButtonSv.TabStop = true;
            this.radioButtonSv.Text = "SV";
            this.radioButtonSv.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.radioButtonSv.UseVisualStyleBackColor = true;
            // 
            // radioButtonDefault
            // 
            this.radioButtonDefault.Appearance = System.Windows.Forms.Appearance.Button;
            this.radioButtonDefault.Location = new System.Drawing.Point(99, 12);
            this.radioButtonDefault.Name = "radioButtonDefault";
            this.radioButtonDefault.Size = new System.Drawing.Size(81, 37);
            this.radioButtonDefault.TabIndex = 1;
            this.radioButtonDefault.TabStop = true;
            this.radioButtonDefault.Text = "Default";
            this.radioButtonDefault.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.radioButtonDefault.UseVisualStyleBackColor = true;
            // 
            // buttonOk
            // 
            this.buttonOk.Location = new System.Drawing.Point(56, 63);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(59, 23);
            this.buttonOk.TabIndex = 2;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(121, 63);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(59, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // ECSettingReflectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(191, 98);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.radioButtonDefault);
            this.Controls.Add(this.radioButtonSv);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ECSettingReflectForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "ECSettingReflect";
            this.ResumeLayout(false);

        }

        #endregion

    }
}
