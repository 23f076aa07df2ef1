/*
 * Declares the separate signature SQLite database with its connection and data manager;
 * InitializeInstance receives the progress notifier.
 */
using System.Data.SQLite;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>The local signature database.</summary>
    public interface ISignatureDb
    {
        SQLiteConnection SQLiteConnection { get; }

        ILocalSignatureDataManager SignatureDataManager { get; }

        void InitializeInstance(IProgressNotifier progressNotifier);
    }
}
