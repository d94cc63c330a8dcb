/*
 * Sends documents to a remote signing service over REST, then later pulls the signed results back
 * into the application's document store. The report, stored-document and ERP-attachment entry
 * points each load a file, encode it as Base64, choose a ConfAbhSignDoc configuration row and pass
 * everything to AbhSendSign. AbhSendSign posts a JSON request and records the returned id through
 * the AbhSignInsert stored procedure. AbhGetSign later walks the rows returned by AbhSignSelect,
 * queries each document, stores the original and signed files when complete, marks the row with
 * AbhSignUpdate and runs any configured follow-up process. The form helpers build UI actions that
 * swap combo-box SQL and show the credit balance from AbhGetCredits; results and errors travel
 * through the shared ProcessHelper Ret.
 */
using OBRIVIA.Exceptions;
using OBRIVIA.Objects;
using OBRIVIA.Objects.Settings;
using OBRIVIA.Processing;
using OBRIVIA.Reporting;
using OBRIVIA.UI;
using OBRIVIA.Utilities.General;
using OBRIVIA.Data;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using OBRIVIA.Localization;
using OBRIVIA.Security;
using System.Data.Common;
using App.Strings;

namespace OBRIVIA
{
    /// <summary>
    /// Holds no fields. Methods that query the "base" connection directly create their own
    /// DataManager and close it in their finally block, so no connection is shared between calls.
    /// </summary>
    public class Sign
    {
        /// <summary>
        /// Crear el setting Abh Sign , asignar el usuario y clave , y si no existe los parámetros los crea. 
        /// </summary>
        public static bool InsertAbhSignSetting(EntityObject Entity, ProcessManager.ProcessHelper Ret)
        {
            try
            {
                // The privilege check runs before any write. On refusal the method returns false
                // with a critical localized exception in Ret, but Ret.Success is left as the
                // caller set it.
                if (!Entity.CanInsert)
                {
                    Ret.LastException = new LocalizedException("¡No cuenta con los privilegios necesarios para insertar los datos!", LocalizedException.SeverityTypes.Critical);
                    return false;
                }

                // The custom parameters are seeded only when the insert of the setting row itself
                // succeeds. A failed insert copies the entity's own LastException into Ret
                // instead.
                if (Entity.InsertProcess(Entity.TableName, ObjectSettings.eUpdateType.Standard))
                {
                    // Each parameter is checked by count before it is written, so repeated calls
                    // do not add duplicates. The (int) cast expects GetValue to return a boxed int
                    // for count(1); any other type throws and ends in the catch below.
                    if ((int)Entity.DataManager.GetValue("select count(1) from customparameters where customparameter = 'ABH_SIGN_SERVER_URL'") == 0)
                    {
                        // The new EntityObject is keyed by the parameter name and uses the
                        // configuration token from Ret. Its value is set to 1 before Update(true)
                        // writes it.
                        new EntityObject("customparameters", "ABH_SIGN_SERVER_URL", Ret.ConfToken) { ["value"] = 1 }.Update(true);
                    }

                    if ((int)Entity.DataManager.GetValue("select count(1) from customparameters where customparameter = 'ABH_SIGN_URL'") == 0)
                    {
                        new EntityObject("customparameters", "ABH_SIGN_URL", Ret.ConfToken) { ["value"] = 1 }.Update(true);
                    }

                    Ret.Success = true;
                    return true;
                }

                // Reached only when InsertProcess returned false. The entity's exception is passed
                // on so the caller sees why the insert failed.
                Ret.Success = false;
                Ret.LastException = Entity.LastException;
                return Ret.Success;
            }
            catch (Exception ex)
            {
                // Any exception, including a failed cast or a parameter write, is reported through
                // Ret rather than thrown to the caller.
                Ret.Success = false;
                Ret.LastException = ex;
                return Ret.Success;
            }
        }

        /// <summary>
        /// Renders the named Crystal report as PDF and hands it to AbhSendSign. The return value
        /// and Ret are whatever AbhSendSign leaves, unless the rendering or the configuration
        /// lookups throw first.
        /// </summary>
        public static bool AbhSendSignReport(EntityObject Entity, string ReportName, string Company, string Subject, string Body,
                                                                 string SignerName, string SignerPhone, string SignerMail, ref ProcessManager.ProcessHelper Ret)
        {
            // The Impersonate object is always created so the finally block can refer to it.
            // Impersonation itself starts only when the "Impersonate" app setting equals "true",
            // compared case-insensitively.
            Impersonate impersonate = new Impersonate();

            try
            {
                if (Config.AppSettings.Contains("Impersonate") && Config.AppSettings["Impersonate"].Value.ToLower()=="true")
                {
                    impersonate.startImpersonation();
                }

                string base64;

                // The report stream is disposed as soon as it has been encoded. From here on the
                // PDF exists only as the Base64 string.
                using (Stream report = Entity.GetCrystalReportDocumentStream(ReportName,
                                                                            "",
                                                                            eReportModes.PDF))
                {
                    base64 = ConvertToBase64(report);
                }

                // Both lookups take only the row flagged [default] = 1. ConfAbhSignReport supplies
                // just the Descrip sent as the document name. The ConfAbhSignDoc row, matched by
                // entity and report, is what AbhSendSign reads for templates, reference ids,
                // location, reason and follow-up data.
                EntityObject confAbhSignReport = new EntityObject("ConfAbhSignReport", "select * from ConfAbhSignReport where"
                                                                                     + " ReportName = '" + SqlLiteral(ReportName) + "' and [default] = 1", Ret.ConfToken);
                EntityObject confAbhSignDoc = new EntityObject("ConfAbhSignDoc", "select * from ConfAbhSignDoc where"
                                                                               + " Entity = '" + Entity.Name + "' and Report = '" + SqlLiteral(ReportName) + "'"
                                                                               + " and [default] = 1", Ret.ConfToken);

                // The report name is passed as Name, which AbhSendSign stores as "Report" through
                // AbhSignInsert. AbhGetSign later reads it back to find the same ConfAbhSignDoc
                // row.
                AbhSendSign(Entity, ReportName, Company, Subject, Body, SignerName, SignerPhone, SignerMail, base64, 
                            confAbhSignReport["Descrip"].ToString(), confAbhSignDoc, ref Ret);

                return Ret.Success;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return Ret.Success;
            }
            finally
            {
                // The undo is guarded by the same setting check as the start, so undoImpersonation
                // pairs with a startImpersonation made in this call. It also runs when an
                // exception was caught.
                if (impersonate != null && Config.AppSettings.Contains("Impersonate") && Config.AppSettings["Impersonate"].Value.ToLower() == "true")
                {
                    impersonate.undoImpersonation();
                }
            }
        }

        /// <summary>
        /// Signs a document already stored in the application, located by its GUID. The file is
        /// read from disk, and the configuration row is chosen from the document's EntityObject
        /// value, with a fallback.
        /// </summary>
        public static bool AbhSendSignDocument(EntityObject Entity, string DocGuid, string Company, string Subject, string Body, string SignerName,
                                               string SignerPhone, string SignerMail, ref ProcessManager.ProcessHelper Ret)
        {
            Impersonate impersonate = new Impersonate();
            // This connection serves only the count query below and is closed in finally whatever
            // the outcome.
            DataManager dataManager = new DataManager("base", false);
            try
            {
                if (Config.AppSettings.Contains("Impersonate") && Config.AppSettings["Impersonate"].Value.ToLower() == "true")
                {
                    impersonate.startImpersonation();
                }

                // The document row supplies the EntityObject value used as the configuration key
                // and the Descrip sent as the name. The storeddocument row supplies a path that
                // ConfToken.MapDocumentPath turns into a file location.
                EntityObject objDocument = new EntityObject("document", "DocGuid='" + SqlLiteral(DocGuid) + "'", Ret.ConfToken);
                EntityObject storedDoc = new EntityObject("storeddocument", "DocumentGuid='" + SqlLiteral(DocGuid) + "'", Ret.ConfToken);

                string base64;

                using (FileStream fs = File.OpenRead(Ret.ConfToken.MapDocumentPath(storedDoc["Path"].ToString())))
                {
                    base64 = ConvertToBase64(fs);
                }

                EntityObject confAbhSignDoc;

                // Fallback rule: if no default ConfAbhSignDoc row matches this entity and the
                // document's EntityObject value, the default row with an empty Report is used. For
                // example, entity E with document type T and no (E, T) row resolves to the (E, '')
                // row.
                if ((int)dataManager.GetValue("select count(1) from confAbhSignDoc where Entity = '" + Entity.Name + "'"
                                            + " and Report = '" + SqlLiteral(objDocument["EntityObject"].ToString()) + "' and [default] = 1") == 0)
                {
                    confAbhSignDoc = new EntityObject("ConfAbhSignDoc", "select * from confAbhSignDoc where Entity = '" + Entity.Name + "' and Report = '' and [default] = 1", Ret.ConfToken);
                }
                else
                {
                    confAbhSignDoc = new EntityObject("ConfAbhSignDoc", "select * from confAbhSignDoc where Entity = '" + Entity.Name + "'"
                                                                      + " and Report = '" + SqlLiteral(objDocument["EntityObject"].ToString()) + "' and [default] = 1", Ret.ConfToken);
                }
                
                // The DocGuid is passed as Name, so it is what AbhSignInsert records as "Report"
                // for this send.
                AbhSendSign(Entity, DocGuid, Company, Subject, Body, SignerName, SignerPhone, SignerMail, base64,
                            objDocument["Descrip"].ToString(), confAbhSignDoc, ref Ret);

                return Ret.Success;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return Ret.Success;
            }
            finally
            {
                dataManager.Close();
                if (impersonate != null && Config.AppSettings.Contains("Impersonate") && Config.AppSettings["Impersonate"].Value.ToLower() == "true")
                {
                    impersonate.undoImpersonation();
                }
            }
        }

        /// <summary>
        /// Signs an ERP attachment. The entity's default ConfAbhSignAttachDocERP row says which
        /// attachment column to filter on ("Select") and which entity field holds the record key
        /// ("Item").
        /// </summary>
        public static bool AbhSendSignDocumentERP(EntityObject Entity, string DocId, string Company, string Subject, string Body,
                                                  string SignerName, string SignerPhone, string SignerMail, ref ProcessManager.ProcessHelper Ret)
        {
            Impersonate impersonate = new Impersonate();
            DataManager dataManager = new DataManager("base", false);
            try
            {
                if (Config.AppSettings.Contains("Impersonate") && Config.AppSettings["Impersonate"].Value.ToLower() == "true")
                {
                    impersonate.startImpersonation();
                }

                EntityObject entConfAbhSignAttachDocERP = new EntityObject("ConfAbhSignAttachDocERP", "select * from ConfAbhSignAttachDocERP where Entity = '" + Entity.Name + "' and [default] = 1", Ret.ConfToken);
                // The query matches the attachment id DocId and requires the configured column to
                // equal the entity's key value. Only the first returned row is used below; when
                // there are none, Rows[0] throws and the catch reports the failure through Ret.
                DataTable htmlAttachments = new EntityObject("HTMLAttachments", StringTable.Text39() + SqlLiteral(DocId) + "' and " +
                                                             entConfAbhSignAttachDocERP["Select"].ToString() + " = '" + SqlLiteral(Entity[entConfAbhSignAttachDocERP["Item"].ToString()].ToString()) + "' and [default] = 1", Ret.ConfToken).GetDataView("1=1", 0, 5000);

                string base64;

                // Unlike the stored-document path, this Path value is opened as it stands, without
                // MapDocumentPath.
                using (FileStream fs = File.OpenRead(htmlAttachments.Rows[0]["Path"].ToString()))
                {
                    base64 = ConvertToBase64(fs);
                }

                EntityObject confAbhSignDoc;

                // The attachment's Category plays the role of Report here, with the same fallback
                // to the empty-Report default row when no exact match exists.
                if ((int)dataManager.GetValue("select count(1) from confAbhSignDoc where Entity = '" + Entity.Name + "'"
                                            + " and Report = '" + SqlLiteral(htmlAttachments.Rows[0]["Category"].ToString()) + "' and [default] = 1") == 0)
                {
                    confAbhSignDoc = new EntityObject("ConfAbhSignDoc", "select * from confAbhSignDoc where Entity = '" + Entity.Name + "' and Report = '' and [default] = 1", Ret.ConfToken);
                }
                else
                {
                    confAbhSignDoc = new EntityObject("ConfAbhSignDoc", "select * from confAbhSignDoc where Entity = '" + Entity.Name + "'"
                                                                      + " and Report = '" + SqlLiteral(htmlAttachments.Rows[0]["Category"].ToString()) + "' and [default] = 1", Ret.ConfToken);
                }

                // DocId becomes the recorded Name, and the attachment's OriginalAttachment value
                // is the name shown to the signing service.
                AbhSendSign(Entity, DocId, Company, Subject, Body, SignerName, SignerPhone, SignerMail, base64,
                            htmlAttachments.Rows[0]["OriginalAttachment"].ToString(), confAbhSignDoc, ref Ret);

                return Ret.Success;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return Ret.Success;
            }
            finally
            {
                dataManager.Close();
                if (impersonate != null && Config.AppSettings.Contains("Impersonate") && Config.AppSettings["Impersonate"].Value.ToLower() == "true")
                {
                    impersonate.undoImpersonation();
                }
            }
        }

        /// <summary>
        /// Core send shared by the three entry points. It checks that the entity is enabled, builds
        /// the JSON request, posts it with a fresh bearer token and, on HTTP 200, records the
        /// service's document id and status for later polling by AbhGetSign.
        /// </summary>
        public static bool AbhSendSign(EntityObject Entity, string Name, string Company, string Subject, string Body,
                                       string SignerName, string SignerPhone, string SignerMail, string Base64, string Descrip,
                                       EntityObject confAbhSignReport, ref ProcessManager.ProcessHelper Ret)
        {
            DataManager dataManager = new DataManager("base", false);
            Localization.Translator translator = new Localization.Translator();
            try
            {
                //No esta configurado abh sign para esta entidad por consiguiente no se envia nada
                if ((int)dataManager.GetValue("select count(1) from companies where " + Entity.Name + " = 1") <= 0)
                {
                    Ret.JSCode = "alert('" + translator.Translate("process", Localization.eTranslation_Areas.Processes) + " " + Entity.Name + "');";
                    Ret.Success = true;
                    return Ret.Success;
                }

                // The setting row is keyed by Company = Entity.Name, not by the Company argument.
                // That argument only travels in the JSON body.
                EntityObject abhSignSetting = new EntityObject("abhSignSetting", "select * from abhSignSetting where Company = '" + Entity.Name + "'", Ret.ConfToken);

                string urlServer = abhSignSetting["URLServer"].ToString();
                // Two base addresses are used: ABH_SIGN_URL from the app settings goes to
                // Token.getAdminToken, while URLServer from the setting row is the base of the
                // documents endpoint.
                string urlAbh = Config.AppSettings["ABH_SIGN_URL"].Value;
                string user = abhSignSetting["user"].ToString();
                // When PublicRequest is true an empty Templates value is sent; otherwise the
                // configuration's Report value is sent. The (bool) cast throws if the column holds
                // no boolean, and the catch then reports it.
                string templates = (bool)confAbhSignReport["PublicRequest"] ? "" : confAbhSignReport["Report"].ToString();

                //Se prepara el request
                string RequestString = "{\"Name\":" + JsonConvert.ToString(Descrip) + ","
                                       + "\"RawData\":" + JsonConvert.ToString(Base64) + ","
                                       + "\"Company\":" + JsonConvert.ToString(Company) + ","
                                       + "\"Subject\":" + JsonConvert.ToString(Subject) + ","
                                       + "\"Body\":" + JsonConvert.ToString(Body) + ","
                                       + "\"SignerName\":" + JsonConvert.ToString(SignerName) + ","
                                       + "\"SignerPhone\":" + JsonConvert.ToString(SignerPhone) + ","
                                       + "\"SignerMail\":" + JsonConvert.ToString(SignerMail) + ","
                                       + "\"Templates\":" + JsonConvert.ToString(templates) + ","
                                       + "\"IdRequestRef\":" + JsonConvert.ToString(confAbhSignReport["IdRequestRef"].ToString()) + ","
                                       + "\"IdDocumentRef\":" + JsonConvert.ToString(confAbhSignReport["IdDocumentRef"].ToString()) + ","
                                       + "\"Location\":" + JsonConvert.ToString(confAbhSignReport["Location"].ToString()) + ","
                                       + "\"Reason\":" + JsonConvert.ToString(confAbhSignReport["Reason"].ToString()) + "}";

                //Se envía la petición se recibe el respuesta
                var client = new RestClient(urlServer + "/v1/users/customers/" + user + "/documents");
                // The certificate callback accepts the server certificate only when
                // SslPolicyErrors is None.
                client.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                // A new admin token is requested on every send, using the user, id, key and
                // password from the setting row.
                var token = Token.getAdminToken(urlAbh, user, abhSignSetting["id"].ToString(), abhSignSetting["key"].ToString(), abhSignSetting["password"].ToString());
                var request = new RestRequest(Method.POST);
                request.AddHeader("Authorization", "Bearer " + token);
                request.RequestFormat = DataFormat.Json;
                // RequestBody places the prebuilt JSON string as the raw request body, not as a
                // form field.
                request.AddParameter("body", RequestString, ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                // Transport failures such as timeouts or unreachable hosts arrive as
                // ErrorException, not as a status code, so they are rethrown into the catch here.
                if (response.ErrorException != null)
                {
                    throw response.ErrorException;
                }


                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // The reply must be a flat JSON object of strings. Empty content deserializes
                    // to null and raises the localized error below, and a missing Id, Status or
                    // StatusNum key throws when it is read.
                    var documentCallback = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);

                    if(documentCallback==null)
                    {
                        throw new LocalizedException("Fallo al envío de la firma, verificar estado con administrador.", LocalizedException.SeverityTypes.Critical);
                    }

                    // The ERP attachment configuration is read on every successful send, including
                    // reports and stored documents, because its Item field names the entity column
                    // recorded as uidRecord.
                    EntityObject entConfAbhSignAttachDocERP = new EntityObject("ConfAbhSignAttachDocERP", "select * from ConfAbhSignAttachDocERP where Entity = '" + Entity.Name + "' and [default] = 1", Ret.ConfToken);

                    // Everything AbhGetSign later needs is stored here: the service id and status,
                    // the entity name as plugin, the record key, the entity's Where clause for
                    // reloading it, Name as Report, and the Doc value that selects how the
                    // configuration is found again.
                    BaseCollection parameters = new BaseCollection();
                    parameters.Add("id", documentCallback["Id"]);
                    parameters.Add("description", confAbhSignReport["description"].ToString());
                    parameters.Add("plugin", Entity.Name);
                    parameters.Add("uidRecord", Entity[entConfAbhSignAttachDocERP["Item"].ToString()].ToString());
                    parameters.Add("objWhere", Entity.Where);
                    parameters.Add("status", documentCallback["Status"]);
                    parameters.Add("Report", Name);
                    parameters.Add("Doc", confAbhSignReport["Doc"]);
                    parameters.Add("StatusNum", documentCallback["StatusNum"]);

                    // If AbhSignInsert fails, the document has already been accepted by the
                    // service but no local row exists. The DataManager exception is rethrown into
                    // the catch.
                    if (!dataManager.ExecuteStored("AbhSignInsert", parameters))
                        throw dataManager.LastException;

                }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 reply is turned into a localized message about the user's credentials
                    // and permission to sign.
                    throw new LocalizedException("Acceso denegado, verificar usuario clave y si el empleado puede firmar con el administrador de ABH Sign.", LocalizedException.SeverityTypes.Critical);
                }
                else if (response.Content.ToLower().Contains("jsvr::"))
                {
                    Ret.JSCode = "alert('" + translator.Translate("process_signature", Localization.eTranslation_Areas.Processes) + "');";
                    Ret.Success = true;
                    return Ret.Success;
                }
                else
                    throw new Exception(response.Content);

                Ret.Success = true;
                return Ret.Success;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return Ret.Success;
            }
            finally
            {
                dataManager.Close();
            }
        }
        
        /// <summary>
        /// Polls the signing service once for each row returned by AbhSignSelect. For each
        /// completed document it stores the original and the signed file against the originating
        /// record, updates the row, and runs the follow-up process named in the matching
        /// ConfAbhSignDoc row.
        /// </summary>
        public static bool AbhGetSign(EntityObject Entity, ref ProcessManager.ProcessHelper Ret)
        {
            DataManager dataManager = new DataManager("base", false);
            DataTable dt = new DataTable();
            try
            {
                // AbhSignSelect takes no parameters. If it fails, its exception is thrown straight
                // into the catch, and zero rows simply means success with nothing done.
                if (dataManager.ExecuteStoredResult("AbhSignSelect", null, ref dt))
                {
                    if (dt.Rows.Count > 0)
                    {
                        // Rows are handled one at a time, and the first exception stops the loop.
                        // Rows after it are not checked in this call, while rows already updated
                        // keep their changes.
                        foreach (DataRow dr in dt.Rows)
                        {
                            //Se ubica la configuración de ABH Sign para la consulta a la documento firmado
                            EntityObject abhSignSetting = new EntityObject("abhSignSetting", "select * from abhSignSetting where Company = '" + dr["Plugin"].ToString() + "'", Ret.ConfToken);

                            string urlServer = abhSignSetting["URLServer"].ToString();
                            string urlAbh = Config.AppSettings["ABH_SIGN_URL"].Value;
                            string user = abhSignSetting["user"].ToString();

                            //Se envía la petición se recibe el respuesta
                            var client = new RestClient(urlServer + "/v1/users/customers/" + user + "/documents/" + dr["uidAbhSign"].ToString());
                            client.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                            var token = Token.getAdminToken(urlAbh, user, abhSignSetting["id"].ToString(), abhSignSetting["key"].ToString(), abhSignSetting["password"].ToString());
                            var request = new RestRequest(Method.GET);
                            request.AddHeader("Authorization", "Bearer " + token);
                            IRestResponse response = client.Execute(request);
                            if (response.ErrorException != null)
                            {
                                throw response.ErrorException;
                            }
                            if (response.StatusCode == HttpStatusCode.OK)
                            {
                                var documentCallback = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);

                                // Status is compared case-insensitively with "complete". Any other
                                // status leaves the row untouched, so a later call checks it
                                // again.
                                if (documentCallback["Status"].ToString().ToLower() == "complete")
                                {
                                    // The null checks cover null values only; a reply that lacks
                                    // the SignPath or DocPath key throws when the dictionary is
                                    // indexed. Both paths must be non-blank before anything is
                                    // stored.
                                    if (documentCallback["SignPath"] != null && !Util.IsBlank(documentCallback["SignPath"].ToString())
                                     && documentCallback["DocPath"] != null && !Util.IsBlank(documentCallback["DocPath"].ToString()))
                                    {
                                        // DocPath gets the StringTable suffix appended unless it
                                        // already contains it. The result is shared by both stored
                                        // documents.
                                        var PathRelative = documentCallback["DocPath"].ToString().Contains(StringTable.Text110()) ? documentCallback["DocPath"].ToString() : documentCallback["DocPath"].ToString() + StringTable.Text110();
                                        // Two documents are attached to the same record, one for
                                        // DocPath and one for SignPath, each with a different
                                        // StringTable prefix on the name. Only the first one's
                                        // docGuid is kept and used afterwards.
                                        var documentMap = DocumentManager.SetDocument(dr["Plugin"].ToString(), dr["uidRecord"].ToString(), StringTable.Text111() + PathRelative,
                                                                                      StringTable.Text112(), documentCallback["DocPath"].ToString(), null, null, null,
                                                                                      StringTable.Text113(), false, false, Ret.ConfToken, "");

                                        DocumentManager.SetDocument(dr["Plugin"].ToString(), dr["uidRecord"].ToString(), StringTable.Text114() + PathRelative,
                                                                    StringTable.Text112(), documentCallback["SignPath"].ToString(), null, null, null,
                                                                    StringTable.Text113(), false, false, Ret.ConfToken, "");

                                        // AbhSignUpdate marks the row with the final status, the
                                        // GUID of the stored original and the local time from
                                        // DateTime.Now.
                                        BaseCollection parameters = new BaseCollection();
                                        parameters.Add("id", dr["id"].ToString());
                                        parameters.Add("status", documentCallback["Status"].ToString());
                                        parameters.Add("DocGuid", documentMap.docGuid);
                                        parameters.Add("dateSign", DateTime.Now);

                                        if (dataManager.ExecuteStored("AbhSignUpdate", parameters))
                                        {
                                            // The entity is reloaded from the plugin name and the
                                            // stored Where clause, so the follow-up process runs
                                            // against the same record that was sent.
                                            EntityObject entity = new EntityObject(dr["plugin"].ToString(), dr["objWhere"].ToString(), Ret.ConfToken);

                                            EntityObject EntityProcess = null;

                                            //Se verif siel origen es un document
                                            switch(dr["doc"].ToString())
                                            {
                                                case "0":
                                                    EntityProcess = new EntityObject("ConfAbhSignDoc", "select * from ConfAbhSignDoc where Entity = '" + dr["plugin"].ToString() + "' and Report = '" + SqlLiteral(dr["Report"].ToString()) + "' and [default] = 1", Ret.ConfToken);
                                                    break;
                                                case "1":
                                                    if (Util.IsBlank(dr["report"].ToString()))
                                                    {
                                                        EntityProcess = new EntityObject("ConfAbhSignDoc", "select * from confAbhSignDoc where Entity = '" + dr["plugin"].ToString() + "' and Report = '' and [default] = 1", Ret.ConfToken);
                                                    }
                                                    else
                                                    {
                                                        EntityProcess = new EntityObject("ConfAbhSignDoc", "select * from confAbhSignDoc where Entity = '" + dr["plugin"].ToString() + "' and Report = '" + SqlLiteral(dr["report"].ToString()) + "' and [default] = 1", Ret.ConfToken);
                                                    }
                                                    
                                                    break;
                                            }

                                            // A blank Process value means no follow-up. The row
                                            // has still been updated as signed.
                                            if (!Util.IsBlank(EntityProcess["Process"].ToString()))
                                            {
                                                var processManager = new ProcessManager(EntityProcess["Process"].ToString(), Ret.ConfToken);
                                                // The follow-up process receives the stored
                                                // original's GUID as the "DocGuid" parameter.
                                                var adparameters = new KeyValuePairs[] { new KeyValuePairs("DocGuid", documentMap.docGuid) };
                                                var PRhelper = processManager.run(entity, ref adparameters, true);

                                                // A failed follow-up stops the whole poll, although
                                                // AbhSignUpdate has already been executed for this
                                                // row.
                                                if (!PRhelper.Success)
                                                {
                                                    throw PRhelper.LastException;
                                                }
                                            }   
                                        }
                                        else
                                            throw dataManager.LastException;
                                    }
                                       
                                }
                            }
                            else if (response.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                throw new LocalizedException("Acceso denegado, verificar usuario clave y si el empleado puede firmar con el administrador de ABH Sign.", LocalizedException.SeverityTypes.Critical);
                            }
                            else
                                throw new System.Exception(response.Content);
                        }
                    }
                }
                else
                    throw dataManager.LastException;

                Ret.Success = true;
                return Ret.Success;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return Ret.Success;
            }
            finally
            {
                dataManager.Close();
            }
        }

        /// <summary>
        /// Returns the remaining credit balance as text. Missing credentials, a 401 reply or a
        /// "jsvr::" reply all yield "0". Other failures are rethrown as a plain Exception that
        /// carries only the message.
        /// </summary>
        public static string AbhGetCredits(EntityObject Entity, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                EntityObject abhSignSetting = new EntityObject("abhSignSetting", "select * from abhSignSetting where Company = '" + Entity.Name + "'", Ret.ConfToken);

                string urlServer = abhSignSetting["URLServer"].ToString();
                string urlAbh = Config.AppSettings["ABH_SIGN_URL"].Value;
                string user = abhSignSetting["user"].ToString();

                string id = abhSignSetting["id"].ToString();
                string key = abhSignSetting["key"].ToString();

                // Only user, id and key are checked here; the password is read later without a
                // blank check.
                if (Util.IsBlank(user) || Util.IsBlank(id) || Util.IsBlank(key))
                {
                    return "0";
                }

                //Se envía la petición se recibe el respuesta
                var client = new RestClient(urlServer + "/v1/users/customers/" + user + "/credits");
                // The same certificate rule and per-call admin token as in AbhSendSign apply to
                // this credits request.
                client.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None;
                var token = Token.getAdminToken(urlAbh, user, id, key, abhSignSetting["password"].ToString());
                var request = new RestRequest(Method.GET);
                request.AddHeader("Authorization", "Bearer " + token);
                request.RequestFormat = DataFormat.Json;
                request.AddParameter("body", ParameterType.RequestBody);
                IRestResponse response = client.Execute(request);
                if (response.ErrorException != null)
                {
                    throw response.ErrorException;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var creditCallback = JsonConvert.DeserializeObject<Dictionary<string, string>>(response.Content);
                    // The reply must contain a "Credit" key. The value is returned exactly as the
                    // service sent it.
                    return creditCallback["Credit"];
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return "0";
                }
                else if (response.Content.ToLower().Contains("jsvr::"))
                {
                    return "0";
                }
                else
                    throw new System.Exception(response.Content);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception(ex.Message);
            }
        }

        /// <summary>
        /// Builds form actions for the report signing form. With no entity it returns an empty list
        /// and success; otherwise the Design combo gets new SQL and CurrentCredits gets the
        /// balance.
        /// </summary>
        public static List<ProcessManager.FormAction> AbhSetReports(ProcessManager.FormSender aSender, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                var resultActions = new List<ProcessManager.FormAction>();

                if (aSender.Entity!=null)
                {
                    var actionDesign = new ProcessManager.FormAction();
                    actionDesign.PropertyName = "Design";
                    actionDesign.changeSQL = true;
                    // The report list SQL is the StringTable text followed by the form's
                    // ObjectName and a closing quote.
                    actionDesign.newSQL = StringTable.Text125() + aSender.ObjectName + "'";
                    resultActions.Add(actionDesign);
                    

                    var currentCredits = new ProcessManager.FormAction();
                    currentCredits.PropertyName = "CurrentCredits";
                    currentCredits.changeValue = true;
                    // If AbhGetCredits throws, the whole method returns null and reports the
                    // failure through Ret, so the Design action is lost too.
                    currentCredits.newValue = AbhGetCredits(aSender.Entity, ref Ret);
                    resultActions.Add(currentCredits);
                }

                Ret.Success = true;
                return resultActions;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return null;
            }
        }

        /// <summary>
        /// Builds form actions for signing stored documents. When a configuration row exists, the
        /// document combo is limited to Document rows of this object whose Data equals the record's
        /// key.
        /// </summary>
        public static List<ProcessManager.FormAction> AbhSetDocuments(ProcessManager.FormSender aSender, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                var resultActions = new List<ProcessManager.FormAction>();

                if (aSender.Entity != null)
                {
                    //Settings del objeto a imprimir
                    EntityObject entConfAbhSignAttachDocERP = new EntityObject("ConfAbhSignAttachDocERP", "Entity = '" + aSender.Entity.Name + "'", Ret.ConfToken);

                    // The combo SQL is replaced only when IsNew is false; otherwise the combo
                    // keeps its current SQL and only the credits action is added.
                    if (!entConfAbhSignAttachDocERP.IsNew)
                    {
                        var Data = aSender.Entity[entConfAbhSignAttachDocERP["Item"].ToString()].ToString();
                        var actionDesign = new ProcessManager.FormAction();
                        actionDesign.PropertyName = "cmbDocsGuid";
                        actionDesign.changeSQL = true;
                        // The key value is quote-escaped by SqlLiteral before it is placed in the
                        // SQL literal.
                        actionDesign.newSQL = "select DocGuid from Document where EntityObject='" + aSender.ObjectName + "' and Data='" + SqlLiteral(Data) + "'";
                        resultActions.Add(actionDesign);
                    }

                    
                    var currentCredits = new ProcessManager.FormAction();
                    currentCredits.PropertyName = "CurrentCredits";
                    currentCredits.changeValue = true;
                    currentCredits.newValue = AbhGetCredits(aSender.Entity, ref Ret);
                    resultActions.Add(currentCredits);
                }

                Ret.Success = true;
                return resultActions;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return null;
            }
        }

        /// <summary>
        /// ERP variant of AbhSetDocuments: same configuration lookup and credits action, but it
        /// fills CmbDocId from a StringTable query filtered on the column named by ObjectName.
        /// </summary>
        public static List<ProcessManager.FormAction> AbhSetDocumentsERP(ProcessManager.FormSender aSender, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                var resultActions = new List<ProcessManager.FormAction>();

                if (aSender.Entity != null)
                {
                    //Settings del objeto a imprimir
                    EntityObject entConfAbhSignAttachDocERP = new EntityObject("ConfAbhSignAttachDocERP", "Entity = '" + aSender.Entity.Name + "'", Ret.ConfToken);

                    if (!entConfAbhSignAttachDocERP.IsNew)
                    {
                        var Data = aSender.Entity[entConfAbhSignAttachDocERP["Item"].ToString()].ToString();
                        var actionDesign = new ProcessManager.FormAction();
                        actionDesign.PropertyName = "CmbDocId";
                        actionDesign.changeSQL = true;
                        actionDesign.newSQL = StringTable.Text130() + aSender.ObjectName + " = '" + SqlLiteral(Data) + "'";
                        resultActions.Add(actionDesign);
                    }

                    var currentCredits = new ProcessManager.FormAction();
                    currentCredits.PropertyName = "CurrentCredits";
                    currentCredits.changeValue = true;
                    currentCredits.newValue = AbhGetCredits(aSender.Entity, ref Ret);
                    resultActions.Add(currentCredits);
                }

                Ret.Success = true;
                return resultActions;
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return null;
            }
        }

        /// <summary>
        /// Refreshes the category combo for the source chosen in cmbSource. A null Entity or a
        /// missing cmbSource value throws and returns null with Ret failed.
        /// </summary>
        public static List<ProcessManager.FormAction> AbhSetCategoryERP(ProcessManager.FormSender aSender, ref ProcessManager.ProcessHelper Ret)
        {
            try
            {
                var resultAction = new ProcessManager.FormAction();

                // Categories are loaded only when at least one document row for that source has
                // SelectType 0. Otherwise the single returned action has no property set.
                if ((int)aSender.Entity.DataManager.GetValue("select count(1) from document where Entity = '" + SqlLiteral(aSender.FormValues["cmbSource"].ToString()) + "' and (SelectType = 0)") > 0)
                {
                    resultAction.PropertyName = "CmbCategory";

                    List<BaseCollection> dataItems = new List<BaseCollection>();

                    foreach (UI.DocumentManager.CategoryResult dr in DocumentManager.GetCategories(StringTable.Text136(), aSender.FormValues["cmbSource"].ToString()))
                    {
                        // Each category becomes a categoryId/category pair that replaces the
                        // combo's items through newSqlItems.
                        dataItems.Add(new BaseCollection { { "categoryId", dr.categoryId }, { "category", dr.category } });
                    }

                    resultAction.changeSQL = true;
                    resultAction.newSqlItems = dataItems;
                }

                Ret.Success = true;
                return new List<ProcessManager.FormAction> { resultAction };
            }
            catch (System.Exception ex)
            {
                Ret.Success = false;
                Ret.LastException = ex;
                return null;
            }
        }

        /// <summary>
        /// Reads the stream from its current position to the end into memory and encodes it. Output
        /// length is 4 characters per started 3 bytes, so 10 bytes give 16 characters. The caller
        /// keeps ownership of the stream.
        /// </summary>
        public static string ConvertToBase64(Stream stream)
        {
            byte[] bytes;
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                bytes = memoryStream.ToArray();
            }
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a SQL string literal: O'Neil becomes
        /// O''Neil. Null stays null, which concatenation then turns into empty text.
        /// </summary>
        private static string SqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
