/*
 * Gets an admin access token, reusing a stored one when found and otherwise requesting one with
 * client credentials and saving the reply. getAdminToken first calls getUserToken with a fixed
 * user id and the scope as token type. On a miss it posts to the tenant token endpoint with a
 * Basic-style authorization header, and saveUserToken writes the returned fields through a stored
 * procedure. Both storage methods open their own DataManager on the same connection name.
 */
using App.Strings;
using OBRIVIA.Data;
using OBRIVIA.Exceptions;
using OBRIVIA.Localization;
using OBRIVIA.Utilities.General;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Net.Security;
using System.Text;

namespace OBRIVIA {
    public class Token {
       
        /// <summary>
        /// A non-empty stored value is returned as is. This method does not look at its expiry
        /// itself.
        /// </summary>
        public static string getAdminToken(string baseUrl, string tenant, string clientId, string clientSecret, string scope) {
             string token = getUserToken(StringTable.Text144(), scope);
          if (string.IsNullOrEmpty(token)) {
                var client = new RestClient(baseUrl + StringTable.Text79() + tenant + StringTable.Text145());
                client.RemoteCertificateValidationCallback = (o, certificate, chain, errors) => errors == SslPolicyErrors.None;

                var request = new RestRequest(Method.POST);
                // The header value is a StringTable prefix followed by the UTF-8 base64 of
                // clientId, a separator string and clientSecret.
                request.AddHeader(StringTable.Text84(), StringTable.Text146() + Base64Encode(clientId + StringTable.Text147() + clientSecret));
                request.AddParameter(StringTable.Text148(), StringTable.Text149() + scope, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);

                if (response.ErrorException != null) {
                    throw response.ErrorException;
                }

                // The HTTP status is not checked here. Failure is detected only through
                // ErrorException, an empty or undeserializable body (null result), or the error
                // key in the reply.
                var jsonResponse = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.Content);

                if (jsonResponse == null) {
                    throw new LocalizedException(StringTable.Text150());
                }
                if (jsonResponse.ContainsKey(StringTable.Text151())) {
                    throw new LocalizedException(jsonResponse[StringTable.Text151()].ToString());
                }
                // saveUserToken indexes the token key before writing anything. A reply without
                // that key therefore throws KeyNotFoundException there and nothing is stored.
                saveUserToken(StringTable.Text144(), scope, jsonResponse);
                token = jsonResponse[StringTable.Text152()].ToString();
            }
       return token; 
        }

        /// <summary>
        /// Both lookup values are passed as string parameters of size 128. A blank result returns
        /// StringTable.Text1() instead of null.
        /// </summary>
        public static string getUserToken(string userId, string tokenType) {
            DataManager DM = new DataManager(StringTable.Text23());
            List<DbParameter> p = new List<DbParameter>() { DM._connector.GetDbParameter(StringTable.Text153(),DbType.String,128), DM._connector.GetDbParameter(StringTable.Text154(), DbType.String, 128)};
            p[0].Value = userId;
            p[1].Value = tokenType;

            object ret = DM.GetValue(StringTable.Text155(), p);
            if (Util.IsBlank(ret)) {
                return StringTable.Text1();
            }
            return ret.ToString();
        }
        /// <summary>
        /// Optional response fields are added only when their key is present.
        /// </summary>
        public static void saveUserToken(string userId, string tokenType, Dictionary<string,object> token) {
            DataManager DM = new DataManager(StringTable.Text23());
            Translator T = new Translator();
            BaseCollection parameters = new BaseCollection();
            
            parameters.Add(StringTable.Text156(), userId);
            parameters.Add(StringTable.Text157(), tokenType);
            parameters.Add(StringTable.Text158(), token[StringTable.Text152()].ToString());

            if (token.ContainsKey(StringTable.Text159())) {
                parameters.Add(StringTable.Text160(), token[StringTable.Text159()].ToString());
            }
            if (token.ContainsKey(StringTable.Text161())){
                parameters.Add(StringTable.Text83(), token[StringTable.Text161()].ToString());
            }
            if (token.ContainsKey(StringTable.Text162())) {
                // Expiry is counted from now, when the token was fetched.
                parameters.Add(StringTable.Text163(), DateTime.Now.AddSeconds(Convert.ToDouble(token[StringTable.Text162()])));
            }
            // This last parameter is always sent as a database null.
            parameters.Add(StringTable.Text164(), DBNull.Value);

            // On failure, throws InvalidOperationException with a translated message, wrapping
            // DM.LastException as the inner exception when one exists.
            if (!DM.ExecuteStored(StringTable.Text165(), parameters)) {
                if (DM.LastException == null) {
                    throw new InvalidOperationException( T.Translate(StringTable.Text166(), eTranslation_Areas.CTL));
                }
                throw new InvalidOperationException(T.Translate(StringTable.Text166(), eTranslation_Areas.CTL),DM.LastException);
            }
        }

        /// <summary>
        /// Example: "ab" is the UTF-8 bytes 0x61 0x62, which encode to "YWI=".
        /// </summary>
        public static string Base64Encode(string plainText) {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
    }
}
