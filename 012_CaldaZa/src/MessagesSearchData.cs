/*
 * Holds named sets of IMAP search criteria for finding order notification mails. Each derived
 * class fills sName and the parameters array in its constructor, so callers can take any
 * CMessagesSearchData and pass its criteria to a Rebex IMAP search. The date-based sets restrict
 * arrival to the span from a given start time up to one day after the moment the object is built.
 */
namespace CaldaZa
{
    using System;
    using Rebex.Net;
    using Rebex.Mail;
    using System.Net.Mail;

    /// <summary>
    /// Base holder with no behaviour of its own. Its fields stay null until a derived constructor
    /// assigns them.
    /// </summary>
    public class CMessagesSearchData
    {
        /// <summary>
        /// Label for the criteria set. CSearchDataByRef never sets it, so it stays null there.
        /// </summary>
        public string sName;
        /// <summary>
        /// Rebex IMAP search criteria that the derived constructors build. Most sets combine a
        /// sender filter, a subject filter and an arrival window.
        /// </summary>
        public ImapSearchParameter[] parameters; 

        public CMessagesSearchData()
        {
        }
    }

    public class CPayProMessagesSearchData : CMessagesSearchData
    {
        public CPayProMessagesSearchData(DateTime tSince)
        {
            sName = "PayPro";

            // The arrival window starts at tSince and ends one day after now, so mail that arrives
            // later today still falls inside it.
            parameters = new ImapSearchParameter[]
            {
                ImapSearchParameter.From("paypro"), ImapSearchParameter.Subject("PayPro Order Notification"),
                ImapSearchParameter.Arrived(tSince, DateTime.Now.AddDays(1))
            };
        }

    }

    public class CShareItMessagesSearchData : CMessagesSearchData
    {
        public CShareItMessagesSearchData(DateTime tSince)
        {
            sName = "ShareIt";

            parameters = new ImapSearchParameter[]
            {
                ImapSearchParameter.From("shareit"), ImapSearchParameter.Subject("Order No."),
                ImapSearchParameter.Arrived(tSince, DateTime.Now.AddDays(1))
            };
        }
    }

    /// <summary>
    /// Unlike the other vendor sets, this one has no subject filter, so any mail from the matching
    /// sender in the date window qualifies.
    /// </summary>
    public class CAllSoftMessagesSearchData : CMessagesSearchData
    {
        public CAllSoftMessagesSearchData(DateTime tSince)
        {
            sName = "AllSoft";

            parameters = new ImapSearchParameter[]
            {
                ImapSearchParameter.From("allsoft"),
                ImapSearchParameter.Arrived(tSince, DateTime.Now.AddDays(1))
            };
        }
    }

    /// <summary>
    /// Searches only by text in the message body, with no sender or date limits, and sets no name.
    /// </summary>
    public class CSearchDataByRef : CMessagesSearchData
    {
        public CSearchDataByRef(string sRef )
        {
            parameters = new ImapSearchParameter[]
            {
                ImapSearchParameter.Body(sRef)
            };
        }
    }

    public class CMyCommerceMessagesSearchData : CMessagesSearchData
    {
        public CMyCommerceMessagesSearchData(DateTime tSince)
        {
            sName = "MyCommerce";

            parameters = new ImapSearchParameter[]
            {
                ImapSearchParameter.From("MyCommerce"), ImapSearchParameter.Subject("Order No."),
                ImapSearchParameter.Arrived(tSince, DateTime.Now.AddDays(1))
            };
        }
    }
}
