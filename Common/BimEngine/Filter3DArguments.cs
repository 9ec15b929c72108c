using System.Collections.Generic;
using BIMProxy;

namespace Common.BimEngine
{
    /// <summary>What the 3D filter picker offers: the model's view filters, and whether the chosen one is ticked.</summary>
    public class Filter3DArguments
    {
        public Filter3DArguments(List<ViewElementFilter> filters, bool checkmarkSelectedMode)
        {
            Filters = filters;
            CheckmarkSelectedMode = checkmarkSelectedMode;
        }

        public List<ViewElementFilter> Filters { get; }
        public bool CheckmarkSelectedMode { get; }
    }
}
