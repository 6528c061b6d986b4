namespace Dratavo.Radium.Desktop.Framework
{
    /// <summary>
    /// A set of events and calls the HTML front end reaches through Laguna. Initialize is called
    /// each time the front end (re)connects, so the adapter can send it the current state.
    /// </summary>
    public interface IDesktopAdapter
    {
        void Initialize();
    }

    /// <summary>Data an adapter hands the front end.</summary>
    public interface IDesktopAdapterModel
    {
    }
}
