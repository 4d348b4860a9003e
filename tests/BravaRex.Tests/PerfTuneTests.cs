using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BravaRex.Common;
using BravaRex.Core.Client;
using Intel.Benchmark.SDK.Profile;
using Intel.Overclocking.SDK.Profile;
using Intel.Overclocking.SDK.ServiceInfo;
using Intel.Overclocking.SDK.Tuning;
using PerfTune;
using PerfTune.Interfaces;
using PerfTune.Managers;
using PerfTune.ViewModels;
using PerfTuneCommon.DataClasses;
using PerfTuneCommon.Interfaces;
using Xtu3ServiceLayer;
using Xunit;

namespace BravaRex.Tests
{
    /// <summary>
    /// PerfTune's managers joined as AppManager.SetupIoc joins them after ConnectToService
    /// with /DIRECT, over the service layer that ServiceLayerTests starts in this process.
    /// AppManager itself derives from the WPF Application, which Mono lacks, so its registrations
    /// of the classes that load without WPF are made here in its order. The user's answers come
    /// from the few classes below, in place of the windows (the file dialog, the message box, the
    /// tuning error window, the benchmarking screen) that Mono cannot load.
    /// </summary>
    [Collection(EngineTests.SharedContainer)]
    public class PerfTuneTests
    {
        private const string OneCoreTurboRatio = "29";
        private const string CacheVoltageOffset = "79";
        private const string PackageTemperature = "2701131777";

        private static ManualTuningManager tuning;
        private static ProfileManager profiles;
        private static readonly Answers answers = new Answers();

        /// <summary>
        /// The user: picks the file given, sees messages and tuning errors as the windows would
        /// show them, and has no benchmark result. It also takes RestartManager's place, which
        /// would schedule this program to start at the next logon.
        /// </summary>
        private class Answers : IFilePicker, IMessageBox, IErrorReporter, IBenchmarking, IRestartManager
        {
            public readonly List<bool> StartsOnReboot = new List<bool>();
            public string File = string.Empty;
            public bool? Answer = true;
            public readonly List<string> Messages = new List<string>();
            public readonly List<TuningErrorWindowViewModel> Errors = new List<TuningErrorWindowViewModel>();

            public string PickFile(string fileName, FilePickerType pickerType) => File;
            public bool? PromptYesNo(string caption, string message, string yesCaption, string noCaption, bool showCancel = false) => Answer;
            public void PromptOk(string caption, string message, string okayCaption, string automationId = null) => Messages.Add(message);
            public void PromptOkWithHelp(string caption, string message, string okayCaption, string helpTopic) => Messages.Add(message);
            public bool? PromptCheckbox(string caption, string message, string checkboxMessage, string okayCaption, string automationId = null) => false;

            // As ErrorReporter shows the error: its window's view model, when it lists any.
            public void ReportError(TuningError error) => Errors.Add(new TuningErrorWindowViewModel(error));

            public void CompareOnline() { }
            public XtuBenchmarkData GetBenchData(out bool pwrSource, out bool pwrPlan)
            {
                pwrSource = pwrPlan = false;
                return new XtuBenchmarkData();
            }

            public void MultipleRun(BenchmarkMode mode, string source = "AdvancedView") { }
            public void RestoreBenchData() { }
            public void StopBench() { }
            public event Action<HwbotProfileUploadStatus, BenchmarkMode> ProfileUploadStatus { add { } remove { } }

            public void StartOnReboot(bool isRetartRquiredApply) => StartsOnReboot.Add(isRetartRquiredApply);
            public void CleanupReboot() { }
            public void CleanupRebootIfNecessary() { }
        }

        public PerfTuneTests()
        {
            if (tuning == null)
            {
                Setup();
            }

            // Each test starts from the default values, nothing proposed.
            Model.ProposeChange(profiles.DefaultProfile.TuningProfile, true, out _);
            tuning.ApplyChanges(false, false);
            answers.Errors.Clear();
            answers.Messages.Clear();
        }

        private static void Setup()
        {
            // ConnectToService with /DIRECT and the service layer's models.
            new ServiceLayerTests();
            var profilesModel = new Xtu3ProfilesModel();
            profilesModel.Initialize();

            // SetupIoc, in its order.
            IoC.RegisterInstance<IShutdownManager>(new ShutdownManager());
            IoC.RegisterSingleton(typeof(IOperationNotifier), typeof(ManualTuningManager).Assembly.GetType("PerfTune.Managers.OperationNotifier"));
            IoC.RegisterInstance<IErrorReporter>(answers);
            IoC.RegisterSingleton<IControlSettings, ControlSettings>();
            IoC.RegisterSingleton<ISavedSettings, SavedDbSettings>();
            IoC.RegisterInstance<IStateManager>(new StateManager());
            IoC.RegisterSingleton<ITelemetryManager, TelemetryManager>();
            IoC.RegisterInstance<IDapSettings>(new DapSettingsManager());
            IoC.RegisterInstance<IMonitorSettings>(new MonitorSettings());
            IoC.RegisterSingleton<IInputManager, InputManager>();
            IoC.RegisterInstance<IMessageBox>(answers);
            IoC.RegisterInstance<IFilePicker>(answers);
            IoC.RegisterInstance<IProfilesModel>(profilesModel);
            IoC.RegisterInstance<IRestartManager>(answers);
            tuning = new ManualTuningManager();
            tuning.Initialize();
            IoC.RegisterInstance<IManualTuningManager>(tuning);
            profiles = new ProfileManager();
            IoC.RegisterInstance<IProfileManager>(profiles);
            IoC.RegisterInstance<IBenchmarking>(answers);
        }

        private static IPerfTuneModel Model => IoC.Resolve<IPerfTuneModel>();

        private static TuningControl ModelControl(string id)
        {
            return Model.GetAllControls().Single(c => c.Id == id);
        }

        private static decimal Value(XtuTuningChangeList values, string id)
        {
            return values.ProposedValues.Single(v => v.ControlId == id).ProposedValue.Value;
        }

        /// <summary>
        /// A value proposed through ManualTuningManager is applied, and a discarded one forgotten.
        /// </summary>
        [Fact]
        public void ManualTuningAppliesWhatIsProposedAndForgetsADiscard()
        {
            int stateChanges = 0;
            tuning.OnTuningStateChanged += (sender, e) => stateChanges++;
            Assert.True(tuning.ProposeChange(tuning.GetTuningControlForControlId(uint.Parse(OneCoreTurboRatio)), new TuningValue { Value = 57 }));
            Assert.Equal((1, true, false), (tuning.GetProposedChangesCount(), tuning.ApplyValid, tuning.RebootRequired));
            Assert.True(stateChanges > 0);

            answers.StartsOnReboot.Clear();
            Assert.True(tuning.ApplyChanges(false, false));
            Assert.Equal((57m, 0), (Value(tuning.GetActiveProfile(), OneCoreTurboRatio), tuning.GetProposedChangesCount()));
            Assert.Equal(new[] { false }, answers.StartsOnReboot);
            Assert.Empty(answers.Errors);
            // Only a core ratio is off its default: the default profile counts as active when
            // core ratios are ignored (the compact view's revert button).
            Assert.Equal((false, true), (tuning.IsDefaultProfileActive(false), tuning.IsDefaultProfileActive(true)));

            Assert.True(tuning.ProposeChange(tuning.GetTuningControlForControlId(uint.Parse(OneCoreTurboRatio)), new TuningValue { Value = 56 }));
            tuning.DiscardChanges();
            Assert.Equal((57m, 0, false), (ModelControl(OneCoreTurboRatio).ProposedValue.Value, tuning.GetProposedChangesCount(), tuning.ApplyValid));
        }

        /// <summary>
        /// A refused value leaves nothing proposed, and the error window that ErrorReporter shows
        /// names the control and the reason.
        /// </summary>
        [Fact]
        public void ARefusedValueIsShownAgainstItsControl()
        {
            Assert.False(tuning.ProposeChange(tuning.GetTuningControlForControlId(uint.Parse(OneCoreTurboRatio)), new TuningValue { Value = 99 }));
            Assert.Equal(0, tuning.GetProposedChangesCount());

            TuningErrorWindowViewModel window = Assert.Single(answers.Errors);
            IndividualErrorViewModel error = Assert.Single(window.ErrorList);
            Assert.Equal((OneCoreTurboRatio, "Value Out Of Range"), (error.ControlId, error.ErrorName));
            Assert.StartsWith("An error occurred while ", window.ErrorMessage);
        }

        /// <summary>
        /// A profile holds the active values, voltage offsets in mV as profiles store them, and
        /// applying it brings them back. Importing one shows its summary
        /// (Views.Profiles.ImportSummaryWindow), a PresentationFramework window that Mono lacks.
        /// </summary>
        [Fact]
        public void ProfilesAreSavedFromTheActiveValuesExportedRenamedAndDeleted()
        {
            Assert.True(Model.ProposeChange(ModelControl(OneCoreTurboRatio), new TuningValue { Value = 57 }, out _));
            Assert.True(Model.ProposeChange(ModelControl(CacheVoltageOffset), new TuningValue { Value = -0.05m }, out _));
            Assert.True(tuning.ApplyChanges(false, false));

            string name = "PerfTune " + Guid.NewGuid();
            string id = profiles.SaveActiveValuesAsProfile(name);
            XtuTuningProfile stored = profiles.GetProfiles().Single(p => p.ProfileId == id);
            Assert.Equal((57m, -50m), (Value(stored.TuningProfile, OneCoreTurboRatio), Value(stored.TuningProfile, CacheVoltageOffset)));
            // Saving under the same name in other letters updates that profile.
            Assert.Equal(id, profiles.SaveActiveValuesAsProfile(name.ToUpperInvariant()));
            Assert.Single(profiles.GetProfiles(), p => p.ProfileId == id);

            Assert.True(tuning.LoadDefaultProfile());
            Assert.True(tuning.ApplyChanges(false, false));
            Assert.Equal(55m, Value(tuning.GetActiveProfile(), OneCoreTurboRatio));
            profiles.ProposeProfile(id, out _);
            Assert.True(tuning.ApplyChanges(false, false));
            Assert.Equal(57m, Value(tuning.GetActiveProfile(), OneCoreTurboRatio));

            answers.Messages.Clear();
            answers.File = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xtu");
            profiles.ExportProfile(id);
            Assert.Empty(answers.Messages);
            Assert.True(File.Exists(answers.File));
            File.Delete(answers.File);

            profiles.UpdateProfileName(id, name + " renamed");
            Assert.Equal(name + " renamed", profiles.GetProfiles().Single(p => p.ProfileId == id).ProfileName);
            profiles.DeleteProfile(id);
            Assert.DoesNotContain(profiles.GetProfiles(), p => p.ProfileId == id);
        }

        /// <summary>
        /// A memory profile's values take effect at the next boot, so the XMP page's Apply asks
        /// first; on no, nothing is applied and the change stays proposed.
        /// </summary>
        [Fact]
        public void XmpApplyAsksBeforeAChangeThatNeedsARestart()
        {
            string frequency = ControlIdHelper.GetXmpControlId(ControlIdHelper.XmpControls.FrequencyMT, 3, 0).ToString();
            decimal active = ModelControl(frequency).ActiveValue.Value;
            Type xmpModel = typeof(ManualTuningManager).Assembly.GetType("PerfTune.Models.XmpModel");
            object model = Activator.CreateInstance(xmpModel, TuningLibrary.Instance, ServiceInfoLibrary.Instance);
            answers.Answer = false;
            object result = xmpModel.GetMethod("ApplyProfile").Invoke(model, new object[] { new Dictionary<uint, decimal> { { uint.Parse(frequency), 6000 } } });
            answers.Answer = true;

            Assert.Null(result);
            Assert.Equal((active, 6000m, true), (ModelControl(frequency).ActiveValue.Value, ModelControl(frequency).ProposedValue.Value, tuning.RebootRequired));
            tuning.DiscardChanges();
        }

        [Fact]
        public void WhatAProfileCannotDoIsToldToTheUser()
        {
            Assert.False(profiles.ImportAndProposeProfile(Path.Combine(Path.GetTempPath(), ".xtu")));
            profiles.ExportProfile("unknown");
            // The default profile holds the active values: nothing to propose.
            profiles.ProposeProfile(profiles.DefaultProfile.ProfileId, out _);
            Assert.Equal(new[]
            {
                "Profile name must consist of more than just the file extension. Please rename the profile and try importing again.",
                "An unexpected profile error occurred.",
                "There were no value changes in this profile to propose.",
            }, answers.Messages);
            Assert.Equal(0, tuning.GetProposedChangesCount());
        }

        /// <summary>
        /// What the user sets is read back at the next start: the side panel's columns and
        /// control order (DapConfigurationManager over StateManager and DapSettingsManager) and
        /// the monitors shown (MonitorSettings), each from its own file. TrendSettings cannot be
        /// loaded under Mono: its colours are System.Windows.Media.Color (PresentationCore).
        /// </summary>
        [Fact]
        public void SettingsAreReadBackAtTheNextStart()
        {
            var panel = new DapConfigurationManager();
            bool boot = panel.RawIsBootEnabled;
            panel.BootEnabled = !boot;
            panel.DapCompareColumn1 = DapColumn.Boot;
            var nextStart = new DapConfigurationManager();
            Assert.Equal((!boot, DapColumn.Boot), (nextStart.RawIsBootEnabled, nextStart.DapCompareColumn1));
            Assert.True(new SavedDbSettings().GetSetting("DapConfigurationBootEnabled", out string stored));
            Assert.Equal((!boot).ToString(), stored);
            panel.BootEnabled = boot;

            TuningControl ratio = panel.GetSortedItems("Processor").Single(c => c.Id == OneCoreTurboRatio);
            IoC.Resolve<IDapSettings>().UpdateVisibility(OneCoreTurboRatio, false);
            Assert.False(new DapSettingsManager().GetState(OneCoreTurboRatio).Visible);
            panel.GetSortedItems("Processor");
            Assert.False(ratio.IsDisplayedInDap);
            IoC.Resolve<IDapSettings>().UpdateVisibility(OneCoreTurboRatio, true);

            IoC.Resolve<IMonitorSettings>().UpdateMonitorState(new MonitorState { Id = PackageTemperature, Visible = false, SortOrder = 3 });
            MonitorState monitor = new MonitorSettings().GetMonitorState(PackageTemperature);
            Assert.Equal((false, 3), (monitor.Visible, monitor.SortOrder));
            IoC.Resolve<IMonitorSettings>().UpdateMonitorState(new MonitorState { Id = PackageTemperature, Visible = true, SortOrder = 3 });
        }

        /// <summary>
        /// A stored value is used only when it reads as what is asked for; otherwise the default.
        /// </summary>
        [Fact]
        public void AStoredValueIsUsedOnlyWhenValid()
        {
            tuning.VoltageStepSize = 10;
            Assert.Equal(10, tuning.VoltageStepSize);
            IStateManager state = IoC.Resolve<IStateManager>();
            state.UpdateState("StepSizeVoltage", 7.0);
            Assert.Equal(5, tuning.VoltageStepSize);
            state.UpdateState("StepSizeVoltage", "x");
            Assert.Equal((null, null, 5m), (state.GetDoubleState("StepSizeVoltage"), state.GetBoolState("StepSizeVoltage"), tuning.VoltageStepSize));
            state.DeleteState("StepSizeVoltage");
            Assert.Equal(string.Empty, state.GetState("StepSizeVoltage"));

            var panel = new DapSettingsManager();
            panel.UpdateVisibility("unknown", false);
            Assert.Null(panel.GetState("unknown"));
        }
    }
}
