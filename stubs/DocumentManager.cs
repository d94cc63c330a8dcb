// Host stand-in: the host's document store, with documents and categories kept in the stand-in's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using OBRIVIA.Data;
using OBRIVIA.Security;
using OBRIVIA.Utilities.General;

namespace OBRIVIA.UI
{
    public class DocumentManager
    {
        public class CategoryResult
        {
            public object categoryId { get; set; }

            public string category { get; set; }
        }

        public class DocumentMap
        {
            public string docGuid { get; set; }
        }

        // Records a document of the entity's record (data) and where its file is. The host's other options
        // have nothing to do here.
        public static DocumentMap SetDocument(string entityObject, string data, string descrip, string kind, string path, string owner, string keywords,
                                              string notes, string category, bool shared, bool replace, ConfToken token, string comment)
        {
            string docGuid = Guid.NewGuid().ToString();
            DataManager.Insert("document", new BaseCollection { { "DocGuid", docGuid }, { "EntityObject", entityObject }, { "Data", data }, { "Descrip", descrip }, { "Category", category } }, null);
            DataManager.Insert("storeddocument", new BaseCollection { { "DocumentGuid", docGuid }, { "Path", path } }, null);
            return new DocumentMap { docGuid = docGuid };
        }

        public static List<CategoryResult> GetCategories(string connection, string entity)
        {
            return DataManager.Query("select categoryId, category from documentcategories where Entity = $entity", new BaseCollection { { "$entity", entity } })
                              .Rows.Cast<DataRow>().Select(r => new CategoryResult { categoryId = r["categoryId"], category = r["category"].ToString() }).ToList();
        }
    }
}
