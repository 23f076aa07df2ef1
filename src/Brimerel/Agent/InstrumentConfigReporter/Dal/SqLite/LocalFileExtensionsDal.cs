/*
 * Stores a list of file extensions in FileExtensions and checks file names against it.
 * InsertFileExtensions replaces the whole list inside one transaction. CheckForRiskyFileExtensions
 * splits a pipe-separated list of names and takes each extension without dots, in upper case. It
 * then asks IsFileExtensionDangerous, which only tests whether a row with that extension exists.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using Dapper;
using Brimerel.ICSCommon.Model;
using Brimerel.Agent.Service.Contracts.SqLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalFileExtensionsDal : ILocalFileExtensionsDal
    {
        private readonly SQLiteConnection _sqliteConn;

        public LocalFileExtensionsDal(SQLiteConnection sqliteConn)
        {
            this._sqliteConn = sqliteConn;
        }

        public int InsertFileExtension(FileExtension fileExtension)
        {
            var sql = @"INSERT INTO FileExtensions (Extension, Format, OS, IsDangerous) VALUES (@Extension, @Format, @OS, @IsDangerous)";

            return _sqliteConn.Execute(sql, fileExtension);
        }

        public int InsertFileExtensions(List<FileExtension> fileExtensions)
        {
            var numRows = 0;
            // Clearing and inserting both run before Commit, so the list is replaced only once
            // every insert has completed; numRows counts the rows inserted.
            using (var transaction = _sqliteConn.BeginTransaction())
            {
                this.DeleteAllFileExtensions();

                fileExtensions.ForEach(x =>
                {
                    numRows += InsertFileExtension(x);
                });

                transaction.Commit();
            }
            return numRows;
        }

        public int DeleteAllFileExtensions()
        {
            var sql = "DELETE FROM FileExtensions";
            return _sqliteConn.Execute(sql);
        }

        public bool IsFileExtensionDangerous(string extension)
        {
            var sql = @"SELECT Id, Extension, Format, OS, IsDangerous FROM FileExtensions 
                WHERE Extension= @Extension";
            var dbRec = _sqliteConn.Query<FileExtension>(sql, new { Extension = extension })
                .FirstOrDefault();
            // The presence of a matching row alone decides the answer; the IsDangerous column is
            // not read.
            if (dbRec == null)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public bool CheckForRiskyFileExtensions(string fileNamesString)
        {
            try
            {
                // Example: "a.txt|b.exe" checks TXT, then EXE, and returns true on the first
                // match; a name without an extension checks an empty string.
                if (fileNamesString.Contains("|"))
                {
                    string[] fileNamesList = fileNamesString.Split('|');
                    foreach (var fileName in fileNamesList)
                    {
                        var fileExtension = System.IO.Path.GetExtension(fileName).Replace(".", "");
                        if (IsFileExtensionDangerous(fileExtension.ToUpper()))
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    var fileExtension = System.IO.Path.GetExtension(fileNamesString).Replace(".", "");
                    return IsFileExtensionDangerous(fileExtension.ToUpper());
                }
                return false;
            }
            catch (Exception)
            {
                // Any failure, such as a null input string, is treated as risky.
                return true;
            }
        }
    }
}
