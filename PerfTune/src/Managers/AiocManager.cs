/*
 * Wraps the optimizer library's system characterization for the UI. A run starts only when no
 * manual tuning changes are pending, is cancelled through the WPF dispatcher, and is applied by
 * turning the optimizer's values into tuning proposals for the tuning library. Each long call runs
 * on the thread pool, so callers awaiting on the UI thread are not blocked.
 */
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
      // Any pending manual proposal blocks the run: the user is told, 1 is returned and the
      // library is never called.
      if (IoC.Resolve<IManualTuningManager>().GetProposedChangesCount() > 0)
      {
        this._inputManager.MessageBoxOk(this._messageBox, "AI Assist", "Please Apply or Discard proposed changes before characterizing.", "OK");
        return 1;
      }

      return await Task.Run<int>(() => this._aiAssistLibrary.StartSystemCharacterization(null));
    }

    public async Task CancelCharacterization()
    {
      // The cancel itself runs on the UI thread through Dispatcher.Invoke, while the pool thread
      // only blocks waiting for it.
      await Task.Run<int>(() => Application.Current.Dispatcher.Invoke<int>(() => this._aiAssistLibrary.CancelSystemCharacterization()));
    }

    public async Task<TuningResult> ApplyCharacterization()
    {
      bool rebootRequired = false;
      List<ClientTuningProposal> proposal = this._aiAssistLibrary.GetOptimizerValues().Select(v => new ClientTuningProposal()
      {
        Id = v.Id,
        Value = v.Value
      }).ToList();
      return await Task.Run<TuningResult>(() => TuningLibrary.Instance.Tune(proposal, out rebootRequired));
    }
  }
}
