namespace Bralator.Filters
    {
    /// <summary>
    /// Standard sender-plus-arguments shape, with ParamChangedEventArgs as the argument type.
    /// </summary>
    public delegate void ParamChangedEventHandler(object sender, ParamChangedEventArgs e);
    }
