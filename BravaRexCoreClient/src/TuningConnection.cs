/*
 * Wraps the tuning service behind ITuningConnection, reaching it either over a WCF named pipe or
 * through an in-process server resolved from the IoC container. Initialize must run first: it
 * loads knob metadata, stores the chosen endpoint in the tuning field and discards pending
 * proposals, and the query and change methods then call through that field. Server controls are
 * copied into client types and merged with metadata for names, units and ratios, while client
 * proposals are translated back the other way. Subscribers hear about applied or proposed changes,
 * and a background thread raises GraphicsDriverReset whenever a global named event is signalled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using System.Xml;
using BravaRex.Common;
using XtuCoreClient;
using XtuMetadata;

namespace BravaRex.Core.Client
{
    /// <summary>
    /// Signature of OnProposeChanges handlers: the per-control results of a proposal, plus whether
    /// any of them needs a reboot.
    /// </summary>
    public delegate void ProposeChangesDelegate(List<ClientTuningProposalResult> proposalDelta, bool requiresReboot);

    /// <summary>
    /// In-process server reached through IoC; TuningConnection uses its Tuning endpoint when
    /// connecting directly and calls Stop on it in Close and Restart.
    /// </summary>
    public interface IDirectServerConnection
    {
        void Initialize();
        void Stop();
        IXtuMonitoring Monitoring { get; }
        IXtuServiceInfo ServiceInfo { get; }
        IXtuTuning Tuning { get; }
        void UpdateSimulationFile(string path);
    }

    public interface IMonitoringConnection
    {
        List<ClientMonitor> GetAvailableMonitors();

        decimal GetValue(uint id);

        bool MonitorIsReady(uint id);

        void Initialize(bool directConnect);

        void Close();

        void Ping();
    }

    public interface IServiceInfoConnection
    {
        void Initialize(bool directConnect);
        bool IsWatchdogRunning();

        bool TryLookupIntItem(string itemId, out int value);

        bool TryLookupItem(string itemId, out string value);
    }

    public interface ITuningConnection
    {
        event Action OnApplyChanges;

        event ProposeChangesDelegate OnProposeChanges;

        event Action GraphicsDriverReset;

        TuningResult ApplyChanges(bool forceRestart);

        void Close();

        List<ClientTuningProposalResult> DiscardChanges();

        void Dispose();

        List<ClientTuningControl> GetAvailableControls();

        ClientTuningProfile GetDefaultProfile();

        List<List<ClientTuningProposal>> GetXmpProfiles();

        List<CoreDrive> GetDrives();

        void Initialize(bool directConnect);

        TuningResult ProposeChange(
            List<ClientTuningProposal> proposals,
            out List<ClientTuningProposalResult> proposalDelta,
            out bool requiresReboot,
            bool isProfile = false);

        void Restart();
    }

    /// <summary>
    /// Holds one tuning endpoint for its lifetime; the constructor starts the graphics reset
    /// watcher, and Initialize has to be called before the tuning methods can work.
    /// </summary>
    public class TuningConnection : IDisposable, ITuningConnection
    {
        #region static

        /// <summary>
        /// The Global\ prefix puts the event in the machine-wide namespace, so another session or a
        /// service can signal the same event this client waits on.
        /// </summary>
        private const string GraphicsDriverResetEventName = "Global\\XtuGraphicsControlsResetEvent";

        private const string GraphicsDriverResetEventThreadName = "GraphicsDriverResetEventWatch";

        /// <summary>
        /// Fixed Id given to every generated default profile, so the default is always recognised
        /// under the same Guid.
        /// </summary>
        private static Guid defaultGuid = new Guid("{B482F422-8810-4D32-ACFE-FD4A2D93AB24}");

        [SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", Justification = "This is used for debugging", MessageId = "System.Reflection.Assembly.LoadFile")]
        private static IXtuTuning ConnectDirect()
        {
            // Each call resolves the registered IDirectServerConnection again and returns its
            // Tuning endpoint, with no pipe and no Connect handshake.
            return IoC.Resolve<IDirectServerConnection>().Tuning;
        }

        /// <summary>
        /// Returns the number of decimal places d has once cut to at most max places. Example with
        /// 1.25 and max 8: 1.25 × 100000000 truncates to 125000000, and dividing back gives 1.25,
        /// whose scale is 2.
        /// </summary>
        private static uint DetermineNumDecimalPlaces(decimal d, int max)
        {
            // decimal.MaxValue is sent back as 0 before any scaling, since multiplying it by
            // 10^max would overflow and throw.
            if (d == decimal.MaxValue)
            {
                return 0;
            }

            decimal maxDecimal = (decimal)Math.Pow(10, max);

            d = d * maxDecimal;
            // Truncating rather than rounding drops every digit past max places, so 0.123456789
            // with max 8 becomes 0.12345678 and reports 8.
            d = decimal.Truncate(d);
            d = d / maxDecimal;
            
            int[] bits = decimal.GetBits(d);
            // A decimal keeps its scale (digits after the point) in bits 16 to 23 of the fourth
            // int from GetBits, which this mask and shift pull out.
            uint scale = ((uint)bits[3] & 0x00FF0000) >> 16;
            return scale;
        }

        #endregion

        #region ITuningConnection Members

        /// <summary>
        /// Subscribe and unsubscribe without a lock: each pass builds a new delegate from the value
        /// it read and retries whenever another thread changed the field in between.
        /// </summary>
        public event Action OnApplyChanges
        {
            add
            {
                Action initialValue = applyChangesEvent;
                Action comparand;
                do
                {
                    comparand = initialValue;
                    Action desired = (Action)Delegate.Combine(comparand, value);
                    initialValue = Interlocked.CompareExchange(ref applyChangesEvent, desired, comparand);
                } while (initialValue != comparand);
            }

            remove
            {
                Action initialValue = applyChangesEvent;
                Action comparand;
                do
                {
                    comparand = initialValue;
                    Action desired = (Action)Delegate.Remove(comparand, value);
                    initialValue = Interlocked.CompareExchange(ref applyChangesEvent, desired, comparand);
                } while (initialValue != comparand);
            }
        }

        /// <summary>
        /// The same compare-and-swap retry loop as OnApplyChanges, applied to the proposal
        /// notification delegate.
        /// </summary>
        public event ProposeChangesDelegate OnProposeChanges
        {
            add
            {
                ProposeChangesDelegate initialValue = proposeChangesEvent;
                ProposeChangesDelegate comparand;
                do
                {
                    comparand = initialValue;
                    ProposeChangesDelegate desired = (ProposeChangesDelegate)Delegate.Combine(comparand, value);
                    initialValue = Interlocked.CompareExchange(ref proposeChangesEvent, desired, comparand);
                } while (initialValue != comparand);
            }

            remove
            {
                ProposeChangesDelegate initialValue = proposeChangesEvent;
                ProposeChangesDelegate comparand;
                do
                {
                    comparand = initialValue;
                    ProposeChangesDelegate desired = (ProposeChangesDelegate)Delegate.Remove(comparand, value);
                    initialValue = Interlocked.CompareExchange(ref proposeChangesEvent, desired, comparand);
                } while (initialValue != comparand);
            }
        }

        /// <summary>
        /// The same lock-free loop; the field starts out as a no-op delegate, so subscribers are
        /// combined onto it.
        /// </summary>
        public event Action GraphicsDriverReset
        {
            add
            {
                Action initialValue = graphicsDriverResetEvent;
                Action comparand;
                do
                {
                    comparand = initialValue;
                    Action desired = (Action)Delegate.Combine(comparand, value);
                    initialValue = Interlocked.CompareExchange(ref graphicsDriverResetEvent, desired, comparand);
                } while (initialValue != comparand);
            }
            remove
            {
                Action initialValue = graphicsDriverResetEvent;
                Action comparand;
                do
                {
                    comparand = initialValue;
                    Action desired = (Action)Delegate.Remove(comparand, value);
                    initialValue = Interlocked.CompareExchange(ref graphicsDriverResetEvent, desired, comparand);
                } while (initialValue != comparand);
            }
        }

        public TuningConnection()
        {
            // A background thread does not keep the process alive, so the watcher, which has no
            // stop signal, ends with the process.
            Thread graphicsDriverResetEventWatchThread =
                new Thread(GraphicsDriverNotificationProc)
                {
                    Name = GraphicsDriverResetEventThreadName,
                    IsBackground = true
                };
            graphicsDriverResetEventWatchThread.Start();
        }

        ~TuningConnection()
        {
            // The finalizer passes false, so Dispose(bool) only marks the object as disposed and
            // leaves the channel factory untouched.
            Dispose(false);
        }

        public void Close()
        {
            // A pipe connection has nothing to stop here; only the in-process server is told to
            // stop.
            if (directConnection)
            {
                IoC.Resolve<IDirectServerConnection>().Stop();
            }
        }

        public void Restart()
        {
            // The in-process server is stopped before the tuning endpoint is asked to restart.
            if (directConnection)
            {
                IoC.Resolve<IDirectServerConnection>().Stop();
            }

            tuning.Restart();
        }

        /// <summary>
        /// Copies the server's XMP profiles into client proposals, keeping only Id and Value and
        /// the same nesting; a null reply gives an empty outer list.
        /// </summary>
        public List<List<ClientTuningProposal>> GetXmpProfiles()
        {
            List<List<ClientTuningProposal>> xmpProposals = new List<List<ClientTuningProposal>>();

            List<List<XtuTuningProposal>> result = tuning.GetXmpProfiles();

            if (result != null)
            {
                foreach (List<XtuTuningProposal> row in result)
                {
                    List<ClientTuningProposal> column = new List<ClientTuningProposal>();
                    foreach (var item in row)
                    {
                        column.Add(
                            new ClientTuningProposal
                            {
                                Id = item.Id,
                                Value = item.Value
                            });
                    }
                    xmpProposals.Add(column);
                }
            }
            return xmpProposals;
        }

        public List<CoreDrive> GetDrives()
        {
            return tuning.GetDrives();
        }

        /// <summary>
        /// Builds the default profile from the controls' default values; HWBOT-capable platforms
        /// also get N/A score and temperature fields and are barred from export.
        /// </summary>
        public ClientTuningProfile GetDefaultProfile()
        {
            ClientTuningProfile defaultProfile;

            if (IoC.Resolve<IUiPlatformDetect>().IsHWBOTSupported)
            {
                defaultProfile = new ClientTuningProfile
                {
                    Id = defaultGuid,
                    IsUserVisible = true,
                    Name = "Default",
                    Order = 0,
                    Score = "N/A",
                    MaxProcFrequency = "N/A",
                    HighestCPUTemperature = "N/A",
                    PreventExport = true,
                    OverclockingRestricted = false,
                    EngineeringSample = false
                };
            }
            else
            {
                defaultProfile = new ClientTuningProfile
                {
                    Id = defaultGuid,
                    IsUserVisible = true,
                    Name = "Default",
                    Order = 0,
                };
            }

            // Read-only controls are left out, so the profile holds only settings that can be
            // applied, and so are the memory modules' XMP profiles, which profiles do not carry
            // (the GUI keeps them out of saved profiles and gives them no default). Values are
            // stored as text.
            foreach (ClientTuningControl control in GetAvailableControls())
            {
                if (!(control.ReadOnly) && !ControlIdHelper.IsXmpControl(control.Id))
                {
                    ClientTuningProfile.ControlSetting cs = new ClientTuningProfile.ControlSetting();
                    cs.Id = control.Id;
                    // The value is stored as text through ToString, and RebootRequired is carried
                    // over so applying the default profile can tell which settings need a reboot.
                    cs.Value = control.DefaultValue.ToString();
                    cs.RebootRequired = control.RequiresReboot;
                    defaultProfile.ControlSettings.Add(cs);
                }
            }
            return defaultProfile;

        }

        /// <summary>
        /// Asks the server to drop pending proposals and returns the values each control falls back
        /// to; any exception is logged and the results gathered so far are returned, so the list
        /// may be empty or partial.
        /// </summary>
        public List<ClientTuningProposalResult> DiscardChanges()
        {
            List<ClientTuningProposalResult> results = new List<ClientTuningProposalResult>();

            try
            {
                List<XtuTuningProposalResult> temp;

                tuning.DiscardChanges(out temp);

                if (temp != null)
                {
                    foreach (XtuTuningProposalResult r in temp)
                    {
                        ClientTuningProposalResult result = new ClientTuningProposalResult();
                        result.Id = r.Id;
                        result.Value = r.Value;
                        result.Enabled = r.Enabled;
                        result.RebootRequired = r.RebootRequired;
                        results.Add(result);
                    }
                }
            }
            catch (Exception e)
            {
                Log.LogError(e.ToString(), "Exception was thrown while attempting to discard proposed changes.");
            }
            return results;
        }

        /// <summary>
        /// Rebuilds the control list from the server on every call, with one GetControl round trip
        /// per id, so each caller gets fresh objects that reflect current server values.
        /// </summary>
        public List<ClientTuningControl> GetAvailableControls()
        {
            List<ClientTuningControl> controls = new List<ClientTuningControl>();

            try
            {
                List<uint> ids = tuning.GetControlIds();

                if (ids == null)
                {
                    Log.LogError("Get Control Ids call returned null from server");
                    return controls;
                }

                foreach (uint id in ids)
                {
                    // A failure on one id is logged and that control is skipped, so the other
                    // controls are still returned.
                    try
                    {
                        XtuTuningControl control = tuning.GetControl(id);
                        ClientTuningControl ctc = CreateClientControl(control);
                        if (ctc != null)
                        {
                            controls.Add(ctc);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex, "Exception occurred obtaining control for id: " + id);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception communicating with server");
            }
            return controls;
        }

        /// <summary>
        /// The server call is outside the try, so its exceptions reach the caller and no handler
        /// runs; only exceptions from subscribers are caught and logged.
        /// </summary>
        public TuningResult ApplyChanges(bool forceRestart)
        {
            TuningResult result = tuning.ApplyChanges(forceRestart);

            try
            {
                if (applyChangesEvent != null)
                {
                    applyChangesEvent();
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception applying changes");
            }

            return result;
        }

        /// <summary>
        /// Translates client proposals to server proposals and returns the server's verdict; on
        /// success proposalDelta holds one entry per control the server reports as affected, and
        /// otherwise it stays empty.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Design",
            "CA1062:Validate arguments of public methods",
            MessageId = "1",
            Justification="Suppression makes no sense")]
        public TuningResult ProposeChange(
            List<ClientTuningProposal> proposals,
            out List<ClientTuningProposalResult> proposalDelta,
            out bool requiresReboot,
            bool isProfile = false)
        {
            // The out parameters are set before any early return, so callers always get a non-null
            // delta and false for reboot on empty input.
            requiresReboot = false;
            proposalDelta = new List<ClientTuningProposalResult>();

            Contract.Assert(proposals != null, "Input proposal list was null");

            if (proposals == null || proposals.Count == 0)
            {
                // return true in this case since nothing was proposed
                return new TuningResult();
            }

            List<XtuTuningProposal> xtuProposals = new List<XtuTuningProposal>();
            foreach (ClientTuningProposal proposal in proposals)
            {
                XtuTuningProposal xtuProposal = new XtuTuningProposal();
                xtuProposal.Id = proposal.Id;
                xtuProposal.Value = proposal.Value;
                xtuProposals.Add(xtuProposal);
            }

            List<XtuTuningProposalResult> result;

            // isProfile is passed through unchanged; requiresReboot takes whatever the server
            // reports, even when the proposal is rejected.
            TuningResult validChanges = tuning.ProposeChange(xtuProposals, out result, out requiresReboot, isProfile);

            // TuningResult is tested as a condition here, and a null result list is treated like a
            // rejection, leaving proposalDelta empty.
            if (validChanges && result != null)
            {
                proposalDelta = new List<ClientTuningProposalResult>();

                List<ClientTuningControl> controls = GetAvailableControls();

                // A result whose Id matches no available control is logged but still goes into the
                // delta, so subscribers see every result the server reported.
                foreach (XtuTuningProposalResult curItem in result)
                {
                    ClientTuningControl cacheItem = controls.FirstOrDefault(
                        (p => p.Id == curItem.Id));

                    if (cacheItem == null)
                    {
                        Log.LogError("Unable to match proposal delta result to available control item for id: " +
                                     curItem.Id);
                    }
                    else
                    {
                        cacheItem.ProposedValue = curItem.Value;
                        cacheItem.Enabled = curItem.Enabled;
                    }

                    ClientTuningProposalResult dr = new ClientTuningProposalResult();
                    dr.Id = curItem.Id;
                    dr.Value = curItem.Value;
                    dr.Enabled = curItem.Enabled;
                    dr.RebootRequired = curItem.RebootRequired;

                    proposalDelta.Add(dr);
                }
            }

            // Subscribers are notified whether the proposal succeeded or not; a rejected one gives
            // them an empty delta with the server's reboot flag.
            if (proposeChangesEvent != null)
            {
                try
                {
                    proposeChangesEvent(proposalDelta, requiresReboot);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex, "Exception notifying that changes have been proposed");
                }
            }

            return validChanges;
        }

        #endregion

        public void Initialize(bool directConnect)
        {
            // Metadata is loaded before connecting because CreateClientControl looks names, units
            // and ratios up in it for every control.
            knobMetadata = new KnobMetadataManager();
            knobMetadata.Initialize();
            if (directConnect)
            {
                directConnection = true;
                tuning = ConnectDirect();
            }
            else
            {
                tuning = Connect();
            }

            // Connect returns null on failure, in which case tuning stays null and the initial
            // discard is skipped.
            if (tuning != null)
            {
                List<XtuTuningProposalResult> discardResult;
                tuning.DiscardChanges(out discardResult); // to set initial state
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Standard dispose pattern: releases the channel factory and stops the finalizer from
        /// running again.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private void GraphicsDriverNotificationProc()
        {
            Log.LogInformation("Graphics driver reset event watcher thread started");
            // Opens or creates the named manual-reset event; being manual-reset, it stays
            // signalled until Reset is called below.
            using (var m_syncEvent = new EventWaitHandle(false, EventResetMode.ManualReset, GraphicsDriverResetEventName))
            {
                // WaitOne with no timeout only comes back true, so the loop runs for the life of
                // the process and the closing log line is reached only through an exception.
                while (m_syncEvent.WaitOne())
                {
                    Log.LogInformation("Graphics driver reset event triggered");
                    try
                    {
                        // Invoked with no null check, which works because the field starts as a
                        // no-op delegate; a handler's exception is logged so the watcher keeps
                        // running.
                        graphicsDriverResetEvent();
                    }
                    catch (Exception ex)
                    {
                        Log.LogError(ex, "Exception notifying that the graphics driver was reset");
                    }
                    // Resetting after the handlers run re-arms the event so the next signal wakes
                    // the loop again instead of spinning on a still-set event.
                    m_syncEvent.Reset();
                }
            }
            Log.LogWarning("Graphics driver reset event watcher thread stopped");
        }

        #region Private

        /// <summary>
        /// Builds the named-pipe channel factory once, shared under synchObject, then opens a fresh
        /// channel and checks it with the service's own Connect call; returns null if that is false
        /// or throws.
        /// </summary>
        private IXtuTuning Connect()
        {
            IXtuTuning iXtuTuning = null;

            lock (synchObject)
            {
                if (tuningChannelFactory == null)
                {
                    NetNamedPipeBinding namedPipeBinding = new NetNamedPipeBinding();
                    // Streamed transfer together with the raised MaxReceivedMessageSize below lets
                    // large replies through without being buffered whole.
                    namedPipeBinding.TransferMode = TransferMode.Streamed;
                    XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();
                    quotas.MaxArrayLength = 250000;
                    quotas.MaxBytesPerRead = 4096;
                    quotas.MaxDepth = 32;
                    quotas.MaxNameTableCharCount = 16384;
                    quotas.MaxStringContentLength = 8192;
                    namedPipeBinding.ReaderQuotas = quotas;
                    namedPipeBinding.MaxReceivedMessageSize = 20971520; // 20MB to accommodate large graph profiles
                    const string tuningUri = "net.pipe://localhost/ExtremeTuningUtility/Tuning";
                    tuningChannelFactory = new ChannelFactory<IXtuTuning>(namedPipeBinding, tuningUri);
                    ContractDescription contract = tuningChannelFactory.Endpoint.Contract;
                    // Every operation of the contract gets MaxItemsInObjectGraph raised to
                    // int.MaxValue, adding a serializer behavior to an operation that has none, so
                    // large control lists are not rejected during deserialization.
                    foreach (OperationDescription operation in contract.Operations)
                    {
                        DataContractSerializerOperationBehavior dataContractBehavior =
                                 operation.Behaviors.Find<DataContractSerializerOperationBehavior>()
                             as DataContractSerializerOperationBehavior;
                        if (dataContractBehavior == null)
                        {
                            dataContractBehavior = new DataContractSerializerOperationBehavior(operation);
                            operation.Behaviors.Add(dataContractBehavior);
                        }
                        dataContractBehavior.MaxItemsInObjectGraph = int.MaxValue;
                    }
                    // Allow the server to access my identity for authentication/authorization checks.
                    tuningChannelFactory.Credentials.Windows.AllowedImpersonationLevel = TokenImpersonationLevel.Impersonation;
                }
                
                // The channel is created inside the lock so the factory cannot change under it,
                // but the Connect round trip happens after the lock is released.
                iXtuTuning = tuningChannelFactory.CreateChannel();
            }

            try
            {
                if (iXtuTuning.Connect())
                {
                    Log.LogInformation("Connection established to server");
                    return iXtuTuning;
                }
                
                Log.LogError("Connection attempt to XTU server returned false");
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception occurred attempting to connect to XTU server");
            }

            return null;
        }

        /// <summary>
        /// Safe to call more than once; the disposed flag makes every later call do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    if (tuningChannelFactory != null)
                    {
                        ((IDisposable)tuningChannelFactory).Dispose();
                        tuningChannelFactory = null;
                    }
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Copies the server's control fields, works out how many decimals its supported values
        /// need, and adds display metadata from the knob table.
        /// </summary>
        private ClientTuningControl CreateClientControl(XtuTuningControl control)
        {
            ClientTuningControl result = new ClientTuningControl();
            result.Id = control.Id;
            result.ActiveValue = control.ActiveValue;
            result.DefaultValue = control.DefaultValue;
            result.ProposedValue = control.ProposedValue;
            result.BootValue = control.BootValue;
            result.SupportedValues = control.SupportedValues;
            result.RequiresReboot = control.RequiresReboot;
            result.ReadOnly = control.ReadOnly;
            result.Enabled = control.Enabled;
            result.IsFavoredCore = control.IsFavoredCore;

            if (control.SupportedValues != null && control.SupportedValues.Count > 0)
            {
                // TrailLength is the largest decimal-place count across the supported values,
                // capped at 8; for 1, 1.5 and 1.25 it comes out as 2.
                result.TrailLength = control.SupportedValues.Select((p => DetermineNumDecimalPlaces(p, 8))).Max();
            }

            KnobMetadata knob;
            
            if (knobMetadata.TryGetKnob(control.Id, out knob))
            {
                result.Name = knob.Name;
                result.Description = knob.Description;
                result.Category = knob.Category;
                result.ShowDisabled = knob.ShowDisabled;
                result.Units = knob.Units;
                result.ControlType = knob.ControlType;
                result.Enumeration = knob.Enumeration;
                result.CategoryOrder = knob.CategoryOrder;
                if (!string.IsNullOrEmpty(knob.Ratio))
                {
                    decimal converted = 0;
                    // The ratio is always parsed with en-US rules so a '.' separator works on any
                    // machine culture; text that fails to parse leaves Ratio unset.
                    if (decimal.TryParse(
                        knob.Ratio,
                        NumberStyles.Float,
                        new CultureInfo("en-US"),
                        out converted))
                    {
                        result.Ratio = converted;
                    }
                }
            }
            else if ((control.Id & (uint)(0xF0 << 20)) != 0)
            {
                if (knobMetadata.TryGetKnob(control.Id & (0xF0U << 20), out knob))
                {
                    result.Name = knob.Name;
                    result.Description = knob.Description;
                    result.Category = knob.Category;
                    result.ShowDisabled = knob.ShowDisabled;
                    result.Units = knob.Units;
                    result.ControlType = knob.ControlType;
                    result.Enumeration = knob.Enumeration;
                    result.CategoryOrder = knob.CategoryOrder;
                    if (!string.IsNullOrEmpty(knob.Ratio))
                    {
                        decimal converted = 0;
                        if (decimal.TryParse(
                            knob.Ratio,
                            NumberStyles.Float,
                            new CultureInfo("en-US"),
                            out converted))
                        {
                            result.Ratio = converted;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The server's tuning endpoint this connection chose, pipe or in-process; null until
        /// Initialize has connected.
        /// </summary>
        internal IXtuTuning Server
        {
            get { return tuning; }
        }

        #region Members

        /// <summary>
        /// Backing fields for the three events, swapped atomically by the accessors above.
        /// </summary>
        private Action applyChangesEvent;

        private ProposeChangesDelegate proposeChangesEvent;

        private Action graphicsDriverResetEvent = () => { };

        /// <summary>
        /// Guards the creation of the channel factory and of each channel in Connect.
        /// </summary>
        private object synchObject = new object();

        /// <summary>
        /// Created on the first pipe connection and reused by later ones; released only through
        /// Dispose(true).
        /// </summary>
        private ChannelFactory<IXtuTuning> tuningChannelFactory;

        private bool disposed;

        private KnobMetadataManager knobMetadata;

        /// <summary>
        /// Set only when Initialize connects directly; Close and Restart stop the in-process server
        /// only when it is true.
        /// </summary>
        private bool directConnection;

        /// <summary>
        /// Endpoint every tuning call goes through; null before Initialize or when the pipe
        /// connection failed.
        /// </summary>
        private IXtuTuning tuning;

        #endregion

        #endregion
    }
}
