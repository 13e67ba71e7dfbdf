// Stand-in for the Cosmos DB service: the in-memory accounts that every DocumentClient of one endpoint shares,
// their databases and collections, the partition key ranges and change feed of a collection, and the SQL that
// src/CSharp/CosmosDB.cs sends. See README.md.
using System ;
using System.Collections.Concurrent ;
using System.Collections.Generic ;
using System.Linq ;
using System.Text ;
using System.Text.RegularExpressions ;
using Microsoft.Azure.Documents.Linq ;
using Newtonsoft.Json ;
using Newtonsoft.Json.Linq ;


namespace Microsoft.Azure.Documents.Client
{
    // the databases and collections of one endpoint
    internal class Account
    {
        private static ConcurrentDictionary<string, Account>    m_dictAccounts = new ConcurrentDictionary<string, Account>( ) ;

        private HashSet<string>                                 m_hashDatabases = new HashSet<string>( ) ;
        private Dictionary<string, StoredCollection>            m_dictCollections = new Dictionary<string, StoredCollection>( ) ;

        public static Account ForEndpoint( Uri uriEndpoint )
        {
            return( m_dictAccounts.GetOrAdd( uriEndpoint.AbsoluteUri, strEndpoint => new Account( ) ) ) ;
        }

        public void CreateDatabase( string strDatabaseLink )
        {
            lock( m_dictCollections )
                m_hashDatabases.Add( strDatabaseLink ) ;
        }

        // add the collection if it is absent, in a database that exists
        public void CreateCollection( string strDatabaseLink, DocumentCollection collection, int? nThroughput )
        {
            lock( m_dictCollections )
            {
                if( !m_hashDatabases.Contains( strDatabaseLink ) )
                    throw new InvalidOperationException( "Resource Not Found: database " + strDatabaseLink ) ;

                string strCollectionLink = strDatabaseLink + "/colls/" + collection.Id ;
                if( !m_dictCollections.ContainsKey( strCollectionLink ) )
                    m_dictCollections[strCollectionLink] = new StoredCollection( collection.PartitionKey.Paths.Single( ), nThroughput ) ;
            }
        }

        public StoredCollection GetCollection( Uri uriCollection )
        {
            ArgumentNullException.ThrowIfNull( uriCollection ) ;

            lock( m_dictCollections )
            {
                StoredCollection collection ;
                if( !m_dictCollections.TryGetValue( uriCollection.OriginalString, out collection ) )
                    throw new InvalidOperationException( "Resource Not Found: collection " + uriCollection.OriginalString ) ;
                return( collection ) ;
            }
        }
    }


    // the documents of one collection, in the order they were last written, each with its partition key range
    // and the sequence number of its last write
    internal class StoredCollection
    {
        private static int                                      m_nThroughputPerRange = 10000 ;     // one partition key range for each 10,000 RU/s offered

        private string                                          m_strPartitionKey ;
        private int                                             m_nRanges ;
        private long                                            m_nSequence ;
        private List<StoredDocument>                            m_listDocuments = new List<StoredDocument>( ) ;

        private class StoredDocument
        {
            public JObject                                      Json ;
            public int                                          nRange ;
            public long                                         nSequence ;
        }

        public StoredCollection( string strPartitionKeyPath, int? nThroughput )
        {
            m_strPartitionKey = strPartitionKeyPath.TrimStart( '/' ) ;
            m_nRanges = Math.Max( 1, ( nThroughput ?? 0 ) / m_nThroughputPerRange ) ;
        }

        // store a new document, giving it an id when it has none
        public void Create( JObject jsonDocument )
        {
            if( jsonDocument["id"] == null )
                jsonDocument["id"] = Guid.NewGuid( ).ToString( ) ;

            lock( m_listDocuments )
                Write( jsonDocument ) ;
        }

        // replace the stored document with the same id
        public void Replace( JObject jsonDocument )
        {
            lock( m_listDocuments )
            {
                int nIndex = m_listDocuments.FindIndex( document => JToken.DeepEquals( document.Json["id"], jsonDocument["id"] ) ) ;
                if( nIndex < 0 )
                    throw new InvalidOperationException( "Resource Not Found: document " + jsonDocument["id"] ) ;

                m_listDocuments.RemoveAt( nIndex ) ;
                Write( jsonDocument ) ;
            }
        }

        // put the document last, in the range that a stable (FNV-1a) hash of its partition key value picks
        private void Write( JObject jsonDocument )
        {
            uint nHash = 2166136261 ;
            foreach( byte b in Encoding.UTF8.GetBytes( jsonDocument[m_strPartitionKey]?.ToString( Formatting.None ) ?? "" ) )
                nHash = ( nHash ^ b ) * 16777619 ;

            m_listDocuments.Add( new StoredDocument( ) { Json = jsonDocument, nRange = ( int )( nHash % ( uint )m_nRanges ), nSequence = ++m_nSequence } ) ;
        }

        public List<JToken> Query( SqlQuerySpec querySpec )
        {
            lock( m_listDocuments )
                return( SqlQuery.Run( querySpec, m_listDocuments.Select( document => document.Json ) ) ) ;
        }

        public List<PartitionKeyRange> ReadPartitionKeyRanges( )
        {
            return( Enumerable.Range( 0, m_nRanges ).Select( nRange => new PartitionKeyRange( ) { Id = nRange.ToString( ) } ).ToList( ) ) ;
        }

        // a range's documents written after the continuation (a sequence number; null for the oldest), as a feed of them
        public DocumentQuery<Document> ReadChangeFeed( string strRangeId, string strContinuation, int nPageSize )
        {
            long nContinuation = strContinuation == null ? 0 : long.Parse( strContinuation ) ;
            lock( m_listDocuments )
            {
                List<StoredDocument> listChanges = m_listDocuments.Where( document => document.nRange.ToString( ) == strRangeId && document.nSequence > nContinuation ).ToList( ) ;
                return( new DocumentQuery<Document>( listChanges.Select( document => new Document( document.Json, this ) ).ToList( ),
                                                     listChanges.Select( document => document.nSequence ).ToList( ), nContinuation, nPageSize ) ) ;
            }
        }
    }


    // SELECT * or SELECT VALUE a.P, FROM Name a, WHERE a.P = or > @parameter or 'string' joined by AND, ORDER BY a.P ascending
    internal static class SqlQuery
    {
        private static string                                   m_strCondition = @"(?<where>\w+\.\w+)\s*(?<op>[=>])\s*(?<operand>@\w+|'[^']*')" ;
        private static Regex                                    m_regexQuery = new Regex( @"^\s*SELECT\s+(?:(?<star>\*)|VALUE\s+(?<value>\w+\.\w+))\s+FROM\s+\w+\s+(?<alias>\w+)" +
                                                                                          @"(?:\s+WHERE\s+" + m_strCondition + @"(?:\s+AND\s+" + m_strCondition + ")*)?" +
                                                                                          @"(?:\s+ORDER\s+BY\s+(?<order>\w+\.\w+)(?:\s+ASC)?)?\s*$", RegexOptions.IgnoreCase ) ;

        public static List<JToken> Run( SqlQuerySpec querySpec, IEnumerable<JObject> documents )
        {
            // parse the query, refusing SQL that the stand-in doesn't serve
            Match match = m_regexQuery.Match( querySpec.QueryText ) ;
            string strAlias = match.Groups["alias"].Value + "." ;
            IEnumerable<Capture> properties = match.Groups["value"].Captures.Concat( match.Groups["where"].Captures ).Concat( match.Groups["order"].Captures ) ;
            if( !match.Success || properties.Any( capture => !capture.Value.StartsWith( strAlias ) ) )
                throw new NotSupportedException( "The stand-in for Cosmos DB can't run this SQL: " + querySpec.QueryText ) ;

            // keep the documents that meet every condition
            IEnumerable<JObject> results = documents ;
            for( int nCondition = 0 ; nCondition < match.Groups["where"].Captures.Count ; nCondition++ )
            {
                string strProperty = match.Groups["where"].Captures[nCondition].Value.Substring( strAlias.Length ) ;
                bool fEquals = match.Groups["op"].Captures[nCondition].Value == "=" ;
                JToken jsonOperand = Operand( querySpec, match.Groups["operand"].Captures[nCondition].Value ) ;

                results = results.Where( json => Compare( json[strProperty], jsonOperand ) is int nCompare && ( fEquals ? nCompare == 0 : nCompare > 0 ) ) ;
            }

            // sort them
            if( match.Groups["order"].Success )
            {
                string strOrder = match.Groups["order"].Value.Substring( strAlias.Length ) ;
                results = results.OrderBy( json => json[strOrder], Comparer<JToken>.Create( ( x, y ) => Compare( x, y ) ?? 0 ) ) ;
            }

            // select whole documents or one property's values
            if( match.Groups["star"].Success )
                return( results.ToList<JToken>( ) ) ;

            string strValue = match.Groups["value"].Value.Substring( strAlias.Length ) ;
            return( results.Where( json => json[strValue] != null ).Select( json => json[strValue] ).ToList( ) ) ;
        }

        // a parameter's value or a string literal
        private static JToken Operand( SqlQuerySpec querySpec, string strOperand )
        {
            if( !strOperand.StartsWith( "@" ) )
                return( new JValue( strOperand.Substring( 1, strOperand.Length - 2 ) ) ) ;

            SqlParameter parameter = querySpec.Parameters.FirstOrDefault( p => p.Name == strOperand ) ;
            if( parameter == null )
                throw new InvalidOperationException( "The query's parameter " + strOperand + " is not given: " + querySpec.QueryText ) ;
            return( new JValue( parameter.Value ) ) ;
        }

        // compare two JSON values of one kind, numbers as numbers and strings by ordinal; null where they can't be compared
        private static int? Compare( JToken jsonX, JToken jsonY )
        {
            bool fNumbers = jsonX?.Type is JTokenType.Integer or JTokenType.Float && jsonY?.Type is JTokenType.Integer or JTokenType.Float ;
            if( jsonX is not JValue valueX || jsonY is not JValue valueY || ( jsonX.Type != jsonY.Type && !fNumbers ) )
                return( null ) ;
            return( valueX.CompareTo( valueY ) ) ;
        }
    }
}
