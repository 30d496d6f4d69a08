/*
 * Defines a query contract with key range, ordering and paging settings, whose Run returns an
 * enumerator of key/value rows that also reports a count and staleness.
 */
using System.Collections;
using System.Collections.Generic;

namespace com.ixberel.portable.CouchbaseLite
{
    public interface ICbQuery
    {
        bool IsAllDocumentsQuery { get; }

        object StartKey { get; set; }

        object EndKey { get; set; }

        string StartKeyDocId { get; set; }

        string EndKeyDocId { get; set; }

        string Descending { get; set; }

        int Limit { get; set; }

        int Skip { get; set; }

        IQueryEnumerator Run();
    }

    /// <summary>
    /// Being both IEnumerator and IEnumerable, a result can be stepped through directly or used in
    /// foreach.
    /// </summary>
    public interface IQueryEnumerator : IEnumerator<IQueryRow>, IEnumerable<IQueryRow>
    {
        int Count { get; }

        bool Stale { get; }
    }

    public interface IQueryRow
    {
        object Key
        {
            get;
        }

        object Value
        {
            get;
        }

    }
}
