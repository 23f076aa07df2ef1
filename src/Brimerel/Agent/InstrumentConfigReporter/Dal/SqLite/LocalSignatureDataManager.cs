/*
 * Stores signature packets and the devices that produced them in a local SQLite database, tracks
 * whether each packet has been committed, and prunes old data. A caller first gets a device Id
 * from InsertDeviceDataIntoDB, then passes it to InsertSigDataIntoDB, which writes one
 * signature_packet row plus one signature_item_ref row per facet of the signature.
 * UpdateCommittedFlag and UpdateSignaturePacketTable change a packet's committed value and retry
 * count, and GetUnCommittedRecords returns the packets whose committed value is not 1.
 * DeleteOldSigData removes item refs by end date but keeps the newest ref of each specification,
 * then removes packets with no refs and devices with no packets. Every method runs its commands on
 * the single connection given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Linq;
using System.Text;
using Brimerel.Adapt.Signature.Contracts.SerializationHelper;
using Brimerel.Agent.Service.Contracts;
using Newtonsoft.Json;
using Brimerel.Adapt.Signature.Contracts.Signature;
using System.Text.RegularExpressions;
using Brimerel.Agent.Service.Contracts.SqLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class LocalSignatureDataManager : ILocalSignatureDataManager
    {
        /// <summary>
        /// Shared by every command in the class; nothing here opens, closes or disposes it, so the
        /// caller owns its lifetime.
        /// </summary>
        private readonly SQLiteConnection _sqliteConn;
        private string provider;
        private string time_start;
        private string time_end;
        private Boolean commited;
        private string packet_content;
        private string specification;
        private string is_about;
        private string metric_category;
        /// <summary>
        /// Source name passed with every log-only notification this class raises.
        /// </summary>
        private const string localSignatureDataManager = "LocalSignatureDataManager";
        /// <summary>
        /// Receives a log message when an update or insert fails in the methods that catch their
        /// errors instead of throwing.
        /// </summary>
        private IProgressNotifier _progressNotifier;
        private int dataRetentionWindow = -60;
        /// <summary>
        /// Day offsets around the incident date for GetSigPacketsForServiceBundle: an incident on
        /// day D gives the bounds D-7 and D+1.
        /// </summary>
        private int startSigCollectionForSB = -7;
        private int endSigCollectionForSB =  1;
        public LocalSignatureDataManager(SQLiteConnection sqliteConn, IProgressNotifier progressNotifier)
        {
            _sqliteConn = sqliteConn;
            _progressNotifier = progressNotifier;
        }

        /// <summary>
        /// Writes the text 'True' into the commited column of sig_packet; the result is true only
        /// if at least one row changed, so false means no packet had that id.
        /// </summary>
        public Boolean UpdateCommittedStatus(int packetId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand("UPDATE sig_packet SET commited = 'True' WHERE packet_id = " + packetId, _sqliteConn))
            {
                int status = cmd.ExecuteNonQuery();
                if(status>0)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Returns the Id of an existing device with the same model, type and serial number;
        /// otherwise inserts one and looks its Id up again. Null inputs are stored as empty
        /// strings, matching GetDeviceId's own null mapping, so the second lookup finds the new
        /// row. The description joins type and model, e.g. type "Pump" and model "X1" give
        /// "Pump_X1", and a null part becomes empty, giving "_X1".
        /// </summary>
        public int InsertDeviceDataIntoDB(string deviceModel, string deviceType,string deviceSerialNumber)
        {
            int deviceId;
            try
            {
                deviceId = GetDeviceId(deviceModel, deviceType, deviceSerialNumber);
                if(deviceId > 0)
                {
                    return deviceId;
                }
                using (var command = new SQLiteCommand(_sqliteConn))
                {
                    command.CommandText = @"INSERT INTO device (                       
                       deviceModel,
                       deviceType,
                       deviceSerialNumber,
                       deviceDescription
                   )
                   VALUES (                       
                       @deviceModel,@deviceType,@deviceSerialNumber,@deviceDescription);";
                    command.Parameters.AddWithValue("@deviceModel", deviceModel ?? string.Empty);
                    command.Parameters.AddWithValue("@deviceType", deviceType ?? string.Empty);
                    command.Parameters.AddWithValue("@deviceSerialNumber", deviceSerialNumber ?? string.Empty);
                    command.Parameters.AddWithValue("@deviceDescription", deviceType + "_" + deviceModel);
                    command.ExecuteNonQuery();

                }
                   // Second lookup returns the Id the insert was given, or -1 if no row matches.
                   return GetDeviceId(deviceModel, deviceType, deviceSerialNumber);
            }
            catch (Exception e)
            {
                // Any failure, from the lookup or the insert, reaches the caller as a plain
                // Exception carrying only the original message.
                throw new Exception(e.Message);
            }
        }
        /// <summary>
        /// Returns -1 when no device matches; if several rows match, the loop keeps the Id of the
        /// last row read.
        /// </summary>
        private int GetDeviceId(string deviceModel, string deviceType, string deviceSerialNumber)
        {
            using (var command = new SQLiteCommand(_sqliteConn))
            {
                int deviceId = -1;
                command.CommandText = @"SELECT Id
                                        FROM device
                                        WHERE deviceModel = @deviceModel AND deviceType = @deviceType AND deviceSerialNumber = @deviceSerialNumber;";
                command.Parameters.AddWithValue("@deviceModel", deviceModel ?? string.Empty);
                command.Parameters.AddWithValue("@deviceType", deviceType ?? string.Empty);
                command.Parameters.AddWithValue("@deviceSerialNumber", deviceSerialNumber ?? string.Empty);

                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        deviceId = Int32.Parse(reader["Id"].ToString());
                    }
                }
                return deviceId;
            }
        }

        /// <summary>
        /// Errors are logged and reported as false rather than thrown; true only means the
        /// statement ran, since the affected row count is not checked.
        /// </summary>
        public Boolean UpdateCommittedFlag(string sigPacketId, int committedFlag)
        {
            try
            {
                using (var command = new SQLiteCommand(_sqliteConn))
                {
                    command.CommandText = @"UPDATE signature_packet SET committed = " + committedFlag + " WHERE packetId = @packetId;";
                    command.Parameters.AddWithValue("@packetId", sigPacketId ?? string.Empty);
                    command.ExecuteNonQuery();
                }
                return true;
            }catch(Exception e)
            {
                _progressNotifier.RaiseNotifyLogOnly(localSignatureDataManager, "Error in local db while updating signature packet id = " + sigPacketId + " Exception message = " + e.Message +" ");
                return false;
            }
        }

        /// <summary>
        /// Returns after handling the first signature found in the graph, with success or failure
        /// for that signature and its Id; a graph with no signature returns (true, null) without
        /// writing anything.
        /// </summary>
        public (Boolean succeeded, string sigPacketId) InsertSigDataIntoDB(SignaturePacket signaturePacket, int committed, int deviceId,string uploadError = "none", int retries = 0, Boolean aborted = false)
        {
            string sigPacketId = null;
            // The Regex strips the "adapt:" prefix, leaving "Signature", so only graph items whose
            // runtime type is named Signature are selected.
            foreach (var signature in signaturePacket.Graph.Where(p => p.GetType().Name == Regex.Replace("adapt:Signature", "(adapt):", "")))
            {
                var sig = signature as Signature;
                sigPacketId = sig.Id;
                // The whole packet is serialized, not only the selected signature, and stored as
                // the row's content.
                var sigPacketContent = new JsonHelper().SearializeJson(signaturePacket, Formatting.None);
                try
                {
                    using (var command = new SQLiteCommand(_sqliteConn))
                    {
                        command.CommandText = @"INSERT INTO signature_packet (
                                 packetId,
                                 deviceId,
                                 provider,
                                 loadTime,
                                 timeStart,
                                 timeEnd,
                                 committed,
                                 packetContent,
                                 uploadError,
                                 retries,
                                 aborted
                             )
                             VALUES(
                                 @packetId,@deviceId,@provider,@loadTime,@timeStart,@timeEnd,@committed,@packetContent,@uploadError,@retries,@aborted); ";
                        command.Parameters.AddWithValue("@packetId", sig.Id ?? string.Empty);
                        command.Parameters.AddWithValue("@deviceId", deviceId.ToString());
                        command.Parameters.AddWithValue("@provider", Convert.ToString((object)sig.Provider));
                        // Load time is the local current time in the current culture's default
                        // string format.
                        command.Parameters.AddWithValue("@loadTime", DateTime.Now.ToString());
                        command.Parameters.AddWithValue("@timeStart", Convert.ToString((object)sig.TimeStart));
                        command.Parameters.AddWithValue("@timeEnd", Convert.ToString((object)sig.TimeEnd));
                        command.Parameters.AddWithValue("@committed", committed.ToString());
                        command.Parameters.AddWithValue("@packetContent", sigPacketContent ?? string.Empty);
                        command.Parameters.AddWithValue("@uploadError", uploadError ?? string.Empty);
                        command.Parameters.AddWithValue("@retries", retries.ToString());
                        command.Parameters.AddWithValue("@aborted", aborted.ToString());
                        command.ExecuteNonQuery();
                        // One ref row per facet, reusing the same command with its parameters
                        // cleared before each new statement.
                        foreach (var sigBaseItem in sig.Facet)
                        {
                            string metricCategoty = null;
                            foreach (var item in sigBaseItem.MetricCategory)
                            {
                                // Categories are joined with a trailing space, e.g. A and B give
                                // "A B "; with no categories the value stays null and is stored as
                                // an empty string.
                                metricCategoty += item.ToString() + " ";
                            }
                            command.Parameters.Clear();
                            command.CommandText = @"INSERT INTO signature_item_ref (                                   
                                   specification,
                                   isAbout,
                                   packetId,
                                   metricCategory,
                                   timeStart,
                                   timeEnd,
                                   timeEndYYYYMMDD,
                                   doNotDelete
                               )
                               VALUES (
                                   @specification,@isAbout,@packetId,@metricCategory,@timeStart,@timeEnd,@timeEndYYYYMMDD,'0');";
                            command.Parameters.AddWithValue("@specification", Convert.ToString((object)sigBaseItem.Specification));
                            command.Parameters.AddWithValue("@isAbout", Convert.ToString((object)sigBaseItem.Id));
                            command.Parameters.AddWithValue("@packetId", sig.Id ?? string.Empty);
                            command.Parameters.AddWithValue("@metricCategory", metricCategoty ?? string.Empty);
                            command.Parameters.AddWithValue("@timeStart", Convert.ToString((object)sigBaseItem.TimeStart));
                            command.Parameters.AddWithValue("@timeEnd", Convert.ToString((object)sigBaseItem.TimeEnd));
                            // The yyyyMMdd end date is the column DeleteOldSigData compares
                            // against its cutoff.
                            command.Parameters.AddWithValue("@timeEndYYYYMMDD", sigBaseItem.TimeEnd.ToString("yyyyMMdd"));
                            command.ExecuteNonQuery();
                        }
                    }
                    return (true, sig.Id);
                }catch(Exception e)
                {
                    _progressNotifier.RaiseNotifyLogOnly(localSignatureDataManager, "Error in local db while inserting signature packet id = " + sig.Id + " Exception message = " + e.Message + " ");
                    return (false,sig.Id);
                }
            }
            return (true,sigPacketId);
        }

        /// <summary>
        /// With the default -60, the cutoff is 60 days before now. Order matters: the newest ref of
        /// each specification is tagged first so the date delete spares it, packets are removed
        /// only after their refs, devices only after their packets, and the tags are cleared last.
        /// </summary>
        public void DeleteOldSigData(int dataRetentionWindowInDays= -60)
        {
            AddDoNotDeleteTag();
            using (var command = new SQLiteCommand(_sqliteConn))
            {
                string startDate;
                DateTime date;
                date = DateTime.Now;
                date= date.AddDays(dataRetentionWindowInDays);
                startDate = date.ToString("yyyyMMdd");
                // Plain string comparison matches date order because both sides are zero-padded
                // yyyyMMdd, e.g. "20231231" sorts before "20240101".
                command.CommandText = @"DELETE FROM signature_item_ref WHERE timeEndYYYYMMDD < '"+startDate+"' AND doNotDelete = 0;";
                command.ExecuteNonQuery();

                // Removes every packet whose refs are all gone, including packets written with no
                // facets at all.
                command.CommandText = @"DELETE FROM signature_packet WHERE packetId NOT IN(Select packetId from signature_item_ref);";
                command.ExecuteNonQuery();

                // Removes devices no longer referenced by any packet.
                command.CommandText = @"DELETE FROM device WHERE Id NOT IN(SELECT deviceId FROM signature_packet);";
                command.ExecuteNonQuery();
            }
            // Resetting the tag lets the next run pick the newest refs afresh.
            ClearDoNotDeleteTag();
        }
        private void AddDoNotDeleteTag()
        {
            using (var command = new SQLiteCommand(_sqliteConn))
            {
                // The row with the highest Id in each specification group is marked so it survives
                // the date-based delete.
                command.CommandText = @"UPDATE signature_item_ref
                                    SET doNotDelete = 1
                                    WHERE Id IN (SELECT Max(Id)
                                    FROM signature_item_ref
                                    GROUP BY specification);";
                command.ExecuteNonQuery();
            }
        }
        private void ClearDoNotDeleteTag()
        {
            using (var command = new SQLiteCommand(_sqliteConn))
            {
                command.CommandText = @"UPDATE signature_item_ref
                                       SET doNotDelete = 0
                                     WHERE doNotDelete = 1;";
                command.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// The integer is read as Y*10000 + M*100 + D: % 100 gives D, / 100 % 100 gives M, / 10000
        /// gives Y; an impossible month or day makes the DateTime constructor throw.
        /// </summary>
        public List<string> GetSigPacketsForServiceBundle(int incidentDateYYYYMMDD)
        {
            var listOfPacketContents = new List<string>();
            int day = incidentDateYYYYMMDD % 100;
            int month = (incidentDateYYYYMMDD / 100) % 100;
            int year = incidentDateYYYYMMDD / 10000;
            var incidentDate = new DateTime(year, month, day);

            string startSigCollectionTimeStamp = incidentDate.AddDays(startSigCollectionForSB).ToString("yyyyMMdd");
            string endSigCollectionTimeStamp = incidentDate.AddDays(endSigCollectionForSB).ToString("yyyyMMdd");

            // Only refs that match a sig_item_name row on both is_about and specification count,
            // and time_end must fall strictly between the two bounds, so refs exactly on either
            // bound are excluded.
            using (SQLiteCommand cmd = new SQLiteCommand("Select packet_content FROM sig_packet WHERE packet_id IN "  +
                           " (Select b.packet_id from sig_item_name a inner join sig_item_ref b on (a.is_about = b.is_about and a.specification = b.specification) " +
                           " where b.time_end > '" + startSigCollectionTimeStamp + "' AND b.time_end < '"+ endSigCollectionTimeStamp + "');", _sqliteConn))
            {
                // The reader is closed explicitly after the loop rather than by a using block.
                SQLiteDataReader reader = cmd.ExecuteReader();

                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        listOfPacketContents.Add(reader.GetString(0));
                    }
                }
                reader.Close();
            }
            return listOfPacketContents;
        }

        /// <summary>
        /// Returns packet id to content for every packet whose committed value is not 1; a
        /// duplicate packetId would make Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> GetUnCommittedRecords()
        {
            Dictionary<string, string> dictOfPacketIdContent = new Dictionary<string, string>();
            using (var command = new SQLiteCommand(_sqliteConn))
            {
                command.CommandText = @"SELECT packetId, packetContent
                                      FROM signature_packet
                                     WHERE committed <> 1;";
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        dictOfPacketIdContent.Add(reader.GetString(0), reader.GetString(1));
                    }
                }
            }
            return dictOfPacketIdContent;
        }


        /// <summary>
        /// Sets committed and adds retryCount to the stored retries, e.g. retries 2 with retryCount
        /// 1 becomes 3.
        /// </summary>
        public void UpdateSignaturePacketTable(string sigPacketId,int committedFlag, int retryCount)
        {
            using (var command = new SQLiteCommand(_sqliteConn))
            {
                command.CommandText = @"UPDATE signature_packet SET committed = " + committedFlag + ", retries = retries + "+ retryCount+ " WHERE packetId = @packetId;";
                command.Parameters.AddWithValue("@packetId", sigPacketId ?? string.Empty);
                command.ExecuteNonQuery();
            }
        }
    }
}
