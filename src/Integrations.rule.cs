/*
 * Inserts an integration-settings entity and reports the outcome through the ProcessHelper, both
 * in its Success and LastException fields and as the returned bool. The entity must allow
 * inserting, then InsertProcess writes it to its own table. If the new row's routing type is
 * Remote, the code checks AbhIntegrationSettings for rows with the submit and retrieve service
 * flags set, and sets each missing flag through its own EntityObject. Any exception becomes a
 * false result.
 */
using System;
using System.Data;
using System.Data.Common;
using OBRIVIA.Exceptions;
using OBRIVIA.Objects;
using OBRIVIA.Objects.Settings;
using OBRIVIA.Processing;
using OBRIVIA.Security;
using static OBRIVIA.Processing.ProcessManager;
using Newtonsoft.Json;
using RestSharp;

namespace OBRIVIA
{
    public class Integrations
    {
        public static bool InsertAbhIntegrationSetting(EntityObject Entity, ProcessHelper Ret)
        {
            try
            {
                // A denied insert sets LastException but, unlike the other failure paths, leaves
                // Ret.Success as it was.
                if (!Entity.CanInsert)
                {
                    Ret.LastException = new LocalizedException(ErrorCodes.InsertDenied, LocalizedException.SeverityTypes.Critical);
                    return false;
                }

                if (Entity.InsertProcess(Entity.TableName, ObjectSettings.eUpdateType.Standard, true))
                {
                    // The routing type is compared as a string, and only Remote routing leads to
                    // the flag checks.
                    if(Entity["RoutingWayTypeID"].ToString() == Enums.AbhRoutingWayType.Remote)
                    {
                        // Runs only after the insert succeeded, so the new row already counts: if
                        // it has Submit_Srv_Flg set, no further update is made. Only when no row
                        // has the flag set does the query give nothing back.
                        if (Entity.DataManager.GetValue("Select Top 1 Submit_Srv_Flg From AbhIntegrationSettings Where Submit_Srv_Flg = 1") == null)
                        {
                            // Each flag is set through a new EntityObject built with Ret.ConfToken
                            // and its own name string. The return value of Update is not read, so
                            // Ret.Success still becomes true afterwards.
                            new EntityObject("AbhIntegrationSettings", "Integration.Security.Submit", Ret.ConfToken) { ["Submit_Srv_Flg"] = 1 }.Update();
                        }
                        if (Entity.DataManager.GetValue("Select Top 1 Retrieve_Srv_Flg From AbhIntegrationSettings Where Retrieve_Srv_Flg = 1") == null)
                        {
                            new EntityObject("AbhIntegrationSettings", "Integration.Security.Retrieval", Ret.ConfToken) { ["Retrieve_Srv_Flg"] = 1 }.Update();
                        }
                    }

                    Ret.Success = true;
                    return true;
                }
                else
                {
                    Ret.Success = false;
                    // The reason for the failed insert is taken from the entity, not raised as an
                    // exception.
                    Ret.LastException = Entity.LastException;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An exception from the flag queries or updates lands here too, even after
                // InsertProcess has returned true.
                Ret.Success = false;
                Ret.LastException = ex;
                return false;
            }
        }
}
}
