/*
 * Runs the device's NFC exchanges as a reply-driven state machine. Each reply lands in
 * processNFCResponse or processNFCAPDUResponse, which branch on mNFCState, log the decoded reply,
 * send the next command and move mNFCState on. Tag reads go from a version check to a fast read
 * and NDEF parsing. MIFARE Classic reads step through sectors with mReadSector, and DESFire reads
 * run version, select, value, two-step AES authentication and an encrypted read, keeping TI and
 * session keys in fields. Helpers write NDEF pages, build and flatten records and request PIN or
 * PAN entry, and transfer callbacks route progress and results by mFileTransferMode.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System.Windows;

using MTUSDKNET;
using MTUSDKDemo;

namespace DynaFlexUtility
{
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        /// <summary>
        /// Handles one non-APDU NFC reply; the branch is chosen only by mNFCState, and a reply
        /// arriving in a state not listed here, such as READY, is ignored.
        /// </summary>
        private void processNFCResponse(IData data)
        {
            // An encrypted version reply only logs its fields and returns to READY. An unencrypted
            // one is compared with three known version strings; a match switches to FAST_READ and
            // sends that tag's read command, while any other version leaves the state at
            // GET_VERSION and sends nothing.
            if (mNFCState == NFCState.GET_VERSION) {
                // The raw bytes are decoded according to the connected device type; a null result
                // skips the whole branch with no state change.
                NFCData nfcData = NFCDataBuilder.GetNFCData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (nfcData != null) {
                    if (!nfcData.Encrypted) {
                        string responseResult = MTParser.getHexString(nfcData.Data);
                        logMsg("[NFCResponse: GetVersion=" + responseResult + "]");
                        if (responseResult != null) {
                            // CompareTo here is case-sensitive and returns 0 only on an exact
                            // match, so getHexString's output must match these literals character
                            // for character.
                            if (responseResult.CompareTo("0004040201000F03") == 0) {
                                logMsg("[NTAG213]");
                                // The three tag branches differ only in the command string and the
                                // label logged; NFC_BeepEndReading is passed as the end flag
                                // because this read is the last command of the exchange.
                                string command = "3A0427";      //be careful, this only applied to NTAG213
                                // The state is switched before sending so that the reply, however
                                // soon it arrives, is handled by the FAST_READ branch.
                                mNFCState = NFCState.FAST_READ;
                                mDevice.sendNFCCommand(new BaseData(command), NFC_BeepEndReading, false);
                            }
                            else if (responseResult.CompareTo("0004040201001103") == 0) {
                                logMsg("[NTAG215]");
                                string command = "3A0481";
                                mNFCState = NFCState.FAST_READ;
                                mDevice.sendNFCCommand(new BaseData(command), NFC_BeepEndReading, false);
                            }
                            else if (responseResult.CompareTo("0004040201001303") == 0) {
                                logMsg("[NTAG216]");
                                string command = "3A04E1";
                                mNFCState = NFCState.FAST_READ;
                                mDevice.sendNFCCommand(new BaseData(command), NFC_BeepEndReading, false);
                            }
                        }
                    }
                    else {
                        logMsg("NFC Data=" + MTParser.getHexString(nfcData.Data));
                        logMsg("Encryption Type=" + nfcData.EncryptionType);
                        logMsg("KSN=" + MTParser.getHexString(nfcData.KSN));
                        mNFCState = NFCState.READY;
                    }
                }
            }
            else if (mNFCState == NFCState.FAST_READ) {
                // READY is set first, so this branch runs once per fast-read reply whatever
                // happens during parsing.
                mNFCState = NFCState.READY;
                NFCData nfcData = NFCDataBuilder.GetNFCData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (nfcData != null) {
                    if (!nfcData.Encrypted) {
                        string responseResult = MTParser.getHexString(nfcData.Data);
                        logMsg("[NFCResponse: FastRead=" + responseResult + "]");

                        // getNDEFMessages splits the hex dump into zero or more message hex
                        // strings, and each is parsed inside its own try, so a malformed message
                        // only logs its exception and later messages are still parsed.
                        List<string> ndefMessages = MTNdef.getNDEFMessages(responseResult);
                        logMsg("[NFCResponse: getNDEFMessages() -- GATE 001 --" + string.Format("ndefMessages.Count={0}", ndefMessages.Count));
                        foreach(string s in ndefMessages)
                        {
                            byte[] ndefBytes = MTParser.getByteArrayFromHexString(s);
                            if (ndefBytes != null)
                            {
                                try
                                {
                                    // mNDEFRecords is replaced for each message, so after the loop
                                    // it holds the records of the last message that parsed.
                                    mNDEFRecords = MTNdef.Parse(ndefBytes);
                                    foreach (MTNdefRecord m in mNDEFRecords)
                                    {
                                        // Well-known records other than URI or Text are skipped;
                                        // external-type records are logged only when Type is
                                        // present, with the type decoded as UTF-8 and the payload
                                        // shown as hex.
                                        if (m.isWellKnownType())
                                        {
                                            if (m.isUri())
                                            {
                                                logMsg("Well Known Type RTD URI: " + m.getUriString());
                                            }
                                            else if (m.isText())
                                            {
                                                logMsg("Well Known Type RTD Text: " + m.getTextString());
                                            }
                                        }
                                        else if (m.isExternalType() && (m.Type != null))
                                        {
                                            logMsg("External Type Name: " + Encoding.UTF8.GetString(m.Type));
                                            if (m.Payload != null)
                                            {
                                                logMsg("External Type Payload: " + MTParser.getHexString(m.Payload));
                                            }
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    logMsg("Exception: " + e.Message);
                                }
                            }
                        }
                    }
                }
            }
            else if (mNFCState == NFCState.WRITE) {
                // Each write reply sends the next page: the post-increment passes the current
                // mNDEFBlock and then advances it, so pages go out in order. writeNDEFBlock
                // returns false once mNDEFBytes is used up or null, which ends the write.
                if (!writeNDEFBlock(mNDEFBlock++))
                {
                    logMsg("[NFC writeNDEFMessage done]");
                    mNFCState = NFCState.READY;
                }
            }
            else if (mNFCState == NFCState.CLASSIC_1K_READ) {
                // mReadSector still names the sector this reply answers; it is advanced only after
                // the reply is stored.
                NFCData nfcData = NFCDataBuilder.GetNFCData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (nfcData != null) {
                    if (!nfcData.Encrypted) {
                        string responseResult = MTParser.getHexString(nfcData.Data);
                        logMsg("[NFCResponse: Classic 1K Read Sector " + mReadSector + "=" + responseResult + "]");
                        string mifareData = responseResult;
                        // A 64-byte reply is 128 hex characters, four 16-byte blocks, with the
                        // last block at character 96. If that block's first 6 bytes read back as
                        // zeros they are replaced with ClassicKeyA[mReadSector]. For example,
                        // characters 0–95 are kept, 96–107 become the key and 108–127 are kept, so
                        // the length stays 128 when the key string has 12 characters.
                        if (responseResult.Length == (16 * 2 * 4)) {
                            if (responseResult.Substring((16 * 2 * 3), 12).Equals("000000000000")) {
                                mifareData = responseResult.Substring(0, (16 * 2 * 3)) + ClassicKeyA[mReadSector] + responseResult.Substring((16 * 2 * 3) + 12, ((16 * 2) - 12));
                                logMsg("[Actual Sector (" + mReadSector + ") Data=" + mifareData + "]");
                            }
                        }
                        // Only decoded, unencrypted replies add an entry, so list positions match
                        // sector numbers only when every reply decoded.
                        mClassicNFCData.Add(mifareData);
                    }
                }
                // The sector advances even when the reply did not decode, so the walk always
                // continues to sector 15.
                mReadSector++;
                if (mReadSector <= 15) {
                    // Each command is "30", the sector number as one hex byte, a fixed field and
                    // the 12-character key; only sector 5 uses a different field with ClassicKeyB.
                    // For example, sector 3 gives "3003000300" followed by ClassicKeyA[3].
                    string command = "30" + MTParser.getHexString(new byte[] { (byte)mReadSector }) + "000300" + ClassicKeyA[mReadSector];
                    if (mReadSector == 5) {
                        command = "30" + MTParser.getHexString(new byte[] { (byte)mReadSector }) + "000301" + ClassicKeyB[mReadSector];
                    }
                    logMsg("[NFCResponse: Classic 1K Read Sector (" + mReadSector + ") Command=" + command + "]");
                    // Only the sector-15 command carries NFC_BeepEndReading as its end flag;
                    // earlier sectors pass false.
                    if (mReadSector == 15) {
                        mDevice.sendClassicNFCCommand(new BaseData(command), NFC_BeepEndReading, false);
                    }
                    else {
                        mDevice.sendClassicNFCCommand(new BaseData(command), false, false);
                    }
                }
                else {
                    // After sector 15's reply is stored, mReadSector becomes 16 and the state
                    // settles at CLASSIC_1K_READY with no further command.
                    mNFCState = NFCState.CLASSIC_1K_READY;
                }
            }
            else if (mNFCState == NFCState.CLASSIC_4K_READ) {
                NFCData nfcData = NFCDataBuilder.GetNFCData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (nfcData != null) {
                    if (!nfcData.Encrypted) {
                        string responseResult = MTParser.getHexString(nfcData.Data);
                        logMsg("[NFCResponse: Classic 4K Read Sector " + mReadSector + "=" + responseResult + "]");
                        string mifareData = responseResult;
                        // The same key substitution as the 1K branch, for 4-block sectors (128 hex
                        // characters, last block at 96) and 16-block sectors (512 characters, last
                        // block at 480). ClassicKeyA is indexed here by mReadSector up to 39.
                        if (responseResult.Length == (16 * 2 * 4)) {
                            if (responseResult.Substring((16 * 2 * 3), 12).Equals("000000000000")) {
                                mifareData = responseResult.Substring(0, (16 * 2 * 3)) + ClassicKeyA[mReadSector] + responseResult.Substring((16 * 2 * 3) + 12, ((16 * 2) - 12));
                                logMsg("[Actual Sector (" + mReadSector + ") Data=" + mifareData + "]");
                            }
                        }
                        else if (responseResult.Length == (16 * 2 * 16)) {
                            if (responseResult.Substring((16 * 2 * 15), 12).Equals("000000000000")) {
                                mifareData = responseResult.Substring(0, (16 * 2 * 15)) + ClassicKeyA[mReadSector] + responseResult.Substring((16 * 2 * 15) + 12, ((16 * 2) - 12));
                                logMsg("[Actual Sector (" + mReadSector + ") Data=" + mifareData + "]");
                            }
                        }
                        mClassicNFCData.Add(mifareData);
                    }
                }

                // Sectors up to 31 use one command form and 32–39 another. Both end with fixed
                // characters where the 1K commands put ClassicKeyA. Sector 39 is last and carries
                // NFC_BeepEndReading, and after its reply the state becomes CLASSIC_4K_READY.
                mReadSector++;
                if (mReadSector <= 31) {
                    string command = "30" + MTParser.getHexString(new byte[] { (byte)mReadSector }) + "000300FFFFFFFFFFFF";
                    logMsg("[NFCResponse: Classic 4K Read Sector (" + mReadSector + ") Command=" + command + "]");
                    mDevice.sendClassicNFCCommand(new BaseData(command), false, false);
                }
                else if (mReadSector <= 39) {
                    string command = "30" + MTParser.getHexString(new byte[] { (byte)mReadSector }) + "000F00FFFFFFFFFFFF";
                    logMsg("[NFCResponse: Classic 4K Read Sector (" + mReadSector + ") Command=" + command);
                    if (mReadSector == 39) {
                        mDevice.sendClassicNFCCommand(new BaseData(command), NFC_BeepEndReading, false);
                    }
                    else {
                        mDevice.sendClassicNFCCommand(new BaseData(command), false, false);
                    }
                }
                else {
                    mNFCState = NFCState.CLASSIC_4K_READY;
                }
            }
            else if (mNFCState == NFCState.CLASSIC_1K_WRITE) {
                // One reply ends a single-sector write and returns the state to CLASSIC_1K_READY,
                // where the next sector write is accepted.
                logMsg("[NFC CLASSIC_1K_WRITE Sector (" + mWriteSector + ") done]");
                mNFCState = NFCState.CLASSIC_1K_READY;
            }
            else if (mNFCState == NFCState.CLASSIC_4K_WRITE) {
                // As in the 1K write, one reply completes the sector write and returns the state
                // to CLASSIC_4K_READY for the next one.
                logMsg("[NFC CLASSIC_4K_WRITE Sector (" + mWriteSector + ") done]");
                mNFCState = NFCState.CLASSIC_4K_READY;
            }
        }

        /// <summary>
        /// Handles replies to DESFire APDU commands. Each state logs the reply's Response field
        /// and, when unencrypted, its Data, then takes the next step. The order is fixed: version
        /// parts 1 to 3, select, get value, authenticate parts 1 and 2, read data.
        /// DESFIRE_WRITE_DATA is a separate one-step branch.
        /// </summary>
        private void processNFCAPDUResponse(IData data)
        {
            // Version parts 1 and 2 send no command; they only move the state on, so the next
            // reply to arrive is treated as the following part. Only part 1's data is passed to
            // setNFCVersion.
            if (mNFCState == NFCState.DESFIRE_GET_VERSION_P1) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCAPDUResponse: Get Version Part 1 Response=" + responseResult + "]");
                    }
                    // An encrypted reply still has its Response logged; only the Data part is
                    // skipped.
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCAPDUResponse: Get Version Part 1 Data=" + responseResult + "]");
                        setNFCVersion(responseResult);
                    }
                }

                logMsg("[Mifare DESFire - Get Version P2]");
                mNFCState = NFCState.DESFIRE_GET_VERSION_P2;
            }
            else if (mNFCState == NFCState.DESFIRE_GET_VERSION_P2) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCAPDUResponse: Get Version Part 2 Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCAPDUResponse: Get Version Part 2 Data=" + responseResult + "]");
                    }
                }

                logMsg("[Mifare DESFire - Get Version P3]");
                mNFCState = NFCState.DESFIRE_GET_VERSION_P3;
            }
            else if (mNFCState == NFCState.DESFIRE_GET_VERSION_P3) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCAPDUResponse: Get Version Part 3 Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCAPDUResponse: Get Version Part 3 Data=" + responseResult + "]");
                    }
                }

                // Part 3 ends the version exchange and sends the select APDU whose reply is
                // handled by the DESFIRE_SELECT branch.
                logMsg("[Mifare DESFire - Select]");
                mNFCState = NFCState.DESFIRE_SELECT;
                mDevice.sendDESFireNFCCommand(new BaseData("00A4000002DF0100"), false, false);
            }
            else if (mNFCState == NFCState.DESFIRE_SELECT) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCAPDUResponse: Select File Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCAPDUResponse: Select File Data=" + responseResult + "]");
                    }
                }

                // After select, value file 03 is requested, with NFC_BeepEndReading as the end
                // flag.
                logMsg("[Mifare DESFire - Get Value File 03]");
                mNFCState = NFCState.DESFIRE_GET_VALUE;
                mDevice.sendDESFireNFCCommand(new BaseData("906C0000010300"), NFC_BeepEndReading, false);
            }
            else if (mNFCState == NFCState.DESFIRE_GET_VALUE) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCAPDUResponse: Get Value File 03 Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCAPDUResponse: Get Value File 03 Data=" + responseResult + "]");
                    }
                }
                mNFCState = NFCState.READY;

                logMsg("[Mifare DESFire - Authenticate P1]");
                mNFCState = NFCState.DESFIRE_AUTHENTICATE_P1;
                // The get-value reply starts authentication at once; key number "01" is used when
                // NFCReadOnlyMode is set and "03" otherwise.
                string authP1 = DESFireLight.BuildAuthenticateP1Command(NFCReadOnlyMode ? "01" : "03");
                mDevice.sendDESFireNFCCommand(new BaseData(authP1), false, false);
            }
            else if (mNFCState == NFCState.DESFIRE_AUTHENTICATE_P1) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCResponse: Authenticate P1 Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCResponse: Authenticate P1 Data=" + responseResult + "]");

                        // The card's reply data is decrypted with AES_KEY and AES_IV to give RndB.
                        // It is kept in mRandB because the session keys are derived from it only
                        // after part 2. If the reply is missing or encrypted, no part 2 is sent
                        // and the state stays at DESFIRE_AUTHENTICATE_P1.
                        byte[] keyData = npdata.Data;
                        byte[] randB = DESFireLight.AESDecrypt(AES_KEY, AES_IV, keyData);
                        mRandB = randB;
                        logMsg("[RAND B=" + MTParser.getHexString(randB) + "]");

                        logMsg("[Mifare DESFire - Authenticate P2]");
                        mNFCState = NFCState.DESFIRE_AUTHENTICATE_P2;

                        string authP2 = DESFireLight.BuildAuthenticateP2Command(randB);
                        mDevice.sendDESFireNFCCommand(new BaseData(authP2), false, false);
                    }
                }
            }
            else if (mNFCState == NFCState.DESFIRE_AUTHENTICATE_P2) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCResponse: Authenticate P2 Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCResponse: Authenticate P2 Data=" + responseResult + "]");

                        byte[] encryptedData = npdata.Data;

                        // The decrypted hex is cut at fixed offsets: TI is 8 characters (4 bytes)
                        // at 0, RndA' 32 at 8, PDcap2 12 at 40 and PCDcap2 12 at 52. At least 64
                        // hex characters (32 bytes) are needed; a shorter result makes Substring
                        // throw ArgumentOutOfRangeException, which nothing here catches.
                        string decryptedData = MTParser.getHexString(DESFireLight.AESDecrypt(AES_KEY, AES_IV, encryptedData));
                        string tiString = decryptedData.Substring(0, 8);
                        string randA_Prime = decryptedData.Substring(8, 32);
                        string PDcap2 = decryptedData.Substring(40, 12);
                        string PCDcap2 = decryptedData.Substring(52, 12);

                        mTI = MTParser.getByteArrayFromHexString(tiString);
                        logMsg("[TI=" + tiString + "]");
                        logMsg("[Rand A'=" + randA_Prime + "]");
                        logMsg("[PDcap2=" + PDcap2 + "]");
                        logMsg("[PCDcap2=" + PCDcap2 + "]");

                        // Both session keys come from AES_RND_A, mRandB, AES_KEY and AES_IV.
                        // mMACKey goes into the read command below, and mENCKey decrypts the read
                        // reply.
                        mENCKey = DESFireLight.AESCalculateSessionENCKey(AES_RND_A, mRandB, AES_KEY, AES_IV);
                        logMsg("[ENC Key: " + MTParser.getHexString(mENCKey) + "]");

                        mMACKey = DESFireLight.AESCalculateSessionMACKey(AES_RND_A, mRandB, AES_KEY, AES_IV);
                        logMsg("[MACKey: " + MTParser.getHexString(mMACKey) + "]");
                    }
                }

                // The read command is built and sent even when the part 2 reply did not decode,
                // using whatever mTI and mMACKey already hold.
                logMsg("[Mifare DESFire - Read Data File 00]");
                mNFCState = NFCState.DESFIRE_READ_DATA;

                // File number, command counter, offset and length are passed as hex strings, the
                // offset and length being three bytes each; NFCReadOnlyMode is passed as the end
                // flag.
                string FileNo = "0000";
                string TI = MTParser.getHexString(mTI);
                string CmdCtr = "00";
                string Offset = "000000";
                string Length = "300000";
                string readCommand = DESFireLight.BuildReadDataCommand(FileNo, TI, CmdCtr, Offset, Length, mMACKey);
                logMsg("[Read Data Command: " + readCommand + "]");
                mDevice.sendDESFireNFCCommand(new BaseData(readCommand), NFCReadOnlyMode, false);
            }
            else if (mNFCState == NFCState.DESFIRE_READ_DATA) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCResponse: Read Data 00 Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCResponse: Read Data 00 Data=" + responseResult + "]");

                        string CmdCtr = "0100";
                        string TI = MTParser.getHexString(mTI);
                        // The IV input is "5AA5", the 4-byte TI, the 2-byte counter and 8 zero
                        // bytes: 2+4+2+8 = 16 bytes, one AES block. It is encrypted with mENCKey
                        // to give the IV used to decrypt the reply.
                        string preIV = "5AA5" + TI + CmdCtr + "0000000000000000";

                        byte[] iv = DESFireLight.AESEncrypt(mENCKey, AES_IV, MTParser.getByteArrayFromHexString(preIV));
                        logMsg("[iv=" + MTParser.getHexString(iv) + "]");

                        // The last 16 hex characters (8 bytes) of the reply data are taken as the
                        // MAC and the rest as ciphertext. For example, 80 characters give 64 of
                        // ciphertext and 16 of MAC; data shorter than 16 characters makes
                        // Substring throw.
                        string encryptedData = responseResult.Substring(0, responseResult.Length - 16);
                        string responseMAC = responseResult.Substring((responseResult.Length - 16), 16);
                        logMsg("[encryptedData=" + encryptedData + "]");
                        logMsg("[responseMAC=" + responseMAC + "]");

                        string decryptedData = MTParser.getHexString(DESFireLight.AESDecrypt(mENCKey, iv, MTParser.getByteArrayFromHexString(encryptedData)));
                        logMsg("[Decrypted Data=" + decryptedData + "]");
                    }
                }
                // The state returns to READY whether or not the data decoded, which ends the
                // DESFire sequence.
                mNFCState = NFCState.READY;
            }
            else if (mNFCState == NFCState.DESFIRE_WRITE_DATA) {
                NFCRAPDUData npdata = NFCDataBuilder.GetNFCRAPDUData(mDevice.getConnectionInfo().getDeviceType(), data.ByteArray);
                if (npdata != null) {
                    if (npdata.Response != null) {
                        string responseResult = MTParser.getHexString(npdata.Response);
                        logMsg("[NFCResponse: Write Response=" + responseResult + "]");
                    }
                    if (!npdata.Encrypted) {
                        string responseResult = MTParser.getHexString(npdata.Data);
                        logMsg("[NFCResponse: Write Data=" + responseResult + "]");
                    }
                }
                // A write reply is only logged, and the state goes back to READY with no follow-up
                // command.
                mNFCState = NFCState.READY;
            }
        }

        /// <summary>
        /// Sends the single write command for NDEF block `block` of mNDEFBytes and returns true. It
        /// returns false without sending when the bytes are null or the block starts past their
        /// end. Block n covers bytes 4n to 4n+3 and is written to page n+4.
        /// </summary>
        private bool writeNDEFBlock(int block)
        {
            if (mNDEFBytes != null)
            {
                int len = mNDEFBytes.Length;
                int i = (block * 4);   //E.g. block=1: i=[4; len]; i+4 = [8; len] (8/4=2)
                logMsg("[NFC writeNDEFBlock i=" + block + " Len=" + len + "]");
                if (i < len)
                {
                    // The command is six bytes: 0xA2, the page number, then up to four data bytes,
                    // with slots past the end of mNDEFBytes left at 0. For example, with len 10
                    // and block 2, i starts at 8, the page is 6, cmd is A2 06 b8 b9 00 00 and i
                    // ends at 10.
                    byte[] cmd = new byte[6];
                    cmd[0] = 0xA2;
                    int page = block + 4;    //E.g. block=0: page=4; blocks=0:3 are invalid for NTAG213
                    // The page is cast to a byte, so blocks above 251 wrap to low page numbers.
                    cmd[1] = (byte)(page);
                    if (i < len)
                    {
                        cmd[2] = mNDEFBytes[i++];
                    }
                    if (i < len)
                    {
                        cmd[3] = mNDEFBytes[i++];
                    }
                    if (i < len)
                    {
                        cmd[4] = mNDEFBytes[i++];
                    }
                    if (i < len)
                    {
                        cmd[5] = mNDEFBytes[i++];
                    }
                    string commandStr = MTParser.getHexString(cmd);
                    logMsg("[NFC Write Page=" + page + " Data=" + commandStr + "]");
                    logMsg("writeNDEFBlock:: i=[" + i + "; len=" + len + "]");
                    // WRITE is set before sending so the reply reaches processNFCResponse's WRITE
                    // branch, which calls back here for the next block.
                    mNFCState = NFCState.WRITE;
                    bool bEnd = false;
                    // The end flag is raised only on the page holding the last byte, and only when
                    // NFC_WriteLastCommand is true.
                    if ((i >= len) && (NFC_WriteLastCommand))
                    {
                        bEnd = true;
                    }
                    mDevice.sendNFCCommand(new BaseData(commandStr), bEnd, false);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes all of ndefBytes in one call, page by page from page 4, using the same six-byte
        /// command layout as writeNDEFBlock and without waiting for replies. It returns false only
        /// for null; an empty array sends nothing and returns true.
        /// </summary>
        private bool writeNDEFBytes(byte[] ndefBytes)
        {
            bool bEnd = false;
            int block = 0;

            if (ndefBytes != null)
            {
                int len = ndefBytes.Length;
                int i = (block * 4);   //E.g. block=1: i=[4; len]; i+4 = [8; len] (8/4=2)
                logMsg("[NFC writeNDEFBlock i=" + block + " Len=" + len + "]");
                do
                {
                    if (i < len)
                    {
                        byte[] cmd = new byte[6];
                        cmd[0] = 0xA2;
                        int page = block + 4;    //E.g. block=0: page=4; blocks=0:3 are invalid for NTAG213
                        cmd[1] = (byte)(page);
                        if (i < len)
                        {
                            cmd[2] = ndefBytes[i++];
                        }
                        if (i < len)
                        {
                            cmd[3] = ndefBytes[i++];
                        }
                        if (i < len)
                        {
                            cmd[4] = ndefBytes[i++];
                        }
                        if (i < len)
                        {
                            cmd[5] = ndefBytes[i++];
                        }
                        string commandStr = MTParser.getHexString(cmd);
                        logMsg("[NFC Write Page=" + page + " Data=" + commandStr + "]");
                        logMsg("writeNDEFBlock:: i=[" + i + "; len=" + len + "]");
                        // Leaves mNFCState at WRITE, so each reply is then handled by
                        // processNFCResponse's WRITE branch. That branch works from mNDEFBytes and
                        // mNDEFBlock, which this method neither reads nor sets.
                        mNFCState = NFCState.WRITE;
                        // Unlike writeNDEFBlock, the final page always carries the end flag,
                        // whatever NFC_WriteLastCommand holds.
                        if (i >= len)
                        {
                            bEnd = true;
                        }

                        mDevice.sendNFCCommand(new BaseData(commandStr), bEnd, false);
                        // The Wait below blocks the calling thread for 100 ms after every page, so
                        // 10 pages take at least a second.
                        block++;

                        // Add some pause before sending the next command
                        Task.Delay(100).Wait();
                    }

                } while (!bEnd && i < len);

                // The loop stops once the last byte has gone out; for example, 9 bytes give pages
                // 4, 5 and 6, the third holding one byte followed by three zeros.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds one NDEF well-known record, either "Text" or "URI", from a UTF-8 value. Any other
        /// type string returns null, and a null value makes GetBytes throw ArgumentNullException.
        /// </summary>
        private MTNdefRecord convertToTagRecord(string type, string value)
        {
            MTNdefRecord m = null;
            byte[] valueBytes = System.Text.Encoding.UTF8.GetBytes(value);

            if (type == "Text")
            {
                // The Text payload is a leading 0x02, the language bytes "en", then the UTF-8
                // text; for example, "Hi" gives 02 65 6E 48 69 under the one-byte type 'T' (0x54).
                byte[] textBytes = new byte[valueBytes.Length + 3];
                textBytes[0] = 0x02;
                textBytes[1] = 0x65;  //'e'
                textBytes[2] = 0x6E;  //'n'
                Array.Copy(valueBytes, 0, textBytes, 3, valueBytes.Length);
                m = new MTNdefRecord(MTNdefRecord.Tnf_WellKnown, new byte[] { 0x54 }, null, textBytes);
            }
            else if (type == "URI")
            {
                // The URI payload is 0x04 followed by the UTF-8 string, under the one-byte type
                // 'U' (0x55).
                byte[] textBytes = new byte[valueBytes.Length + 1];
                textBytes[0] = 0x04;
                Array.Copy(valueBytes, 0, textBytes, 1, valueBytes.Length);
                m = new MTNdefRecord(MTNdefRecord.Tnf_WellKnown, new byte[] { 0x55 }, null, textBytes);
            }
            return m;
        }

        /// <summary>
        /// Parses one NDEF message given as hex and flattens its URI and Text records into
        /// "type#value|" entries; a URI record then a Text record give
        /// "URI#&lt;uri&gt;|Text#&lt;text&gt;|". Records with a TNF other than 1 and other
        /// well-known types add nothing. Unconvertible hex yields "", and after an exception the
        /// entries gathered so far are returned.
        /// </summary>
        private string parseNDEFMessage(string msgString)
        {
            byte[] ndefBytes = MTParser.getByteArrayFromHexString(msgString);
            string retString = "";
            if (ndefBytes != null)
            {
                try
                {
                    List<MTUSDKDemo.MTNdefRecord> records = MTNdef.Parse(ndefBytes);
                    foreach (MTUSDKDemo.MTNdefRecord m in records)
                    {
                        if (m.TNF == 1)
                        {
                            if (m.isUri())
                            {
                                string uriString = m.getUriString();
                                logMsg("URI: " + uriString);
                                retString = retString + "URI" + "#" + uriString + "|";
                            }
                            else if (m.isText())
                            {
                                string textString = m.getTextString();
                                logMsg("Text: " + textString);
                                retString = retString + "Text" + "#" + textString + "|";
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logMsg("Exception: " + e.Message);
                }
            }
            return retString;
        }


        /// <summary>
        /// Acts only when getDevice("") returns a device of type MMS; otherwise it does nothing.
        /// PINMode is 0xFF when approval is None, 0xFE when it is Fail, and mPIN_EntryOption
        /// otherwise, and Format comes from mPIN_BlockFormat.
        /// </summary>
        private void processPINData(PINData pinData)
        {
            IDevice deviceTemp = getDevice("");
            if ((deviceTemp != null) && (deviceTemp.getConnectionInfo().getDeviceType() == DeviceType.MMS))
            {
                PINRequest pinRequest = new PINRequest();
                if (mPIN_Approval == PIN_APPROVAL.None)
                {
                    pinRequest.PINMode = 0xFF;
                }
                else if (mPIN_Approval == PIN_APPROVAL.Fail)
                {
                    pinRequest.PINMode = 0xFE;
                }
                else
                {
                    pinRequest.PINMode = mPIN_EntryOption;
                }

                pinRequest.Format = mPIN_BlockFormat;

                // A false return from requestPIN is logged as unsupported; nothing else is done.
                if (!deviceTemp.requestPIN(pinRequest))
                {
                    logMsg("\n\nREQUEST PIN NOT SUPPORTED");
                }
            }
        }

        /// <summary>
        /// Uses the same device check and PIN mode mapping as processPINData, but sends a PAN
        /// request paired with the PIN request. The PAN request's payment methods come from
        /// GetPaymentMethods with all four flags false.
        /// </summary>
        private void processPINDataForPANRequest(PINData pinData)
        {
            IDevice deviceTemp = getDevice("");
            if ((deviceTemp != null) && (deviceTemp.getConnectionInfo().getDeviceType() == DeviceType.MMS))
            {
                PANRequest panRequest = new PANRequest(0x3C, TransactionBuilder.GetPaymentMethods(false, false, false, false));

                PINRequest pinRequest = new PINRequest();
                if (mPIN_Approval == PIN_APPROVAL.None)
                {
                    pinRequest.PINMode = 0xFF;
                }
                else if (mPIN_Approval == PIN_APPROVAL.Fail)
                {
                    pinRequest.PINMode = 0xFE;
                }
                else
                {
                    pinRequest.PINMode = mPIN_EntryOption;
                }
                pinRequest.Format = mPIN_BlockFormat;

                // A false return from requestPAN is only logged.
                if (!deviceTemp.requestPAN(panRequest, pinRequest))
                {
                    logMsg("\n\nREQUEST PAN NOT SUPPORTED");
                }
            }
        }

        #region "FILE & FW UPDATE EVENT NOTIFICATIONS"
        /// <summary>
        /// Routes transfer progress by mFileTransferMode. Image progress also drives the image bar
        /// and firmware progress drives the firmware bar; the file modes only log, and nothing is
        /// logged while mLogModeSimple is set. With NONE or any other mode the value is dropped.
        /// </summary>
        public void OnProgress(int progress)
        {
            switch(mFileTransferMode)
            {
                case FileTransferMode.SEND_IMAGE:
                    if (!mLogModeSimple)
                    {
                        logMsg("Send Image Progress: " + progress.ToString());
                    }
                    // The default ERROR status shows the value without the delayed reset, which
                    // only CONNECTION_ERROR, COMMAND_FAILED and SUCCESS trigger.
                    this.setImageProgressBar(progress);
                    break;
                case FileTransferMode.SEND_FILE:
                    if (!mLogModeSimple)
                    {
                        logMsg("Send File Progress: " + progress.ToString());
                    }
                    break;
                case FileTransferMode.SEND_SECURE_FILE:
                    if (!mLogModeSimple)
                    {
                        logMsg("Send Secure File Progress: " + progress.ToString());
                    }
                    break;
                case FileTransferMode.GET_FILE:
                    if (!mLogModeSimple)
                    {
                        logMsg("Get File Progress: " + progress.ToString());
                    }
                    break;
                case FileTransferMode.UPDATE_FIRMWARE:
                    this.setFWUpdateProgressBar(progress, StatusCode.ERROR);
                    break;
                default:
                    break;

            }
        }

        /// <summary>
        /// Creates or overwrites fileName with data. It returns true whenever it returns, because a
        /// failure in File.Open or Write throws out of the method instead of producing false; the
        /// using block closes the file even when Write throws.
        /// </summary>
        protected bool writeFile(string fileName, byte[] data)
        {
            bool bRet = false;

            using (BinaryWriter writer = new BinaryWriter(File.Open(fileName, FileMode.Create)))
            {
                writer.Write(data);
                bRet = true;
            }

            return bRet;
        }

        /// <summary>
        /// Handles the end of a transfer: stores status in mOnResultStatus, acts according to
        /// mFileTransferMode, then resets the mode to NONE so a later progress or result call is
        /// not taken as part of this transfer.
        /// </summary>
        public void OnResult(StatusCode status, byte[] data)
        {
            mOnResultStatus = status;
            switch(mFileTransferMode)
            {
                case FileTransferMode.SEND_IMAGE:
                    // The bar is set to 100 with the real status, so SUCCESS, CONNECTION_ERROR or
                    // COMMAND_FAILED clears it after 1.5 s.
                    this.setImageProgressBar(100, status);
                    break;
                case FileTransferMode.SEND_FILE:
                    if (!mLogModeSimple)
                    {
                        logMsg("OnResult::SEND_FILE:: " + status);
                    }
                    // A send result sets mSendFileStatus and raises mGotSendFileStatus. The
                    // default branch sets the same pair, so a result arriving with no mode set is
                    // also recorded this way.
                    mSendFileStatus = status;
                    mGotSendFileStatus = true;
                    break;
                case FileTransferMode.SEND_SECURE_FILE:
                    if (!mLogModeSimple)
                    {
                        logMsg(string.Format("OnResult::SEND_SECURE_FILE:: {0}", status));
                    }
                    break;
                case FileTransferMode.GET_FILE:
                    if (!mLogModeSimple)
                    {
                        logMsg("OnResult::GET_FILE:: " + status);
                    }
                    // On success the data is kept in mGetFileData and, when mGetFileName is set,
                    // saved to that file. An exception from writeFile leaves OnResult before the
                    // mode is reset to NONE.
                    if (status == StatusCode.SUCCESS) {
                        mGetFileData = data;
                        if (!String.IsNullOrEmpty(mGetFileName) && writeFile(mGetFileName, data))
                        {
                            logMsg("Saved to File: " + mGetFileName);
                            logMsg("Data: [" + utils.ByteArrayToHexString(data) + "]");
                        }
                    }
                    break;
                case FileTransferMode.UPDATE_FIRMWARE:
                    // Firmware results always log status and data, whatever mLogModeSimple holds,
                    // and the firmware bar is set to 100 with that status.
                    logMsg("OnResult::UPDATE_FIRMWARE::Status: " + status);
                    logMsg("OnResult::UPDATE_FIRMWARE::Data: [" + utils.ByteArrayToHexString(data) + "]");
                    this.setFWUpdateProgressBar(100, status);
                    break;
                default:
                    if (!mLogModeSimple)
                    {
                        logMsg("OnResult::DEFAULT:: " + status);
                    }
                    mSendFileStatus = status;
                    mGotSendFileStatus = true;
                    break;
            }
            mFileTransferMode = FileTransferMode.NONE;
        }

        public void setImageProgressBar(int iValue, StatusCode status = StatusCode.ERROR)
        {
            // The bar belongs to the UI thread, so the update is marshalled there. Invoke blocks
            // the caller until the lambda's first await; the final state then stays for 1.5 s.
            this.Dispatcher.Invoke(async () =>
            {
                progressSendImage.Value = iValue;

                // CONNECTION_ERROR and COMMAND_FAILED turn the bar red and return it to 0 after
                // 1.5 s. SUCCESS returns it to 0 after 1.5 s with no colour change, and any other
                // status just leaves iValue showing.
                if (status == StatusCode.CONNECTION_ERROR || status == StatusCode.COMMAND_FAILED)
                {
                    progressSendImage.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                    await Task.Delay(1500);
                    progressSendImage.Value = 0;
                }
                else if (status == StatusCode.SUCCESS) {
                    await Task.Delay(1500);
                    progressSendImage.Value = 0;
                }
            });
        }

        #endregion
    }
}
