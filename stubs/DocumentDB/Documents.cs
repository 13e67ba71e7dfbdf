// Stand-in for the Cosmos DB SDK and service: the resource types of Microsoft.Azure.Documents that
// src/CSharp/CosmosDB.cs calls, with only the members it calls. See README.md.
using System ;
using System.Collections.Generic ;
using System.Collections.ObjectModel ;
using Microsoft.Azure.Documents.Client ;
using Newtonsoft.Json ;
using Newtonsoft.Json.Linq ;


namespace Microsoft.Azure.Documents
{
    public class Database
    {
        public string                                   Id { get ; set ; }
    }


    public class DocumentCollection
    {
        public string                                   Id { get ; set ; }
        public IndexingPolicy                           IndexingPolicy { get ; set ; }
        public PartitionKeyDefinition                   PartitionKey { get ; } = new PartitionKeyDefinition( ) ;
    }


    public class PartitionKeyDefinition
    {
        public Collection<string>                       Paths { get ; } = new Collection<string>( ) ;
    }


    // accepted and has no effect: the stand-in keeps no indexes
    public class IndexingPolicy
    {
        public IndexingPolicy( params RangeIndex[] indexes )
        {
        }
    }


    public class RangeIndex
    {
        /// <summary>
        /// The data type is ignored in this stub, unlike the SDK's RangeIndex, which keeps it in
        /// its DataType property.
        /// </summary>
        public RangeIndex( DataType dataType )
        {
        }

        public short?                                   Precision { get ; set ; }
    }


    public enum DataType
    {
        /// <summary>
        /// Only String is defined here, unlike the SDK's DataType, which also has Number and
        /// spatial types such as Point and Polygon.
        /// </summary>
        String
    }


    public class PartitionKeyRange
    {
        public string                                   Id { get ; set ; }
    }


    public class SqlParameter
    {
        public SqlParameter( string strName, object value )
        {
            Name = strName ;
            Value = value ;
        }

        public string                                   Name { get ; }
        public object                                   Value { get ; }
    }


    public class SqlParameterCollection : List<SqlParameter>
    {
        public SqlParameterCollection( IEnumerable<SqlParameter> parameters ) : base( parameters )
        {
        }
    }


    public class SqlQuerySpec
    {
        public SqlQuerySpec( string strQueryText, SqlParameterCollection parameters )
        {
            QueryText = strQueryText ;
            Parameters = parameters ;
        }

        public string                                   QueryText { get ; }
        public SqlParameterCollection                   Parameters { get ; }
    }


    // a stored document as a query returns it: a copy of its JSON, and the collection it came from
    public class Document
    {
        internal JObject                                m_jsonDocument ;
        internal StoredCollection                       m_collection ;

        internal Document( JObject jsonDocument, StoredCollection collection )
        {
            m_jsonDocument = ( JObject )jsonDocument.DeepClone( ) ;
            m_collection = collection ;
        }

        public void SetPropertyValue( string strPropertyName, object value )
        {
            m_jsonDocument[strPropertyName] = JToken.FromObject( value ) ;
        }

        // the document's JSON
        public override string ToString( )
        {
            return( m_jsonDocument.ToString( Formatting.None ) ) ;
        }
    }
}
