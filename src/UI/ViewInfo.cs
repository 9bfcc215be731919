/*
 * Holds a view's id, name, group and active flag; ToString returns Name, so lists display the
 * name.
 */
using Autodesk.Revit.DB;

namespace TorsaNix.UI
{
    public class ViewInfo
    {
        public ElementId Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public bool IsActive { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
