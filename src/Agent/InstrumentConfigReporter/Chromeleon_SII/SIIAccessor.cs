/*
 * Reads from the registry whether SII is configured and, if so, which instrument its XML
 * configuration file names. RefreshSiiConfigured sets IsSiiConfigured, and
 * ReadConfiguredInstrument calls it before reading the file.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using Brimerel.Agent.Service.Contracts;

namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    [ExcludeFromCodeCoverage]
    public class SIIAccessor : ISIIAccessor
    {
        public bool IsSiiConfigured { get; set; }

        private readonly IProgressNotifier _progressNotifier;
        private const string eventSource = "SIIAccessor";
        public const string ConfigurationFilePath = @"C:\ProgramData\Brimerel\SiiApplication\Xcalibur";
        public const string ConfigurationFilename = "configuration.xml";
        public const string siiConfiguredRegKey = @"SOFTWARE\Wow6432Node\Daltelix\XCalibur\CurrentConfig\SiiXcalibur";

        public SIIAccessor(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
        }

        public void RefreshSiiConfigured()
        {
            // IsSiiConfigured becomes true exactly when this key under HKEY_LOCAL_MACHINE can be
            // opened; its values are not read.
            using (var key = Registry.LocalMachine.OpenSubKey(siiConfiguredRegKey))
            {
                if (key != null)
                {
                    IsSiiConfigured = true;
                    return;
                }
            }
            IsSiiConfigured = false;
            return;
        }

        public string ReadConfiguredInstrument()
        {
            // Stays empty when the file is missing, SII is not configured, the node or attribute
            // is absent, or an exception occurs; LoadConfiguredDevices then loads every
            // instrument.
            string instrumentName = string.Empty;
            try
            {
                RefreshSiiConfigured();
                _progressNotifier.RaiseNotifyLogOnly(eventSource, $"ReadConfiguredInstrument called for SII");
                var configFile = $"{ConfigurationFilePath}\\{ConfigurationFilename}";
                if (File.Exists(configFile) && IsSiiConfigured)
                {
                    var xmlDocument = new XmlDocument();
                    // With a null XmlResolver, external resources the document references are not
                    // fetched while loading.
                    xmlDocument.XmlResolver = null;
                    xmlDocument.Load(configFile);

                    var instrumentNameNode = xmlDocument.SelectSingleNode("/Configuration/Instrument/Url");
                    if (instrumentNameNode != null && instrumentNameNode.Attributes["value"] != null)
                    {
                        var url = instrumentNameNode.Attributes["value"].Value;
                        // Keeps the text after the last slash: a value ending in /LC1 gives LC1;
                        // with no slash, LastIndexOf gives -1 and the whole value is kept.
                        instrumentName = url.Substring(url.LastIndexOf("/") + 1);
                    }
                }
                return instrumentName;
            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyLogOnly(eventSource, "Exception from ReadConfiguredInstrument " + ex.Message);
            }
            return instrumentName;
        }
    }
}
