/*
 * Names integer result codes as public constants; the class is visible to COM and cannot be
 * instantiated, so it serves only as a holder of these values.
 */
using System.Runtime.InteropServices;

namespace melnoLia.Client
{
    [ComVisible(true)]
    public sealed class ResultCodeConstants
    {
        /// <summary>
        /// Zero means success. The codes are not contiguous: 2 and 17 are absent, 100 and 101 sit
        /// apart from the rest, and 255 is the general error.
        /// </summary>
        public const int Successful = 0;
        public const int TimeoutWaitingForResponse = 1;
        public const int HotCard = 3;
        public const int Denied = 4;
        public const int PleaseCall = 5;
        public const int CardAddressFailure = 6;
        public const int CardSecurityCodeFailure = 7;
        public const int CardTypeNotAccepted = 8;
        public const int UnableToProcessTheTransaction = 9;
        public const int CardBlocked = 10;
        public const int InvalidAmount = 11;
        public const int InvalidBudgetPeriod = 12;
        public const int VoidUnsuccessful = 13;
        public const int InvalidCardNumber = 14;
        public const int InvalidTrack2 = 15;
        public const int InvalidExpiryDateOrCardPeriod = 16;
        public const int InvalidAuthorisationCode = 18;
        public const int IncorrectPIN = 19;
        public const int DevicePINKeyExpired = 20;
        public const int ApprovedButCashDeniedWarning = 21;
        public const int RequestedFileNotAvailableForDownload = 100;
        public const int FileHasAlreadyBeenUploaded = 101;
        public const int GeneralError = 255;

        /// <summary>
        /// The private constructor blocks instances, and the const members are reached through the
        /// type name.
        /// </summary>
        private ResultCodeConstants()
        {
        }
    }
}
