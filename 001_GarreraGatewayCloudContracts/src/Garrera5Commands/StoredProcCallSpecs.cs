/*
 * Enums and constants used by the call specifications. Several enums declare aliases that share a
 * value with an earlier member, so either name parses to the same value.
 */
using System;

namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    public enum RequestType
    {
        StoredProcedure,
        Query,
        OData,
        /// <summary>
        /// Alias of Query, so it is value 1 and not a fourth request kind.
        /// </summary>
        StandardRequest = Query
    }
    public enum ResultType
    {
        Set,
        WebServicesCompatible,
        DataSet = WebServicesCompatible,
        Resultset_Plus = WebServicesCompatible
    }

    public static class CallStoredProcedureParameterPostFixes
    {
        public const string Rights = ":rights";
        public const string Garrera5Registry = ":garrera5Registry";
    }
    public enum ColumnType
    {
        None,
        Decimal,
        Boolean,
        NumberAsText999,
        ArticlePictureFromDisk,
        FilePathToBase64JsonMessage,
        BlobToJsonMessage,
        /// <summary>
        /// Shares 0 with None, so ToString on that value may return either name.
        /// </summary>
        String = None,
        ArticlePictureFromDiskResized = ArticlePictureFromDisk,
        blob_base64 = BlobToJsonMessage
    }

    public enum VType { String, Integer, Enum }
}
