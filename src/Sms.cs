/*
 * Sends a text message through a tenant's REST messaging endpoint and reports the outcome on the
 * caller's ProcessHelper instead of throwing. Tenant settings are loaded with the helper's
 * ConfToken. The endpoint URL is built from the settings' base URL and tenant. A bearer token
 * comes from Token.getAdminToken. The phone number and text are escaped into a JSON body string
 * before the POST.
 */
using System;
using System.Net;
using System.Net.Security;
using App.Strings;
using OBRIVIA.Exceptions;
using OBRIVIA.Localization;
using OBRIVIA.Objects;
using OBRIVIA.Processing;
using Newtonsoft.Json;
using RestSharp;

namespace OBRIVIA {
    public class Sms {

        /// <summary>
        /// Returns Ret.Success. Every exception is caught and stored in Ret.LastException,
        /// including transport errors and non-OK statuses, so callers must check the return value
        /// or Ret instead of relying on exceptions.
        /// </summary>
        public static bool JalsaliaSendSms(EntityObject Entity, string Phone, string Text, ref ProcessManager.ProcessHelper Ret) {
            Translator T = new Translator();
            try {
                EntityObject settings= new EntityObject(StringTable.Text138(), StringTable.Text139(), Ret.ConfToken);
                string baseUrl = settings[StringTable.Text55()].ToString();
                string tokenBaseUrl = Config.AppSettings[StringTable.Text56()].Value;
                string tenant = settings[StringTable.Text57()].ToString();

                // The body is built by joining fixed StringTable fragments with escaped values, so
                // quotes or backslashes in Phone or Text stay inside the JSON string literals.
                string msgJson = StringTable.Text140() + JsonEscape(Phone) + StringTable.Text141() + JsonEscape(Text) + StringTable.Text142();
                
                var client = new RestClient(baseUrl + StringTable.Text79() + tenant + StringTable.Text143());
                // A server certificate is accepted only when the SSL policy check reports no
                // errors.
                client.RemoteCertificateValidationCallback = (o, certificate, chain, errors) => errors == SslPolicyErrors.None;

                // The token endpoint base comes from application config (tokenBaseUrl), not from the tenant
                // settings' base URL.
                string bearer_token = Token.getAdminToken(tokenBaseUrl, tenant, settings[StringTable.Text81()].ToString(), settings[StringTable.Text82()].ToString(), settings[StringTable.Text83()].ToString());

                var request = new RestRequest(Method.POST);
                request.AddHeader(StringTable.Text84(), StringTable.Text85() + bearer_token);
                request.RequestFormat = DataFormat.Json;
                request.AddParameter(StringTable.Text86(), msgJson, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);

                if (response.ErrorException != null) {
                    throw response.ErrorException;
                } else if (response.StatusCode != HttpStatusCode.OK) {
                    if(response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 becomes a localized exception. Other non-OK statuses carry the raw
                        // response body as the message, and the catch below stores both kinds on
                        // Ret.
                        throw new LocalizedException(StringTable.Text99());
                    }
                    throw new Exception(response.Content);
                }
                Ret.Success = true;
                return Ret.Success;

            } catch (Exception ex) {
                Ret.Success = false;
                Ret.LastException = ex;
                return Ret.Success;
            }
        }

        /// <summary>
        /// JsonConvert.ToString returns a quoted JSON literal and the outer quotes are stripped.
        /// For example, a"b becomes "a\"b" and then a\"b. A null input gives an empty string, so an
        /// empty value is sent.
        /// </summary>
        private static string JsonEscape(string value) {
            if (value == null) {
                return string.Empty;
            }
            string quoted = JsonConvert.ToString(value);
            return quoted.Substring(1, quoted.Length - 2);
        }
        
    }
}
