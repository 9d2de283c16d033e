using System;
using System.Collections.Generic;
using System.Net;

namespace ZenvoRio
{
    /// <summary>
    /// Credentials are static and shared process-wide. Login must run before any CALL.
    /// </summary>
    public static class API
    {
        public static string Email;
        /// <summary>
        /// Holds the encrypted form set by Login. CALL decrypts it on every request.
        /// </summary>
        public static string Password;
        public static string LoginStatus;

        public class Result
        {
            public int code;
            public string result;
            public string method;
            public Result()
            {

            }
            public override string ToString()
            {
                // Code 1 means success. Any other code returns the text prefixed with "ERR: ".
                if (code == 1) return result;
                else return "ERR: " + result;

            }
        }


        /// <summary>
        /// Throws ApplicationException when Email is null or empty, before any network traffic.
        /// </summary>
        public static Result CALL(string method, params KeyValuePair<string, string>[] values)
        {
            // *Don't call this method directly. Call other subs/functions if you need a specific call (i.e. produce a converted DOC file)
            // Method:  This is the name of the app function called (per the PHP pass thru for the app)
            // Values:  a bunch of key + value pairs as per the fancier code below

            // Multiple parameters are accepted
            if (Email == null || Email == "") throw new ApplicationException("Login credentials not provided");

            Dictionary<string, string> passthru = new Dictionary<string, string>
            {
                { "email", Email},
                { "password", Encryption.AESThenHMAC.SimpleDecryptWithPassword(Password, "CHANGE_ME_ENCRYPTION_PASSWORD") },
                { "method", method }
            };

            // Fancy example much like the API one but specified by the system.net namespace which tends to have full documenation: https://msdn.microsoft.com/en-us/library/system.net.webclient(v=vs.110).aspx 
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string JsonResult = "";
            var uriString = Properties.Settings.Default.ApiUrl;
            using (WebClient wb = new WebClient())
            {
                System.Diagnostics.Debug.WriteLine("Posting to " + uriString);
                var pars = new System.Collections.Specialized.NameValueCollection();
                foreach (var p in passthru)
                {
                    pars.Add(p.Key, p.Value);
                }
                // Values are added after the credentials, so a duplicate key adds a second value
                // under the same name rather than replacing it.
                foreach (var p in values)
                {
                    pars.Add(p.Key, p.Value);
                }
                var response = wb.UploadValues(uriString, pars);
                JsonResult = System.Text.Encoding.UTF8.GetString(response);
            }

            return Newtonsoft.Json.JsonConvert.DeserializeObject<Result>(JsonResult);
        }

        public static string GetCouponCount()
        {
            // A failure comes back as "ERR: " text rather than an exception.
            Result R = CALL("coupon.count");
            return R.ToString();
        }

        public static bool Login(string email, string password)
        {
            Email = email;
            // Email and Password are stored before the call and stay set even when the login
            // fails.
            Password = Encryption.AESThenHMAC.SimpleEncryptWithPassword(password, "CHANGE_ME_ENCRYPTION_PASSWORD");

            Result R = CALL("try.login");
            // LoginStatus changes only on success. A failed attempt keeps the earlier value.
            if (R.code == 1)
            {
                LoginStatus = R.result;
                return true;
            }
            else return false;
        }
        
    }
}
