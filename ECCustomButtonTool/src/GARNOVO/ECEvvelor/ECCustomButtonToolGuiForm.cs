/*
 * Lets the user choose the custom button's target and switch it on or off, then writes the choice
 * back through Setting. Load copies the stored file, parameters and working folder into the text
 * boxes and _workFolder, and only then attaches the change handlers, so loading itself does not
 * count as an edit. A target arrives by dropping a file, folder, shortcut or URL on the
 * explanation label, or by browsing; AnalyzeDropFile turns a drop into file, parameters and
 * working folder. Register saves the boxes, a working folder and the enable flag, and disposing
 * this window also disposes the hidden form that opened it.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using IWshRuntimeLibrary;
using Dorlaren.GARNOVO;
using static Dorlaren.GARNOVO.GARNOVO.Func;
using File = System.IO.File;

namespace Dorlaren.GARNOVO.ECEvvelor
{
    //--------------------------------------------------------------------------------
    // EC カスタムボタンツールGUI用フォーム 
    //--------------------------------------------------------------------------------
    public class ECCustomButtonToolGuiForm : Form
    {
        //
        // 多重起動抑止定義
        //
        public const string FORM_TITLE = "EC_CUSTOM_BUTTON_TOOL_WINDOW";

        //
        // コントロール
        //
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelExplanation;
        private System.Windows.Forms.TextBox textBoxFile;
        private System.Windows.Forms.Label labelFile;
        private System.Windows.Forms.Label labelParam;
        private System.Windows.Forms.TextBox textBoxParam;
        private System.Windows.Forms.Button buttonFileDlg;
        private System.Windows.Forms.Button buttonRegist;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.CheckBox checkEnable;

        //
        // 自オブジェクト操作用 
        //
        private const string TEXT_EXPLANATION = "ここにドロップする事で登録が可能です。\n　アプリケーション\n　フォルダ\n　URL\n　ショートカット";
        /// <summary>
        /// The hidden launcher form that opened this window; it is disposed when this window is
        /// disposed.
        /// </summary>
        private Form _mainForm;
        /// <summary>
        /// Working folder to save with the entry; it comes from the stored setting or a dropped
        /// shortcut, and any edit of either text box clears it because it may no longer match the
        /// target.
        /// </summary>
        private string _workFolder = string.Empty;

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
            this.labelExplanation = new System.Windows.Forms.Label();
            this.textBoxFile = new System.Windows.Forms.TextBox();
            this.labelFile = new System.Windows.Forms.Label();
            this.labelParam = new System.Windows.Forms.Label();
            this.textBoxParam = new System.Windows.Forms.TextBox();
            this.buttonFileDlg = new System.Windows.Forms.Button();
            this.buttonRegist = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.checkEnable = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            //
            // labelExplanation
            //
            this.labelExplanation.BackColor = System.Drawing.Color.White;
            this.labelExplanation.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.labelExplanation.Enabled = false;
            this.labelExplanation.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.labelExplanation.Location = new System.Drawing.Point(12, 25);
            this.labelExplanation.Name = "labelExplanation";
            this.labelExplanation.Size = new System.Drawing.Size(297, 67);
            this.labelExplanation.TabIndex = 0;
            this.labelExplanation.Text = "登録するファイルをドロップしてください。";
            //
            // textBoxFile
            //
            this.textBoxFile.Enabled = false;
            this.textBoxFile.Location = new System.Drawing.Point(76, 104);
            this.textBoxFile.Name = "textBoxFile";
            this.textBoxFile.Size = new System.Drawing.Size(185, 19);
            this.textBoxFile.TabIndex = 0;
            //
            // labelFile
            //
            this.labelFile.Enabled = false;
            this.labelFile.Location = new System.Drawing.Point(10, 105);
            this.labelFile.Name = "labelFile";
            this.labelFile.Size = new System.Drawing.Size(57, 18);
            this.labelFile.TabIndex = 2;
            this.labelFile.Text = "ファイル";
            this.labelFile.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // labelParam
            //
            this.labelParam.Enabled = false;
            this.labelParam.Location = new System.Drawing.Point(10, 131);
            this.labelParam.Name = "labelParam";
            this.labelParam.Size = new System.Drawing.Size(57, 18);
            this.labelParam.TabIndex = 4;
            this.labelParam.Text = "パラメータ";
            this.labelParam.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            //
            // textBoxParam
            //
            this.textBoxParam.Enabled = false;
            this.textBoxParam.Location = new System.Drawing.Point(76, 130);
            this.textBoxParam.Name = "textBoxParam";
            this.textBoxParam.Size = new System.Drawing.Size(233, 19);
            this.textBoxParam.TabIndex = 2;
            //
            // buttonFileDlg
            //
            this.buttonFileDlg.Enabled = false;
            this.buttonFileDlg.Location = new System.Drawing.Point(267, 104);
            this.buttonFileDlg.Name = "buttonFileDlg";
            this.buttonFileDlg.Size = new System.Drawing.Size(42, 19);
            this.buttonFileDlg.TabIndex = 1;
            this.buttonFileDlg.Text = "参照";
            this.buttonFileDlg.UseVisualStyleBackColor = true;
            this.buttonFileDlg.Click += new System.EventHandler(this.buttonFileDlg_Click);
            //
            // buttonRegist
            //
            this.buttonRegist.Location = new System.Drawing.Point(153, 155);
            this.buttonRegist.Name = "buttonRegist";
            this.buttonRegist.Size = new System.Drawing.Size(75, 23);
            this.buttonRegist.TabIndex = 3;
            this.buttonRegist.Text = "登録";
            this.buttonRegist.UseVisualStyleBackColor = true;
            this.buttonRegist.Click += new System.EventHandler(this.buttonRegist_Click);
            //
            // buttonCancel
            //
            this.buttonCancel.Location = new System.Drawing.Point(234, 155);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 4;
            this.buttonCancel.Text = "キャンセル";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            //
            // checkEnable
            //
            this.checkEnable.AutoSize = true;
            this.checkEnable.Location = new System.Drawing.Point(12, 6);
            this.checkEnable.Name = "checkEnable";
            this.checkEnable.Size = new System.Drawing.Size(139, 16);
            this.checkEnable.TabIndex = 5;
            this.checkEnable.Text = "カスタムボタンを利用する";
            this.checkEnable.UseVisualStyleBackColor = true;
            //
            // ECCustomButtonToolGuiForm
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(322, 186);
            this.Controls.Add(this.checkEnable);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonRegist);
            this.Controls.Add(this.buttonFileDlg);
            this.Controls.Add(this.labelParam);
            this.Controls.Add(this.textBoxParam);
            this.Controls.Add(this.labelFile);
            this.Controls.Add(this.textBoxFile);
            this.Controls.Add(this.labelExplanation);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ECCustomButtonToolGuiForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "カスタムボタン登録ツール";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.ECCustomButtonToolGuiForm_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        //--------------------------------------------------------------------------------
        // 生成
        //--------------------------------------------------------------------------------
        public ECCustomButtonToolGuiForm(Form mainForm)
        {
            InitializeComponent();

            _mainForm = mainForm;

            this.Disposed += new EventHandler(ECCustomButtonToolGuiForm_Disposed);
            this.Shown    += new EventHandler(ECCustomButtonToolGuiForm_Shown);
        }

        //--------------------------------------------------------------------------------
        // 破棄(メインフォームも破棄)
        //--------------------------------------------------------------------------------
        private void ECCustomButtonToolGuiForm_Disposed(object sender, EventArgs e)
        {
            _mainForm.Dispose();
        }

        //--------------------------------------------------------------------------------
        // ロード
        //--------------------------------------------------------------------------------
        private void ECCustomButtonToolGuiForm_Load(object sender, EventArgs e)
        {
            // Replaces the designer text with the list of accepted drop kinds.
            labelExplanation.Text = TEXT_EXPLANATION;

            this.AllowDrop        = true;
            // Drops are allowed on the form and on the label, but only the label has drag handlers
            // attached.
            labelExplanation.AllowDrop = true;

            labelExplanation.DragEnter += new DragEventHandler(label_DragEnter);
            labelExplanation.DragDrop  += new DragEventHandler(label_DragDrop);

            string    file;
            string    param;
            string    workFolder;

            // Values are copied before the TextChanged handlers are attached below, so filling the
            // boxes here keeps the stored working folder.
            Setting.GetIniCustom(out file, out param, out workFolder);
            textBoxFile.Text    = file;
            textBoxParam.Text   = param;
            _workFolder         = workFolder;

            textBoxFile.TextChanged += new EventHandler(textBox_TextChanged);
            textBoxParam.TextChanged += new EventHandler(textBox_TextChanged);
            checkEnable.CheckedChanged += new EventHandler(checkEnable_CheckedChanged);

            bool stateCustom = Setting.GetIniCustomEnable();
            // Example: a stored flag of true differs from the unchecked box, so SetCustomEnable
            // sets Checked, and the handler attached just above calls SetCustomEnable(true) again
            // to enable the controls.
            SetCustomEnable(stateCustom);
        }

        //--------------------------------------------------------------------------------
        // 表示
        //--------------------------------------------------------------------------------
        private void ECCustomButtonToolGuiForm_Shown(object sender, EventArgs e)
        {
            // Runs after the window is first shown, when its handle exists, and passes that handle
            // to win32api.SetForegroundWindow.
            win32api.SetForegroundWindow(this.Handle);
        }

        //--------------------------------------------------------------------------------
        // テキストボックスの変更状態をクリア
        //--------------------------------------------------------------------------------
        private void textBox_TextChanged(object sender, EventArgs e)
        {
            // Typing, browsing or a drop all change the text and drop the folder; AnalyzeDropFile
            // sets its own folder afterwards.
            _workFolder = string.Empty;
        }

        //--------------------------------------------------------------------------------
        // チェックボックスの状態変化時の処理
        //--------------------------------------------------------------------------------
        private void checkEnable_CheckedChanged(object sender, EventArgs e)
        {
            // Reacts only when the event comes from the checkbox itself.
            if(sender == checkEnable)
            {
                SetCustomEnable(checkEnable.Checked);
            }
        }

        //--------------------------------------------------------------------------------
        // FileDlgボタン
        //--------------------------------------------------------------------------------
        private void buttonFileDlg_Click(object sender, EventArgs e)
        {
            SelectFile();
        }

        //--------------------------------------------------------------------------------
        // 登録ボタン
        //--------------------------------------------------------------------------------
        private void buttonRegist_Click(object sender, EventArgs e)
        {
            string file       = textBoxFile.Text;
            string param      = textBoxParam.Text;

            // When no folder is known and the file exists, the file's directory is used:
            // C:\Tools\app.exe gives C:\Tools. Folders and URLs fail File.Exists and are saved
            // with an empty folder.
            if(string.IsNullOrEmpty(_workFolder) && System.IO.File.Exists(file))
            {
                _workFolder = Path.GetDirectoryName(file);
            }

            // The entry is saved even when the custom button is unchecked or the file box is
            // empty.
            Setting.SetIniCustom(file, param, _workFolder);

            bool stateCustom = checkEnable.Checked;
            Setting.SetIniCustomEnable(stateCustom);

            // Closing disposes this window and, through the Disposed handler, the hidden launcher
            // form.
            Close();
        }

        //--------------------------------------------------------------------------------
        // キャンセルボタン
        //--------------------------------------------------------------------------------
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // Closes without saving anything; the hidden form is disposed in the same way.
            Close();
        }

        //--------------------------------------------------------------------------------
        // ドロップファイル解析
        //--------------------------------------------------------------------------------
        private void AnalyzeDropFile(string path)
        {
            // All three start empty, so a path that is none of an existing file, an existing
            // folder or a URL clears both boxes and the folder.
            string          file       = string.Empty;
            string          param      = string.Empty;
            string          workFolder = string.Empty;

            if(System.IO.File.Exists(path))
            {
                FileInfo info = new FileInfo(path);

                // The comparison ignores case, so .LNK is treated as a shortcut too.
                if(string.Compare(info.Extension, ".lnk", true) == 0)
                {
                    // ショートカット
                    var wshShell = new IWshShell_ClassClass();
                    // The shortcut is read through the Windows Script Host object, which supplies
                    // its target, arguments and working folder.
                    var shortcut = (IWshShortcut_Class)wshShell.CreateShortcut(path);

                    file       = shortcut.TargetPath;
                    param      = shortcut.Arguments;
                    workFolder = shortcut.WorkingDirectory;
                }
                else if(string.Compare(info.Extension, ".url", true) == 0)
                {
                    // url
                    file = Common.GetIniStringData("InternetShortcut", "URL", info.FullName);
                }
                else
                {
                    // ファイル
                    file = info.FullName;
                }
            }
            else if(Directory.Exists(path))
            {
                // フォルダ
                file = path;
            }
            else if(win32api.PathIsURL(path))
            {
                // url
                file = path;
            }

            textBoxFile.Text  = file;
            // Puts the caret at the end of the new text.
            textBoxFile.Select(file.Length, 0);
            textBoxParam.Text = param;
            textBoxParam.Select(param.Length, 0);

            // Assigned last: the two Text assignments above fire TextChanged, which clears
            // _workFolder, so setting it earlier would lose the shortcut's folder.
            _workFolder = workFolder;
        }

        //--------------------------------------------------------------------------------
        // カスタムボタンの有効設定と表示状態
        //--------------------------------------------------------------------------------
        private void SetCustomEnable(bool enable)
        {
            // Setting Checked raises CheckedChanged, which calls back here with a matching value
            // and does the enabling, so this call returns instead of doing it twice.
            if(enable != checkEnable.Checked)
            {
                checkEnable.Checked = enable;
                return;
            }

            // The checkbox and the Register and Cancel buttons are left out, so the user can
            // always switch back on, register or cancel.
            Control[] settings = 
            {
                labelExplanation,
                labelFile,
                textBoxFile,
                labelParam,
                textBoxParam,
                buttonFileDlg
            };

            foreach(Control s in settings)
            {
                s.Enabled = enable;
            }
        }

        //--------------------------------------------------------------------------------
        // ファイル、フォルダ選択
        //--------------------------------------------------------------------------------
        private void SelectFile()
        {
            // The dialog is disposed when the using block ends; cancelling leaves the box
            // unchanged.
            using(OpenFileDialog openFileDlg = new OpenFileDialog())
            {
                if(openFileDlg.ShowDialog() == DialogResult.OK)
                {
                    string file = openFileDlg.FileName;
                    // Only the file box changes; the parameters stay, and TextChanged clears
                    // _workFolder so Register derives the folder from the file.
                    textBoxFile.Text = file;
                    textBoxFile.Select(file.Length, 0);
                }
            }
        }

        //--------------------------------------------------------------------------------
        // ラベルにドロップ
        //--------------------------------------------------------------------------------
        private void label_DragDrop(object sender, DragEventArgs e)
        {
            Label label = sender as Label;

            if(label != null)
            {
                // url
                string path = string.Empty;
                // Text data takes precedence over a file list when both are present.
                if(e.Data.GetDataPresent(typeof(string)))
                {
                    path = (string)e.Data.GetData(typeof(string));
                }
                // ファイル、フォルダ
                else if(e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    string[] FileDrop = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                    // Only the first dropped path is used; an empty list leaves path empty, which
                    // AnalyzeDropFile turns into cleared boxes.
                    if(FileDrop.Length > 0)
                    {
                        path = FileDrop[0];
                    }
                }

                AnalyzeDropFile(path);
            }
        }

        //--------------------------------------------------------------------------------
        // ラベルにカーソルが入った時の処理(selecteffect決定)
        //--------------------------------------------------------------------------------
        private void label_DragEnter(object sender, DragEventArgs e)
        {
            // Accepts text that win32api.PathIsURL reports as a URL, or a file list of exactly one
            // path; anything else gets no drop effect.
            bool dragEnterFlg = false;
            
            // url
            if(e.Data.GetDataPresent(typeof(string)))
            {
                string url = (string)e.Data.GetData(typeof(string));
                if(win32api.PathIsURL(url))
                {
                    dragEnterFlg = true;
                }
            }

            // ファイル、フォルダ
            if(e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] FileDrop = (string[])e.Data.GetData(DataFormats.FileDrop, false);
                // Two or more files are refused here, so a file-list drop normally carries a
                // single path.
                if(FileDrop.Length == 1)
                {
                    dragEnterFlg = true;
                }
            }

            if(dragEnterFlg)
            {
                // Both Link and Copy are offered; the drop handler treats them the same.
                e.Effect = DragDropEffects.Link | DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }
    }
}
