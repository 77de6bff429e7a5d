using MTUSDKNET;

namespace DynaFlexUtility
{
    /// <summary>
    /// Hands the fallback outcomes of a transaction (use the chip reader, use the stripe, try
    /// again, signature requested) to the adapter that restarts or completes it.
    /// </summary>
    public class FallbackManager
    {
        private readonly IFallbackAdapter mAdapter;
        private readonly ITransaction mTransaction;

        public FallbackManager(IFallbackAdapter adapter, ITransaction transaction)
        {
            mAdapter = adapter;
            mTransaction = transaction;
        }

        /// <summary>True when the status was a fallback outcome and went to the adapter.</summary>
        public bool processTransactionStatus(TransactionStatus status)
        {
            switch (status)
            {
                case TransactionStatus.UseChipReader:
                    mAdapter.OnUseChipReader();
                    return true;
                case TransactionStatus.UseMSR:
                    if (!mTransaction.PaymentMethods.Contains(PaymentMethod.MSR))
                        return false;
                    mAdapter.OnUseMSR();
                    return true;
                case TransactionStatus.TryAgain:
                    mAdapter.OnTryAgain();
                    return true;
                case TransactionStatus.SignatureRequested:
                    mAdapter.OnSignatureCaptureRequested();
                    return true;
                default:
                    return false;
            }
        }
    }
}
