/*
 * Data classes for the web service's JSON. ResponseObject is the envelope, holding a code-and-text
 * message and an untyped payload. Other classes hold flags for which web features are enabled, a
 * web check-in with its attached documents, and a dive log record. Only checkin has logic:
 * Validate tests the three fields a check-in cannot be saved without.
 */
using System;

namespace TALVONIADataModel.api
{
    public class ResponseMessage
    {
        /// <summary>
        /// In the ApiServer stub, Code equals the HTTP status: 200, 403 for licence requests, 404
        /// for unknown paths. A check-in list also puts its count in Description after a pipe, as
        /// in OK|checkins=3.
        /// </summary>
        public int Code { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// Envelope of every web service answer; Content holds the payload as the JSON gave it.
    /// </summary>
    public class ResponseObject
    {
        public ResponseMessage Message { get; set; }
        public object Content { get; set; }
    }

    public class ntlappInfoResponse
    {
        public bool WSAPIEnabled { get; set; }
        public bool WebCheckinEnabled { get; set; }
        public bool WebLogbookEnabled { get; set; }
        public string RequestedCommand { get; set; }
    }

    /// <summary>
    /// No member is 0, so a checkindoc whose docType was never set holds a value outside the enum.
    /// </summary>
    public enum CheckinDocType
    {
        ClientPhoto = 1,
        ClientDocFront = 2,
        ClientDocRear = 3
    }

    public class checkindoc
    {
        public string docName { get; set; }
        public CheckinDocType docType { get; set; }
        /// <summary>
        /// The ApiServer stub fills this with the document file's bytes in base64.
        /// </summary>
        public string docData { get; set; }
    }

    public class checkin
    {
        public string sourceID { get; set; }
        public int numDocs { get; set; }

        public string lastName { get; set; }
        public string firstName { get; set; }
        public string sex { get; set; }
        /// <summary>
        /// The dates are nullable, so an absent date stays null instead of DateTime.MinValue;
        /// Validate relies on this for arrivalDt.
        /// </summary>
        public DateTime? dateOfBirth { get; set; }
        public string nationalityCode { get; set; }
        public string language { get; set; }
        public string mobPhone { get; set; }
        public string email { get; set; }
        public string passpNumber { get; set; }
        public string divingInsurance { get; set; }

        public string dcAssociation { get; set; }
        public string dcLevel { get; set; }
        public string dcLevelCode { get; set; }
        public string dcNum { get; set; }
        public int numLogDives { get; set; }
        public DateTime? dateLastDive { get; set; }

        public DateTime? arrivalDt { get; set; }
        public DateTime? departDt { get; set; }
        public string actType { get; set; }
        public string hotel { get; set; }
        public string roomNum { get; set; }
        public string tourOp { get; set; }

        public bool finsNeeded { get; set; }
        public string finsSize { get; set; }
        public bool wslongNeeded { get; set; }
        public string wslongSize { get; set; }
        public bool wsshortNeeded { get; set; }
        public string wsshortSize { get; set; }
        public bool bcdNeeded { get; set; }
        public string bcdSize { get; set; }
        public bool regNeeded { get; set; }
        public bool cpuNeeded { get; set; }
        public bool torchNeeded { get; set; }
        public bool tk15Needed { get; set; }
        public bool ntxNeeded { get; set; }
        public bool hasPrivateEqp { get; set; }

        /// <summary>
        /// A check-in can be saved only with its source ID, the guest's last name and the arrival
        /// date; otherwise the reason is left in Message and false is returned.
        /// </summary>
        public bool Validate(ref string Message)
        {
            // Checks run in order and stop at the first failure, so only one reason is reported:
            // sourceID A7 with an empty lastName and a null arrivalDt sets Message to checkin [A7]
            // without last name. A whitespace-only value passes, since only null or empty is
            // caught. Message is left as it was when true is returned.
            if (String.IsNullOrEmpty(sourceID))
                Message = "checkin without source ID";
            else if (String.IsNullOrEmpty(lastName))
                Message = "checkin [" + sourceID + "] without last name";
            else if (arrivalDt == null)
                Message = "checkin [" + sourceID + "] without arrival date";
            else
                return true;

            return false;
        }
    }

    public class divelog
    {
        public int ID { get; set; }
        public int IDDive { get; set; }
        public DateTime dtCkin { get; set; }
        public DateTime dtCkout { get; set; }
        public DateTime dt { get; set; }
        public int nDive { get; set; }
        public string site { get; set; }
        public string guide { get; set; }
        public string course { get; set; }
        public decimal profmax { get; set; }
        public int bot { get; set; }
        public int air { get; set; }
        public string webPassword { get; set; }
        public string guestName { get; set; }
        public string guestSrcID { get; set; }
        public string diveBase { get; set; }
        public DateTime TS { get; set; }
    }
}
