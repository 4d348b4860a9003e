/*
 * Loads the embedded category XML resource and turns each category element into a
 * CategoryDisplayInfo holding its sort order, id, display name and the control and category id
 * lists that widen or narrow that category. CategoryModel parses this list once in its constructor
 * and looks entries up by CategoryId to name, order and assemble categories.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace PerfTune.Models
{
    public class CategoryDisplayParser
    {
        public List<CategoryDisplayInfo> Parse()
        {
            List<CategoryDisplayInfo> displayInfo = new List<CategoryDisplayInfo>();

            // The resource name must match the embedded file exactly; if it is not found the
            // stream is null and the StreamReader constructor throws.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("PerfTune.Initialization.Category.xml"))
            using (var reader = new System.IO.StreamReader(stream))
            {
                XDocument xdoc = XDocument.Load(reader);

                // Descendants also matches category elements nested at any depth, so nested ones
                // produce their own entries.
                var categories = from c in xdoc.Descendants("category") select c;
                foreach (var control in categories)
                {
                    CategoryDisplayInfo info = new CategoryDisplayInfo();
                    // A missing order attribute casts to a null string, which Convert turns into
                    // 0; a non-numeric one throws FormatException.
                    info.Order = Convert.ToInt32((string)control.Attribute("order"), CultureInfo.InvariantCulture);
                    info.CategoryId = (string)control.Attribute("id");
                    info.CategoryName = (string)control.Attribute("displayName");
                    // Control children are split by their type attribute; a control with any other
                    // type value lands in neither list.
                    info.IncludeControls = (from c in control.Descendants("control") where (string)c.Attribute("type") == "include" select (string)c.Attribute("id")).ToList();
                    info.ExcludeControls = (from c in control.Descendants("control") where (string)c.Attribute("type") == "exclude" select (string)c.Attribute("id")).ToList();
                    info.IncludeCategories = (from c in control.Descendants("category_include") select (string)c.Attribute("id")).ToList();

                    displayInfo.Add(info);
                }
            }

            return displayInfo;
        }
    }


    public class CategoryDisplayInfo
    {
        /// <summary>
        /// Lists start empty so callers can call Contains on them without null checks.
        /// </summary>
        public CategoryDisplayInfo()
        {
            IncludeCategories = new List<string>();
            IncludeControls = new List<string>();
            ExcludeControls = new List<string>();
        }
        public int Order { get; set; }
        public string CategoryId { get; set; }
        public string CategoryName { get; set; }
        public List<string> IncludeControls { get; set; }
        public List<string> ExcludeControls { get; set; }
        public List<string> IncludeCategories { get; set; }
    }

}
