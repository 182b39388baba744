// Stand-in for the DynamicDataDisplay (D3) plotting library: the point data sources.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource
    {
        IEnumerable<Point> GetPoints();
    }

    /// <summary>Maps each item to X and/or Y; a coordinate without a mapping is NaN.</summary>
    public class EnumerableDataSource<T> : IPointDataSource
    {
        private readonly IEnumerable<T> _data;
        private Func<T, double> _x;
        private Func<T, double> _y;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            _data = data;
        }

        public void SetXMapping(Func<T, double> mapping)
        {
            _x = mapping;
        }

        public void SetYMapping(Func<T, double> mapping)
        {
            _y = mapping;
        }

        public IEnumerable<Point> GetPoints()
        {
            return _data.Select(d => new Point(_x == null ? double.NaN : _x(d), _y == null ? double.NaN : _y(d)));
        }
    }

    /// <summary>Joins sources item by item, taking each coordinate from the first source that has it.</summary>
    public class CompositeDataSource : IPointDataSource
    {
        private readonly IPointDataSource[] _sources;

        public CompositeDataSource(params IPointDataSource[] sources)
        {
            _sources = sources;
        }

        public IEnumerable<Point> GetPoints()
        {
            var lists = _sources.Select(s => s.GetPoints().ToList()).ToList();
            for (int i = 0; i < lists.Min(l => l.Count); i++)
            {
                Point p = lists.Select(l => l[i]).First(q => !double.IsNaN(q.X));
                yield return new Point(p.X, lists.Select(l => l[i]).First(q => !double.IsNaN(q.Y)).Y);
            }
        }
    }

    public class ObservableDataSource<T> : IPointDataSource
    {
        private Func<T, Point> _mapping;

        public ObservableDataSource()
        {
            Collection = new ObservableCollection<T>();
        }

        public ObservableCollection<T> Collection { get; private set; }

        public void SetXYMapping(Func<T, Point> mapping)
        {
            _mapping = mapping;
        }

        public void AppendAsync(Dispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke(new Action(() => Collection.Add(item)));
        }

        public IEnumerable<Point> GetPoints()
        {
            return Collection.Select(_mapping);
        }
    }
}
