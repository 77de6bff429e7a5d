// Stand-in for the device SDK: the simulated device's NFC side. The tag held to the reader is
// named by the DEVICE_SIM_NFC_TAG setting (NTAG213, NTAG215, NTAG216, CLASSIC1K, CLASSIC4K or
// DESFIRE); the device keeps each tag's memory, so reads return what writes stored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace MTUSDKNET
{
    internal partial class SimulatedDevice
    {
        internal const string NFC_TAG_SETTING = "DEVICE_SIM_NFC_TAG";

        private readonly Dictionary<string, byte[]> mTags = new Dictionary<string, byte[]>();
        private string mTag;

        /// <summary>
        /// Once connected, the reader reports what is held to it: the tag in DEVICE_SIM_NFC_TAG,
        /// else the card in DEVICE_SIM_CARD.
        /// </summary>
        private void presentIdle()
        {
            if (!presentTag() && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(CARD_SETTING)))
                userEvent(UserEvent.eInsertionSeated);
        }

        /// <summary>Presents the tag named in the setting; false when none is set.</summary>
        private bool presentTag()
        {
            string tag = (Environment.GetEnvironmentVariable(NFC_TAG_SETTING) ?? "").ToUpper();
            UserEvent presented;
            switch (tag)
            {
                case "NTAG213": case "NTAG215": case "NTAG216": presented = UserEvent.eNFCMifareUltraLightPresented; break;
                case "CLASSIC1K": presented = UserEvent.eNFCMifareClassic1KPresented; break;
                case "CLASSIC4K": presented = UserEvent.eNFCMifareClassic4KPresented; break;
                case "DESFIRE": presented = UserEvent.eContactlessPresented; break;
                default: return false;
            }
            lock (mLock)
            {
                mTag = tag;
                if (!mTags.ContainsKey(tag))
                    mTags[tag] = newTagMemory(tag);
                mDesfire = new DesfireSession();
            }
            userEvent(presented);
            return true;
        }

        private static byte[] newTagMemory(string tag)
        {
            if (tag.StartsWith("NTAG"))
            {
                int pages = tag == "NTAG213" ? 45 : tag == "NTAG215" ? 135 : 231;
                byte[] m = new byte[pages * 4];
                new byte[] { 0x04, 0x53, 0x49, 0xCC, 0x4D, 0x00, 0x00, 0x01, 0x4C, 0x48, 0x00, 0x00, 0xE1, 0x10, (byte)((pages - 5) / 2), 0x00, 0x03, 0x00, 0xFE }.CopyTo(m, 0);
                return m;
            }
            if (tag.StartsWith("CLASSIC"))
            {
                int sectors = tag == "CLASSIC1K" ? 16 : 40;
                var m = new List<byte>();
                for (int s = 0; s < sectors; s++)
                {
                    int blocks = s < 32 ? 4 : 16;
                    m.AddRange(new byte[(blocks - 1) * 16]);
                    m.AddRange(MTParser.getByteArrayFromHexString("FFFFFFFFFFFFFF078069FFFFFFFFFFFF"));
                }
                byte[] memory = m.ToArray();
                new byte[] { 0x53, 0x49, 0x4D, 0x01, 0x2E, 0x08, 0x04, 0x00 }.CopyTo(memory, 0);
                return memory;
            }
            byte[] files = new byte[0x30 + 4];
            BitConverter.GetBytes(100).CopyTo(files, 0x30);
            return files;
        }

        private void nfcAnswer(byte[] data, bool lastCommand)
        {
            raise(EventType.NFC_DATA, new BaseData(new byte[] { 0 }.Concat(data ?? new byte[0]).ToArray()));
            if (lastCommand)
                endTagRead();
        }

        private void endTagRead()
        {
            lock (mLock)
                mTransactionCancel = null;
            status(TransactionStatus.Ended);
        }

        /// <summary>NTAG commands: 60 GET_VERSION, 30 READ, 3A FAST_READ, A2 WRITE.</summary>
        public bool sendNFCCommand(IData command, bool lastCommand, bool encrypt)
        {
            byte[] c = command?.ByteArray;
            byte[] memory;
            lock (mLock)
                memory = mTag != null && mTag.StartsWith("NTAG") ? mTags[mTag] : null;
            if (!connected || memory == null || c == null || c.Length == 0)
                return false;
            int pages = memory.Length / 4;
            byte[] answer = null;
            lock (mLock)
            {
                switch (c[0])
                {
                    case 0x60:
                        answer = new byte[] { 0x00, 0x04, 0x04, 0x02, 0x01, 0x00, (byte)(pages == 45 ? 0x0F : pages == 135 ? 0x11 : 0x13), 0x03 };
                        break;
                    case 0x30 when c.Length >= 2 && c[1] < pages:
                        answer = Enumerable.Range(0, 16).Select(i => memory[(c[1] * 4 + i) % memory.Length]).ToArray();
                        break;
                    case 0x3A when c.Length >= 3 && c[1] <= c[2] && c[2] < pages:
                        answer = memory[(c[1] * 4)..((c[2] + 1) * 4)];
                        break;
                    // Writes to pages 0 to 3 are refused here and give an answer of just the
                    // leading 00. A real NTAG21x tag accepts WRITE on page 2 (lock bytes) and page
                    // 3 (capability container, one-time programmable).
                    case 0xA2 when c.Length >= 6 && c[1] >= 4 && c[1] < pages:
                        Array.Copy(c, 2, memory, c[1] * 4, 4);
                        answer = new byte[] { 0x0A };
                        break;
                }
            }
            nfcAnswer(answer, lastCommand);
            return true;
        }

        /// <summary>
        /// Classic commands: 30 sector first-block last-block key-type key (read) and A0 with the
        /// same header followed by the block data (write); the key must match the sector
        /// trailer, and key A reads back as zeros.
        /// </summary>
        public bool sendClassicNFCCommand(IData command, bool lastCommand, bool encrypt)
        {
            byte[] c = command?.ByteArray;
            byte[] memory;
            lock (mLock)
                memory = mTag != null && mTag.StartsWith("CLASSIC") ? mTags[mTag] : null;
            if (!connected || memory == null || c == null || c.Length < 11 || (c[0] != 0x30 && c[0] != 0xA0))
                return false;
            int sector = c[1], first = c[2], last = c[3];
            int sectors = memory.Length == 1024 ? 16 : 40;
            byte[] answer = null;
            if (sector < sectors)
            {
                int blocks = sector < 32 ? 4 : 16;
                int start = sector < 32 ? sector * 64 : 32 * 64 + (sector - 32) * 256;
                lock (mLock)
                {
                    byte[] trailer = memory[(start + (blocks - 1) * 16)..(start + blocks * 16)];
                    byte[] key = c[4] == 0 ? trailer[0..6] : trailer[10..16];
                    // Only the key is compared; the access bits in the sector trailer are ignored,
                    // so a matching key A or key B may read and write every block of the sector,
                    // trailer included. On a real MIFARE Classic card the access bits decide which
                    // key may do which operation on each block.
                    if (key.SequenceEqual(c[5..11]) && first <= last && last < blocks)
                    {
                        if (c[0] == 0x30)
                        {
                            answer = memory[(start + first * 16)..(start + (last + 1) * 16)];
                            if (last == blocks - 1)
                                Array.Clear(answer, answer.Length - 16, 6);
                        }
                        else
                        {
                            byte[] data = c[11..];
                            Array.Copy(data, 0, memory, start + first * 16, Math.Min(data.Length, (last - first + 1) * 16));
                            answer = new byte[0];
                        }
                    }
                }
            }
            nfcAnswer(answer, lastCommand);
            return true;
        }

        private class DesfireSession
        {
            public byte[] RndB, TI, EncKey, MacKey;
            public int Counter;
        }

        private DesfireSession mDesfire = new DesfireSession();

        /// <summary>
        /// DESFire APDUs (wrapped 90 xx 00 00 form and ISO select): GetVersion (three parts),
        /// select, GetValue, AuthenticateEV2First (the application key is the AES default of
        /// zeros) and ReadData / WriteData in full mode under the session keys.
        /// </summary>
        public bool sendDESFireNFCCommand(IData command, bool lastCommand, bool encrypt)
        {
            byte[] c = command?.ByteArray;
            byte[] memory;
            lock (mLock)
                memory = mTag == "DESFIRE" ? mTags[mTag] : null;
            if (!connected || memory == null || c == null || c.Length < 4)
                return false;
            byte[] data = c.Length > 5 ? c[5..(5 + c[4])] : new byte[0];
            DesfireSession session = mDesfire;
            var replies = new List<byte[]>();
            // Every ISO select succeeds, whatever application it names, while a real DESFire card
            // answers a select of an unknown application with an error status.
            if (c[0] == 0x00 && c[1] == 0xA4)
                replies.Add(new byte[] { 0x90, 0x00 });
            else if (c[0] != 0x90)
                replies.Add(new byte[] { 0x6E, 0x00 });
            else
            {
                switch (c[1])
                {
                    case 0x60:
                        replies.Add(MTParser.getByteArrayFromHexString("04010133001A0591AF"));
                        replies.Add(MTParser.getByteArrayFromHexString("04010103001A0591AF"));
                        replies.Add(MTParser.getByteArrayFromHexString("045349CC4D000001000000000000009100"));
                        break;
                    // The file number is ignored: every GetValue returns the four bytes kept after
                    // the 48-byte data file, while on a real card it picks the value file.
                    case 0x6C:
                        lock (mLock)
                            replies.Add(memory[0x30..0x34].Concat(new byte[] { 0x91, 0x00 }).ToArray());
                        break;
                    // The key number sent with AuthenticateEV2First is ignored, so every key
                    // number authenticates against the same key, while on a real card each key
                    // number has its own key.
                    case 0x71:
                        session.RndB = RandomNumberGenerator.GetBytes(16);
                        replies.Add(aes(new byte[16], session.RndB, true).Concat(new byte[] { 0x91, 0xAF }).ToArray());
                        break;
                    case 0xAF when session.RndB != null && data.Length == 32:
                        byte[] plain = aes(new byte[16], data, false);
                        byte[] rndA = plain[0..16];
                        if (!plain[16..32].SequenceEqual(session.RndB[1..].Append(session.RndB[0])))
                        {
                            replies.Add(new byte[] { 0x91, 0xAE });
                            break;
                        }
                        session.TI = RandomNumberGenerator.GetBytes(4);
                        session.EncKey = sessionKey(new byte[] { 0xA5, 0x5A }, rndA, session.RndB);
                        session.MacKey = sessionKey(new byte[] { 0x5A, 0xA5 }, rndA, session.RndB);
                        session.Counter = 0;
                        byte[] answer = session.TI.Concat(rndA[1..].Append(rndA[0])).Concat(new byte[12]).ToArray();
                        replies.Add(aes(new byte[16], answer, true).Concat(new byte[] { 0x91, 0x00 }).ToArray());
                        break;
                    // The file number in data[0] is ignored: every ReadData reads from the same
                    // 48-byte file, while on a real card it picks the file to read.
                    case 0xAD when session.EncKey != null && data.Length >= 7:
                        int offset = data[1] | data[2] << 8 | data[3] << 16, length = data[4] | data[5] << 8 | data[6] << 16;
                        session.Counter++;
                        byte[] file;
                        lock (mLock)
                            file = memory[Math.Min(offset, 0x30)..Math.Min(offset + (length == 0 ? 0x30 : length), 0x30)];
                        byte[] padded = file.Append((byte)0x80).Concat(new byte[15 - file.Length % 16]).ToArray();
                        byte[] encrypted = aes(session.EncKey, padded, true, sessionIV(session, 0x5A, 0xA5));
                        byte[] mac = truncatedMac(session.MacKey, new byte[] { 0x00, (byte)session.Counter, (byte)(session.Counter >> 8) }.Concat(session.TI).Concat(encrypted).ToArray());
                        replies.Add(encrypted.Concat(mac).Concat(new byte[] { 0x91, 0x00 }).ToArray());
                        break;
                    // The 8-byte command MAC at the end of WriteData is cut off and never checked,
                    // and the file number in data[0] is ignored. A real EV2 card refuses a
                    // full-mode command whose MAC does not verify and writes the file the number
                    // names.
                    case 0x8D when session.EncKey != null && data.Length >= 7 + 16 + 8:
                        int woffset = data[1] | data[2] << 8 | data[3] << 16, wlength = data[4] | data[5] << 8 | data[6] << 16;
                        byte[] decrypted = aes(session.EncKey, data[7..^8], false, sessionIV(session, 0xA5, 0x5A));
                        lock (mLock)
                            Array.Copy(decrypted, 0, memory, Math.Min(woffset, 0x30), Math.Min(Math.Min(wlength, decrypted.Length), 0x30 - Math.Min(woffset, 0x30)));
                        session.Counter++;
                        replies.Add(truncatedMac(session.MacKey, new byte[] { 0x00, (byte)session.Counter, (byte)(session.Counter >> 8) }.Concat(session.TI).ToArray()).Concat(new byte[] { 0x91, 0x00 }).ToArray());
                        break;
                    default:
                        replies.Add(new byte[] { 0x91, 0x1C });
                        break;
                }
            }
            foreach (byte[] r in replies)
                raise(EventType.NFC_APDU_DATA, new BaseData(new byte[] { 0 }.Concat(r).ToArray()));
            if (lastCommand)
                endTagRead();
            return true;
        }

        private static byte[] sessionIV(DesfireSession s, byte p0, byte p1)
        {
            byte[] input = new byte[] { p0, p1 }.Concat(s.TI).Concat(new[] { (byte)s.Counter, (byte)(s.Counter >> 8) }).Concat(new byte[8]).ToArray();
            return aes(s.EncKey, input, true);
        }

        private static byte[] aes(byte[] key, byte[] data, bool encrypt, byte[] iv = null)
        {
            using Aes a = Aes.Create();
            a.Key = key;
            return encrypt ? a.EncryptCbc(data, iv ?? new byte[16], PaddingMode.None) : a.DecryptCbc(data, iv ?? new byte[16], PaddingMode.None);
        }

        /// <summary>SV = prefix 00 01 00 80 RndA[0..2] (RndA[2..8] xor RndB[0..6]) RndB[6..16] RndA[8..16]; key = CMAC(K, SV).</summary>
        private static byte[] sessionKey(byte[] prefix, byte[] rndA, byte[] rndB)
        {
            byte[] sv = prefix.Concat(new byte[] { 0x00, 0x01, 0x00, 0x80 }).Concat(rndA[0..2])
                .Concat(Enumerable.Range(0, 6).Select(i => (byte)(rndA[2 + i] ^ rndB[i]))).Concat(rndB[6..16]).Concat(rndA[8..16]).ToArray();
            return cmac(new byte[16], sv);
        }

        private static byte[] truncatedMac(byte[] key, byte[] data) => cmac(key, data).Where((b, i) => i % 2 == 1).ToArray();

        /// <summary>AES-CMAC (NIST SP 800-38B).</summary>
        private static byte[] cmac(byte[] key, byte[] data)
        {
            byte[] l = aes(key, new byte[16], true);
            byte[] shift(byte[] b)
            {
                byte[] r = new byte[16];
                for (int i = 0; i < 16; i++)
                    r[i] = (byte)(b[i] << 1 | (i < 15 ? b[i + 1] >> 7 : 0));
                if ((b[0] & 0x80) != 0)
                    r[15] ^= 0x87;
                return r;
            }
            byte[] k1 = shift(l), k2 = shift(k1);
            int n = Math.Max(1, (data.Length + 15) / 16);
            bool complete = data.Length > 0 && data.Length % 16 == 0;
            byte[] lastBlock = new byte[16];
            Array.Copy(data, (n - 1) * 16, lastBlock, 0, data.Length - (n - 1) * 16);
            if (!complete)
                lastBlock[data.Length - (n - 1) * 16] = 0x80;
            byte[] subkey = complete ? k1 : k2;
            byte[] x = new byte[16];
            for (int b = 0; b < n; b++)
            {
                byte[] block = b == n - 1 ? lastBlock.Select((v, i) => (byte)(v ^ subkey[i])).ToArray() : data[(b * 16)..(b * 16 + 16)];
                x = aes(key, x.Select((v, i) => (byte)(v ^ block[i])).ToArray(), true);
            }
            return x;
        }
    }
}
