// The library's example: runs every job the way an archiving program calls CSharp.CosmosDB.
//      dotnet run --project example -- ENDPOINT KEY VOLUME
//
using System ;


namespace Example
{
    public class Program
    {
        public static int Main( string[] args )
        {
            CSharp.CosmosDB cosmos = new CSharp.CosmosDB( ) ;
            try
            {
                // connect and make the catalogue store
                cosmos.Connect( args[0], args[1], 16, 512 ) ;
                cosmos.CreateCollection( 400 ) ;
                cosmos.SetVolumeId( args[2] ) ;

                // upload one record of each kind and wait for them
                DateTime timeNow = DateTime.Now ;
                cosmos.AddArchiveRecord( 1, @"\Data\report.doc", 65536, 65536, 65536, timeNow, timeNow, 0, 1, 1 ) ;
                cosmos.AddRenameRecord( 2, 0, @"\Data\report.doc", @"\Data\report-2026.doc", 1, 1, 1, 2 ) ;
                cosmos.AddDeleteRecord( 3, 0, @"\Data\old.txt", 1, 1 ) ;
                cosmos.AddSecurityDescriptorRecord( 4, 0, @"\Data", true, 1, 1, 4, "O:BAG:BAD:(A;;FA;;;BA)" ) ;
                cosmos.AddSyncRecord( 5, false, false, 65536, 1 ) ;
                cosmos.AddCreateDirectoryRecord( 6, 0, @"\Data\Archive", timeNow ) ;
                cosmos.AddRenameDirectoryRecord( 7, 0, @"\Data\Archive", @"\Data\Archived" ) ;
                cosmos.AddDeleteDirectoryRecord( 8, 0, @"\Data\Archived" ) ;
                cosmos.AwaitCompletion( ) ;

                // keep the volume catalogue at the last block
                cosmos.UpdateVolumeCatalogueRecord( 8, false ) ;
                cosmos.AwaitCompletion( ) ;
                Console.WriteLine( "Highest block number: " + cosmos.GetHighestBlockNumber( ) ) ;

                // read the records back after block 0, then through the change feed
                Console.WriteLine( "Records after block 0:" ) ;
                cosmos.CreateQueryFromBlockNumber( 0 ) ;
                PrintRecords( cosmos ) ;

                Console.WriteLine( "Change feed:" ) ;
                cosmos.CreateChangeFeed( ) ;
                PrintRecords( cosmos ) ;

                return( 0 ) ;
            }
            catch( Exception )
            {
                Console.Error.WriteLine( cosmos.Exception( ) ) ;
                return( 1 ) ;
            }
        }


        // print each record's JSON until none remain
        private static void PrintRecords( CSharp.CosmosDB cosmos )
        {
            for( string strRecord = cosmos.GetRecord( ) ; strRecord != null ; strRecord = cosmos.GetRecord( ) )
                Console.WriteLine( strRecord ) ;
        }
    }
}
