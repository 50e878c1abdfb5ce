/*
 * Runs an NFC time-clock kiosk. On load it opens two sounds, starts a one-second clock, connects
 * to the smart card service through nfcObj and builds the reader state array that timer2 polls
 * every second. When a card is present, timer2 reads its ID and looks it up among ten name/ID
 * pairs in the application settings. It then appends a row to a monthly Shift_JIS CSV file holding
 * the time, the name, the type picked by whichever of the four buttons is red, and the ID. The id
 * field holds the last card seen, so a card left on the reader is handled once until the reader
 * reports empty.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using nfcApi;
using System.Collections.Generic;
using System.Threading;
using NFC_test.Properties;
using CsvHelper.Configuration;
using CsvHelper;
using System.Linq;


namespace NFC_test
{
    public class mainForm : Form
    {
        /// <summary>
        /// Card access wrapper; context, readersList and readerStateArray are produced by it and
        /// handed back to it on every call.
        /// </summary>
        nfc nfcObj = new nfc();

        // スマートカード コンテキストハンドル
        private IntPtr context;

        // 装置リスト
        private List<string> readersList;

        // スマートカード リーダー状態
        private SCARD_READERSTATE[] readerStateArray;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Label lbl_time;
        private System.Windows.Forms.Button btn_setting;
        private System.Windows.Forms.Timer timer2;
        private Label lbl_msg;
        private Button btn_no1;
        private Button btn_no2;
        private Button btn_no3;
        private Button btn_no4;
        /// <summary>
        /// Card ID handled on an earlier tick; empty means the next present card gets processed.
        /// </summary>
        string id = "";

        SoundPlayer soundPlayer = new SoundPlayer();
        /// <summary>
        /// Maps the integer returned by soundPlayer.Open to the alias it was opened under, so
        /// PlayEnd can tell which sound finished.
        /// </summary>
        Dictionary<int, string> nameList = new Dictionary<int, string>();

        public mainForm()
        {
            InitializeComponent();
        }

        // 時間設定タイマー
        private void timer1_Tick(object sender, EventArgs e)
        {
            // The pattern gives, for example, 09時05分30秒 for 9:05:30; ddd is the abbreviated
            // weekday in the current culture.
            lbl_time.Text = DateTime.Now.ToString("HH時mm分ss秒  MM月dd日（ddd）");
        }
        public void button7_Click(object sender, EventArgs e)
        {
            // Overwrites people.csv in the working directory with two fixed Company records, each
            // ended by NextRecord.
            using (var writer = new System.IO.StreamWriter("people.csv"))
            using (var csv = new CsvHelper.CsvWriter(writer))
            {
                csv.WriteRecord(new Company<int, string>(1, "b1"));
                csv.NextRecord();
                csv.WriteRecord(new Company<int, string>(2, "b2"));
                csv.NextRecord();
            }
        }



        /// <summary>
        /// カード読み取り
        /// </summary>
        /// <returns></returns>
        public string Get_ID()
        {
            string command = "";

            // 装置が取り外されたか、追加されたかを１秒待って調べる
            nfcObj.waitReaderStatusChange(this.context, this.readerStateArray, 1000);

            if ((this.readerStateArray[0].dwEventState & (uint)SCARD_STATE.SCARD_STATE_PRESENT) == (uint)SCARD_STATE.SCARD_STATE_PRESENT)
            {
                //カード抜き差し時 カードを扱える状態ならカードIDを読み取り表示
                ReadResult ret = nfcObj.readCard(this.context, this.readerStateArray[0].szReader, ref command);
                return (ret.cardId);
            }
            return ("");
        }

        public void sndOk()
        {
            // Rewinding to position 0 before playing makes the clip start from the beginning each
            // time, even if it played before.
            soundPlayer.Seek("ok", "0");
            soundPlayer.Play("ok");
        }
        public void sndNg()
        {
            soundPlayer.Seek("ng", "0");
            soundPlayer.Play("ng");
        }
        // カード待機タイマー
        private void timer2_Tick(object sender, EventArgs e)
        {
            try
            {
                var command = "";

                // The three state checks below are separate ifs, so more than one can act on the
                // same tick if several flags are set.
                nfcObj.waitReaderStatusChange(context, readerStateArray, 1000);

                if ((this.readerStateArray[0].dwEventState & (uint)SCARD_STATE.SCARD_STATE_EMPTY) == (uint)SCARD_STATE.SCARD_STATE_EMPTY)
                {
                    // noCard
                    lbl_msg.Text = "カードをかざしてください";
                    id = "";
                }
                if ((this.readerStateArray[0].dwEventState & (uint)SCARD_STATE.SCARD_STATE_PRESENT) == (uint)SCARD_STATE.SCARD_STATE_PRESENT)
                {
                    // カード有
                    command = "";
                    ReadResult ret = nfcObj.readCard(this.context, this.readerStateArray[0].szReader, ref command);
                    // Worked case: card A is placed, this tick records it and sets id to A; later
                    // ticks still see A present but skip this block; once the reader reports
                    // empty, id is cleared and A can be recorded again.
                    if (id == "")
                    {
                        try
                        {
                            // The message box and Thread.Sleep below keep the UI thread busy, so
                            // polling is stopped until finally turns it back on.
                            timer2.Enabled = false;

                            string name = this.getIdToName(ret.cardId);
                            if (name == "")
                            {
                                MessageBox.Show("このカードは登録されていません。設定画面から登録してください。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                            else
                            {
                                writeCsvFile(ret.cardId, name);

                                lbl_msg.Text = name + "さん　受け付けました";
                                sndOk();
                                // Blocks the UI thread for one second after a successful record
                                // while the message is shown.
                                Thread.Sleep(1000);

                            }


                        }
                        finally
                        {
                            timer2.Enabled = true;
                        }
                        command = "";
                        nfcObj.SendCommand(context, readerStateArray[0].szReader, ref command);
                    }
                    // Set even for an unregistered card, so its error box appears once and not on
                    // every tick while it stays on the reader.
                    id = ret.cardId;
                }
                if ((this.readerStateArray[0].dwEventState & (uint)SCARD_STATE.SCARD_STATE_UNAVAILABLE) == (uint)SCARD_STATE.SCARD_STATE_UNAVAILABLE)
                {
                    lbl_msg.Text = "カードが外されました";
                    // Polling stays off until the settings dialog closes, whose finally block is
                    // the only place besides Form_Load that enables timer2.
                    this.timer2.Enabled = false;
                }
            }
            catch (Exception)
            {
                // A card that was not recorded leaves id empty, so the next tick tries it again.
                lbl_msg.Text = "受け付けられませんでした";
            }
        }

        // フォーム初期化処理
        private void Form_Load(object sender, EventArgs e)
        {
            // The player is initialised with this form before any Open call, and PlayEnd is
            // subscribed before any sound can finish.
            soundPlayer.Init(this);
            soundPlayer.PlayEnd += SoundPlayer_PlayEnd;
            string path = System.Windows.Forms.Application.StartupPath;
            // Sound files are resolved against the executable's folder, not the working directory.
            OpenSound(path + "\\sounds\\fok.mp3", "ok");
            OpenSound(path + "\\sounds\\fng.mp3", "ng");
            this.timer1.Interval = 1000;
            this.timer1.Enabled = true;

            String errmsg = "";

            // 管理サービスに接続
            this.context = nfcObj.establishContext(ref errmsg);
            // A zero handle means the connection failed; returning here leaves btn_setting
            // disabled and timer2 never started.
            if (this.context == IntPtr.Zero)
            {
                lbl_msg.ForeColor = Color.Red;
                this.lbl_msg.Text = errmsg;
                return;
            }

            // リーダ装置のリスト作成
            errmsg = "";
            this.readersList = nfcObj.getReaders(this.context, ref errmsg);
            // After getReaders, an empty errmsg is treated as no reader attached; otherwise its
            // text is shown in the window title.
            if (errmsg == "")
            {
                lbl_msg.ForeColor = Color.Red;
                lbl_msg.Text = "NFCリーダが接続されていません。";
                return;
            }
            btn_setting.Enabled = true;
            lbl_msg.ForeColor = Color.Yellow;
            this.Text = "NFCタイムカード 装置：" + errmsg;
            // スマートカード リーダー状態
            this.readerStateArray = nfcObj.initializeReaderState(this.context, this.readersList);

            // 装置が取り外されたか、追加されたかを1秒待って調べる
            this.timer2.Interval = 1000;
            // Started only after readerStateArray exists, because timer2_Tick indexes element 0 of
            // it.
            this.timer2.Enabled = true;

        }

        // 設定ボタン処理
        private void btn_setting_Click(object sender, EventArgs e)
        {
            var sub = new subForm();
            try
            {
                // Polling stops while the modal dialog is open; finally re-enables it even if the
                // dialog throws.
                timer2.Enabled = false;
                sub.ShowDialog(this);
                sub.Dispose();
            }
            finally
            {
                timer2.Enabled = true;
            }
        }


        /// <summary>
        /// Shared Click handler for all four buttons: every button is reset and only the clicked
        /// one turns red, and getBtnType reads that colour. The designer makes btn_no1 red at
        /// startup.
        /// </summary>
        private void btn_no1_Click(object sender, EventArgs e)
        {
            btn_no1.BackColor = Color.Gainsboro;
            btn_no2.BackColor = Color.Gainsboro;
            btn_no3.BackColor = Color.Gainsboro;
            btn_no4.BackColor = Color.Gainsboro;

            ((Button)sender).BackColor = Color.Red;
        }
        private void OpenSound(string file, string name)
        {
            var id = soundPlayer.Open(file, name);
            // Dictionary.Add throws if Open returns an id already in the map.
            nameList.Add(id, name);
        }
        private void SoundPlayer_PlayEnd(int id)
        {
            // The indexer throws if id was never registered; the ok and ng aliases match no case,
            // so their end triggers nothing.
            switch (nameList[id])
            {
                case "crrect":
                    soundPlayer.Close("crrect");
                    nameList.Remove(id);
                    break;
                case "diving":
                    soundPlayer.Seek("diving", "0");
                    soundPlayer.Play("diving");
                    break;
            }
        }

        private void mainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            soundPlayer.CloseAll();
            soundPlayer.Dispose();
        }
        /// <summary>
        /// 社員番号
        /// </summary>
        /// <param name="index"></param>
        /// <param name="name"></param>
        /// <param name="id"></param>
        public void getNameId(int index, ref String name, ref String id)
        {
            // Index 0 to 9 maps to settings slot index+1 (index 2 reads name3 and id3); any other
            // index yields two empty strings.
            switch (index)
            {
                case 0:
                    name = Settings.Default.name1;
                    id = Settings.Default.id1;
                    break;
                case 1:
                    name = Settings.Default.name2;
                    id = Settings.Default.id2;
                    break;
                case 2:
                    name = Settings.Default.name3;
                    id = Settings.Default.id3;
                    break;
                case 3:
                    name = Settings.Default.name4;
                    id = Settings.Default.id4;
                    break;
                case 4:
                    name = Settings.Default.name5;
                    id = Settings.Default.id5;
                    break;
                case 5:
                    name = Settings.Default.name6;
                    id = Settings.Default.id6;
                    break;
                case 6:
                    name = Settings.Default.name7;
                    id = Settings.Default.id7;
                    break;
                case 7:
                    name = Settings.Default.name8;
                    id = Settings.Default.id8;
                    break;
                case 8:
                    name = Settings.Default.name9;
                    id = Settings.Default.id9;
                    break;
                case 9:
                    name = Settings.Default.name10;
                    id = Settings.Default.id10;
                    break;
                default:
                    name = "";
                    id = "";
                    break;
            }
        }
        /// <summary>
        /// IDから名前を参照する
        /// </summary>
        /// <param name="id"></param>
        string getIdToName(string id)
        {
            // Returning early keeps an empty card ID from matching a settings slot whose ID is
            // blank.
            if (id == "") return "";

            String name = "";
            String cid = "";
            // Slots are scanned in order and the first match wins, so if two slots share an ID the
            // lower-numbered name is returned.
            for (int n = 0; n < 10; n++)
            {
                getNameId(n, ref name, ref cid);
                if (id == cid)
                {
                    return name;
                }
            }
            return "";
        }

        bool writeCsvFile(string id, string fname)
        {
            List<Person> peoples = new List<Person>()
            {
                new Person
                {
                    // Current-culture default format of the local time, written as text.
                    pDateTime = DateTime.Now.ToString(),
                    pName = fname ,
                    pType = getBtnType(),
                    pID = id
                }
            };
            //csvファイル書き出し
            using (var stream = new System.IO.StreamWriter("tc" + DateTime.Now.ToString("yyyyMM") + ".csv", append: true, encoding: System.Text.Encoding.GetEncoding("SHIFT_JIS")))
            using (var csv = new CsvHelper.CsvWriter(stream))
            {
                // No header row is written, so every call adds exactly one data line.
                csv.Configuration.HasHeaderRecord = false;

                // マッピングの登録
                csv.Configuration.RegisterClassMap<PersonMapper>();

                // 書き出し
                csv.WriteRecords(peoples);
            }
            // Returns true on every path that completes; I/O errors throw and reach the catch in
            // timer2_Tick.
            return true;
        }
        string getBtnType()
        {
            // Buttons are checked in order; if none is red, 不明 is written.
            if (btn_no1.BackColor == Color.Red) return "出勤";
            else if (btn_no2.BackColor == Color.Red) return "退勤";
            else if (btn_no3.BackColor == Color.Red) return "外出";
            else if (btn_no4.BackColor == Color.Red) return "帰社";
            return "不明";
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        /// <summary>
        /// Designer layout; note that all four type buttons are wired to btn_no1_Click.
        /// </summary>
        private void InitializeComponent()
        {

            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.lbl_time = new System.Windows.Forms.Label();
            this.btn_setting = new System.Windows.Forms.Button();
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.lbl_msg = new System.Windows.Forms.Label();
            this.btn_no1 = new System.Windows.Forms.Button();
            this.btn_no2 = new System.Windows.Forms.Button();
            this.btn_no3 = new System.Windows.Forms.Button();
            this.btn_no4 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // lbl_time
            // 
            this.lbl_time.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbl_time.AutoSize = true;
            this.lbl_time.Font = new System.Drawing.Font("メイリオ", 21.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Underline))), System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lbl_time.Location = new System.Drawing.Point(10, 9);
            this.lbl_time.Name = "lbl_time";
            this.lbl_time.Size = new System.Drawing.Size(137, 44);
            this.lbl_time.TabIndex = 0;
            this.lbl_time.Text = "起動中...";
            this.lbl_time.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btn_setting
            // 
            this.btn_setting.Enabled = false;
            this.btn_setting.Location = new System.Drawing.Point(508, 12);
            this.btn_setting.Name = "btn_setting";
            this.btn_setting.Size = new System.Drawing.Size(92, 36);
            this.btn_setting.TabIndex = 1;
            this.btn_setting.Text = "設定";
            this.btn_setting.UseVisualStyleBackColor = true;
            this.btn_setting.Click += new System.EventHandler(this.btn_setting_Click);
            // 
            // timer2
            // 
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // lbl_msg
            // 
            this.lbl_msg.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbl_msg.BackColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.lbl_msg.Font = new System.Drawing.Font("メイリオ", 24F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.lbl_msg.ForeColor = System.Drawing.Color.Yellow;
            this.lbl_msg.Location = new System.Drawing.Point(8, 164);
            this.lbl_msg.Name = "lbl_msg";
            this.lbl_msg.Size = new System.Drawing.Size(608, 56);
            this.lbl_msg.TabIndex = 6;
            this.lbl_msg.Text = "起動中.......";
            this.lbl_msg.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btn_no1
            // 
            this.btn_no1.BackColor = System.Drawing.Color.Red;
            this.btn_no1.Font = new System.Drawing.Font("メイリオ", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btn_no1.Location = new System.Drawing.Point(18, 70);
            this.btn_no1.Name = "btn_no1";
            this.btn_no1.Size = new System.Drawing.Size(141, 80);
            this.btn_no1.TabIndex = 2;
            this.btn_no1.Text = "出勤";
            this.btn_no1.UseVisualStyleBackColor = false;
            this.btn_no1.Click += new System.EventHandler(this.btn_no1_Click);
            // 
            // btn_no2
            // 
            this.btn_no2.Font = new System.Drawing.Font("メイリオ", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btn_no2.Location = new System.Drawing.Point(165, 70);
            this.btn_no2.Name = "btn_no2";
            this.btn_no2.Size = new System.Drawing.Size(141, 80);
            this.btn_no2.TabIndex = 3;
            this.btn_no2.Text = "退勤";
            this.btn_no2.UseVisualStyleBackColor = true;
            this.btn_no2.Click += new System.EventHandler(this.btn_no1_Click);
            // 
            // btn_no3
            // 
            this.btn_no3.Font = new System.Drawing.Font("メイリオ", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btn_no3.Location = new System.Drawing.Point(312, 70);
            this.btn_no3.Name = "btn_no3";
            this.btn_no3.Size = new System.Drawing.Size(141, 80);
            this.btn_no3.TabIndex = 4;
            this.btn_no3.Text = "外出";
            this.btn_no3.UseVisualStyleBackColor = true;
            this.btn_no3.Click += new System.EventHandler(this.btn_no1_Click);
            // 
            // btn_no4
            // 
            this.btn_no4.Font = new System.Drawing.Font("メイリオ", 24F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.btn_no4.Location = new System.Drawing.Point(459, 70);
            this.btn_no4.Name = "btn_no4";
            this.btn_no4.Size = new System.Drawing.Size(141, 80);
            this.btn_no4.TabIndex = 5;
            this.btn_no4.Text = "帰社";
            this.btn_no4.UseVisualStyleBackColor = true;
            this.btn_no4.Click += new System.EventHandler(this.btn_no1_Click);
            // 
            // mainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(628, 237);
            this.Controls.Add(this.btn_no4);
            this.Controls.Add(this.btn_no3);
            this.Controls.Add(this.btn_no2);
            this.Controls.Add(this.btn_no1);
            this.Controls.Add(this.lbl_msg);
            this.Controls.Add(this.btn_setting);
            this.Controls.Add(this.lbl_time);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "mainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NFCタイムカード";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.mainForm_FormClosed);
            this.Load += new System.EventHandler(this.Form_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }

    #region csv制御
    /// <summary>
    /// One CSV row; every field is already a string when written.
    /// </summary>
    public class Person
    {
        public string pDateTime { get; set; }
        public string pName { get; set; }
        public string pType { get; set; }
        public string pID { get; set; }
    }
    /// <summary>
    /// Index fixes the column order as date, name, type, ID; the Name values would only appear as
    /// headers, which writeCsvFile turns off.
    /// </summary>
    public class PersonMapper : ClassMap<Person>
    {
        public PersonMapper()
        {
            Map(x => x.pDateTime).Index(0).Name("日付");
            Map(x => x.pName).Index(1).Name("名前");
            Map(x => x.pType).Index(2).Name("種別");
            Map(x => x.pID).Index(3).Name("ID");
        }
    }
    #endregion
    /// <summary>
    /// Result of nfcObj.readCard; this form uses only cardId.
    /// </summary>
    class ReadResult
    {
        public String readerSerialNumber;
        public String cardId;
    }
}
