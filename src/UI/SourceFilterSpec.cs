/*
 * Describes a source filter: a mode, categories, and one parameter name, operation and value.
 */
using System.Collections.Generic;

namespace TorsaNix.UI
{
    public class SourceFilterSpec
    {
        public FilterMode Mode;
        public ISet<string> Categories;
        public string ParamName;
        public ParamOp ParamOperation;
        public string ParamValue;
    }
}
