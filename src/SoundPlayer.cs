/*
 * Plays sound files through MCI command strings and reports when a playback finishes. Init must
 * run first, because it stores the owner window's handle and installs this object as an
 * application message filter. Open creates a device under an alias and returns its ID, and Seek,
 * Play and Close then address that device by the alias. Play asks MCI to post its completion
 * message to the stored handle. PreFilterMessage turns a successful completion into PlayEnd with
 * the device ID, so a listener can map the ID back to its alias.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace NFC_test
{
    /// <summary>
    /// MCI (winmm.dll) によるサウンド再生
    /// </summary>
    public class SoundPlayer : IMessageFilter, IDisposable
    {
        const int MM_MCINOTIFY = 0x3B9;
        const int MCI_NOTIFY_SUCCESSFUL = 1;

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        static extern int mciSendString(string command, StringBuilder returnString, int returnLength, IntPtr hwndCallback);

        [DllImport("winmm.dll", CharSet = CharSet.Auto)]
        static extern int mciGetDeviceID(string device);

        // 再生終了の通知先 (オーナーフォームのウィンドウ)
        IntPtr hwnd;

        /// <summary>
        /// 再生終了イベント (引数はデバイスID)
        /// </summary>
        public event Action<int> PlayEnd;

        public void Init(Form owner)
        {
            hwnd = owner.Handle;
            Application.AddMessageFilter(this);
        }

        public bool PreFilterMessage(ref Message m)
        {
            // PlayEnd fires only for a successful completion aimed at this window. Returning false
            // lets every message, this one included, continue to normal dispatch.
            if (m.Msg == MM_MCINOTIFY && m.HWnd == hwnd && (int)m.WParam == MCI_NOTIFY_SUCCESSFUL && PlayEnd != null)
            {
                PlayEnd((int)m.LParam);
            }
            return false;
        }

        /// <summary>
        /// ファイルを開き、デバイスIDを返す
        /// </summary>
        public int Open(string file, string name)
        {
            mciSendString("open \"" + file + "\" type mpegvideo alias " + name, null, 0, IntPtr.Zero);
            return mciGetDeviceID(name);
        }

        public int Seek(string name, string position)
        {
            return mciSendString("seek " + name + " to " + position, null, 0, IntPtr.Zero);
        }

        public int Play(string name)
        {
            return mciSendString("play " + name + " notify", null, 0, hwnd);
        }

        public int Close(string name)
        {
            return mciSendString("close " + name, null, 0, IntPtr.Zero);
        }

        public int CloseAll()
        {
            return mciSendString("close all", null, 0, IntPtr.Zero);
        }

        public void Dispose()
        {
            Application.RemoveMessageFilter(this);
        }
    }
}
