using System;
using Resto.Front.Api.ProtelPlugin.Properties;

namespace Resto.Front.Api.ProtelPlugin.Helpers
{
    internal struct TaxHelper
    {

        /// <summary>
        /// Returns the stored code for this tax category, adding a new one on first use. Database
        /// errors pass through as the generic storage exception.
        /// </summary>
        public static string GetTaxClassification(Guid taxId, Storage.Storage storage)
        {
            var taxClassification = string.Empty;
            taxClassification = storage.TryGetOrAddTaxCategoryValueByTaxIdKey(taxId);
            return taxClassification;
        }
    }
}
