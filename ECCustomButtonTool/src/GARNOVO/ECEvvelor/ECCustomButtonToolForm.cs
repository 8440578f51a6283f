/*
 * Runs as an invisible, non-activating helper window that, after a short wait, launches the custom
 * button target read through Setting and then closes, or opens the registration window when that
 * cannot be done. Load arms a 300 ms Windows Forms timer through SetGuiMode, and its tick calls
 * DoCustom, which reads the enable flag and the custom or default entry and starts the process.
 * Each WM_MYMESSAGE received during the wait restarts the timer, and enough of them switch to GUI
 * mode instead. _isGuiMode, _stateDoCustom and _waitCnt are shared by the timer tick, the message
 * handler and SetGuiMode, all running on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    //--------------------------------------------------------------------------------
    // EC カスタムボタンツール用フォーム 
    //--------------------------------------------------------------------------------
    public class ECCustomButtonToolForm : Form
    {
        //
        // カスタムボタンツールウィンドウメッセージ
        //
        public const int WM_USER = 0x0400;              // ユーザ定義に使用できるメッセージID
        /// <summary>
        /// Private message number 0x0400 + 0x012c = 0x052c; WndProc treats each one arriving during
        /// the wait as another request to run.
        /// </summary>
        public const int WM_MYMESSAGE = WM_USER + 0x012c;// WM_USER + フレームワーク独自定義メッセージ
        //
        // 多重起動抑止定義
        //
        public const string FORM_TITLE  = "EC_CUSTOM_BUTTON_TOOL_FORM";
        //
        // メッセージボックス用定義
        //
        public const string MSG_TITLE         = "カスタムボタン";
        /// <summary>
        /// Shown over the registration window when neither the custom entry nor the default entry
        /// names a file.
        /// </summary>
        public const string MSG_UNREGISTERED  = "カスタムボタンの設定がされていません。\nカスタムボタン登録ツールを起動します。";
        /// <summary>
        /// {0} receives the message of the exception raised while reading the settings or starting
        /// the configured target.
        /// </summary>
        public const string MSG_CANNOT_CUSTOM = "カスタムボタンが利用できません。\nカスタムボタン登録ツールを起動します。\n\n({0})";

        //
        // ウィンドウハンドル
        //
        protected override CreateParams CreateParams
        {
            // Adds WS_EX_NOACTIVATE to the extended style when the handle is created, so this
            // hidden form does not take activation from the window the user is working in.
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_NOACTIVATE;
                return cp;
            }
        }

        //
        // Wait タイマ
        //
        private const int    WS_EX_NOACTIVATE = 0x08000000;//ウィンドウ・ハンドルCreateParams用
        /// <summary>
        /// Delay before DoCustom runs; each restart through SetGuiMode(false) begins the full 300
        /// ms again.
        /// </summary>
        public  const int    WAIT_TIME = 300;    // ms
        /// <summary>
        /// Count at which repeated WM_MYMESSAGE requests stop restarting the timer and open the
        /// registration window instead.
        /// </summary>
        public  const int    WAIT_CNT  = 3;      // 回

        //
        // 自オブジェクト操作用
        //
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Armed only by SetGuiMode(false), and stopped by every SetGuiMode call and by its own
        /// tick, so it fires at most once per arming.
        /// </summary>
        private System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Becomes 1 in the constructor; WndProc raises it on each request and compares it with
        /// WAIT_CNT.
        /// </summary>
        private int  _waitCnt = 0;
        /// <summary>
        /// True once the registration window has been chosen; WndProc then ignores WM_MYMESSAGE.
        /// </summary>
        private bool _isGuiMode = false;
        /// <summary>
        /// Set when DoCustom begins and never cleared, so requests arriving after a launch attempt
        /// are ignored.
        /// </summary>
        private bool _stateDoCustom = false;

        /// <summary>
        /// 使用されているリソースすべてに対して、後処理を実行します。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ECCustomButtonToolForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(0, 0);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "ECCustomButtonToolForm";
            this.Opacity = 0;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "ECCustomButtonToolForm";
            this.ResumeLayout(false);

        }
        #endregion

        //--------------------------------------------------------------------------------
        // 生成
        //--------------------------------------------------------------------------------
        public ECCustomButtonToolForm(bool gui)
        {
            InitializeComponent();

            // Counts this start as the first request toward WAIT_CNT.
            _waitCnt++;

            _isGuiMode = gui;

            this.Text = FORM_TITLE;

            // Load arms the timer or opens the GUI; Shown hides the form right after it first
            // appears.
            this.Shown += new EventHandler(ECCustomButtonToolForm_Shown);
            this.Load  += new EventHandler(ECCustomButtonToolForm_Load);
        }

        //--------------------------------------------------------------------------------
        // ロード
        //--------------------------------------------------------------------------------
        private void ECCustomButtonToolForm_Load(object sender, EventArgs e)
        {
            // The tick handler is attached before SetGuiMode can start the timer.
            _timer.Tick += new EventHandler(_timer_Tick);
            _timer.Interval = WAIT_TIME;

            // Either starts the wait or, when constructed with gui true, opens the registration
            // window at once without running DoCustom.
            SetGuiMode(_isGuiMode);

            this.TopMost = true;
        }

        //--------------------------------------------------------------------------------
        // 表示
        //--------------------------------------------------------------------------------
        private void ECCustomButtonToolForm_Shown(object sender, EventArgs e)
        {
            // The form only has to exist as a window handle for the timer and WndProc, so it hides
            // itself as soon as it is shown.
            this.Hide();//自分で処理をして非表示になる 
        }

        //--------------------------------------------------------------------------------
        // waitタイマ タイムアウト
        //--------------------------------------------------------------------------------
        private void _timer_Tick(object sender, EventArgs e)
        {
            // Stopped first so the tick does not repeat while DoCustom runs or the message box is
            // open.
            _timer.Stop();

            //
            // カスタムボタン動作  起動失敗時、登録ツールを起動する
            //
            string           caution;
            MessageBoxButtons msgButton;
            MessageBoxIcon   msgIcon;

            // On success, including when the custom button is disabled, the form closes; on
            // failure it stays alive behind the registration window, which disposes it when that
            // window is disposed.
            if(!DoCustom(out caution, out msgButton, out msgIcon))
            {
                Form guiForm = SetGuiMode(true);

                if(guiForm != null)
                {
                    // Every false return from DoCustom fills caution, so the message always has
                    // text; the registration window owns the box.
                    MessageBox.Show(guiForm, caution, MSG_TITLE, msgButton, msgIcon);
                }
                return;
            }

            Close();
        }

        //--------------------------------------------------------------------------------
        // 独自メッセージ処理
        //--------------------------------------------------------------------------------
        protected override void WndProc(ref Message m)
        {
            switch(m.Msg)
            {
            case WM_MYMESSAGE:
                //
                // 起動し直しになっても当事者はwaitしたまま。
                // 既にカスタムボタンが起動している場合は何もせず終了する。
                //
                if(!_stateDoCustom && !_isGuiMode)
                {
                    // Example: after the constructor _waitCnt is 1; the first message makes it 2
                    // and restarts the 300 ms wait, the second makes it 3 and opens the
                    // registration window.
                    _waitCnt++;
                    if(_waitCnt >= WAIT_CNT)
                    {
                        SetGuiMode(true);
                    }
                    else
                    {
                        SetGuiMode(false);
                    }
                }
                break;
            }

            // Every message, WM_MYMESSAGE included, still reaches the default Form processing.
            base.WndProc(ref m);
        }

        //--------------------------------------------------------------------------------
        // GUIモード指定
        //--------------------------------------------------------------------------------
        private Form SetGuiMode(bool guiMode)
        {
            Form guiForm = null;

            // Recorded first so WndProc stops reacting once GUI mode is chosen.
            _isGuiMode = guiMode;

            // Stopping first means a switch to GUI cancels a pending launch, and a restart begins
            // the full interval again.
            _timer.Stop();

            if(_isGuiMode)
            {
                // The registration window receives this form so that disposing the window also
                // disposes this hidden form.
                ECCustomButtonToolGuiForm f = new ECCustomButtonToolGuiForm(this);
                f.Show();
                guiForm = f;
            }
            else
            {
                _timer.Start();
            }

            return guiForm;
        }

        //--------------------------------------------------------------------------------
        // カスタムボタン実行
        //--------------------------------------------------------------------------------
        private bool DoCustom(out string caution, out MessageBoxButtons msgButton, out MessageBoxIcon msgIcon)
        {
            caution   = string.Empty;
            msgButton = MessageBoxButtons.OK;
            msgIcon   = MessageBoxIcon.None;

            // Marked before any work, so WndProc ignores later requests even if this attempt
            // fails.
            _stateDoCustom = true;

            bool stateDoCustom = true;

            try
            {
                // With the custom button switched off nothing is launched and true is returned, so
                // the caller just closes.
                if(!Setting.GetIniCustomEnable())
                {
                    return stateDoCustom;
                }

                string customFile;
                string customParam;
                string customWorkFolder;

                Setting.GetIniCustom(out customFile, out customParam, out customWorkFolder);

                // An empty custom entry falls back to the default entry.
                if(string.IsNullOrEmpty(customFile))
                {
                    Setting.GetIniCustomDefault(out customFile, out customParam, out customWorkFolder);
                }

                if(string.IsNullOrEmpty(customFile))
                {
                    // When neither entry names a file, empty entries are written if the module ini
                    // file does not exist yet, and false makes the caller open the registration
                    // window with an information note.
                    MakeCustomDefault();

                    caution   = MSG_UNREGISTERED;
                    msgButton = MessageBoxButtons.OK;
                    msgIcon   = MessageBoxIcon.Information;

                    stateDoCustom = false;
                    return stateDoCustom;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo(customFile, customParam);
                // An empty working folder leaves the ProcessStartInfo default in place.
                if(!string.IsNullOrEmpty(customWorkFolder))
                {
                    startInfo.WorkingDirectory = customWorkFolder;
                }

                // Any exception from reading the settings or starting the process is handled
                // below.
                Process.Start(startInfo);
            }
            catch(Exception e)
            {
                try
                {
                    string customFile;
                    string customParam;
                    string customWorkFolder;

                    // The fallback retries with the default entry; here its working folder is
                    // assigned even when empty.
                    Setting.GetIniCustomDefault(out customFile, out customParam, out customWorkFolder);
                    if(!string.IsNullOrEmpty(customFile))
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo(customFile, customParam);
                        startInfo.WorkingDirectory = customWorkFolder;
                        Process.Start(startInfo);
                    }
                    else
                    {
                        // With no default entry, the first exception's message is shown with a
                        // warning icon.
                        caution   = string.Format(MSG_CANNOT_CUSTOM, e.Message);
                        msgButton = MessageBoxButtons.OK;
                        msgIcon   = MessageBoxIcon.Warning;

                        stateDoCustom = false;
                    }
                }
                catch
                {
                    // A failing fallback opens the registration window with the warning, as when
                    // there is no default entry.
                    caution   = string.Format(MSG_CANNOT_CUSTOM, e.Message);
                    msgButton = MessageBoxButtons.OK;
                    msgIcon   = MessageBoxIcon.Warning;

                    stateDoCustom = false;
                }
            }

            return stateDoCustom;
        }

        //--------------------------------------------------------------------------------
        // ecmodule.iniがない場合はデフォルトを作っておく
        //--------------------------------------------------------------------------------
        private void MakeCustomDefault()
        {
            string customFile = string.Empty;
            string customParam = string.Empty;
            string customWorkFolder = string.Empty;

            // Writes empty entries only when the module ini file is absent, so an existing file is
            // not overwritten here.
            if(!System.IO.File.Exists(Setting.GetEcModuleIniPath()))
            {
                // ecmodule.iniが存在しない
                Setting.SetIniCustom(customFile, customParam, customWorkFolder);
                Setting.SetIniCustomDefault(customFile, customParam, customWorkFolder);
            }
        }
    }
}
