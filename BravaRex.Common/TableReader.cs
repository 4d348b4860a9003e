using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace BravaRex.Common
{
    /// <summary>
    /// Reads a plain-text table into objects: the first non-empty line names T's properties, each
    /// later line gives one item's values in the same order, separated by tabs, commas or spaces.
    /// </summary>
    public static class TableReader<T> where T : new()
    {
        private static readonly char[] Separators = { '\t', ',', ' ' };

        public static List<T> ReadItems(string text)
        {
            List<T> items = new List<T>();
            string[] lines = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Where(l => l.Trim().Length > 0).ToArray();
            if (lines.Length == 0)
            {
                return items;
            }

            PropertyInfo[] columns = lines[0].Split(Separators, StringSplitOptions.RemoveEmptyEntries)
                                             .Select(name => typeof(T).GetProperty(name.Trim()))
                                             .ToArray();
            foreach (string line in lines.Skip(1))
            {
                string[] values = line.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
                T item = new T();
                for (int i = 0; i < columns.Length && i < values.Length; i++)
                {
                    if (columns[i] != null)
                    {
                        columns[i].SetValue(item, Convert.ChangeType(values[i].Trim(), columns[i].PropertyType, CultureInfo.InvariantCulture));
                    }
                }

                items.Add(item);
            }

            return items;
        }
    }
}
