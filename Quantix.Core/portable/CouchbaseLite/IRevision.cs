/*
 * Contract for document revisions that create and save revisions and manage named attachments held
 * as COM IStream data, each attachment exposing its document id, name and MIME type.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;

namespace com.ixberel.portable.CouchbaseLite
{
    public interface IRevision
    {
        IRevision CreateRevision();

        IRevision Save();

        IEnumerable<IAttachment> Attachments { get; }

        void SetAttachment(string name, string mimeType, IStream stream);

        void RemoveAttachment(string name);
    }
    public interface IAttachment
    {
        string DocumentId { get; }

        string Name { get; }

        string MimeType { get; }

        IStream Stream { get; }
    }
}
