/*
 * Drives CSharp.CosmosDB through xUnit facts against the in-memory accounts that DocumentClient
 * picks by endpoint URI, so each test names its own host, and instances opened with the same host
 * share one store. Open connects, creates the collection and sets the volume, in that order,
 * before anything is added. Add calls are followed by AwaitCompletion before anything is read
 * back. Reading goes through CreateQueryFromBlockNumber or CreateChangeFeed, then GetRecord until
 * null, which ReadAll gathers as parsed JSON. Several tests open a second instance on one endpoint
 * to check that what one writes another reads.
 */
using System ;
using System.Collections.Generic ;
using System.Linq ;
using Newtonsoft.Json.Linq ;
using Xunit ;


namespace Tests
{
    // the jobs of shared/JOBS.md through CSharp.CosmosDB, each test on an endpoint of its own
    public class CosmosDBTests
    {
        // connect to an endpoint of this test's own, make the store and set the volume
        private static CSharp.CosmosDB Open( string strEndpoint, string strVolumeId = "VOL001", int nConcurrentTransfers = 16, int nTransferBatchSize = 512, int nThroughput = 0 )
        {
            CSharp.CosmosDB cosmos = new CSharp.CosmosDB( ) ;
            cosmos.Connect( "https://" + strEndpoint + ".localhost/", "key", nConcurrentTransfers, nTransferBatchSize ) ;
            // Where this value reaches the collection as its offered throughput, StoredCollection
            // makes max(1, throughput / 10000) partition key ranges: 0 gives one range, 20000 two
            // and 40000 four.
            cosmos.CreateCollection( nThroughput ) ;
            cosmos.SetVolumeId( strVolumeId ) ;
            return( cosmos ) ;
        }

        // every record GetRecord gives until it returns null
        private static List<JObject> ReadAll( CSharp.CosmosDB cosmos )
        {
            List<JObject> listRecords = new List<JObject>( ) ;
            // Each string is parsed as a JSON object, so a record that is not an object makes
            // JObject.Parse throw and fails the test.
            for( string strRecord = cosmos.GetRecord( ) ; strRecord != null ; strRecord = cosmos.GetRecord( ) )
                listRecords.Add( JObject.Parse( strRecord ) ) ;
            return( listRecords ) ;
        }

        private static List<JObject> ReadChangeFeed( CSharp.CosmosDB cosmos )
        {
            // A new feed is made on every call; CreateChangeFeed_GivesOnlyWhatWasWrittenSince
            // expects a second feed on one instance to start after what the first one gave.
            cosmos.CreateChangeFeed( ) ;
            return( ReadAll( cosmos ) ) ;
        }

        private static List<JObject> ReadFromBlock( CSharp.CosmosDB cosmos, UInt64 bnBlockNumber )
        {
            cosmos.CreateQueryFromBlockNumber( bnBlockNumber ) ;
            return( ReadAll( cosmos ) ) ;
        }

        // one record of each of the eight kinds, at blocks 1 to 8
        private static void AddEachKind( CSharp.CosmosDB cosmos, DateTime time )
        {
            // Blocks 1 to 8 follow the kinds in call order, so reading after block 6 should give
            // only RenameDirectory at 7 and DeleteDirectory at 8.
            cosmos.AddArchiveRecord( 1, @"\dir\file.txt", 100, 50, 25, time, time, 1, 2, 3 ) ;
            cosmos.AddRenameRecord( 2, 1, @"\dir\old.txt", @"\dir\new.txt", 1, 2, 3, 4 ) ;
            cosmos.AddDeleteRecord( 3, 1, @"\dir\gone.txt", 5, 6 ) ;
            cosmos.AddSecurityDescriptorRecord( 4, 1, @"\dir", true, 7, 8, 4, "O:BAG:BAD:" ) ;
            cosmos.AddSyncRecord( 5, true, false, 4096, 9 ) ;
            cosmos.AddCreateDirectoryRecord( 6, 1, @"\dir\sub", time ) ;
            cosmos.AddRenameDirectoryRecord( 7, 1, @"\dir\sub", @"\dir\sub2" ) ;
            cosmos.AddDeleteDirectoryRecord( 8, 1, @"\dir\sub2" ) ;
            // An upload's failure only shows here, as Failures_ThrowAndLeaveTheirMessage checks,
            // so the records are read only after this returns.
            cosmos.AwaitCompletion( ) ;
        }


        [Fact]
        public void Connect_GivesAClientForTheAccount( )
        {
            CSharp.CosmosDB cosmos = new CSharp.CosmosDB( ) ;
            cosmos.Connect( "https://connect.localhost/", "key", 16, 512 ) ;
            cosmos.CreateCollection( 400 ) ;

            // Exception() is expected to give an empty string when nothing has failed.
            Assert.Equal( "", cosmos.Exception( ) ) ;
        }


        [Fact]
        public void CreateCollection_KeepsWhatExists( )
        {
            CSharp.CosmosDB writer = Open( "create" ) ;
            writer.AddSyncRecord( 1, false, false, 0, 0 ) ;
            writer.AwaitCompletion( ) ;

            // a second caller creates the store again, and the record is still there
            CSharp.CosmosDB reader = Open( "create" ) ;
            // Account.CreateCollection only adds a collection that is absent, so the second
            // instance's CreateCollection leaves the first one's document in place and exactly one
            // comes back.
            Assert.Single( ReadFromBlock( reader, 0 ) ) ;
        }


        [Fact]
        public void Add_UploadsOneDocumentOfEachKind( )
        {
            CSharp.CosmosDB cosmos = Open( "upload" ) ;
            AddEachKind( cosmos, DateTime.FromFileTime( 0 ) ) ;

            // The kinds come back in block order 1 to 8, read by a fresh instance on the same
            // endpoint rather than the writer.
            Assert.Equal( new[] { "Archive", "Rename", "Delete", "SecurityDescriptor", "Sync", "CreateDirectory", "RenameDirectory", "DeleteDirectory" },
                          ReadFromBlock( Open( "upload" ), 0 ).Select( json => ( string )json["RecordType"] ) ) ;
        }


        [Fact]
        public void AwaitCompletion_ReturnsOnceAllAreStored( )
        {
            // With the limit at two, fifty Add calls exceed it many times over; a count of 50
            // checks that AwaitCompletion waits for every upload, not just the first ones.
            CSharp.CosmosDB cosmos = Open( "await", nConcurrentTransfers: 2 ) ;
            for( UInt64 bn = 1 ; bn <= 50 ; bn++ )
                cosmos.AddDeleteRecord( bn, 1, "file" + bn, 0, 0 ) ;
            cosmos.AwaitCompletion( ) ;

            Assert.Equal( 50, ReadFromBlock( cosmos, 0 ).Count ) ;
        }


        [Fact]
        public void UpdateVolumeCatalogueRecord_MakesTheVolumesCatalogue( )
        {
            CSharp.CosmosDB cosmos = Open( "catalogue" ) ;
            cosmos.UpdateVolumeCatalogueRecord( 12, false ) ;
            cosmos.AwaitCompletion( ) ;

            // Single fails if the update wrote more than one document; VolumeId is the VOL001 that
            // Open sets by default.
            JObject json = ReadFromBlock( cosmos, 0 ).Single( ) ;
            Assert.Equal( ( "VolumeCatalogue", "VOL001", 12UL, false ), ( ( string )json["RecordType"], ( string )json["VolumeId"], ( UInt64 )json["BlockNumber"], ( bool )json["Deleted"] ) ) ;
        }


        [Fact]
        public void GetHighestBlockNumber_GivesTheCataloguesBlockNumber( )
        {
            CSharp.CosmosDB cosmos = Open( "highest" ) ;
            cosmos.AddSyncRecord( 99, false, false, 0, 0 ) ;
            cosmos.AwaitCompletion( ) ;
            // The Sync record at block 99 doesn't count: the highest block number is expected to
            // come from the volume catalogue alone, 0 before one exists and 42 after.
            Assert.Equal( 0UL, cosmos.GetHighestBlockNumber( ) ) ;

            cosmos.UpdateVolumeCatalogueRecord( 42, false ) ;
            cosmos.AwaitCompletion( ) ;
            Assert.Equal( 42UL, cosmos.GetHighestBlockNumber( ) ) ;
        }


        [Fact]
        public void CreateQueryFromBlockNumber_ReadsTheLaterRecords( )
        {
            CSharp.CosmosDB cosmos = Open( "query" ) ;
            // With no query or feed created yet, GetRecord is expected to give null rather than
            // throw.
            Assert.Null( cosmos.GetRecord( ) ) ;

            AddEachKind( cosmos, DateTime.FromFileTime( 0 ) ) ;
            Assert.Equal( new[] { 7UL, 8UL }, ReadFromBlock( cosmos, 6 ).Select( json => ( UInt64 )json["BlockNumber"] ) ) ;
        }


        [Fact]
        public void CreateChangeFeed_ReadsEveryRecordOfEveryRangeOnce( )
        {
            // several ranges, two volumes, and batches smaller than a range holds
            CSharp.CosmosDB reader = Open( "feed", nTransferBatchSize: 2, nThroughput: 40000 ) ;
            foreach( string strVolumeId in new[] { "VOL001", "VOL002", "VOL003" } )
            {
                CSharp.CosmosDB writer = Open( "feed", strVolumeId ) ;
                for( UInt64 bn = 1 ; bn <= 5 ; bn++ )
                    writer.AddSyncRecord( bn, false, false, 0, 0 ) ;
                writer.AwaitCompletion( ) ;
            }

            List<string> listRecords = ReadChangeFeed( reader ).Select( json => ( string )json["VolumeId"] + ":" + ( UInt64 )json["BlockNumber"] ).ToList( ) ;
            // Both counts at 15 mean no record was lost or repeated across ranges and pages;
            // GetRecord after the feed is drained must keep giving null.
            Assert.Equal( 15, listRecords.Distinct( ).Count( ) ) ;
            Assert.Equal( 15, listRecords.Count ) ;
            Assert.Null( reader.GetRecord( ) ) ;
        }


        [Fact]
        public void CreateChangeFeed_GivesOnlyWhatWasWrittenSince( )
        {
            CSharp.CosmosDB cosmos = Open( "since", nThroughput: 20000 ) ;
            cosmos.AddSyncRecord( 1, false, false, 0, 0 ) ;
            cosmos.UpdateVolumeCatalogueRecord( 1, false ) ;
            cosmos.AwaitCompletion( ) ;
            // The Sync record and the new catalogue make two changes; a feed made right after,
            // with nothing written since, gives none.
            Assert.Equal( 2, ReadChangeFeed( cosmos ).Count ) ;

            // with nothing new, nothing comes
            cosmos.CreateChangeFeed( ) ;
            Assert.Null( cosmos.GetRecord( ) ) ;

            // a new record, and the replaced VolumeCatalogue again
            cosmos.AddSyncRecord( 2, false, false, 0, 0 ) ;
            cosmos.UpdateVolumeCatalogueRecord( 2, false ) ;
            cosmos.AwaitCompletion( ) ;
            // The catalogue comes again because StoredCollection.Replace removes the document and
            // writes it anew with a fresh sequence number; the results are sorted because order
            // across ranges is not fixed.
            Assert.Equal( new[] { "Sync:2", "VolumeCatalogue:2" }, ReadChangeFeed( cosmos ).Select( json => ( string )json["RecordType"] + ":" + ( UInt64 )json["BlockNumber"] ).OrderBy( str => str ) ) ;
        }


        [Fact]
        public void Records_CarryTheJsonNamesOfRecordsCs( )
        {
            CSharp.CosmosDB cosmos = Open( "names" ) ;
            AddEachKind( cosmos, new DateTime( 2024, 5, 6, 7, 8, 9 ) ) ;
            // Deleted set to true here lets the last assertion check that flag's JSON name and
            // value.
            cosmos.UpdateVolumeCatalogueRecord( 8, true ) ;
            cosmos.AwaitCompletion( ) ;

            Dictionary<string, JObject> dictRecords = ReadFromBlock( cosmos, 0 ).ToDictionary( json => ( string )json["RecordType"] ) ;
            Assert.Equal( new DateTime( 2024, 5, 6, 7, 8, 9 ), ( DateTime )dictRecords["Archive"]["ModificationTime"] ) ;
            Assert.Equal( @"\dir\new.txt", ( string )dictRecords["Rename"]["NewName"] ) ;
            // Version is the last argument of AddDeleteRecord, 6 in AddEachKind;
            // SecurityInformation below is the 4 passed before the descriptor string.
            Assert.Equal( 6U, ( uint )dictRecords["Delete"]["Version"] ) ;
            Assert.True( ( bool )dictRecords["SecurityDescriptor"]["DirectoryFlag"] ) ;
            Assert.Equal( 4U, ( uint )dictRecords["SecurityDescriptor"]["SecurityInformation"] ) ;
            Assert.Equal( "O:BAG:BAD:", ( string )dictRecords["SecurityDescriptor"]["SecurityDescriptor"] ) ;
            Assert.Equal( ( true, false ), ( ( bool )dictRecords["Sync"]["FileSystemFlag"], ( bool )dictRecords["Sync"]["NoCatalogueFlag"] ) ) ;
            Assert.Equal( new DateTime( 2024, 5, 6, 7, 8, 9 ), ( DateTime )dictRecords["CreateDirectory"]["CreationTime"] ) ;
            Assert.Equal( @"\dir\sub2", ( string )dictRecords["RenameDirectory"]["NewName"] ) ;
            Assert.Equal( @"\dir\sub2", ( string )dictRecords["DeleteDirectory"]["DirectoryName"] ) ;
            Assert.True( ( bool )dictRecords["VolumeCatalogue"]["Deleted"] ) ;
        }


        [Fact]
        public void AddArchiveRecord_LeavesTheFileTimeZeroTimesUnset( )
        {
            CSharp.CosmosDB cosmos = Open( "times" ) ;
            // DateTime.FromFileTime(0) is the file-time epoch, 1601-01-01 in local time; it is
            // expected to come back as default(DateTime), while the real modification time comes
            // back unchanged.
            cosmos.AddArchiveRecord( 1, "file", 0, 0, 0, DateTime.FromFileTime( 0 ), new DateTime( 2024, 1, 2 ), 0, 0, 0 ) ;
            cosmos.AwaitCompletion( ) ;

            JObject json = ReadFromBlock( cosmos, 0 ).Single( ) ;
            Assert.Equal( ( default( DateTime ), new DateTime( 2024, 1, 2 ) ), ( ( DateTime )json["CreationTime"], ( DateTime )json["ModificationTime"] ) ) ;
        }


        [Fact]
        public void CreateQueryFromBlockNumber_GivesOnlyThisVolumesLaterBlocksInOrderAcrossBatches( )
        {
            CSharp.CosmosDB other = Open( "order", "VOL002" ) ;
            CSharp.CosmosDB cosmos = Open( "order", nTransferBatchSize: 2 ) ;
            // Blocks arrive shuffled for two volumes on one endpoint, and the reader's batch size
            // of 2 splits its results over several pages.
            foreach( UInt64 bn in new UInt64[] { 5, 1, 7, 3, 2, 6, 4 } )
            {
                cosmos.AddSyncRecord( bn, false, false, 0, 0 ) ;
                other.AddSyncRecord( bn, false, false, 0, 0 ) ;
            }
            cosmos.AwaitCompletion( ) ;
            other.AwaitCompletion( ) ;

            List<JObject> listRecords = ReadFromBlock( cosmos, 2 ) ;
            // From block 2, only VOL001's blocks 3 to 7 are expected, in ascending order: block 2
            // itself, VOL002's blocks and the shuffle must not show.
            Assert.Equal( new[] { 3UL, 4UL, 5UL, 6UL, 7UL }, listRecords.Select( json => ( UInt64 )json["BlockNumber"] ) ) ;
            Assert.All( listRecords, json => Assert.Equal( "VOL001", ( string )json["VolumeId"] ) ) ;
        }


        [Fact]
        public void UpdateVolumeCatalogueRecord_ReplacesTheFirst( )
        {
            CSharp.CosmosDB cosmos = Open( "replace" ) ;
            cosmos.UpdateVolumeCatalogueRecord( 10, false ) ;
            cosmos.AwaitCompletion( ) ;
            cosmos.UpdateVolumeCatalogueRecord( 20, true ) ;
            cosmos.AwaitCompletion( ) ;

            JObject json = ReadFromBlock( cosmos, 0 ).Single( ) ;
            // The second update replaces the first: one catalogue remains, carrying the later
            // block and the Deleted flag.
            Assert.Equal( ( 20UL, true ), ( ( UInt64 )json["BlockNumber"], ( bool )json["Deleted"] ) ) ;

            // two updates with none awaited between them keep one catalogue, at the later block
            cosmos.SetVolumeId( "VOL002" ) ;
            // Under VOL002, two updates in flight at once must still leave a single catalogue, at
            // block 40.
            cosmos.UpdateVolumeCatalogueRecord( 30, false ) ;
            cosmos.UpdateVolumeCatalogueRecord( 40, false ) ;
            cosmos.AwaitCompletion( ) ;
            Assert.Equal( 40UL, ( UInt64 )ReadFromBlock( cosmos, 0 ).Single( )["BlockNumber"] ) ;
        }


        [Fact]
        public void Failures_ThrowAndLeaveTheirMessage( )
        {
            // a malformed endpoint
            CSharp.CosmosDB cosmos = new CSharp.CosmosDB( ) ;
            // "not an endpoint" is not an absolute URI, so Connect fails; the instance is expected
            // both to throw and to keep the message for Exception().
            Exception ex = Assert.ThrowsAny<Exception>( ( ) => cosmos.Connect( "not an endpoint", "key", 16, 512 ) ) ;
            Assert.Equal( ex.Message, cosmos.Exception( ) ) ;

            // a record added before the store is made
            cosmos.Connect( "https://failures.localhost/", "key", 16, 512 ) ;
            // Before CreateCollection the collection link is unknown to the account, and the add
            // is expected to throw at once, not at AwaitCompletion.
            ex = Assert.ThrowsAny<Exception>( ( ) => cosmos.AddSyncRecord( 1, false, false, 0, 0 ) ) ;
            Assert.Equal( ex.Message, cosmos.Exception( ) ) ;

            // an upload the service refuses surfaces when the uploads are awaited
            cosmos.CreateCollection( 0 ) ;
            // A 3 MiB name (3,145,728 bytes) makes the serialised document exceed the 2 MiB limit
            // in CreateDocumentAsync, which throws inside its task, so Add returns normally.
            cosmos.AddArchiveRecord( 1, new string( 'x', 3 * 1024 * 1024 ), 0, 0, 0, DateTime.FromFileTime( 0 ), DateTime.FromFileTime( 0 ), 0, 0, 0 ) ;
            // The message of the failed add above is gone by now, so a later call that succeeds is
            // expected to clear it.
            Assert.Equal( "", cosmos.Exception( ) ) ;
            Assert.ThrowsAny<Exception>( ( ) => cosmos.AwaitCompletion( ) ) ;
            Assert.StartsWith( "Request size is too large", cosmos.Exception( ) ) ;
        }
    }
}
