/*
 * Keeps one raw file reader open for the sample currently being acquired, driven by acquisition
 * events: a sample start opens the sample's file, and a sample completion or Dispose closes it.
 * Between those events, ReadChroDataFromRawFile hands the open reader to
 * RawFileAccess.ReadChroDataHelper so each poll reuses it.
 */
using Brimerel.Adapt.Signature.Contracts.Keys;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.Interfaces;
using BrimerelFisher.Foundation.Acquisition;
using System;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class RawfileChroDataReader : IRawfileChroDataReader
    {
        private string _rawFileName;
        private IRawDataPlus _rawFileReader;
        private readonly IAcquistionEventSource _eventSource;

        /// <summary>
        /// Subscribes at construction; Dispose must be called to unsubscribe, or the event source
        /// keeps this object reachable and its handlers running.
        /// </summary>
        public RawfileChroDataReader(IAcquistionEventSource eventSource)
        {
            _eventSource = eventSource;
            eventSource.SampleStart += OnSampleStart;
            eventSource.SampleComplete += OnSampleComplete;
        }



        /// <summary>
        /// Returns null when no sample has started since the last completion, or when the reader is
        /// not open without error.
        /// </summary>
        public RawFileChroDataReadResult ReadChroDataFromRawFile(int? lastReadScan, string acqSampleId)
        {
            if (_rawFileReader != null && IsValidRawFile(_rawFileReader))
            {
                return RawFileAccess.ReadChroDataHelper(_rawFileReader, lastReadScan, acqSampleId);
            }


            return null;
        }

        private void OnSampleStart(object sender, AcquisitionSample sample)
        {
            // Closing the previous reader first means a start without a matching completion does
            // not leave a file open.
            DisposeReader();


            _rawFileName = sample.RawFileNameFull;
            _rawFileReader = RawFileReaderFactory.ReadFile(_rawFileName);
        }

        private void OnSampleComplete(object sender, EventArgs e)
        {
            DisposeReader();
        }



        public void Dispose()
        {
            _eventSource.SampleStart -= OnSampleStart;
            _eventSource.SampleComplete -= OnSampleComplete;
            DisposeReader();
        }

        private void DisposeReader()
        {
            _rawFileReader?.Dispose();
            _rawFileReader = null;
            _rawFileName = null;
        }

        private static bool IsValidRawFile(IRawDataPlus rawFile)
        {
            return rawFile != null && rawFile.IsOpen && !rawFile.IsError;
        }


    }
}
