using System;

namespace Common.ViewModels
{
    /// <summary>
    /// The state of a cache or outbox that a view model shows while it has no rows: busy while
    /// Updating, an error text when the last update failed (LastError is not null).
    /// </summary>
    public interface ICacheStatus
    {
        bool Updating { get; }

        Exception LastError { get; }
    }
}
