/*
 * Holds error text and two configuration values for derived classes, and calls UnlockBundle on the
 * Chilkat global object each time an instance is built.
 */
namespace MiroRio
{
    public class BaseClass
    {
        private string _lastErrorText = string.Empty;
        public string LastErrorText
        {
            get { return _lastErrorText; }
            set { _lastErrorText = value; }
        }

        /// <summary>
        /// DBOps writes the exception message, or a note about the missing key, here whenever
        /// CleanupDB returns -1.
        /// </summary>
        private string _lastErrorTech = string.Empty;
        public string LastErrorTech
        {
            get { return _lastErrorTech; }
            set { _lastErrorTech = value; }
        }

        private string _TALVONIAAppIniFile = string.Empty;
        public string TALVONIAAppIniFile
        {
            get { return _TALVONIAAppIniFile; }
            set { _TALVONIAAppIniFile = value; }
        }

        private string _NTLDBPassword = string.Empty;
        public string NTLDBPassword
        {
            get { return _NTLDBPassword; }
            set { _NTLDBPassword = value; }
        }

        public BaseClass()
        {
            // Sblocco di Chilkat
            Globals.chilkatGlobal.UnlockBundle("YOUR-CHILKAT-UNLOCK-CODE");
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so the unlock runs before the two values
        /// are stored.
        /// </summary>
        public BaseClass(string TALVONIAAppIniFile, string NTLDBPassword) : this()
        {
            this._TALVONIAAppIniFile = TALVONIAAppIniFile;
            this._NTLDBPassword = NTLDBPassword;
        }
    }
}
