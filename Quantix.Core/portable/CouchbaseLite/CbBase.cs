/*
 * Supplies shared string constants and two protected helpers that let derived classes lowercase
 * and normalise database names and document ids.
 */
using System;
using System.Text.RegularExpressions;

namespace com.ixberel.portable.CouchbaseLite
{
    public class CbBase
    {
        public const string DOCUMENT_TYPE = "doc_type";
        public const string DOC_CREATION_DATE = "date_created";
        public const string DOCUMENT_ID = "doc_id";
        public const string ACCOUNT_TOKEN = "account_token";
        public const string CONTENT = "content";
        public const string SCHEMA_XLATE = "schema_xlate";
        public const string SCHEMA = "schema";
        public const string ILLEGAL_DB_NAME_CHARACTERS = "[^(a-z0-9_$()+-/)]";

        protected string EnforceValidDbName(string name)
        {
            // Lowercases, then swaps each character outside the class for an underscore; +-/ is a
            // range there, so comma and dot also pass, e.g. "My DB!" becomes "my_db_".
            return Regex.Replace(name.ToLower(), ILLEGAL_DB_NAME_CHARACTERS, "_");
        }

        protected string EnforceValidDocumentId(string name)
        {
            string temp = name.ToLower();
            // Ids over 248 characters are cut to their first 248.
            if (temp.Length > 248)
            {
                return temp.Substring(0, 248);
            }
            return temp;
        }
    }
}
