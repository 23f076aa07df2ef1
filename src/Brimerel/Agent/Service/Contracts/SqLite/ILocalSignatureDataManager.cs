/*
 * Declares the signature database's work on devices and signature packets: inserting them,
 * tracking committed state and retries, listing uncommitted records, picking packets for a service
 * bundle, and pruning old data.
 */
using System;
using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts.Signature;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalSignatureDataManager.</summary>
    public interface ILocalSignatureDataManager
    {
        Boolean UpdateCommittedStatus(int packetId);
        int InsertDeviceDataIntoDB(string deviceModel, string deviceType,string deviceSerialNumber);
        Boolean UpdateCommittedFlag(string sigPacketId, int committedFlag);
        (Boolean succeeded, string sigPacketId) InsertSigDataIntoDB(SignaturePacket signaturePacket, int committed, int deviceId,string uploadError = "none", int retries = 0, Boolean aborted = false);
        /// <summary>
        /// The retention window defaults to -60, a negative day count.
        /// </summary>
        void DeleteOldSigData(int dataRetentionWindowInDays= -60);
        /// <summary>
        /// The incident date arrives as one int holding year, month and day digits in YYYYMMDD
        /// order.
        /// </summary>
        List<string> GetSigPacketsForServiceBundle(int incidentDateYYYYMMDD);
        Dictionary<string, string> GetUnCommittedRecords();
        void UpdateSignaturePacketTable(string sigPacketId,int committedFlag, int retryCount);
    }
}
