/*
 * Plain data holders with no behaviour of their own. The service uses DynamicText to look up
 * stored message text by its Functions value. User_Master, CustomizedMerchant and
 * TransactionsAdditionalInfo carry user, merchant-customization and transaction-info values.
 */
using System.Collections.Generic;
namespace Models
{
    public class DynamicText
    {
        public decimal ID { get; set; }
		public byte ClientType { get; set; }
		public string Form { get; set; }
		public string Functions { get; set; }
		public string Event { get; set; }
		public string CurrentText { get; set; }
		public byte IsLatin { get; set; }
    }

    public class User_Master
    {
        public string UserID { get; set; }
    public string Model { get; set; }
    public string Token { get; set; }
    public string SysName { get; set; }
    public string Gender { get; set; }
    public byte isLatinText { get; set; }
    }
    public class CustomizedMerchant
    {
        public int MerchantID { get; set; }
        public string ObjectFormat { get; set; }
        /// <summary>
        /// Holds string key/value pairs per merchant and is null until assigned.
        /// </summary>
        public Dictionary<string, string> AmbassadorCustomizations { get; set; }
    }
    public class TransactionsAdditionalInfo
    {

        public long TranSimID { get; set; }
        public string AdditionalInfo { get; set; }
        public int ReceiverID { get; set; }

    }
}
