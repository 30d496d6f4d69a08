/*
 * Declares a callback signature taking a document type and name.
 */
namespace com.ixberel.portable.CouchbaseLite
{
    public delegate void NewDocumentSaved(string docType, string docName);
}
