/*
 * Entity Framework context over the local SQLite file at Config.DBFilePath, mapping three tables
 * whose names come from the DbSet properties; raw SQL elsewhere relies on those names.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System;


namespace ValleBex.SqlLiteDB
{
    public class SQLiteDBContext : DbContext
    {
        public DbSet<PassData> tblBarcodeDetails { get; set; }
        public DbSet<tblTag> tblTags { get; set; }
        public DbSet<MLFFTagDetails> tblMLFFData { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            try
            {
                // Mode=ReadWrite does not create the file, so opening fails if it is absent; that
                // failure is logged here and not rethrown.
                options.UseSqlite("Data Source=" + Config.DBFilePath
                    + ";Mode=ReadWrite;Cache=Shared;");

                using (var connection = new SqliteConnection("Data Source=" + Config.DBFilePath
                    + ";Mode=ReadWrite;Cache=Shared;"))
                {
                    connection.Open();
                    var command = connection.CreateCommand();
                    command.CommandText = "PRAGMA journal_mode = WAL;";
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                Common.WriteErrorLog("OnConfiguring() " + exp.ToString(), "SqlLiteDB");
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<PassData>().HasKey(p => new { p.BarcodeData });
            modelBuilder.Entity<tblTag>().HasKey(p => new { p.ID });
            modelBuilder.Entity<MLFFTagDetails>().HasKey(p => new { p.TRANS_ID });
        }
    }
}
