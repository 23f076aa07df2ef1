/*
 * Collects the instrument's current run state, acquisition queue, device statuses and real-time
 * chromatogram, and sends them to the cloud as one UpdateInstrumentState.
 * UpdateDeviceStatusAndAcqDetail is the entry point: it passes a series of gates in order and
 * returns early if any fails, then builds each part and sends it. GetRunManagerStatus also hands
 * back the run state and active sample through out parameters, and those values feed the
 * chromatogram reader and the status timer flag. The queue builder combines pending and ongoing
 * sequences with completed ones remembered in a static dictionary, so each result depends on
 * earlier calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agent.InstrumentConfigReporter.Acquisition;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using BrimerelFisher.Foundation.Acquisition;

namespace Brimerel.Agent.InstrumentConfigReporter.FoundationManager
{
  /// <summary>
  /// FoundationUpdateInstrumetStatusOnCloud
  /// </summary>
  public class FoundationUpdateInstrumetStatusOnCloud : IFoundationUpdateInstrumetStatusOnCloud
  {
    /// <summary>
    /// Sequence with no samples will have sample id, that looks like this: A3840AA2-6C86-4303-B9BC-B1E408D7BF4C
    /// </summary>
    public static readonly Guid AcquireXDummySampleId = new Guid("A3840AA2-6C86-4303-B9BC-B1E408D7BF4C");

    /// <summary>
    /// Source tag for most log notifications here; a few calls log under "Agent" or "Acquisition"
    /// instead.
    /// </summary>
    private const string EventSource = "FoundationUpdateInstrumentStatusOnCloud";

    /// <summary>
    /// Run states up to and including this value are preparation stages
    /// </summary>
    private const int LastPreparingRunState = 6;

    /// <summary>
    /// Remembers, per sequence ID string, the last queue snapshot of every sequence reported. It is
    /// static, so one dictionary serves all instances and outlives any one call. Entries are
    /// replaced on each build, and the dictionary is emptied only when the pending or active list
    /// comes back empty.
    /// </summary>
    private static readonly Dictionary<string, RecentAcqQueueSequence> _recentlyActiveSequences_V2 =
        new Dictionary<string, RecentAcqQueueSequence>(); 
    private readonly IProgressNotifier _progressNotifier;
    private readonly IGwClientFactory _gwClientFactory;
    private readonly IAlmanacStateManager _almanacStateManager;
    private readonly IAcquisitionListener _acquisitionListener;
    private readonly IRunTimeEstimator _runTimeEstimator;
    private readonly IUpdateInstrumentStatusOnCloud _updateInstrumentStatusOnCloud;
    private readonly IInstrumentStatusTimer _instrumentStatusTimer;

    /// <summary>
    /// the client for the acquisition API
    /// </summary>
    private readonly AcquisitionServiceClient _acquisitionClient;
    private readonly ILocalAgentDb _localAgentDb;

    /// <summary>
    /// Default constructor for FoundationUpdateInstrumetStatusOnCloud
    /// </summary>
    public FoundationUpdateInstrumetStatusOnCloud(IGwClientFactory gwClientFactory,
        IProgressNotifier progressNotifier,
        IAlmanacStateManager almanacStateManager,
        IAcquisitionListener acquisitionListener,
        IRunTimeEstimator runTimeEstimator,
        IUpdateInstrumentStatusOnCloud updateInstrumentStatusOnCloud,
        IInstrumentStatusTimer instrumentStatusTimer,
        ILocalAgentDb localAgentDb)
    {
      _gwClientFactory = gwClientFactory;
      _almanacStateManager = almanacStateManager;
      _progressNotifier = progressNotifier;
      _acquisitionListener = acquisitionListener;
      _runTimeEstimator = runTimeEstimator;
      _updateInstrumentStatusOnCloud = updateInstrumentStatusOnCloud;
      _instrumentStatusTimer = instrumentStatusTimer;
      _localAgentDb = localAgentDb;
      // Taken from the static GetInstance rather than injected. Every run-state, sample, sequence
      // and device query in this class goes through it.
      _acquisitionClient = AcquisitionServiceClient.GetInstance();
    }

    /// <summary>
    /// Sends the device status and acquisition details to the cloud.
    /// </summary>
    public void UpdateDeviceStatusAndAcqDetail()
    {
      // Any exception in the body is logged with its message and swallowed, and nothing is sent.
      // That includes the unrecognised-status exception and Guid.Parse failures from the queue
      // builder.
      try
      {
        _progressNotifier.RaiseNotifyLogOnly(EventSource, $"Starting to update UpdateDeviceStatusAndAcqDetail from Foundation");

        // The gates run in a fixed order: cloud connect allowed, no agent update, token present,
        // Almanac enabled, listener connected. Only the first gate that fails gets reported.
        if (!_gwClientFactory.IsCloudConnectAllowed)
        {
          _progressNotifier.RaiseNotifyLogOnly(EventSource, $"UpdateDeviceStatusAndAcqDetail : IsCloudConnectAllowed - {_gwClientFactory.IsCloudConnectAllowed}");

          return;
        }

        if (IAConstants.IsAgentUpdateInProgress)
        {
          _progressNotifier.RaiseNotify(EventSource, "Agent update is in progress, skipping reporting status to cloud", ProgressNotifyColor.Yellow);
          return;
        }

        // A missing token is reported as a NotSetup cloud connection status rather than only being
        // logged.
        if (!ICAgentSettingsInstance.HasToken())
        {
          _progressNotifier.RaiseNotifyConnectionStatusEvent(ConnectionType.Cloud, ConnectionStatus.NotSetup);
          return;
        }

        // No need to push status if Almanac is disabled
        if (!_almanacStateManager.IsAlmanacEnabled)
        {
          _progressNotifier.RaiseNotifyLogOnly(EventSource, $"UpdateDeviceStatusAndAcqDetail :IsAlmanacEnabled - {_almanacStateManager.IsAlmanacEnabled}");

          return;
        }

        // A null listener counts as not connected, so the null-conditional in the log prints an
        // empty value.
        if (_acquisitionListener == null || !_acquisitionListener.IsConnected)
        {
          _progressNotifier.RaiseNotifyLogOnly("Agent", $"UpdateDeviceStatusAndAcqDetail _acquisitionListener - : {_acquisitionListener?.IsConnected}");
          _progressNotifier.RaiseNotify("Acquisition", "Not reporting instrument status because acquisition service is not running.", ProgressNotifyColor.Yellow);
          return;
        }

        UpdateInstrumentState updateState = new UpdateInstrumentState();

        // Get run manager status
        RunState runState;
        AcquisitionSample sample;
        // This call must come first. Its out values runState and sample feed ReadChro and the
        // timer flag below.
        updateState.RunManagerStatus = GetRunManagerStatus(out runState, out sample);
        _progressNotifier.RaiseNotifyLogOnly("Agent", $"UpdateDeviceStatusAndAcqDetail RunManagerStatus : {updateState.RunManagerStatus.StatusSummary}");

        updateState.AcqQueue = BuildAcqQueue_V2();
        updateState.DeviceStatuses = BuildDeviceStatuses();
        // The sample may be null when the run state has no active sample. ReadChro receives it as
        // is.
        updateState.RTUpdate = RealTimeChroMonitor.Instance.ReadChro(runState, sample);

        // The estimate is computed from the finished queue, including the completed sequences
        // added from the static dictionary.
        updateState.UpdateRuntimeEstimate = this._runTimeEstimator.Estimate(updateState.AcqQueue);

        // Anonymous sequnce fix SML-1182: sequence and vial name were defined by user before upload
        var currentSequenceId = updateState?.RunManagerStatus?.SequenceId;
        // The run status sequence ID comes from the run state's Guid.ToString(). It is matched
        // against queue sequence IDs from listener events by exact string equality.
        if (currentSequenceId != null)
        {
          AcqQueueSequence seqModel = updateState.AcqQueue.Sequences.Where(x => x.SequenceId == currentSequenceId).FirstOrDefault();
          // In anonymous sample mode the identifying fields of the run status are blanked before
          // sending. Fields such as the full raw file and method paths are left unchanged.
          if (seqModel != null && seqModel.IsAnonymousSampleMode)
          {
            updateState.RunManagerStatus.Rawfile = string.Empty;
            updateState.RunManagerStatus.SampleId = string.Empty;
            updateState.RunManagerStatus.Sequence = string.Empty;
            updateState.RunManagerStatus.VialPosition = string.Empty;
            updateState.RunManagerStatus.Instmethod = string.Empty;
            updateState.RunManagerStatus.SampleName = string.Empty;

            if (ICAgentSettingsInstance.InstSettings.RealTimeChroIsEnabled)
            {
              // The plot title is cleared only when real-time chro is enabled in settings and plot
              // data exists. RTUpdate itself is dereferenced here without a null check.
              if (updateState.RTUpdate.RealTimeChroData?.ChroPlotData != null)
              {
                updateState.RTUpdate.RealTimeChroData.ChroPlotData.Title = null;
              }
            }
          }
        }
        

        // After sending, the timer flag is set from the listener's view of runState or the paused
        // flag, so a paused run keeps the timer active.
        this._updateInstrumentStatusOnCloud.SendUpdateState(updateState);

        //enable the chromatogrpah timer if there is active runstate or paused
        _instrumentStatusTimer.IsRunStateActive = _acquisitionListener.IsRunstateActive(runState) || updateState.RunManagerStatus.IsPaused;
      }
      catch (Exception ex)
      {
        // Only the message is logged; the stack trace and exception type are lost.
        _progressNotifier.RaiseNotifyLogOnly(EventSource, $"UpdateDeviceStatusAndAcqDetail Exception Thrown: {ex.Message}");
      }
    }

    /// <summary>
    /// It builds the Device Statuses.
    /// </summary>
    /// <returns>DeviceStatusData[].</returns>
    private DeviceStatusData[] BuildDeviceStatuses()
    {
      // Produces one entry per device returned by GetDeviceStatus, in the same order. Status holds
      // the raw enum name and StatusDisplay holds its display text.
      List<DeviceStatusData> deviceStatuses = new List<DeviceStatusData>();
      IEnumerable<DeviceStatusInfo> deviceStatusList = _acquisitionClient.GetDeviceStatus();
      foreach (DeviceStatusInfo deviceInfo in deviceStatusList)
      {
        DeviceStatusData deviceStatusData = new DeviceStatusData
        {
          FoundationDeviceName = deviceInfo.Name,
          FoundationDeviceNameDisplay = deviceInfo.Description.GetInstrumentDescriptionDisplay(),
          Status = deviceInfo.Status.ToString(),
          StatusDisplay = deviceInfo.Status.GetDeviceStatusDisplay(),
          IsDetached = deviceInfo.IsDetached,
          IsError = deviceInfo.IsError
        };

        deviceStatuses.Add(deviceStatusData);
      }

      return deviceStatuses.ToArray();
    }

    /// <summary>
    /// Gets the status of the RunManager.
    /// </summary>
    /// <param name="runState">the current Foundation RunState</param>
    /// <param name="sampleOut">is the active sample. can be null.</param>
    /// <returns>RunManagerStatus.</returns>
    public RunManagerStatus GetRunManagerStatus(out RunState runState, out AcquisitionSample sampleOut)
    {
      // Four separate service queries are made: run state, instrument, sample and sequence. They
      // are not taken atomically, so they can reflect slightly different moments.
      RunStateInfo runStateInfo = _acquisitionClient.GetRunStateInfo();
      InstrumentInfo instrumentInfo = _acquisitionClient.GetInstrumentInfo();
      RunManagerStatus status = new RunManagerStatus();
      // The sample is looked up by the run state's sequence and sample IDs and may be null. In
      // that case every sample-derived field below stays null.
      AcquisitionSample sample = _acquisitionClient.GetSample(runStateInfo.SequenceId, runStateInfo.SampleId);
      AcquisitionSequence seq = _acquisitionClient.GetSequence(runStateInfo.SequenceId);


      int? sampleIndex = null;
      if (sample != null)
      {
        // The index comes only from the sequence's own sample list. A missing sequence or list
        // leaves it null, and no match is handled as -1 further down.
        sampleIndex = seq?.AcquisitionSamples?.FirstIndexMatch(s => s.Id == sample.Id);
      }

      status.SequenceId = runStateInfo.SequenceId.ToString();
      status.SampleName = sample?.SampleName;
      status.SampleId = sample?.SampleId;
      status.Instrument = instrumentInfo.Name;
      status.Sequence = seq?.Name;
      status.InstMethodFullPath = sample?.InstrumentMethodFileName;
      // The short method name is derived from the full instrument method path just set above.
      status.Instmethod = FormatHelper.FileNameFromFullPath(status.InstMethodFullPath);
      status.VialPosition = sample?.Vial;
      status.Rawfile = sample?.RawFileName;
      status.RawfileFullPath = sample?.RawFileNameFull;

      // The out value is assigned only after all queries succeed. If a query throws, the caller's
      // catch handles it.
      runState = runStateInfo.RunState; // <-- side-effect
      status.IsPaused = _acquisitionClient.IsPaused();

      status.Status = runStateInfo.RunState.ToString();
      status.RunStateDisplay = runStateInfo.RunState.GetRunManagerRunStateDisplay();

      // The summary is derived from the run state and the pause flag, which is queried separately
      // from the run state.
      status.StatusSummary = CalculateStatusSummary(runStateInfo.RunState, status.IsPaused);
      // With a sample at index 3 this gives "Seq Row # 3". With an unknown index it gives "Seq Row
      // # " with an empty suffix, and with no sample it gives null. The index is printed exactly
      // as returned.
      status.WorkingOn = sample == null ? null : "Seq Row # " + (sampleIndex == null || sampleIndex == -1 ? "" : sampleIndex.ToString());
      status.Operator = null;

      sampleOut = sample; // <-- side-effect - used in RTU
      return status;
    }

    private RunStateSummary CalculateStatusSummary(RunState runState, bool isPaused)
    {

      // The checks run in priority order. WaitToStart wins even when paused, and paused wins over
      // the numeric test. For example, a state with value 4 that is not paused gives Preparing,
      // while value 9 that is paused gives Paused.
      if (runState == RunState.WaitToStart)
      {
        return RunStateSummary.WaitingToStart;
      }

      if (isPaused)
      {
        return RunStateSummary.Paused;
      }

      // This relies on the numeric order of RunState. Any value at or below LastPreparingRunState
      // counts as preparing, and anything above falls through to Running.
      if ((int)runState <= LastPreparingRunState)
      {
        return RunStateSummary.Preparing;
      }

      // when in doubt, consider us may be running
      return RunStateSummary.Running;
    }

    #region Acquisition Queue

    /// <summary>
    /// It builds the acquisition queue.
    /// </summary>
    /// <returns>AcqQueue.</returns>
    private AcqQueue BuildAcqQueue_V2()
    {
      // The counters start at their defaults. RecentlyCompletedSequences_V2 fills them in after
      // the pending and ongoing sequences are added.
      AcqQueue acqQueue = new AcqQueue
      {
        Sequences = new List<AcqQueueSequence>()
      };

      //get pending/ongoing sequences
      foreach (AddSequenceActivityEventDetail addSequenceActivityEventDetail in _acquisitionListener.GetPendingOrActiveSequenceList())
      {
        // Guid.Parse throws on an ID that is not a GUID. That aborts the whole status update
        // through the caller's catch, not just this sequence.
        AcquisitionSequence acquisitionSequence = _acquisitionClient.GetSequence(Guid.Parse(addSequenceActivityEventDetail.SequenceId));
        // A sequence the service no longer knows is skipped with an orange notification, and it
        // does not appear in the queue.
        if (acquisitionSequence == null)
        {
          //raise KPI error
          _progressNotifier.RaiseNotify("Acquisition", "Unable to find sequence detail while building acquisition queue",
              ProgressNotifyColor.Orange);
          continue;
        }

        AcqSequenceStatus acqSequenceStatus;
        // Pending maps to Pending, while Started and Executing map to Ongoing. Any other event
        // type throws and ends the whole build.
        if (addSequenceActivityEventDetail.AddSequenceEventType == AddSequenceEventType.Pending)
        {
          acqSequenceStatus = AcqSequenceStatus.Pending;
        }
        else if (addSequenceActivityEventDetail.AddSequenceEventType == AddSequenceEventType.Started ||
                 addSequenceActivityEventDetail.AddSequenceEventType == AddSequenceEventType.Executing)
        {
          acqSequenceStatus = AcqSequenceStatus.Ongoing;
        }
        else
        {
          throw new Exception($"Sequence '{addSequenceActivityEventDetail.SequenceId}' Status '{addSequenceActivityEventDetail.AddSequenceEventType}' not recognized");
        }

        AcqQueueSequence acqQueueSequence = new AcqQueueSequence
        {
          Samples = new List<AcqQueueSample>(),
          SequenceId = addSequenceActivityEventDetail.SequenceId,
          SequenceName = addSequenceActivityEventDetail.SequenceName,
          Status = acqSequenceStatus,
          IsAnonymousSampleMode = addSequenceActivityEventDetail.IsAnonymousSampleMode,
          AnonymousSequenceNumber = addSequenceActivityEventDetail.AnonymousSequenceNumber
        };

        // The sequence is added before its samples are filled in. The same object is then stored
        // in the static dictionary by RecentlyCompletedSequences_V2.
        acqQueue.Sequences.Add(acqQueueSequence);

        bool isAcquireX = false;
        Guid sequenceId = Guid.Empty;
        if (Guid.TryParse(acqQueueSequence.SequenceId, out sequenceId))
        {
          isAcquireX = _acquisitionListener.IsAcquireXExperiment(sequenceId);
        }

        // In anonymous mode raw file names become "1", "2", and so on. The counter advances for
        // every sample built, including an AcquireX dummy sample that is then left out.
        int anonymousSampleIndex = 1;
        foreach (AcquisitionSample sample in acquisitionSequence.AcquisitionSamples)
        {
          // Sample status mapping: Completed gives Ended, Acquiring or Convoluting gives RUNNING,
          // and any other status gives WAITING.
          AcqQueueSample acqQueueSample = new AcqQueueSample()
          {
            Id = sample.Id.ToString(),
            RawFileName = acqQueueSequence.IsAnonymousSampleMode ? $"{anonymousSampleIndex++}" : sample.RawFileName,
            Status = sample.Status == SampleStatus.Completed ? AcqQueueSampleStatus.Ended
              : sample.Status == SampleStatus.Acquiring || sample.Status == SampleStatus.Convoluting ? AcqQueueSampleStatus.RUNNING : AcqQueueSampleStatus.WAITING,
            InstMethodFileName = sample.InstrumentMethodFileName
          };

          // AcquireX sequences may hold a placeholder sample with the fixed dummy ID. It is left
          // out so it never counts as a real queue entry.
          if (isAcquireX)
          {
            //don't add acquisition samples for the Aquire X dummy samples
            if (!sample.Id.Equals(AcquireXDummySampleId))
            {
              acqQueueSequence.Samples.Add(acqQueueSample);
            }
          }
          else
          {
            acqQueueSequence.Samples.Add(acqQueueSample);
          }
        }

        anonymousSampleIndex = 1;
      }

      RecentlyCompletedSequences_V2(acqQueue);
      return acqQueue;
    }

    /// <summary>
    /// Recently the completed sequences v 2.
    /// </summary>
    /// <param name="acqQueue">The ACQ queue.</param>
    private void RecentlyCompletedSequences_V2(AcqQueue acqQueue)
    {
      // When nothing is pending or active, all remembered sequences are forgotten. As a result the
      // completed lookup below finds nothing, and no completed sequences are reported.
      if (acqQueue.Sequences.Count == 0)
      {
        _recentlyActiveSequences_V2.Clear();
      }

      //get completed sequences
      foreach (AddSequenceActivityEventDetail addSequenceActivityEventDetail in _acquisitionListener.GetCompletedSequenceList())
      {
        RecentAcqQueueSequence completedAcqQueueSequence = null;
        // A completed sequence is shown only if it was remembered from an earlier build. Its
        // remembered snapshot is reused with every sample forced to Ended.
        if (_recentlyActiveSequences_V2.TryGetValue(addSequenceActivityEventDetail.SequenceId, out completedAcqQueueSequence))
        {
          //COMPLETED: convert running acq queue sequences to completed acq queue sequences and insert at the top - order of sequences is for display
          completedAcqQueueSequence.Sequence.Status = AcqSequenceStatus.Completed;
          foreach (AcqQueueSample sample in completedAcqQueueSequence.Sequence.Samples)
          {
            sample.Status = AcqQueueSampleStatus.Ended;
          }

          // Each completed sequence is inserted at the front, so the last one in the completed
          // list ends up first.
          acqQueue.Sequences.Insert(0, completedAcqQueueSequence.Sequence);
        }
      }

      //update recently completed sequences with additional completed sequences & remove duplicates with current sequences
      foreach (AcqQueueSequence aqSeq in acqQueue.Sequences)
      {
        // Every sequence now in the queue, including the re-added completed ones, is stored again
        // with the current time. Completed sequences therefore keep appearing while any sequence
        // stays queued.
        RecentAcqQueueSequence recentSeq = new RecentAcqQueueSequence
        {
          Sequence = aqSeq
        };

        recentSeq.DateAdded = DateTime.Now;
        if (!_recentlyActiveSequences_V2.ContainsKey(aqSeq.SequenceId))
        {
          _recentlyActiveSequences_V2.Add(aqSeq.SequenceId, recentSeq);
        }
        else
        {
          _recentlyActiveSequences_V2[aqSeq.SequenceId] = recentSeq;
        }

        // Totals accumulate over all listed sequences. For example, an ongoing sequence with 3
        // samples (1 Ended) plus a completed one with 2 gives 5 total and 3 completed samples, and
        // 2 sequences with 1 completed.
        acqQueue.Queue_SamplesTotal += aqSeq.Samples.Count;
        acqQueue.Queue_SamplesCompleted += aqSeq.Samples.Count(m => m.Status == AcqQueueSampleStatus.Ended);
      }


      // Update sequence status totals
      acqQueue.Queue_SequencesTotal = acqQueue.Sequences.Count;
      acqQueue.Queue_SequencesCompleted = acqQueue.Sequences.Count(m => m.Status == AcqSequenceStatus.Completed);
    }

    #endregion

  }

}
