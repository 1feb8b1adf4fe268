/*
 * Wraps a LINQ to SQL context over one SQL Server Compact connection to read and write TaxCategory
 * rows. Every query and write runs through ExecuteDatabaseOperation, which logs the original
 * exception and throws a generic Exception carrying the localized failure text instead. Storage
 * creates one context per call, and the context disposes its connection along with itself.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq;
using System.Data.Linq.Mapping;
using System.Data.SqlServerCe;
using System.Linq;
using Resto.Front.Api.ProtelPlugin.Properties;

namespace Resto.Front.Api.ProtelPlugin.Storage
{
    internal class DataContext : System.Data.Linq.DataContext
    {
        private readonly SqlCeConnection _connection;

        public DataContext(SqlCeConnection connection)
            : base(connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// The base class leaves a connection it was handed undisposed; each context here gets one
        /// of its own, so it is disposed with the context.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) _connection.Dispose();
        }

        private static ILog Log
        {
            get { return PluginContext.Log; }
        }

        private Table<TaxEntity> TaxCategories
        {
            get { return GetTable<TaxEntity>(); }
        }

        /// <summary>
        /// The thrown exception carries only the resource text; the original exception is logged
        /// here and is not attached as an inner exception.
        /// </summary>
        private static void ExecuteDatabaseOperation(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception exception)
            {
                Log.Error("Database operation failed.", exception);
                throw new Exception(Resources.Database_operation_failed);
            }
        }

        private static T ExecuteDatabaseOperation<T>(Func<T> func)
        {
            try
            {
                return func.Invoke();
            }
            catch (Exception exception)
            {
                Log.Error("Database operation failed.", exception);
                throw new Exception(Resources.Database_operation_failed);
            }
        }

        /// <summary>
        /// ToList runs the query at once, so the result can still be used after Storage disposes
        /// the context.
        /// </summary>
        public IEnumerable<TaxEntity> TryGetAllTaxCategories()
        {
            return ExecuteDatabaseOperation(() => TaxCategories.ToList());
        }

        public TaxEntity TryGetTaxCategoryForTaxIdKey(Guid taxIdKey)
        {
            return ExecuteDatabaseOperation(
                () => TaxCategories.FirstOrDefault(c => c.TaxIdKey == taxIdKey)
                );
        }

        /// <summary>
        /// Returns null when no row matches and the generated id as text otherwise; if several rows
        /// share a TaxIdKey, the first one found is used.
        /// </summary>
        public string TryGetTaxCategoryValueByTaxIdKey(Guid taxIdKey)
        {
            return ExecuteDatabaseOperation(() =>
            {
                var taxCategory = TaxCategories.FirstOrDefault(c => c.TaxIdKey == taxIdKey);
                return taxCategory?.ExternalTaxId.ToString();
            });
        }

        /// <summary>
        /// Finds the stored row by TaxIdKey and copies the values onto it; when no row matches,
        /// nothing is written. The inner lookup has its own wrapper, so a failure there is logged
        /// twice.
        /// </summary>
        public void Update(TaxEntity taxEntity)
        {
            ExecuteDatabaseOperation(() =>
            {
                var storedTaxEntity = TryGetTaxCategoryForTaxIdKey(taxEntity.TaxIdKey);
                if (storedTaxEntity == null) return;
                storedTaxEntity.ExternalTaxId = taxEntity.ExternalTaxId;
                storedTaxEntity.TaxIdKey = taxEntity.TaxIdKey;
                SubmitChanges();
            });
        }

        public void Insert(TaxEntity taxEntity)
        {
            ExecuteDatabaseOperation(() =>
            {
                TaxCategories.InsertOnSubmit(taxEntity);
                SubmitChanges();
            });
        }

        /// <summary>
        /// ExternalTaxId is database-generated and synced on insert, so after SubmitChanges the
        /// entity holds the new id, which is returned as text.
        /// </summary>
        public string TryAddTaxCategory(Guid taxId)
        {
            var newTaxEntity = new TaxEntity {TaxIdKey = taxId};
            ExecuteDatabaseOperation(() =>
            {
                TaxCategories.InsertOnSubmit(newTaxEntity);
                SubmitChanges();
            });
            return newTaxEntity.ExternalTaxId.ToString();
        }
    }
}
