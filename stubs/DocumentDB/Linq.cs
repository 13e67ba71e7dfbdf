// Stand-in for the Cosmos DB SDK and service: the query types of Microsoft.Azure.Documents.Linq that
// src/CSharp/CosmosDB.cs calls, with only the members it calls. See README.md.
using System ;
using System.Collections ;
using System.Collections.Generic ;
using System.Linq ;
using System.Linq.Expressions ;
using System.Threading.Tasks ;
using Microsoft.Azure.Documents.Client ;


namespace Microsoft.Azure.Documents.Linq
{
    public interface IDocumentQuery<T>
    {
        bool                                            HasMoreResults { get ; }

        Task<FeedResponse<dynamic>> ExecuteNextAsync( ) ;
    }


    public static class DocumentQueryable
    {
        public static IDocumentQuery<T> AsDocumentQuery<T>( this IQueryable<T> query )
        {
            return( ( IDocumentQuery<T> )query ) ;
        }
    }


    // the results of a query or a change feed, read all at once as a queryable or in pages; each result has its
    // position in the feed, and a page's continuation is the position of its last result
    internal class DocumentQuery<T> : IDocumentQuery<T>, IQueryable<T>
    {
        private List<T>                                 m_listResults ;
        private List<long>                              m_listPositions ;
        private long                                    m_nPosition ;
        private int                                     m_nPageSize ;
        private int                                     m_nNext ;

        // a query's results, positioned by their number
        public DocumentQuery( List<T> listResults, int nPageSize ) : this( listResults, Enumerable.Range( 1, listResults.Count ).Select( n => ( long )n ).ToList( ), 0, nPageSize )
        {
        }

        public DocumentQuery( List<T> listResults, List<long> listPositions, long nPosition, int nPageSize )
        {
            m_listResults = listResults ;
            m_listPositions = listPositions ;
            m_nPosition = nPosition ;
            m_nPageSize = nPageSize ;
        }

        public bool                                     HasMoreResults { get ; private set ; } = true ;

        public Task<FeedResponse<dynamic>> ExecuteNextAsync( )
        {
            // take the next page and move the position past its last result
            List<dynamic> listPage = m_listResults.Skip( m_nNext ).Take( m_nPageSize ).Cast<dynamic>( ).ToList( ) ;
            m_nNext += listPage.Count ;
            if( listPage.Count > 0 )
                m_nPosition = m_listPositions[m_nNext - 1] ;

            // the page that holds the last result ends the feed
            HasMoreResults = m_nNext < m_listResults.Count ;

            return( Task.FromResult( new FeedResponse<dynamic>( listPage, m_nPosition.ToString( ) ) ) ) ;
        }

        public Type                                     ElementType => typeof( T ) ;
        public Expression                               Expression => m_listResults.AsQueryable( ).Expression ;
        public IQueryProvider                           Provider => m_listResults.AsQueryable( ).Provider ;

        public IEnumerator<T> GetEnumerator( )
        {
            return( m_listResults.GetEnumerator( ) ) ;
        }

        IEnumerator IEnumerable.GetEnumerator( )
        {
            return( GetEnumerator( ) ) ;
        }
    }
}
