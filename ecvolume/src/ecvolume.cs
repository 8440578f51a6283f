using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    /// <summary>
    /// TVnetのAPIを使用する処理を集めたクラス
    /// TVnetのDLLが読み込めない場合、すべてエラーを返す
    /// </summary>
    public class TVnetFunc
    {
        private const string CORE_DLL = "core";

        [DllImport(@".\core\TVnetAdapter.dll", EntryPoint = "GetAttribute")]
        static extern int _TVnetGetAttribute(string key, string param, StringBuilder buffer, int buffer_len);

        [DllImport(@".\core\TVnetAdapter.dll", EntryPoint = "Configure")]
        static extern int _TVnetConfigure(string key, string param);

        private static int TVnetGetAttribute(string key, string param, StringBuilder buffer)
        {
            int ret = -999;
            string exedir = string.Empty;
            try
            {
                exedir = Dorlaren.GARNOVO.GARNOVO.Func.Common.GetExecutableDir();
                Environment.CurrentDirectory = Path.Combine(exedir, CORE_DLL);
                if (buffer == null)
                {
                    ret = _TVnetGetAttribute(key, param, null, 0);
                }
                else
                {
                    ret = _TVnetGetAttribute(key, param, buffer, buffer.Capacity);
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(0);
                System.Diagnostics.Trace.WriteLine(sf.GetMethod().Name + "Error :" + ex.Message);
#endif
            }
            finally
            {
                Environment.CurrentDirectory = exedir;
            }

            return ret;
        }

        private static int TVnetConfigure(string key, string param)
        {
            int ret = -999;
            string exedir = string.Empty;
            try
            {
                exedir = Dorlaren.GARNOVO.GARNOVO.Func.Common.GetExecutableDir();
                Environment.CurrentDirectory = Path.Combine(exedir, CORE_DLL);
                ret = _TVnetConfigure(key, param);
                if (ret != 0)
                {
                    Trace.WriteLine("TVnetConfigure Error :" + key + "/" + param);
                }
            }
            catch (Exception ex)
            {
#if DEBUG
                StackTrace st = new StackTrace(true);
                StackFrame sf = st.GetFrame(0);
                System.Diagnostics.Trace.WriteLine(sf.GetMethod().Name + "Error :" + ex.Message);
#endif
            }
            finally
            {
                Environment.CurrentDirectory = exedir;
            }

            return ret;
        }

        /// <summary>
        /// マスター音量の取得
        /// </summary>
        /// <param name="deviceIndex">デバイスインデックス</param>
        /// <returns>取得結果</returns>
        public static int GetAudioOutputMasterVolume(int deviceIndex)
        {
            int volume = -1;
            StringBuilder buffer = new StringBuilder(1024);

            // マスター音量を取得する
            if (TVnetFunc.TVnetGetAttribute("Audio.OutDeviceMasterVolume", deviceIndex.ToString(), buffer) == 0)
            {
                volume = int.Parse(buffer.ToString());
            }

            return volume;
        }

        /// <summary>
        /// マスター音量の設定
        /// </summary>
        /// <param name="deviceIndex">デバイスインデックス</param>
        /// <param name="volume">設定値</param>
        /// <returns>設定結果</returns>
        public static bool SetAudioOutputMasterVolume(int deviceIndex, int volume)
        {
            bool ret = false;

            // マスター音量を設定する
            if (TVnetFunc.TVnetConfigure("Audio.OutDeviceMasterVolume", deviceIndex.ToString() + ":" + volume.ToString()) == 0)
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// マスターミュートステータスの取得
        /// </summary>
        /// <param name="deviceIndex">デバイスインデックス</param>
        /// <returns>取得結果</returns>
        public static int GetAudioOutputMasterMuteStatus(int deviceIndex)
        {
            int mute = -1;
            StringBuilder buffer = new StringBuilder(1024);

            // マスターミュートステータスを取得する
            if (TVnetFunc.TVnetGetAttribute("Audio.OutDeviceMasterMute", deviceIndex.ToString(), buffer) == 0)
            {
                mute = int.Parse(buffer.ToString());
            }

            return mute;
        }

        /// <summary>
        /// マスタミュートステータスの設定
        /// </summary>
        /// <param name="deviceIndex">デバイスインデックス</param>
        /// <param name="mute">設定値</param>
        /// <returns>設定結果</returns>
        public static bool SetAudioOutputMasterMuteStatus(int deviceIndex, bool mute)
        {
            bool ret = false;

            // マスターミュートステータスを設定する
            if (TVnetFunc.TVnetConfigure("Audio.OutDeviceMasterMute", deviceIndex.ToString() + ":" + Convert.ToInt32(mute).ToString()) == 0)
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 接続されている音声出力機器の列挙
        /// </summary>
        /// <returns>列挙結果</returns>
        public static List<string> GetAudioOutputDeviceList()
        {
            List<string> ret = new List<string>();
            StringBuilder buffer = new StringBuilder(4096);

            // 音声出力機器の列挙
            if (TVnetFunc.TVnetGetAttribute("Audio.OutDeviceList", "", buffer) > 0)
            {
                string devicename = buffer.ToString();
                string[] devicearray = devicename.Split(new char[] { '\\' });
                ret = new List<string>(devicearray);
            }

            return ret;
        }
    }



    // 参考：OsdVolumeForm
    public class ECVolumeForm : Form
    {
        /// <summary>ウインドウのスタイル</summary>
        const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>カスタムメッセージ Offset 値</summary>
        public const int WM_USER = 0x400;

        /// <summary>カスタムメッセージ (0x400 ～ 0x7FFF 以外は使用禁止)</summary>
        public const int WM_MYMESSAGE = WM_USER + 500;

        /// <summary>shutdownで使うため・生成済みの判定用のため</summary>
        public const string FORM_TITLE = "EC_VOLUME_WINDOW";

        private const int CLOSE_WAIT_TIME = 1000;//Formの表示時間
        private const int DEVICE_NO_ZERO = 0;
        private const int VOLUME_MAX = 100;
        private const int VOLUME_MIN = 0;
        private const int VOLUME_OFFSET = 10;

        private System.ComponentModel.IContainer components = null;
        private ProgressBar progressBarVolume;
        private Label labelVolume;
        private Timer _timerClose;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // Loadで作成したフォントを解放する
            if (disposing && (labelVolume.Font != this.Font))
            {
                labelVolume.Font.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.progressBarVolume = new ProgressBar();
            this.labelVolume = new Label();
            this.SuspendLayout();
            // 
            // progressBarVolume
            // 
            this.progressBarVolume.Anchor = AnchorStyles.None;
            this.progressBarVolume.Location = new Point(12, 51);
            this.progressBarVolume.Name = "progressBarVolume";
            this.progressBarVolume.Size = new Size(276, 45);
            this.progressBarVolume.Style = ProgressBarStyle.Continuous;
            this.progressBarVolume.TabIndex = 0;
            this.progressBarVolume.Value = 50;
            // 
            // labelVolume
            // 
            this.labelVolume.Location = new Point(12, 5);
            this.labelVolume.Name = "labelVolume";
            this.labelVolume.Size = new Size(276, 45);
            this.labelVolume.TabIndex = 1;
            this.labelVolume.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // ECVolumeForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(300, 98);
            this.Controls.Add(this.labelVolume);
            this.Controls.Add(this.progressBarVolume);
            this.Name = "EcVolumeForm";
            this.Text = "EcVolume";
            this.ResumeLayout(false);
        }

        private readonly Color COLOR_TRANS = Color.FromArgb(0, 0, 1);
        private readonly Color COLOR_MUTE = Color.Red;
        private readonly Color COLOR_ON = Color.GreenYellow;

        public enum EnumVolumeMode
        {
            unknown = -1,
            mute = 0,
            up = 1,
            down = 2,
        }

        private EnumVolumeMode _mode = EnumVolumeMode.unknown;

        /// <summary>
        /// スレッドセーフなコントロール操作用デリゲート
        /// </summary>
        private delegate void SetVolumeDelegate(EnumVolumeMode mode);

        public ECVolumeForm(EnumVolumeMode mode)
        {
            InitializeComponent();
            Application.VisualStyleState = System.Windows.Forms.VisualStyles.VisualStyleState.NoneEnabled;

            this.Text = FORM_TITLE;
            _mode = mode;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.Visible = false;

            Load += new EventHandler(ECVolumeForm_Load);

            // 自動終了タイマインスタンス生成
            _timerClose = new Timer();
            _timerClose.Tick += new EventHandler(_timerClose_Tick);
            _timerClose.Interval = CLOSE_WAIT_TIME;
            _timerClose.Start();

            this.SetVolume(_mode);
        }

        private void ECVolumeForm_Load(object sender, EventArgs e)
        {
            Rectangle r = Screen.PrimaryScreen.Bounds;
            int screenHeight = r.Height;//画面の高さ
            int screenWidth = r.Width;//画面の幅

            int height = screenHeight / VOLUME_OFFSET;
            int width = screenWidth / 2;

            int top = ((screenHeight / VOLUME_OFFSET) * 8);
            int left = ((screenWidth - width) / 2);

            // 全体
            this.Bounds = new Rectangle(left, top, width, height);

            // 文字
            this.labelVolume.Bounds = new Rectangle(0, 0, this.Bounds.Width, (this.Bounds.Height / 2));

            // バー
            this.progressBarVolume.Bounds = new Rectangle(0, (this.Bounds.Height / 2), this.Bounds.Width, (this.Bounds.Height / 2));

            // 文字を大きくする
            this.BackColor = COLOR_TRANS;
            this.labelVolume.BackColor = COLOR_TRANS;
            this.progressBarVolume.BackColor = COLOR_TRANS;
            this.TransparencyKey = COLOR_TRANS;
            Font f = new Font(this.labelVolume.Font.FontFamily, this.labelVolume.Height, GraphicsUnit.Pixel);
            this.labelVolume.Font = f;
        }



        /// <summary>
        /// ボリューム変更処理
        /// </summary>
        void SetVolume(EnumVolumeMode mode)
        {
            switch (mode)
            {
                case EnumVolumeMode.mute:
                    this.SetVolumeMute();
                    break;
                case EnumVolumeMode.up:
                case EnumVolumeMode.down:
                    this.SetVolumeUpDown(mode);
                    break;
                case EnumVolumeMode.unknown:
                default:
                    break;
            }
        }



        //デバイスのミュート状態を取得し、反転させて設定する
        void SetVolumeMute()
        {
            bool err = true;
            int beforeVolume = VOLUME_MIN;
            bool isMute = false;

            // 接続されている音声デバイスの一覧を取得
            List<string> deviceInfo = TVnetFunc.GetAudioOutputDeviceList();
            if (deviceInfo.Count > 0)
            {
                // 指定したデバイスの指定したパラメータを取得する
                int mute = TVnetFunc.GetAudioOutputMasterMuteStatus(DEVICE_NO_ZERO);
                if (mute >= 0)
                {
                    // ミュートステータス反転
                    isMute = (mute == 1 ? true : false);
                    beforeVolume = TVnetFunc.GetAudioOutputMasterVolume(DEVICE_NO_ZERO);

                    isMute = !isMute;
                    // 設定に失敗した場合、音量が取得できない場合はエラー表示
                    if (TVnetFunc.SetAudioOutputMasterMuteStatus(DEVICE_NO_ZERO, isMute) && beforeVolume >= VOLUME_MIN)
                    {
                        err = false;
                    }
                }
            }

            ShowVolume(beforeVolume, isMute, err);
        }

        //ミュートが有効な場合はミュート解除し、ボリュームを最大・最少にする
        void SetVolumeUpDown(EnumVolumeMode mode)
        {
            bool err = true;
            int beforeVolume = VOLUME_MIN;
            bool isMute = false;

            // 接続されている音声デバイスの一覧を取得
            List<string> deviceInfo = TVnetFunc.GetAudioOutputDeviceList();
            if (deviceInfo.Count > 0)
            {
                beforeVolume = TVnetFunc.GetAudioOutputMasterVolume(DEVICE_NO_ZERO);

                if (beforeVolume >= VOLUME_MIN && beforeVolume <= VOLUME_MAX)
                {
                    isMute = (TVnetFunc.GetAudioOutputMasterMuteStatus(DEVICE_NO_ZERO) == 1 ? true : false);

                    int amari = beforeVolume % VOLUME_OFFSET;
                    if (mode == EnumVolumeMode.up)
                    {
                        if (amari == 0)
                        {
                            beforeVolume += VOLUME_OFFSET;
                        }
                        else if (amari != 0)
                        {
                            beforeVolume += (VOLUME_OFFSET - amari);
                        }
                    }
                    else if (mode == EnumVolumeMode.down)
                    {
                        if (amari == 0)
                        {
                            beforeVolume -= VOLUME_OFFSET;
                        }
                        else if (amari != 0)
                        {
                            beforeVolume -= amari;
                        }
                    }

                    if (beforeVolume > VOLUME_MAX)
                    {
                        beforeVolume = VOLUME_MAX;
                    }
                    else if (beforeVolume < VOLUME_MIN)
                    {
                        beforeVolume = VOLUME_MIN;
                    }

                    if (isMute == true)
                    {
                        isMute = !isMute;
                        // 解除に失敗した場合はミュートのまま表示
                        isMute = !TVnetFunc.SetAudioOutputMasterMuteStatus(DEVICE_NO_ZERO, isMute);
                    }

                    // 指定したデバイスの指定したパラメータを設定する
                    if (TVnetFunc.SetAudioOutputMasterVolume(DEVICE_NO_ZERO, beforeVolume))
                    {
                        err = false;
                    }
                }
            }
            this.ShowVolume(beforeVolume, isMute, err);
        }

        void ShowVolume(int volume, bool mute, bool err)
        {
            if (_timerClose != null)
            {
                _timerClose.Stop();
            }

            Color c = COLOR_ON;
            if (err == true)
            {
                this.labelVolume.Text = VOLUME_MIN.ToString();
                this.progressBarVolume.Value = VOLUME_MIN;
                c = COLOR_MUTE;
            }
            else
            {
                this.labelVolume.Text = volume.ToString();
                this.progressBarVolume.Value = volume;
                if (mute == true)
                {
                    this.progressBarVolume.ForeColor = Color.Red;
                    this.labelVolume.ForeColor = Color.Red;
                    c = COLOR_MUTE;
                }
                else
                {
                    c = COLOR_ON;
                }
            }
            this.progressBarVolume.ForeColor = c;
            this.labelVolume.ForeColor = c;

            if (this.Visible == false)
            {
                this.Show();
            }
            if (_timerClose != null)
            {
                _timerClose.Start();
            }
        }

        //タイマーイベント（更新稼動時間経過後にボリューム画面の表示を終了させる）
        void _timerClose_Tick(object sender, EventArgs e)
        {
            _timerClose.Stop();
            this.Close();
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_MYMESSAGE:
                    {
                        // スレッドセーフにコントロールを操作する
                        EnumVolumeMode mode = (EnumVolumeMode)(int)m.WParam;
                        SetVolumeDelegate d = new SetVolumeDelegate(SetVolume);
                        try
                        {
                            this.Invoke(d, mode);
                        }
                        catch
                        {
                        }
                    }
                    break;
                default:

                    break;
            }
            base.WndProc(ref m);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_NOACTIVATE;
                return p;
            }
        }
    }

    static class Program
    {
        private const string APLNAME_MUTE = "volumeMute";
        private const string APLNAME_UP = "volumeUp";
        private const string APLNAME_DOWN = "volumeDown";

        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            if (AnalyzeParam() == true)
            {
                return;
            }

            // ECボリュームアプリケーションのファイル名からボリューム指示内容を判定する
            // 不正な場合は何もせずに終了
            ECVolumeForm.EnumVolumeMode volume = AnalyzeAplName();
            if (volume == ECVolumeForm.EnumVolumeMode.unknown)
            {
                return;
            }

            // カレントディレクトリを exe フォルダに変更
            string dir = Dorlaren.GARNOVO.GARNOVO.Func.Common.GetExecutableDir();
            Environment.CurrentDirectory = dir;

            string title = ECVolumeForm.FORM_TITLE;
            IntPtr hWnd = win32api.FindWindow(null, title);
            if (hWnd != IntPtr.Zero)
            {
                // 処理中のものはメッセージを発行して終了
                win32api.PostMessage(hWnd, ECVolumeForm.WM_MYMESSAGE, (IntPtr)(int)volume, IntPtr.Zero);
                return;
            }

            // 他のプロセスがあったら終了
            string processName = Process.GetCurrentProcess().ProcessName;
            Process[] processes = Process.GetProcessesByName(processName);
            if (processes.Length > 1)
            {
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ECVolumeForm(volume));
        }

        /// <summary>
        /// ボリューム指示内容を判定する
        /// </summary>
        /// <returns>ボリューム指示内容</returns>
        static ECVolumeForm.EnumVolumeMode AnalyzeAplName()
        {
            // ECボリュームアプリケーションのプロセス名を取得
            string processName = Process.GetCurrentProcess().ProcessName;
            string apliName = System.IO.Path.GetFileNameWithoutExtension(processName);

            ECVolumeForm.EnumVolumeMode volume = ECVolumeForm.EnumVolumeMode.unknown;
            if ((string.Compare(apliName, APLNAME_MUTE, true)) == 0)
            {
                volume = ECVolumeForm.EnumVolumeMode.mute;
            }
            else if ((string.Compare(apliName, APLNAME_UP, true)) == 0)
            {
                volume = ECVolumeForm.EnumVolumeMode.up;
            }
            else if ((string.Compare(apliName, APLNAME_DOWN, true)) == 0)
            {
                volume = ECVolumeForm.EnumVolumeMode.down;
            }

            return volume;
        }

        static bool AnalyzeParam()
        {
            bool ret = true;

            string[] argumentArray = System.Environment.GetCommandLineArgs();

            int arrayCnt = argumentArray.Length;
            if (arrayCnt > 1)
            {
                string argument = argumentArray[1].ToLower();
                switch (argument)
                {
                    case "-?":
                        {
                            string text = string.Empty;
                            text += "本ツールはマスター音量制御用です。\n";
                            text += "以下のパラメータに対応しています。\n";
                            text += "\n";
                            text += "-?\t：ヘルプを表示します\n";
                            text += "-c\t：各コマンドを発行するモジュールを生成します";
                            MessageBox.Show(text);
                        }
                        break;
                    case "-c":
                        {
                            string src = Dorlaren.GARNOVO.GARNOVO.Func.Common.GetExecutablePath();
                            string folder = Path.GetDirectoryName(src);
                            string ext = Path.GetExtension(src);
                            string up = Path.Combine(folder, APLNAME_UP + ext);
                            string down = Path.Combine(folder, APLNAME_DOWN + ext);
                            string mute = Path.Combine(folder, APLNAME_MUTE + ext);

                            string[] dests = new string[3] { up, down, mute };
                            foreach (string dest in dests)
                            {
                                // 自分自身には上書きしない
                                if (string.Compare(src, dest, true) != 0)
                                {
                                    File.Copy(src, dest, true);
                                }
                            }
                        }
                        break;
                    default:
                        ret = false;
                        break;
                }
            }
            else
            {
                ret = false;
            }

            return ret;
        }        
    }
}
