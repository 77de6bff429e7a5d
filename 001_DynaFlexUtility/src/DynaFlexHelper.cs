/*
 * Moves certificate data between the host, the device's files and the host's certificate stores.
 * For each call, CertificateWrapper starts one device file transfer, passes a new FileResult as
 * the callback, and blocks the calling thread until a result arrives or the timeout passes; it
 * then turns the outcome into 0 or 1. CertificateStoreMgr loads a certificate file and adds it to
 * a current-user store. It returns a RETURNCODE value and a text that says what happened.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Excel2TLVAPI.Common;
using MTUSDKNET;

namespace DynaFlexUtility.DynaFlexHelper
{
    /// <summary>
    /// Certificate onboarding through the device's files: a CSR request (tags 82 subject and 83
    /// alternate names) is sent to the CSR file, the CSR the device made is read back from it,
    /// and certificates go to their own file IDs (the CertificateType values).
    /// </summary>
    internal class CertificateWrapper
    {
        /// <summary>
        /// Each transfer gets the full 30 seconds of its own; a result that arrives later is not
        /// seen by the caller.
        /// </summary>
        private const int RESULT_TIMEOUT_MS = 30000;
        private readonly IDevice mDevice;
        /// <summary>
        /// Holds the hex of the last CSR request that GenerateCSR built, even when sending it
        /// failed.
        /// </summary>
        public string mGenerateCSRData;

        public CertificateWrapper(IDevice device)
        {
            mDevice = device;
        }

        /// <summary>Waits for the result of one file transfer.</summary>
        private class FileResult : IConfigurationCallback
        {
            public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
            /// <summary>
            /// Starts as SC_TIMEOUT and changes only when OnResult runs, so a result that never
            /// came still reads as a timeout.
            /// </summary>
            public StatusCode Status = StatusCode.SC_TIMEOUT;
            public byte[] Data;
            public int Progress;

            /// <summary>
            /// Progress is only stored; nothing in these classes reads it.
            /// </summary>
            public void OnProgress(int progress) => Progress = progress;

            public void OnResult(StatusCode status, byte[] data)
            {
                Status = status;
                Data = data;
                // Status and Data are written before the event is set, so a thread that Wait
                // releases reads the values of this result.
                Done.Set();
            }

            /// <summary>
            /// Any request from the device for a MAC is refused with NOT_SUPPORTED.
            /// </summary>
            public IResult OnCalculateMAC(byte macType, byte[] data) => new Result(StatusCode.NOT_SUPPORTED);

            /// <summary>
            /// True only when a result came within the timeout and that result was SUCCESS; any
            /// other status counts as a failure.
            /// </summary>
            public bool Wait() => Done.Wait(RESULT_TIMEOUT_MS) && Status == StatusCode.SUCCESS;
        }

        private static byte[] fileID(CertificateType type)
        {
            // The file ID is the enum value written big-endian: a value of 0x01020304 becomes the
            // bytes 01 02 03 04.
            uint id = (uint)type;
            return new[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id };
        }

        private IDeviceConfiguration configuration()
        {
            // With no device, or a device that gives no configuration, the call throws instead of
            // sending.
            return mDevice?.getDeviceConfiguration() ?? throw new InvalidOperationException("No device.");
        }

        /// <summary>Asks the device for a CSR; 0 when the device took the request.</summary>
        public int GenerateCSR(string subject, string alternateNames)
        {
            // The subject goes in tag 82 and the alternate names in tag 83, each as the hex of its
            // ASCII text; the request is stored in mGenerateCSRData before it is sent.
            mGenerateCSRData = TLV.buildTagString("82", utils.ASCIIStringToHex(subject)) + TLV.buildTagString("83", utils.ASCIIStringToHex(alternateNames));
            var result = new FileResult();
            configuration().sendFile(fileID(CertificateType.CertificateSigningRequest), utils.HexStringToByteArray(mGenerateCSRData), result);
            return result.Wait() ? 0 : 1;
        }

        /// <summary>The CSR the device made (PEM text, as hex); 0 on success.</summary>
        public int RetrieveCSR(out string csr)
        {
            var result = new FileResult();
            configuration().getFile(fileID(CertificateType.CertificateSigningRequest), result);
            // An empty or missing reply counts as a failure even when the status was SUCCESS, and
            // csr is then "".
            bool ok = result.Wait() && result.Data != null && result.Data.Length > 0;
            csr = ok ? utils.ByteArrayToHexString(result.Data) : "";
            return ok ? 0 : 1;
        }

        /// <summary>Sends the certificate file to the device; data is what was sent, as hex.</summary>
        public int SendCert(CertificateType type, string path, out string data)
        {
            // Errors reading the file are not caught here, so a missing path throws to the caller
            // instead of returning 1.
            byte[] cert = File.ReadAllBytes(path);
            data = utils.ByteArrayToHexString(cert);
            var result = new FileResult();
            configuration().sendFile(fileID(type), cert, result);
            return result.Wait() ? 0 : 1;
        }
    }

    /// <summary>Imports certificates into the current user's certificate stores.</summary>
    public class CertificateStoreMgr
    {
        public enum RETURNCODE
        {
            SUCCESS = 0,
            FILE_NOT_FOUND = 1,
            INVALID_CERTIFICATE = 2,
            STORE_ERROR = 3
        }

        public int ImportRootCACertificate(string path, out string description)
        {
            // The root and intermediate imports pass a null password, which selects the plain
            // certificate load below.
            return import(path, null, StoreName.Root, out description);
        }

        public int ImportIntermediateCACertificate(string path, out string description)
        {
            return import(path, null, StoreName.CertificateAuthority, out description);
        }

        /// <summary>A PKCS12 file with its private key, into the personal store.</summary>
        public int ImportClientCertificate(string path, string password, out string description)
        {
            return import(path, password, StoreName.My, out description);
        }

        private static int import(string path, string password, StoreName storeName, out string description)
        {
            if (!File.Exists(path))
            {
                description = "File not found: " + path;
                return (int)RETURNCODE.FILE_NOT_FOUND;
            }
            X509Certificate2 cert;
            try
            {
                // With a password, the file is read as PKCS12; UserKeySet with PersistKeySet keeps
                // its private key in the current user's key store after the process ends.
                cert = password == null
                    ? X509CertificateLoader.LoadCertificateFromFile(path)
                    : X509CertificateLoader.LoadPkcs12FromFile(path, password, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            }
            catch (CryptographicException ex)
            {
                description = "Invalid certificate: " + ex.Message;
                return (int)RETURNCODE.INVALID_CERTIFICATE;
            }
            try
            {
                // The using block closes the store once the certificate has been added.
                using (X509Store store = new X509Store(storeName, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                }
                description = "Imported " + cert.Subject;
                return (int)RETURNCODE.SUCCESS;
            }
            catch (CryptographicException ex)
            {
                // Only CryptographicException becomes STORE_ERROR here; any other exception from
                // opening the store or adding the certificate reaches the caller.
                description = "Certificate store error: " + ex.Message;
                return (int)RETURNCODE.STORE_ERROR;
            }
        }
    }
}
