using BravaRex.Core.Client;
using BravaRex.Common;
using Intel.Overclocking.SDK.Tuning;
using BravaRex.Core;
using PerfTune.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace PerfTune.Managers
{
  /// <summary>
  /// Runs AI Assist system characterization and applies the values it suggests.
  /// </summary>
  internal class AiocManager
  {
    private IInputManager _inputManager;
    private IMessageBox _messageBox;
    private IAiOptimizerLibrary _aiAssistLibrary;

    public AiocManager()
    {
      this._inputManager = IoC.Resolve<IInputManager>();
      this._messageBox = IoC.Resolve<IMessageBox>();
      this._aiAssistLibrary = IoC.Resolve<IAiOptimizerLibrary>();
    }

    public async Task<int> StartCharacterization()
    {
      int proposedChangesCount = IoC.Resolve<IManualTuningManager>().GetProposedChangesCount();
      // Characterization is refused while manual changes are pending. In that case the method
      // returns 1 without starting anything.
      if (proposedChangesCount > 0)
      {
        this._inputManager.MessageBoxOk(this._messageBox, "AI Assist", "Please Apply or Discard proposed changes before characterizing.", "OK");
        return 1;
      }

      // Run off the UI thread because the characterization call blocks.
      return await Task.Run<int>((Func<int>) (() => this._aiAssistLibrary.StartSystemCharacterization((DirectoryInfo) null)));
    }

    public async Task CancelCharacterization()
    {
      // The cancel call is marshalled back to the UI thread through the dispatcher.
      await Task.Run<int>((Func<int>) (() => Application.Current.Dispatcher.Invoke<int>((Func<int>) (() => this._aiAssistLibrary.CancelSystemCharacterization()))));
    }

    public async Task<TuningResult> ApplyCharacterization()
    {
      bool rebootRequired = false;
      List<XtuTuningProposal> optimizerValues = this._aiAssistLibrary.GetOptimizerValues();
      List<ClientTuningProposal> proposal = optimizerValues.Select<XtuTuningProposal, ClientTuningProposal>((Func<XtuTuningProposal, ClientTuningProposal>) (v => new ClientTuningProposal()
      {
        Id = v.Id,
        Value = v.Value
      })).ToList<ClientTuningProposal>();
      // Whether a reboot is required is captured but not passed back to the caller.
      return await Task.Run<TuningResult>((Func<TuningResult>) (() => TuningLibrary.Instance.Tune((IEnumerable<ClientTuningProposal>) proposal, out rebootRequired)));
    }
  }
}
