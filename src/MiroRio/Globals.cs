/*
 * Holds constants and one static Chilkat Global shared process-wide; Utils unlocks that Global
 * with chilkatUnlock and passes TALVONIAEncryptionKey to its AES helpers.
 */
using System.Runtime.InteropServices;

namespace MiroRio {
    [ComVisible(false)]
    public static class Globals {
        public const string chilkatUnlock = "CHILKAT-UNLOCK-CODE-PLACEHOLDER";
        public const string TALVONIAEncryptionKey = "ENCRYPTION-KEY-PLACEHOLDER";
        public const string DBXFILES_SUBPATH = "LINKEDFILES";

        public static Chilkat.Global chilkatGlobal = new Chilkat.Global();
        
    }

}
