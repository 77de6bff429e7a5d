/*
 * Builds and reads NFC Forum NDEF data, and prepares DESFire secure-messaging commands. To read a
 * tag, getNDEFMessages pulls each NDEF message out of a memory dump, Parse splits a message into
 * MTNdefRecord objects, and a record's getters turn URI and text payloads into strings;
 * BuildNDEFMessage goes the other way and wraps records in an NDEF TLV. DESFireLight builds the
 * two authentication steps with the shared RND_A, derives session keys from RndA and the card's
 * RndB through its own AES-CMAC, and adds a MAC made with the session MAC key to read and write
 * commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace MTUSDKDemo
{
    /// <summary>An NDEF record (NFC Forum NDEF 1.0).</summary>
    public class MTNdefRecord
    {
        /// <summary>
        /// TNF values are the low three bits of a record header; Parse keeps only those bits.
        /// </summary>
        public const byte Tnf_WellKnown = 0x01;
        public const byte Tnf_External = 0x04;

        /// <summary>URI identifier codes 0x00-0x23 of the URI record type definition.</summary>
        private static readonly string[] mUriPrefixes =
        {
            "", "http://www.", "https://www.", "http://", "https://", "tel:", "mailto:", "ftp://anonymous:anonymous@",
            "ftp://ftp.", "ftps://", "sftp://", "smb://", "nfs://", "ftp://", "dav://", "news:", "telnet://", "imap:",
            "rtsp://", "urn:", "pop:", "sip:", "sips:", "tftp:", "btspp://", "btl2cap://", "btgoep://", "tcpobex://",
            "irdaobex://", "file://", "urn:epc:id:", "urn:epc:tag:", "urn:epc:pat:", "urn:epc:raw:", "urn:epc:", "urn:nfc:"
        };

        public byte TNF { get; }
        public byte[] Type { get; }
        public byte[] Id { get; }
        public byte[] Payload { get; }

        /// <summary>
        /// A null type or payload becomes an empty array so that the getters and BuildNDEFMessage
        /// can read Length; Id may stay null, which means the record has no ID.
        /// </summary>
        public MTNdefRecord(byte tnf, byte[] type, byte[] id, byte[] payload)
        {
            TNF = tnf;
            Type = type ?? new byte[0];
            Id = id;
            Payload = payload ?? new byte[0];
        }

        public bool isWellKnownType() => TNF == Tnf_WellKnown;
        public bool isExternalType() => TNF == Tnf_External;
        /// <summary>
        /// A URI record needs the type to be exactly the one byte 'U' under the well-known TNF; a
        /// longer type is not taken as a URI.
        /// </summary>
        public bool isUri() => isWellKnownType() && Type.Length == 1 && Type[0] == (byte)'U';
        public bool isText() => isWellKnownType() && Type.Length == 1 && Type[0] == (byte)'T';

        /// <summary>The URI: the prefix its first payload byte stands for, then the rest.</summary>
        public string getUriString()
        {
            if (Payload.Length == 0)
                return "";
            string prefix = Payload[0] < mUriPrefixes.Length ? mUriPrefixes[Payload[0]] : "";
            return prefix + Encoding.UTF8.GetString(Payload, 1, Payload.Length - 1);
        }

        /// <summary>The text after the status byte and language code (UTF-16 when bit 7 is set).</summary>
        public string getTextString()
        {
            if (Payload.Length == 0)
                return "";
            // The low six bits of the status byte give the length of the language code. Status 02
            // followed by "en" makes skip 3, so the text starts at the fourth byte.
            int skip = 1 + (Payload[0] & 0x3F);
            // Bit 7 of the status byte selects big-endian UTF-16; otherwise the text is read as
            // UTF-8.
            Encoding encoding = (Payload[0] & 0x80) != 0 ? Encoding.BigEndianUnicode : Encoding.UTF8;
            // A payload that holds only the status byte and language code gives "" instead of a
            // negative count.
            return skip >= Payload.Length ? "" : encoding.GetString(Payload, skip, Payload.Length - skip);
        }
    }

    /// <summary>NDEF messages and their TLV on a Type 2 tag.</summary>
    public static class MTNdef
    {
        /// <summary>The records as an NDEF message inside an NDEF TLV (03, length, message).</summary>
        public static byte[] BuildNDEFMessage(List<MTNdefRecord> records)
        {
            var message = new MemoryStream();
            for (int i = 0; i < records.Count; i++)
            {
                MTNdefRecord r = records[i];
                // A payload under 256 bytes gets the short form with a one-byte length; a longer
                // one gets four length bytes in big-endian order, which is BitConverter's
                // little-endian output reversed on little-endian machines.
                bool shortRecord = r.Payload.Length < 256;
                bool hasId = r.Id != null && r.Id.Length > 0;
                // MB (0x80) marks the first record, ME (0x40) the last, SR (0x10) a short record
                // and IL (0x08) an ID, and the TNF is in the low three bits. A lone short
                // well-known record without an ID gets 0x80|0x40|0x10|0x01 = 0xD1.
                byte header = (byte)((i == 0 ? 0x80 : 0) | (i == records.Count - 1 ? 0x40 : 0) | (shortRecord ? 0x10 : 0) | (hasId ? 0x08 : 0) | (r.TNF & 0x07));
                message.WriteByte(header);
                // The type length is a single byte, so a type longer than 255 bytes would be cut
                // to its low byte here.
                message.WriteByte((byte)r.Type.Length);
                if (shortRecord)
                    message.WriteByte((byte)r.Payload.Length);
                else
                    message.Write(BitConverter.GetBytes(r.Payload.Length).Reverse().ToArray(), 0, 4);
                // The ID length goes after the payload length, and the ID goes after the type, as
                // in the record layout that Parse reads.
                if (hasId)
                    message.WriteByte((byte)r.Id.Length);
                message.Write(r.Type, 0, r.Type.Length);
                if (hasId)
                    message.Write(r.Id, 0, r.Id.Length);
                message.Write(r.Payload, 0, r.Payload.Length);
            }
            byte[] body = message.ToArray();
            // Messages under 255 bytes get a one-byte TLV length; longer ones get FF and then two
            // big-endian bytes, so 300 bytes gives FF 01 2C.
            byte[] length = body.Length < 0xFF ? new[] { (byte)body.Length } : new byte[] { 0xFF, (byte)(body.Length >> 8), (byte)body.Length };
            // Tag 03 marks an NDEF message; getNDEFMessages looks for this tag when it reads the
            // message back.
            return new byte[] { 0x03 }.Concat(length).Concat(body).ToArray();
        }

        /// <summary>The records of an NDEF message.</summary>
        public static List<MTNdefRecord> Parse(byte[] message)
        {
            var records = new List<MTNdefRecord>();
            int pos = 0;
            while (pos < message.Length)
            {
                byte header = message[pos++];
                int typeLength = message[pos++];
                int payloadLength;
                // The SR flag chooses between the one-byte and the four-byte big-endian payload
                // length, mirroring BuildNDEFMessage.
                if ((header & 0x10) != 0)
                    payloadLength = message[pos++];
                else
                {
                    payloadLength = message[pos] << 24 | message[pos + 1] << 16 | message[pos + 2] << 8 | message[pos + 3];
                    pos += 4;
                }
                // The ID length byte is present only when the IL flag is set.
                int idLength = (header & 0x08) != 0 ? message[pos++] : 0;
                // Checked before any slicing, so a declared length that runs past the message
                // throws FormatException instead of an index error.
                if (pos + typeLength + idLength + payloadLength > message.Length)
                    throw new FormatException("NDEF record is longer than the message.");
                byte[] type = message[pos..(pos + typeLength)];
                pos += typeLength;
                // Records without an ID get a null Id, the same value the constructor treats as no
                // ID.
                byte[] id = idLength > 0 ? message[pos..(pos + idLength)] : null;
                pos += idLength;
                // Only the TNF bits of the header are kept; the MB, ME, SR and IL flags were used
                // up while parsing.
                records.Add(new MTNdefRecord((byte)(header & 0x07), type, id, message[pos..(pos + payloadLength)]));
                pos += payloadLength;
                // The ME flag ends the message, so any bytes after the last record are ignored.
                if ((header & 0x40) != 0)
                    break;
            }
            return records;
        }

        /// <summary>
        /// The NDEF messages (hex) in a tag memory dump of TLVs: 00 is padding, 03 an NDEF
        /// message, FE the end; other TLVs are skipped.
        /// </summary>
        public static List<string> getNDEFMessages(string memoryHex)
        {
            var messages = new List<string>();
            byte[] m = Convert.FromHexString(memoryHex ?? "");
            int pos = 0;
            // Scanning stops at the FE terminator or at the end of the dump, whichever comes
            // first.
            while (pos < m.Length && m[pos] != 0xFE)
            {
                byte tag = m[pos++];
                // A 00 byte is single-byte padding with no length, so the scan moves on to the
                // next byte.
                if (tag == 0x00 || pos >= m.Length)
                    continue;
                int length = m[pos++];
                // A length byte of FF is followed by a two-byte big-endian length: FF 01 2C means
                // 300 bytes.
                if (length == 0xFF && pos + 1 < m.Length)
                {
                    length = m[pos] << 8 | m[pos + 1];
                    pos += 2;
                }
                if (tag == 0x03)
                    messages.Add(Convert.ToHexString(m, pos, Math.Min(length, m.Length - pos)));
                // Skips the value of every TLV, so other tags are passed over by their lengths.
                pos += length;
            }
            return messages;
        }
    }

    /// <summary>
    /// The DESFire (EV2 secure messaging) commands and AES helpers the NFC read and write use,
    /// with the card's application key (the AES default of zeros) and this reader's RndA.
    /// </summary>
    public static class DESFireLight
    {
        public static readonly byte[] DEFAULT_KEY = new byte[16];
        /// <summary>
        /// Made once per process, so every authentication uses the same RndA; callers must pass
        /// this value to the session key methods to match what the card received.
        /// </summary>
        public static readonly byte[] RND_A = RandomNumberGenerator.GetBytes(16);

        public static byte[] AESEncrypt(byte[] key, byte[] iv, byte[] data)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            // With PaddingMode.None, the data must already be whole 16-byte blocks.
            return aes.EncryptCbc(data, iv, PaddingMode.None);
        }

        public static byte[] AESDecrypt(byte[] key, byte[] iv, byte[] data)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(data, iv, PaddingMode.None);
        }

        /// <summary>AuthenticateEV2First with the key number (hex).</summary>
        public static string BuildAuthenticateP1Command(string keyNo)
        {
            // The key number is inserted as hex between the fixed parts of the command.
            return "9071000002" + keyNo + "0000";
        }

        /// <summary>The second authentication step: E(K, RndA || RndB rotated left one byte).</summary>
        public static string BuildAuthenticateP2Command(byte[] randB)
        {
            // RndA followed by RndB turned left by one byte: for RndB b0..b15, this is RndA then
            // b1..b15, b0, which is 32 bytes encrypted with a zero IV.
            byte[] plain = RND_A.Concat(randB.Skip(1)).Append(randB[0]).ToArray();
            return "90AF000020" + Convert.ToHexString(AESEncrypt(DEFAULT_KEY, new byte[16], plain)) + "00";
        }

        public static byte[] AESCalculateSessionENCKey(byte[] rndA, byte[] rndB, byte[] key, byte[] iv)
        {
            return sessionKey(new byte[] { 0xA5, 0x5A }, rndA, rndB, key);
        }

        public static byte[] AESCalculateSessionMACKey(byte[] rndA, byte[] rndB, byte[] key, byte[] iv)
        {
            return sessionKey(new byte[] { 0x5A, 0xA5 }, rndA, rndB, key);
        }

        /// <summary>SV = label 00 01 00 80 RndA[0..2] (RndA[2..8] xor RndB[0..6]) RndB[6..16] RndA[8..16].</summary>
        private static byte[] sessionKey(byte[] label, byte[] rndA, byte[] rndB, byte[] key)
        {
            // The session vector is 2+4+2+6+10+8 = 32 bytes, so the CMAC works on two whole blocks
            // and uses the first subkey; only the label differs between the ENC key and the MAC
            // key.
            byte[] sv = label.Concat(new byte[] { 0x00, 0x01, 0x00, 0x80 }).Concat(rndA.Take(2))
                .Concat(rndA.Skip(2).Take(6).Zip(rndB.Take(6), (a, b) => (byte)(a ^ b))).Concat(rndB.Skip(6)).Concat(rndA.Skip(8)).ToArray();
            return CMAC(key, sv);
        }

        /// <summary>ReadData in full mode: file, offset and length (3 bytes each, LSB first), then the MAC.</summary>
        public static string BuildReadDataCommand(string fileNo, string ti, string cmdCtr, string offset, string length, byte[] macKey)
        {
            // Only the first two hex digits of fileNo are used. With 3-byte offset and length
            // fields the header is 7 bytes, and the length byte becomes 7 + 8 = 15, "0F", where 8
            // is the MAC.
            string header = fileNo.Substring(0, 2) + offset + length;
            // The counter is padded on the right to four hex digits, so "01" becomes "0100", and
            // the MAC covers the command code, the counter, TI and the header.
            string mac = MAC(macKey, "AD" + cmdCtr.PadRight(4, '0') + ti + header);
            return "90AD0000" + (header.Length / 2 + 8).ToString("X2") + header + mac + "00";
        }

        /// <summary>WriteData in full mode: file, offset, length, the encrypted data, then the MAC.</summary>
        public static string BuildWriteDataCommand(string cmdCtr, string ti, string fileNo, string offset, string length, string encryptedData, byte[] macKey)
        {
            // Unlike the read command, the whole fileNo string goes into the data, and the MAC
            // covers it along with the encrypted data.
            string data = fileNo + offset + length + encryptedData;
            string mac = MAC(macKey, "8D" + cmdCtr.PadRight(4, '0') + ti + data);
            return "908D0000" + (data.Length / 2 + 8).ToString("X2") + data + mac + "00";
        }

        /// <summary>The secure messaging MAC: the odd bytes of the CMAC.</summary>
        private static string MAC(byte[] macKey, string hex)
        {
            // Keeps the bytes at indices 1, 3, ..., 15 of the 16-byte CMAC, which gives an 8-byte
            // MAC, 16 hex digits.
            return Convert.ToHexString(CMAC(macKey, Convert.FromHexString(hex)).Where((b, i) => i % 2 == 1).ToArray());
        }

        /// <summary>AES-CMAC (NIST SP 800-38B).</summary>
        private static byte[] CMAC(byte[] key, byte[] data)
        {
            // Shifts the 16 bytes left by one bit across byte boundaries; when the top bit was
            // set, 0x87 is xored into the last byte.
            byte[] doubled(byte[] b)
            {
                byte[] r = b.Select((v, i) => (byte)(v << 1 | (i < 15 ? b[i + 1] >> 7 : 0))).ToArray();
                r[15] ^= (byte)((b[0] & 0x80) != 0 ? 0x87 : 0);
                return r;
            }
            // K1 is the doubled encryption of a zero block.
            byte[] k1 = doubled(AESEncrypt(key, new byte[16], new byte[16]));
            // Empty data still counts as one block, so it is padded and MACed instead of skipped.
            int blocks = Math.Max(1, (data.Length + 15) / 16);
            bool whole = data.Length > 0 && data.Length % 16 == 0;
            byte[] last = data.Skip((blocks - 1) * 16).ToArray();
            // An incomplete last block gets 0x80 and then zeros up to 16 bytes, and uses K2 (K1
            // doubled). For 20 bytes of data this gives 2 blocks, the last being 4 bytes, 80 and
            // 11 zeros.
            if (!whole)
                last = last.Append((byte)0x80).Concat(new byte[15 - last.Length]).ToArray();
            byte[] subkey = whole ? k1 : doubled(k1);
            byte[] x = new byte[16];
            for (int n = 0; n < blocks; n++)
            {
                // The blocks are chained CBC-style from a zero start, and only the last block is
                // xored with the subkey; the final result is the MAC.
                byte[] block = n == blocks - 1 ? last.Zip(subkey, (a, b) => (byte)(a ^ b)).ToArray() : data.Skip(n * 16).Take(16).ToArray();
                x = AESEncrypt(key, new byte[16], x.Zip(block, (a, b) => (byte)(a ^ b)).ToArray());
            }
            return x;
        }
    }
}
