using Brimerel.Agent.InstrumentConfigReporter.Dal.Connection;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using System;
using System.Data.SQLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    /// <summary>
    /// Provides instances of the objects that can handle Persistence methods for all data related to signature.
    /// </summary>
    public class SignatureDb : ISignatureDb, IDisposable
    {
        /// <summary>
        /// Each instance creates its own factory, so the connection comes from the local signatures
        /// database.
        /// </summary>
        private readonly ISQLiteConnFactory _connFactory = new LocalSignaturesSqLiteConnFactory();

        /// <summary>
        /// Gets the sqLite connection.
        /// </summary>
        /// <value>
        /// The sqLite connection.
        /// </value>
        public SQLiteConnection SQLiteConnection { get; private set; }

        /// <summary>
        /// Provides instance of the object that can handle Persistence methods for all data related to signature.
        /// </summary>
        public ILocalSignatureDataManager SignatureDataManager { get; private set; }

        /// <summary>
        /// Used to initialize all objects of this class.
        /// </summary>
        /// <param name="progressNotifier">The progress notifier.</param>
        public void InitializeInstance(IProgressNotifier progressNotifier)
        {
            // The connection and the manager exist only after this call. Dispose before it would
            // dereference a null connection.
            SQLiteConnection = _connFactory.CreateSQLiteConnection();
            SignatureDataManager = new LocalSignatureDataManager(SQLiteConnection, progressNotifier);
        }

        private bool _isDisposed;

        /// <summary>
        /// The flag makes a second Dispose do nothing, so the connection is closed once.
        /// </summary>
        public void Dispose()
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                SQLiteConnection.Close();
            }
        }
    }
}
