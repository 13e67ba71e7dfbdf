// Notes:
//      This library uses the Azure Cosmos DB SDK for .NET (Microsoft.Azure.DocumentDB) 
//      supporting DocumentDB API protocol with SQL query support within the Microsoft.Azure.Documents namespace. 
//
//      A Cosmos DB account cannot have both a SQL API Collection and a MongoDB API Collection. 
//
using System ;
using System.Linq ;
using System.Collections.Generic ;
using System.Threading.Tasks ;

using Microsoft.Azure.Documents ;
using Microsoft.Azure.Documents.Client ;
using Microsoft.Azure.Documents.Linq ;
using Microsoft.Azure.Documents.Spatial ;


namespace CSharp
{
    public class CosmosDB
    {
        private static string                           m_strDatabaseId = "Catalogues" ;
        private static string                           m_strCollectionId = "Records" ;

        private DocumentClient                          m_client ;
        private Uri                                     m_uriCollection ;
        private string                                  m_strVolumeId ;
        private IDocumentQuery<dynamic>                 m_query ;
        private int                                     m_nTransferBatchSize = 512 ;            // default batch size is 512
        private int                                     m_nConcurrentTransfers = 16 ;           // default concurrent transfers is 16
        private DateTime                                m_dateEpoch = DateTime.FromFileTime( 0 ) ;
        private List<string>                            m_listRecords = new List<string>( ) ;
        private List<PartitionKeyRange>                 m_listpkRanges = new List<PartitionKeyRange>( ) ;
        private Dictionary<string, string>              m_dictCheckpoints = new Dictionary<string, string>( ) ;

        private List<Task<ResourceResponse<Document>>>  m_listTasks = new List<Task<ResourceResponse<Document>>>() ;

        private string                                  m_strException ;


        // return an exception message from the last operation
        public string Exception( )
        {
            return( m_strException ) ;
        }


        // connect to the CosmosDB database
        public void Connect( string strEndpointUrl, string strAuthorizationKey, int nConcurrentTransfers, int nTransferBatchSize )
        {
            m_strException = "" ;

            m_nConcurrentTransfers = nConcurrentTransfers ;
            m_nTransferBatchSize = nTransferBatchSize ;

            try
            {
                // create a CosmosDB API client
                m_client = new DocumentClient( new Uri( strEndpointUrl ), strAuthorizationKey, new ConnectionPolicy( ) { ConnectionMode = ConnectionMode.Direct, ConnectionProtocol = Protocol.Tcp } ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // create a database and collection
        public void CreateCollection( int nThroughput )
        {
            m_strException = "" ;

            // create collection with a collection shard key of /VolumeId
            try
            {
                // create a database and collection
                using( Task task = CreateCollectionAsync( m_strDatabaseId, m_strCollectionId, "/VolumeId", nThroughput ) )
                    task.Wait( ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        public void SetVolumeId( String strVolumeId )
        {
            m_strException = "" ;
            try
            {
                m_strVolumeId = strVolumeId ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // add a new Archive record
        public void AddArchiveRecord( UInt64 bnBlockNumber, string strFileName, UInt64 nFileSize, UInt64 nFragmentSize, UInt64 nFragmentFileSize, DateTime timeCreation, DateTime timeModification,
                                      uint nFragment, uint nGeneration, uint nVersion )
        {
            m_strException = "" ;
            try
            {
                Records.Archive record = new Records.Archive( ) 
                {
                    RecordType = "Archive", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber,
                    FileName = strFileName, FileSize = nFileSize, FragmentSize = nFragmentSize, FragmentFileSize = nFragmentFileSize, Fragment = nFragment,
                    Generation = nGeneration, Version = nVersion 
                } ;

                // set optional times
                if( timeCreation.CompareTo( m_dateEpoch ) != 0 )
                    record.CreationTime = timeCreation ;
                if( timeModification.CompareTo( m_dateEpoch ) != 0 )
                    record.ModificationTime = timeModification ;

                AddRecord( record ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
	    }


        // add a new Rename record
        public void AddRenameRecord( UInt64 bnBlockNumber, uint nKernelInterface, string strOldName, string strNewName, uint nOldGeneration, uint nOldVersion, uint nNewGeneration, uint nNewVersion )
        {
            m_strException = "" ;
            try
            {
                Records.Rename record = new Records.Rename( ) 
                {
                    RecordType = "Rename", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber, KernelInterface = nKernelInterface,
                    OldName = strOldName, NewName = strNewName,
                    OldGeneration = nOldGeneration, OldVersion = nOldVersion, NewGeneration = nNewGeneration, NewVersion = nNewVersion 
                } ;

                AddRecord( record ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


	    // add a new Delete record
        public void AddDeleteRecord( UInt64 bnBlockNumber, uint nKernelInterface, string strFileName, uint nGeneration, uint nVersion )
        {
            m_strException = "" ;
            try
            {
                Records.Delete record = new Records.Delete( ) 
                {
                    RecordType = "Delete", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber, KernelInterface = nKernelInterface,
                    FileName = strFileName,
                    Generation = nGeneration, Version = nVersion 
                } ;

                AddRecord( record ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // add a new SecurityDescriptor record
        public void AddSecurityDescriptorRecord( UInt64 bnBlockNumber, uint nKernelInterface, string strObjectName, bool fDirectory, uint nGeneration, uint nVersion, uint nSecurityInformation, string strSecurityDescriptor )
        {
            m_strException = "" ;
            try
            {
                Records.SecurityDescriptor record = new Records.SecurityDescriptor( ) 
                {
                    RecordType = "SecurityDescriptor", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber, KernelInterface = nKernelInterface,
                    ObjectName = strObjectName, fDirectory = fDirectory,
                    Generation = nGeneration, Version = nVersion, Information = nSecurityInformation, Descriptor = strSecurityDescriptor 
                } ;

                AddRecord( record ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // add a new Sync record
        public void AddSyncRecord( UInt64 bnBlockNumber, bool fFileSystem, bool fHasNoCatalogue, UInt64 nBytes, uint nGeneration )
        {
            m_strException = "" ;
            try
            {
                Records.Sync record = new Records.Sync( ) 
                {
                    RecordType = "Sync", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber, 
                    fFileSystem = fFileSystem, fHasNoCatalogue = fHasNoCatalogue, Bytes = nBytes,
                    Generation = nGeneration
                    // Version not used
                } ;

                AddRecord( record ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // add a new CreateDirectory record
        public void AddCreateDirectoryRecord( UInt64 bnBlockNumber, uint nKernelInterface, string strDirectoryName, DateTime timeCreation )
        {
            m_strException = "" ;
            try
            {
                Records.CreateDirectory record = new Records.CreateDirectory( )
                {
                    RecordType = "CreateDirectory", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber, KernelInterface = nKernelInterface,
                    DirectoryName = strDirectoryName
                } ;

                // set the optional time
                if( timeCreation.CompareTo( m_dateEpoch ) != 0 )
                    record.CreationTime = timeCreation ;

                AddRecord( record ) ;
             }
             catch( Exception ex )
             {
                HandleException( ex ) ;
             }
        }


        // add a new RenameDirectory record
        public void AddRenameDirectoryRecord( UInt64 bnBlockNumber, uint nKernelInterface, string strOldName, string strNewName )
        {
            m_strException = "" ;
            try
            {
                Records.RenameDirectory record = new Records.RenameDirectory( ) 
                {
                    RecordType = "RenameDirectory", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber, KernelInterface = nKernelInterface,
                    OldName = strOldName, NewName = strNewName 
                } ;

                AddRecord( record ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
         }


        // add a new DeleteDirectory record
        public void AddDeleteDirectoryRecord( UInt64 bnBlockNumber, uint nKernelInterface, string strDirectoryName )
        {
            m_strException = "" ;
            try
            {
                Records.DeleteDirectory record = new Records.DeleteDirectory( ) 
                {
                    RecordType = "DeleteDirectory", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber, KernelInterface = nKernelInterface,
                    DirectoryName = strDirectoryName 
                } ;

                AddRecord( record ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // update the VolumeCatalogue record for the volume
        public void UpdateVolumeCatalogueRecord( UInt64 bnBlockNumber, bool fDeleted )
        {
            m_strException = "" ;
            try
            {
                // wait for the uploads in flight, an earlier update of the catalogue among them, so that it is found and replaced in order
                AwaitCompletion( ) ;

                SqlQuerySpec querySpec = new SqlQuerySpec( "SELECT * FROM Record r WHERE r.VolumeId=@VolumeId AND r.RecordType='VolumeCatalogue'",
                                                           new SqlParameterCollection( new SqlParameter[] { new SqlParameter( "@VolumeId", m_strVolumeId ) } ) ) ;
                IQueryable<Document> queryCatalogue = m_client.CreateDocumentQuery<Document>( m_uriCollection, querySpec ) ;
                Document document = queryCatalogue.AsEnumerable( ).SingleOrDefault( ) ;
                if( document != null )
                {
                    document.SetPropertyValue( "BlockNumber", bnBlockNumber ) ;
                    document.SetPropertyValue( "Deleted", fDeleted ) ;

                    AddTask( m_client.ReplaceDocumentAsync( document ) ) ;
                }
                else
                {
                    Records.Record record = new Records.VolumeCatalogue( ) 
                    {
                        RecordType = "VolumeCatalogue", VolumeId = m_strVolumeId, BlockNumber = bnBlockNumber,
                        fDeleted = fDeleted 
                    } ;

                    AddRecord( record ) ;
                }
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // create a SQL query to find the latest (highest) block number in the volume catalogue
        public UInt64 GetHighestBlockNumber( )
        {
            UInt64 bnMax = 0 ;

            m_strException = "" ;
            try
            {
                SqlQuerySpec querySpec = new SqlQuerySpec( "SELECT VALUE r.BlockNumber FROM Record r WHERE r.VolumeId=@VolumeId AND r.RecordType='VolumeCatalogue'",
                                                           new SqlParameterCollection( new SqlParameter[] { new SqlParameter( "@VolumeId", m_strVolumeId ) } ) ) ;
                IQueryable<UInt64> queryBlockNumber = m_client.CreateDocumentQuery<UInt64>( m_uriCollection, querySpec ) ;
                bnMax = queryBlockNumber.AsEnumerable( ).FirstOrDefault( ) ;
            }
            catch( Exception ex )
            {
                bnMax = 0 ;
                HandleException( ex ) ;
            }

            return( bnMax ) ;
        }


        // create a SQL query from the specified block number and get records in batches of m_nTransferBatchSize
        public void CreateQueryFromBlockNumber( UInt64 bnBlockNumber )
        {
            m_strException = "" ;
            try
            {
                SqlQuerySpec querySpec = new SqlQuerySpec( "SELECT * FROM Record r WHERE r.VolumeId=@VolumeId AND r.BlockNumber>@BlockNumber ORDER BY r.BlockNumber",
                                                           new SqlParameterCollection( new SqlParameter[] { new SqlParameter( "@VolumeId", m_strVolumeId ), new SqlParameter( "@BlockNumber", bnBlockNumber ) } ) ) ;

                // create a query from a single partition (volume)
                FeedOptions options = new FeedOptions( )
                {
                    MaxDegreeOfParallelism = 1,                                 // number of parallel operations (0=runtime default, 1=disable)
                    MaxItemCount = m_nTransferBatchSize,                        // max items in a batch (determines number of continuations)
                    EnableCrossPartitionQuery = false                           // disable to specify a single partition
                } ;

                // create a SQL query from a single partition
                m_query = m_client.CreateDocumentQuery( m_uriCollection, querySpec, options ).AsDocumentQuery( ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // create a Change Feed query,  specifying null for continuation to start from the oldest record
        public void CreateChangeFeed( )
        {
            m_strException = "" ;
            try
            {
                using( Task task = CreateChangeFeedAsync( ) )
                    task.Wait( ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        // gets a single record from the query and returns its contents in JSON format
        public string GetRecord( )
        {
            m_strException = "" ;
            try
            {
                if( m_listRecords.Count( ) == 0 )
                {
                    if( m_query != null )
                    {
                        // get records from query
                        using( Task task = GetQueryResultsAsync( ) )
                            task.Wait( ) ;
                    }
                    else
                    {
                        if( m_listpkRanges.Count( ) > 0 )
                        {
                            // get records from change feed
                            foreach( PartitionKeyRange pkRange in m_listpkRanges )
                            {
                                string strContinuation = null ;

                                // get the checkpoint for this partition key range, if it exists
                                m_dictCheckpoints.TryGetValue( pkRange.Id, out strContinuation ) ;

                                IDocumentQuery<Document> query = m_client.CreateDocumentChangeFeedQuery( m_uriCollection,
                                                                                                          new ChangeFeedOptions( ) 
                                                                                                          {
                                                                                                              PartitionKeyRangeId = pkRange.Id,
                                                                                                              RequestContinuation = strContinuation,
                                                                                                              MaxItemCount = m_nTransferBatchSize
                                                                                                          } ) ;
                                // while there are more records in this query
                                while( query.HasMoreResults )
                                {
                                    FeedResponse<dynamic> response = query.ExecuteNextAsync( ).Result ;
                                    foreach( dynamic dRecord in response )
                                    {
                                        // convert the record to a Document and add the record to the results
                                        Document document = ( Document )dRecord ;
                                        m_listRecords.Add( document.ToString( ) ) ;
                                    }

                                    // update the continuation for this partition key range to point to the end of this batch
                                    m_dictCheckpoints[pkRange.Id] = response.ResponseContinuation ;
                                }

                                // go read from the collection again when a client batch is full
                                if( m_listRecords.Count( ) > m_nTransferBatchSize )
                                    break ;
                            }
                        }
                    }
                }

                // return a single record as JSON, or null if no records remain in this batch
                string strRecord = null ;
                if( m_listRecords.Count( ) > 0 )
                {
                    // return the first record in the records batch
                    strRecord = m_listRecords.First( ) ;
                    m_listRecords.RemoveAt( 0 ) ;
                }

                // return the record as JSON, or null if no records are available
                return( strRecord ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
                return( null ) ;
            }
        }


        // wait for all upload tasks to complete
        public void AwaitCompletion( )
        {
            m_strException = "" ;
            try
            {
                while( m_listTasks.Count > 0 )
                {
                    WaitTask( ) ;
                }
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        /*#########################################################################################################################################################
        ##########################################             P R I V A T E    M E T H O D S              #########################################################
        #########################################################################################################################################################*/


        private async Task CreateCollectionAsync( string strDatabaseId, string strCollectionId, string strPartitionKey, int nThroughput )
        {
            try
            {
                await m_client.CreateDatabaseIfNotExistsAsync( new Database { Id = strDatabaseId } ) ;

                DocumentCollection docCollection ;
                RequestOptions options ;

                // create a new collection with a default range index on all string fields
                docCollection = new DocumentCollection
                {
                    Id = strCollectionId,
                    IndexingPolicy = new IndexingPolicy( new RangeIndex( DataType.String ) { Precision = -1 } )
                } ;

                docCollection.PartitionKey.Paths.Add( strPartitionKey ) ;

                // specify the offered throughput, if any
                options = null ;
                if( nThroughput != 0 )
                    options = new RequestOptions { OfferThroughput = nThroughput } ;

                await m_client.CreateDocumentCollectionIfNotExistsAsync( UriFactory.CreateDatabaseUri( strDatabaseId ), docCollection, options ) ;

                m_uriCollection = UriFactory.CreateDocumentCollectionUri( strDatabaseId, strCollectionId ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        private async Task GetQueryResultsAsync( )
        {
            try
            {
                // if we have no more results, return a null query 
                if( m_query.HasMoreResults )
                {
                    // get the next response from the query
                    FeedResponse<dynamic> response = await m_query.ExecuteNextAsync( ) ;

                    // convert dynamic to JSON and put records into a local List<string> container
                    foreach( dynamic dRecord in response )
                    {
                        // convert the record to a Document
                        Document document = ( Document )dRecord ;
                        m_listRecords.Add( document.ToString( ) ) ;
                    }
                }
                else
                {
                    // remember that the query is completed
                    m_query = null ;
                }
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        private async Task CreateChangeFeedAsync( )
        {
            try
            {
                m_listpkRanges.Clear( ) ;

                // read partition key ranges and create an in-memory external container of them
                string strContinuation = null ;
                do
                {
                    FeedResponse<PartitionKeyRange> response = await m_client.ReadPartitionKeyRangeFeedAsync( m_uriCollection, new FeedOptions { RequestContinuation = strContinuation } ) ;
                    m_listpkRanges.AddRange( response ) ;

                    // continue outer loop if there are more results expected
                    strContinuation = response.ResponseContinuation ;
                }
                while( strContinuation != null ) ;
            }
            catch( Exception ex )
            {
                HandleException( ex ) ;
            }
        }


        private void AddTask( Task<ResourceResponse<Document>> task )
        {
            // add a task to the task list
            m_listTasks.Add( task ) ;

            // if more tasks outstanding than the parallelism, wait for a task to complete
            while( m_listTasks.Count( ) > m_nConcurrentTransfers )
            {
                // wait for the next task (or already completed task) to complete
                WaitTask( ) ;
            }
        }

        private void WaitTask( )
        {
            // wait for the next task (or already completed task) to complete
            Task.WhenAny( m_listTasks ).Wait( ) ;

            // sort the task list: faulted or canceled tasks first, then completed tasks, then running tasks
            m_listTasks.Sort( ( x, y ) => ( x.IsFaulted || x.IsCanceled ) && !( y.IsFaulted || y.IsCanceled ) ? -1 :
                             (!( x.IsFaulted || x.IsCanceled ) && ( y.IsFaulted || y.IsCanceled ) ?  1 :
                             (x.Status == TaskStatus.RanToCompletion && y.Status != TaskStatus.RanToCompletion ? -1 :
                             (x.Status != TaskStatus.RanToCompletion && y.Status == TaskStatus.RanToCompletion ?  1 : 0)))) ;

            // find and remove the completed tasks from the front of the task list
            List<Task<ResourceResponse<Document>>>.Enumerator enumerator = m_listTasks.GetEnumerator( ) ;
            while( enumerator.MoveNext( ) )
            {
                Task<ResourceResponse<Document>> task = enumerator.Current ;

                // remove faulted or canceled tasks and report their exceptions
                if( task.IsFaulted || task.IsCanceled )
                {
                    try
                    {
                        task.Wait( ) ;
                    }
                    catch( Exception ex )
                    {
                        m_listTasks.Remove( task ) ;
                        HandleException( ex ) ;
                    }
                }
                else
                // remove completed tasks normally
                if( task.Status == TaskStatus.RanToCompletion )
                {
                    m_listTasks.Remove( task ) ;
                    enumerator = m_listTasks.GetEnumerator( ) ;
                }
                else
                    break ;
            }
        }

        // add a record to the database asynchronously
        private void AddRecord( Records.Record record )
        {
            // asynchronously upload the record to CosmosDB and add the response task to the m_listTasks list
            AddTask( m_client.CreateDocumentAsync( m_uriCollection, record ) ) ;
        }


        // handle an exception
        private void HandleException( Exception ex )
        {
            // we must throw this exception since otherwise it would be unhandled (we cannot return from DocumentClient constructor anyway)
            if( ex.InnerException != null )
                m_strException = ex.InnerException.Message ;
            else
                m_strException = "" ;

            if( m_strException.Length == 0 )
                m_strException = ex.Message ;

            throw ex ;
        }
    }
}
