using System;

namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>Marks a row class that is read only to migrate a legacy table.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SqlLiteLegacyMigrationObjectAttribute : Attribute
    {
    }
}
