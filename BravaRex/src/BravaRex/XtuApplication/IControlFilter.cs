namespace BravaRex.XtuApplication
{
    using System.Collections.Generic;
    using BravaRex.Common;

    /// <summary>
    /// The control filter provides the platform an opportunity to remove tuning controls that are unsupported by the platform after the tuning controls are created by the server.
    /// </summary>
    public interface IControlFilter
    {
        /// <summary>
        /// Perform user selectable filtering operations on the control list provided by the server.
        /// </summary>
        /// <param name="controlList">List of tuning controls provided by the server</param>
        /// <returns>Filtered list of controls</returns>
        IList<TuningControlData> FilterControlList(IList<TuningControlData> controlList);
    }
}
