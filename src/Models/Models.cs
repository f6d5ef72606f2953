/*
 * Defines the request, response and status models exchanged with the card-payment service, plus
 * two helpers. ModelsToDicts uses reflection to flatten a model, or a list of models, into
 * form-style key/value pairs. Each property is keyed by its DisplayName or its lowercased name.
 * OrderPaymentStatus builds an order reference from the order id, a postfix and an optional mask
 * filled with parts of the order's UTC creation date. PaymentApiStatus and PaymentLinkApiStatus
 * pair a parsed result with the raw HTTP response, body and error, so a caller can inspect a
 * failed call.
 */
using Nop.Plugin.Payments.QuickPayV10;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Reflection;

namespace Nop.Plugin.Payments.QuickPayV10.Models
{
    public record CreatePaymentRequestParams
    {
        /// <summary>
        /// Only currency and order id are required at construction. Every other field stays null
        /// unless set, and the record's generated equality compares all of them.
        /// </summary>
        public CreatePaymentRequestParams(string currency, string order_id)
        {
            this.currency = currency;
            this.order_id = order_id;
        }

        public string currency{ get; set; }
        public string order_id { get; set; }
        public QPAddress invoice_address { get; set; }
        public QPAddress shipping_address { get; set; }
        public int? branding_id { get; set; }
        public QPBasket[] basket{ get; set; }
        public QPShipping shipping{ get; set; }
        public QPShopSystem shopsystem{ get; set; }
        public object variables{ get; set; }
        public string text_on_statement{ get; set; }
       
    }

    /// <summary>
    /// Properties are read from typeof(T), not from the runtime type of the object passed in, so
    /// members added only by a subclass are never emitted.
    /// </summary>
    public class ModelsToDicts<T>
    {
        /// <summary>
        /// Builds one flat dictionary from the public properties of a single model, optionally
        /// nesting every key under keyPrefix.
        /// </summary>
        public Dictionary<string, string> GetDicts(T model, string keyPrefix = null)
        {
            PropertyInfo[] props = (typeof(T)).GetProperties();
            Dictionary<string, string> dictionary = new Dictionary<string, string>();

            foreach (PropertyInfo prop in props)
            {
                DisplayNameAttribute attr = prop.GetCustomAttribute<DisplayNameAttribute>();
                // A property named Name with no attribute gives the key "name"; with
                // [DisplayName("x")] it gives "x". Two properties that map to the same key make
                // Dictionary.Add throw ArgumentException.
                string key = attr != null ? attr.DisplayName : prop.Name.ToLower();

                if (keyPrefix == null)
                {
                    // Every property value must be non-null, because ToString is called on it
                    // directly.
                    dictionary.Add(key, prop.GetValue(model, null).ToString());
                }
                else
                {
                    // With prefix "shipping", the property Amount becomes the key
                    // "shipping[amount]".
                    dictionary.Add(string.Format("{0}[{1}]", keyPrefix, key), prop.GetValue(model, null).ToString());
                }
            }
            return dictionary;
        }

        /// <summary>
        /// Returns one dictionary per list item, each holding that item's properties under an
        /// index, in the form used for array fields such as basket lines.
        /// </summary>
        public List<Dictionary<string, string>> GetDictList(List<T> model,string keyPrefix = null)
        {
            PropertyInfo[] props = (typeof(T)).GetProperties();
            List<Dictionary<string, string>> dictionary = new List<Dictionary<string, string>>();

            // Indexes start at 1, so the first item's keys read "[1][...]" or "prefix[1][...]".
            int i = 1;
            foreach (var item in model)
            {
                Dictionary<string, string> d = new Dictionary<string, string>();
                foreach (PropertyInfo prop in props)
                {
                    DisplayNameAttribute attr = prop.GetCustomAttribute<DisplayNameAttribute>();
                    string key = attr != null ? attr.DisplayName : prop.Name.ToLower();

                    if (keyPrefix == null)
                    {
                        // Without a prefix the key is only the bracketed index and name, such as
                        // "[1][qty]". Values are used as formatted and are not comma-replaced.
                        d.Add(string.Format("[{0}][{1}]", i, key), prop.GetValue(item, null).ToString());
                    }
                    else
                    {
                        // Only in the prefixed branch is every comma in the value turned into a
                        // dot. A vat_rate formatted as "0,25" under a comma-decimal culture
                        // becomes "0.25", and commas inside text such as item names are changed
                        // too.
                        d.Add(string.Format("{0}[{1}][{2}]", keyPrefix, i, key), prop.GetValue(item, null).ToString().Replace(",", "."));
                    }
                }
                i++;
                dictionary.Add(d);
            }
            return dictionary;
        }
    }
    /// <summary>
    /// Ties an order id and its payment status to the reference string sent to the payment service.
    /// </summary>
    public class OrderPaymentStatus
    {
        public int OrderId { get; set; }

        /// <summary>
        /// Values above 1 are appended to the reference; 0 and 1 leave it bare.
        /// </summary>
        public int OrderIdPostFix { get; set; }

        public QPPaymentStatus PaymentStatus { get; set; }

        /// <summary>
        /// Order, the mask and OrderIdTag are left out of JSON. A deserialized instance therefore
        /// has a null Order and a null mask, and yields the unmasked reference.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore()]
        public Nop.Core.Domain.Orders.Order Order { get; set; }
        [Newtonsoft.Json.JsonIgnore()]
        public string CustomOrderNumberMask { get; set; }

        [Newtonsoft.Json.JsonIgnore()]
        public string OrderIdTag
        {
            // Recomputed on every read, so changing OrderId, the postfix, the mask or Order
            // changes the tag at once.
            get
            {
                return GenerateOrderCustomNumber();
            }
        }
        private string GenerateOrderCustomNumber()
        {
            // OrderId 42 with postfix 2 gives "000042-2"; with postfix 1 it gives "000042". Ids
            // longer than six digits are not truncated.
            string orderNumber = OrderIdPostFix > 1 ? $"{OrderId:D6}-{OrderIdPostFix}" : $"{OrderId:D6}";
            // A null or empty mask returns the padded number as it is, and Order is never touched.
            if (string.IsNullOrEmpty(CustomOrderNumberMask))
                return orderNumber;

            // Order must be set whenever a mask is given, because its creation date is read for
            // every placeholder. Date parts come from the UTC timestamp. For example, the mask
            // "WEB-{ID}" with id 42 yields "WEB-000042", and Trim drops any whitespace the mask
            // leaves at either end.
            return CustomOrderNumberMask
                .Replace("{ID}", orderNumber)
                .Replace("{YYYY}", Order.CreatedOnUtc.ToString("yyyy"))
                .Replace("{YY}", Order.CreatedOnUtc.ToString("yy"))
                .Replace("{MM}", Order.CreatedOnUtc.ToString("MM"))
                .Replace("{DD}", Order.CreatedOnUtc.ToString("dd"))
                .Trim();
        }
    }
    /// <summary>
    /// Holds the outcome of a payment API call. Payment is the parsed body, while HttpResponse and
    /// RawContent keep the raw reply alongside ErrorMessage.
    /// </summary>
    public class PaymentApiStatus
    {
        public QPPayment Payment { get; set; }

        public HttpResponseMessage HttpResponse { get; set; }

        public string RawContent { get; set; }

        public QPErrorMessage ErrorMessage { get; set; }
    }
    public class PaymentInfoModel 
	{
        public PaymentInfoModel()
        {
        }
    }
    /// <summary>
    /// Same shape as PaymentApiStatus, but for a call that returns a payment link URL.
    /// </summary>
    public class PaymentLinkApiStatus
    {
        public QPPaymentLinkUrl Url { get; set; }

        public HttpResponseMessage HttpResponse { get; set; }

        public string RawContent { get; set; }

        public QPErrorMessage ErrorMessage { get; set; }
    }
    [Newtonsoft.Json.JsonObject("shopsystem")]
    public class QPAddress
    {
        public string name { get; set; }
        public string attention { get; set; }
        public string street { get; set; }
        public string house_number { get; set; }
        public string house_extension { get; set; }
        public string zip_code { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string country_code { get; set; }
        public string vat_no { get; set; }
        public string phone_number { get; set; }
        public string mobile_number { get; set; }
        public string email { get; set; }
    }
    /// <summary>
    /// vat_rate is a decimal, so it is the basket field most affected by the comma-to-dot
    /// replacement when lines are flattened with a prefix.
    /// </summary>
    public class QPBasket
    {
        public int qty { get; set; }
        public string item_no { get; set; }
        public string item_name { get; set; }
        public int item_price { get; set; }
        public decimal vat_rate { get; set; }
    }
    /// <summary>
    /// Declared as a record, so two error messages with the same field references compare equal.
    /// The errors field is an untyped object and keeps whatever structure was deserialized into it.
    /// </summary>
    public record QPErrorMessage
    {
        public string message { get; set; }
        public string error_Code { get; set; }

        public object errors { get; set; }
    }
    public class QPMetadata
    {
        public string Type { get; set; }//type

        public string Origin { get; set; }//origin

        public string Brand { get; set; }//brand

        public string Bin { get; set; }//bin

        public bool? Corporate { get; set; }//corporate

        public string Last4 { get; set; }//last4

        public int? Exp_month { get; set; }//exp_month

        public int? Exp_year { get; set; }//exp_year

        public string Country { get; set; }//country

        public bool? Is_3d_secure { get; set; }//is_3d_secure

        public string Issued_to { get; set; }//issued_to

        public string Hash { get; set; }//hash

        public string Number { get; set; }//number

        public string Customer_ip { get; set; }//customer_ip

        public string Customer_country { get; set; }//customer_country

        public bool Fraud_suspected { get; set; }//fraud_suspected

        public string[] Fraud_remarks { get; set; }//fraud_remarks

        // reporting of fraud (you cannot use metadata.fraud_suspected == true to check if a 
        // transaction has been reported because you may susbsequently unreport the transaction
        public bool fraud_reported { get; set; }

        public string fraud_report_description { get; set; }

        public DateTime? fraud_reported_at { get; set; }
        // danish personal identity number
        public string Nin_number { get; set; }
        // Icelandic end Norwegian end Swedish personal identity number
        public string Nin_country_code { get; set; }
        public string Nin_gender { get; set; }
        public string shopsystem_name { get; set; }
        public string shopsystem_version { get; set; }
    }
    public class QPOperations
    {
        public int Id { get; set; }

        public string Type { get; set; }

        public int? Amount { get; set; }

        public bool Pending { get; set; }

        public string qp_status_code { get; set; }

        public string qp_status_msg { get; set; }

        public string aq_status_code { get; set; }

        public string aq_status_msg { get; set; }

        public Dictionary<string, string> Data { get; set; }

        public string Callback_url { get; set; }

        public bool? Callback_success { get; set; }

        public string Callback_response_code { get; set; }

        public decimal? Callback_duration { get; set; }

        public string Acquirer { get; set; }

        public DateTime? Callback_at { get; set; }

        public DateTime Created_at { get; set; }
    }
    /// <summary>
    /// The payment resource as returned by the service. Nested link, basket, shipping, metadata and
    /// operation objects reuse the model classes above.
    /// </summary>
    public class QPPayment : IQpPaymentResource
    {
        public int Id { get; set; }

        public int Merchant_Id { get; set; }

        public string Order_Id { get; set; }

        public bool Accepted { get; set; }

        public string Type { get; set; }

        public string Text_On_Statement { get; set; }

        public int? Branding_Id { get; set; }

        public string Currency { get; set; }

        public string State { get; set; }

        public bool Test_Mode { get; set; }

        public string Acquirer { get; set; }

        public string Facilitator { get; set; }

        /// <summary>
        /// Timestamp, 24 hour format YYYY-MM-DDTHH:MM:SSZ Fixed length of 20 chars
        /// </summary>
        public DateTime? Created_At { get; set; }

        /// <summary>
        /// Timestamp, 24 hour format YYYY-MM-DDTHH:MM:SSZ Fixed length of 20 chars
        /// </summary>
        public DateTime? updated_at { get; set; }

        /// <summary>
        /// Timestamp, 24 hour format YYYY-MM-DDTHH:MM:SSZ Fixed length of 20 chars
        /// </summary>
        public DateTime? retented_at { get; set; }

        public int Balance { get; set; }

        public int? Fee { get; set; }

        /// <summary>
        /// Timestamp, 24 hour format YYYY-MM-DDTHH:MM:SSZ Fixed length of 20 chars
        /// </summary>
        public DateTime? deadline_at { get; set; }

        public Dictionary<string, string> Variables { get; set; }

        public QPPaymentLink Link { get; set; }

        public QPBasket[] Basket { get; set; }

        public QPShipping Shipping { get; set; }

        public QPMetadata Metadata { get; set; }

        public QPOperations[] Operations { get; set; }

        /// <summary>
        /// Gets the payment fee.
        /// </summary>
        /// <value>
        /// The payment fee.
        /// </value>
        public decimal PaymentFee
        {
            get
            {
                // Fee is held as an integer in hundredths. A Fee of 250 yields 2.50M, while a
                // null, zero or negative Fee yields zero.
                if (Fee.HasValue && Fee.Value > 0)
                    return Fee.Value / 100M;

                return decimal.Zero;
            }
        }
    }

    public class QPPaymentLink
    {
        public string Url { get; set; }

        public int Agreement_id { get; set; }

        public string Language { get; set; }

        public int Amount { get; set; }

        public string Continue_url { get; set; }

        public string Cancel_url { get; set; }

        public string Callback_url { get; set; }

        public string Payment_methods { get; set; }

        public bool? Auto_fee { get; set; }

        public bool? Auto_capture { get; set; }

        public int? Branding_id { get; set; }

        public string Google_analytics_client_id { get; set; }

        public string Google_analytics_tracking_id { get; set; }

        public string Version { get; set; }

        public string Acquirer { get; set; }

        public string Deadline { get; set; }

        public bool? Framed { get; set; }

        public string Customer_email { get; set; }
    }
    /// <summary>
    /// Body for creating or updating a payment link. Here deadline is an int, while
    /// QPPaymentLink.Deadline on the returned link is a string.
    /// </summary>
    public class QPPaymentLinkRequest
    {
        public int id { get; set; }

        public int amount { get; set; }

        public int agreement_id { get; set; }

        public string language { get; set; }

        public string continue_url { get; set; }

        public string cancel_url { get; set; }

        public string callback_url { get; set; }

        public string payment_methods { get; set; }

        public bool? auto_fee { get; set; }

        public bool? auto_capture { get; set; }

        public int? branding_id { get; set; }

        public string google_analytics_client_id { get; set; }

        public string google_analytics_tracking_id { get; set; }

        public string acquirer { get; set; }

        public int deadline { get; set; }

        public bool? framed { get; set; }

        public string customer_email { get; set; }
    }
    public class QPPaymentLinkUrl
    {
        public string Url { get; set; }
    }
    public class QPPrivateKey
    {
        public string Private_key { get; set; }
    }
    /// <summary>
    /// Amount is an int and Vat_rate a decimal, matching the basket line types.
    /// </summary>
    public class QPShipping
    {
        public string Method { get; set; }

        public string Company { get; set; }

        public int Amount { get; set; }

        public decimal Vat_rate { get; set; }

        public string Tracking_number { get; set; }

        public string Tracking_url { get; set; }
    }
    /// <summary>
    /// Carries the shop platform's name and version, and is assigned to
    /// CreatePaymentRequestParams.shopsystem.
    /// </summary>
    [Newtonsoft.Json.JsonObject("shopsystem")]
    public class QPShopSystem
    {
        public string name { get; set; }

        public string version { get; set; }
    }
}
