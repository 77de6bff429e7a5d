/*
 * Declares the fields that the rest of this partial MainWindow class shares: the current device
 * and device list, transaction and operation status flags, tag lists, PIN entry defaults, NFC read
 * and write progress with its key material, and file transfer state. Only the fields given
 * initializers here start with values; the lists and byte arrays stay null until other members
 * assign them.
 */
using Excel2TLVAPI.Common;
using Excel2TLVAPI.Interface;
using Microsoft.Win32;
using MTUSDKDemo;
using MTUSDKNET;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Xceed.Wpf.Toolkit;

namespace DynaFlexUtility
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, IEventSubscriber, IConfigurationCallback, IFallbackAdapter
    {
        protected string _SelectedTransactionType;
        protected bool mIsTransactionFinished;
        public List<string> mLogModeList;
        protected bool mIsCompletedWithSignature;
        public bool mIsLCD;
        protected FallbackManager mFallbackManager;
        private IDevice mDevice;
        private List<IDevice> mDeviceList;
        protected bool mIsShowResponse;
        protected StatusCode mSendFileStatus;
        protected bool mGotSendFileStatus;
        protected bool mOperationStatus;
        public bool mIsConnected;
        protected OperationStatus mOperationStat;
        public IEnumerable<TagItem> Tags;
        public List<TagItem> mARQCTags;
        public List<TagItem> mBatchTags;

        private DynaFlexHWConfig mHWConfig;
        protected bool mIsResetting;
        protected List<DynaFlexConfigItem> mSettingItemsList;

        protected bool mIsDeviceInserted;
        protected FeatureStatus mFeatureStatus;
        private StatusCode mOnResultStatus;
        protected PANRequest mPANRequest;
        /// <summary>
        /// Starts as Fail, so PIN approval reads as failed until something assigns another value.
        /// </summary>
        public PIN_APPROVAL mPIN_Approval = PIN_APPROVAL.Fail;
        /// <summary>
        /// PIN entry starts as masked digits and the block format as ECB, both held as bytes cast
        /// from their enums, so other code reads them as raw option values.
        /// </summary>
        public byte mPIN_EntryOption = (byte)PIN_ENTRY_OPTIONS.DIGITS_MASKED;
        public byte mPIN_BlockFormat = (byte)PIN_BLOCK_FORMAT.ECB;
        /// <summary>
        /// With NFC_Write true and NFC_Append false, NFC work defaults to writing rather than
        /// appending until something changes these flags.
        /// </summary>
        public Boolean NFC_Write = true;
        public Boolean NFC_Append = false;

        /// <summary>
        /// Both NFC trackers start at NONE, so no card state or card type is assumed before other
        /// code sets them.
        /// </summary>
        private NFCState mNFCState = NFCState.NONE;
        private NFCState mNFCCardType = NFCState.NONE;

        private List<MTNdefRecord> mNDEFRecords;
        private byte[] mNDEFBytes;
        private int mNDEFBlock;
        private int mReadSector;
        private int mWriteSector;
        protected byte[] mENCKey;
        protected byte[] mMACKey;
        protected byte[] mRandB;
        protected byte[] mTI;
        private List<string> mClassicNFCData;
        /// <summary>
        /// Keys A and B hold the same twelve-hex-digit value, which is six bytes once converted
        /// from hex.
        /// </summary>
        private const string CLASSIC_KEY_A = "FFFFFFFFFFFF";
        private const string CLASSIC_KEY_B = "FFFFFFFFFFFF";

        /// <summary>
        /// Code that awaits this source's Task waits asynchronously until some member sets its
        /// result; the field is null until a source is created.
        /// </summary>
        private TaskCompletionSource<bool> mWaitForNFCReadComplete;

        protected bool mIsTaxAsSurcharge;

        private bool _NFC_WAIT_USER_SELECTION;

        protected FileTransferMode mFileTransferMode;
        protected byte[] mGetFileData;
        protected bool mIsTLS;
    }
}
