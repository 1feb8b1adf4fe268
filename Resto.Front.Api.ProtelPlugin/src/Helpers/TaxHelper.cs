/*
 * Returns the stored tax classification for a tax category id, creating one on first use.
 */
using System;

namespace Resto.Front.Api.ProtelPlugin.Helpers
{
    internal static class TaxHelper
    {

        public static string GetTaxClassification(Guid taxId, Storage.Storage storage)
        {
            return storage.TryGetOrAddTaxCategoryValueByTaxIdKey(taxId);
        }
    }
}
