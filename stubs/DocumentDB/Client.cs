// Stand-in for the Cosmos DB SDK and service: the client of Microsoft.Azure.Documents.Client, with only the
// members that src/CSharp/CosmosDB.cs calls. Every client of one endpoint works on that endpoint's in-memory
// account (Service.cs). See README.md.
using System ;
using System.Collections ;
using System.Collections.Generic ;
using System.Linq ;
using System.Text ;
using System.Threading.Tasks ;
using Microsoft.Azure.Documents.Linq ;
using Newtonsoft.Json ;
using Newtonsoft.Json.Linq ;


namespace Microsoft.Azure.Documents.Client
{
    public enum ConnectionMode
    {
        Direct
    }


    public enum Protocol
    {
        Tcp
    }


    // accepted and has no effect: the stand-in is in memory
    public class ConnectionPolicy
    {
        public ConnectionMode                           ConnectionMode { get ; set ; }
        public Protocol                                 ConnectionProtocol { get ; set ; }
    }


    public class RequestOptions
    {
        public int?                                     OfferThroughput { get ; set ; }
    }


    public class FeedOptions
    {
        public int                                      MaxDegreeOfParallelism { get ; set ; }
        public int                                      MaxItemCount { get ; set ; }
        public bool                                     EnableCrossPartitionQuery { get ; set ; }
        public string                                   RequestContinuation { get ; set ; }
    }


    public class ChangeFeedOptions
    {
        public string                                   PartitionKeyRangeId { get ; set ; }
        public string                                   RequestContinuation { get ; set ; }
        public int                                      MaxItemCount { get ; set ; }
    }


    public class ResourceResponse<TResource>
    {
    }


    public class FeedResponse<T> : IEnumerable<T>
    {
        private List<T>                                 m_listResults ;

        internal FeedResponse( List<T> listResults, string strResponseContinuation )
        {
            m_listResults = listResults ;
            ResponseContinuation = strResponseContinuation ;
        }

        public string                                   ResponseContinuation { get ; }

        public IEnumerator<T> GetEnumerator( )
        {
            return( m_listResults.GetEnumerator( ) ) ;
        }

        IEnumerator IEnumerable.GetEnumerator( )
        {
            return( GetEnumerator( ) ) ;
        }
    }


    public static class UriFactory
    {
        public static Uri CreateDatabaseUri( string strDatabaseId )
        {
            return( new Uri( "dbs/" + strDatabaseId, UriKind.Relative ) ) ;
        }

        public static Uri CreateDocumentCollectionUri( string strDatabaseId, string strCollectionId )
        {
            return( new Uri( "dbs/" + strDatabaseId + "/colls/" + strCollectionId, UriKind.Relative ) ) ;
        }
    }


    public class DocumentClient
    {
        private static int                              m_nMaxDocumentSize = 2 * 1024 * 1024 ;      // the service refuses larger documents

        private Account                                 m_account ;

        // the key and the connection policy are accepted; the endpoint picks the account
        public DocumentClient( Uri uriServiceEndpoint, string strAuthKey, ConnectionPolicy connectionPolicy )
        {
            m_account = Account.ForEndpoint( uriServiceEndpoint ) ;
        }


        public Task<ResourceResponse<Database>> CreateDatabaseIfNotExistsAsync( Database database )
        {
            m_account.CreateDatabase( UriFactory.CreateDatabaseUri( database.Id ).OriginalString ) ;
            return( Task.FromResult( new ResourceResponse<Database>( ) ) ) ;
        }


        public Task<ResourceResponse<DocumentCollection>> CreateDocumentCollectionIfNotExistsAsync( Uri uriDatabase, DocumentCollection collection, RequestOptions options )
        {
            m_account.CreateCollection( uriDatabase.OriginalString, collection, options?.OfferThroughput ) ;
            return( Task.FromResult( new ResourceResponse<DocumentCollection>( ) ) ) ;
        }


        // upload a document: an unknown collection fails at once, the rest runs asynchronously
        public Task<ResourceResponse<Document>> CreateDocumentAsync( Uri uriCollection, object document )
        {
            StoredCollection collection = m_account.GetCollection( uriCollection ) ;
            return( Task.Run( ( ) =>
            {
                // serialise the document as the service receives it, refusing one that is too large
                JObject jsonDocument = JObject.FromObject( document ) ;
                if( Encoding.UTF8.GetByteCount( jsonDocument.ToString( Formatting.None ) ) > m_nMaxDocumentSize )
                    throw new InvalidOperationException( "Request size is too large: the document is over " + m_nMaxDocumentSize + " bytes" ) ;

                collection.Create( jsonDocument ) ;
                return( new ResourceResponse<Document>( ) ) ;
            } ) ) ;
        }


        // replace the stored document with the same id, in the collection it was read from
        public Task<ResourceResponse<Document>> ReplaceDocumentAsync( Document document )
        {
            JObject jsonDocument = ( JObject )document.m_jsonDocument.DeepClone( ) ;
            return( Task.Run( ( ) =>
            {
                document.m_collection.Replace( jsonDocument ) ;
                return( new ResourceResponse<Document>( ) ) ;
            } ) ) ;
        }


        // a query whose results are all read at once
        public IQueryable<T> CreateDocumentQuery<T>( Uri uriCollection, SqlQuerySpec querySpec )
        {
            return( CreateQuery<T>( uriCollection, querySpec, int.MaxValue ) ) ;
        }


        // a query whose results are read in pages of MaxItemCount
        public IQueryable<dynamic> CreateDocumentQuery( Uri uriCollection, SqlQuerySpec querySpec, FeedOptions options )
        {
            return( CreateQuery<dynamic>( uriCollection, querySpec, options.MaxItemCount ) ) ;
        }


        // the collection's partition key ranges, in one page
        public Task<FeedResponse<PartitionKeyRange>> ReadPartitionKeyRangeFeedAsync( Uri uriCollection, FeedOptions options )
        {
            return( Task.FromResult( new FeedResponse<PartitionKeyRange>( m_account.GetCollection( uriCollection ).ReadPartitionKeyRanges( ), null ) ) ) ;
        }


        // a range's changes after the continuation, in pages of MaxItemCount
        public IDocumentQuery<Document> CreateDocumentChangeFeedQuery( Uri uriCollection, ChangeFeedOptions options )
        {
            return( m_account.GetCollection( uriCollection ).ReadChangeFeed( options.PartitionKeyRangeId, options.RequestContinuation, options.MaxItemCount ) ) ;
        }


        private DocumentQuery<T> CreateQuery<T>( Uri uriCollection, SqlQuerySpec querySpec, int nPageSize )
        {
            StoredCollection collection = m_account.GetCollection( uriCollection ) ;

            // a result object becomes a Document where T can hold one, any other result is converted to T
            List<T> listResults = collection.Query( querySpec ).Select( json => json is JObject && typeof( T ).IsAssignableFrom( typeof( Document ) ) ?
                                                                                 ( T )( object )new Document( ( JObject )json, collection ) : json.ToObject<T>( ) ).ToList( ) ;
            return( new DocumentQuery<T>( listResults, nPageSize ) ) ;
        }
    }
}
