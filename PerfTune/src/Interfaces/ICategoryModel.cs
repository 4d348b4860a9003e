/*
 * Returns TuningCategory lists in three ways; two take a bool filter flag, and GetDapCategories
 * takes no arguments.
 */
using System.Collections.Generic;
using PerfTuneCommon.DataClasses;

namespace PerfTune.Interfaces
{
    public interface ICategoryModel
    {
        List<TuningCategory> GetDapCategories();
        List<TuningCategory> GetFilteredCategories(bool filter);
        List<TuningCategory> GetRawCategories(bool filter);
    }
}
