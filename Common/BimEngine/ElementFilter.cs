using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Common.BimEngine
{
    /// <summary>
    /// Which model elements an engine shows: a saved view filter (its elements only), elements
    /// peeled away by the user, and one marked element.
    /// </summary>
    public class ElementFilter
    {
        readonly RenderEngine engine;
        bool[] shown = new bool[0];

        public ElementFilter(RenderEngine engine)
        {
            this.engine = engine;
        }

        /// <summary>The view filter applied; 0 for none.</summary>
        public int FilterID { get; private set; }

        /// <summary>Shows every element from 1 to maxID, with nothing marked and no view filter.</summary>
        public void Reset(int maxID)
        {
            shown = Enumerable.Repeat(true, maxID + 1).ToArray();
            FilterID = 0;
            engine.Hidden.Clear();
            engine.Marked = 0;
        }

        /// <summary>
        /// Applies the view filter with the ID from the building's downloaded model (0: show all),
        /// then runs done on the main thread. resetHidden also brings back peeled elements.
        /// </summary>
        public void SetFromFile(int buildingBaseID, int filterID, Action done, bool resetHidden)
        {
            Task.Run(() =>
            {
                var filter = filterID > 0 ? Loader.Read(buildingBaseID).Filters.FirstOrDefault(f => f.ID == filterID) : null;
                Device.BeginInvokeOnMainThread(() =>
                {
                    FilterID = filter?.ID ?? 0;
                    for (var id = 0; id < shown.Length; id++)
                    {
                        shown[id] = filter == null || filter.ElementIDs.Contains(id);
                    }
                    if (resetHidden)
                    {
                        engine.Hidden.Clear();
                    }
                    for (var id = 0; id < shown.Length; id++)
                    {
                        if (!shown[id])
                        {
                            engine.Hidden.Add(id);
                        }
                    }
                    done();
                });
            });
        }

        /// <summary>Peels an element away.</summary>
        public void AddHidden(int id)
        {
            engine.Hidden.Add(id);
        }

        /// <summary>Highlights the element; 0 clears the highlight.</summary>
        public void SetMarked(int id)
        {
            engine.Marked = id;
        }
    }
}
