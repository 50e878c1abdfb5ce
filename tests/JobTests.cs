/*
 * xUnit tests that drive a real mainForm. Each test works in a fresh temporary directory and
 * points NFC_CARD at a file whose content is the card on the reader: empty means no card, and
 * deleted means no usable reader. Card is registered as the first name. The tests call the private
 * timer handlers by reflection instead of waiting on timers. Modal closes the dialogs an action
 * opens so that blocking ShowDialog calls return, and Stderr captures standard error, where the
 * played sound paths are checked. The tests share the current directory, the environment,
 * Settings.Default and descriptor 2, so parallel runs are disabled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using NFC_test.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NFC_test.Tests
{
    /// <summary>
    /// The jobs of the time card, through the real mainForm with the stand-in reader and sound device.
    /// </summary>
    public class JobTests : IDisposable
    {
        const string Card = "0123456789ABCDEF";
        /// <summary>
        /// GetTempFileName creates the file empty, so each test starts with a reader present and no
        /// card on it.
        /// </summary>
        readonly string cardFile = Path.GetTempFileName();
        mainForm form;

        [DllImport("__Internal")] static extern void mono_runtime_set_main_args(int argc, string[] argv);

        static JobTests()
        {
            // The program opens its sounds from beside the exe it was started as (Application.StartupPath):
            // the test host's command line is made that of NFC_test.exe, as if it were started itself.
            mono_runtime_set_main_args(1, new[] { typeof(mainForm).Assembly.Location });
        }

        public JobTests()
        {
            // A fresh directory for each test keeps the monthly CSV and people.csv from earlier
            // tests out of the way.
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName);
            Environment.SetEnvironmentVariable("NFC_CARD", cardFile);
            Settings.Default.name1 = "山田";
            Settings.Default.id1 = Card;
        }

        public void Dispose()
        {
            if (form == null) return;
            form.Close();
            form.Dispose();
        }

        void Start()
        {
            form = new mainForm();
            form.Show();
        }

        static T Get<T>(object owner, string field)
        {
            // The field is looked up on the runtime type, so this also works for the dialog; a
            // missing name throws.
            return (T)owner.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        void Tick()
        {
            // Calling the handler directly makes one poll happen exactly when the test says,
            // whatever the timer's interval.
            typeof(mainForm).GetMethod("timer2_Tick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        string Message()
        {
            return Get<Label>(form, "lbl_msg").Text;
        }

        static string MonthlyFile()
        {
            return "tc" + DateTime.Now.ToString("yyyyMM") + ".csv";
        }

        static string[] Rows()
        {
            // An absent file counts as no rows, so Assert.Empty holds before anything is recorded.
            return File.Exists(MonthlyFile()) ? File.ReadAllLines(MonthlyFile(), Encoding.GetEncoding("SHIFT_JIS")) : new string[0];
        }

        /// <summary>Runs act; each modal window it opens is handed to onModal, then closed. Returns their titles.</summary>
        static List<string> Modal(Action act, Action<Form> onModal = null)
        {
            var titles = new List<string>();
            // Forms open before act, including an outer dialog when calls nest, are never treated
            // as the new modal.
            var open = Application.OpenForms.Cast<Form>().ToList();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            // ShowDialog blocks act, but this WinForms timer still fires from the dialog's message
            // loop, so it can find and close the dialog.
            timer.Tick += (s, e) =>
            {
                var modal = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !open.Contains(f));
                if (modal == null) return;
                // Marking the dialog handled stops one that is still open on the next tick from
                // being reported twice.
                open.Add(modal);
                titles.Add(modal.Text);
                if (onModal != null) onModal(modal);
                modal.Close();
            };
            // The timer is disposed after act, even when act throws, so it cannot close dialogs in
            // later tests.
            timer.Start();
            try { act(); }
            finally { timer.Dispose(); }
            return titles;
        }

        [DllImport("libc")] static extern int dup(int fd);
        [DllImport("libc")] static extern int dup2(int fd, int fd2);

        /// <summary>What the stand-ins print to standard error while act runs.</summary>
        static string Stderr(Action act)
        {
            var file = Path.GetTempFileName();
            using (var stream = new FileStream(file, FileMode.Create))
            {
                // A duplicate of descriptor 2 is kept for the restore, and descriptor 2 is then
                // pointed at the temp file, using the FileStream handle as a raw descriptor.
                int saved = dup(2);
                dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 2);
                try { act(); }
                finally { dup2(saved, 2); }
            }
            return File.ReadAllText(file);
        }

        [Fact]
        public void StartUp_NamesTheReaderAndAsksForACard()
        {
            Start();
            Tick();
            Assert.Equal("NFCタイムカード 装置：NFC Stand-in Reader 0", form.Text);
            Assert.True(Get<Button>(form, "btn_setting").Enabled);
            Assert.Equal("カードをかざしてください", Message());
        }

        [Fact]
        public void NoReader_ShowsRedErrorAndKeepsSettingsOff()
        {
            // Clearing the variable before Start makes the form find no reader at startup.
            Environment.SetEnvironmentVariable("NFC_CARD", null);
            Start();
            Assert.Equal("NFCリーダが接続されていません。", Message());
            Assert.Equal(Color.Red, Get<Label>(form, "lbl_msg").ForeColor);
            Assert.False(Get<Button>(form, "btn_setting").Enabled);
        }

        [Fact]
        public void Clock_ShowsTimeAndDateAndMovesEverySecond()
        {
            Start();
            var label = Get<Label>(form, "lbl_time");
            var tick = typeof(mainForm).GetMethod("timer1_Tick", BindingFlags.NonPublic | BindingFlags.Instance);
            tick.Invoke(form, new object[] { null, EventArgs.Empty });
            var first = label.Text;
            // Waiting over a second ensures the seconds field differs between the two ticks.
            Thread.Sleep(1100);
            tick.Invoke(form, new object[] { null, EventArgs.Empty });
            Assert.Matches(@"^\d\d時\d\d分\d\d秒  \d\d月\d\d日（.+）$", first);
            Assert.NotEqual(first, label.Text);
            Assert.True(Get<System.Windows.Forms.Timer>(form, "timer1").Enabled);
            Assert.Equal(1000, Get<System.Windows.Forms.Timer>(form, "timer1").Interval);
        }

        [Fact]
        public void RecordType_ClickedButtonTurnsRedAndTypesTheNextRecord()
        {
            Start();
            Get<Button>(form, "btn_no3").PerformClick();
            var colors = new[] { "btn_no1", "btn_no2", "btn_no3", "btn_no4" }.Select(b => Get<Button>(form, b).BackColor);
            Assert.Equal(new[] { Color.Gainsboro, Color.Gainsboro, Color.Red, Color.Gainsboro }, colors);
            File.WriteAllText(cardFile, Card);
            Tick();
            // Column 2 holds the record type, and 外出 is the third button's type.
            Assert.Equal("外出", Rows().Single().Split(',')[2]);
        }

        [Fact]
        public void RegisteredCard_IsRecordedOnceWithTheOkSound()
        {
            Start();
            File.WriteAllText(cardFile, Card);
            // Two polls with the same card still present must yield exactly one row and one ok
            // sound.
            var played = Stderr(() => { Tick(); Tick(); });
            Assert.EndsWith(",山田,出勤," + Card, Rows().Single());
            Assert.Equal("山田さん　受け付けました", Message());
            Assert.Single(Regex.Matches(played, @"sounds/fok\.mp3"));
            // Emptying the file takes the card away, which brings back the prompt.
            File.WriteAllText(cardFile, "");
            Tick();
            Assert.Equal("カードをかざしてください", Message());
        }

        [Fact]
        public void RegisteredCard_WhileTheMonthlyFileIsLockedShowsTheFailureAndIsRecordedOnceFree()
        {
            Start();
            File.WriteAllText(cardFile, Card);
            // FileShare.None makes the form's write fail. After the release, the card that is
            // still present is recorded on the next poll, once.
            using (new FileStream(MonthlyFile(), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Tick();
                Assert.Equal("受け付けられませんでした", Message());
            }
            Tick();
            Assert.EndsWith(",山田,出勤," + Card, Rows().Single());
        }

        [Fact]
        public void UnregisteredCard_ShowsTheErrorOnceAndRecordsNothing()
        {
            Start();
            File.WriteAllText(cardFile, "FEDCBA9876543210");
            // The error box appears once, although the card stays on the reader for two polls.
            Assert.Equal(new[] { "エラー" }, Modal(() => { Tick(); Tick(); }));
            Assert.Empty(Rows());
        }

        [Fact]
        public void ReaderUnavailable_StopsPollingUntilTheSettingsDialogCloses()
        {
            Start();
            // Deleting the card file makes the reader unavailable, and polling stops until the
            // settings dialog has been opened and closed.
            File.Delete(cardFile);
            Tick();
            Assert.Equal("カードが外されました", Message());
            Assert.False(Get<System.Windows.Forms.Timer>(form, "timer2").Enabled);
            Modal(() => Get<Button>(form, "btn_setting").PerformClick());
            Assert.True(Get<System.Windows.Forms.Timer>(form, "timer2").Enabled);
        }

        [Fact]
        public void SettingsDialog_RegistersTheCardOnTheReaderAndKeepsIt()
        {
            Start();
            // A random 16-digit hex ID, distinct from Card, shows that the stored ID came from
            // this read.
            var card = Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper();
            File.WriteAllText(cardFile, card);
            Modal(() => Get<Button>(form, "btn_setting").PerformClick(), dialog =>
            {
                Assert.False(Get<System.Windows.Forms.Timer>(form, "timer2").Enabled);
                var grid = Get<DataGridView>(dialog, "dgv_list");
                Assert.Equal(10, grid.Rows.Count);
                Assert.Equal("山田", grid.Rows[0].Cells[0].Value);
                // Selecting row 1 makes the read fill that row, which is saved to name2 and id2.
                grid.CurrentCell = grid.Rows[1].Cells[0];
                Get<Button>(dialog, "btn_read").PerformClick();
                grid.Rows[1].Cells[0].Value = "佐藤";
                Get<Button>(dialog, "btn_save").PerformClick();
            });
            // Reload rereads the saved settings, which shows that Save persisted them.
            Settings.Default.Reload();
            Assert.Equal("佐藤", Settings.Default.name2);
            Assert.Equal(card, Settings.Default.id2);
            Assert.True(Get<System.Windows.Forms.Timer>(form, "timer2").Enabled);
            Tick();
            Assert.Equal("佐藤さん　受け付けました", Message());
        }

        [Fact]
        public void SettingsDialog_ReadWithNoCardPlaysNgAndAsksForOne()
        {
            Start();
            List<string> boxes = null;
            string played = null;
            Modal(() => Get<Button>(form, "btn_setting").PerformClick(), dialog =>
            {
                // The inner Modal catches the error box opened inside the dialog, while Stderr
                // records the ng sound.
                played = Stderr(() => boxes = Modal(() => Get<Button>(dialog, "btn_read").PerformClick()));
                // Row 0 is current by default and still holds Card, so the failed read left the
                // cell unchanged.
                Assert.Equal(Card, Get<DataGridView>(dialog, "dgv_list").Rows[0].Cells[1].Value);
            });
            Assert.Equal(new[] { "エラー" }, boxes);
            Assert.Contains("sounds/fng.mp3", played);
        }

        [Fact]
        public void SampleCsv_Button7WritesTwoCompanies()
        {
            Start();
            Modal(() => Get<Button>(form, "btn_setting").PerformClick(), dialog => Get<Button>(dialog, "button7").PerformClick());
            Assert.Equal(new[] { "1,b1", "2,b2" }, File.ReadAllLines("people.csv"));
        }

        [Fact]
        public void Sounds_OpenedAtStartAndClosedWithTheWindow()
        {
            Start();
            var player = Get<SoundPlayer>(form, "soundPlayer");
            // Both sounds are opened when the form starts. Play returns 0 while its device is open
            // and a non-zero MCI error code once closing the form has closed it.
            Assert.Equal(new[] { "ok", "ng" }, Get<Dictionary<int, string>>(form, "nameList").Values);
            Assert.Equal(0, player.Play("ng"));
            form.Close();
            Assert.NotEqual(0, player.Play("ng"));
        }

        [Fact]
        public void Nfc_ReadingWithNoCardGivesNoIdAndTheError()
        {
            // This uses the nfc class alone. With a reader but no card, SCardConnect fails, so its
            // error text replaces the command and the ID is empty.
            var nfc = new nfcApi.nfc();
            string errmsg = "", command = "";
            var context = nfc.establishContext(ref errmsg);
            var reader = nfc.getReaders(context, ref errmsg).Single();
            Assert.Equal("", nfc.readCard(context, reader, ref command).cardId);
            Assert.StartsWith("SCardConnect", command);
        }
    }
}
