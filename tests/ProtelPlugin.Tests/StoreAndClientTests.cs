/*
 * Checks the tax classification store, kept in the SQL CE file that here is SQLite behind the
 * SqlCe classes. Also checks the static Protel client against the server Front starts in-process.
 * Each constructor touches Front.Till, so the till and plug-in exist before a test names the
 * plug-in's statics.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Protel;
using Resto.Front.Api.ProtelPlugin.Helpers;
using Resto.Front.Api.ProtelPlugin.Storage;
using Xunit;
using Plugin = Resto.Front.Api.ProtelPlugin.ProtelPlugin;

namespace ProtelPlugin.Tests
{
    /// <summary>The tax classification store.</summary>
    public class StoreTests
    {
        // The till and the plug-in first, as in the till: Mono starts the plug-in's statics when it
        // compiles a method that names them, before that method runs.
        public StoreTests() => Assert.NotNull(Front.Till);

        [Fact]
        public void EachTaxCategoryKeepsItsOwnNumberAlsoAfterARestart()
        {
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            // Two new categories get different numbers. Asking again, even through a fresh Storage
            // reading the same file, returns the first number.
            var code = TaxHelper.GetTaxClassification(first, Plugin._storage);
            Assert.NotEqual(code, TaxHelper.GetTaxClassification(second, Plugin._storage));
            Assert.Equal(code, TaxHelper.GetTaxClassification(first, Plugin._storage));
            Assert.Equal(code, TaxHelper.GetTaxClassification(first, new Storage()));
            Assert.True(File.Exists(Path.Combine(Front.Till.GetDataStorageDirectoryPath(), "Resto.Front.Api.ProtelPlugin", "ProtelPluginStorage.sdf")));
        }

        [Fact]
        public void FailedDatabaseOperationIsLoggedAndRaisedAsItsResourceText()
        {
            // An empty temporary file opens as an empty SQLite database with none of the store's
            // tables. The read therefore fails inside SQLite, is logged, and is raised as a plain
            // Exception carrying the resource text.
            var file = Path.GetTempFileName();
            using (var context = new DataContext(new SqlCeConnection("Data Source = " + file)))
            {
                var log = Front.During(() =>
                    Assert.Equal("Database operation failed.", Assert.Throws<Exception>(() => context.TryGetAllTaxCategories()).Message));
                Assert.Contains("log: error: Database operation failed. Mono.Data.Sqlite.SqliteException", log);
            }
        }
    }

    /// <summary>The Protel client against the server replacement.</summary>
    public class ProtelClientTests
    {
        /// <summary>
        /// Shared by the calls below: a single line of 12.50, so each charge or reopen moves a
        /// balance by exactly that amount.
        /// </summary>
        private static readonly List<Revenue> Revenues = new List<Revenue> { new Revenue { TotalAmount = 12.50m, Article = "7" } };

        public ProtelClientTests() => Assert.NotNull(Front.Till);

        [Fact]
        public void FindsEveryGuestOfARoomAndNoneOfAnEmptyOne()
        {
            // Three guests make a reply of more than 1000 bytes; the next call still reads its own.
            Assert.Equal(new[] { "Anna", "Jonas", "Mia" }, global::Protel.Protel.FindReservationbyRoom(101).Select(a => a.FirstName));
            // A room with no guests gives null, not an empty list.
            Assert.Null(global::Protel.Protel.FindReservationbyRoom(999));
        }

        [Fact]
        public void CloseInvoiceChargesTheReservationAndReopenTakesItBack()
        {
            var before = Front.Balance(101, "1001");
            // A Success of "0" marks an accepted call. The charge adds 12.50, and Reopen takes it
            // off again.
            Assert.Equal("0", global::Protel.Protel.CloseInvoice("1", "1", "9", "1001", Revenues).Success);
            Assert.Equal(before + 12.50m, Front.Balance(101, "1001"));
            Assert.Equal("0", global::Protel.Protel.Reopen("1", "1", "9", "1001", Revenues).Success);
            Assert.Equal(before, Front.Balance(101, "1001"));
        }

        [Fact]
        public void ChargeToABlockedReservationIsRefused()
        {
            var response = global::Protel.Protel.CloseInvoice("1", "1", "9", "1004", Revenues);
            Assert.NotEqual("0", response.Success);
            // A fixed balance can be checked because every call on reservation 1004 in these tests
            // is refused.
            Assert.Equal(980.00m, Front.Balance(103, "1004"));
        }
    }
}
