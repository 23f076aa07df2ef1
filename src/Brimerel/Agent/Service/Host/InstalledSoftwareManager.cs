/*
 * Scans the machine's uninstall registry entries and keeps only the programs whose publisher
 * contains the filter text. It saves that list to the local database and returns the same list to
 * the caller.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.Models;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Microsoft.Win32;

namespace Brimerel.Agent.Service.Host
{
    /// <summary>
    /// Finds the Brimerel programs in the registry's uninstall entries and keeps the list in the
    /// local database.
    /// </summary>
    public class InstalledSoftwareManager : IInstalledSoftwareManager
    {
        /// <summary>
        /// This is under HKLM, in the Wow6432Node view, which is where 32-bit installers register
        /// on 64-bit Windows.
        /// </summary>
        private const string UninstallKeyPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
        private readonly ILocalAgentDb _localAgentDb;

        public InstalledSoftwareManager(ILocalAgentDb localAgentDb)
        {
            _localAgentDb = localAgentDb;
        }

        public BrimerelInstalledPrograms CollectBrimerelInstalledPrograms()
        {
            var programs = new List<LocalInstalledSoftware>();
            using (var uninstall = Registry.LocalMachine.OpenSubKey(UninstallKeyPath))
            {
                // If the key is missing, OpenSubKey yields null and the empty array skips the
                // loop. ReplaceAll below then gets an empty list. The entry lookup inside the loop
                // cannot see a null parent.
                foreach (var name in uninstall?.GetSubKeyNames() ?? new string[0])
                {
                    using (var entry = uninstall.OpenSubKey(name))
                    {
                        var publisher = entry?.GetValue("Publisher")?.ToString();
                        var displayName = entry?.GetValue("DisplayName")?.ToString();
                        // An entry that cannot be opened gives null for both values and is
                        // skipped. The match is ordinal and case-sensitive: a publisher with the
                        // filter text in different casing is skipped.
                        if (displayName == null || publisher == null || !publisher.Contains("Brimerel"))
                        {
                            continue;
                        }
                        // DisplayVersion and InstallDate are optional and stay null when absent.
                        programs.Add(new LocalInstalledSoftware
                        {
                            SoftwareName = displayName,
                            Company = publisher,
                            Version = entry.GetValue("DisplayVersion")?.ToString(),
                            InstalledDate = entry.GetValue("InstallDate")?.ToString()
                        });
                    }
                }
            }
            // Runs after every scan, including an empty one.
            _localAgentDb.LocalInstalledSoftwareDal.ReplaceAll(programs);
            // The returned list is the same instance that was passed to the database layer.
            return new BrimerelInstalledPrograms { InstalledBrimerelPrograms = programs };
        }
    }
}
