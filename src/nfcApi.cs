/*
 * Wraps the PC/SC smart card API to read NFC card IDs. A caller establishes a context, lists the
 * reader names, builds a state array for them and then loops on waitReaderStatusChange. That call
 * blocks until a reader's state differs from the recorded one. readCard sends GET DATA through
 * SendCommand, which connects, transmits one hex-encoded command, disconnects and writes the hex
 * response or an error text back into the same ref string. Failures come back as text in ref
 * parameters, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NFC_test;

namespace nfcApi
{
    /// <summary>
    /// スマートカード リーダー状態フラグ
    /// </summary>
    public enum SCARD_STATE : uint
    {
        /// <summary>
        /// The values are bit flags that combine in dwEventState, so a newly inserted card reports
        /// CHANGED plus PRESENT, 0x0022.
        /// </summary>
        SCARD_STATE_UNAWARE = 0x0000,
        SCARD_STATE_CHANGED = 0x0002,
        SCARD_STATE_UNAVAILABLE = 0x0008,
        SCARD_STATE_EMPTY = 0x0010,
        SCARD_STATE_PRESENT = 0x0020,
    }

    /// <summary>
    /// The field order and the fixed 36-byte ATR array mirror the native reader-state structure, so
    /// the array can be passed to SCardGetStatusChange and read back in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    public struct SCARD_READERSTATE
    {
        public string szReader;
        public IntPtr pvUserData;
        public uint dwCurrentState;
        public uint dwEventState;
        public uint cbAtr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
        public byte[] rgbAtr;
    }

    /// <summary>
    /// PC/SC (winscard.dll) によるNFCリーダ制御
    /// </summary>
    class nfc
    {
        const uint SCARD_SCOPE_USER = 0;
        const uint SCARD_SHARE_SHARED = 2;
        const uint SCARD_PROTOCOL_T0 = 1;
        const uint SCARD_PROTOCOL_T1 = 2;
        const uint SCARD_LEAVE_CARD = 0;

        [StructLayout(LayoutKind.Sequential)]
        struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        [DllImport("winscard.dll")]
        static extern int SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        static extern int SCardListReaders(IntPtr hContext, string mszGroups, IntPtr mszReaders, ref uint pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        static extern int SCardGetStatusChange(IntPtr hContext, uint dwTimeout, [In, Out] SCARD_READERSTATE[] rgReaderStates, int cReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Auto)]
        static extern int SCardConnect(IntPtr hContext, string szReader, uint dwShareMode, uint dwPreferredProtocols, out IntPtr phCard, out uint pdwActiveProtocol);

        [DllImport("winscard.dll")]
        static extern int SCardTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, int cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref int pcbRecvLength);

        [DllImport("winscard.dll")]
        static extern int SCardDisconnect(IntPtr hCard, uint dwDisposition);

        /// <summary>
        /// 管理サービスに接続
        /// </summary>
        public IntPtr establishContext(ref string errmsg)
        {
            IntPtr context;
            int ret = SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out context);
            if (ret != 0)
            {
                errmsg = "スマートカードサービスに接続できません。(0x" + ret.ToString("X8") + ")";
                return IntPtr.Zero;
            }
            return context;
        }

        /// <summary>
        /// リーダ装置のリスト作成 (errmsgには先頭の装置名を返す)
        /// </summary>
        public List<string> getReaders(IntPtr context, ref string errmsg)
        {
            var readers = new List<string>();
            uint len = 0;
            // The first call passes no buffer, so len receives only the required size in
            // characters, including the nulls that end the list.
            if (SCardListReaders(context, null, IntPtr.Zero, ref len) != 0) return readers;

            // len counts characters, so it is scaled by the platform character size; for example,
            // 20 characters take 40 bytes when that size is 2.
            IntPtr buf = Marshal.AllocHGlobal((int)len * Marshal.SystemDefaultCharSize);
            try
            {
                if (SCardListReaders(context, null, buf, ref len) != 0) return readers;
                // The result is a multi-string: "A\0B\0\0" splits into A and B, and the empty
                // pieces left by the trailing nulls are dropped.
                readers.AddRange(Marshal.PtrToStringAuto(buf, (int)len).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
            if (readers.Count > 0) errmsg = readers[0];
            return readers;
        }

        /// <summary>
        /// スマートカード リーダー状態の初期化
        /// </summary>
        public SCARD_READERSTATE[] initializeReaderState(IntPtr context, List<string> readers)
        {
            var states = new SCARD_READERSTATE[readers.Count];
            for (int i = 0; i < states.Length; i++)
            {
                states[i].szReader = readers[i];
                // UNAWARE makes the first wait return at once with each reader's actual state.
                states[i].dwCurrentState = (uint)SCARD_STATE.SCARD_STATE_UNAWARE;
                // The array must hold exactly 36 bytes to match the fixed-size marshalled field.
                states[i].rgbAtr = new byte[36];
            }
            return states;
        }

        /// <summary>
        /// 装置の状態変化を待つ (dwEventStateを次回のdwCurrentStateとする)
        /// </summary>
        public void waitReaderStatusChange(IntPtr context, SCARD_READERSTATE[] states, int timeout)
        {
            SCardGetStatusChange(context, (uint)timeout, states, states.Length);
            // Copying the event state forward makes the next call wait for a new change. Otherwise
            // it would compare against the stale state and return at once.
            for (int i = 0; i < states.Length; i++)
            {
                states[i].dwCurrentState = states[i].dwEventState;
            }
        }

        /// <summary>
        /// カードID読み取り (GET DATA)
        /// </summary>
        public ReadResult readCard(IntPtr context, string reader, ref string command)
        {
            var result = new ReadResult();
            command = "FFCA000000";
            SendCommand(context, reader, ref command);
            // A successful response ends with status word 90 00, so "0123456789ABCDEF9000" yields
            // "0123456789ABCDEF". An error text or any other status yields an empty ID.
            result.cardId = command.EndsWith("9000") ? command.Substring(0, command.Length - 4) : "";
            return result;
        }

        /// <summary>
        /// カードにコマンド(16進)を送り、応答(16進)をcommandに返す
        /// </summary>
        public void SendCommand(IntPtr context, string reader, ref string command)
        {
            IntPtr card;
            uint protocol;
            // Shared mode leaves the reader usable by other applications. Either T=0 or T=1 is
            // accepted, and the protocol chosen comes back in protocol.
            int ret = SCardConnect(context, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, out card, out protocol);
            if (ret != 0)
            {
                command = "SCardConnect エラー 0x" + ret.ToString("X8");
                return;
            }
            // Each pair of hex digits becomes one byte, so "FFCA000000" gives the five bytes FF CA
            // 00 00 00; an odd trailing digit is ignored.
            var send = new byte[command.Length / 2];
            for (int i = 0; i < send.Length; i++)
            {
                send[i] = Convert.ToByte(command.Substring(i * 2, 2), 16);
            }
            // 258 bytes hold up to 256 data bytes plus the two status bytes. recvLength goes in as
            // the capacity and comes back as the count received.
            var recv = new byte[258];
            int recvLength = recv.Length;
            // The value 8 is the size of this structure of two uints.
            var pci = new SCARD_IO_REQUEST { dwProtocol = protocol, cbPciLength = 8 };
            ret = SCardTransmit(card, ref pci, send, send.Length, IntPtr.Zero, recv, ref recvLength);
            // The card is disconnected whether or not the transmit succeeded, so each successful
            // connect is released.
            SCardDisconnect(card, SCARD_LEAVE_CARD);
            // The response becomes dash-free uppercase hex; for example, the bytes 90 00 become
            // "9000".
            command = ret != 0 ? "SCardTransmit エラー 0x" + ret.ToString("X8") : BitConverter.ToString(recv, 0, recvLength).Replace("-", "");
        }
    }
}
