// Stand-in for the device SDK: the simulated device's payment, PIN, configuration, file and
// display side. Card data comes from the DEVICE_SIM_CARD setting (track 2 equivalent,
// "PAN=YYMMSSS..."); without it a swipe or keyed entry reads nothing and times out.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MTUSDKNET
{
    internal partial class SimulatedDevice
    {
        internal const string CARD_SETTING = "DEVICE_SIM_CARD";
        /// <summary>Set, the holder swipes the card in DEVICE_SIM_CARD whenever the stripe is offered.</summary>
        internal const string SWIPE_SETTING = "DEVICE_SIM_SWIPE";

        private readonly Dictionary<string, byte[]> mConfig = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, byte[]> mFiles = new Dictionary<string, byte[]>();
        private readonly Dictionary<byte, byte[]> mImages = new Dictionary<byte, byte[]>();
        private CancellationTokenSource mTransactionCancel;
        private TaskCompletionSource<byte[]> mAuthorization;
        private TaskCompletionSource<byte[]> mSelection;
        /// <summary>The holder was told to use the chip reader and inserts the card next.</summary>
        private bool mUseChipReader;

        private bool connected => mState == ConnectionState.CONNECTED;

        public DeviceCapabilities getCapabilities()
        {
            return new DeviceCapabilities
            {
                Signature = true,
                PaymentMethods = TransactionBuilder.GetPaymentMethods(true, true, true, true)
            };
        }

        private void status(TransactionStatus s) => raise(EventType.TRANSACTION_STATUS, Text(s.ToString()));
        private void display(string message) => raise(EventType.DISPLAY_MESSAGE, Text(message));
        private void userEvent(UserEvent e) => raise(EventType.USER_EVENT, Text(e.ToString()));
        private void feature(DeviceFeature f, FeatureStatus s, int delayMs = 0) => raise(EventType.FEATURE_STATUS, Text(FeatureStatusBuilder.GetString(f, s)), delayMs);

        /// <summary>The operation status reaches the subscribers before the call returns, as its callers read it on return.</summary>
        private void operation(OperationStatus s, string operation, string detail = "") =>
            deliver(EventType.OPERATION_STATUS, Text(OperationStatusBuilder.GetString(s, operation, detail, Name)));

        /// <summary>An operation the device carries out at once: started, then done, or an error when it cannot.</summary>
        private bool done(string operationName, bool possible = true)
        {
            if (!connected)
                return false;
            operation(OperationStatus.STARTED, operationName);
            operation(possible ? OperationStatus.END : OperationStatus.ERROR, operationName, possible ? "" : "Not found");
            return possible;
        }

        /// <summary>
        /// Runs a transaction: a chip or contactless read goes to an authorization request built
        /// from the transaction, then to the batch data; a swipe or keyed entry reads the card in
        /// DEVICE_SIM_CARD, and a bar-code payment the bar code in DEVICE_SIM_BARCODE. A
        /// tag-reading transaction waits for the NFC commands.
        /// </summary>
        public bool startTransaction(ITransaction transaction)
        {
            if (!connected || transaction == null || transaction.PaymentMethods == null || transaction.PaymentMethods.Count == 0)
                return false;
            var cancel = new CancellationTokenSource();
            Interlocked.Exchange(ref mTransactionCancel, cancel)?.Cancel();
            status(TransactionStatus.Started);
            display("AMOUNT " + transaction.Amount);
            Task.Run(() => runTransaction(transaction, cancel.Token));
            return true;
        }

        private async Task runTransaction(ITransaction t, CancellationToken cancel)
        {
            List<PaymentMethod> methods = t.PaymentMethods;
            string card = Environment.GetEnvironmentVariable(CARD_SETTING);
            string barcode = Environment.GetEnvironmentVariable(BARCODE_SETTING);
            bool inserts = mUseChipReader;
            mUseChipReader = false;
            TimeSpan timeout = TimeSpan.FromSeconds(t.Timeout == 0 ? 60 : t.Timeout);
            try
            {
                await Task.Delay(500, cancel);
                if (methods.Contains(PaymentMethod.Nfc) && presentTag())
                    return;
                bool chip = methods.Contains(PaymentMethod.EMV_CONTACT) || methods.Contains(PaymentMethod.EMV_CONTACTLESS);
                bool swiped = !string.IsNullOrEmpty(card) && methods.Contains(PaymentMethod.MSR) && !inserts
                    && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(SWIPE_SETTING));
                if (!chip && methods.Contains(PaymentMethod.EmvBCR) && !string.IsNullOrEmpty(barcode))
                {
                    userEvent(UserEvent.eBarCodeRead);
                    raise(EventType.BAR_CODE_DATA, new BaseData(BarCodeDataBuilder.GetBytes(Encoding.UTF8.GetBytes(barcode))));
                    status(TransactionStatus.Ended);
                    return;
                }
                if (!chip && (string.IsNullOrEmpty(card) || !(methods.Contains(PaymentMethod.MSR) || methods.Contains(PaymentMethod.ManualEntry))))
                {
                    await Task.Delay(timeout, cancel);
                    status(TransactionStatus.TimedOut);
                    status(TransactionStatus.Ended);
                    return;
                }
                if (!chip || swiped)
                {
                    await swipe(t, card, cancel);
                    return;
                }
                userEvent(methods.Contains(PaymentMethod.EMV_CONTACT) ? UserEvent.eInsertionSeated : UserEvent.eContactlessPresented);
                status(TransactionStatus.CardPresented);
                string aid = "A0000000031010";
                if (methods.Contains(PaymentMethod.EMV_CONTACT))
                {
                    // The inserted card has two applications; the holder picks one.
                    mSelection = new TaskCompletionSource<byte[]>();
                    raise(EventType.EMV_REQUEST, new BaseData(SelectionRequestBuilder.GetBytes(0, 30, "Select Application", "Credit", "Debit")));
                    Task<byte[]> choice = mSelection.Task;
                    bool answered = await Task.WhenAny(choice, Task.Delay(TimeSpan.FromSeconds(30), cancel)) == choice;
                    if (!answered || choice.Result.Length < 2 || choice.Result[0] != 0)
                    {
                        status(answered && choice.Result.Length > 0 && choice.Result[0] == 1 ? TransactionStatus.Cancelled : TransactionStatus.TimedOut);
                        status(TransactionStatus.Ended);
                        return;
                    }
                    aid = choice.Result[1] == 1 ? "A0000000032010" : "A0000000031010";
                }
                display("PROCESSING");
                byte[] arc = { 0x30, 0x30 };
                if (!t.QuickChip)
                {
                    mAuthorization = new TaskCompletionSource<byte[]>();
                    status(TransactionStatus.AuthorizationRequested);
                    raise(EventType.AUTHORIZATION_REQUEST, new BaseData(withLength(new TLVObject("FC", MTParser.getHexString(emvTags(t, card, aid, null))).getTLVByteArray())));
                    Task<byte[]> answer = mAuthorization.Task;
                    if (await Task.WhenAny(answer, Task.Delay(timeout, cancel)) != answer)
                    {
                        status(TransactionStatus.TimedOut);
                        status(TransactionStatus.Ended);
                        return;
                    }
                    arc = authorizationResponseCode(answer.Result) ?? new byte[] { 0x5A, 0x33 };
                }
                bool approved = arc.SequenceEqual(new byte[] { 0x30, 0x30 });
                raise(EventType.TRANSACTION_RESULT, new BaseData(withLength(new TLVObject("F9", MTParser.getHexString(emvTags(t, card, aid, arc))).getTLVByteArray())));
                status(approved ? TransactionStatus.Approved : TransactionStatus.Declined);
                display(approved ? "APPROVED" : "DECLINED");
                userEvent(methods.Contains(PaymentMethod.EMV_CONTACT) ? UserEvent.eInsertionUnseated : UserEvent.eContactlessRemoved);
                status(TransactionStatus.Ended);
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>
        /// A swiped (or keyed) card: a chip card's service code (2xx, 6xx) sends a contact-capable
        /// transaction to the chip reader; otherwise its tracks are the card data.
        /// </summary>
        private async Task swipe(ITransaction t, string card, CancellationToken cancel)
        {
            userEvent(UserEvent.eSwipeOccurred);
            string[] parts = card.Split('=');
            string serviceCode = parts.Length > 1 && parts[1].Length >= 7 ? parts[1].Substring(4, 3) : "";
            if ((serviceCode.StartsWith("2") || serviceCode.StartsWith("6")) && t.PaymentMethods.Contains(PaymentMethod.MSR) && !t.EMVOnly)
            {
                mUseChipReader = true;
                status(TransactionStatus.UseChipReader);
                status(TransactionStatus.Ended);
                return;
            }
            string track2 = ";" + card + "?";
            // The name on track 1 is always SIMULATED/CARD, whatever card is set, where a real
            // stripe carries the holder's name.
            string track1 = "%B" + parts[0] + "^SIMULATED/CARD^" + (parts.Length > 1 ? parts[1] : "") + "?";
            raise(EventType.CARD_DATA, Text(track1 + "|" + track2 + "|"));
            if (!t.PreventMSRSignatureForCardWithICC)
                status(TransactionStatus.SignatureRequested);
            await Task.Delay(200, cancel);
            status(TransactionStatus.Approved);
            status(TransactionStatus.Ended);
        }

        private static byte[] withLength(byte[] tlv)
        {
            return new[] { (byte)(tlv.Length >> 8), (byte)tlv.Length }.Concat(tlv).ToArray();
        }

        private static string bcd(string amount, int digits)
        {
            decimal.TryParse(amount, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal value);
            return ((long)Math.Round(value * 100)).ToString().PadLeft(digits, '0');
        }

        /// <summary>The EMV data of the transaction; the cryptogram is a MAC over it.</summary>
        private byte[] emvTags(ITransaction t, string card, string aid, byte[] arc)
        {
            var items = new List<TLVObject>
            {
                new TLVObject("4F", aid),
                new TLVObject("DFDF25", MTParser.getHexString(Encoding.ASCII.GetBytes(mDeviceInfo.getSerial()))),
                new TLVObject("9F02", bcd(t.Amount, 12)),
                new TLVObject("9F03", bcd(t.CashBack, 12)),
                new TLVObject("5F2A", MTParser.getHexString(t.CurrencyCode ?? new byte[] { 0x08, 0x40 })),
                new TLVObject("9C", t.TransactionType.ToString("X2"))
            };
            if (!string.IsNullOrEmpty(card))
                items.Add(new TLVObject("5A", card.Split('=')[0].PadRight(card.Split('=')[0].Length + card.Split('=')[0].Length % 2, 'F')));
            if (arc != null)
            {
                items.Add(new TLVObject("8A", MTParser.getHexString(arc)));
                items.Add(new TLVObject("9F27", arc.SequenceEqual(new byte[] { 0x30, 0x30 }) ? "40" : "00"));
            }
            byte[] data = items.SelectMany(i => i.getTLVByteArray()).ToArray();
            // The cryptogram is an HMAC-SHA256 over the tags, keyed with the device serial and cut
            // to 8 bytes. In EMV the card computes the application cryptogram with its own key.
            using var mac = new HMACSHA256(Encoding.ASCII.GetBytes(mDeviceInfo.getSerial()));
            return data.Concat(new TLVObject("9F26", MTParser.getHexString(mac.ComputeHash(data)[..8])).getTLVByteArray()).ToArray();
        }

        /// <summary>The 8A value inside the acquirer response (FF74 / FA / 70 / 8A).</summary>
        private static byte[] authorizationResponseCode(byte[] response)
        {
            try
            {
                List<Dictionary<string, string>> items = MTParser.parseTLV(response);
                byte[] inner = MTParser.getTagByteArrayValue(items, "70");
                return inner == null ? null : MTParser.getTagByteArrayValue(MTParser.parseTLV(inner), "8A");
            }
            catch (FormatException)
            {
                return null;
            }
        }

        public bool cancelTransaction()
        {
            CancellationTokenSource cancel = Interlocked.Exchange(ref mTransactionCancel, null);
            if (cancel == null)
                return false;
            cancel.Cancel();
            status(TransactionStatus.Cancelled);
            status(TransactionStatus.Ended);
            return true;
        }

        public bool sendSelection(IData data)
        {
            return connected && (mSelection?.TrySetResult(data?.ByteArray ?? new byte[0]) ?? false);
        }

        public bool sendAuthorization(IData data)
        {
            return connected && (mAuthorization?.TrySetResult(data?.ByteArray ?? new byte[0]) ?? false);
        }

        /// <summary>
        /// PIN entry has no keypad here: the entry times out, which the device reports as a
        /// finished PIN feature with an operation warning.
        /// </summary>
        public bool requestPIN(PINRequest pinRequest)
        {
            if (!connected || pinRequest == null)
                return false;
            feature(DeviceFeature.ePINEntry, FeatureStatus.Active);
            Task.Run(async () =>
            {
                // The wait is capped at 5 seconds, whatever timeout the request names, while a
                // real device waits the full timeout for the holder; the PAN and signature
                // requests and the bar-code display are capped the same way.
                await Task.Delay(TimeSpan.FromSeconds(Math.Min((int)pinRequest.Timeout, 5)));
                operation(OperationStatus.WARNING, "PIN Entry", "Timed out");
                feature(DeviceFeature.ePINEntry, FeatureStatus.Idle);
            });
            return true;
        }

        /// <summary>
        /// Reads the card in DEVICE_SIM_CARD and sends its PAN encrypted under a key derived from
        /// the KSN; with no card the request times out.
        /// </summary>
        public bool requestPAN(PANRequest panRequest, PINRequest pinRequest)
        {
            if (!connected || panRequest == null)
                return false;
            string card = Environment.GetEnvironmentVariable(CARD_SETTING);
            feature(DeviceFeature.ePANEntry, FeatureStatus.Active);
            Task.Run(async () =>
            {
                if (string.IsNullOrEmpty(card))
                {
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min((int)panRequest.Timeout, 5)));
                    operation(OperationStatus.WARNING, "PAN Entry", "Timed out");
                }
                else
                {
                    byte[] ksn = nextKSN();
                    byte[] encrypted = encrypt(ksn, Encoding.ASCII.GetBytes(card.Split('=')[0]));
                    raise(EventType.PAN_DATA, new BaseData(new byte[] { 0x01 }.Concat(ksn).Concat(encrypted).ToArray()), 300);
                    if (pinRequest != null)
                        requestPIN(pinRequest);
                }
                feature(DeviceFeature.ePANEntry, FeatureStatus.Idle);
            });
            return true;
        }

        /// <summary>No signature pad here: the capture times out.</summary>
        public bool requestSignature(byte timeout)
        {
            if (!connected)
                return false;
            feature(DeviceFeature.eSignatureCapture, FeatureStatus.Active);
            Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Min((int)timeout, 5)));
                operation(OperationStatus.WARNING, "Signature Capture", "Timed out");
                feature(DeviceFeature.eSignatureCapture, FeatureStatus.Idle);
            });
            return true;
        }

        private byte[] nextKSN()
        {
            byte[] ksn = new byte[10];
            Encoding.ASCII.GetBytes(mDeviceInfo.getSerial().PadLeft(7, '0').Substring(0, 7)).CopyTo(ksn, 0);
            // The counter fills all 24 low bits of the KSN, while in DUKPT only the low 21 bits
            // count transactions and the rest of a 10-byte KSN identifies the device and key.
            int counter = Interlocked.Increment(ref mKsnCounter);
            ksn[7] = (byte)(counter >> 16);
            ksn[8] = (byte)(counter >> 8);
            ksn[9] = (byte)counter;
            return ksn;
        }

        private static byte[] encrypt(byte[] ksn, byte[] data)
        {
            using Aes aes = Aes.Create();
            // The key is the first 16 bytes of SHA-256 over the KSN, used with a zero IV. In DUKPT
            // each transaction key is derived from the initial key and the KSN's counter, so a
            // host decrypting with DUKPT cannot read this PAN.
            aes.Key = SHA256.HashData(ksn)[..16];
            return aes.EncryptCbc(data, new byte[16]);
        }

        public bool updateFirmware(IConfigurationCallback callback) => noImage(callback);
        public bool updatePinPadFirmware(IConfigurationCallback callback) => noImage(callback);

        /// <summary>Without an image there is nothing to load.</summary>
        private bool noImage(IConfigurationCallback callback)
        {
            Task.Run(() => callback?.OnResult(StatusCode.SC_NOT_AVAILABLE, null));
            return false;
        }

        /// <summary>A command answered by a response event: status 00 and the command.</summary>
        public bool send(IData data)
        {
            IResult result = sendSync(data);
            if (result.Status != StatusCode.SC_OK)
                return false;
            raise(EventType.DEVICE_RESPONSE, result.Data);
            return true;
        }

        public bool sendExtendedCommand(IData data)
        {
            IResult result = sendSync(data);
            if (result.Status != StatusCode.SC_OK)
                return false;
            raise(EventType.DEVICE_EXTENDED_RESPONSE, result.Data);
            return true;
        }

        public bool displayMessage(byte messageID, byte timeout) => done("Display Message " + messageID.ToString("X2"));

        public bool showImage(byte imageID)
        {
            bool known;
            lock (mLock)
                known = mImages.ContainsKey(imageID);
            return done("Show Image " + imageID, known);
        }

        public bool showImage(ImageData imageData, byte timeout) => imageData?.Data?.Length > 0 && done("Show Image");

        public bool showBarCode(BarCodeRequest request, byte timeout, IData prompt)
        {
            if (request?.Data == null || request.Data.Length == 0)
                return false;
            feature(DeviceFeature.eShowBarCode, FeatureStatus.Active);
            bool shown = done("Show Bar Code");
            feature(DeviceFeature.eShowBarCode, FeatureStatus.Idle, 1000 * Math.Min((int)timeout, 5));
            return shown;
        }

        /// <summary>The device resets: pending reset, then the link drops and comes back.</summary>
        public bool deviceReset()
        {
            if (!connected)
                return false;
            raise(EventType.DEVICE_EVENT, Text(DeviceEventBuilder.GetString(DeviceEvent.PENDING_RESET, "Reset requested")));
            close();
            open();
            raise(EventType.DEVICE_EVENT, Text(DeviceEventBuilder.GetString(DeviceEvent.RESET, "Reset by host")));
            return true;
        }

        public bool showUIPageWithTextLines(byte timeout, string line1, string line2, string line3, string line4, string line5, byte middleButtonText) =>
            done("Show UI Page (text lines)");

        public bool showUIPageWithTextButtons(byte timeout, byte title, byte button1, byte button2, byte button3, byte button4, byte button5, byte button6,
            byte leftButtonText, byte middleButtonText, byte rightButtonText, byte leftButtonColor, byte middleButtonColor, byte rightButtonColor) =>
            done("Show UI Page (text buttons)");

        public bool showUIPageWithAmountButtons(byte timeout, byte title, string amount1, string amount2, string amount3, string amount4, string amount5, string amount6,
            byte leftButtonText, byte middleButtonText, byte rightButtonText, byte leftButtonColor, byte middleButtonColor, byte rightButtonColor) =>
            done("Show UI Page (amount buttons)");

        public bool showUIPageWithImage(byte timeout, byte title, byte rightButtonText, int x, int y, byte[] image) =>
            image?.Length > 0 && done("Show UI Page (image)");

        /// <summary>
        /// Configuration by tag path ("E1.E2.C3" for C3 inside E2 inside E1): the request's items
        /// are answered in the same shape, each primitive item carrying the value stored under
        /// its path (empty when never set).
        /// </summary>
        public byte[] getConfigInfo(byte configType, byte[] data)
        {
            if (!connected)
                return null;
            byte[] reply;
            lock (mLock)
                reply = TLVObject.parse(data).SelectMany(i => answer(i, "").getTLVByteArray()).ToArray();
            log("Get Configuration " + MTParser.getHexString(data));
            done("Get Configuration");
            return reply;
        }

        private TLVObject answer(TLVObject item, string parent)
        {
            string path = parent + item.getTagHexString();
            if (item.isPrimitiveObject())
            {
                mConfig.TryGetValue(path, out byte[] value);
                return new TLVObject(item.getTagHexString(), MTParser.getHexString(value ?? new byte[0]));
            }
            var copy = new TLVObject(item.getTagHexString());
            foreach (TLVObject child in item.getValueTLVObjectList())
                copy.addTLVObject(answer(child, path + "."));
            return copy;
        }

        private void keep(TLVObject item, string parent)
        {
            string path = parent + item.getTagHexString();
            if (item.isPrimitiveObject())
                mConfig[path] = MTParser.getByteArrayFromHexString(item.getValueHexString());
            else
                foreach (TLVObject child in item.getValueTLVObjectList())
                    keep(child, path + ".");
        }

        /// <summary>Stores each primitive item of the data under its tag path; the result follows.</summary>
        public int setConfigInfo(byte configType, byte[] data, IConfigurationCallback callback)
        {
            if (!connected)
                return 1;
            List<TLVObject> items;
            try
            {
                items = TLVObject.parse(data);
            }
            catch (FormatException)
            {
                log("Set Configuration refused: invalid data " + MTParser.getHexString(data), MagTek.LoggerFlags.Error);
                operation(OperationStatus.ERROR, "Set Configuration", "Invalid data");
                Task.Run(() => callback?.OnResult(StatusCode.FAILURE, null));
                return 2;
            }
            lock (mLock)
                foreach (TLVObject item in items)
                    keep(item, "");
            log("Set Configuration " + MTParser.getHexString(data));
            operation(OperationStatus.STARTED, "Set Configuration");
            operation(OperationStatus.END, "Set Configuration");
            Task.Run(() => callback?.OnResult(StatusCode.SUCCESS, data));
            return 0;
        }

        /// <summary>Key information: the KSN the next encryption will use, after the request.</summary>
        public byte[] getKeyInfo(byte keyInfoType, byte[] data)
        {
            if (!connected)
                return null;
            byte[] ksn = nextKSN();
            return new[] { keyInfoType }.Concat(data ?? new byte[0]).Concat(ksn).ToArray();
        }

        public int getFile(byte[] fileID, IConfigurationCallback callback)
        {
            string id = MTParser.getHexString(fileID);
            Task.Run(async () =>
            {
                byte[] file;
                lock (mLock)
                    mFiles.TryGetValue(id, out file);
                if (!connected || file == null)
                {
                    log("Get File " + id + ": no such file", MagTek.LoggerFlags.Error);
                    callback?.OnResult(StatusCode.FAILURE, null);
                    return;
                }
                await progress(callback);
                log("Get File " + id + ": " + file.Length + " bytes");
                callback?.OnResult(StatusCode.SUCCESS, file);
            });
            return 0;
        }

        /// <summary>
        /// Stores the file under its ID. A request sent to the CSR file (04000000: tag 82 the
        /// subject, tag 83 the alternate names "DNS=...,IPA=...") makes the device generate a key
        /// and leave its CSR (PEM) in that file.
        /// </summary>
        public int sendFile(byte[] fileID, byte[] data, IConfigurationCallback callback)
        {
            string id = MTParser.getHexString(fileID);
            if (id == CSR_FILE)
                return store("Generate CSR " + id, () => mFiles[id] = certificateRequest(data), data, callback);
            return store("Send File " + id, () => mFiles[id] = data, data, callback);
        }

        private const string CSR_FILE = "04000000";

        private byte[] certificateRequest(byte[] request)
        {
            List<Dictionary<string, string>> items = MTParser.parseTLV(request);
            string subject = Encoding.ASCII.GetString(MTParser.getTagByteArrayValue(items, "82") ?? new byte[0]);
            string names = Encoding.ASCII.GetString(MTParser.getTagByteArrayValue(items, "83") ?? new byte[0]);
            using ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The key pair is disposed once the request is signed, so no private key stays on the
            // simulated device for a certificate issued against this CSR.
            var csr = new System.Security.Cryptography.X509Certificates.CertificateRequest(subject, key, HashAlgorithmName.SHA256);
            var san = new System.Security.Cryptography.X509Certificates.SubjectAlternativeNameBuilder();
            foreach (string name in names.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = name.Split('=', 2);
                if (kv.Length == 2 && kv[0].Trim() == "DNS")
                    san.AddDnsName(kv[1].Trim());
                else if (kv.Length == 2 && kv[0].Trim() == "IPA" && System.Net.IPAddress.TryParse(kv[1].Trim(), out var ip))
                    san.AddIpAddress(ip);
            }
            csr.CertificateExtensions.Add(san.Build());
            return Encoding.ASCII.GetBytes(csr.CreateSigningRequestPem());
        }

        public int sendSecureFile(byte[] fileID, byte[] data, IConfigurationCallback callback) =>
            store("Send Secure File " + MTParser.getHexString(fileID), () => mFiles[MTParser.getHexString(fileID)] = data, data, callback);

        public int sendImage(byte imageID, byte[] data, IConfigurationCallback callback) => store("Send Image " + imageID, () => mImages[imageID] = data, data, callback);

        public int setDisplayImage(byte imageID)
        {
            bool known;
            lock (mLock)
            {
                known = connected && mImages.ContainsKey(imageID);
                if (known)
                    mConfig["IDLE_IMAGE"] = new[] { imageID };
            }
            return done("Set Display Image " + imageID, known) ? 0 : 1;
        }

        private int store(string operationName, Action keep, byte[] data, IConfigurationCallback callback)
        {
            Task.Run(async () =>
            {
                if (!connected || data == null)
                {
                    log(operationName + ": nothing received", MagTek.LoggerFlags.Error);
                    callback?.OnResult(StatusCode.FAILURE, null);
                    return;
                }
                await progress(callback);
                try
                {
                    lock (mLock)
                        keep();
                }
                catch (Exception ex)
                {
                    log(operationName + " failed: " + ex.Message, MagTek.LoggerFlags.Error);
                    callback?.OnResult(StatusCode.FAILURE, null);
                    return;
                }
                log(operationName + ": " + data.Length + " bytes");
                callback?.OnResult(StatusCode.SUCCESS, null);
            });
            return 0;
        }

        /// <summary>The SDK's log line for an operation the device carried out.</summary>
        private void log(string line, MagTek.LoggerFlags flags = MagTek.LoggerFlags.Info) => MagTek.Logger.Default.Log(flags, Name + ": " + line);

        private static async Task progress(IConfigurationCallback callback)
        {
            for (int p = 0; p <= 100; p += 25)
            {
                callback?.OnProgress(p);
                await Task.Delay(50);
            }
        }
    }
}
