using System.Collections.Generic;

namespace Bralator.Filters {
    /// <summary>
    /// Ordered, untyped values of one parameter group; each filter reads them back by position.
    /// </summary>
    public class SimpleParams {
        public List<object> PList;

        public SimpleParams() {
            PList = new List<object>();
        }

        public void Add(object o) {
            PList.Add(o);
        }

        public void Remove(object o) {
            PList.Remove(o);
        }
    }

    /// <summary>
    /// FilterName must match a case in FilterRack.OnFilterAdd, or the entry is skipped on load.
    /// </summary>
    public class FilterParams {
        public FilterMode FMode;
        public string FilterName;
        public List<SimpleParams> ParamList;
        /// <summary>
        /// The filter's settings as text, in the order its GetParams writes and SetParams reads.
        /// </summary>
        public List<string> Params;
        public FilterState State;
        public int PixelWidth;
        public int PixelHeight;

        public FilterParams() {
            Params = new List<string>();
        }
    }
}
