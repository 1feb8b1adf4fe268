/*
 * Keeps the plugin's SQL Server Compact database of tax categories in a folder named after this
 * assembly, under the front application's data storage directory. The constructor builds the file
 * path and the connection string, and creates the folders and an empty database when the file is
 * missing. Each later operation opens its own DataContext on a fresh connection and disposes it on
 * return, so no connection is held between calls. TryGetOrAddTaxCategoryValueByTaxIdKey is the
 * path used while revenue lines are built.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;

namespace Resto.Front.Api.ProtelPlugin.Storage
{
    internal class Storage
    {
        /// <summary>
        /// {0} receives the full database file path in PrepareEnvironment.
        /// </summary>
        private const string ConnectionStringFormat =
                    "Persist Security Info = False; Data Source = {0}; File Mode = 'Read Write'; Max Database Size = 2048; SSCE:Default Lock Timeout=300000; Flush interval = 1";

        private const string DbExtension = ".sdf";
        private static readonly ILog _log = PluginContext.Log;

        private string _connectionString;
        private static string DbName
        {
            get { return "ProtelPluginStorage"; }
        }

        private string DbFileName
        {
            get { return DbName + DbExtension; }
        }

        private string DatabaseFileFullPath { get; set; }

        private static string RootFolderName
        {
            get { return PluginContext.Integration.GetDataStorageDirectoryPath(); }
        }

        private string SubFolderName
        {
            get { return this.GetType().Assembly.GetName().Name; }
        }

        private string _storageFolderPath;
        /// <summary>
        /// Combined from the data storage directory and the assembly name on first use, then
        /// cached.
        /// </summary>
        private string StorageFolderPath
        {
            get
            {
                if (string.IsNullOrEmpty(_storageFolderPath))
                {
                    _storageFolderPath = Path.Combine(RootFolderName, SubFolderName);
                }
                return _storageFolderPath;
            }
        }

        internal Storage()
        {
            PrepareEnvironment();
        }

        private DataContext GetDataContext()
        {
            return new DataContext(new SqlCeConnection(_connectionString));
        }

        /// <summary>
        /// Throws ArgumentNullException with the localized text as its parameter name.
        /// </summary>
        private DataContext GetDataContext(SqlCeConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(Properties.Resources.Connection);
            }
            return new DataContext(connection);
        }

        /// <summary>
        /// Closes the context's connection before deleting and creating the database file; the
        /// using block then disposes the context and the connection.
        /// </summary>
        private void RecreateDatabase()
        {
            _log.Info("Started restoring DB");
            using (var dataContext = GetDataContext(new SqlCeConnection(_connectionString)))
            {
                _log.Info("Creating clean DB");

                dataContext.Connection.Close();

                dataContext.DeleteDatabase();
                dataContext.CreateDatabase();
            }
        }

        /// <summary>
        /// Only checks whether the file exists; an existing file is used as it is.
        /// </summary>
        private void CheckStorageFolder()
        {
            Directory.CreateDirectory(RootFolderName);
            Directory.CreateDirectory(StorageFolderPath);
            if (!File.Exists(DatabaseFileFullPath))
            {
                RecreateDatabase();
            }
        }

        /// <summary>
        /// The path must be set before the connection string, and both before CheckStorageFolder,
        /// which may create the database through that string.
        /// </summary>
        private void PrepareEnvironment()
        {
            DatabaseFileFullPath = Path.Combine(StorageFolderPath, DbFileName);
            _log.InfoFormat("Path to db: {0}", DatabaseFileFullPath);

            _connectionString = string.Format(ConnectionStringFormat, DatabaseFileFullPath);
            _log.InfoFormat("Connection string: {0}", _connectionString);

            _log.Info("Check and open db..");
            CheckStorageFolder();
            _log.Info("Db opened");
        }

        internal void AddTaxCategoryToDB(Guid taxIdKey)
        {
            Insert(new TaxEntity {TaxIdKey = taxIdKey});
        }

        internal void Update(TaxEntity taxEntity)
        {
            using (var dataContext = GetDataContext())
            {
                dataContext.Update(taxEntity);
            }
        }

        /// <summary>
        /// DataContext has already materialized the list, so it can be returned from inside the
        /// using block.
        /// </summary>
        internal IEnumerable<TaxEntity> TryGetAllTaxCategories()
        {
            using (var dataContext = GetDataContext())
            {
                return dataContext.TryGetAllTaxCategories();
            }
        }

        /// <summary>
        /// A missing row comes back as null and is turned into empty, and an empty value inserts a
        /// new row and returns its generated id. Example: the first lookup of a tax id adds a row,
        /// and later lookups return that row's id.
        /// </summary>
        internal string TryGetOrAddTaxCategoryValueByTaxIdKey(Guid taxId)
        {
            using (var dataContext = GetDataContext())
            {
                var externalTaxCategory = dataContext.TryGetTaxCategoryValueByTaxIdKey(taxId) ?? string.Empty;
                if (string.IsNullOrEmpty(externalTaxCategory))
                {
                    externalTaxCategory = dataContext.TryAddTaxCategory(taxId);
                }
                return externalTaxCategory;
            }
        }

        private void Insert(TaxEntity taxEntity)
        {
            using (var dataContext = GetDataContext())
            {
                dataContext.Insert(taxEntity);
            }
        }
    }
}
