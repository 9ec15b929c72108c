using System.Collections.Generic;

namespace BIMProxy
{
    /// <summary>A saved view of a building model: the elements it shows. Part of the model file.</summary>
    public class ViewElementFilter
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public List<int> ElementIDs { get; set; } = new List<int>();
    }
}
