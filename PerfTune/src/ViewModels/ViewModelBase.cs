using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace PerfTune.ViewModels
{
    using PerfTuneCommon;
    using PerfTune.Managers;

    /// <summary>
    /// Base type for view models.
    /// </summary>
    /// <typeparam name="T">Type of the view model.</typeparam>
    public abstract class ViewModelBase<T> : INotifyPropertyChanged
    {
        /// <summary>
        /// Implement INotifyPropertyChanged.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Display the default wait cursor
        /// </summary>
        /// <param name="display">Show the wait cursor</param>
        public void DisplayWaitCursor(bool display)
        {
            if (display)
            {
                CursorManager.StartWaitCursor();
            }
            else
            {
                CursorManager.StopWaitCursor();
            }
        }

        /// <summary>
        /// See <see cref="ViewModelBase{T}.GetPropertyName(Expression{Func{T, object}})"/>
        /// </summary>
        /// <param name="exp"></param>
        /// <returns></returns>
        public string PropName(Expression<Func<T, object>> exp)
        {
            return GetPropertyName(exp);
        }

        public delegate void UpdateDelegate();

        /// <summary>
        /// Update property value and notify other subscribers of the
        /// new value of it.
        /// </summary>
        /// <param name="updateDelegate">Actual updater delegate.</param>
        /// <param name="propertyName">Name of the property.</param>
        public void UpdateValue(UpdateDelegate updateDelegate, string propertyName)
        {
            // Update value first, then raise notification that value has
            // changed for client to fetch the new value.
            updateDelegate();

            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Sends a PropertyChanged notification for the specified property.
        /// </summary>
        /// <param name="exp"></param>
        protected void NotifyPropertyChanged(Expression<Func<T, object>> exp)
        {
            string propertyName = GetPropertyName(exp);
            NotifyPropertyChanged(propertyName);
        }

        /// <summary>
        /// Obtains the string name of a property from an expression.
        /// </summary>
        /// <param name="exp"></param>
        /// <returns>Type safe property name.</returns>
        protected string GetPropertyName(Expression<Func<T, object>> exp)
        {
            try
            {
                // With Func<T, object>, a value-type property such as p => p.IsViewCollapsed is
                // boxed. Its body is then a Convert UnaryExpression that wraps the member access,
                // so the operand is unwrapped.
                var ue = exp.Body as UnaryExpression;
                MemberExpression me = null;
                if (ue == null)
                {
                    me = exp.Body as MemberExpression;
                }
                else
                {
                    me = ue.Operand as MemberExpression;
                }
                if (me == null)
                {
                    Logging.LogError("Error finding property name from expression");
                    // An empty name reaches NotifyPropertyChanged unchanged, and WPF treats an
                    // empty property name as "all properties changed".
                    return string.Empty;
                }

                if (me != null)
                {
                    // A field access also yields a MemberExpression, but only properties return a
                    // name. Anything else falls through to the empty result.
                    var prop = me.Member as PropertyInfo;
                    if (prop != null)
                    {
                        return prop.Name;
                    }
                }
            }
            catch (Exception e)
            {
                Logging.LogError(e?.ToString() + "Exception reflecting out property");
            }
            return string.Empty;
        }

        /// <summary>
        /// Send notification for changed value to subscribers.
        /// </summary>
        /// <param name="propertyName">Name of the property.</param>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers, nothing is raised and the call has no effect.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
