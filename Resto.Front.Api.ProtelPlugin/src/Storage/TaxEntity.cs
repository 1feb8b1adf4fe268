/*
 * Maps a stored row that links a tax category id to a database-generated integer, which is sent as
 * that category's tax classification.
 */
using System;
using System.Data.Linq.Mapping;

namespace Resto.Front.Api.ProtelPlugin.Storage
{
    [Table(Name = "TaxCategory")]
    internal class TaxEntity
    {
        [Column(CanBeNull = false)]
        public Guid TaxIdKey { get; set; }


        [Column(IsPrimaryKey = true, CanBeNull = false, IsDbGenerated = true,
            AutoSync = AutoSync.OnInsert)]
        public int ExternalTaxId { get; set; }
    }
}
